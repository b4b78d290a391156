/*
 * Runs a series scan as a background task: for each symbol in the runtime run list it loads a bar
 * series, initializes the main selector and every pre-selector on it, and passes each simulation
 * date that has enough history to Scanner.BuildScanResults, which fills OutputEvents. Selectors,
 * dates, symbols and the data manager all come from the SelectorSettings given to the constructor.
 * DoTask brackets the scan with the main selector's run initialization and finalization, and
 * progress is reported while symbols are processed.
 */
using JalveVel.Edge;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.Edge.Scripting.DataProvider.JalveVelDataGateway;
using System;
using System.Collections.Generic;
using System.Linq;


namespace JalveVel.Business
{
    sealed class TaskSeriesScan : JalveVel.Core.TaskBase
    {

        private SelectorSettings selectorSettings;

        private List<SeriesSelector> preSelectors;
        private SeriesSelector mainSelector;

        private SimulationDateCollection simDates;
        private SimulationDateCollection symbolLoadDates;

        private RuntimeSymbols runtimeSymbols;
        private DataManagerBase _dataManager;

        internal EventDateCollection OutputEvents;

        private bool requestCancel = false;

        internal TaskSeriesScan(SelectorSettings selectorSettings)
        {

            this.selectorSettings = selectorSettings;

            this.preSelectors = selectorSettings.PreSelectors;
            this.mainSelector = selectorSettings.BaseFilterPrototype;

            this.simDates = selectorSettings.SimulationDates;
            this.symbolLoadDates = selectorSettings.SymbolLoadDates;

            this.runtimeSymbols = selectorSettings.RuntimeSymbols;

            this.OutputEvents = new EventDateCollection();

            this._dataManager = selectorSettings.DataManager;

        }

        protected override string DisplayName
        {
            get { return "Series Scan"; }
        }

        /// <summary>
        /// DoInitializeRun comes before any series is scanned and DoFinalizeRun after
        /// GetScanResults returns; the finalize call is not in a finally block, so an exception
        /// from the scan skips it. The returned value is true when the scan was cancelled.
        /// </summary>
        protected override Boolean DoTask()
        {
            Serilog.Log.Debug("Begin BaseFilterProcessTask");

            this.mainSelector.DoInitializeRun();
            bool returnValue = GetScanResults(OutputEvents);
            this.mainSelector.DoFinalizeRun();

            Serilog.Log.Debug("End BaseFilterProcessTask");
            return returnValue;
        }

        internal bool GetScanResults(EventDateCollection view)
        {
            bool taskCancelled = false;

            ReportProgress(0, "", 0);

            int progress = 0;

            int count = 0;

            List<String> symbolList = runtimeSymbols.RunList.ToList();

            switch (symbolList)
            {
                case null:
                    break;

                default:
                    // The required history is the largest lookback among the main selector and all
                    // pre-selectors; for example, lookbacks 20 and 50 give 50, so a simulation
                    // date is scanned only at series index 50 or later.
                    int maxLookback = mainSelector.Lookback;
                    foreach (var preSelector in this.preSelectors)
                    {
                        maxLookback = Math.Max(maxLookback, preSelector.Lookback);
                    }

                    // Progress is reported about 20 times. With 100 symbols the increment is 5, so
                    // reports happen at counts 0, 5, 10 and so on, as 1%, 6%, 11%. With fewer than
                    // 40 symbols the increment is 1 and every symbol reports.
                    int increment = Math.Max(1, (int)(symbolList.Count / 20.0));
                    foreach (string symbol in symbolList)
                    {
                        // Cancellation is checked once per symbol, so a symbol already being
                        // scanned finishes before the loop stops.
                        taskCancelled = this.requestCancel;
                        if (taskCancelled)
                            break;

                        BarSeries series = _dataManager.GetBarSeries(symbol);

                        // A symbol whose series cannot be loaded is skipped but still counts
                        // toward progress.
                        switch (series)
                        {
                            case null:
                                break;
                            default:
                                mainSelector.DoInitializeSeries(series);
                                foreach (var preSelector in this.preSelectors)
                                {
                                    preSelector.DoInitializeSeries(series);
                                }

                                // Simulation dates missing from this series are skipped, as are
                                // dates with fewer than maxLookback bars before them.
                                foreach (DateTime simDate in this.simDates)
                                {
                                    if (series.Contains(simDate))
                                    {
                                        int idx = series.IndexOf(simDate);        // find index of series whos date is the simDate
                                        if (idx - maxLookback >= 0)
                                        {
                                            DateTime seriesDate = series.Date[idx];   // make sure the date is recorded using the formatting in the series object
                                            Scanner.BuildScanResults(series, mainSelector, this.preSelectors, seriesDate, view);
                                        }
                                    }
                                }
                                break;
                        }

                        if (count % increment == 0)
                        {
                            progress = (int)(((count + 1) / ((double)symbolList.Count)) * 100);
                            ReportProgress(progress, symbol, 0);
                        }
                        ++count;
                    }
                    break;
            }

            return taskCancelled;
        }

    }
}
