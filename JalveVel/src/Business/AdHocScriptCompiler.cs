using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using JalveVel.Controls.BarChart;
using JalveVel.Core;
using JalveVel.ScriptCompilation;

namespace JalveVel.Business
{
    /// <summary>
    /// Compiles a FormulaProgram into a FormulaSpace class and registers it
    /// as a hi-pri plugin assembly.
    /// </summary>
    internal static class AdHocScriptCompiler
    {
        /// <summary>
        /// Every ad hoc assembly name starts with this prefix, and UnregisterAllAdHoc finds earlier
        /// ones by matching it. Changing the prefix would leave older assemblies registered.
        /// </summary>
        private const string NS_ADHOC_PREFIX = "AdHocScript_";

        // ── Ad hoc script source cache — keyed by script name ────────
        private static readonly Dictionary<string, string> _scriptSourceCache
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Stores a script's compiled source by script name.</summary>
        public static void CacheScriptSource(string scriptName, string source)
        {
            // Keys ignore case, so caching "Foo" replaces a source cached as "foo". This is a
            // static Dictionary with no locking, so it should be used from one thread.
            _scriptSourceCache[scriptName] = source;
        }

        /// <summary>Retrieves a cached script source by script name, or null if not found.</summary>
        public static string? GetCachedScriptSource(string scriptName)
        {
            return _scriptSourceCache.TryGetValue(scriptName, out var src) ? src : null;
        }

        /// <summary>Removes a cached script source by script name.</summary>
        public static void RemoveCachedScriptSource(string scriptName)
        {
            _scriptSourceCache.Remove(scriptName);
        }

        /// <summary>
        /// Compiles a FormulaProgram into a standalone in-memory assembly.
        /// </summary>
        public static CompilationResult Compile(FormulaProgram fp)
        {
            // The program is nested as FML.MY inside a throwaway tree, which mirrors the namespace
            // layout of saved user scripts.
            var fs  = new FormulaSpace { Name = "FML" };
            var ns  = new FormulaSpace { Name = "MY" };
            fs.AddFormulaSpace(ns);
            ns.Programs.Add(fp);

            return ChartScriptCompilation.CompileAssemblyFromSource(fs.CSharpSource(false), $"{NS_ADHOC_PREFIX}{fp.Name}");
        }

        /// <summary>
        /// Registers a compiled assembly as a hi-pri plugin assembly so
        /// the expression engine can find the FunctionDefinition for InvokeStudy.
        /// Unregisters any previously registered ad hoc assemblies first.
        /// </summary>
        public static Assembly RegisterAsHiPri(CompilationResult result)
        {
            // Unregister all previously registered ad hoc assemblies first —
            // only one ad hoc script can be active at a time
            UnregisterAllAdHoc();

            // Assembly.Load on raw bytes cannot unload the assembly again. Unregistering only
            // removes it from the plugin registry, so memory grows with each compile.
            var assembly = Assembly.Load(result.CompiledAssembly);
            PluginManager.RegHiPriAssembly(assembly);
            return assembly;
        }

        /// <summary>
        /// Unregisters all ad hoc script assemblies from the hi-pri registry.
        /// </summary>
        private static void UnregisterAllAdHoc()
        {
            // Only assemblies whose names carry the ad hoc prefix are removed. Other hi-pri
            // plugins stay registered.
            var toRemove = PluginManager.GetHiPriAssemblies()
                .Where(a => a.GetName().Name?.StartsWith(NS_ADHOC_PREFIX) == true)
                .ToList();

            foreach (var assembly in toRemove)
                PluginManager.UnregHiPriAssembly(assembly);
        }

        /// <summary>
        /// Appends fp to MyScripts.xml under the MY namespace, persisting the
        /// script across restarts. Also compiles MyScripts.dll so the main
        /// formula evaluator can find it alongside all other user scripts.
        /// Returns null on success, or an error message.
        /// </summary>
        public static string? SaveToMyScripts(FormulaProgram fp)
        {
            var myScriptsXmlPath = PathResolver.MyScriptsXml;

            if (!File.Exists(myScriptsXmlPath))
                return $"MyScripts.xml not found at {myScriptsXmlPath}";

            // The whole file is read, changed in memory and written back. Edits made to the file
            // between the read and the write are lost.
            var root  = FormulaSpace.Read(myScriptsXmlPath);
            var myNs  = root.Namespaces["MY"];

            if (myNs == null)
                return "MyScripts.xml is missing the 'My' namespace and cannot be saved to. Please restart JalveVel — the file will be repaired automatically on startup.";

            // The delete searches the whole tree, so a same-named script in another group is
            // removed and this one is placed under MY.
            root.DeleteFormulaProgramByName(fp.Name); // replace if already saved
            myNs.Programs.Add(fp);
            root.Write(myScriptsXmlPath); // overwrite with new script added

            // The DLL is rebuilt only after the XML has been written. If compiling fails, the XML
            // already contains the new script.
            root.Compile(PathResolver.MyScriptsDll); // rebuild MyScripts.dll so main evaluator can find it

            return null; // success
        }

