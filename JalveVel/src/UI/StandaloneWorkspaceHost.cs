using System.Diagnostics;
using JalveVel.Edge;
using JalveVel.Tasks;
using Serilog;
using Serilog.Events;

namespace JalveVel.UI;

/// <summary>
/// Host for ChartCentral without an account: the local CSV provider supplies the symbol
/// lists, and remembered settings round-trip through the callbacks set at construction.
/// </summary>
public sealed class StandaloneWorkspaceHost : IChartWorkspaceHost
{
    private readonly Action? _openNewWindow;
    private readonly Task _identitySettled;

    public StandaloneWorkspaceHost(Action? openNewWindow = null, Task? identitySettled = null)
    {
        _openNewWindow = openNewWindow;
        // Without a startup task the host counts as settled at once, so the forms are never held
        // back.
        _identitySettled = identitySettled ?? Task.CompletedTask;
        // The CSV provider resolves symbol-list keys against the configured CSV folder
        // unless a root has already been set.
        if (CsvFolderSymbolListProvider.RootFolder is null)
            CsvFolderSymbolListProvider.RootFolder = () => WorkspaceProviderConfig.CsvFolder;
    }

    /// <summary>The release version to announce to the page; null when there is none.</summary>
    public string? UpdateAnnouncedVersion { get; init; }

    public Task IdentitySettled => _identitySettled;

    public string Mode => "standalone";
    public bool WatchlistEnabled => true;
    public bool LibraryEnabled => true;
    public bool ProvidersConfigurable => true;
    public string? DefaultProviderOverride => null;
    public bool LiveDataEnabled => true;

    /// <summary>The page's Data menu reports the live-bar preference after every toggle;
    /// this callback persists it.</summary>
    public Action<bool>? PersistLiveBarPreference { get; init; }
    public void LiveBarPreferenceChanged(bool enabled) => PersistLiveBarPreference?.Invoke(enabled);

    /// <summary>Callbacks backing the dismissed-prompt store.</summary>
    public Func<IReadOnlyList<string>>? ReadDismissedPrompts { get; init; }
    public Action<string>? PersistDismissedPrompt { get; init; }
    public Action? ClearDismissedPrompts { get; init; }

    /// <summary>
    /// With no read callback the host reports no dismissals, so every prompt shows.
    /// </summary>
    public IReadOnlyList<string> DismissedPrompts => ReadDismissedPrompts?.Invoke() ?? Array.Empty<string>();
    public void DismissPrompt(string key) => PersistDismissedPrompt?.Invoke(key);
    public void ResetPrompts() => ClearDismissedPrompts?.Invoke();
    public bool IntradayEnabled => true;
    public bool AlertsEnabled => true;
    public bool SharingEnabled => true;

    public bool FeedbackEnabled => true;
    public bool DataPackagesEnabled => true;
    public bool ScriptEditingEnabled => true;
    public bool ExternalSymbolListsEnabled => true;
    public bool AccountEnabled => true;

    // No research surface; the page's theme is its own. (Once the interface's default bodies.)
    public bool ResearchNavEnabled => false;
    public void OpenResearch(string? prompt) { }
    public void ThemeChanged(string theme) { }

    /// <summary>No busy indicator in this host: a slow page command is logged.</summary>
    public void BeginBusy() => Log.Information("ChartCentral: a page command has been running for 10 s");

    // --- data updates -----------------------------------------------------------------
    public bool DataUpdatesEnabled => true;
    /// <summary>
    /// Callers should check this before OpenNewWindow, which throws when no launcher was given.
    /// </summary>
    public bool CanOpenWindows => _openNewWindow is not null;

    /// <summary>"Open a new window" — the launcher passed at construction; without one the
    /// host cannot open another window.</summary>
    public void OpenNewWindow()
    {
        if (_openNewWindow is null)
            throw new InvalidOperationException("This host cannot open additional windows.");
        _openNewWindow();
    }

    // --- external symbol lists --------------------------------------------------------

    private static readonly object _listLock = new();
    /// <summary>How long an enumeration is served before a background refresh rechecks it.</summary>
    private static readonly TimeSpan ListFreshFor = TimeSpan.FromSeconds(45);
    /// <summary>
    /// The cache and its timestamp are static, so every host instance and window shares one
    /// enumeration and one refresh.
    /// </summary>
    private static List<ExternalSymbolListInfo>? _listCache;
    private static DateTime _listCacheAtUtc;
    /// <summary>
    /// 1 while a background refresh runs, 0 otherwise; switched only through Interlocked.
    /// </summary>
    private static int _listRefreshing;

