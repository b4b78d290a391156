/*
 * An ArgumentException subtype whose only constructor passes its message straight to the base.
 */
using System;

namespace JalveVel.Tasks
{
    public sealed class NoDataException : ArgumentException
    {
        public NoDataException(string message) : base(message) { }
    }
}
