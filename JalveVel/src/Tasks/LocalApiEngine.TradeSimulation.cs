using JalveVel.Edge;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.Edge.Selectors;
using JalveVel.Business;
using JalveVel.Reports;
using Serilog;
using SpreadsheetGear;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace JalveVel.Tasks
{
    // ============================================================
    //  Local API engine.
    //
    //  Headless entry points for the localhost HTTP API. These call the
    //  same machinery the UI's buttons call. A backtest runs in memory;
    //  a workbook copy is only written when the dev environment variable
    //  asks for it.
    // ============================================================
    public static partial class LocalApiEngine
    {
        // ---- Backtest ---------------------------------------------------------

        /// <summary>
        /// Evaluate an entry script across a symbol set over a date range, run
        /// the trade simulation, and return the results.
        /// </summary>
        public static BacktestResult RunBacktest(BacktestSpec spec, IProgress<JalveVel.Core.TaskProgressData> progress = null)
        {
            LocalApiEngine.EnsureBootstrapped();

            if (spec == null) throw new ArgumentNullException(nameof(spec));
            // A range with From not strictly before To is rejected. This also keeps fullCoverage
            // below well defined.
            if (spec.From == default || spec.To == default || spec.To <= spec.From)
                throw new ArgumentException("Backtest requires a valid from/to date range.");
            if (string.IsNullOrWhiteSpace(spec.EntryScript))
                throw new ArgumentException("EntryScript is required.");

            // Register ad-hoc sub-scripts FIRST so the dry-compiles below can
            // resolve CALL(name, ...) references to them.
            if (spec.Scripts != null && spec.Scripts.Count > 0)
                LocalApiEngine.CompileAdHocScripts(spec.Scripts);

            // Compile-check each expression up front, so a bad script is
            // rejected before the run starts.
            AssertScriptResolves(spec.EntryScript);
            if (!string.IsNullOrWhiteSpace(spec.ExitScript))
                AssertScriptResolves(spec.ExitScript);
            if (!string.IsNullOrEmpty(spec.IndexMask))
                AssertScriptResolves("ND.IS_INDEX_CONSTITUENT(" + spec.IndexMask + ")");

            HashSet<string> symbols;
            if (!string.IsNullOrEmpty(spec.Watchlist))
            {
                var infos = new JalveVel.Edge.DataProviders.NorgateApiHelper().GetSymbolInfos(spec.Watchlist);
                symbols = new HashSet<string>(infos.Select(si => si.Symbol));
            }
            else
            {
                // Explicit symbols are trimmed and upper-cased, and the HashSet then drops
                // duplicates. Watchlist symbols are taken exactly as the provider returns them.
                symbols = new HashSet<string>((spec.Symbols ?? new List<string>())
                    .Select(s => s?.Trim().ToUpperInvariant())
                    .Where(s => !string.IsNullOrEmpty(s)));
            }
            if (symbols.Count == 0)
                throw new ArgumentException(string.IsNullOrEmpty(spec.Watchlist)
                    ? "No symbols: supply a watchlist or a symbol list."
                    : LocalApiEngine.UnknownWatchlistMessage(spec.Watchlist));

            // 1. Build the TradeSimulationSettings: parse the spec string and
            //    apply its params.
            var parsed = AISimulationParser.ParseSettingsBlock(spec.Settings);
            var tradeSettings = AISimulationParser.ApplySettings(parsed);
            tradeSettings.Tag = "LocalApi";
            tradeSettings.SymbolListName = !string.IsNullOrEmpty(spec.Watchlist)
                ? spec.Watchlist
                : LocalApiEngine.DescribeSymbols(symbols);
            tradeSettings.EntryScript = spec.EntryScript;
            tradeSettings.ExitScript = spec.ExitScript ?? string.Empty;
            if (tradeSettings.UseScriptedEntryAndExitScript)
                tradeSettings.ScriptedEntryExitScript = spec.EntryScript;

            // Simulate exactly the requested from/to range.
            tradeSettings.UseSimulationDates = true;
            tradeSettings.SimulationStartDate = spec.From;
            tradeSettings.SimulationEndDate = spec.To;

            // A supplied exit script selects scripted exit events unless the
            // caller explicitly overrode ExitType in the settings string.
            bool hasExitScript = !string.IsNullOrWhiteSpace(spec.ExitScript);
            bool entryScriptEmitsExits = ScriptEmitsExitEvents(spec.EntryScript);
            // An explicit ExitType in the settings string always wins, even if it contradicts the
            // presence of an exit script.
            if ((hasExitScript || entryScriptEmitsExits) && !parsed.ContainsKey("ExitType"))
                tradeSettings.ExitType = TradeExitCondition.ExitEvents;

            // Sanity: an exit-events configuration with no LongExitEvent/
            // ShortExitEvent source produces silently-empty exit events.
            // Reject with a message the operator can act on.
            if (tradeSettings.ExitType == TradeExitCondition.ExitEvents
                && !hasExitScript && !entryScriptEmitsExits
                && !tradeSettings.UseScriptedEntryAndExitScript)
                throw new ArgumentException("ExitType=ExitEvents requires an exit-event source: an exitScript, or an entryScript that also has a LongExitEvent/ShortExitEvent line. For mechanical exits use ExitType=FixedHoldPeriod with HoldPeriod.");

            // 2. Provider + DataManager. A named provider wins; else the
            //    Norgate provider variant for the adjustment.
            DataManagerBase dataManager;
            if (!string.IsNullOrWhiteSpace(spec.Provider))
            {
                dataManager = JalveVel.Edge.Scripting.DataProvider.DataManagerFactory.Instance
                    .GetDataManagerForDataProviderName(spec.Provider.Trim())
                    ?? throw new ArgumentException($"Unknown data provider '{spec.Provider}'.");
            }
            else
            {
                var provider = LocalApiEngine.GetNorgateProvider(spec.Adjustment);
                dataManager = provider.DataManager;
            }

            // 3. SelectorSettings. SymbolLoadDates is padded 252 bars earlier
            //    than the simulation range so look-back history is available.
            var selectorSettings = new SelectorSettings
            {
                RuntimeSymbols = new RuntimeSymbols { RunList = symbols },
                SimulationDates = new SimulationDateCollection(spec.From, spec.To),
                SymbolLoadDates = new SimulationDateCollection(spec.From, spec.To, 252),
                ForceRun = true
            };

            // Optional index preselect, e.g. IsIndexMask="$SPX_IDX".
            if (!string.IsNullOrEmpty(spec.IndexMask))
            {
                selectorSettings.PreSelectors = new List<SeriesSelector>
                {
                    new ChartScriptSelector { ScanFormulaString = "ND.IS_INDEX_CONSTITUENT(" + spec.IndexMask + ")" }
                };
            }

            // Load data over the padded range.
            dataManager.StartTime = selectorSettings.SymbolLoadDates.First;
            dataManager.EndTime = selectorSettings.SymbolLoadDates.Last;
            dataManager.IsDataProviderCachingEnabled = true;
            dataManager.IsBarSeriesCachingEnabled = true;
            selectorSettings.DataManager = dataManager;
            // Clear cached study results and provider data between runs.
            StudyResultsCacheManager.Instance.ClearCachedResults();
            DataManagerFactory.Instance.ClearCache();

            // 4. Event selectors. Entry events come from the chart-script
            //    selector; the 'Rank Selector String' settings param (when
            //    non-empty) becomes the GroupFilter ('' means 'take
            //    everything'). exitScript-form runs get their exit events via
            //    a second TaskDesignProcessor pass below.
            var eventsResult = new ScanInfo();
            var exitEventsResult = new ScanInfo();
            if (!string.IsNullOrWhiteSpace(tradeSettings.EntryRankSelector))
            {
                var groupFilter = JalveVel.Reports.RankSelectorSerializer.Deserialize(tradeSettings.EntryRankSelector);
                if (groupFilter != null)
                    selectorSettings.GroupFilterPrototype = groupFilter;
            }

            var entryScript = new ChartScriptSelector { ScanFormulaString = spec.EntryScript };

            // UseScriptedEntryAndExitScript: entry and exit events both come
            // from the same script in a single pass.
            if (tradeSettings.UseScriptedEntryAndExitScript)
            {
                selectorSettings.BaseFilterPrototype = entryScript;
                var entryExitProcessor = new TaskDesignProcessor { SelectorSettings = selectorSettings };
                entryExitProcessor.TaskStart(progress);
                eventsResult.Events = entryExitProcessor.FinalResults ?? new EventDateCollection();
                exitEventsResult.Events = entryExitProcessor.ExitEvents ?? new EventDateCollection();
            }
            else
            {
                selectorSettings.BaseFilterPrototype = entryScript;
                var taskProcessor = new TaskDesignProcessor { SelectorSettings = selectorSettings };
                taskProcessor.TaskStart(progress);
                // TaskDesignProcessor leaves FinalResults null when there are
                // zero entry events over the range — coalesce to an empty
                // collection so the empty-run check below reports cleanly.
                eventsResult.Events = taskProcessor.FinalResults ?? new EventDateCollection();

                // A chart script with LongExitEvent/ShortExitEvent lines yields
                // exit events on the same pass. When present they SUPERSEDE
                // any supplied exitScript.
                if (taskProcessor.ExitEvents != null)
                {
                    // When the entry script produces exit events, the supplied exit script is
                    // ignored. A warning is logged rather than raising an error.
                    if (hasExitScript)
                        Log.Warning("Backtest: entryScript {EntryScript} produces its own exit events; exitScript {ExitScript} is not run", spec.EntryScript, spec.ExitScript);
                    exitEventsResult.Events = taskProcessor.ExitEvents;
                    exitEventsResult.Settings = new SelectorSettings { BaseFilterPrototype = entryScript };
                }
                else if (hasExitScript)
                {
                    // The exit pass runs only over the symbols the entry pass
                    // fired on, without preselectors.
                    var entrySymbols = eventsResult.Events.GetAllSymbolInfos();
                    // If the entry pass fired on no symbols, the run list is left as the full set,
                    // so the exit pass still scans every symbol.
                    if (entrySymbols.Count > 0)
                    {
                        selectorSettings.RuntimeSymbols = new RuntimeSymbols
                        {
                            RunList = new HashSet<string>(entrySymbols.Select(si => si.Symbol))
                        };
                    }
                    // The pass's BaseFilter is the exit script itself; only the
                    // exit rank selector, if any, filters the exit events.
                    selectorSettings.PreSelectors = new List<SeriesSelector>();
                    var exitScript = new ChartScriptSelector { ScanFormulaString = spec.ExitScript };
                    selectorSettings.BaseFilterPrototype = exitScript;
                    // The entry group filter is reset here so that it does not filter exits. Only
                    // the exit rank selector may replace it.
                    selectorSettings.GroupFilterPrototype = null;
                    if (!string.IsNullOrWhiteSpace(tradeSettings.ExitRankSelector))
                    {
                        var exitGroupFilter = JalveVel.Reports.RankSelectorSerializer.Deserialize(tradeSettings.ExitRankSelector);
                        if (exitGroupFilter != null)
                            selectorSettings.GroupFilterPrototype = exitGroupFilter;
                    }

                    var exitTaskProcessor = new TaskDesignProcessor { SelectorSettings = selectorSettings };
                    exitTaskProcessor.TaskStart(progress);
                    // Null = no exit fired anywhere; coalesce so the empty-run check
                    // below reports cleanly instead of NRE-ing on .Count.
                    exitEventsResult.Events = exitTaskProcessor.FinalResults ?? new EventDateCollection();
                    exitEventsResult.Settings = new SelectorSettings
                    {
                        BaseFilterPrototype = exitScript,
                        GroupFilterPrototype = selectorSettings.GroupFilterPrototype
                    };
                }
            }

            // This is built after the passes because the exit branch mutates the shared
            // selectorSettings. The entry filter is deserialized again instead of being read back
            // from it.
            eventsResult.Settings = new SelectorSettings
            {
                BaseFilterPrototype = entryScript,
                GroupFilterPrototype = string.IsNullOrWhiteSpace(tradeSettings.EntryRankSelector)
                    ? null
                    : JalveVel.Reports.RankSelectorSerializer.Deserialize(tradeSettings.EntryRankSelector),
                // The entry selector's settings carry the simulation dates.
                SimulationDates = selectorSettings.SimulationDates
            };

            // 5. Trade simulation: TradeSimulationStrategy over its
            //    DailyEquityStrategy, wrapped in TradeSummaryStrategy, run by
            //    a TaskStrategy over the entry and exit events.
            var tradeSimStrat = new TradeSimulationStrategy();
            var dailyEquityStrat = new DailyEquityStrategy(tradeSimStrat);
            var tradeSummaryStrat = new TradeSummaryStrategy(dailyEquityStrat);
            // Settings must be assigned before the TaskStrategy starts, because the strategy chain
            // is wrapped around this same instance.
            tradeSimStrat.Settings = tradeSettings;

            var taskStrategy = new TaskStrategy(
                tradeSummaryStrat.RootStrategy,
                eventsResult,
                exitEventsResult,
                selectorSettings.DataManager);

            taskStrategy.TaskStart(progress);

            // 6. Collect the simulation outputs from the strategies.
            var result = new BacktestResult();
            int eventCount = eventsResult.Events?.Count ?? 0;
            int tradeCount = tradeSimStrat.TradeList?.Count ?? 0;
            // This estimates trading days in the range at 5 of every 7 calendar days, with a
            // minimum of 1. For example, 365 days gives about 260, and the note below fires above
            // 234 events.
            double fullCoverage = Math.Max(1.0, (spec.To - spec.From).TotalDays * 5.0 / 7.0);
            // Only one note is set. The checks run in order: no events first, then no trades, then
            // near-every-bar firing.
            if (eventCount == 0)
            {
                result.Note = "The entry script produced NO entry events over the simulated range. It must emit "
                    + "an EVENT output line that fires on signal days (e.g. \"EVENT: IF(cond, SERIES(1), SERIES(0));\").";
            }
            else if (tradeCount == 0)
            {
                result.Note = $"Entry events fired on {eventCount} dates but ZERO trades were taken — "
                    + "check position sizing/equity constraints (UseOnlyAvailableEquity, MaxPositions, "
                    + "DollarsPerTrade vs price) and the entry/exit bar settings.";
            }
            else if (eventCount > 0.9 * fullCoverage)
            {
                result.Note = $"Heads-up: entry events fired on {eventCount} of ~{(int)fullCoverage} "
                    + "trading days — i.e. essentially every bar. If you intended discrete signals, the "
                    + "entry script is probably a value-only script (RS_PCTCHG etc.), which emits on "
                    + "every bar; gate entries with an EVENT line (e.g. \"EVENT: IF(cond, SERIES(1), "
                    + "SERIES(0));\"). If daily evaluation with a rank selector was intended, ignore this note.";
            }

            // Stats + period performance are read off the simulation's own
            // workbook sheets, under the workbook lock.
            IWorkbook resultsWorkbook = tradeSummaryStrat.Workbook;
            if (resultsWorkbook != null)
            {
                // The workbook set lock is held for every sheet read, the artifact extraction and
                // the dev save. It is released in finally, even if a read throws.
                resultsWorkbook.WorkbookSet.GetLock();
                try
                {
                    result.Summary = ReadTradeSummarySheet(resultsWorkbook);
                    result.EffectiveSettings = ReadSimulationSettingsSheet(resultsWorkbook);
                    result.AnnualPerformance = ReadPeriodPerformanceSheet(resultsWorkbook, "Annual Performance", annual: true);
                    // The monthly data is always read because the artifacts need it. Only the
                    // response omits it unless IncludeMonthly is set.
                    var monthly = ReadPeriodPerformanceSheet(resultsWorkbook, "Monthly Performance", annual: false);
                    if (spec.IncludeMonthly)
                        result.MonthlyPerformance = monthly;

                    // Artifact extraction into the per-run store; a RunId
                    // rides on the response. An extractor fault must not fail
                    // a run whose backtest data is already materialised.
                    try
                    {
                        var artifacts = ReportArtifactExtractor.Extract(resultsWorkbook, tradeSimStrat.TradeList, dailyEquityStrat.Results, result.Summary, result.EffectiveSettings, result.AnnualPerformance, monthly);
                        RunResultStore.Add(artifacts);
                        result.RunId = artifacts.RunId;
                    }
                    catch (Exception exArtifacts)
                    {
                        Log.Warning(exArtifacts, "artifact extraction failed; run has no runId");
                    }

                    // This runs after extraction so the file name can carry the RunId, or "norun"
                    // when extraction failed.
                    LocalApiEngine.SaveDevWorkbookCopy(resultsWorkbook, result.RunId);
                }
                finally
                {
                    resultsWorkbook.WorkbookSet.ReleaseLock();
                }
            }

            if (spec.IncludeTrades)
            {
                result.Trades = new List<TradeDto>();
                foreach (var t in tradeSimStrat.TradeList ?? new List<TradeListItem>())
                {
                    result.Trades.Add(new TradeDto
                    {
                        Symbol = t.Symbol,
                        Side = t.Side.ToString(),
                        EntryDate = t.EntryDate,
                        EntryPrice = t.EntryPrice,
                        ExitDate = t.ExitDate,
                        ExitPrice = t.ExitPrice,
                        Shares = t.NumShares,
                        ProfitLoss = t.PL,
                        BarsInTrade = t.NumBarsInTrade,
                        // ExitReasonText is the script-side reason; otherwise
                        // the enum name is used.
                        ExitReason = t.ExitReasonText ?? t.ExitReason.ToString(),
                        Commission = t.Commission
                    });
                }
            }

            if (spec.IncludeEquityCurve)
            {
                result.EquityCurve = new List<EquityPointDto>();
                var curve = dailyEquityStrat.Results;
                if (curve != null)
                {
                    foreach (DataRow row in curve.Rows)
                    {
                        result.EquityCurve.Add(new EquityPointDto
                        {
                            Date = (DateTime)row["Date"],
                            Equity = row["Equity Close"] is double eq ? eq : 0.0,
                            CumulativeReturnPct = row["Cumulative Return %"] is double cr ? cr : 0.0
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>Error text for a watchlist that returned no symbols.</summary>
        private static string UnknownWatchlistMessage(string watchlist)
        {
            var msg = "Watchlist \"" + watchlist + "\" returned no symbols — check the exact name with the watchlist list.";
            if (watchlist != null && watchlist.IndexOf("current & past", System.StringComparison.OrdinalIgnoreCase) >= 0)
                msg += " Note: 'Current & Past' watchlists (survivorship-bias-free history including delisted members) require Norgate's Platinum (or Diamond) subscription — upgrading at norgatedata.com unlocks them.";
            return msg;
        }

        /// <summary>
        /// Short summary of an explicit symbol list (first 12, sorted, plus
        /// the total), used as the simulation's symbol-list name.
        /// </summary>
        private static string DescribeSymbols(System.Collections.Generic.ICollection<string> symbols)
        {
            // The names are sorted in ordinal order, so the same set always produces the same
            // name. Only the first 12 are listed, for example "Symbols: A, B, …, (40 total)".
            var sorted = symbols.OrderBy(s => s, System.StringComparer.Ordinal).ToList();
            var head = string.Join(", ", sorted.Take(12));
            return sorted.Count > 12
                ? "Symbols: " + head + ", … (" + sorted.Count + " total)"
                : "Symbols: " + head;
        }

        /// <summary>
        /// Dev-only: when ERLOCALAPI_SAVE_WORKBOOKS is set, saves a copy of the
        /// run's results workbook — to logs/workbooks under the application
        /// directory for "1"/"true", otherwise to the directory it names.
        /// </summary>
        private static void SaveDevWorkbookCopy(IWorkbook workbook, string runId)
        {
            var setting = System.Environment.GetEnvironmentVariable("ERLOCALAPI_SAVE_WORKBOOKS");
            if (string.IsNullOrWhiteSpace(setting)) return;
            try
            {
                // Only these literal spellings select the default folder. Any other value,
                // including "yes", is used as a directory path.
                var dir = setting.Trim() is "1" or "true" or "True" or "TRUE"
                    ? System.IO.Path.Combine(AppContext.BaseDirectory, "logs", "workbooks")
                    : setting.Trim();
                System.IO.Directory.CreateDirectory(dir);
                var path = System.IO.Path.Combine(
                    dir,
                    $"backtest-{DateTime.Now:yyyyMMdd-HHmmss}-{runId ?? "norun"}.xlsx");
                // Any failure, including directory creation, is logged and ignored. A failed dev
                // copy never fails the backtest.
                workbook.SaveAs(path, FileFormat.OpenXMLWorkbook);
                Log.Information("Dev workbook copy saved: {Path}", path);
            }
            catch (System.Exception ex)
            {
                Log.Warning(ex, "dev workbook save failed (ERLOCALAPI_SAVE_WORKBOOKS={Setting})", setting);
            }
        }

        // ---- Monte Carlo ------------------------------------------------------

        /// <summary>
        /// Bootstrap-resample a distribution of per-trade returns to show how
        /// much of a strategy's result was luck: probability of loss, drawdown
        /// spread and the final-equity fan at various fixed bet sizings.
        /// </summary>
        public static MonteCarloResult RunMonteCarlo(MonteCarloSpec spec, IProgress<JalveVel.Core.TaskProgressData> progress = null)
        {
            // progress is unused here.
            spec ??= new MonteCarloSpec();

            var (returnsList, source) = LocalApiEngine.ResolveMonteCarloReturns(spec);
            // NaN and infinite returns would poison every path they are drawn into, so they are
            // removed before the empty check.
            var returns = returnsList.Where(r => !double.IsNaN(r) && !double.IsInfinity(r)).ToList();
            if (returns.Count == 0)
                throw new ArgumentException("No per-trade returns found in " + source + ".");

            // A value of zero or below means the default of 1000. Any value is then kept within
            // 20..20000, so a request for 5 runs 20 simulations.
            int numSimulations = Math.Clamp(spec.NumSimulations <= 0 ? 1000 : spec.NumSimulations, 20, 20000);
            // When no length is given, each path has as many trades as the source. Each path is
            // capped at 10000 trades.
            int tradesPerSimulation = spec.TradesPerSimulation > 0 ? Math.Min(spec.TradesPerSimulation, 10000) : returns.Count;

            // Fixed-fraction bet sizes: explicit list (within (0, 2]), else a
            // 0.1..1.0 sweep when VaryFixedFraction, else full size only.
            List<double> fractions;
            if (spec.FixedFractions == null || spec.FixedFractions.Count <= 0)
            {
                fractions = spec.VaryFixedFraction
                    ? new List<double> { 0.1, 0.2, 0.3, 0.4, 0.5, 0.6, 0.7, 0.8, 0.9, 1.0 }
                    : new List<double> { 1.0 };
            }
            else
            {
                // Values outside (0, 2] are dropped silently and duplicates are removed. The sizes
                // are sorted ascending, so the result rows come out in increasing bet size.
                fractions = spec.FixedFractions.Where(x => x > 0.0 && x <= 2.0).Distinct().OrderBy(x => x).ToList();
            }
            if (fractions.Count == 0)
                throw new ArgumentException("fixedFractions must contain values in (0, 2].");

            var result = new MonteCarloResult
            {
                Source = source,
                TradeCount = returns.Count,
                SourceAvgReturnPct = Math.Round(returns.Average() * 100.0, 4),
                SourceWinRatePct = Math.Round(returns.Count(r => r > 0) * 100.0 / returns.Count, 2),
                NumSimulations = numSimulations,
                TradesPerSimulation = tradesPerSimulation,
                Fractions = new List<MonteCarloFractionDto>()
            };

            // (fraction, final equities asc, max drawdowns asc) per size —
            // bundled for the artifact extraction below.
            var simulatedFractions = new List<(double Fraction, double[] Equities, double[] Dds)>();
            foreach (double f in fractions)
            {
                var finals = new double[numSimulations];
                var dds = new double[numSimulations];
                for (int sim = 0; sim < numSimulations; sim++)
                {
                    double equity = 1.0, peak = 1.0, maxDd = 0.0;
                    for (int t = 0; t < tradesPerSimulation; t++)
                    {
                        // This samples with replacement. The same trade can be drawn many times in
                        // one path, and some trades are never drawn, which is what spreads the
                        // outcomes across simulations.
                        double r = returns[JalveVel.Core.RandomGenerator.Instance.Next(returns.Count)];
                        equity += equity * f * r;
                        if (equity > peak) peak = equity;
                        // Drawdown is measured against the running peak, so it is a fraction of
                        // the peak. For example, a peak of 1.25 and equity of 1.0 gives 0.2, which
                        // is reported as 20%.
                        double dd = (peak - equity) / peak;
                        if (dd > maxDd) maxDd = dd;
                    }
                    finals[sim] = equity;
                    dds[sim] = maxDd;
                }
                Array.Sort(finals);
                Array.Sort(dds);
                simulatedFractions.Add((f, finals, dds));

                // These percentiles are read from the sorted arrays by a floor index. With 1000
                // simulations, the indices are 50, 500 and 950. The 95th index is capped at the
                // last element, although the clamp to a minimum of 20 already keeps it in range.
                int iP5 = (int)Math.Floor(numSimulations * 0.05);
                int iP50 = (int)Math.Floor(numSimulations * 0.50);
                int iP95 = Math.Min(numSimulations - 1, (int)Math.Floor(numSimulations * 0.95));
                result.Fractions.Add(new MonteCarloFractionDto
                {
                    FixedFraction = f,
                    FinalEquityP5 = Math.Round(finals[iP5], 4),
                    FinalEquityP50 = Math.Round(finals[iP50], 4),
                    FinalEquityP95 = Math.Round(finals[iP95], 4),
                    MaxDrawdownPctP5 = Math.Round(dds[iP5] * 100.0, 4),
                    MaxDrawdownPctP50 = Math.Round(dds[iP50] * 100.0, 4),
                    MaxDrawdownPctP95 = Math.Round(dds[iP95] * 100.0, 4),
                    ProbLossPct = Math.Round(finals.Count(e => e < 1.0) * 100.0 / numSimulations, 2)
                });
            }

            if (returns.Count < 30)
                result.Note = $"Only {returns.Count} source trades — the resampled distribution is a rough "
                    + "sketch at this sample size; treat the percentiles as indicative, not precise.";

            // Artifacts go to the per-run store; an extractor fault leaves the
            // run without a runId but does not fail it.
            try
            {
                var artifacts = ReportArtifactExtractor.ExtractMonteCarlo(source, returns.Count, numSimulations, tradesPerSimulation, result.Fractions, simulatedFractions);
                RunResultStore.Add(artifacts);
                result.RunId = artifacts.RunId;
            }
            catch (Exception exArtifacts)
            {
                Log.Warning(exArtifacts, "monte carlo artifact extraction failed; run has no runId");
            }

            return result;
        }

        /// <summary>
        /// Resolves the per-trade return series for a Monte Carlo run —
        /// explicit 'returns', else a saved trade-sim report's 'PL %' column,
        /// else a backtest run's TradeList artifact (latest when runId
        /// is empty) — as fractions (0.02 = +2%).
        /// </summary>
        private static (List<double> returns, string source) ResolveMonteCarloReturns(MonteCarloSpec spec)
        {
            // Supplied returns are in percent, for example 2 meaning +2%, and are converted to
            // fractions here. The other two sources also yield fractions.
            if (spec.Returns != null && spec.Returns.Count > 0)
                return (spec.Returns.Select(r => r / 100.0).ToList(), $"{spec.Returns.Count} supplied per-trade returns");

            if (!string.IsNullOrWhiteSpace(spec.TradeSimFile))
            {
                var path = LocalApiEngine.ResolveTradeSimFile(spec.TradeSimFile);
                return (LocalApiEngine.ReadReturnsFromTradeSimFile(path), "trade-sim report " + System.IO.Path.GetFileName(path));
            }

            var runId = spec.RunId;
            // An empty runId or "latest" picks the newest backtest run in the store.
            if (string.IsNullOrWhiteSpace(runId) || runId.Equals("latest", StringComparison.OrdinalIgnoreCase))
                runId = RunResultStore.LatestRunId("backtest")
                    ?? throw new ArgumentException("No backtest runs in memory — run a backtest first, or pass tradeSimFile (a saved trade-simulation report, \"latest\" for the newest one) or an explicit returns list.");

            var tradeList = RunResultStore.GetArtifact(runId, "tradeList")
                ?? throw new ArgumentException("Run '" + runId + "' has no trade list — unknown/evicted runId (last 10 runs are kept) or a run type without trades.");
            return (LocalApiEngine.ExtractReturnsFromTradeListArtifact(tradeList), "backtest run " + runId);
        }

        /// <summary>Resolves a tradeSimFile string (absolute path, file name in the user-reports dir, or "latest").</summary>
        private static string ResolveTradeSimFile(string fileSpec)
        {
            // "latest" picks the most recently written report by last-write time, not by the date
            // in its name.
            if (fileSpec.Trim().Equals("latest", StringComparison.OrdinalIgnoreCase))
            {
                var userDir = JalveVel.Core.PathResolver.UserReportsDir;
                var latest = System.IO.Directory.Exists(userDir)
                    ? System.IO.Directory.EnumerateFiles(userDir, "TradeSimulation*.xlsx").OrderByDescending(System.IO.File.GetLastWriteTimeUtc).FirstOrDefault()
                    : null;
                return latest ?? throw new ArgumentException("No TradeSimulation*.xlsx reports found in " + userDir + ".");
            }
            if (System.IO.File.Exists(fileSpec))
                return fileSpec;
            var inUserDir = System.IO.Path.Combine(JalveVel.Core.PathResolver.UserReportsDir, fileSpec);
            return System.IO.File.Exists(inUserDir) ? inUserDir
                : throw new ArgumentException("Trade-sim file not found: " + fileSpec);
        }

        /// <summary>
        /// Reads per-trade returns from a trade-simulation report's
        /// 'Trade List' sheet, "PL %" column.
        /// </summary>
        private static List<double> ReadReturnsFromTradeSimFile(string path)
        {
            var workbook = Factory.GetWorkbook(path);
            var wset = workbook.WorkbookSet;
            wset.GetLock();
            try
            {
                var ws = workbook.Worksheets["Trade List"]
                    ?? throw new ArgumentException("'" + System.IO.Path.GetFileName(path) + "' has no 'Trade List' sheet — is it a saved trade-simulation report?");

                // GetColDataRange throws on a missing column or table; both
                // surface as the ArgumentException below.
                IRange plPct;
                try
                {
                    plPct = ExcelReportsHelper.GetColDataRange(ws, "", "PL %");
                }
                catch
                {
                    plPct = null;
                }
                if (plPct == null)
                    throw new ArgumentException("'" + System.IO.Path.GetFileName(path) + "' Trade List sheet has no \"PL %\" column.");

                var returns = new List<double>();
                for (int r = 0; r < plPct.RowCount; r++)
                {
                    // Header-like text, blank cells and error cells in the column are skipped.
                    // Only numeric cells become returns.
                    if (plPct[r, 0].ValueType != SpreadsheetGear.ValueType.Number)
                        continue;
                    if (plPct[r, 0].Value is double pct)
                        returns.Add(pct);
                }
                return returns;
            }
            finally
            {
                // Close runs inside the lock and any failure in it is swallowed, so the lock is
                // always released and a read error is not hidden by the close.
                try { workbook.Close(); } catch { }
                wset.ReleaseLock();
            }
        }

        /// <summary>
        /// Per-trade return series from a trade-list artifact: a "pctGainLoss"
        /// column when present, else derived from entryPrice/exitPrice/side.
        /// </summary>
        private static List<double> ExtractReturnsFromTradeListArtifact(ReportArtifact tradeList)
        {
            var returns = new List<double>();
            var columns = tradeList.Columns ?? new List<string>();
            int plPctIdx = columns.IndexOf("pctGainLoss");
            if (plPctIdx >= 0)
            {
                foreach (var row in tradeList.Rows)
                    if (row[plPctIdx] is double pct) returns.Add(pct / 100.0);
                return returns;
            }
            int entryIdx = columns.IndexOf("entryPrice"), exitIdx = columns.IndexOf("exitPrice"), sideIdx = columns.IndexOf("side");
            // Without both price columns, no returns can be derived. The empty list is returned
            // and leads to the caller's "No per-trade returns" error.
            if (entryIdx < 0 || exitIdx < 0)
                return returns;
            foreach (var row in tradeList.Rows)
            {
                // A nonpositive entry price would divide by zero or flip the sign, so that row is
                // skipped.
                if (!(row[entryIdx] is double e) || e <= 0) continue;
                if (!(row[exitIdx] is double x)) continue;
                double ret = (x - e) / e;
                // A short position gains when the price falls, so the long-side return is negated.
                // When there is no side column, every trade is treated as long.
                if (sideIdx >= 0 && row[sideIdx] is string side && side.Equals("Short", StringComparison.OrdinalIgnoreCase))
                    ret = -ret;
                returns.Add(ret);
            }
            return returns;
        }

        // ---- Run artifacts ----------------------------------------------------

        /// <summary>Manifest of a stored run's artifacts.</summary>
        public static RunManifest GetRunManifest(string runId)
        {
            return RunResultStore.GetManifest(runId);
        }

        /// <summary>A page of rows from one of a stored run's artifacts.</summary>
        public static ArtifactSlice GetRunArtifact(string runId, string name, int offset, int limit)
        {
            return RunResultStore.GetSlice(runId, name, offset, limit);
        }
    }

}
