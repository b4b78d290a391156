/*
 * Runs a strategy as a background task. The constructor attaches the entry and exit scan results
 * to the strategy, and DoTask then executes it with the task's progress reporter and the supplied
 * data manager.
 */
using JalveVel.Business;
using JalveVel.Core;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.Properties;
using Newtonsoft.Json;
using Serilog;

namespace JalveVel.Reports
{
    internal sealed class TaskStrategy : TaskBase
    {
        private Strategy strategy;
        private DataManagerBase _dataManager;
        internal TaskStrategy(Strategy strategy, ScanInfo entryScanInfo, ScanInfo exitScanInfo, DataManagerBase dm)
        {
            // The passed strategy object is modified, so the caller's instance keeps these scan
            // infos after construction.
            this.strategy = strategy;
            this.strategy.EntryScanInfo = entryScanInfo;
            this.strategy.ExitScanInfo = exitScanInfo;
            _dataManager = dm;
        }

        protected override string DisplayName
        {
            get
            {
                // Uses the runtime type of the strategy, so subclasses show their own name.
                return string.Format("StrategyTask for: {0}", strategy.GetType().ToString());
            }
        }

        protected override bool DoTask()
        {
            return RunStrategy();
        }

        internal bool RunStrategy()
        { 
            strategy.DoExecute(this.progress, this._dataManager);
            // Returns false whatever the strategy did. The strategy's output is read from the
            // strategy objects by the caller, not from this value.
            return false;
        }
    }
}
