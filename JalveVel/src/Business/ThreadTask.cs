/*
 * Base for a unit of work that a subclass supplies through DoTask, wrapping it with logging,
 * timing and started/completed notification. TaskStart raises started, times DoTask with a
 * Stopwatch, and in its finally block raises completed once, carrying either the exception thrown
 * by DoTask or a started handler, or else the elapsed milliseconds and the canceled flag DoTask
 * returned. Subclasses shape the completed arguments by overriding GetTaskCompletedEventArgs.
 * RequestCancel sets the protected requestCancel flag and then raises cancel. All events run
 * synchronously on the calling thread.
 */
using System;
using Serilog;
using System.Diagnostics;


namespace JalveVel.Business
{
    //https://www.codeproject.com/Articles/44198/How-do-you-write-a-running-time-progress-console
    //https://www.codeproject.com/Tips/625501/A-Version-of-the-System-DateTime-Now-Method-That-I
    //http://msdn.microsoft.com/en-us/library/system.diagnostics.stopwatch.aspx
    //http://www.codeproject.com/Articles/42504/Time-Measuring-Code-Profiling-in-C

    internal abstract class ThreadTask
    {
        protected abstract string DisplayName { get; }
        public ThreadTaskReturnVal results;

        /// <summary>
        /// Readable by subclasses while DoTask runs; only RequestCancel sets it, and nothing resets
        /// it.
        /// </summary>
        protected bool requestCancel = false;

        internal event EventHandler<TaskCompletedEventArgs> completed;
        internal event EventHandler<TaskProgressingEventArgs> progressing;
        internal event EventHandler<TaskStartedEventArgs> started;
        internal event EventHandler<EventArgs> cancel;


        public void TaskStart()
        {
            Log.Information("Task Start: {0}", DisplayName);

            Stopwatch sw = new Stopwatch();


            bool canceled = false;
            Exception unhandledException = null;

            try
            {
                // Raised inside the try, so an exception from a started handler is caught and
                // reported like a DoTask failure.
                RaiseStarted();


                // The stopwatch starts after the started handlers, so their time is left out of
                // the measurement; if a handler throws first, the elapsed time stays 0.
                sw.Start();

                // The return value is the canceled flag passed to completed; true means DoTask
                // ended early.
                canceled = this.DoTask();

            }
            catch (Exception ex)
            {
                Log.Information("Task Error: {0}", DisplayName);
                Log.Information(ex, "Task Error Message");
                // The exception is kept, not rethrown, so TaskStart returns normally and the
                // failure reaches subscribers only through completed.
                unhandledException = ex;
            }
            finally
            {
                sw.Stop();
                Log.Information("Task Stop: {0},  Elapsed time: {1} ms", DisplayName, sw.ElapsedMilliseconds);


                // Completed is raised inside finally, so an exception thrown by a completed
                // handler leaves TaskStart.
                if (unhandledException != null)
                    RaiseCompleted(unhandledException);
                else
                    RaiseCompleted(sw.ElapsedMilliseconds, canceled);

            }

        }

        /// <summary>
        /// Runs the whole task synchronously on the calling thread; its object-to-object signature
        /// matches callers that expect that shape, and the result is always null.
        /// </summary>
        internal object TaskStartFromThreadPool(object obj)
        {
           this.TaskStart();
            return null;
        }

        protected abstract bool DoTask();

        /// <summary>
        /// Virtual so a subclass can return derived event args carrying its own results; the
        /// ElapsedMilliseconds long arrives here as a double.
        /// </summary>
        protected virtual TaskCompletedEventArgs GetTaskCompletedEventArgs(double duration, bool canceled)
        {
            return new TaskCompletedEventArgs(duration, canceled);
        }

        protected virtual TaskCompletedEventArgs GetTaskCompletedEventArgs(Exception unhandledException)
        {
            return new TaskCompletedEventArgs(unhandledException);
        }

        public void RaiseProgressing(object sender, TaskProgressingEventArgs e)
        {
            EventHandler<TaskProgressingEventArgs> handler = progressing;
            if (handler != null)
                handler(sender, e);
        }

        public void RaiseProgressing(int percentComplete, string currentText, double duration)
        {
            EventHandler<TaskProgressingEventArgs> handler = progressing;
            if (handler != null)
            {
                // The sender is always the task itself, unlike the overload that forwards a
                // caller-supplied sender.
                object sender = this;
                TaskProgressingEventArgs e = new TaskProgressingEventArgs(percentComplete, currentText, duration);
                handler(sender, e);
            }
        }


        protected void RaiseStarted()
        {
            EventHandler<TaskStartedEventArgs> handler = started;
            if (handler != null)
            {
                object sender = this;
                TaskStartedEventArgs e = new TaskStartedEventArgs();
                handler(sender, e);
            }
        }

        protected void RaiseStarted(object sender, TaskStartedEventArgs e)
        {
            EventHandler<TaskStartedEventArgs> handler = started;
            if (handler != null)
                handler(sender, e);
        }

        protected void RaiseCompleted(double elapsedMilliseconds, bool canceled)
        {
            EventHandler<TaskCompletedEventArgs> handler = completed;
            if (handler != null)
            {
                object sender = this;
                TaskCompletedEventArgs e = GetTaskCompletedEventArgs(elapsedMilliseconds, canceled);

                handler(sender, e);
            }
        }
        protected void RaiseCompleted(object sender, TaskCompletedEventArgs e)
        {
            EventHandler<TaskCompletedEventArgs> handler = completed;
            if (handler != null)
                handler(sender, e);
        }

        private void RaiseCompleted( Exception unhandledException)
        {
            EventHandler<TaskCompletedEventArgs> handler = completed;
            if (handler != null)
            {
                object sender = this;
                TaskCompletedEventArgs e = GetTaskCompletedEventArgs(unhandledException);

                handler(sender, e);
            }
        }


        internal void RequestCancel(object sender, EventArgs e)
        {
            // The flag is set before the handlers run, so a handler that checks the task already
            // sees the request.
            requestCancel = true;
            EventHandler<EventArgs> handler = cancel;
            if (handler != null)
            {
                handler(sender, e);
            }
        }
    }

    /// <summary>
    /// Holds only whether the task was canceled; the internal constructor limits creation to this
    /// assembly.
    /// </summary>
    public sealed class ThreadTaskReturnVal
    {
        internal bool Canceled;

        internal ThreadTaskReturnVal(bool canceled)
        {
            Canceled = canceled;
        }
    }


}
