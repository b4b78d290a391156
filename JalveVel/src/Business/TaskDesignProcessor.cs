/*
 * Runs the entry/exit event scan as a short state machine: an optional series scan, then an
 * optional group scan that uses the series results as input. Each stage runs a nested task with
 * this task's progress reporter and reads its output as soon as TaskStart returns. A completion
 * handler then sorts the events by date and stores them as the stage result and as FinalResults.
 * When the series scan yields both scripted entry and exit events they are split, and only the
 * entries feed the group stage. SelectorSettings must be set before the task starts.
 */
using System;
using Serilog;
using JalveVel.Edge;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.Core;

namespace JalveVel.Business
{
    internal sealed class TaskDesignProcessor : TaskBase
    {
        /// <summary>
        /// Stage names; None marks the end of a run.
        /// </summary>
        private enum Selector
        {
            None,
            Series,
            Group
        }

        protected override String DisplayName
        {
            get { return "Entry/Exit event scanner"; }
        }

        /// <summary>
        /// Current stage. It is None before the first run and after any run that finishes.
        /// </summary>
        private Selector currentStep;
        private SelectorSettings selectorSettings;
        private EventDateCollection seriesScanResults;
        private EventDateCollection groupScanResults;
        private EventDateCollection finalResults;
        private EventDateCollection entryEvents;
        private EventDateCollection exitEvents;
        /// <summary>
        /// Copied from the completion records. While true, the state machine loop stops before the
        /// next stage.
        /// </summary>
        private bool canceledRun;

        internal SelectorSettings SelectorSettings
        {
            get { return selectorSettings; }
            set { selectorSettings = value; }
        }

        internal EventDateCollection SeriesResults
        {
            get { return seriesScanResults; }
        }

        internal EventDateCollection GroupResults
        {
            get { return groupScanResults; }
        }

        internal EventDateCollection FinalResults
        {
            get { return finalResults; }
        }

        internal EventDateCollection EntryEvents
        {
            get { return entryEvents; }
        }

        internal EventDateCollection ExitEvents
        {
            get { return exitEvents; }
        }

        /// <summary>
        /// Each run starts with empty study and data caches and no results, so nothing carries over
        /// from an earlier run.
        /// </summary>
        protected override Boolean DoTask()
        {
            try
            {
                canceledRun = false;

                StudyResultsCacheManager.Instance.ClearCachedResults();
                DataManagerFactory.Instance.ClearCache();

                seriesScanResults = null;
                groupScanResults = null;
                finalResults = null;
                entryEvents = null;
                exitEvents = null;
                ExecuteStateMachine();
            }
            catch (Exception e)
            {
                // On failure the study cache and the series and group results are dropped, and the
                // exception is rethrown to the task framework.
                Log.Debug(e, "Exception caught while processing selectors, please fix selector code and re-run");
                StudyResultsCacheManager.Instance.ClearCachedResults();

                seriesScanResults = null;
                groupScanResults = null;

                throw;
            }

            return canceledRun;
        }

        /// <summary>
        /// The series stage takes no input view; the group stage scans the series results.
        /// </summary>
        private EventDateCollection getInputViewForSelector(Selector step)
        {
            EventDateCollection returnView = null;
            switch (step)
            {
                case Selector.Series:
                    returnView = null;
                    break;


                case Selector.Group:
                    returnView = seriesScanResults;
                    break;
            }
            return returnView;
        }


        private void ExecuteStateMachine()
        {
            // A base selector starts the run at the series stage. Otherwise a group-only run seeds
            // seriesScanResults from the settings' event collection and starts at the group stage.
            // With neither selector set, no scan runs and the loop ends once the step reaches
            // None.
            if (selectorSettings.BaseFilterPrototype != null)
            {
                currentStep = Selector.Series;
            }
            else if (selectorSettings.GroupFilterPrototype != null)
            {
                seriesScanResults = selectorSettings.EventDateCollection;

                currentStep = Selector.Group;
            }

            bool done = false;

            // Each pass runs the current stage and advances. After the group stage the step
            // becomes None, and the next pass sets done.
            while (!done && !canceledRun)
            {
                switch (currentStep)
                {
                    case Selector.Series:
                        if (selectorSettings.BaseFilterPrototype != null)
                        {
                            ExecuteSeriesScan();
                        }
                        break;

                    case Selector.Group:
                        if (selectorSettings.GroupFilterPrototype != null)
                        {
                            ExecuteGroupScan();
                        }
                        break;

                    case Selector.None:
                        done = true;
                        break;
                }

                if (!done)
                {
                    currentStep = getNextStep();
                }
            }
        }

