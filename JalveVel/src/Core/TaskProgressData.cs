/*
 * Carries one progress update, made up of percent done, a status text and a duration, as built by
 * TaskBase.ReportProgress and passed to IProgress.Report.
 */
namespace JalveVel.Core
{
    public sealed class TaskProgressData
    {
        public int PercentComplete;
        public string CurrentText;
        public double Duration;

        public TaskProgressData(int percentComplete, string currentText, double duration)
        {
            PercentComplete = percentComplete;
            Duration = duration;
            CurrentText = currentText;
        }
    }
}
