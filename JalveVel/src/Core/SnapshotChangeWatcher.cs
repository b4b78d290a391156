/*
 * Keeps this process's cached snapshot data in step with snapshot files that other processes
 * change. Start may be called repeatedly and creates the one watcher under a lock. Each batch of
 * changes the watcher reports is folded into one .erd name per id, and each name is announced once
 * through FileDB's update event.
 */
using JalveVel.SymbolLists;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalveVel.Core
{
    // Application-wide watcher for snapshot file changes made outside this process.
    // A single FileSystemWatcherService is created on Start. Each change is routed through
    // FileDB.RaiseFileDbUpdatedEvent so the cached snapshot is refreshed.
    internal static class SnapshotChangeWatcher
    {
        private const double DebounceMs = 2000;

        private static readonly object _gate = new object();
        private static FileSystemWatcherService _watcher;

        internal static void Start()
        {
            lock (_gate)
            {
                // Calls after a successful start return here, so only one watcher and one handler
                // subscription exist.
                if (_watcher != null) return;

                try
                {
                    string dir = PathResolver.LocalAppSnapshotsMasterDir;
                    _ = Directory.CreateDirectory(dir);
                    // The "*.er?" filter takes .erd and the .er1 to .er4 companions, plus any
                    // other ".er" extension with one more character.
                    _watcher = new FileSystemWatcherService(dir, "*.er?", DebounceMs);
                    _watcher.FilesChanged += onSnapshotFilesChanged;
                    Log.Information("SnapshotChangeWatcher: watching {Dir}", dir);
                }
                catch (Exception e)
                {
                    // Leaving the field null lets a later Start call try again.
                    _watcher = null;
                    Log.Warning(e,
                        "SnapshotChangeWatcher: could not watch the snapshots folder — a data update performed by another JalveVel app will not refresh this one");
                }
            }
        }

        private static void onSnapshotFilesChanged(object sender, FilesChangedEventArgs e)
        {
            try
            {
                // .erd + .er1..er4 all describe one id: collapse to one cache refresh.
                var erdFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // All four kinds of change are handled alike, so a deletion also triggers a
                // refresh.
                foreach (string relative in e.ChangedFiles.Concat(e.AddedFiles).Concat(e.DeletedFiles).Concat(e.RenamedFiles))
                {
                    if (string.IsNullOrEmpty(relative)) continue;
                    // Mapping every extension to .erd in a case-insensitive set means "A.er1" and
                    // "a.ERD" produce one refresh.
                    _ = erdFiles.Add(Path.ChangeExtension(relative, ".erd"));
                }

                foreach (string erdRelative in erdFiles)
                {
                    Log.Information("Snapshot changed on disk: {File} — refreshing cached data",
                        Path.GetFileName(erdRelative));
                    // The sender is null, and each distinct id is raised once per batch.
                    FileDB.Instance.RaiseFileDbUpdatedEvent(null, new FileDBUpdatedEventArgs(erdRelative));
                }
            }
            catch (Exception ex)
            {
                // An exception ends the rest of this batch but is not passed back to the watcher
                // service.
                Log.Warning(ex, "SnapshotChangeWatcher: failed to process a snapshot change");
            }
        }
    }
}
