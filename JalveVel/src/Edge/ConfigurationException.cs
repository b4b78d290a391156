/*
 * Exception type with only a parameterless constructor, so it carries the base Exception's default
 * message.
 */
using System;

namespace JalveVel.Edge
{
    internal class ConfigurationException : Exception
    {
        public ConfigurationException()
        {
        }
    }
}
