/*
 * Keeps the registry of compiled chart-script assemblies and turns script references into formula
 * instances, library items and source text. Assemblies are registered under a file-hash key and
 * only become searchable once SortRegisteredAssembliesBySearchOrder rebuilds searchAssemblies from
 * them, so registration and sorting must happen in that order. A separate high-priority list is
 * searched before searchAssemblies when a formula is resolved by name; an unknown name yields an
 * FML.ERROR formula that carries the wrapped name. Source lookups, provenance and declared output
 * lines are read from the chart-script XML files in ScriptXmlSearchPaths order, and deletions
 * rewrite and recompile the affected XML. All registry state is static and shared, with changes
 * made under registryLock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows.Forms.VisualStyles;
using JalveVel.Controls.BarChart;
using System.ComponentModel;
using System.Drawing;
using JalveVel.Core;
using Serilog;
using JalveVel.Properties;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Reflection.Metadata;
using JalveVel.Business;

namespace JalveVel.Edge.Scripting
{
    /// <summary>
    /// Registry of compiled chart-script assemblies and lookup of chart-script formulas.
    /// </summary>
    internal sealed class ChartScriptLibrary
    {
        /// <summary>
        /// User-facing category captions; getLibraryItem picks one per formula from its TypeName
        /// prefix.
        /// </summary>
        public const string candlePatternDisplayCategory = "TALib Candle Pattern Scans";
        public const string systemScansDisplayCategory = "System Scans";
        public const string systemIndicatorDisplayCategory = "System Indicators";
        public const string myScriptsDisplayCategory = "My Scripts";
        public const string HKScriptsDisplayCategory = "HK Scripts";
        public const string OBUGScriptsDisplayCategory = "OBUG Scripts";
        public const string BMRScriptsDisplayCategory = "BMR Scripts";
        public const string JalvoRaScriptsDisplayCategory = "JalvoRa Scripts";
        public const string hpetffDisplayCategory = "High Probability ETF Trading";
        public const string templateScriptsCategory = "Template Scripts";
        public const string optionsDataDisplayCategory = "Options Data Scripts";
        public const string patternRecognitionDisplayCategory = "Pattern Recognition Scripts";
        public const string earningsDataDisplayCategory = "Earnings Data Scripts";
        public const string NorgateDataScriptsDisplayCategory = "Norgate Data Scripts";

        /// <summary>
        /// Icons are resolved once in static initializers; the options, pattern-recognition and ND
        /// categories share the same resource image.
        /// </summary>
        private static System.Drawing.Image candlePatternIcon = JalveVel.Properties.EngineResources.CandlePatternSelectorConfig16x16;
        private static System.Drawing.Image myScriptsIcon = JalveVel.Properties.EngineResources.document_text_user_16x16;
        private static System.Drawing.Image systemIndicatorsIcon = JalveVel.Properties.EngineResources.scripteditorscripticon16x16;
        private static System.Drawing.Image systemScansIcon = JalveVel.Properties.EngineResources.EventSelector16x16;
        private static System.Drawing.Image optionsDataIcon = JalveVel.Properties.EngineResources.OptionsDataIcon_16x16;
        private static System.Drawing.Image earningsDataIcon = JalveVel.Properties.EngineResources.EarningsDataIcon_16x16;
        private static System.Drawing.Image patternRecognitionScriptsIcon = JalveVel.Properties.EngineResources.OptionsDataIcon_16x16;
        private static System.Drawing.Image NorgateDataScriptsIcon = JalveVel.Properties.EngineResources.OptionsDataIcon_16x16;
        private static System.Drawing.Image hkScriptsIcon = JalveVel.Properties.EngineResources.secure_user_16x16;
        private static System.Drawing.Image OBUGScriptsIcon = JalveVel.Properties.EngineResources.OBUG_16x16;
        /// <summary>
        /// This resource is a byte array, not an Image, so it goes through LoadImageFromBytes.
        /// </summary>
        private static System.Drawing.Image BMRScriptIcon = LoadImageFromBytes(JalveVel.Properties.EngineResources.bmr_icon_16x16);
        private static System.Drawing.Image JalvoRaScriptsIcon = JalveVel.Properties.EngineResources.JalvoRaIcon_16x16px;
        private static System.Drawing.Image tbRSI2575Icon = JalveVel.Properties.EngineResources.ETFTB_RSI2575_16x16;
        private static System.Drawing.Image tb3DayHiLoIcon = JalveVel.Properties.EngineResources.ETFTB_3DAYHILO_16x16;
        private static System.Drawing.Image tbR3Icon = JalveVel.Properties.EngineResources.ETFTB_R3_16x16;
        private static System.Drawing.Image tbPercentBIcon = JalveVel.Properties.EngineResources.ETFTB_PCTB_16x16;
        private static System.Drawing.Image tbMDUMDDIcon = JalveVel.Properties.EngineResources.ETFTB_MDUMDD_16x16;
        private static System.Drawing.Image tbRSI1069094Icon = JalveVel.Properties.EngineResources.ETFTB_RSI1069094_16x16;
        private static System.Drawing.Image tbTPSIcon = JalveVel.Properties.EngineResources.ETFTB_TPS_16x16;

        // Registry lock for thread safety
        private static readonly object registryLock = new object();

        // Create an Image from an embedded PNG resource's bytes at the resource's native size (no icon-frame scaling).
        private static System.Drawing.Image LoadImageFromBytes(byte[] bytes) {
            // Image.FromStream needs its stream to stay open for the image's lifetime, so the
            // pixels are copied into a new Bitmap before both the stream and the temporary image
            // are disposed.
            using (var ms = new System.IO.MemoryStream(bytes)) {
                using (var img = System.Drawing.Image.FromStream(ms)) {
                    return new System.Drawing.Bitmap(img);
                }
            }
        }
        
        /// <summary>
        /// Searched first by GetFormulaByName(string). Every change replaces the list with a new
        /// one instead of editing it in place, so a loop already enumerating the old list is not
        /// disturbed.
        /// </summary>
        private static List<Assembly> HiPriAssemblies = new List<Assembly>();
        internal static List<DesignerCodeLibraryItem> allChartScripts = new List<DesignerCodeLibraryItem>(6000);
        /// <summary>
        /// File-hash key to compiled assembly. The first assembly registered for a hash is kept; it
        /// only reaches searchAssemblies after a re-sort.
        /// </summary>
        private static Dictionary<string, Assembly> registeredAssemblies = new Dictionary<string, Assembly>();
        /// <summary>
        /// Ordered snapshot rebuilt by SortRegisteredAssembliesBySearchOrder and read by
        /// GetAllFormulas and GetFormulaByName.
        /// </summary>
        private static List<Assembly> searchAssemblies = new List<Assembly>();

        // Built-in chart-script XMLs, treated as system scripts.
        public static List<string> AllProtectedSystemScriptFilenames = new List<string> {
            "SystemIndicators.xml","SystemScans.xml","SystemStops.xml","HighProbabilityETFTrading.xml",
            "OptionsDataScripts.xml","EarningsDataScripts.xml","PatternRecognition.xml","NorgateDataScripts.xml",
            "SystemCandlePatternScans.xml","HKScripts.xml"};

        /// <summary>
        /// Prefixes are matched against assembly full names. They follow the compiled-DLL naming
        /// used in DeleteLibraryItems, where every '.' of the XML file name becomes '_'.
        /// </summary>
        private static List<string> priorityOrder = new List<string>() {
                "SystemIndicators_xml",  "SystemScans_xml", "SystemStops_xml", "PatternRecognition_xml",
                "HighProbabilityETFTrading_xml", "MyScripts_xml", "OptionsDataScripts_xml", "EarningsDataScripts_xml",
                "SystemCandlePatternScans_xml", "NorgateDataScripts_xml", "HKScripts_xml", "ImportedScripts_xml"
          };

        // Assemblies matched by these priorityOrder prefixes rank after all other registered assemblies.
        private static readonly HashSet<string> lowestPriorityAssemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ImportedScripts_xml" };

        /// <summary>
        /// Declared-output-line cache per XML path, keyed case-insensitively. The dictionary also
        /// serves as the lock for GetDeclaredOutputLinesForAllScripts.
        /// </summary>
        private static readonly Dictionary<string, OutputLineFileIndex> outputLineIndexByFile = new Dictionary<string, OutputLineFileIndex>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Raised only from NotifyLibraryUpdated, with a null sender.
        /// </summary>
        public static event EventHandler<EventArgs> OnLibraryUpdated;

        // Builds a library item for every formula in the search assemblies.
        internal static List<DesignerCodeLibraryItem> GetAllScripts(HashSet<string> favoriteScripts = null)
        {
            // Only assemblies in searchAssemblies get a path. Formulas from high-priority
            // assemblies are not listed here at all, because GetAllFormulas does not read that
            // list.
            var assemblyToTreePath = new Dictionary<Assembly, string>();

            // Pre-calculate mapping from Assembly to the treeviewpath in designer
            foreach (var asm in searchAssemblies) {
                string name = asm.GetName().Name;  // e.g. "HKScripts_xml"
                // Only the last underscore is replaced: "HKScripts_xml" becomes "HKScripts.xml"
                // and "My_Set_xml" becomes "My_Set.xml". A name with no underscore, or only a
                // leading one, gets no entry.
                int idx = name.LastIndexOf('_');
                if (idx > 0) {  // Found valid '_' that's not at position 0
                    string path = name.Remove(idx, 1).Insert(idx, "."); // Replace '_' with '.'
                    assemblyToTreePath[asm] = path;
                }
            }

            // Get all scripts
            var result = new List<DesignerCodeLibraryItem>();
            // Formulas arrive in searchAssemblies order, so the result follows the sorted search
            // priority.
            foreach (var fb in GetAllFormulas())
            {
                string treeviewpath;
                // Get the treeview path from the pre-calculated dictionary
                assemblyToTreePath.TryGetValue(fb.GetType().Assembly, out treeviewpath);

                var item = getLibraryItem(fb, treeviewpath, favoriteScripts);
                result.Add(item);
            }

            return result;
        }

        /// <summary>
        /// Builds one designer item. The TypeName prefix decides category, sort order and icon, and
        /// the rest is copied from the formula and its type.
        /// </summary>
        private static DesignerCodeLibraryItem getLibraryItem(FormulaBase fb, string sourceFilename = null, HashSet<string> favoriteScripts = null)
        {
            var item = new DesignerCodeLibraryItem
            {
                DisplayName = fb.CombineName,
            };

            // Default to System Indicators
            string displayCategory = systemIndicatorDisplayCategory;
            // Values kept for a TypeName that matches no prefix below. Both this default and the
            // "Fml." branch land in System Indicators, with sort orders 3 and 5 respectively.
            int sortOrder = 3;
            System.Drawing.Image icon = systemIndicatorsIcon;

            // Set display category using the TypeName prefix
            if (fb.TypeName.StartsWith("My.", StringComparison.OrdinalIgnoreCase))
            {
                sortOrder = 0;
                displayCategory = myScriptsDisplayCategory;
                icon = myScriptsIcon;
            }
            else if (fb.TypeName.StartsWith("OB.", StringComparison.OrdinalIgnoreCase) || fb.TypeName.StartsWith("OBUG.", StringComparison.OrdinalIgnoreCase))
            {
                sortOrder = 1;
                displayCategory = OBUGScriptsDisplayCategory;
                icon = OBUGScriptsIcon;
            }
            else if (fb.TypeName.StartsWith("BMR.", StringComparison.OrdinalIgnoreCase))
            {
                sortOrder = 2;
                displayCategory = BMRScriptsDisplayCategory;
                icon = BMRScriptIcon;
            }
            else if (fb.TypeName.StartsWith("GE.", StringComparison.OrdinalIgnoreCase))
            {
                sortOrder = 4;
                displayCategory = JalvoRaScriptsDisplayCategory;
                icon = JalvoRaScriptsIcon;
            }
            else if (fb.TypeName.StartsWith("Fml.", StringComparison.OrdinalIgnoreCase))
            {
                sortOrder = 5;
                displayCategory = systemIndicatorDisplayCategory;
                icon = systemIndicatorsIcon;
            }
            else if (fb.TypeName.StartsWith("Scan.", StringComparison.OrdinalIgnoreCase))
            {
                displayCategory = systemScansDisplayCategory;
                sortOrder = 6;
                icon = systemScansIcon;
            }
            else if (fb.TypeName.StartsWith("Options.", StringComparison.OrdinalIgnoreCase))
            {
                displayCategory = optionsDataDisplayCategory;
                sortOrder = 7;
                icon = optionsDataIcon;
            }
            else if (fb.TypeName.StartsWith("PR.", StringComparison.OrdinalIgnoreCase))
            {
                displayCategory = patternRecognitionDisplayCategory;
                sortOrder = 8;
                icon = patternRecognitionScriptsIcon;
            }
            else if (fb.TypeName.StartsWith("Earnings.", StringComparison.OrdinalIgnoreCase))
            {
                displayCategory = earningsDataDisplayCategory;
                sortOrder = 9;
                icon = earningsDataIcon;
            }
            else if (fb.TypeName.StartsWith("ND.", StringComparison.OrdinalIgnoreCase))
            {
                displayCategory = NorgateDataScriptsDisplayCategory;
                sortOrder = 10;
                icon = NorgateDataScriptsIcon;
            }
            else if (fb.TypeName.StartsWith("HPETF.", StringComparison.OrdinalIgnoreCase))
            {
                // Within this category the icon comes from DisplayName, not TypeName. A name
                // matching none of the patterns keeps the System Indicators icon set above.
                displayCategory = hpetffDisplayCategory;
                sortOrder = 11;
                // Set icon based on script name pattern
                if (fb.DisplayName.StartsWith("RSI2575", StringComparison.OrdinalIgnoreCase))
                    icon = tbRSI2575Icon;
                else if (fb.DisplayName.StartsWith("ThreeDay", StringComparison.OrdinalIgnoreCase))
                    icon = tb3DayHiLoIcon;
                else if (fb.DisplayName.StartsWith("R3", StringComparison.OrdinalIgnoreCase))
                    icon = tbR3Icon;
                else if (fb.DisplayName.StartsWith("PercentB", StringComparison.OrdinalIgnoreCase))
                    icon = tbPercentBIcon;
                else if (fb.DisplayName.StartsWith("MDUMDD", StringComparison.OrdinalIgnoreCase))
                    icon = tbMDUMDDIcon;
                else if (fb.DisplayName.StartsWith("RSI1069094", StringComparison.OrdinalIgnoreCase))
                    icon = tbRSI1069094Icon;
                else if (fb.DisplayName.StartsWith("TPS", StringComparison.OrdinalIgnoreCase))
                    icon = tbTPSIcon;
            }
            else if (fb.TypeName.StartsWith("TALib.Cdl", StringComparison.OrdinalIgnoreCase))  // TypeName is in the form "TALib.CdlScriptName"
            {
                // Only "TALib.Cdl..." names qualify; any other "TALib." type falls through to the
                // default category.
                sortOrder = 12;
                displayCategory = candlePatternDisplayCategory;
                icon = candlePatternIcon;
            }
            else if (fb.TypeName.StartsWith("HK.", StringComparison.OrdinalIgnoreCase))
            {
                sortOrder = 13;
                displayCategory = HKScriptsDisplayCategory;
                icon = hkScriptsIcon;
            }

            item.Name = fb.Name;
            item.DisplayCategory = displayCategory;
            item.DisplayCategorySortOrder = sortOrder;
            item.Icon = icon;
            item.Description = fb.Description;
            item.CreateType = fb.GetType();
            item.Category = DesignerCodeCategory.ChartScript;
            item.IsCodeEditable = true;
            // A type without ScriptEventsAttribute reports neither entry nor exit events.
            ScriptEventsAttribute? attr = fb.GetType().GetCustomAttribute<ScriptEventsAttribute>();
            item.HasEntryEvents = attr?.HasEntryEvents ?? false;
            item.HasExitEvents = attr?.HasExitEvents ?? false;
            // This is the tree path from GetAllScripts, such as "HKScripts.xml".
            // DeleteLibraryItems and IsSystemScript read it back as a file name.
            item.SourceFilename = sourceFilename ?? "";
            item.ScriptGroup = fb.DisplayCategory ?? "";  // user-facing script group from XML category attribute, used for library search/filter
            // Favorites are matched on the CLR full type name, not on DisplayName or Name.
            item.IsFavorite = favoriteScripts != null && favoriteScripts.Contains(fb.GetType().FullName);

            return item;
        }

        // Back-compat wrapper; delegates to the batch flow.
        public static bool DeleteLibraryItemFromMyScripts(DesignerCodeLibraryItem li) => DeleteLibraryItem(li);


        /// <summary>
        /// Deletes single <see cref="DesignerCodeLibraryItem"/> library item and returns true if deleted from the user-script XML
        /// </summary>
        /// <param name="li"></param>
        /// <returns></returns>
        public static bool DeleteLibraryItem(DesignerCodeLibraryItem li) => DeleteLibraryItems(new[] { li }).Contains(li);

        /// Batch deletion. Groups the items by SourceFilename, then for each file loads the
        /// FormulaSpace once, deletes all items belonging to that file, and writes and
        /// recompiles the file once. Items of a file that can't be found or read are not
        /// deleted. Returns the deleted items.
        public static HashSet<DesignerCodeLibraryItem> DeleteLibraryItems(IEnumerable<DesignerCodeLibraryItem> items)
        {
            // Collects only the items whose program was actually removed, so callers can tell
            // which requests succeeded.
            var deletedItems = new HashSet<DesignerCodeLibraryItem>();
            // Null items and items without a SourceFilename are skipped silently. Grouping ignores
            // case, so "A.xml" and "a.XML" share one load, write and compile.
            foreach (var byFile in items
                .Where(li => li != null && !string.IsNullOrEmpty(li.SourceFilename))
                .GroupBy(li => li.SourceFilename, StringComparer.OrdinalIgnoreCase))
            {
                // SourceFilename is resolved against the user chart-scripts folder, so an item's
                // file must live there to be deleted.
                string fullPath = Path.Combine(PathResolver.UserChartScriptsDir, byFile.Key);
                if (!File.Exists(fullPath)) {
                    continue;
                }
                // A null result only happens when the file has vanished since the existence check
                // above.
                var rootFs = loadRootFSFromFile(fullPath);
                if (rootFs == null) {
                    continue;
                }
                bool anyDeleted = false;
                // Distinct stops an item listed twice from being deleted twice. An item whose name
                // is not found in the file is left out of the result.
                foreach (var li in byFile.Distinct()) {
                    if (rootFs.DeleteFormulaProgramByName(li.Name)) {
                        deletedItems.Add(li);
                        anyDeleted = true;
                    }
                }
                // The file is written and recompiled only when at least one program was removed;
                // otherwise it is left untouched.
                if (anyDeleted) {
                    rootFs.Write(fullPath);
                    // Match the XML's compiled-DLL naming: 'TBRsi2575.xml'
                    // compiles to '..\ChartScriptCompiled\TBRsi2575_xml.dll'.
                    string dllFileName = Path.GetFileName(fullPath).Replace('.', '_');
                    string dllFullPath = Path.Combine(PathResolver.ChartScriptCompiledDir, dllFileName + ".dll");
                    // The new DLL is neither registered nor announced here; no call to RegAssembly
                    // or OnLibraryUpdated follows.
                    rootFs.Compile(dllFullPath);   // recompile once for the whole file
                }
            }
            return deletedItems;
        }

        public static bool IsSystemScript(DesignerCodeLibraryItem li)
        {
            // List.Contains compares with case-sensitive ordinal equality, so only the exact
            // spelling of a listed file name counts as a system script.
            return !string.IsNullOrEmpty(li.SourceFilename) && AllProtectedSystemScriptFilenames.Contains(li.SourceFilename);
        }

        /// <summary>
        /// Loads the FormulaSpace tree from a chart-script XML file, or returns null when the
        /// file does not exist.
        /// </summary>
        private static FormulaSpace? loadRootFSFromFile(string filename)
        {
            // A missing file gives null rather than an exception; how FormulaSpace.Read handles a
            // malformed file is left to it, and several callers wrap this call in try/catch.
            FormulaSpace? rootFs = null;
            if (File.Exists(filename))
            {
                rootFs = FormulaSpace.Read(filename);
            }
            return rootFs;
        }

        /// <summary>
        /// Sorts already-registered assemblies using client/my scripts priority
        /// </summary>
        /// <returns></returns>
        public static void SortRegisteredAssembliesBySearchOrder()
        {
            var sorted = new List<Assembly>();

            lock (registryLock)  // Lock for thread-safe read/write
            {
                // The registry values are copied to a list so the prefix loops below walk a fixed
                // snapshot.
                var registeredList = registeredAssemblies.Values
                .Where(a => a?.FullName != null)  // a?.FullName != null just for compiler warning (never null)
                .ToList();

                // Track added assemblies
                var addedAssemblyHashset = new HashSet<Assembly>();
                var lowestPriorityList = new List<Assembly>();

                // Add in order of priority
                foreach (var prefix in priorityOrder)
                {
                    foreach (var assembly in registeredList)
                    {
                        if (assembly.FullName.StartsWith(prefix))
                        {
                            // Lowest-priority fallbacks go after every other assembly.
                            if (lowestPriorityAssemblies.Contains(prefix))
                                lowestPriorityList.Add(assembly);
                            else
                                sorted.Add(assembly);
                            addedAssemblyHashset.Add(assembly);
                            break;  // only the first assembly matching a prefix takes its slot
                        }
                    }
                }
                // Add remaining assemblies not in priorityOrder
                foreach (var assembly in registeredList.Where(a => !addedAssemblyHashset.Contains(a)).OrderBy(a => a.FullName, StringComparer.OrdinalIgnoreCase))
                {
                    sorted.Add(assembly);
                    addedAssemblyHashset.Add(assembly);
                }

                // Lowest-priority matches are appended last, behind even the unlisted assemblies.
                sorted.AddRange(lowestPriorityList);
                // The whole list is swapped in one assignment under the lock; readers see either
                // the old order or the new one.
                searchAssemblies = sorted;
            }
            // Runs outside the lock on the local list, because it reflects over every type and
            // only writes log entries.
            WarnOnDuplicateScriptNames(sorted);
        }

        // Flags chart scripts defined in more than one registered assembly; assemblies are searched in
        // sorted order, so the earliest wins.
        private static void WarnOnDuplicateScriptNames(List<Assembly> assemblies)
        {
            try
            {
                // Maps each formula type name, ignoring case, to the assemblies defining it, in
                // search order. The first entry is therefore the one the searchAssemblies loop in
                // GetFormulaByName reaches first.
                var namesToAssemblies = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var assembly in assemblies)
                {
                    string assemblyKey = assembly.GetName().Name;
                    foreach (var type in assembly.GetTypes())
                    {
                        // Only types under the "FML." namespace count (case-sensitive here), since
                        // GetFormulaByName resolves names as "FML." plus the upper-cased name.
                        if (type.FullName != null && type.FullName.StartsWith("FML.", StringComparison.Ordinal) && typeof(FormulaBase).IsAssignableFrom(type))
                        {
                            if (!namesToAssemblies.TryGetValue(type.FullName, out var list))
                                namesToAssemblies[type.FullName] = list = new List<string>();
                            list.Add(assemblyKey);
                        }
                    }
                }
                foreach (var pair in namesToAssemblies.Where(k => k.Value.Count > 1))
                    Log.Warning("Chart script {Script} exists in {Count} assemblies ({Assemblies}); {Winner} wins",
                        pair.Key, pair.Value.Count, string.Join(", ", pair.Value), pair.Value[0]);
            }
            catch (ReflectionTypeLoadException ex)
            {
                // The catch sits outside the assembly loop, so one assembly whose types cannot
                // load ends the whole scan. Only a debug entry is written.
                Log.Debug(ex, "Duplicate-script scan skipped: types could not be loaded");
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Duplicate-script scan failed");
            }
        }

        /// <summary>
        /// routine to register compiled script assemblies under their file hash key
        /// </summary>
        /// <param name="a"></param>
        /// <param name="fileHash"></param>
        public static void RegAssembly(string fileHash, Assembly a)
        {
            // A null assembly is rejected with a warning, which keeps null values out of
            // registeredAssemblies.
            if (a == null) {
                Log.Warning("RegAssembly called with a null assembly for hash {Hash} - ignored", fileHash);
                return;
            }
            lock (registryLock)
            {
                // An existing key is left alone, so a new assembly for the same hash takes effect
                // only after UnregAssembly. searchAssemblies is not touched;
                // SortRegisteredAssembliesBySearchOrder must run afterwards.
                if (!registeredAssemblies.ContainsKey(fileHash)) {
                    registeredAssemblies[fileHash] = a;
                }
            }
            
        }

        public static void NotifyLibraryUpdated() {
            // Handlers run synchronously on the calling thread.
            OnLibraryUpdated?.Invoke(null, new EventArgs());
        }

        public static void RegHiPriAssembly(Assembly a)
        {
            lock (registryLock)
            {
                if (!HiPriAssemblies.Contains(a))
                {
                    // The newest registration goes to the front and earlier ones keep their
                    // relative order. Re-registering a present assembly changes nothing;
                    // PromoteHiPriAssembly moves it instead.
                    var newList = new List<Assembly>(HiPriAssemblies.Count + 1) { a };
                    newList.AddRange(HiPriAssemblies);
                    HiPriAssemblies = newList;
                }
            }
        }

        /// <summary>
        /// Moves an already registered high-priority assembly to the front of the search list,
        /// so its types are found before same-named types in other high-priority assemblies.
        /// </summary>
        public static void PromoteHiPriAssembly(Assembly a)
        {
            lock (registryLock)
            {
                // Does nothing when the list is empty, the assembly is already first, or it was
                // never registered.
                if (HiPriAssemblies.Count == 0 || ReferenceEquals(HiPriAssemblies[0], a) || !HiPriAssemblies.Contains(a)) return;
                var newList = new List<Assembly>(HiPriAssemblies.Count) { a };
                // Identity comparison keeps every other assembly in its current order behind the
                // promoted one.
                newList.AddRange(HiPriAssemblies.Where(x => !ReferenceEquals(x, a)));
                HiPriAssemblies = newList;
            }
        }

        /// <summary>
        /// routine to unregister compiled script assemblies by their file hash key
        /// </summary>
        /// <param name="fileHash"></param>
        public static void UnregAssembly(string fileHash)
        {
            lock (registryLock)
            {
                // Removing an absent key is a no-op. searchAssemblies still holds the assembly
                // until the next sort.
                registeredAssemblies.Remove(fileHash);

                // Also reset the high-priority assembly list
                HiPriAssemblies = new List<Assembly>();
            }

        }

        public static void UnregHiPriAssembly(Assembly a)
        {
            lock (registryLock)
            {
                // Copies before removing, as in RegHiPriAssembly. Only the first occurrence is
                // removed, and an absent assembly still yields a fresh, unchanged list.
                var newList = new List<Assembly>(HiPriAssemblies);
                newList.Remove(a);
                HiPriAssemblies = newList;
            }
        }

        /// <summary>
        /// High-priority assemblies are searched for scripts before the registered assemblies
        /// </summary>
        /// <returns></returns>
        public static IReadOnlyList<Assembly> GetHiPriAssemblies() => HiPriAssemblies;

        /// <summary>
        /// Clears all assemblies from the GetFormula library search.
        /// </summary>
        /// <returns></returns>
        public static void UnregAllAssemblies()
        {
            lock (registryLock)  // Lock for thread-safe access
            {
                // All three collections are replaced with new instances rather than cleared, so
                // lists already handed out keep their old contents.
                HiPriAssemblies = new List<Assembly>();
                registeredAssemblies = new Dictionary<string, Assembly>();
                searchAssemblies = new List<Assembly>();
            }
        }

        /// <summary>
        /// routine to get registered compiled script assemblies fileHash key
        /// </summary>
        /// <param name="a"></param>
        /// <returns>key</returns>
        public static string? GetAssemblyKey(Assembly a)
        {
            string? key = null;
            lock (registryLock)
            {
                // Linear scan by reference. If one assembly sat under several hashes, the first in
                // dictionary order would be returned.
                var item = registeredAssemblies.FirstOrDefault(x => x.Value == a);
#pragma warning disable CS8625
                if (!item.Equals(default(KeyValuePair<string,Assembly>)))
                {
                    key = item.Key;
                }
#pragma warning restore CS8625
            }
            return key;
        }

        public static MemberInfo[] GetAllMembers()
        {
            // Inherited public instance members are included; inherited statics are not, since
            // FlattenHierarchy is absent.
            return typeof(FormulaBase).GetMembers(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
        }

        public static string[] GetAllNativeMethods()
        {
            var members = GetAllMembers();
            ArrayList natives = new ArrayList();
            for (int i = 0; i < members.Length; i++)
            {
                // Any attribute qualifies, not a specific one. Overloaded methods contribute their
                // name once per overload.
                if (members[i].GetCustomAttributes(false).Length > 0)   // only members carrying an attribute
                {
                    natives.Add(members[i].Name);
                }
            }
            return (string[])natives.ToArray(typeof(string));
        }

        /// <summary>
        /// Scans every assembly in the search list for chart-script formulas
        /// (i.e. anything that subclasses FormulaBase).
        /// </summary>
        /// <returns>List of all the ChartScript Formulas</returns>
        public static List<FormulaBase> GetAllFormulas()
        {
            // Only searchAssemblies is scanned; high-priority assemblies are not included.
            List<FormulaBase> formulaList = new List<FormulaBase>();
            foreach (var asm in searchAssemblies)
            {
                var asmFormulasList = GetAllFormulas(asm);
                formulaList.AddRange(asmFormulasList);
            }
            return formulaList;
        }

        public static List<FormulaBase> GetAllFormulas(Assembly a)
        {
           List<FormulaBase> formulaList = new List<FormulaBase>();
           try
           {
                // GetTypes can throw ReflectionTypeLoadException; the catch below then returns an
                // empty list for the whole assembly.
                var types = a.GetTypes();
                foreach (Type type in types)
                {
                    // Direct and indirect subclasses count, but FormulaBase itself does not.
                    if (type.IsSubclassOf(typeof(FormulaBase)))
                    {
                        // Needs a public parameterless constructor. An abstract or
                        // constructor-less subclass throws, which ends the scan and leaves only
                        // the formulas collected so far.
                        FormulaBase fb = (FormulaBase)Activator.CreateInstance(type);
                        // Only the first UserCategoryAttribute declared directly on the type is
                        // used; inherited ones are ignored because inherit is false.
                        var customAttrs = (UserCategoryAttribute[])type.GetCustomAttributes(typeof(UserCategoryAttribute), false);
                        if (customAttrs.Length > 0)
                            fb.DisplayCategory = customAttrs[0].Category;
                        formulaList.Add(fb);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Debug(e, $"Error loading compiled chart script DLL {a.FullName}");
            }
            return formulaList;
        }

        public static string[] GetAllFormulasStrings()
        {
            // Instantiates every formula only to read its TypeName, in searchAssemblies order.
            List<FormulaBase> formulaList = GetAllFormulas();
            ArrayList lst = new ArrayList();
            foreach (FormulaBase fb in formulaList)
            {
                lst.Add(fb.TypeName);
            }
            return (string[])lst.ToArray(typeof(string));
        }

        public static FormulaBase? GetFormulaByName(string dllFilename, string formulaName)
        {
            return null;
        }

        // Creates the named formula from the assembly, applying inline params and the output-line filter
        public static FormulaBase? GetFormulaByName(Assembly a, string Name)
        {
            // Name is dismantled step by step: inline parameters, then the output-line filter,
            // then anything after a lone '#'. For example, "Rsi[Upper](14)" yields parameters from
            // "14", filter "Upper" and type name "FML.RSI".
            string[]? paramsArr = null;
            // Parse inline param list IF any, then live, then unused props. NB. No String literal support for inline params, and commas not supported in params for now.
            int paramPos = Name.IndexOf('(');
            // The name is cut at the '(' itself, so anything after the closing paren is dropped
            // along with the parameters.
            if (paramPos >= 0)
            {
                int endParamPos = FindMatchingParen(Name, paramPos);
                // With no matching ')' FindMatchingParen returns -1, and the name, including its
                // '(', is passed on unchanged.
                if (endParamPos > paramPos)
                {
                    paramsArr = FormulaHelper.Split(Name.Substring(paramPos + 1, endParamPos - paramPos - 1));
                    Name = Name.Substring(0, paramPos);
                }
            }

            string? outputLineFilter = null;
            // Only the first bracket group becomes the filter, while the replace below strips all
            // of them. "[]" gives an empty filter rather than null.
            var outputLineMatch = Regex.Match(Name, @"\[([^\]]*)\]");
            if (outputLineMatch.Success)
            {
                outputLineFilter = outputLineMatch.Groups[1].Value;
            }
            Name = Regex.Replace(Name, @"\[[^\]]*\]", "");

            // "A##B#live" is cut to "A##B": the doubled "##" is kept and the cut starts at the
            // lone '#'.
            var matchLiveAndProps = Regex.Match(Name, @"(?<!#)#(?!#).*");   // cut from the first # that is neither preceded nor followed by another #
            if (matchLiveAndProps.Success)
            {
                Name = Name.Substring(0, matchLiveAndProps.Index);
            }

            // Names already starting with "FML" in any case are used as written; others are
            // prefixed and upper-cased. CreateInstance ignores case anyway.
            if (!Name.StartsWith("FML", StringComparison.OrdinalIgnoreCase))
            {
                Name = "FML." + Name.ToUpper();
            }
            try
            {
                // Assembly.CreateInstance returns null when no type has this name, and throws
                // MissingMethodException when the type lacks a public parameterless constructor.
                var instance = a.CreateInstance(Name, ignoreCase: true);
                if (instance is FormulaBase fb) {
                    // Parameters are applied even when paramsArr is null, that is, when the name
                    // carried no parameter list.
                    fb.SetParams(paramsArr);
                    fb.OutputLineFilter = outputLineFilter;
                    return fb;
                }
                // An unknown name is only logged at verbose level because this runs for every
                // assembly in the search until one matches.
                if (instance == null)
                    Log.Verbose("{Name} not found in {Assembly}", Name, a.GetName().Name);
                else
                    Log.Debug("Loaded type is not a FormulaBase: {Name}", Name);
            }
            catch (TypeLoadException)
            {
                Log.Debug("Unable to load chart script: {Name} - Type not found", Name);
            }
            catch (MissingMethodException)
            {
                Log.Debug("No suitable constructor found for: {Name}", Name);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unexpected error while loading formula: {Name}", Name);
            }
            return null;
        }

        /// Returns the index of the closing paren that matches the one at startIndex,
        /// or -1 if there's no matching paren.
        private static int FindMatchingParen(string s, int startIndex)
        {
            // Counts nesting depth from startIndex, which must hold the '('. In "F(A(1),2)" the
            // call from index 1 returns 8, the last character.
            int depth = 0;
            for (int i = startIndex; i < s.Length; i++)
            {
                if (s[i] == '(') depth++;
                else if (s[i] == ')') { depth--; if (depth == 0) return i; }
            }
            return -1;
        }

        /// <summary>
        /// Same text that GetFormulaByName(string) puts into the ERROR formula's MSG parameter, so
        /// the two stay reversible.
        /// </summary>
        private const string UndefinedScriptMarker = "Undefined chart script \"";

        /// <summary>
        /// Extracts the script name from a name wrapped as 'Undefined chart script "Name"',
        /// so an already undefined name is not wrapped again.
        /// </summary>
        internal static string UnwrapUndefinedScriptName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            // LastIndexOf reaches the innermost wrapper. Both 'Undefined chart script "Foo"' and a
            // doubly wrapped name give "Foo".
            int idx = name.LastIndexOf(UndefinedScriptMarker, StringComparison.Ordinal);
            if (idx < 0) return name;
            string inner = name.Substring(idx + UndefinedScriptMarker.Length);
            int end = inner.IndexOf('"');
            // With no closing quote the rest of the string is kept and only trimmed.
            if (end >= 0) inner = inner.Substring(0, end);
            return inner.Trim();
        }

        public static FormulaBase? GetFormulaByName(string Name)
        {
            // Unwrapping first stops a previously failed name from being wrapped once more below.
            Name = UnwrapUndefinedScriptName(Name);
            FormulaBase fb = null;
            // High-priority assemblies are tried first, newest first; the first assembly that can
            // create the type wins.
            foreach (Assembly asm in HiPriAssemblies)
            {
                fb = GetFormulaByName(asm, Name);
                if (fb != null)
                {
                    break;
                }
            }
            if (fb == null)     // look in registered assemblies
            {
                // Falls back to the sorted registered assemblies, in the order
                // SortRegisteredAssembliesBySearchOrder set.
                foreach (Assembly asm in searchAssemblies)
                {
                    fb = GetFormulaByName(asm, Name);
                    if (fb != null)
                    {
                        break;
                    }
                }
            }
            if (fb == null)
            {
                foreach (Assembly asm in searchAssemblies)
                {
                    fb = GetFormulaByName(asm, Name);
                    if (fb != null)
                    {
                        break;
                    }
                }
                // An unknown name ends in an FML.ERROR instance, not null, so callers of this
                // overload always get a formula back.
                fb = new FML.ERROR();

                // Pass the missing script's name on to the ERROR formula
                fb.SetParam("MSG", UndefinedScriptMarker + Name + "\"");
            }
            return fb;
        }

        /// <summary>
        /// Describes where a library script's source lives and how it travels with a chart;
        /// FindScriptProvenance and FindLibraryScriptWithSource build it.
        /// </summary>
        internal sealed class ScriptProvenance
        {
            public string Name { get; set; }
            public string NamespacedName { get; set; }
            public string OriginNamespace { get; set; }
            public string Source { get; set; }
            public string SourceFile { get; set; }
            public ChartScriptSharingMode Sharing { get; set; }
        }

        /// <summary>
        /// Declared output line names of one script.
        /// </summary>
        internal sealed class ScriptOutputLines
        {
            /// <summary>
            /// Namespace-qualified name and the output line names parsed from the script text.
            /// </summary>
            public string? NamespacedName;
            public string[]? Lines;
        }

        internal static List<ScriptOutputLines> GetDeclaredOutputLinesForAllScripts()
        {
            var result = new List<ScriptOutputLines>();
            // Locking the cache dictionary serializes callers, so two threads never rebuild the
            // same file's entry at once.
            lock (outputLineIndexByFile)
            {
                foreach (string filePath in ScriptXmlSearchPaths())
                {
                    var info = new FileInfo(filePath);
                    if (!info.Exists)
                        continue;

                    // A file is re-parsed only when its last-write time or length changed;
                    // otherwise its cached list is reused.
                    if (!outputLineIndexByFile.TryGetValue(filePath, out var index) ||
                        index.LastWriteUtc != info.LastWriteTimeUtc || index.Length != info.Length)
                    {
                        index = new OutputLineFileIndex {
                            LastWriteUtc = info.LastWriteTimeUtc,
                            Length = info.Length,
                            Scripts = new List<ScriptOutputLines>()
                        };
                        // A file that fails to parse still gets a cached, possibly partial, entry,
                        // so it is not retried until the file changes.
                        try {
                            collectDeclaredOutputLines(loadRootFSFromFile(filePath), index.Scripts);
                        } catch (Exception ex) {
                            Log.Warning(ex, "Skipping unreadable chart-script XML {Path}", filePath);
                        }
                        outputLineIndexByFile[filePath] = index;
                    }
                    // The result follows ScriptXmlSearchPaths order, MyScripts first.
                    result.AddRange(index.Scripts);
                }
            }
            return result;
        }

        /// <summary>
        /// Cache entry for one XML file, valid while the file's last-write time and length still
        /// match.
        /// </summary>
        private sealed class OutputLineFileIndex
        {
            public DateTime LastWriteUtc;
            public long Length;
            public List<ScriptOutputLines> Scripts;
        }

        private static void collectDeclaredOutputLines(FormulaSpace? fs, List<ScriptOutputLines> into)
        {
            if (fs == null) return;
            // Depth-first: a space's own programs come before those of its nested namespaces.
            foreach (FormulaProgram p in fs.Programs)
                into.Add(new ScriptOutputLines { NamespacedName = p.NamespacedName, Lines = ScriptTextParser.GetOutputLineNames(p.ToScriptText()).ToArray() });
            foreach (object ns in fs.Namespaces)
                collectDeclaredOutputLines((FormulaSpace)ns, into);
        }

        internal static string GetScriptSourceByName(string scriptReference)
        {
            // Null when the reference cannot be resolved to a script.
            return FindScriptProvenance(scriptReference)?.Source;
        }

        internal static ScriptProvenance? FindScriptProvenance(string scriptReference)
        {
            if (string.IsNullOrWhiteSpace(scriptReference))
                return null;

            string name = scriptReference;
            // "HK.Foo(3)[Line]" is reduced to "HK.Foo"; the bracket is stripped before the paren.
            int bracket = name.IndexOf('[');
            if (bracket >= 0)
                name = name.Substring(0, bracket);
            int paren = name.IndexOf('(');
            if (paren >= 0)
                name = name.Substring(0, paren);
            name = name.Trim();

            string requestedNamespace = "";
            int lastDot = name.LastIndexOf('.');
            // Splits at the last dot: "HK.Sub.Foo" asks for "Foo" in namespace "HK.Sub". A bare
            // name asks for the top level.
            if (lastDot >= 0) {
                requestedNamespace = name.Substring(0, lastDot);
                name = name.Substring(lastDot + 1);
            }
            if (string.IsNullOrEmpty(name))
                return null;

            // A script with cached ad-hoc source is embedded as text by its bare name;
            // this lookup comes before the Template check.
            string adHocSource = AdHocScriptCompiler.GetCachedScriptSource(name);
            if (adHocSource != null) {
                return new ScriptProvenance {
                    Name = name,
                    NamespacedName = name,
                    OriginNamespace = string.Empty,
                    Source = adHocSource,
                    SourceFile = null,                          // not in any XML
                    Sharing = ChartScriptSharingMode.Embed      // saved as source text: travels with the chart
                };
            }

            // Template scripts are not stored in an XML file; their source comes from the
            // registered template source.
            if (string.Equals(requestedNamespace, "Template", StringComparison.OrdinalIgnoreCase)) {
                // A template name without registered source returns null here instead of falling
                // through to the XML search.
                string templateSource = EmbeddedScriptCompiler.TryGetRegisteredSource(name);
                if (templateSource == null) {
                    return null;
                }
                return new ScriptProvenance {
                    Name = name,
                    NamespacedName = "Template." + name,
                    OriginNamespace = "Template",
                    Source = templateSource,
                    SourceFile = null,
                    Sharing = ChartScriptSharingMode.Embed      // no XML: the source text IS the carrier
                };
            }

            // The first file in search order that holds the name in exactly the requested
            // namespace wins.
            foreach (string filePath in ScriptXmlSearchPaths())
            {
                var program = findFormulaProgramInXmlFile(filePath, name, requestedNamespace);
                if (program != null)
                {
                    string fileName = Path.GetFileName(filePath);
                    string nsName = program.NamespacedName;
                    int namespaceDot = nsName.LastIndexOf('.');
                    // The origin namespace is everything before the last dot of the program's own
                    // namespaced name, which can differ from the request only in case.
                    string originNamespace = namespaceDot >= 0 ? nsName.Substring(0, namespaceDot) : "";
                    // A program without a parent gives null, and Parse then falls back to the
                    // file's default sharing mode.
                    string effective = program.Parent?.EffectiveSharing();
                    return new ScriptProvenance {
                        Name = program.Name,
                        NamespacedName = nsName,
                        OriginNamespace = originNamespace,
                        Source = program.ToScriptText(),
                        SourceFile = fileName,
                        Sharing = ChartScriptSharing.Parse(effective, ChartScriptSharing.DefaultForFile(fileName))
                    };
                }
            }
            return null;
        }

        internal static ScriptProvenance FindLibraryScriptWithSource(string name, string source)
        {
            // Finds the library copy whose text matches, ignoring the reference's namespace
            // entirely.
            if (string.IsNullOrWhiteSpace(name) || source == null)
                return null;

            // Line endings and trailing spaces are normalized on both sides, so copies differing
            // only in those still match.
            string normalizedSource = NormalizeScriptText(source);
            foreach (string filePath in ScriptXmlSearchPaths())
            {
                if (!File.Exists(filePath)) {
                    continue;
                }
                FormulaSpace? fs;
                try {
                    fs = loadRootFSFromFile(filePath);
                } catch (Exception ex) {
                    Log.Warning(ex, "Skipping unreadable chart-script XML {Path}", filePath);
                    continue;
                }
                // Only one program per file is compared: the one FindFormulaProgramByName returns.
                var program = fs?.FindFormulaProgramByName(name);
                if (program != null && string.Equals(NormalizeScriptText(program.ToScriptText()), normalizedSource, StringComparison.Ordinal))
                {
                    string fileName = Path.GetFileName(filePath);
                    string nsName = program.NamespacedName;
                    int namespaceDot = nsName.LastIndexOf('.');
                    string originNamespace = namespaceDot >= 0 ? nsName.Substring(0, namespaceDot) : "";
                    string effective = program.Parent?.EffectiveSharing();
                    return new ScriptProvenance {
                        Name = program.Name,
                        NamespacedName = nsName,
                        OriginNamespace = originNamespace,
                        Source = program.ToScriptText(),
                        SourceFile = fileName,
                        Sharing = ChartScriptSharing.Parse(effective, ChartScriptSharing.DefaultForFile(fileName))
                    };
                }
            }
            return null;
        }

        internal static string NormalizeScriptText(string text)
        {
            if (text == null)
                return string.Empty;
            // "a  \r\nb\r\n\r\n" becomes "a\nb": CR and CRLF become LF, each line loses trailing
            // whitespace, and leading and trailing blank lines are trimmed. Null gives an empty
            // string.
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            return string.Join("\n", lines.Select(l => l.TrimEnd())).Trim();
        }

        internal static List<string> FindScriptRefsByBareName(string scriptReference)
        {
            var refs = new List<string>();
            if (string.IsNullOrWhiteSpace(scriptReference))
                return refs;

            string name = scriptReference;
            int bracket = name.IndexOf('[');
            if (bracket >= 0)
                name = name.Substring(0, bracket);
            int paren = name.IndexOf('(');
            if (paren >= 0)
                name = name.Substring(0, paren);
            name = name.Trim();
            // Any namespace in the reference is discarded; only the bare name is searched.
            int lastDot = name.LastIndexOf('.');
            if (lastDot >= 0)
                name = name.Substring(lastDot + 1);
            if (string.IsNullOrEmpty(name))
                return refs;

            foreach (string filePath in ScriptXmlSearchPaths())
            {
                if (!File.Exists(filePath))
                    continue;
                FormulaSpace? fs;
                try {
                    fs = loadRootFSFromFile(filePath);
                } catch (Exception ex) {
                    Log.Warning(ex, "Skipping unreadable chart-script XML {Path}", filePath);
                    continue;
                }
                var program = fs?.FindFormulaProgramByName(name);
                // Each file adds at most one reference, and duplicates are dropped ignoring case,
                // so the list shows each distinct namespaced name once, in search-path order.
                if (program != null && !refs.Contains(program.NamespacedName, StringComparer.OrdinalIgnoreCase))
                    refs.Add(program.NamespacedName);
            }
            return refs;
        }

        // Where library scripts are looked up, in priority order: MyScripts.xml first, then the
        // protected built-ins, then every other XML in the chart-scripts folder.
        private static IEnumerable<string> ScriptXmlSearchPaths()
        {
            // Returned even if the file is missing; callers check existence themselves.
            yield return PathResolver.MyScriptsXml;
            // Duplicates are detected by file name alone, so a protected or user XML named like
            // the MyScripts file is never returned a second time.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
                Path.GetFileName(PathResolver.MyScriptsXml)
            };
            foreach (var fileName in AllProtectedSystemScriptFilenames) {
                if (seen.Add(fileName)) {
                    yield return Path.Combine(PathResolver.UserChartScriptsDir, fileName);
                }
            }
            string[] userXmls;
            // The listing is taken inside try and yielded outside it because C# forbids yield
            // return in a try block that has a catch.
            try {
                userXmls = Directory.Exists(PathResolver.UserChartScriptsDir)
                    ? Directory.GetFiles(PathResolver.UserChartScriptsDir, "*.xml")
                    : Array.Empty<string>();
            } catch (IOException ioex) {
                Log.Warning(ioex, "Could not enumerate chart-script XMLs in {Dir}", PathResolver.UserChartScriptsDir);
                // A listing failure ends the sequence after MyScripts and the protected files.
                yield break;
            }
            // Sorted ignoring case so lookups that stop at the first match give the same result on
            // every machine.
            Array.Sort(userXmls, StringComparer.OrdinalIgnoreCase);
            foreach (var filePath in userXmls) {
                if (seen.Add(Path.GetFileName(filePath))) {
                    yield return filePath;
                }
            }
        }

        private static FormulaProgram? findFormulaProgramInXmlFile(string xmlFilePath, string name, string requestedNamespace)
        {
            if (!File.Exists(xmlFilePath))
                return null;
            FormulaSpace? fs;
            try {
                fs = loadRootFSFromFile(xmlFilePath);
            } catch (Exception ex) {
                Log.Warning(ex, "Skipping unreadable chart-script XML {Path}", xmlFilePath);
                return null;
            }
            // FindFormulaProgramByName searches by bare name; the namespace is checked afterwards.
            var program = fs?.FindFormulaProgramByName(name);
            if (program == null)
                return null;

            string nsName = program.NamespacedName;
            int dot = nsName.LastIndexOf('.');
            string actualNamespace = dot >= 0 ? nsName.Substring(0, dot) : "";
            // The namespace must match exactly, ignoring case. Asking for "HK" rejects
            // "HK.Sub.Foo", and a bare request matches only top-level programs.
            if (!string.Equals(actualNamespace, requestedNamespace ?? "", StringComparison.OrdinalIgnoreCase))
                return null;

            return program;
        }
    }
}
