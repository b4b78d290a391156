/*
 * A progress sink that takes an integer percent and a time-to-complete string.
 */
namespace JalveVel.Business
{
    interface IShowProgress
    {
        void ShowProgress(int pctComplete);
        void ShowTimeToComplete(string timeToComplete);
    }
}
