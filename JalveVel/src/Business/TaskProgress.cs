/*
 * Forwards the progress of a running task to every registered ITaskProgressDisplay, through one
 * shared instance reached via Instance. Initialize must run first: it keeps the form used for
 * thread marshalling and builds the IProgress whose callback feeds reportProgress, so until then
 * Progress is null and SetStartTask and SetCompletedTask report nothing. Reports from Progress and
 * from task_progressing both end in reportProgress, which pushes the percent, the text and a
 * formatted duration to each display in registration order. The started and requestCancel events
 * run synchronously on the caller's thread.
 */
using System;
using System.Collections.Generic;
using JalveVel.Core;

// https://stackoverflow.com/questions/2857152/using-c-sharp-to-set-task-progress

namespace JalveVel.Business
{
    // Singleton
    internal class TaskProgress
    {
        /// <summary>
        /// The private constructor leaves the static field as the only instance.
        /// </summary>
        private TaskProgress() { }

        static readonly TaskProgress singleton = new TaskProgress();

        public static TaskProgress Instance
        {
            get
            {
                return singleton;
            }
        }

        internal event EventHandler<TaskProgressingEventArgs> progressing;
        internal event EventHandler<TaskStartedEventArgs> started;
        internal event EventHandler<EventArgs> requestCancel;

        /// <summary>
        /// Stays null until Initialize; task_started and task_progressing drop their events while
        /// it is null.
        /// </summary>
        private System.Windows.Forms.Form syncForm;
        /// <summary>
        /// Plain list with no locking: duplicates are allowed and then get every update twice.
        /// </summary>
        List<ITaskProgressDisplay> displays = new List<ITaskProgressDisplay>();
        /// <summary>
        /// Set by SetStartTask and cleared by SetCompletedTask; nothing else changes it.
        /// </summary>
        private bool isRunningTask = false;

        public void Initialize( System.Windows.Forms.Form syncForm)
        {
            this.syncForm = syncForm;
            // Progress<T> captures the SynchronizationContext current at construction, so calling
            // Initialize on the UI thread makes reportIProgress run on that thread.
            this.Progress = new Progress<JalveVel.Core.TaskProgressData>(  reportIProgress );
        }

        public void SetStartTask()
        {
            isRunningTask = true;
            // Report posts through the captured context rather than updating the displays inline,
            // so the displays may change after this method has returned.
            this.Progress?.Report (new JalveVel.Core.TaskProgressData(0, "", 0));

        }
        public void SetCompletedTask(double duration)
        {
            this.Progress?.Report(new JalveVel.Core.TaskProgressData(100, "Completed", duration));
            // The flag is cleared right after the report is posted, so IsRunningTask can read
            // false before the displays show 100 and "Completed".
            isRunningTask = false;
        }

        public IProgress<JalveVel.Core.TaskProgressData> Progress { get; private set; }

        void reportIProgress( JalveVel.Core.TaskProgressData progressData)
        {
            reportProgress(progressData);
        }

        public void RequestCancel()
        {
            RaiseRequestCancel(null, null);
        }

        public bool IsRunningTask
        {
            get
            {
                return isRunningTask;
            }
        }

        // https://docs.microsoft.com/en-us/dotnet/standard/events/how-to-raise-and-consume-events

        void task_started(object sender, TaskStartedEventArgs e)
        {
            if (syncForm == null)
                return;

            if (syncForm.InvokeRequired)
            {
                // BeginInvoke queues this same method on the form's thread and returns at once;
                // there InvokeRequired is false and the else branch runs.
                EventHandler<TaskStartedEventArgs> handler = task_started;
                syncForm.BeginInvoke(handler, sender, e);
            }
            else
            {
                // Displays are reset to 0 before the started handlers run.
                setProgress(0);
                this.RaiseStarted(sender, e);
            }
        }

        void task_progressing(object sender, TaskProgressingEventArgs e)
        {
            if (syncForm == null)
                return;

            if (syncForm.InvokeRequired)
            {
                EventHandler<TaskProgressingEventArgs> handler = task_progressing;
                syncForm.BeginInvoke(handler, sender, e);
            }
            else
            {
                reportProgress(e);
            }
        }

        /// <summary>
        /// Both overloads only unpack their argument into the three-value version, so every path
        /// formats the same way.
        /// </summary>
        void reportProgress(TaskProgressingEventArgs args)
        {
            reportProgress(args.PercentComplete, args.CurrentText, args.Duration);
        }
        void reportProgress(  JalveVel.Core.TaskProgressData args )
        {
            reportProgress(args.PercentComplete, args.CurrentText, args.Duration);
        }
        void reportProgress(int percentComplete, string currentText, double duration)
        {
            setProgress(percentComplete);
            setCurrentText( currentText);

            // Zero means no duration and clears the text; otherwise the value is rounded to two
            // places with the current culture, e.g. 1234.5678 becomes "1234.57 ms".
            if (duration == 0)
                setTimeCompleteText(string.Empty);
            else
                setTimeCompleteText(Convert.ToString(System.Math.Round(duration, 2)) + " ms");
        }


        /// <summary>
        /// Takes a double, so the int percent from reportProgress is widened with no scaling.
        /// </summary>
        void setProgress(double percentComplete) 
        {
            foreach (var display in displays)
            {
                display.SetProgress(percentComplete);
            }
        }

        void setCurrentText(string currentText)
        {
            foreach(var display in displays)
            {
                display.SetCurrentText(currentText);
            }
        }

        void setTimeCompleteText(string timeCompleteText) 
        {
            foreach (var display in displays)
            {
                display.SetTimeCompleteText(timeCompleteText);
            }
        }

        internal void RaiseStarted(object sender, TaskStartedEventArgs e)
        {
            // Copying the event to a local first means a handler removed on another thread between
            // the null check and the call cannot cause a null reference.
            EventHandler<TaskStartedEventArgs> handler = started;
            if (handler != null)
                handler(sender, e);
        }
        protected void RaiseProgressing(object sender, TaskProgressingEventArgs e)
        {
            EventHandler<TaskProgressingEventArgs> handler = progressing;
            if (handler != null)
                handler(sender, e);
        }
        protected void RaiseRequestCancel(object sender, EventArgs e)
        {
            EventHandler<EventArgs> handler = requestCancel;
            if (handler != null)
                handler(sender, e);
        }

        public void RegisterDisplay(ITaskProgressDisplay display)
        {
            displays.Add(display);
        }

        /// <summary>
        /// List.Remove drops only the first matching entry and does nothing if the display is
        /// absent.
        /// </summary>
        public void UnRegisterDisplay(ITaskProgressDisplay display)
        {
            displays.Remove(display);
        }
    }

    /// <summary>Contains details about the a TaskProgressing event</summary>
    internal sealed class TaskProgressingEventArgs : EventArgs
    {
        /// <summary>
        /// Mutable fields, so a handler can change the values that later handlers see.
        /// </summary>
        internal int PercentComplete;
        internal string CurrentText;
        internal double Duration;

        internal TaskProgressingEventArgs(int percentComplete, string currentText, double duration)
        {
            this.PercentComplete = percentComplete;
            this.Duration = duration;
            this.CurrentText = currentText;
        }
    }

    // this is a Started event with no additional properties contained in e
    internal sealed class TaskStartedEventArgs : EventArgs
    {
    }
}