        /// <summary>
        /// Saves a script into a named group within MyScripts.xml under the MY namespace.
        /// The group sub-namespace is created if it does not already exist.
        /// Returns null on success, or an error message.
        /// </summary>
        public static string? SaveToMyScriptsGroup(FormulaProgram fp, string groupName)
        {
            var myScriptsXmlPath = PathResolver.MyScriptsXml;

            if (!File.Exists(myScriptsXmlPath))
                return $"MyScripts.xml not found at {myScriptsXmlPath}";

            var root = FormulaSpace.Read(myScriptsXmlPath);
            var myNs = root.Namespaces["MY"];

            if (myNs == null)
                return "MyScripts.xml is missing the 'My' namespace and cannot be saved to. Please restart JalveVel — the file will be repaired automatically on startup.";

            // Find or create the group sub-namespace
            var group = myNs.Namespaces[groupName];
            // The group is created only when absent. An existing group with this name is reused,
            // and its other scripts stay in it.
            if (group == null)
            {
                group = new FormulaSpace(groupName) { GroupOnly = true };
                myNs.AddFormulaSpace(group);
            }

            root.DeleteFormulaProgramByName(fp.Name); // replace if already saved
            group.AddFormulaProgram(fp);
            root.Write(myScriptsXmlPath); // overwrite with new script added

            root.Compile(PathResolver.MyScriptsDll); // rebuild MyScripts.dll so main evaluator can find it

            return null; // success
        }

        /// <summary>
        /// Saves a list of scripts into a named group within MyScripts.xml and compiles once.
        /// Skips any script whose name already exists in MyScripts.xml.
        /// </summary>
        public static string? SaveAllToMyScriptsGroup(List<FormulaProgram> fps, string groupName)
        {
            // Null or empty input counts as success and does not touch the file.
            if (fps == null || fps.Count == 0)
                return null;

            var myScriptsXmlPath = PathResolver.MyScriptsXml;

            if (!File.Exists(myScriptsXmlPath))
                return $"MyScripts.xml not found at {myScriptsXmlPath}";

            var root = FormulaSpace.Read(myScriptsXmlPath);
            var myNs = root.Namespaces["MY"];

            if (myNs == null)
                return "MyScripts.xml is missing the 'My' namespace and cannot be saved to. Please restart JalveVel — the file will be repaired automatically on startup.";

            FormulaSpace? group = null;
            var anyAdded = false;

            foreach (var fp in fps)
            {
                // Only add to MyScripts.xml if this script doesn't exist anywhere in the root tree
                if (root.FindFormulaProgramByName(fp.Name) != null)
                    continue;

                // The group is looked up or created only once a script will actually be added. If
                // every script is skipped, no empty group is left in the tree.
                if (group == null)
                {
                    group = myNs.Namespaces[groupName];
                    if (group == null)
                    {
                        group = new FormulaSpace(groupName) { GroupOnly = true };
                        myNs.AddFormulaSpace(group);
                    }
                }

                group.AddFormulaProgram(fp);
                anyAdded = true;
            }

            // If every script already existed, the write and the costly compile are both skipped.
            if (!anyAdded)
                return null; // nothing new to add

            root.Write(myScriptsXmlPath);
            root.Compile(PathResolver.MyScriptsDll);

            return null;
        }

        /// <summary>
        /// Checks whether a script with the given name already exists in MyScripts.xml.
        /// </summary>
        public static bool ExistsInMyScripts(string name)
        {
            if (!File.Exists(PathResolver.MyScriptsXml))
                return false;

            var root = FormulaSpace.Read(PathResolver.MyScriptsXml);
            return root.FindFormulaProgramByName(name) != null;
        }
    }
}
