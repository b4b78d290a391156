/*
 * Runs a subclass's asynchronous DoTask with timing and logging around it, and keeps the progress
 * sink so ReportProgress calls made during the work can reach it. TaskStart stores the sink,
 * awaits DoTask on the thread pool, then logs and rethrows any exception.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Serilog;

namespace JalveVel.Core
{
    public abstract class TaskBaseAsync
    {
        protected IProgress<TaskProgressData> progress;
        /// <summary>
        /// Set only when TaskStart finishes, so it reads 0 before the first run; it holds whole
        /// milliseconds even though its type is double.
        /// </summary>
        internal double ElapsedMilliseconds { get; private set; }

        protected abstract string DisplayName { get; }

        public async Task TaskStart(IProgress<TaskProgressData> progress)
        {
            Log.Debug("Task Start: {0}", DisplayName);
            var stopwatch = Stopwatch.StartNew();

            this.progress = progress;
            try
            {
                // DoTask runs via Task.Run so its synchronous start does not block the caller; its
                // bool result is discarded.
                _ = await Task.Run(() => { return DoTask(); });
            }
            catch (Exception e)
            {
                Log.Warning(e, "Task Error: {TaskName}", DisplayName);
                // Logged then rethrown; ElapsedMilliseconds is set in finally even on failure.
                throw;
            }
            finally
            {
                stopwatch.Stop();
                ElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
                Log.Debug("Task Stop: {0},  Elapsed time: {1} ms", DisplayName, stopwatch.ElapsedMilliseconds);
            }
        }
        
        /// <summary>
        /// Any exception thrown here, whether immediately or from the returned task, surfaces at
        /// TaskStart's await.
        /// </summary>
        protected abstract Task<bool> DoTask();

        /// <summary>
        /// Shorthand that reports a duration of 0.
        /// </summary>
        public void ReportProgress(int percentComplete, string currentText) => ReportProgress(percentComplete, currentText, 0);

        public void ReportProgress(int percentComplete, string currentText, double duration)
        {
            // When TaskStart was given a null sink, reports are dropped without error.
            if (progress != null)
            {
                progress.Report(new TaskProgressData(percentComplete, currentText, duration));
            }
        }
    }
}