    /// <summary>Raised when a background refresh finds the set of symbol lists changed, so
    /// subscribers (the page) rebuild the dropdown without a reload.</summary>
    private static event Action? ExternalSymbolListsChanged;

    /// <summary>Subscribe to <see cref="ExternalSymbolListsChanged"/>.</summary>
    public void SubscribeExternalSymbolListsChanged(Action handler)
    {
        if (handler is not null)
            ExternalSymbolListsChanged += handler;
    }

    /// <summary>Unsubscribe from <see cref="ExternalSymbolListsChanged"/>.</summary>
    public void UnsubscribeExternalSymbolListsChanged(Action handler) => ExternalSymbolListsChanged -= handler;

    /// <summary>The lists may have changed on disk: re-enumerate in the background,
    /// regardless of how fresh the current enumeration is.</summary>
    public void ExternalSymbolListsMayHaveChanged() => RefreshExternalSymbolListsInBackground(force: true);

    /// <summary>
    /// Serves the cached enumeration (loaded from the launch cache on first use) and refreshes
    /// it in the background once stale; enumerates on the calling thread only when there is
    /// nothing cached.
    /// </summary>
    public List<ExternalSymbolListInfo> GetExternalSymbolLists()
    {
        List<ExternalSymbolListInfo>? cached;
        bool stale;
        lock (_listLock)
        {
            if (_listCache is null)
            {
                _listCache = LoadListCacheFromDisk();
                // A disk-loaded cache gets MinValue as its time, so it is always stale and the
                // first read sets off a background refresh.
                _listCacheAtUtc = DateTime.MinValue;
                if (_listCache is not null)
                    Log.Information("ChartCentral: symbol lists served from the launch cache ({Count} lists); refreshing in the background",
                        _listCache.Count);
                else
                    Log.Information("ChartCentral: no symbol-list launch cache — enumerating before the first reply");
            }
            cached = _listCache;
            stale = cached is null || DateTime.UtcNow - _listCacheAtUtc > ListFreshFor;
        }
        // A cached enumeration is returned at once even when stale; only the very first read with
        // no launch cache waits for an enumeration.
        if (cached is not null)
        {
            if (stale)
                RefreshExternalSymbolListsInBackground(force: false);
            return cached;
        }
        // Enumeration runs outside the lock so other readers are not blocked; two first calls at
        // once may both enumerate, and the later write wins.
        var lists = EnumerateExternalSymbolLists();
        lock (_listLock)
        {
            _listCache = lists;
            _listCacheAtUtc = DateTime.UtcNow;
        }
        SaveListCacheToDisk(lists);
        return lists;
    }

    private static List<ExternalSymbolListInfo>? LoadListCacheFromDisk()
    {
        try
        {
            var path = ChartCentralPaths.SymbolListsCache;
            if (!File.Exists(path))
                return null;
            var lists = System.Text.Json.JsonSerializer.Deserialize<List<ExternalSymbolListInfo>>(
                File.ReadAllText(path));
            // An empty list counts as no cache, so a launch never serves an empty dropdown from
            // disk.
            if (lists is null || lists.Count == 0)
                return null;
            Log.Debug("ChartCentral: serving {Count} symbol lists from the launch cache", lists.Count);
            return lists;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ChartCentral: symbol list launch cache unreadable — enumerating");
            return null;
        }
    }

