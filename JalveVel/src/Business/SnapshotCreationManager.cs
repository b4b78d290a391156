/*
 * Manages snapshot files on disk through one shared instance. It copies, moves and deletes each
 * .erd snapshot together with its .eri index, and builds new snapshots from a symbol list or a
 * snapshot definition. Delete, copy and move each hold the FileDB write lock, so a move (delete
 * the destination, copy, delete the source) runs as one locked unit. Creation builds the snapshot
 * and its index in the temp snapshot folder, moves the pair into the user snapshot folder and then
 * raises snapshotCreated. The completion handlers reset the shared creating flag and filename.
 */
using System;
using System.IO;
using System.Threading;
using JalveVel.Core;
using JalveVel.Edge;
using Serilog;

namespace JalveVel.Business
{
    internal sealed class SnapshotCreationManager
    {
        #region Events

        /// <summary>
        /// Raised with the final snapshot path once a snapshot has been created and moved into
        /// place. Handlers receive the manager as sender.
        /// </summary>
        internal event EventHandler<SnapshotCreatedEventArgs> snapshotCreated;

        /// <summary>
        /// The raise methods below forward these task lifecycle events with the original sender and
        /// arguments, and do nothing when no handler is attached.
        /// </summary>
        internal event EventHandler<TaskStartedEventArgs> snapshotCreationTaskStarted;
        internal event EventHandler<TaskProgressingEventArgs> snapshotCreationTaskProgressing;
        internal event EventHandler<TaskCompletedEventArgs> snapshotCreationTaskCompleted;

        #endregion Events

        #region Singleton Construction

        /// <summary>
        /// Created when the type is first used. The private constructor makes Instance the only way
        /// to reach the manager and its shared state.
        /// </summary>
        private static readonly SnapshotCreationManager singleton = new SnapshotCreationManager();

        private SnapshotCreationManager()
        {
            // Starts unsignaled; only the self-removing snapshotCreated handler below sets it.
            manualEvent = new ManualResetEvent(false);
        }

        public static SnapshotCreationManager Instance => singleton;

        #endregion Singleton Construction

        #region EventHandlers and event dispatchers

        /// <summary>
        /// Wraps the path in SnapshotCreatedEventArgs. The null-conditional call makes raising with
        /// no subscribers a no-op.
        /// </summary>
        private void raiseSnapshotCreatedEvent(String filenameDB)
        {
            var e = new SnapshotCreatedEventArgs(filenameDB);
            snapshotCreated?.Invoke(this, e);
        }

        /// <summary>
        /// Path of the snapshot being built. The index-completed and cancel handlers read it and
        /// reset it to empty afterwards.
        /// </summary>
        private string creatingFilename = String.Empty;

        /// <summary>
        /// Subscribers are told when RequestCancel is called; the manager itself only relays the
        /// request.
        /// </summary>
        internal event EventHandler<EventArgs> requestCancel;

        /// <summary>
        /// Forwards the caller's sender and arguments to every current subscriber, or does nothing
        /// when there are none.
        /// </summary>
        internal void RequestCancel(object sender, EventArgs e)
        {
            if (requestCancel != null)
            {
                requestCancel(sender, e);
            }
        }

        /// <summary>
        /// Drops every subscriber at once, so later RequestCancel calls reach nobody until handlers
        /// are attached again.
        /// </summary>
        internal void ClearRequestCancelEvents()
        {
            requestCancel = null;
        }

        #endregion EventHandlers and event dispatchers

        #region Snapshot Methods

        /// <summary>
        /// Resolves the definition's full path and defers to the path overload, so the index is
        /// removed too.
        /// </summary>
        public void DeleteSnapshot(SnapshotDefinition sd)
        {
            String fullFilename = sd.GetFullSnapshotFilename();
            DeleteSnapshot(fullFilename);
        }

