/*
 * Runs a group selector over an input set of events, one simulation date at a time. For each date
 * present in the input view, that date's events go to Scanner.BuildGroupScanResults together with
 * the selector and the data manager, and results are added to the output collection. DoTask
 * initializes the selector before scanning.
 */
using System;
using JalveVel.Core;
using JalveVel.Edge;
using JalveVel.Edge.Scripting.DataProvider;
using Serilog;

namespace JalveVel.Business
{
    internal sealed class TaskGroupScan : TaskBase
    {
        private EventSelector groupFilter;
        private SimulationDateCollection simDates;
        private EventDateCollection inView;
        private readonly DataManagerBase _dataManager;
        internal EventDateCollection OutputEvents;
        private bool requestCancel;

        #region Constructors

        internal TaskGroupScan(EventSelector groupFilter, SimulationDateCollection simDates, EventDateCollection inView, DataManagerBase dataManager)
        {
            this.groupFilter = groupFilter;
            this.simDates = simDates;
            this.inView = inView;
            this.OutputEvents = new EventDateCollection();
            _dataManager = dataManager;
        }

        #endregion Constructors

        #region properties

        protected override String DisplayName
        {
            get { return "Group Scan"; }
        }

        #endregion properties

        #region invocation methods and delegates

        protected override Boolean DoTask()
        {
            groupFilter.DoInitializeRun();
            return GetScanResults(OutputEvents);
        }

        #endregion invocation methods and delegates

        #region Members

        internal Boolean GetScanResults(EventDateCollection view)
        {
            var canceled = false;

            // Without an input view nothing is scanned, OutputEvents stays empty and the run
            // reports not canceled.
            if (inView == null)
            {
                Log.Warning("TaskGroupScan: inView is null, cannot process group scan. This usually means the rank selector was configured without a base event source.");
                return false;
            }

            ReportProgress(0, "", 0.0);

            int progressPercent = 0;
            int scanCount = 0;

            foreach (var simDate in simDates)
            {
                // The cancel flag is read again for every date. Once set, the remaining dates are
                // passed over without scanning and the method returns true.
                canceled = requestCancel;

                if (!canceled && inView.ContainsKey(simDate))
                {
                    Scanner.BuildGroupScanResults(
                        inView[simDate],
                        groupFilter,
                        view,
                               _dataManager);

                    // Progress is reported on the 1st, 51st, 101st scanned date and so on. The
                    // 51st of 200 simulation dates reports 51/200*100 = 25.5, truncated to 25.
                    if (scanCount % 50 == 0)
                    {
                        progressPercent = (int) (((double) (scanCount + 1) / simDates.Count) * 100);
                        ReportProgress(progressPercent, simDate.ToShortDateString(), 0.0);
                    }

                    scanCount++;
                }
            }

            // False when simDates is empty.
            return canceled;
        }

        #endregion Members
    }
}
