using JalveVel.Business;
using JalveVel.Controls.BarChart;
using JalveVel.Core;
using JalveVel.Edge;
using JalveVel.Edge.DataProviders;
using JalveVel.Edge.Scripting;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.ScriptCompilation;
using Microsoft.CodeAnalysis;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace JalveVel.Tasks;

public static partial class LocalApiEngine
{
    /// <summary>
    /// If our resolver has a hi-priority draft assembly registered, drop it and
    /// null the handle.
    /// </summary>
    private static bool ReleaseDraftUnderGate()
    {
        // Returns false when no draft is held. The caller can use this to tell whether anything
        // was released.
        if (_editorDraftAssembly == null) return false;
        PluginManager.UnregHiPriAssembly(_editorDraftAssembly);
        _editorDraftAssembly = null;
        return true;
    }

    /// <summary>
    /// Validates the script and, only if it compiles clean, persists it to
    /// MyScripts (registry XML + compiled dll). Invalid scripts are NEVER saved —
    /// the validation result comes back with Saved=false. Existing name without
    /// overwrite=true returns ConfirmRequired instead of saving.
    /// </summary>
    public static SaveMyScriptResult SaveMyScript(string name, string source, string description, bool overwrite)
    {
        EnsureBootstrapped();
        RequireEditorScriptName(name);
        if (string.IsNullOrWhiteSpace(source))
            throw new InvalidOperationException("The script has no source to save.");

        var validation = ValidateScript(name, source);
        if (!validation.Ok)
            return new SaveMyScriptResult { Validation = validation };

        // This check runs after validation succeeds, so a confirm prompt is only shown for a
        // script that would actually save.
        if (AdHocScriptCompiler.ExistsInMyScripts(name) && !overwrite)
            return new SaveMyScriptResult { ConfirmRequired = true, Ref = "My." + name };

        // The script is parsed again with the third argument set to false. The editor compile
        // parses with true.
        var program = ScriptTextParser.Parse(name, source, false);
        if (!string.IsNullOrWhiteSpace(description))
            program.Description = description;

        var error = AdHocScriptCompiler.SaveToMyScripts(program);
        if (error != null)
            throw new InvalidOperationException(error);

        PluginManager.LoadNow(PathResolver.MyScriptsDll);
        // The draft is released after the dll reload, so the hi-priority draft no longer shadows
        // the saved script.
        ReleaseDraftScript();
        // A recompiled My script changes chart output; edge rows hashed the old
        // dll. Force the rest of the estate recompute on the next run.
        StudyResultsCacheManager.Instance.ClearCachedResults();
        ScriptJournal.RecordSave("My." + name);
        Serilog.Log.Information("Editor saved My.{Name}", name);
        return new SaveMyScriptResult { Saved = true, Ref = "My." + name };
    }

    /// <summary>
    /// Removes a script from MyScripts (registry XML + dll) and reloads the plugin dll.
    /// Reports deleted=false when no script of that name existed.
    /// </summary>
    public static object DeleteMyScript(string name)
    {
        EnsureBootstrapped();
        RequireEditorScriptName(name);
        if (!AdHocScriptCompiler.ExistsInMyScripts(name))
            return new { deleted = false };

        var mySpace = FormulaSpace.Read(PathResolver.MyScriptsXml);
        var deleted = mySpace.DeleteFormulaProgramByName(name);
        if (deleted)
        {
            mySpace.Write(PathResolver.MyScriptsXml);
            mySpace.Compile(PathResolver.MyScriptsDll);
            PluginManager.LoadNow(PathResolver.MyScriptsDll);
            ReleaseDraftScript();
            StudyResultsCacheManager.Instance.ClearCachedResults();
            Serilog.Log.Information("Editor deleted My.{Name}", name);
        }
        return new { deleted };
    }