    private static void SaveListCacheToDisk(List<ExternalSymbolListInfo> lists)
    {
        try
        {
            Directory.CreateDirectory(ChartCentralPaths.Root);
            // Writing to a temporary file then moving over the target keeps a crash mid-write from
            // leaving a truncated cache to read at the next launch.
            var tmp = ChartCentralPaths.SymbolListsCache + ".tmp";
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(lists));
            File.Move(tmp, ChartCentralPaths.SymbolListsCache, true);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "ChartCentral: symbol list launch cache not saved");
        }
    }

    private void RefreshExternalSymbolListsInBackground(bool force)
    {
        if (!force)
        {
            // Non-forced calls skip work while the enumeration is under 45 s old.
            lock (_listLock)
                if (_listCache is not null && DateTime.UtcNow - _listCacheAtUtc <= ListFreshFor)
                    return;
        }
        // If a refresh is already running, this trigger is dropped rather than queued, even when
        // forced.
        if (Interlocked.CompareExchange(ref _listRefreshing, 1, 0) != 0)
            return; // one refresh at a time — triggers coalesce
        _ = Task.Run(() =>
        {
            try
            {
                var lists = EnumerateExternalSymbolLists();
                bool changed;
                lock (_listLock)
                {
                    // The cache time is reset even when nothing changed, so the next 45 s are
                    // served without a recheck.
                    changed = !SameLists(_listCache, lists);
                    _listCache = lists;
                    _listCacheAtUtc = DateTime.UtcNow;
                }
                if (changed)
                {
                    SaveListCacheToDisk(lists);
                    Log.Information("ChartCentral: symbol lists changed ({Count} lists) — notifying pages", lists.Count);
                    // Subscribers are notified on the thread-pool thread, not the UI thread.
                    ExternalSymbolListsChanged?.Invoke();
                }
            }
            catch (Exception ex)
            {
                // A failed enumeration leaves the cache and its time unchanged, so the next read
                // tries again.
                Log.Warning(ex, "ChartCentral: symbol list refresh failed — keeping the last enumeration");
            }
            finally
            {
                Interlocked.Exchange(ref _listRefreshing, 0);
            }
        });
    }

    private static bool SameLists(List<ExternalSymbolListInfo>? a, List<ExternalSymbolListInfo>? b)
    {
        // The comparison is by position: the same lists in a different order count as a change,
        // and a null side always counts as changed.
        if (a is null || b is null || a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
            if (!string.Equals(a[i].Key, b[i].Key, StringComparison.OrdinalIgnoreCase)
                || a[i].Name != b[i].Name || a[i].Category != b[i].Category
                || a[i].Fav != b[i].Fav || a[i].Provider != b[i].Provider)
                return false;
        return true;
    }

    private List<ExternalSymbolListInfo> EnumerateExternalSymbolLists()
    {
        var sw = Stopwatch.StartNew();
        EnsureEngineReady();
        SymbolListCatalog.RefreshFavoritesFromDisk();
        var favorites = SymbolListCatalog.LoadFavoritesData();
        var favOrder = favorites.OrderedCompositeKeys;
        var lists = SymbolListCatalog.GetAllSymbolLists(favorites)
            .Select(sl =>
            {
                // The favorites order is matched case-insensitively, as keys are compared
                // elsewhere.
                var position = favOrder.FindIndex(k =>
                    string.Equals(k, sl.NormalizedCompositeKey, StringComparison.OrdinalIgnoreCase));
                return new ExternalSymbolListInfo
                {
                    Key = sl.NormalizedCompositeKey,
                    Category = sl.CategoryName,
                    Name = sl.DisplayName,
                    // A favorite missing from the saved order sorts last.
                    Fav = sl.IsFavorite ? (position >= 0 ? position : int.MaxValue) : null,
                    Provider = sl.GetPriceDataProvider()?.Name,
                };
            })
            .ToList();
        // Only enumerations slower than 2000 ms are logged at Information.
        Log.Write(sw.ElapsedMilliseconds > 2000 ? LogEventLevel.Information : LogEventLevel.Debug,
            "ChartCentral: enumerated {Count} symbol lists in {Ms} ms", lists.Count, sw.ElapsedMilliseconds);
        return lists;
    }

    /// <summary>Resolve the chosen entry's composite key back to its symbol list.</summary>
    SymbolList? IChartWorkspaceHost.ResolveExternalSymbolList(string key)
    {
        EnsureEngineReady();
        // An unresolvable key throws instead of returning null, though the interface allows null.
        return SymbolListCatalog.TryResolveByKey(key)
            ?? throw new InvalidOperationException("Symbol list not found — it may have been renamed or deleted.");
    }

    public List<ExternalSymbolEntry> GetExternalSymbolListSymbols(string key)
    {
        EnsureEngineReady();
        var sw = Stopwatch.StartNew();
        var list = SymbolListCatalog.TryResolveByKey(key)
            ?? throw new InvalidOperationException("Symbol list not found — it may have been renamed or deleted.");
        var entries = list.GetSymbols()
            .Select(si => new ExternalSymbolEntry { Symbol = si.Symbol, Name = si.Name })
            .ToList();
        Log.Information("ChartCentral: symbol list {Key} -> {Count} symbols in {Ms} ms",
            key, entries.Count, sw.ElapsedMilliseconds);
        // Let the background pass recheck the enumeration if it has gone stale.
        RefreshExternalSymbolListsInBackground(force: false);
        return entries;
    }

    // The engine is bootstrapped before any symbol-list read.
    public void EnsureEngineReady() => BreadthHeadlessExport.Bootstrap(false);

    /// <summary>Open a page's link (http or https) in the user's default browser.</summary>
    public void OpenExternalBrowser(string url)
    {
        // Only absolute http and https links are opened; any other scheme is logged and ignored
        // instead of being passed to the shell.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            Log.Warning("ChartCentral: not opening non-web link {Url}", url);
            return;
        }
        // UseShellExecute hands the URL to the default browser; .NET 8 defaults it to false, which
        // would try to run the URL as a program.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}
