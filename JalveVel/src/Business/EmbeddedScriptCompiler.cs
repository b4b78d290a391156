using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using JalveVel.Controls.BarChart;
using JalveVel.ScriptCompilation;
using JalveVel.Edge.Scripting;
using JalveVel.Reports;
using SpreadsheetGear;

namespace JalveVel.Business
{
    /// <summary>
    /// Compiles the <c>TemplateScripts</c> sheet of a workbook into a <c>Template.*</c> scripting
    /// package and registers it on the hi-pri track. Legacy <c>My.*</c> references to embedded
    /// scripts can be rewritten to <c>Template.*</c> so they resolve against the embedded copies.
    /// </summary>
    static class EmbeddedScriptCompiler
    {
        public const string Namespace = "Template";
        public const string Prefix = "Template.";
        public const string LegacyPrefix = "My.";
        public const string FiledScriptsGroup = "Template Scripts";

        // Source text per embedded script, keyed by the un-prefixed name the author used.
        // Later registrations win per name.
        private static readonly Dictionary<string, string> _registeredSources =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Matches "My.X" only where it is not part of a longer dotted or word token, so "xMy.A"
        /// and "Foo.My.A" are left alone.
        /// </summary>
        static readonly Regex LegacyRefRegex = new Regex(
            @"(?<![\w.])My\.(?<name>[A-Za-z_][A-Za-z0-9_]*)(?!\w)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        // The head of a (possibly dotted) symbol reference: "DWL.line_orange".
        static readonly Regex ReferenceHeadRegex = new Regex(
            @"^\s*(?<head>[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)*)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // A "Template.X" reference to an embedded script (case-insensitive).
        static readonly Regex EmbeddedRefRegex = new Regex(
            @"(?<![\w.])" + Namespace + @"\.(?<name>[A-Za-z_][A-Za-z0-9_]*)(?!\w)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Outcome of filing one embedded script into MyScripts: already there, newly written,
        /// or skipped with a reason.
        /// </summary>
        public sealed class FileOutcome
        {
            public string Name { get; set; }
            public bool Imported { get; set; }   // newly written to MyScripts
            public bool Existed { get; set; }    // already in MyScripts
            public string Error { get; set; }   // skipped, with reason
        }

        /// <summary>
        /// Files the named embedded scripts into MyScripts from the sources registered this session.
        /// Names already in MyScripts are reported, not refreshed; names are deduplicated
        /// case-insensitively.
        /// </summary>
        internal static List<FileOutcome> FileIntoMyScripts(IEnumerable<string> names)
        {
            var outcomes = new List<FileOutcome>();
            var programs = new List<FormulaProgram>();
            var pending = new List<FileOutcome>();
            // Null names give an empty result; duplicates differing only in case produce one
            // outcome.
            foreach (string name in (names ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var outcome = new FileOutcome { Name = name };
                outcomes.Add(outcome);
                // Existing library entries are never overwritten, even when the embedded source
                // differs.
                if (AdHocScriptCompiler.ExistsInMyScripts(name))
                {
                    outcome.Existed = true;
                    continue;
                }
                string source = TryGetRegisteredSource(name);
                if (source == null)
                {
                    outcome.Error = "no template has embedded a script of this name this session";
                    continue;
                }
                try
                {
                    var program = ScriptTextParser.Parse(name, source, false);
                    if (string.IsNullOrWhiteSpace(program.Description))
                        program.Description = "Filed from a template's embedded scripts";
                    programs.Add(program);
                    pending.Add(outcome);
                }
                catch (Exception ex)
                {
                    outcome.Error = ex.Message;
                }
            }
            if (programs.Count > 0)
            {
                // All parsed programs are saved in one call, so one save error marks every pending
                // outcome failed and none as imported.
                string saveError = AdHocScriptCompiler.SaveAllToMyScriptsGroup(programs, FiledScriptsGroup);
                foreach (var outcome in pending)
                {
                    if (saveError != null) outcome.Error = saveError;
                    else outcome.Imported = true;
                }
                if (saveError == null)
                    Serilog.Log.Information("Filed template-embedded script(s) into MyScripts as My.*: {Names}",
                        string.Join(", ", pending.Select(o => o.Name)));
            }
            return outcomes;
        }

        /// <summary>
        /// The source text a template embedded for this script name this session, or null when
        /// none was registered.
        /// </summary>
        internal static string TryGetRegisteredSource(string name)
        {
            // Keys were stored untrimmed while lookups trim, so a name registered with surrounding
            // spaces cannot be found.
            if (string.IsNullOrWhiteSpace(name)) return null;
            lock (_registeredSources)
            {
                string source;
                return _registeredSources.TryGetValue(name.Trim(), out source) ? source : null;
            }
        }

        // One compiled assembly per distinct embedded-script content, so identical content is
        // not compiled and registered twice.
        private static readonly Dictionary<string, Assembly> _compiledByContent = new Dictionary<string, Assembly>();

        /// <summary>
        /// Compiles the workbook's embedded scripts in memory and registers them as hi-pri.
        /// Returns null when the workbook has no scripts sheet, the sheet has no scripts, or
        /// compilation fails; returns the existing assembly when the same content was already
        /// compiled in this process.
        /// </summary>
        public static Assembly CompileAndRegisterFromWorkbook(IWorkbook workbook, bool rewriteLegacyReferences = true)
        {
            // Returns null for no sheet, no scripts or failed compilation; a cache hit returns the
            // earlier assembly and promotes it.
            IWorksheet ws = TSScriptsWorksheetWrapper.TryGetScriptsWorksheet(workbook);
            if (ws == null) return null;

            var scripts = new TSScriptsWorksheetWrapper(ws).GetScripts();
            if (scripts.Count == 0) return null;
            if (rewriteLegacyReferences)
            {
                // Rewrite legacy My.* references in the workbook, then re-read the scripts.
                if (RewriteLegacyReferences(workbook, scripts.Select(s => s.Item1)) > 0)
                    scripts = new TSScriptsWorksheetWrapper(ws).GetScripts();
            }
            else
            {
                // Rewrite legacy My.* references to embedded scripts in the script text only.
                var embeddedNames = scripts.Select(s => s.Item1).ToList();
                scripts = scripts.Select(s => (s.Item1, RewriteLegacyReferences(s.Item2, embeddedNames))).ToList();
            }

            // The key joins name and source with control characters that script text is unlikely
            // to hold, so ("A","BC") and ("AB","C") give different keys.
            string contentKey = string.Join("\x01", scripts.Select(sc => sc.Item1 + "\x02" + sc.Item2));
            lock (_compiledByContent)
            {
                // The lock is released before compiling, so two callers with the same new content
                // can both compile and register; the later one wins the cache slot.
                if (_compiledByContent.TryGetValue(contentKey, out Assembly registered))
                {
                    // Already compiled and registered: move it to the top of the hi-pri list.
                    ChartScriptLibrary.PromoteHiPriAssembly(registered);
                    return registered;
                }
            }

            CompilationResult result = CompileAll(scripts);
            if (!result.Success)
            {
                string names = string.Join(", ", scripts.Select(s => s.Item1));
                IEnumerable<string> diagnostics = result.EmitResult.Diagnostics
                    .Where(d => d.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error)
                    .Select(d => d.ToString())
                    .Concat(result.SecurityViolations.Select(v => "blocked for safety: " + v));
                Serilog.Log.Warning("Embedded scripts not registered ({ScriptNames}): {Diagnostics}",
                    names, string.Join("; ", diagnostics));
                return null;
            }

            // Cached and recorded only after a successful compile, so failures are retried on the
            // next call.
            Assembly assembly = RegisterAsHiPri(result);
            lock (_compiledByContent)
                _compiledByContent[contentKey] = assembly;
            // Record name -> source so the scripts can later be filed into MyScripts.
            lock (_registeredSources)
            {
                foreach (var sc in scripts)
                    _registeredSources[sc.Item1] = sc.Item2;
            }
            return assembly;
        }

        /// <summary>
        /// Rewrites legacy <c>My.X</c> references to <c>Template.X</c> in every worksheet cell
        /// (formulas and values) where X is one of the embedded names. Returns the number of cells
        /// changed.
        /// </summary>
        internal static int RewriteLegacyReferences(IWorkbook workbook, IEnumerable<string> embeddedNames)
        {
            var names = new HashSet<string>(embeddedNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (names.Count == 0 || workbook == null) return 0;
            var rewrittenRefs = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            int cells = 0;
            foreach (IWorksheet ws in workbook.Worksheets)
            {
                // The search is for "My." anywhere in the cell, case-insensitively; the regex then
                // decides which references are really rewritten.
                foreach (var rng in FindCellsContaining(ws, LegacyPrefix))
                {
                    bool isFormula = rng.HasFormula;
                    string existing = isFormula ? rng.Formula : rng.Value as string;
                    if (string.IsNullOrEmpty(existing)) continue;
                    string updated = rewriteLegacyReferences(existing, names, rewrittenRefs);
                    // Unchanged cells are not written back, so untouched formulas keep their
                    // original text and the count reflects real edits.
                    if (updated == existing) continue;
                    if (isFormula) rng.Formula = updated; else rng.Value = updated;
                    cells++;
                }
            }
            if (cells > 0)
                Serilog.Log.Information("Embedded scripts: rewrote legacy {LegacyPrefix}* references to {Prefix}* in {Cells} cell(s) of '{Workbook}': {Refs}",
                    LegacyPrefix, Prefix, cells, workbook.Name, string.Join(", ", rewrittenRefs));
            return cells;
        }

        /// <summary>
        /// Rewrites legacy <c>My.X</c> references in a text to <c>Template.X</c> where X is one of
        /// the embedded names.
        /// </summary>
        internal static string RewriteLegacyReferences(string text, IEnumerable<string> embeddedNames)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var names = new HashSet<string>(embeddedNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (names.Count == 0) return text;
            return rewriteLegacyReferences(text, names, null);
        }

        static string rewriteLegacyReferences(string text, HashSet<string> names, ISet<string> rewrittenRefs)
        {
            return LegacyRefRegex.Replace(text, m =>
            {
                string name = m.Groups["name"].Value;
                if (!names.Contains(name)) return m.Value;
                rewrittenRefs?.Add(m.Value);
                // The name keeps the case it had in the text: "my.Foo" becomes "Template.Foo".
                return Prefix + name;
            });
        }

        /// <summary>
        /// Splits a reference into its namespace part, its name and the text after the head.
        /// </summary>
        internal static bool TrySplitReference(string reference, out string ns, out string name, out string suffix)
        {
            ns = name = null;
            suffix = null;
            if (string.IsNullOrWhiteSpace(reference)) return false;
            Match m = ReferenceHeadRegex.Match(reference);
            if (!m.Success) return false;
            string head = m.Groups["head"].Value;
            // The suffix is everything after the dotted head: "DWL.line_orange(3)" gives ns "DWL",
            // name "line_orange", suffix "(3)".
            suffix = reference.Substring(m.Index + m.Length);
            int dot = head.LastIndexOf('.');
            // With no dot the namespace is "" rather than null, which callers test with Length.
            ns = dot >= 0 ? head.Substring(0, dot) : "";
            name = dot >= 0 ? head.Substring(dot + 1) : head;
            return name.Length > 0;
        }

        /// <summary>
        /// Rewrites a reference whose head is one of the embedded heads to <c>Template.X</c>,
        /// keeping its suffix.
        /// </summary>
        internal static string RewriteReferenceToEmbedded(string reference, IEnumerable<string> embeddedHeads)
        {
            if (!TrySplitReference(reference, out string ns, out string name, out string suffix)) return reference;
            var heads = new HashSet<string>(embeddedHeads ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            string head = ns.Length > 0 ? ns + "." + name : name;
            if (!heads.Contains(head)) return reference;
            // A reference already under Template is returned as it stands, even though its head
            // matched.
            if (string.Equals(ns, Namespace, StringComparison.OrdinalIgnoreCase)) return reference;
            // Only the last name segment is kept: "DWL.line_orange" with head "DWL.line_orange"
            // becomes "Template.line_orange".
            return Prefix + name + suffix;
        }

        /// <summary>
        /// The (possibly dotted) head of a reference, or null when it has none.
        /// </summary>
        internal static string ReferenceHead(string reference)
        {
            if (!TrySplitReference(reference, out string ns, out string name, out string suffix)) return null;
            if (ns.Length <= 0) return name;
            return ns + "." + name;
        }

        /// <summary>
        /// The distinct names referenced as <c>Template.X</c> in a text, in order of appearance.
        /// </summary>
        internal static List<string> FindEmbeddedReferences(string text)
        {
            var found = new List<string>();
            if (string.IsNullOrEmpty(text)) return found;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in EmbeddedRefRegex.Matches(text))
            {
                string name = m.Groups["name"].Value;
                if (seen.Add(name)) found.Add(name);
            }
            return found;
        }

        /// <summary>
        /// Rewrites <c>Template.X</c> references back to <c>My.X</c> for the given names.
        /// </summary>
        internal static string RewriteToLibraryReferences(string text, IEnumerable<string> names)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var set = new HashSet<string>(names ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (set.Count == 0) return text;
            return EmbeddedRefRegex.Replace(text, m =>
                set.Contains(m.Groups["name"].Value) ? LegacyPrefix + m.Groups["name"].Value : m.Value);
        }

        static List<IRange> FindCellsContaining(IWorksheet ws, string what)
        {
            var results = new List<IRange>();
            IRange used = ws?.UsedRange;
            if (used == null) return results;
            // Two passes — formulas, then values; a cell found by both is kept once.
            var seen = new HashSet<(int row, int col)>();
            foreach (FindLookIn look in new[] { FindLookIn.Formulas, FindLookIn.Values })
            {
                // Find wraps around to the first hit, so the loop ends when a cell repeats in this
                // pass.
                var seenRanges = new HashSet<(int, int)>();
                // Matches parts of cells and ignores case, the last argument being match case
                // false.
                var range = used.Find(what, null, look, LookAt.Part, SearchOrder.ByRows, SearchDirection.Next, false);
                while (range != null && seenRanges.Add((range.Row, range.Column)))
                {
                    if (seen.Add((range.Row, range.Column))) results.Add(range);
                    range = used.Find(what, range, look, LookAt.Part, SearchOrder.ByRows, SearchDirection.Next, false);
                }
            }
            return results;
        }

        /// <summary>
        /// Compile the embedded scripts into a single assembly, all in the <c>Template</c>
        /// FormulaSpace. A parse failure propagates to the caller.
        /// </summary>
        /// <param name="scripts">Ordered (name, source) pairs.</param>
        public static CompilationResult CompileAll(List<(string name, string source)> scripts)
            => CompileAll(scripts.Select(s => (s.name, s.source, Namespace)).ToList());

        /// <summary>
        /// Compile one package's scripts: entries with an empty namespace go into the root
        /// <c>FML</c>; each other namespace gets its own <c>FormulaSpace</c>.
        /// </summary>
        public static CompilationResult CompileAll(List<(string name, string source, string ns)> scripts)
        {
            FormulaSpace fs = new FormulaSpace();
            fs.Name = "FML";
            var byNamespace = new Dictionary<string, FormulaSpace>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, source, ns) in scripts)
            {
                // A parse error propagates, so one bad script aborts the whole package.
                FormulaProgram fp = ScriptTextParser.Parse(name, source, false);
                if (string.IsNullOrWhiteSpace(ns))
                {
                    fs.Programs.Add(fp);
                    continue;
                }
                string key = ns.Trim();
                if (!byNamespace.TryGetValue(key, out FormulaSpace target))
                {
                    target = new FormulaSpace();
                    // Namespaces are grouped case-insensitively and named in upper case, so
                    // "Template" and "template" share one FormulaSpace "TEMPLATE".
                    target.Name = key.ToUpperInvariant();
                    fs.AddFormulaSpace(target);
                    byNamespace[key] = target;
                }
                target.Programs.Add(fp);
            }

            // A random suffix keeps each compiled assembly's name distinct within the process.
            var adHocName = "EmbeddedScripts_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            return ChartScriptCompilation.CompileAssemblyFromSource(fs.CSharpSource(false), adHocName);
        }

        /// <summary>
        /// Loads a <see cref="CompilationResult"/>'s assembly and registers it on the hi-pri track.
        /// </summary>
        public static Assembly RegisterAsHiPri(CompilationResult result)
        {
            // Loading from bytes gives a new assembly each call, so the same result registered
            // twice is two assemblies.
            var assembly = Assembly.Load(result.CompiledAssembly);
            PluginManager.RegHiPriAssembly(assembly);
            return assembly;
        }

        /// <summary>
        /// Deregister a hi-pri assembly.
        /// </summary>
        public static void Unregister(Assembly assembly)
        {
            if (assembly != null)
                PluginManager.UnregHiPriAssembly(assembly);
        }
    }
}
