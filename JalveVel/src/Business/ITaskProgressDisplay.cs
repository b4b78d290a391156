/*
 * A progress display that takes a double percent, a current text and a completion-time text.
 */
namespace JalveVel.Business
{
    interface ITaskProgressDisplay
    {
        void SetProgress(double percentComplete);
        void SetCurrentText(string text);
        void SetTimeCompleteText(string text);
    }
}