        public void DeleteSnapshot(string filename)
        {
            // The write lock keeps other users of the file database out while the pair is removed.
            // The finally block releases it whatever happens inside.
            FileDB.Instance.Lock.EnterWriteLock();

            try
            {
                //File I/O Locking problem when deleting a recently copied snapshot
                try
                {
                    // A missing file is skipped. A delete that throws is only logged at debug
                    // level, so callers are not told, and the index step below still runs.
                    if (File.Exists(filename))
                    {
                        Log.Debug("Deleting Snapshot: " + Path.GetFileName(filename));
                        File.Delete(filename);
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Error deleting snapshot");
                }

                // The index has the snapshot's path with the extension swapped, e.g.
                // Snaps/Tech.erd pairs with Snaps/Tech.eri.
                var sourceIndex = Path.ChangeExtension(filename, "eri");
                try
                {
                    if (File.Exists(sourceIndex))
                    {
                        Log.Debug("Deleting Snapshot index: " + Path.GetFileName(filename));
                        File.Delete(sourceIndex);
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Error deleting snapshot index");
                }
            }
            finally
            {
                FileDB.Instance.Lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Copies both the snapshot and it's index from the source to the
        /// dest.  Creates the destination directory if necessary.
        /// </summary>
        /// <param name="sourceFilename"></param>
        /// <param name="destFilename"></param>
        /// <returns>False when either copy failed.</returns>
        public bool CopySnapshot(string sourceFilename, string destFilename)
        {
            // The result starts true and is cleared only by a copy that throws. A source file that
            // does not exist is skipped without changing it.
            FileDB.Instance.Lock.EnterWriteLock();
            bool copied = true;

            try
            {
                var destDir = Path.GetDirectoryName(destFilename);

                // Directory.CreateDirectory also creates any missing parent folders.
                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                try
                {
                    if (File.Exists(sourceFilename))
                    {
                        Log.Debug("Copying snapshot from: " + Path.GetFileName(sourceFilename) + " to: " +
                                  Path.GetFileName(destFilename));
                        // Overwrites an existing destination file.
                        File.Copy(sourceFilename, destFilename, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Error copying snapshot");
                    copied = false;
                }

                // The index copy is attempted even when the snapshot copy failed, and either
                // failure makes the method return false.
                var sourceIndex = Path.ChangeExtension(sourceFilename, "eri");
                var destIndex = Path.ChangeExtension(destFilename, "eri");

                try
                {
                    if (File.Exists(sourceIndex))
                    {
                        Log.Debug("Copying snapshot index from: " + Path.GetFileName(sourceIndex) + " to: " +
                                  Path.GetFileName(destIndex));
                        File.Copy(sourceIndex, destIndex, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Error copying Index");
                    copied = false;
                }
            }
            finally
            {
                FileDB.Instance.Lock.ExitWriteLock();
            }
            return copied;
        }

        /// <summary>
        /// Moves the pair by deleting the destination, copying, then deleting the source. A failed
        /// copy leaves the source in place and throws an IOException.
        /// </summary>
        public void MoveSnapshot(string sourceFilename, string destFilename)
        {
            // DeleteSnapshot and CopySnapshot take the same write lock again on this thread, so
            // this method relies on the lock allowing recursive entry by its holder.
            FileDB.Instance.Lock.EnterWriteLock();

            // The destination is deleted first so that, when the source has no index, an older
            // .eri at the destination does not stay beside the new .erd.
            try
            {
                //Delete possible copies of Dest
                Instance.DeleteSnapshot(destFilename);

                //Copy from source to dest
                if (!Instance.CopySnapshot(sourceFilename, destFilename))
                {
                    // Thrown inside the try, so the lock is still released. The source pair has
                    // not been deleted at this point.
                    throw new IOException("Could not copy snapshot to: " + Path.GetFileName(destFilename));
                }

                //Delete source Snapshot
                Instance.DeleteSnapshot(sourceFilename);
            }
            finally
            {
                FileDB.Instance.Lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// One-shot handler: it clears the creating flag, opens the new snapshot through a proxy,
        /// unsubscribes itself so a later creation does not run it again, and then sets
        /// manualEvent.
        /// </summary>
        private void SnapshotCreationManager_snapshotCreated(object sender, SnapshotCreatedEventArgs e)
        {
            isCreatingSnapshot = false;

            snapshot = new SnapshotInfoProxy(e.FilenameDb);

            snapshotCreated -= SnapshotCreationManager_snapshotCreated;

            manualEvent.Set();
        }

        #endregion Snapshot Methods

        #region Snapshot creation methods

        /// <summary>
        /// Creates a snapshot from a given symbol list using the list's metadata.
        /// </summary>
        /// <returns>Fully qualified filename of the new snapshot, null if Metadata is null</returns>
        public String CreateSnapshotFromSymbolList(SymbolList symbolList, IProgress<TaskProgressData> progress)
        {
            // Without metadata there are no history or date settings to copy, so nothing is
            // created.
            if (symbolList.Metadata == null)
            {
                return null;
            }

            var sd = new SnapshotDefinition();
            // Only the selected symbols go into the definition. The history, recent-years and
            // From/To settings come straight from the list's metadata.
            sd.SymbolInfos = symbolList.GetSelectedSymbolInfos();
            sd.UseAllHistory = symbolList.Metadata.UseAllHistory;
            sd.UseMostRecentYears = symbolList.Metadata.UseMostRecentYears;
            sd.MostRecentYears = symbolList.Metadata.MostRecentYears;
            sd.From = symbolList.Metadata.From;
            sd.To = symbolList.Metadata.To;
            sd.SetDataProvider(symbolList.GetPriceDataProvider());
            // GetFileName keeps any extension, so a list identifier such as lists/Tech.txt yields
            // Tech.txt and a final snapshot named Tech.txt.erd.
            sd.SnapshotUserFilename = Path.GetFileName(symbolList.ListIdentifier);

            //Create
            return CreateSnapshotFromSnapshotDefinition(sd, progress);
        }

        /// <summary>
        /// Builds the snapshot and then its index under a temporary name, moves the pair into the
        /// user snapshots folder, raises snapshotCreated and returns the final path. Each step uses
        /// the file left by the TaskStart call before it.
        /// </summary>
        public String CreateSnapshotFromSnapshotDefinition(SnapshotDefinition sd, IProgress<TaskProgressData> progress)
        {
            // Pattern handed to FileHelpers.GetTempFileName, e.g. a user filename of Tech gives
            // Tech_temp{0}.erd.
            var guidFile = sd.SnapshotUserFilename + "_temp{0}.erd";

            if (!Directory.Exists(PathResolver.AppDataTempSnapshotsDir))
            {
                Directory.CreateDirectory(PathResolver.AppDataTempSnapshotsDir);
            }

            // If no temp name is produced, a fixed file name in the temp snapshots folder is used
            // instead.
            if (!FileHelpers.GetTempFileName(PathResolver.AppDataTempSnapshotsDir, guidFile, out var tempFileName))
            {
                tempFileName = Path.Combine(PathResolver.AppDataTempSnapshotsDir, "ChangeThisName.erd");
            }

            // Removes any leftover snapshot and index with the chosen temp name so the new
            // snapshot starts from nothing.
            Instance.DeleteSnapshot(tempFileName);

            // Now generate the snapshot
            var createSnapshotFromListTask = new TaskCreateSnapshot(tempFileName, sd);
            // Progress from both the snapshot task and the index task goes to the same reporter.
            createSnapshotFromListTask.TaskStart(progress);

            //Create the Index
            CreateIndex(tempFileName, progress);

            //Move to where it belongs (user snapshots dir)
            var fullSnapshotFilename = Path.Combine(PathResolver.UserSnapshotsDir, Path.GetFileName(sd.SnapshotUserFilename)) + ".erd";
            // MoveSnapshot replaces any snapshot already at the final path. If the copy fails it
            // throws IOException, and the event below is not raised.
            Instance.MoveSnapshot(tempFileName, fullSnapshotFilename);

            //Raise the Snapshot Created event
            raiseSnapshotCreatedEvent(fullSnapshotFilename);

            return fullSnapshotFilename;
        }

        /// <summary>
        /// Runs TaskCreateIndex on the given snapshot path and reports to the given progress
        /// reporter.
        /// </summary>
        public void CreateIndex(string snapshotFilename, IProgress<TaskProgressData> progress)
        {
            // Create the Index
            var createIndexTask = new TaskCreateIndex(snapshotFilename);
            createIndexTask.TaskStart(progress);
        }

        #endregion Snapshot creation methods

        #region Snapshot creation event handlers

        /// <summary>
        /// On cancellation, completion is forwarded only when the task ended with an unhandled
        /// exception. Otherwise the args are cast to CreateSnapshotTaskCompletedEventArgs, which
        /// throws for any other type, and completion is followed by snapshotCreated. The creating
        /// flag is cleared in every case.
        /// </summary>
        private void createSnapshotFromListTask_completed(object sender, TaskCompletedEventArgs e)
        {
            if (e.Canceled)
            {
                if (e.UnhandledException != null)
                {
                    raiseSnapshotCreationTaskCompleted(sender, e);
                }
            }
            else
            {
                var ce = (CreateSnapshotTaskCompletedEventArgs)e;

                raiseSnapshotCreationTaskCompleted(sender, e);
                raiseSnapshotCreatedEvent(ce.FilenameDb);
            }

            isCreatingSnapshot = false;
        }

        /// <summary>
        /// A canceled index build deletes the snapshot named by creatingFilename. A finished one
        /// raises completion and snapshotCreated with that name, then clears the name and the flag.
        /// </summary>
        private void createIndex_completed(object sender, TaskCompletedEventArgs e)
        {
            if (e.Canceled)
            {
                performCancelSnapshot();
                return;
            }

            raiseSnapshotCreationTaskCompleted(sender, e);
            raiseSnapshotCreatedEvent(creatingFilename);

            creatingFilename = String.Empty;
            isCreatingSnapshot = false;
        }

        private void task_started(object sender, TaskStartedEventArgs e)
        {
            raiseSnapshotCreationTaskStarted(sender, e);
        }

        #endregion Snapshot creation event handlers

        #region Snapshot creation event raisers

        private void raiseSnapshotCreationTaskStarted(object sender, TaskStartedEventArgs e)
        {
            if (snapshotCreationTaskStarted != null)
            {
                snapshotCreationTaskStarted(sender, e);
            }
        }

        private void task_progressing(object sender, TaskProgressingEventArgs e)
        {
            raiseSnapshotCreationTaskProgressing(sender, e);
        }

        /// <summary>
        /// Public read/write flag. The completion, cancel and snapshot-created handlers set it back
        /// to false.
        /// </summary>
        public bool IsCreatingSnapshot
        {
            get => isCreatingSnapshot;
            set => isCreatingSnapshot = value;
        }

        private void raiseSnapshotCreationTaskProgressing(object sender, TaskProgressingEventArgs e)
        {
            if (snapshotCreationTaskProgressing != null)
            {
                snapshotCreationTaskProgressing(sender, e);
            }
        }

        private void raiseSnapshotCreationTaskCompleted(object sender, TaskCompletedEventArgs e)
        {
            if (snapshotCreationTaskCompleted != null)
            {
                snapshotCreationTaskCompleted(sender, e);
            }
        }

        #endregion Snapshot creation event raisers

        #region Private Methods

        /// <summary>
        /// Removes the partly built snapshot pair and resets the in-progress state.
        /// </summary>
        private void performCancelSnapshot()
        {
            Instance.DeleteSnapshot(creatingFilename);
            creatingFilename = String.Empty;
            isCreatingSnapshot = false;
        }

        #endregion Private Methods

        #region Private Members

        private ManualResetEvent manualEvent;
        private bool isCreatingSnapshot = false;
        /// <summary>
        /// Proxy for the snapshot most recently reported to the self-removing snapshotCreated
        /// handler.
        /// </summary>
        private SnapshotInfoProxy snapshot = null;

        #endregion Private Members
    }
}
