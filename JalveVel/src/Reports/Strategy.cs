/*
 * Base for strategies that run in a chain. A strategy built with a required strategy subscribes to
 * that strategy's completed event; when the event fires, it starts a TaskStrategy for itself with
 * the required strategy's scan info, data manager and progress sink. DoExecute runs PreExecute,
 * then Execute only when dirty, then PostExecute, which saves a clone of the settings, reports 100
 * percent and raises completed so the next strategy in the chain starts. DoExecuteRootStrategy
 * follows the RequiredStrategy links to the start of the chain and launches a task there.
 */
using System;
using System.Diagnostics;
using System.Threading;

using JalveVel.Business;
using JalveVel.Core;
using JalveVel.Edge.Scripting.DataProvider;

namespace JalveVel.Reports
{
    class Strategy
    {
        internal IProgress<TaskProgressData> Progress;
        internal event EventHandler<StrategyCompletedEventArgs> completed;
        /// <summary>
        /// Set by DoExecute or DoExecuteRootStrategy, and null until one of them runs; subclasses
        /// read bar series through it.
        /// </summary>
        internal DataManagerBase _dataManager;

        ScanInfo entryScanInfo;
        ScanInfo exitScanInfo;
        private StrategySettings settings;

        /// <summary>
        /// The parameterless constructor starts dirty; the dependent constructor leaves it false,
        /// so PreExecute decides by comparing the settings with the saved snapshot.
        /// </summary>
        private bool dirty;
        
        private StrategySettings savedSettings;


        internal Strategy()
        {
            settings = new StrategySettings();
            dirty = true;
        }

        internal Strategy(Strategy requiredStrategy)
        {
            settings = new StrategySettings();
            // Every completion of the required strategy starts a new task for this one.
            requiredStrategy.completed += requiredStrategy_completed;
            RequiredStrategy = requiredStrategy;
        }

        void requiredStrategy_completed(object sender, StrategyCompletedEventArgs e)
        {
            Strategy strategy = e.Strategy;
            // The scan info, data manager and progress come from the strategy that completed, so a
            // dependent works from the same inputs.
            TaskStrategy taskStrategy = new TaskStrategy(this, strategy.EntryScanInfo, strategy.ExitScanInfo, strategy._dataManager);
            taskStrategy.TaskStart(strategy.Progress);
        }

        internal Strategy RequiredStrategy
        {
            get;
            set;
        }

        internal ScanInfo EntryScanInfo
        {
            get { return entryScanInfo; }
            set { entryScanInfo = value; }
        }

        internal ScanInfo ExitScanInfo
        {
            get { return exitScanInfo; }
            set { exitScanInfo = value; }
        }

        internal StrategySettings Settings
        {
            get { return settings; }
            set { settings = value; }
        }

        internal bool Dirty
        {
            get { return dirty; }
        }

        internal void DoExecute(IProgress<TaskProgressData> progress, DataManagerBase dataManager)
        {
            Progress = progress;
            _dataManager = dataManager;
            

            PreExecute();

            // Even when Execute is skipped, PostExecute still raises completed, so dependent
            // strategies still run.
            if (Dirty)
            {
                Execute();
            }

            PostExecute();
        }

        internal void DoExecuteRootStrategy(IProgress<TaskProgressData> progress, DataManagerBase dataManager)
        {
            Progress = progress;
            _dataManager = dataManager;

            TaskStrategy taskStrategy = new TaskStrategy(RootStrategy, entryScanInfo, exitScanInfo, dataManager);
            taskStrategy.TaskStart(progress);
        }

        internal Strategy RootStrategy
        {
            get
            {
                Strategy root = this;
                while (root.RequiredStrategy != null)
                {
                    root = root.RequiredStrategy;
                }
                return root;
            }
        }

        protected virtual void PreExecute()
        {
            Serilog.Log.Debug(String.Format("Strategy Started: {0}", this.GetType().ToString()));

            if (!dirty)
            {
                // Example: on the first run savedSettings is null, so != is true and Execute runs;
                // no code here sets dirty back to false, so once it is true it stays true.
                dirty = (savedSettings != settings);
            }

            ReportProgress(0, "", 0);
        }

        protected virtual void Execute()
        {
        }

        protected virtual void PostExecute()
        {
            // The snapshot is a clone, so later edits to Settings make it differ from
            // savedSettings.
            savedSettings = Settings.Clone() as StrategySettings;
            // Completion handlers receive the current thread as the sender.
            object sender = Thread.CurrentThread;
            ReportProgress(100, "", 0);
            ReportCompleted(sender);
        }

        public void ReportProgress(int percentComplete, String currentText, double duration)
        {
            if (Progress != null)
            {
                Progress.Report(new TaskProgressData(percentComplete, currentText, duration));
            }
        }

        protected void ReportCompleted(Object sender)
        {
            Serilog.Log.Debug(String.Format("Strategy Completed: {0}", this.GetType().ToString()));
            
            if (completed != null)
            {
                StrategyCompletedEventArgs ea = new StrategyCompletedEventArgs(this);
                completed(sender, ea);
            }
        }
    }

    class StrategyCompletedEventArgs : EventArgs
    {
        private Strategy strategy;

        internal Strategy Strategy
        {
            get { return strategy; }
        }

        internal StrategyCompletedEventArgs(Strategy strategy)
        {
            this.strategy = strategy;
        }
    }
}
