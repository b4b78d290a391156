/*
 * Runs two kinds of Excel template reports in-process and turns their output into result objects.
 * RunRankIndex validates a rank spec, builds a symbol universe, writes the rank settings into
 * named cells of a read-only template workbook, and runs an ExcelGroupRotationV2Task.
 * RunTemplateValues finds a template, checks its type against LastBarEventsFamily, runs an
 * ExcelLastBarEventsTask, then recalculates and reads the data sheet. Both clear the study-result
 * and data-manager caches before the task, take the workbook-set lock around workbook access,
 * close the workbook in a finally, and store typed artifacts in RunResultStore. An artifact
 * failure is only logged and leaves RunId unset.
 */
using JalveVel.Core;
using JalveVel.Edge;
using JalveVel.Edge.DataProviders;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.Reports;
using Newtonsoft.Json;
using Serilog;
using SpreadsheetGear;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalveVel.Tasks
{
    public static partial class LocalApiEngine
    {
        /// <summary>
        /// Validation happens before any workbook is opened, so a bad spec throws without touching
        /// templates or caches.
        /// </summary>
        public static RankIndexResult RunRankIndex(
            RankIndexSpec spec,
            IProgress<TaskProgressData> progress = null)
        {
            EnsureBootstrapped();
            if (spec == null) throw new ArgumentNullException("spec");
            if (string.IsNullOrWhiteSpace(spec.RankScript))
                throw new ArgumentException("RankScript is required.");
            // An unset From or To, or a range where To is not strictly after From, is rejected, so
            // equal dates throw.
            if (spec.From == default || spec.To == default || spec.To <= spec.From)
                throw new ArgumentException("RankIndex requires a valid from/to date range.");

            // Catch bad expressions/functions up front so they fail loudly instead of
            // evaluating to a plausible-but-wrong result on every bar.
            AssertScriptResolves(StripOutputLineBracket(spec.RankScript));

            // JSON string mask gets the membership filter; a raw C# FilterScript (when the
            // caller sets it) takes precedence.
            string filterScript = spec.FilterScript;
            // An explicit FilterScript always wins. When it is empty and IndexMask is "M", the
            // filter becomes "ND.IS_INDEX_CONSTITUENT(M)" and is resolved like the rank script.
            if (string.IsNullOrEmpty(filterScript) && !string.IsNullOrEmpty(spec.IndexMask))
                filterScript = $"ND.IS_INDEX_CONSTITUENT({spec.IndexMask})";
            if (!string.IsNullOrEmpty(filterScript))
                AssertScriptResolves(StripOutputLineBracket(filterScript));
            // The same provider backs an explicit symbol list and later supplies
            // AdjustmentTypeString to the artifact extractor.
            var provider = GetNorgateProvider(spec.Adjustment);

            // Universe: a Norgate watchlist or an explicit symbol list.
            SymbolList symbolList;
            if (!string.IsNullOrEmpty(spec.Watchlist))
            {
                symbolList = new RemoteApiSymbolList(new NorgateSymbolListProvider(), "Norgate Data", spec.Watchlist);
            }
            else
            {
                // Symbols are trimmed and upper-cased before Distinct, so case variants collapse.
                // For example, [" ab", "AB", null, ""] becomes the single symbol "AB".
                var syms = (spec.Symbols ?? new List<string>())
                    .Select(s => s?.Trim().ToUpperInvariant())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Distinct()
                    .Select(s => new SymbolInfo(s))
                    .ToList();
                if (syms.Count == 0)
                    throw new ArgumentException("No symbols: supply a watchlist or a symbol list.");
                symbolList = new InMemorySymbolList(syms, provider)
                {
                    DisplayName = DescribeSymbols(syms.Select(i => i.Symbol).ToList()),
                };
            }
            // A watchlist can still resolve to no symbols. The error message then depends on
            // whether a watchlist was named.
            var inclusion = symbolList.GetSelectedSymbols();
            if (inclusion.Count == 0)
                throw new ArgumentException(!string.IsNullOrEmpty(spec.Watchlist)
                    ? UnknownWatchlistMessage(spec.Watchlist)
                    : "No symbols: supply a watchlist or a symbol list.");

            // A private read-only per-run workbook: the rank settings are written into its
            // setting cells under the workbook-set lock.
            string templatePath = FindRankIndexTemplate()
                ?? throw new InvalidOperationException(
                    $"Template {RankIndexTemplateFile} not found in {PathResolver.SystemExcelTemplatesDir} or the repo store.");
            var workbook = ExcelReportsHelper.GetReadOnlyWorkbook(templatePath);
            // This outer try closes the workbook whether a setting write, the task or the result
            // building throws.
            try
            {
            workbook.WorkbookSet.GetLock();
            try
            {
                var templateInfoSetup = workbook.Worksheets["Template Info"];
                // Looks up a name scoped to the Template Info sheet first, then a workbook-level
                // name. A missing cell throws, so a mismatched template fails before the task
                // runs.
                void PokeRankSetting(string name, object value)
                {
                    var cell = ExcelReportsHelper.TryGetNamedRange(templateInfoSetup, name) ?? workbook.Names[name]?.RefersToRange;
                    if (cell == null) throw new InvalidOperationException($"Template has no {name} setting cell.");
                    cell.Value = value;
                }
                PokeRankSetting("ER_SETTING_SCRIPT", spec.RankScript);
                PokeRankSetting("ER_SETTING_FILTERSCRIPT", filterScript ?? string.Empty);
                // The filter flag is true exactly when a filter script exists, whether it came
                // from FilterScript or from IndexMask.
                PokeRankSetting("ER_SETTING_USEFILTER", !string.IsNullOrEmpty(filterScript));
                // Optional settings are written only when supplied; otherwise the template's own
                // cell values stay in effect.
                if (spec.RankAvgPeriod.HasValue)
                    PokeRankSetting("ER_SETTING_RANKAVGPERIOD", spec.RankAvgPeriod.Value);
                if (!string.IsNullOrWhiteSpace(spec.ComparisonSymbols))
                    PokeRankSetting("ER_SETTING_COMPARISONINDEXCOMPONENTSYMBOLS", spec.ComparisonSymbols.Trim());
                // Dates are written as the workbook's numeric date serials, not as DateTime
                // objects.
                PokeRankSetting("ER_SETTING_INDEXSTARTDATE", workbook.DateTimeToNumber(spec.From));
                PokeRankSetting("ER_SETTING_INDEXENDDATE", workbook.DateTimeToNumber(spec.To));
            }
            finally
            {
                // The lock covers only the setting writes; the task below runs after it is
                // released.
                workbook.WorkbookSet.ReleaseLock();
            }

            // Both caches are cleared before every run, so the task does not start from cached
            // results of an earlier run.
            StudyResultsCacheManager.Instance.ClearCachedResults();
            DataManagerFactory.Instance.ClearCache();

            // Wait for the full report generation to complete.
            var sw = Stopwatch.StartNew();
            // Any non-whitespace value of the environment variable enables saving; even "0" turns
            // it on.
            var task = new ExcelGroupRotationV2Task(workbook)
            {
                SymbolList = symbolList,
                inclusionSymbols = inclusion,
                // Saving the report workbook is opt-in via ERLOCALAPI_SAVE_WORKBOOKS.
                SaveReportFile = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ERLOCALAPI_SAVE_WORKBOOKS")),
            };
            // TaskStart runs to completion here, so the stopwatch covers the whole generation. For
            // example, 12.34 seconds is reported as 12.3.
            task.TaskStart(progress);
            sw.Stop();

            // With no filter script, the null-conditional yields a null int?, and null >= 0 is
            // false. A raw FilterScript that mentions IS_INDEX_CONSTITUENT also counts as a
            // membership filter.
            bool hasMembershipFilter = filterScript?.IndexOf("IS_INDEX_CONSTITUENT", StringComparison.OrdinalIgnoreCase) >= 0;
            var result = new RankIndexResult
            {
                ReportFile = task.ReportFilename,
                ElapsedSeconds = Math.Round(sw.Elapsed.TotalSeconds, 1),
                UniverseCount = inclusion.Count,
                RankScript = spec.RankScript,
                FilterScript = filterScript,
                Survivorship = DescribeSurvivorship(spec.Watchlist, hasMembershipFilter),
            };

            // Typed artifacts for the run result store; a failure here only costs the runId.
            workbook.WorkbookSet.GetLock();
            try
            {
                // Reading the finished workbook needs the lock again; the run id is set only after
                // the artifacts are stored.
                var artifacts = ReportArtifactExtractor.ExtractRankIndex(
                    workbook, spec.RankScript, filterScript, symbolList.DisplayName,
                    inclusion.Count, spec.From, spec.To,
                    provider.AdjustmentTypeString, task.ReportFilename, result.Survivorship);
                RunResultStore.Add(artifacts);
                result.RunId = artifacts.RunId;

                // End value of each index curve (last row).
                var idxArtifact = artifacts.Artifacts.FirstOrDefault(a => a.Name == "indexCurves");
                // Column 0 is skipped. Every other column's last-row value is kept only if it is a
                // double. With columns [c0, A, B] and a last row [x, 105.2, null], the result is
                // {A: 105.2}.
                if (idxArtifact != null && idxArtifact.Rows is List<object[]> idxRows && idxRows.Count > 0)
                {
                    var lastRow = idxArtifact.Rows[idxArtifact.Rows.Count - 1];
                    result.IndexEndValues = new Dictionary<string, double>();
                    for (int ci = 1; ci < idxArtifact.Columns.Count; ci++)
                        if (lastRow[ci] is double dEnd)
                            result.IndexEndValues[idxArtifact.Columns[ci]] = dEnd;
                }
                var posArtifact = artifacts.Artifacts.FirstOrDefault(a => a.Name == "rankings");
                if (posArtifact != null && posArtifact.Rows is List<object[]> rows && rows.Count > 0)
                {
                    // Only row positions 0, 1, 3 and 5 are read. A Rank or RankChange cell that is
                    // not a double becomes null.
                    RankingEntry Entry(object[] r) => new RankingEntry
                    {
                        Symbol = r[0] as string,
                        Name = r[1] as string,
                        Rank = r[3] as double?,
                        RankChange = r[5] as double?,
                    };
                    // The top list is the first ten rows in stored order. The bottom list is the
                    // last ten, last row first. With 5 rows, both lists hold all 5 rows in
                    // opposite orders.
                    result.TopRanked = rows.Take(10).Select(Entry).ToList();
                    result.BottomRanked = rows.AsEnumerable().Reverse().Take(10).Select(Entry).ToList();
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so the result is still returned. Fields assigned
                // before the failure, possibly including RunId, keep their values.
                Log.Warning(ex, "rankindex artifact extraction failed; result returned without runId");
            }
            finally
            {
                workbook.WorkbookSet.ReleaseLock();
            }

            return result;
            }
            finally
            {
                // Close errors are ignored so they cannot replace the returned result or an
                // exception already in flight.
                try { workbook.Close(); } catch { }
            }
        }

        /// <summary>Removes a trailing bracketed output-line suffix from a script.</summary>
        private static string StripOutputLineBracket(string script)
        {
            // Removes one final bracket group with no nested brackets, plus trailing whitespace.
            // "F(x) [2]" becomes "F(x)", and "A[1][2]" becomes "A[1]". Null input yields an empty
            // string.
            return Regex.Replace(script ?? string.Empty, @"\[[^\[\]]*\]\s*$", string.Empty).TrimEnd();
        }

        /// <summary>Describes how the chosen universe and membership mask affect
        /// survivorship bias.</summary>
        private static string DescribeSurvivorship(string watchlist, bool hasMembershipFilter)
        {
            // No watchlist means a fixed custom list. Otherwise, a case-insensitive "current &
            // past" substring marks a list with past members, and that flag and the mask choose
            // one of four messages.
            bool unKnown = string.IsNullOrEmpty(watchlist);
            bool includesPast = !unKnown && watchlist.IndexOf("current & past", StringComparison.OrdinalIgnoreCase) >= 0;
            if (unKnown)
                return "Fixed custom list — the constituents do not change over the period. If the list was chosen with today's knowledge (current members, known survivors), long-range results carry selection bias.";
            if (includesPast && hasMembershipFilter)
                return "Survivorship-bias free — the universe includes past (delisted) members, and each day ranks only the stocks that were actually in the index on that date (point-in-time membership).";
            if (includesPast)
                return "Includes delisted symbols (failures are not missing from history), but with no membership mask every symbol is ranked across the whole period — including when it was outside the index. Add indexMask for full point-in-time accuracy.";
            if (hasMembershipFilter)
                return "Caution: a membership mask is applied, but this watchlist appears to contain only CURRENT members — stocks that left the index are missing from history, so long-range results remain survivorship-biased. Use a 'Current & Past' watchlist for bias-free results.";
            return "Caution: survivorship-biased — this watchlist holds today's members applied to all of history, so past failures are missing and late-added winners look ever-present. Use a 'Current & Past' watchlist with indexMask if one exists for this index.";
        }
        /// <summary>
        /// Checks the system templates directory first. It then checks
        /// Store/TradingTemplates/System under the app base directory and up to seven of its
        /// ancestors, and returns null if none exists, which the caller turns into an exception.
        /// </summary>
        private static string FindRankIndexTemplate()
        {
            string live = Path.Combine(PathResolver.SystemExcelTemplatesDir, RankIndexTemplateFile);
            if (File.Exists(live)) return live;
            // Dev fallback: look for the template in the repo store above the app directory.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            for (int up = 0; up < 8 && dir != null; up++, dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "Store", "TradingTemplates", "System", RankIndexTemplateFile);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// The public entry point always passes no symbol-list override.
        /// </summary>
        public static TemplateValuesResult RunTemplateValues(
            TemplateValuesSpec spec,
            IProgress<TaskProgressData> progress = null,
            PriceDataProvider dataProvider = null)
            => RunTemplateValues(spec, progress, dataProvider, symbolListOverride: null);

        /// <summary>
        /// Runs a Last Bar Values-family template with an explicit symbol-list override.
        /// Other callers should use the public overload above.
        /// </summary>
        internal static TemplateValuesResult RunTemplateValues(
            TemplateValuesSpec spec,
            IProgress<TaskProgressData> progress,
            PriceDataProvider dataProvider,
            SymbolList symbolListOverride)
        {
            EnsureBootstrapped();
            if (spec == null) throw new ArgumentNullException("spec");
            if (string.IsNullOrWhiteSpace(spec.Template))
                throw new ArgumentException("Template is required (filename or absolute path).");

            // Provider priority: the override list's own provider if it is non-null, then the
            // caller's dataProvider, then a Norgate provider for spec.Adjustment.
            var provider = symbolListOverride != null && symbolListOverride.GetPriceDataProvider() is var overrideProvider && overrideProvider != null
                ? overrideProvider
                : (dataProvider ?? GetNorgateProvider(spec.Adjustment));
            // Norgate providers report their adjustment type; any other provider reports its Name.
            string adjustment = (provider as NorgatePriceDataProvider)?.AdjustmentTypeString ?? provider.Name;

            SymbolList symbolList;
            // An override list takes precedence over Watchlist and Symbols. spec.Watchlist is
            // still used in the empty-universe message and by the artifact extractor.
            if (symbolListOverride != null)
            {
                symbolList = symbolListOverride;
            }
            else if (!string.IsNullOrEmpty(spec.Watchlist))
            {
                symbolList = new RemoteApiSymbolList(new NorgateSymbolListProvider(), "Norgate Data", spec.Watchlist);
            }
            else
            {
                var syms = (spec.Symbols ?? new List<string>())
                    .Select(sym => sym?.Trim().ToUpperInvariant())
                    .Where(sym => !string.IsNullOrEmpty(sym))
                    .Distinct()
                    .Select(sym => new SymbolInfo(sym))
                    .ToList();
                if (syms.Count == 0)
                    throw new ArgumentException("No symbols: supply a watchlist or a symbol list.");
                symbolList = new InMemorySymbolList(syms, provider)
                {
                    DisplayName = DescribeSymbols(syms.Select(i => i.Symbol).ToList()),
                };
            }
            var inclusion = symbolList.GetSelectedSymbols();
            if (inclusion.Count == 0)
                throw new ArgumentException(!string.IsNullOrEmpty(spec.Watchlist)
                    ? UnknownWatchlistMessage(spec.Watchlist)
                    : "No symbols: supply a watchlist or a symbol list.");

            string templatePath = FindTemplateFile(spec.Template)
                ?? throw new InvalidOperationException(
                    $"Template '{spec.Template}' not found in {PathResolver.ExcelTemplatesDir} " +
                    $"or {PathResolver.SystemExcelTemplatesDir}.");
            // Unlike the rank path, a null workbook here throws with the resolved path in the
            // message.
            var workbook = ExcelReportsHelper.GetReadOnlyWorkbook(templatePath)
                ?? throw new InvalidOperationException($"Could not open template '{templatePath}'.");
            try
            {
                workbook.WorkbookSet.GetLock();
                EdgeXcelTemplateType templateType;
                // The template type is read under the lock, and the lock is released even if
                // reading throws.
                try { templateType = ExcelReportsHelper.GetTemplateType(workbook); }
                finally { workbook.WorkbookSet.ReleaseLock(); }

                // A template of the wrong type is rejected before the caches are cleared or any
                // task runs.
                if (!LastBarEventsFamily.Contains(templateType))
                    throw new InvalidOperationException($"Template type {templateType} is not a Last Bar Values-family template.");

                StudyResultsCacheManager.Instance.ClearCachedResults();
                DataManagerFactory.Instance.ClearCache();

                var sw = Stopwatch.StartNew();
                var task = new ExcelLastBarEventsTask(workbook)
                {
                    SymbolList = symbolList,
                    InputInclusionSymbols = inclusion,
                    InputReportDate = spec.AsOfDate ?? default(DateTime),
                    InputIncludeLookaheadBars = spec.IncludeLookaheadBars,
                    // Saving the report workbook is opt-in, as in RunRankIndex.
                    SaveReportFile = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ERLOCALAPI_SAVE_WORKBOOKS")),
                };
                var result = new TemplateValuesResult
                {
                    Template = Path.GetFileName(templatePath),
                    AsOfDate = spec.AsOfDate,
                    UniverseCount = inclusion.Count,
                    Provider = adjustment,
                };
                // Here the task run, the recalculation and the sheet read all happen within a
                // single lock hold. ElapsedSeconds includes the wait for that lock.
                workbook.WorkbookSet.GetLock();
                try
                {
                    task.TaskStart(progress);
                    sw.Stop();
                    result.ElapsedSeconds = Math.Round(sw.Elapsed.TotalSeconds, 1);
                    result.ReportFile = task.ReportFilename;

                    // Recalculate, then read the structured values from the result sheet.
                    workbook.WorkbookSet.Calculate();
                    var dataSheet = ValuesSheetReader.FindDataSheet(workbook);
                    if (dataSheet == null)
                        throw new InvalidOperationException("Template produced no data sheet (ER_SYMBOL_COL + ER_DATA).");
                    var sheetData = ValuesSheetReader.Read(dataSheet);
                    result.Sheet = sheetData.SheetName;
                    result.Columns = sheetData.Columns.Select(c => new TemplateValuesColumn { Header = c.Header, IsCalculated = c.IsCalculated }).ToList();
                    result.Rows = sheetData.Rows.Select(r => new TemplateValuesRow
                    {
                        Symbol = r.Symbol, Name = r.Name, Date = r.Date, Visible = r.Visible,
                        Values = r.Values,
                    }).ToList();
                    result.RowCount = result.Rows.Count;
                    // RowCount counts every row, including hidden ones; VisibleCount counts only
                    // rows whose Visible is true.
                    result.VisibleCount = result.Rows.Count(r => r.Visible);
                }
                finally
                {
                    workbook.WorkbookSet.ReleaseLock();
                }

                // Typed artifacts for the run result store; a failure here only costs the runId.
                try
                {
                    // Extraction works from the finished result object rather than the workbook,
                    // so it runs outside the lock.
                    var artifacts = ReportArtifactExtractor.ExtractTemplateValues(result, spec.Watchlist, adjustment);
                    RunResultStore.Add(artifacts);
                    result.RunId = artifacts.RunId;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "templatevalues artifact extraction failed; result returned without runId");
                }
                return result;
            }
            finally
            {
                // Closing follows the same rule as RunRankIndex: close errors never surface.
                try { workbook.Close(); } catch { }
            }
        }

        /// <summary>
        /// The name is trimmed and ".xlsx" is appended unless present in any case, so "Foo" becomes
        /// "Foo.xlsx". A rooted path is checked as given. Otherwise the user templates directory is
        /// searched before the system one, and the first match wins.
        /// </summary>
        private static string FindTemplateFile(string template)
        {
            string name = template.Trim();
            if (!name.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) name += ".xlsx";
            if (Path.IsPathRooted(name)) return File.Exists(name) ? name : null;
            foreach (var dir in new[] { PathResolver.ExcelTemplatesDir, PathResolver.SystemExcelTemplatesDir })
            {
                string candidate = Path.Combine(dir, name);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }
    }
}