        /// <summary>
        /// Fixed order: None goes to Series, Series to Group and Group back to None.
        /// </summary>
        private Selector getNextStep()
        {
            Selector nextStep = Selector.None;
            switch (currentStep)
            {
                case Selector.None:

                    nextStep = Selector.Series;
                    break;

                case Selector.Series:

                    nextStep = Selector.Group;
                    break;


                case Selector.Group:

                    nextStep = Selector.None;
                    break;
            }
            return nextStep;
        }

        #region Scan methods

        private void ExecuteSeriesScan()
        {
            Log.Debug("ExecuteSeriesScan() started");

            var task = new TaskSeriesScan(selectorSettings);
            // Passes on this task's progress reporter so the nested scan's progress appears as
            // this task's.
            task.TaskStart(this.progress);

            Log.Debug("ExecuteSeriesScan() ended");

            OnSeriesScanCompleted(this, new ScanTaskCompletedEventArgs()
            {
                Duration = task.ElapsedMilliseconds,
                Canceled = false,
                ScanInfo = new ScanInfo()
                {
                    Events = task.OutputEvents,
                    Settings = selectorSettings
                }
            });
        }

        private void OnSeriesScanCompleted(object sender, TaskCompletedEventArgs e)
        {
            // Results are stored only when the record is a scan record with events.
            // UnhandledException is rethrown, and DoTask then logs it and rethrows it.
            var sce = e as ScanTaskCompletedEventArgs;

            if (sce != null && sce.ScanInfo.Events != null)
            {
                if (e.UnhandledException != null)
                {
                    throw e.UnhandledException;
                }

                sce.ScanInfo.Events.SortByDate(SortDirection.Ascending);

                // The series stage is final only when no group selector follows.
                sce.FinalStage = (selectorSettings.GroupFilterPrototype == null);
                seriesScanResults = sce.ScanInfo.Events;
                finalResults = sce.ScanInfo.Events;

                // When both scripted entry and exit events are present, the collection is split.
                // Only the entry events become the series and final results, and the exit events
                // are kept in ExitEvents.
                if (sce.ScanInfo.Events.ContainsScriptedEntryEvents()
                    && sce.ScanInfo.Events.ContainsScriptedExitEvents())
                {
                    sce.ScanInfo.Events.SplitEntryAndExits(out entryEvents, out exitEvents);
                    seriesScanResults = entryEvents;
                    finalResults = entryEvents;
                }

                canceledRun = e.Canceled;
            }
        }

        private void ExecuteGroupScan()
        {
            Log.Debug("Group Scan Started");

            //Do group scan here and inform the OnGroupScanCompleted method of any results
            var task = new TaskGroupScan(selectorSettings.GroupFilterPrototype,
                                         selectorSettings.SimulationDates,
                                         getInputViewForSelector(currentStep),
                                         selectorSettings.DataManager);
            // The group scan receives the group selector, the simulation dates, the series results
            // as its input view and the settings' data manager.
            task.TaskStart(this.progress);

            Log.Debug("Group Scan Ended");

            OnGroupScanCompleted(this, new ScanTaskCompletedEventArgs()
            {
                Duration = task.ElapsedMilliseconds,
                Canceled = false,
                ScanInfo = new ScanInfo()
                {
                    Events = task.OutputEvents,
                    Settings = selectorSettings
                }
            });
        }

        /// <summary>
        /// The group stage is always the last one, so its events replace FinalResults.
        /// </summary>
        private void OnGroupScanCompleted(object sender, TaskCompletedEventArgs e)
        {
            var sce = e as ScanTaskCompletedEventArgs;

            if (sce != null)
            {
                sce.ScanInfo.Events.SortByDate(SortDirection.Ascending);

                sce.FinalStage = true;
                groupScanResults = sce.ScanInfo.Events;
                finalResults = sce.ScanInfo.Events;

                canceledRun = e.Canceled;
            }
        }
        #endregion Scan methods
    }
}
