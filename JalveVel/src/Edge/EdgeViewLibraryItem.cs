/*
 * Plain holder for a name, display name and description plus an internal module Type; the
 * parameterless constructor leaves all four null.
 */
using System;
using System.Reflection;

namespace JalveVel.Edge
{
    class EdgeViewLibraryItem
    {
        [Obfuscation(Exclude=true)]
        public string Name { get; set; }
        [Obfuscation(Exclude=true)]
        public string DisplayName { get; set; }
        [Obfuscation(Exclude=true)]
        public string Description { get; set; }
        internal Type ModuleType { get; set; }

        public EdgeViewLibraryItem()
        {

        }
    }
}
