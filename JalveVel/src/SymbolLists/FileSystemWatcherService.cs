using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Serilog;

namespace JalveVel.SymbolLists
{
    /// <summary>Full paths of the files that changed during one quiet spell of a watched folder.</summary>
    internal class FilesChangedEventArgs : EventArgs
    {
        public IEnumerable<string> AddedFiles { get; set; }
        public IEnumerable<string> ChangedFiles { get; set; }
        public IEnumerable<string> DeletedFiles { get; set; }
        /// <summary>New paths of renamed files; their old paths are among DeletedFiles.</summary>
        public IEnumerable<string> RenamedFiles { get; set; }
    }

    /// <summary>
    /// Watches one folder for files matching a filter and raises FilesChanged once a burst of
    /// events has been quiet for the debounce time. A folder that does not exist is not watched.
    /// </summary>
    internal class FileSystemWatcherService : IDisposable
    {
        readonly object gate = new object();
        readonly int debounceMs;
        readonly FileSystemWatcher watcher;
        readonly Timer timer;
        HashSet<string> added = new HashSet<string>(), changed = new HashSet<string>(), deleted = new HashSet<string>(), renamed = new HashSet<string>();

        public event EventHandler<FilesChangedEventArgs> FilesChanged;

        public FileSystemWatcherService(string folder, string filter, double debounceMs)
        {
            this.debounceMs = (int)debounceMs;
            timer = new Timer(_ => Fire(), null, Timeout.Infinite, Timeout.Infinite);
            if (!Directory.Exists(folder))
            {
                Log.Debug("FileSystemWatcherService: {Folder} does not exist, not watched", folder);
                return;
            }
            watcher = new FileSystemWatcher(folder, filter)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
            };
            watcher.Created += (s, e) => Note(added, e.FullPath);
            watcher.Changed += (s, e) => Note(changed, e.FullPath);
            watcher.Deleted += (s, e) => Note(deleted, e.FullPath);
            watcher.Renamed += (s, e) => { Note(deleted, e.OldFullPath); Note(renamed, e.FullPath); };
            watcher.EnableRaisingEvents = true;
        }

        void Note(HashSet<string> set, string path)
        {
            lock (gate)
            {
                set.Add(path);
                timer.Change(debounceMs, Timeout.Infinite);
            }
        }

        void Fire()
        {
            FilesChangedEventArgs args;
            lock (gate)
            {
                args = new FilesChangedEventArgs { AddedFiles = added.ToList(), ChangedFiles = changed.ToList(), DeletedFiles = deleted.ToList(), RenamedFiles = renamed.ToList() };
                added.Clear(); changed.Clear(); deleted.Clear(); renamed.Clear();
            }
            try { FilesChanged?.Invoke(this, args); }
            catch (Exception ex) { Log.Warning(ex, "FileSystemWatcherService: change handler failed"); }
        }

        public void Dispose()
        {
            watcher?.Dispose();
            timer.Dispose();
        }
    }
}
