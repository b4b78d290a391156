/*
 * Resolves types during deserialization by looking each type name up in an assembly loaded from a
 * fixed path, ignoring the assembly name recorded in the stream. If that assembly has no such
 * type, it falls back to the normal lookup using the recorded type and assembly names, and returns
 * null when neither lookup finds the type.
 */
using JalveVel.Edge;
using System;
using System.Runtime.Serialization;
using System.Reflection;

namespace JalveVel.Business
{
    internal sealed class SelectorDeserializationBinder : SerializationBinder
    {
        private string newAssemblyLocation;

        public SelectorDeserializationBinder(string newAssemblyLocation)
        {
            this.newAssemblyLocation =
                newAssemblyLocation;
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            Type typeToDeserialize = null;

            // Get the type using the typeName and
            // assemblyName.

            Assembly ass = Assembly.LoadFrom(newAssemblyLocation);

            // LoadFrom runs on every bind with the same path each time.
            typeToDeserialize = ass.GetType(typeName);

            if (typeToDeserialize == null)
            {
                typeToDeserialize = Type.GetType(
                    String.Format("{0}, {1}",
                    typeName, assemblyName));
            }

            return typeToDeserialize;
        }
    }
}
