/*
 * Reports a finished task's duration and whether it was canceled, or the exception that ended it.
 */
using System;
namespace JalveVel.Business
{
  internal class TaskCompletedEventArgs : EventArgs
  {
    internal TaskCompletedEventArgs(double duration, Boolean canceled)
    {
      this.Duration = duration;
      this.Canceled = canceled;
    }

    internal TaskCompletedEventArgs(Exception unhandledException)
    {
      UnhandledException = unhandledException;
      // An exception is recorded as a cancellation with zero duration.
      Canceled = true;
      Duration = 0;
    }

    internal TaskCompletedEventArgs()
    {
    }

    internal double Duration;
    internal Boolean Canceled;
    internal Exception UnhandledException;
  }
}
