/*
 * Runs a derived class's DoTask while timing it and logging start, stop and failure. TaskStart
 * stores the caller's progress sink before DoTask runs, so ReportProgress calls made inside DoTask
 * reach it. An exception is logged and rethrown, and ElapsedMilliseconds is set either way.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Serilog;

namespace JalveVel.Core
{
    /// <summary>
    /// Abstract base class for tasks with optional progress reporting.
    /// </summary>
    public abstract class TaskBase
    {
        protected IProgress<TaskProgressData> progress;
        internal double ElapsedMilliseconds { get; private set; }

        protected abstract string DisplayName { get; }

        /// <summary>
        /// Executes the task with optional progress reporting.
        /// </summary>
        public void TaskStart(IProgress<TaskProgressData> progress)
        {
            Log.Debug("Task Start: {0}", DisplayName);
            var stopwatch = Stopwatch.StartNew();
            
            this.progress = progress;
            try
            {
                DoTask();
            }
            catch (Exception e)
            {
                Log.Warning(e, "Task Error: {TaskName}", DisplayName);
                throw;
            }
            finally
            {
                stopwatch.Stop();
                // Set in finally so a failed run still records its time.
                ElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
                Log.Debug("Task Stop: {0},  Elapsed time: {1} ms", DisplayName, stopwatch.ElapsedMilliseconds);
            }
        }

        protected abstract bool DoTask();

        public void ReportProgress(int percentComplete, string currentText) => ReportProgress(percentComplete, currentText, 0);

        public void ReportProgress(EdgeCommon.MessageType messageType, string currentText, double duration) => ReportProgress(0, currentText, duration);

        public void ReportProgress(int percentComplete, string currentText, double duration)
        {
            // Without a progress sink, reports are dropped silently.
            if (progress != null)
            {
                progress.Report(new TaskProgressData(percentComplete, currentText, duration));
            }
        }
    }
}