    /// <summary>
    /// Imports the chart scripts embedded in a learning template, all at once, into
    /// MyScripts. Each request is its FormulaProgram name paired with its own source
    /// text. Bad entries never cost the good ones: invalid, duplicate and
    /// already-present scripts are reported per item and the rest of the pack is
    /// still imported. ALL good scripts are compiled into MyScripts' single plugin
    /// dll in ONE pass and reloaded ONCE.
    /// </summary>
    public static object ImportTemplateScripts(List<(string Name, string Source, string Template)> scripts)
    {
        EnsureBootstrapped();
        var outcomes = new List<TemplateScriptImportOutcome>();
        var programs = new List<FormulaProgram>();
        var pending = new List<TemplateScriptImportOutcome>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null list imports nothing and returns empty results. Every entry gets an outcome in
        // request order, whatever happens to it.
        foreach (var (scriptName, scriptSource, template) in scripts ?? new List<(string Name, string Source, string Template)>())
        {
            var outcome = new TemplateScriptImportOutcome { Name = scriptName, Ref = "My." + scriptName };
            outcomes.Add(outcome);
            if (!ScriptNamePattern.IsMatch(scriptName ?? ""))
                outcome.Error = "invalid script name";
            else if (!seen.Add(scriptName))
                outcome.Error = "duplicate name in request";
            else if (string.IsNullOrWhiteSpace(scriptSource))
                outcome.Error = "the template holds no source for this script";
            else if (AdHocScriptCompiler.ExistsInMyScripts(scriptName))
                outcome.Existed = true;
            else
            {
                var validation = ValidateScript(scriptName, scriptSource);
                if (!validation.Ok)
                {
                    // Only the first security violation or diagnostic is reported. Security
                    // violations are reported ahead of compile errors.
                    outcome.Error = validation.SecurityViolations.Count > 0 ? "blocked for safety: " + validation.SecurityViolations[0]
                        : validation.Diagnostics.Count > 0 ? validation.Diagnostics[0].Message
                        : "the script did not compile";
                }
                else
                {
                    var program = ScriptTextParser.Parse(scriptName, scriptSource, false);
                    if (string.IsNullOrWhiteSpace(program.Description))
                        program.Description = "Imported from template '" + template + "'";
                    programs.Add(program);
                    pending.Add(outcome);
                }
            }
        }

        // All the valid programs are saved in one call. If that call fails, every pending item
        // gets the same error and none is marked Imported.
        if (programs.Count > 0)
        {
            var error = AdHocScriptCompiler.SaveAllToMyScriptsGroup(programs, TemplateScriptsGroup);
            if (error != null)
            {
                // The dll is not reloaded when the group save fails.
                foreach (var o in pending) o.Error = error;
            }
            else
            {
                PluginManager.LoadNow(PathResolver.MyScriptsDll);
                StudyResultsCacheManager.Instance.ClearCachedResults();
                foreach (var o in pending) o.Imported = true;
                Serilog.Log.Information("Imported {Count} template-embedded chart scripts into MyScripts ({Names})",
                    pending.Count, string.Join(", ", pending.Select(o => o.Ref)));
            }
        }
        return new { results = outcomes };
    }

