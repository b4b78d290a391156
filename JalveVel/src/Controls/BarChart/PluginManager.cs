using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using JalveVel.Edge.Scripting;

namespace JalveVel.Controls.BarChart
{
    /// <summary>
    /// Loads compiled chart-script DLLs into the registry that ChartScriptLibrary keeps (there is
    /// only that one); the hi-pri calls are that registry's own.
    /// </summary>
    public class PluginManager
    {
        public static PluginManager Instance { get; } = new PluginManager();

        /// <summary>Loads every DLL of a folder.</summary>
        public void Load(string folder)
        {
            if (!Directory.Exists(folder)) return;
            foreach (string dll in Directory.GetFiles(folder, "*.dll").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                Register(dll);
            ChartScriptLibrary.SortRegisteredAssembliesBySearchOrder();
            ChartScriptLibrary.NotifyLibraryUpdated();
        }

        /// <summary>
        /// Loads one DLL from its bytes (the file stays free for the next compile), replacing the
        /// assembly of the same name loaded before.
        /// </summary>
        public static void LoadNow(string dll)
        {
            if (!File.Exists(dll)) return;
            Register(dll);
            ChartScriptLibrary.SortRegisteredAssembliesBySearchOrder();
            ChartScriptLibrary.NotifyLibraryUpdated();
        }

        // Registry key (the image's hash) of the assembly last loaded under each assembly name.
        private static readonly Dictionary<string, string> keyByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static void Register(string dll)
        {
            byte[] image = File.ReadAllBytes(dll);
            string hash;
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(image));
            Assembly assembly = Assembly.Load(image);
            lock (keyByName)
            {
                if (keyByName.TryGetValue(assembly.GetName().Name, out string old))
                    ChartScriptLibrary.UnregAssembly(old);
                keyByName[assembly.GetName().Name] = hash;
            }
            ChartScriptLibrary.RegAssembly(hash, assembly);
        }

        public static void RegHiPriAssembly(Assembly a) => ChartScriptLibrary.RegHiPriAssembly(a);

        public static void UnregHiPriAssembly(Assembly a) => ChartScriptLibrary.UnregHiPriAssembly(a);

        public static IReadOnlyList<Assembly> GetHiPriAssemblies() => ChartScriptLibrary.GetHiPriAssemblies();
    }
}
