/*
 * Builds a trade-simulation Excel report. getSelectorSettings sets up the symbol universe, the
 * date ranges and the data manager. prepareWorkbook then produces entry events, taking them from
 * the settings or from an entry scan that may also yield exits, and optionally runs a separate
 * exit scan. Those events feed a TradeSimulationStrategy wrapped in summary and, optionally,
 * daily-equity strategies, which fill the workbook. DoTask either saves that workbook and keeps
 * its path in ReportFilename, or keeps it in memory as ReportWorkbook. Callers set the public
 * options before the task starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SpreadsheetGear;
using JalveVel.Edge;
using JalveVel.Business;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.Core;
using Serilog;

namespace JalveVel.Reports
{
    internal class TaskTradeSimulation :  TaskBase
    {
        public IWorkbook ReportWorkbook;
        /// <summary>
        /// Static, so one registered gatherer is shared by every instance. It is invoked afresh
        /// each time selector settings are built.
        /// </summary>
        public static Func<List<SeriesSelector>>? GatherPreSelectors { get; set; }
        private TradeSimulationSettings tradeSimulationSettings;

        /// <summary>If set, replaces the saved symbol list as the simulation universe.</summary>
        public HashSet<string>? inclusionSymbols { get; set; } = null;

        /// <summary>optional dates to filter by</summary>
        public DateTime From { get; set; } = default;
        /// <summary>optional dates to filter by</summary>
        public DateTime To { get; set; } = default;


        /// <summary>
        /// Needed unless inclusionSymbols and PreConfiguredDataManager are both set, because it
        /// supplies both the default universe and the default data manager.
        /// </summary>
        public SymbolList SymbolList { get; set; }

        /// <summary>Optional pre-built data manager, used instead of building a fresh one.</summary>
        public DataManagerBase? PreConfiguredDataManager { get; set; } = null;

        public string InputReportFolder { get; set; } = null;

        public bool IncludeDailyEquity { get; set; }

        public bool SaveToFile { get; set; } = true;

        public string ReportFilename { get; set; }

        internal TaskTradeSimulation(TradeSimulationSettings settings)
        {
            // Daily equity is on unless the caller turns it off before the task runs.
            IncludeDailyEquity = true;
            this.tradeSimulationSettings = settings;
        }

        protected override string DisplayName
        {
            get
            {
                return "Excel TradeSimulation Report";
            }
        }

        protected override bool DoTask()
        {
            if (SaveToFile)
            {
                // Only one of the two outputs is set per run. Saving fills ReportFilename and
                // leaves ReportWorkbook untouched, and the in-memory path does the reverse.
                ReportFilename = createExcelWorkbook();
            }
            else
            {
                ReportWorkbook = createExcelWorkbookInMemory();
            }
            return false;
        }

        private string createExcelWorkbook()
        {
            IWorkbook workbook = prepareWorkbook();

            var reportDir = PathResolver.UserReportsDir;
            // A non-empty InputReportFolder replaces the user reports directory as the save
            // location.
            if (!string.IsNullOrEmpty(InputReportFolder))
            {
                reportDir = InputReportFolder;
            }
            // The file name prefix carries the settings Tag in square brackets. Naming and saving
            // are done by ExcelReportsHelper.
            return ExcelReportsHelper.SaveExcelReport(workbook, "TradeSimulation_[" + tradeSimulationSettings.Tag + "]_", reportDir);
        }

        private IWorkbook createExcelWorkbookInMemory()
        {
            return prepareWorkbook();
        }

        private IWorkbook prepareWorkbook()
        {
            ReportProgress(0, "Creating TradeSimulation Spreadsheet", 0);
            var selectorSettings = getSelectorSettings();
            ScanInfo entryScanInfo = new ScanInfo();
            ScanInfo exitScanInfo = new ScanInfo();
            bool hasScriptedExits = false;

            // Entry events come from the first source that applies. Ready-made EntryEvents are
            // used first, with no scan and with entryScanInfo.Settings left unset. Next comes the
            // combined entry/exit script, and last the entry script alone.
            if (tradeSimulationSettings.EntryEvents != null)
            {
                entryScanInfo.Events = tradeSimulationSettings.EntryEvents;
            }
            else if (tradeSimulationSettings.UseScriptedEntryAndExitScript)
            {
                var scriptSelector = new Edge.Selectors.ChartScriptSelector();
                scriptSelector.ScanFormulaString = tradeSimulationSettings.ScriptedEntryExitScript;

                // The scripted selector becomes the base filter of the shared selectorSettings,
                // and an optional rank selector becomes the group filter.
                selectorSettings.BaseFilterPrototype = scriptSelector;
                if (!string.IsNullOrWhiteSpace(tradeSimulationSettings.EntryRankSelector))
                {
                    // A rank selector that deserializes to null is ignored, so the scan runs
                    // without group filtering.
                    var entryRankSelector = RankSelectorSerializer.Deserialize(tradeSimulationSettings.EntryRankSelector);
                    if (entryRankSelector != null)
                    {
                        selectorSettings.GroupFilterPrototype = entryRankSelector;
                    }
                }
                TaskDesignProcessor task = new TaskDesignProcessor();
                task.SelectorSettings = selectorSettings;
                task.TaskStart(this.progress);
                // Null results become empty collections, so later steps see no events rather than
                // null.
                entryScanInfo.Events = task.FinalResults ?? new EventDateCollection();

                entryScanInfo.Settings = new SelectorSettings();
                entryScanInfo.Settings.BaseFilterPrototype = scriptSelector;
                entryScanInfo.Settings.GroupFilterPrototype = selectorSettings.GroupFilterPrototype;
                // In combined mode the same scan supplies the exit events. This stops the separate
                // exit scan below from running.
                exitScanInfo.Events = task.ExitEvents ?? new EventDateCollection();
            }
            else
            {
                var scriptSelector = new Edge.Selectors.ChartScriptSelector();
                scriptSelector.ScanFormulaString = tradeSimulationSettings.EntryScript;
                selectorSettings.BaseFilterPrototype = scriptSelector;

                if (!string.IsNullOrWhiteSpace(tradeSimulationSettings.EntryRankSelector))
                {
                    var entryRankSelector = RankSelectorSerializer.Deserialize(tradeSimulationSettings.EntryRankSelector);
                    if (entryRankSelector != null)
                    {
                        selectorSettings.GroupFilterPrototype = entryRankSelector;
                    }
                }
                TaskDesignProcessor task = new TaskDesignProcessor();
                task.SelectorSettings = selectorSettings;
                task.TaskStart(this.progress);

                entryScanInfo.Events = task.FinalResults ?? new EventDateCollection();

                entryScanInfo.Settings = new SelectorSettings();
                entryScanInfo.Settings.BaseFilterPrototype = scriptSelector;
                entryScanInfo.Settings.GroupFilterPrototype = selectorSettings.GroupFilterPrototype;

                // When the entry script itself produces exit events, those are used as the exits.
                // hasScriptedExits then blocks the separate exit scan even if an exit script is
                // configured.
                if (task.ExitEvents != null)
                {
                    if (!string.IsNullOrEmpty(tradeSimulationSettings.ExitScript))
                    {
                        Log.Warning("Trade simulation: entry script {EntryScript} produces its own exit events, " +
                            "so the configured exit script {ExitScript} is not run (same rule as the desktop)",
                            tradeSimulationSettings.EntryScript, tradeSimulationSettings.ExitScript);
                    }
                    exitScanInfo.Events = task.ExitEvents;
                    exitScanInfo.Settings = new SelectorSettings();
                    exitScanInfo.Settings.BaseFilterPrototype = scriptSelector;
                    hasScriptedExits = true;
                }
            }

            // DateTime.MaxValue means no cut-off. Otherwise entry events dated after the cut-off
            // are removed, whichever source they came from.
            if (entryScanInfo.Events != null && tradeSimulationSettings.EntryCutOffDate != DateTime.MaxValue)
            {
                entryScanInfo.Events.RemoveDatesAfter(tradeSimulationSettings.EntryCutOffDate);
            }

            // The separate exit scan runs only when no exits came from the entry side and an exit
            // script is set. It reuses and overwrites selectorSettings, which is safe only because
            // the entry scan has already finished.
            if (!tradeSimulationSettings.UseScriptedEntryAndExitScript && !hasScriptedExits && !string.IsNullOrEmpty(tradeSimulationSettings.ExitScript))
            {
                // The exit scan is narrowed to symbols that had entry events. If there are none,
                // the earlier universe stays in place.
                if (entryScanInfo.Events != null && entryScanInfo.Events.Count > 0)
                {
                    var symbolInfos = entryScanInfo.Events.GetAllSymbolInfos();
                    if (symbolInfos.Count > 0)
                    {
                        RuntimeSymbols rs = new RuntimeSymbols();
                        rs.RunList = new HashSet<string>(symbolInfos.Select(si => si.Symbol));
                        selectorSettings.RuntimeSymbols = rs;
                    }
                }

                // Pre-selectors are cleared so the custom ones used for entries do not filter the
                // exit scan.
                selectorSettings.PreSelectors = new List<SeriesSelector>();
                var exitSelector = new Edge.Selectors.ChartScriptSelector();
                exitSelector.ScanFormulaString = tradeSimulationSettings.ExitScript;
                selectorSettings.BaseFilterPrototype = exitSelector;
                // The entry rank selector must not carry over. The group filter is reset and then
                // set only if an exit rank selector deserializes.
                selectorSettings.GroupFilterPrototype = null;

                if (!string.IsNullOrWhiteSpace(tradeSimulationSettings.ExitRankSelector))
                {
                    var exitRankSelector = RankSelectorSerializer.Deserialize(tradeSimulationSettings.ExitRankSelector);
                    if (exitRankSelector != null)
                    {
                        selectorSettings.GroupFilterPrototype = exitRankSelector;
                    }
                }
                TaskDesignProcessor exitProcessor = new TaskDesignProcessor();
                exitProcessor.SelectorSettings = selectorSettings;
                exitProcessor.TaskStart(this.progress);
                exitScanInfo.Events = exitProcessor.FinalResults ?? new EventDateCollection();
                exitScanInfo.Settings = new SelectorSettings();
                exitScanInfo.Settings.BaseFilterPrototype = exitSelector;
                exitScanInfo.Settings.GroupFilterPrototype = selectorSettings.GroupFilterPrototype;
            }

            TradeSimulationStrategy tradeSimulationStrategy = new TradeSimulationStrategy();
            TradeSummaryStrategy summaryStrategy = null;
            // With daily equity the chain is summary, then daily equity, then simulation. Without
            // it the summary wraps the simulation directly.
            if (IncludeDailyEquity)
            {
                summaryStrategy = new TradeSummaryStrategy(new DailyEquityStrategy(tradeSimulationStrategy));
            }
            else
            {
                summaryStrategy = new TradeSummaryStrategy(tradeSimulationStrategy);
            }
            // Settings are attached to the innermost strategy before the task starts. The task
            // runs the root of the chain with the data manager built in getSelectorSettings.
            tradeSimulationStrategy.Settings = this.tradeSimulationSettings;
            var taskStrategy = new TaskStrategy(summaryStrategy.RootStrategy, entryScanInfo, exitScanInfo, selectorSettings.DataManager);
            taskStrategy.TaskStart(this.progress);

            // The workbook is read from the summary strategy once the strategy task has been
            // started.
            return summaryStrategy.Workbook;
        }

        private SelectorSettings getSelectorSettings()
        {
            var result = new SelectorSettings();

            RuntimeSymbols runtimeSymbols = null;
            // inclusionSymbols, when set, fully replaces the saved symbol list as the universe,
            // even if it is empty.
            if (inclusionSymbols != null)
            {
                runtimeSymbols = new RuntimeSymbols { RunList = inclusionSymbols };
            }
            else
            {
                runtimeSymbols = SymbolList.GetRuntimeSymbols();
            }
            result.RuntimeSymbols = runtimeSymbols;

            // Inject custom pre-selectors if the caller has registered a gatherer.
            var preSelectors = GatherPreSelectors?.Invoke();
            // A gatherer that returns null leaves PreSelectors at its SelectorSettings default.
            if (preSelectors != null)
            {
                result.PreSelectors = preSelectors;
            }
 
            // default date range is from settings
            DateTime _from = DateTime.MinValue;
            DateTime _to = DateTime.MaxValue;

            // Date precedence for each end on its own: task value, then settings dates when
            // enabled, then the open-ended MinValue or MaxValue. Example: From set, To left at
            // default, UseSimulationDates true gives From through SimulationEndDate.
            if (tradeSimulationSettings.UseSimulationDates)            
            {
                _from = tradeSimulationSettings.SimulationStartDate;
                _to = tradeSimulationSettings.SimulationEndDate;
            }

            // a date range given on the task overrides the settings.
            if (From != default) _from = From;
            // default(DateTime) equals DateTime.MinValue, so a bound explicitly set to MinValue is
            // treated as unset.
            if (To != default) _to = To;
             
            result.SimulationDates = new SimulationDateCollection(_from, _to);

            // 1 year symbol back padding for history
            result.SymbolLoadDates = new SimulationDateCollection(_from, _to, 252);

            // data manager: reuse a pre-configured one if the caller supplied it, else build a fresh one
            DataManagerBase dm = null;
            // A pre-configured data manager is used as is, so its caching flags and time window
            // are not changed.
            if (PreConfiguredDataManager != null)
            {
                dm = PreConfiguredDataManager;
            }
            else
            {
                dm = SymbolList.GetDataManager();
                dm.IsBarSeriesCachingEnabled = true;
                dm.IsDataProviderCachingEnabled = true;
                // A fresh manager loads data across the padded load range, not just the simulation
                // range.
                dm.StartTime = result.SymbolLoadDates.First;
                dm.EndTime = result.SymbolLoadDates.Last;
            }
            result.DataManager = dm;
            return result;
        }
     }
}