    /// <summary>
    /// Every built-in chart function name, matched case-insensitively.
    /// </summary>
    private static HashSet<string> FunctionNameSet() =>
        _functionNameSet ??= new HashSet<string>(from f in GetFunctionCatalog() select f.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>Lists every built-in chart function straight from the built-in function library's
    /// member declarations — functions with a Category attribute only. The member name IS the
    /// script-source name; params come from the declaration.</summary>
    public static List<FunctionCatalogEntry> GetFunctionCatalog()
    {
        EnsureBootstrapped();
        // The catalog is built once and cached. Members without a Category attribute are left out
        // entirely.
        if (_functionCatalog != null) return _functionCatalog;
        var catalog = new List<FunctionCatalogEntry>();
        var allMembers = JalveVel.Edge.Scripting.ChartScriptLibrary.GetAllMembers();
        foreach (var member in allMembers)
        {
            var cat = (CategoryAttribute)Attribute.GetCustomAttribute(member, typeof(CategoryAttribute), false);
            if (cat == null) continue;
            var desc = (DescriptionAttribute)Attribute.GetCustomAttribute(member, typeof(DescriptionAttribute), false);
            var entry = new FunctionCatalogEntry {
                Name = member.Name,
                Category = cat.Category,
                Description = desc?.Description ?? string.Empty,
            };
            if (member is MethodInfo mi)
            {
                entry.Params = mi.GetParameters()
                    .Select(p => new FunctionParamInfo { Name = p.Name, Type = EditorTypeName(p.ParameterType) })
                    .ToList();
                entry.Signature = member.Name + "(" + string.Join(",", entry.Params.Select(p => p.Name)) + ")";
            }
            else
            {
                entry.Signature = member.Name;
            }
            catalog.Add(entry);
        }

        // Entries are sorted by category, then by name, both case-insensitively.
        _functionCatalog = catalog.OrderBy(e => e.Category, StringComparer.OrdinalIgnoreCase)
                                  .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
        return _functionCatalog;
    }

    private static string EditorTypeName(Type t)
    {
        if (t == typeof(FormulaData)) return "Data Array";
        if (t == typeof(double) || t == typeof(int)) return "Number";
        if (t == typeof(string)) return "string";
        if (t == typeof(bool)) return "TRUE or FALSE";
        return t.Name;
    }

    /// <summary>MyScripts-safe names are letters/digits/underscore — line names are valid identifiers.</summary>
    private static void RequireEditorScriptName(string name)
    {
        if (!ScriptNamePattern.IsMatch(name ?? ""))
            throw new InvalidOperationException("Invalid script name '" + name + "' — letters, digits and underscore only, starting with a letter.");
    }

    // ------------------------------------------------------------------------------
    // Script editor: save / validate / function catalog.
    // ------------------------------------------------------------------------------

    /// <summary>
    /// Non-persisted compile of an editor script — a fresh single-program formula
    /// space; no registry or assembly file written.
    /// </summary>
    private static CompilationResult CompileEditorScript(string name, string source, out FormulaProgram fp)
    {
        fp = ScriptTextParser.Parse(name, source, true);
        // Line directives map compiler positions back to the script's own text. The diagnostic
        // mapping below relies on them.
        fp.EmitLineDirectives = true; // real user script: reported lines map to its text
        // The FML → MY nesting gives the draft a namespace like the saved MyScripts space. Nothing
        // is written to disk.
        var validationSpace = new FormulaSpace { Name = "FML" };
        var mySpace = new FormulaSpace { Name = "MY" };
        validationSpace.AddFormulaSpace(mySpace);
        mySpace.Programs.Add(fp);
        return ChartScriptCompilation.CompileAssemblyFromSource(
            validationSpace.CSharpSource(false), "EditorDraft_" + name);
    }

    /// <summary>
    /// Maps a CompilationResult to the /api/scripts shape: error diagnostics,
    /// security violations, malformed #PARAM / @PANE / @TIMEFRAMES lines, and
    /// declarations whose names collide with built-in function names.
    /// </summary>
    private static ScriptValidationResult BuildValidationResult(string name, string source, CompilationResult cr, FormulaProgram fp)
    {
        var result = new ScriptValidationResult();
        var sourceLines = source.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

        // Malformed #PARAM / @PANE lines the text parser simply drops — surface them so
        // the user knows the line never applied.
        for (var i = 0; i < sourceLines.Length; i++)
        {
            var mp = ScriptTextParser.ParamLineRegex.Match(sourceLines[i]);
            if (mp.Success && ScriptTextParser.ParseParamLine(mp.Groups[1].Value) == null)
                result.Diagnostics.Add(new ScriptDiagnostic { Line = i + 1, Id = "PARAM", Message = "Malformed #PARAM line — expected: #PARAM Name, Default, Min, Max[, Type]." });

            // A line that matches here but fails to parse gets a diagnostic, even though the
            // compile itself may still succeed.
            var mpanel = Regex.Match(sourceLines[i], @"@\s*PANE\s*\(\s*['""]([^'""]*)['""]\s*\)", RegexOptions.IgnoreCase);
            if (mpanel.Success && PanePlacement.TryParse(mpanel.Groups[1].Value, out _) == false)
                result.Diagnostics.Add(new ScriptDiagnostic { Line = i + 1, Id = "PANE", Message = "@PANE: cannot parse '" + mpanel.Groups[1].Value + "'. Use 'MAIN' (overlay the price chart) or 'SUB' (own sub-pane)." });

            // The parser silently ignores a @TIMEFRAMES entry that doesn't parse,
            // so surface the malformed entry here.
            var mtf = Regex.Match(sourceLines[i], @"@\s*TIMEFRAMES\s*\(\s*['""]([^'""]*)['""]\s*\)", RegexOptions.IgnoreCase);
            if (mtf.Success && !TimeframeRange.IsValidExpression(mtf.Groups[1].Value))
                result.Diagnostics.Add(new ScriptDiagnostic { Line = i + 1, Id = "TIMEFRAMES", Message = "@TIMEFRAMES: cannot parse '" + mtf.Groups[1].Value + "'. Use a comparator + timeframe ('>=D', '<D', '>=W') or 'Intraday' / 'EOD'." });
        }

        foreach (var d in cr.EmitResult.Diagnostics)
        {
            if (d.Severity != DiagnosticSeverity.Error) continue;
            var span = d.Location.GetMappedLineSpan();
            // Only errors mapped into this script's own path get a line number. Errors in
            // generated or library code are reported with line 0.
            var inScript = span.HasMappedPath && string.Equals(span.Path, name, StringComparison.OrdinalIgnoreCase);
            result.Diagnostics.Add(new ScriptDiagnostic { Line = inScript ? span.StartLinePosition.Line + 1 : 0, Id = d.Id, Message = d.GetMessage() });
        }
        // The name-collision hint is added only when compilation fails, since hiding a function
        // only matters if a call then breaks.
        if (!cr.Success)
        {
            // Script names are case-insensitive, so ANY case of a built-in function name
            // hides the function (e.g. PRODUCT: shadows PRODUCT(x)) — classic cascade of
            // sibling errors naming a collision line the author would never connect.
            var functionNames = FunctionNameSet();
            for (var i = 0; i < sourceLines.Length; i++)
            {
                var dm = Regex.Match(sourceLines[i], @"^\s*([A-Za-z_]\w*)\s*:");
                if (dm.Success && functionNames.Contains(dm.Groups[1].Value))
                    result.Diagnostics.Add(new ScriptDiagnostic { Line = i + 1, Id = "NAME", Message =
                        $"'{dm.Groups[1].Value}' is also a built-in function name (script names are " +
                        $"case-insensitive), so this declaration hides the function — any {dm.Groups[1].Value.ToUpperInvariant()}(...) call in this script fails to " +
                        $"compile. Rename this variable (e.g. add a suffix) to fix the errors above." });
            }
        }
        result.SecurityViolations.AddRange(cr.SecurityViolations);
        // Any diagnostic fails validation, including a malformed #PARAM, @PANE or @TIMEFRAMES
        // line, even when compilation succeeded.
        result.Ok = cr.Success && result.Diagnostics.Count == 0 && result.SecurityViolations.Count == 0;
        result.Outputs = ScriptTextParser.GetOutputLineNames(source);
        result.Params = fp.Params.Cast<FormulaParam>().Select(p => new ScriptCatalogParam { Name = p.Name, Default = p.DefaultValue, Min = p.MinValue, Max = p.MaxValue }).ToList();
        return result;
    }

    /// <summary>
    /// Maps the client's cycle string ("Daily", "Weekly", "Monthly", "Quarterly",
    /// "Yearly", or a full "DAY1"-style string that DataCycle.Parse accepts) to a
    /// DataCycle. Null/empty defaults to DAY1.
    /// </summary>
    private static DataCycle ParseCycle(string cycle)
    {
        // Blank input means DAY1 here, while ParseCycleOrNull maps blank input to null.
        if (string.IsNullOrWhiteSpace(cycle)) return DataCycle.Day;
        switch (cycle.Trim().ToUpperInvariant())
        {
            case "DAILY": return DataCycle.Day;
            case "WEEKLY": return DataCycle.Week;
            case "MONTHLY": return DataCycle.Month;
            case "QUARTERLY": return DataCycle.Quarter;
            case "YEARLY": return DataCycle.Year;
            // Any other string goes to DataCycle.Parse with its original casing and whitespace.
            default: return DataCycle.Parse(cycle);
        }
    }

    /// <summary>The requested cycle parsed, or null when nothing was requested.</summary>
    internal static DataCycle ParseCycleOrNull(string cycle)
        => string.IsNullOrWhiteSpace(cycle) ? null : ParseCycle(cycle);

    /// <summary>
    /// Remaps bucket LAST-bar dates onto first-bar dates: for each bucket, the
    /// first fine (daily) bar strictly after the previous bucket's last bar.
    /// </summary>
    internal static double[] RemapToBucketFirstBar(double[] bucketLastDates, double[] fineDates)
    {
        // Null or empty inputs come back unchanged, so the result may be null. When there are no
        // fine dates, the original last-bar dates are returned as they are.
        if (bucketLastDates == null || fineDates == null || fineDates.Length == 0) return bucketLastDates;
        var result = new double[bucketLastDates.Length];
        int j = 0;
        // j only moves forward, so both arrays must be sorted ascending. Each bucket takes the
        // first fine date past the previous bucket's end, and then j skips past this bucket's end.
        // Example: buckets [5,10] with fines [1,2,6,9] give [1,6].
        for (int i = 0; i < bucketLastDates.Length; i++)
        {
            // Once the fine dates are used up, a bucket keeps its own last-bar date instead of
            // reading past the end of the array.
            result[i] = (j < fineDates.Length) ? fineDates[j] : bucketLastDates[i];
            while (j < fineDates.Length && fineDates[j] <= bucketLastDates[i]) j++;
        }
        return result;
    }

    /// <summary>Provider fetch cycle for an intraday scan: HOUR cycles fetch HOUR1; a
    /// natively served minute Repeat is fetched as is, otherwise the coarsest of
    /// 30/15/5/2 minutes dividing it, else MINUTE1. Null when the caller didn't ask
    /// for intraday.</summary>
    internal static DataCycle GetIntradayFetchCycle(DataCycle dc)
    {
        if (dc == null || !dc.IsIntraday) return null;
        // Every HOUR repeat is fetched as HOUR1, whatever its own repeat is.
        if (dc.CycleBase == DataCycleBase.HOUR) return new DataCycle(DataCycleBase.HOUR, 1);
        // Only MINUTE and HOUR are accepted among intraday bases. Any other intraday base throws.
        if (dc.CycleBase != DataCycleBase.MINUTE)
            throw new ArgumentException($"Cycle {dc} is not supported; intraday cycles are MINUTE1..HOUR1.");
        // These repeats are fetched as they are. Any other repeat falls back to the coarsest of
        // 30/15/5/2 that divides it. Example: MINUTE45 divides by 15, so it fetches MINUTE15.
        // MINUTE7 fetches MINUTE1.
        if (new[] { 1, 2, 5, 15, 30, 60, 90 }.Contains(dc.Repeat)) return dc;
        foreach (var f in new[] { 30, 15, 5, 2 })
            if (dc.Repeat % f == 0) return new DataCycle(DataCycleBase.MINUTE, f);
        return new DataCycle(DataCycleBase.MINUTE, 1);
    }

    /// <summary>Per-connection base for the breadth card calls — the active Norgate
    /// provider's AppServer. $ERLOCALAPI_BREADTH_BASEURL overrides (testing).</summary>
    private static string BreadthBaseUrl =>
        Environment.GetEnvironmentVariable("ERLOCALAPI_BREADTH_BASEURL")
        ?? DataUpdateStatusManager.baseAddress;

    /// <summary>
    /// Breadth card entitlement probe: what the locally installed Norgate plan can
    /// currently serve per index silo, graded "full" (historical constituents) /
    /// "reduced" (benchmark but no historical constituent watchlists, trimmed
    /// history) / "none". Cached 1h. The lock scope is just the cache read/write;
    /// the probe itself runs unlocked.
    /// </summary>
    public static BreadthEntitlementsResult GetBreadthEntitlements(bool refresh = false)
    {
        // The lock only covers the cache check. Two callers arriving together can both miss the
        // cache and both run the probe. The last one to finish writes the cache.
        lock (_entitlementLock)
            if (!refresh && _entitlementCache != null && DateTime.UtcNow - _entitlementCacheAt < TimeSpan.FromHours(1))
                return _entitlementCache;

        var result = new BreadthEntitlementsResult { CheckedAt = DateTime.UtcNow, Silos = new List<BreadthEntitlement>() };
        try
        {
            // Entitlement states are an NDU fact — on any other install every silo
            // is reported as "none".
            result.NorgateInstalled = NorgateApiAssemblyResolve.IsNorgateDataApiAvailable;
            // Without Norgate every silo is reported as none, and the provider is never touched.
            if (!result.NorgateInstalled)
            {
                foreach (var def in BreadthSilos)
                    result.Silos.Add(new BreadthEntitlement {
                        Index = def.Index, Name = def.Name, Watchlist = def.Watchlist,
                        Benchmark = def.Benchmark, SiloHistoryFrom = def.HistoryFrom,
                        Level = "none",
                        Reason = "Norgate Data (NDU) is not installed — breadth data is only served against a verified local Norgate subscription.",
                    });
            }
            else
            {
                EnsureBootstrapped();
                ProbeBreadthEntitlements(result);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "breadth entitlement probe failed");
            result.Error = ex.Message;
        }
        // A failed probe is cached too, with Error set, so it is served again for up to an hour
        // unless refresh is passed.
        lock (_entitlementLock) { _entitlementCache = result; _entitlementCacheAt = DateTime.UtcNow; }
        return result;
    }

    private static void ProbeBreadthEntitlements(BreadthEntitlementsResult result)
    {
        // All the price probes below use this one provider. The depth probe stops at the first
        // symbol that returns any bars.
        var dal = GetNorgateProvider("CapitalSpecial");
        var probeEnd = DateTime.Today;
        var deepStart = new DateTime(1900, 1, 1);

        // (1) Local data depth — what the subscription grants of deep history.
        foreach (var sym in new[] { "IBM", "KO", "GE" })
        {
            try
            {
                var deep = dal.GetPrices(sym, deepStart, probeEnd, -1);
                if (deep != null && deep.Count > 0)
                {
                    result.DepthProbeSymbol = sym;
                    result.LocalHistoryFrom = deep[0].Date;
                    break;
                }
            }
            catch (Exception ex) { Serilog.Log.Warning(ex, "depth probe failed for {Symbol}", sym); }
        }

        foreach (var def in BreadthSilos)
        {
            var silo = new BreadthEntitlement {
                Index = def.Index, Name = def.Name, Watchlist = def.Watchlist,
                Benchmark = def.Benchmark, SiloHistoryFrom = def.HistoryFrom,
            };
            result.Silos.Add(silo);

            // (2) Historical constituents.
            try
            {
                var members = new NorgateApiHelper().GetSymbolInfos(def.Watchlist);
                silo.ConstituentCount = members?.Count ?? 0;
                silo.HasHistoricalConstituents = silo.ConstituentCount > 0;
            }
            catch (Exception ex) { Serilog.Log.Warning(ex, "constituent probe failed for {Watchlist}", def.Watchlist); }

            // (3) Benchmark availability + its own depth.
            try
            {
                var bench = dal.GetPrices(def.Benchmark, deepStart, probeEnd, -1);
                if (bench != null && bench.Count > 0)
                {
                    silo.BenchmarkAvailable = true;
                    silo.BenchmarkFrom = bench[0].Date;
                }
            }
            catch (Exception ex) { Serilog.Log.Warning(ex, "benchmark probe failed for {Symbol}", def.Benchmark); }

            // The depth from the common symbols takes priority. A silo's own benchmark depth is
            // used only when none of the common symbols returned any bars.
            var depthFrom = result.LocalHistoryFrom ?? silo.BenchmarkFrom;
            if (!silo.HasHistoricalConstituents && !silo.BenchmarkAvailable)
            {
                silo.Level = "none";
                silo.Reason = $"No local Norgate access to {def.Name} data (constituent watchlist " +
                              $"empty and benchmark {def.Benchmark} unavailable).";
                continue;
            }
            // Without historical constituents, the reduced level needs a measured start date.
            // Without one there is nothing to trim the served history to.
            if (!silo.HasHistoricalConstituents && depthFrom == null)
            {
                silo.Level = "none";
                silo.Reason = "Could not measure the plan's accessible history depth.";
                continue;
            }
            var accessibleFrom = depthFrom ?? def.HistoryFrom;
            // The accessible start is never earlier than the silo's own history start.
            silo.AccessibleFrom = accessibleFrom > def.HistoryFrom ? accessibleFrom : def.HistoryFrom;
            silo.Level = silo.HasHistoricalConstituents ? "full" : "reduced";
            if (!silo.HasHistoricalConstituents)
            {
                silo.Reason = $"Historical index constituents ('Current & Past' watchlists) require Norgate Platinum or Diamond — breadth is served trimmed to this plan's " +
                              $"accessible history (from {silo.AccessibleFrom:yyyy-MM-dd}). Upgrading at " +
                              $"norgatedata.com unlocks the full record back to {def.HistoryFrom:yyyy}.";
            }
            else if (silo.AccessibleFrom > def.HistoryFrom)
            {
                silo.Reason = $"Pre-{silo.AccessibleFrom:yyyy} depth requires Norgate Diamond (history " +
                              $"to 1950); breadth is served from {silo.AccessibleFrom:yyyy-MM-dd}.";
            }
        }
    }

    public static BreadthCardResult GetBreadthCard(string index, bool includeNarrative = false, bool refresh = false)
    {
        var ent = GetBreadthEntitlements(refresh);
        if (!ent.NorgateInstalled)
            throw new InvalidOperationException("Norgate Data (NDU) is not installed — breadth data is only served against a verified local Norgate subscription.");
        var silo = ent.Silos?.Find(s => string.Equals(s.Index, index, StringComparison.OrdinalIgnoreCase));
        if (silo == null)
            throw new ArgumentException("Unknown breadth index '" + index + "'. Known: " +
                string.Join(", ", BreadthSilos.Select(d => d.Index)));
        // A level other than none without an AccessibleFrom is also refused, because the cache key
        // and the query date both depend on it.
        if (silo.Level == "none" || silo.AccessibleFrom == null)
            throw new InvalidOperationException(silo.Reason ?? ("No local Norgate access to " + silo.Name + " data."));

        // The key includes AccessibleFrom, so a change in entitlement depth never serves a card
        // built for the old depth.
        var cacheKey = $"{silo.Index}|{silo.AccessibleFrom:yyyyMMdd}|{includeNarrative}";
        lock (_breadthCardCache)
        {
            // The whole card cache is dropped when the local date changes, so cards live for the
            // current day at most.
            if (_breadthCardCacheDay != DateTime.Today) { _breadthCardCache.Clear(); _breadthCardCacheDay = DateTime.Today; }
            // The network fetch below runs outside the lock. Concurrent misses each fetch the
            // card, and the last one to finish stays in the cache.
            if (!refresh && _breadthCardCache.TryGetValue(cacheKey, out var hit)) return hit;
        }
        // Served history query: the accessible start when it is later than the
        // silo's own history start; null otherwise.
        string queryDate = silo.AccessibleFrom > silo.SiloHistoryFrom
            ? silo.AccessibleFrom.Value.ToString("yyyy-MM-dd")
            : null;

        var result = new BreadthCardResult { Index = silo.Index, Level = silo.Level, AccessibleFrom = silo.AccessibleFrom,
            EntitlementNote = silo.Reason, FetchedAt = DateTime.UtcNow };
        using (var card = PostBreadthApi("api/marketanalysis/breadthcard", new { index = silo.Index, from = queryDate }))
            result.Card = card.RootElement.Clone();

        if (includeNarrative)
        {
            using (var breadth = PostBreadthApi("api/marketanalysis/breadth", new { index = silo.Index, from = queryDate }))
                result.Narrative = breadth.RootElement.TryGetProperty("narrative", out var n) ? n.GetString() : null;
        }
        lock (_breadthCardCache) _breadthCardCache[cacheKey] = result;
        return result;
    }
}
