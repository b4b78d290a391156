using Serilog;

namespace JalveVel.UI;

/// <summary>
/// Watches the CSV provider's root folder and raises <see cref="Changed"/> (debounced)
/// when symbol lists or their data files change, so the Symbol Lists dropdown can update.
/// </summary>
internal static class CsvFolderWatcher
{
    /// <summary>Bursts of events are coalesced into one notification after a quiet spell.</summary>
    private const int DebounceMs = 2000;

    private static readonly object _lock = new();
    private static FileSystemWatcher? _watcher;
    private static string? _folder;
    private static System.Threading.Timer? _debounce;

    /// <summary>Fired (timer thread, debounced) after the collection folder changes.</summary>
    public static event Action? Changed;

    /// <summary>Point the watcher at the current CSV provider folder.</summary>
    public static void Retarget() => Retarget(WorkspaceProviderConfig.CsvFolder);

    /// <summary>Point the watcher at the given folder; null stops watching.</summary>
    internal static void Retarget(string? folder)
    {
        lock (_lock)
        {
            // Retargeting to the folder already watched is a no-op, compared case-insensitively as
            // Windows paths are. A matching folder whose watcher failed to start is retried, and
            // null-to-null needs no watcher.
            if (string.Equals(folder, _folder, StringComparison.OrdinalIgnoreCase)
                && (_watcher is not null || folder is null))
                return;
            // Stop disposes the old watcher and its debounce timer first, so a pending
            // notification for the previous folder never fires after the switch.
            Stop();
            // The folder is recorded even when the watcher below fails to start, so a repeat
            // Retarget with the same folder tries again rather than returning early.
            _folder = folder;
            if (folder is null) return;
            try
            {
                // The 64 KB buffer is the largest FileSystemWatcher accepts; subdirectories are
                // included because list folders sit below the root.
                var w = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                    InternalBufferSize = 64 * 1024,
                };
                w.Changed += OnEvent;
                w.Created += OnEvent;
                w.Deleted += OnEvent;
                w.Renamed += OnEvent;
                w.Error += (_, e) =>
                {
                    // Buffer overflow under a write storm: the events are lost,
                    // not the need — treat it as a change so the next view re-reads and
                    // resyncs. (The root disappearing also lands here.)
                    Log.Debug(e.GetException(),
                        "CSV folder watcher: event buffer overflowed — treating as a change");
                    Bump();
                };
                w.EnableRaisingEvents = true;
                _watcher = w;
                Log.Information("ChartCentral: watching CSV folder {Folder} for changes", folder);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "ChartCentral: cannot watch CSV folder {Folder}", folder);
                // A missing or inaccessible folder leaves watching off; no Changed events fire
                // until a later Retarget succeeds.
                _watcher = null;
            }
        }
    }

    private static void Stop()
    {
        if (_watcher is not null)
        {
            try { _watcher.EnableRaisingEvents = false; _watcher.Dispose(); }
            catch (Exception) { }
            _watcher = null;
        }
        _debounce?.Dispose();
        _debounce = null;
    }

    /// <summary>Only entries without an extension (folders), directories renamed into place
    /// and the .txt / .csv data files count; other extensions are noise.</summary>
    private static void OnEvent(object sender, FileSystemEventArgs e)
    {
        var ext = Path.GetExtension(e.Name);
        // A directory renamed to a dotted name has an extension, so it is detected by asking the
        // disk instead.
        var directoryRenamed = e.ChangeType is WatcherChangeTypes.Renamed
            && Directory.Exists(e.FullPath);
        var listsData = string.IsNullOrEmpty(ext)
            || directoryRenamed
            || string.Equals(ext, ".txt", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".csv", StringComparison.OrdinalIgnoreCase);
        if (!listsData) return;
        Bump();
    }

    private static void Bump()
    {
        lock (_lock)
        {
            // Events can still arrive from the disposed watcher after Stop; returning here keeps
            // them from creating a new timer.
            if (_watcher is null) return; // watcher stopped — don't re-arm a dead timer
            // The timer is created disarmed; each Change below pushes its single due time 2000 ms
            // out, so a burst produces one Fire 2000 ms after its last event.
            _debounce ??= new System.Threading.Timer(_ => Fire(), null, Timeout.Infinite, Timeout.Infinite);
            _debounce.Change(DebounceMs, Timeout.Infinite);
        }
    }

    private static void Fire()
    {
        // Handlers run on a thread-pool timer thread; a throwing handler is logged so it cannot
        // escape onto that thread.
        try { Changed?.Invoke(); }
        catch (Exception ex) { Log.Warning(ex, "CSV folder watcher: change handler failed"); }
    }
}
