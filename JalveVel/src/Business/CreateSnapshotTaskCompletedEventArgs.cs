/*
 * Carries a snapshot task's outcome: duration, cancel flag and database file name on completion,
 * or the unhandled exception, leaving FilenameDb null.
 */
using System;

namespace JalveVel.Business
{
    sealed class CreateSnapshotTaskCompletedEventArgs : TaskCompletedEventArgs
    {
        internal string FilenameDb;
        internal CreateSnapshotTaskCompletedEventArgs(double duration, bool canceled, string filenameDb)
            : base(duration, canceled)
        {
            this.FilenameDb = filenameDb;
        }
        internal CreateSnapshotTaskCompletedEventArgs(Exception unhandledException)
            : base(unhandledException)
        {
        }
    }
}
