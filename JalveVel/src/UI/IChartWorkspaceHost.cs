using JalveVel.Edge;

namespace JalveVel.UI;

/// <summary>
/// Everything a chart-centric host provides to ChartCentral.
/// <see cref="StandaloneWorkspaceHost"/> is the account-less implementation; ChartCentral
/// never asks "which mode?" — it exercises this contract.
/// </summary>
public interface IChartWorkspaceHost
{
    /// <summary>Page badge / bootstrap mode value, e.g. "standalone".</summary>
    string Mode { get; }

    /// <summary>The page offers watchlists.</summary>
    bool WatchlistEnabled { get; }

    /// <summary>The page offers the document library.</summary>
    bool LibraryEnabled { get; }

    /// <summary>The page offers the data provider picker.</summary>
    bool ProvidersConfigurable { get; }

    /// <summary>The one provider the page must use, or null when it chooses its own.</summary>
    string? DefaultProviderOverride { get; }

    /// <summary>Make the engine ready to serve symbol-list/symbol reads.</summary>
    void EnsureEngineReady();

    /// <summary>Open a page's link in the user's external browser.</summary>
    void OpenExternalBrowser(string url);

    /// <summary>The page offers live data.</summary>
    public bool LiveDataEnabled { get; }

    /// <summary>Whether the intraday actions are offered.</summary>
    public bool IntradayEnabled { get; }

    /// <summary>Whether the host can open another window.</summary>
    bool CanOpenWindows { get; }

    /// <summary>Open another workspace window.</summary>
    void OpenNewWindow();

    /// <summary>Alert rules, webhooks, and the delivery log are offered.</summary>
    public bool AlertsEnabled { get; }

    /// <summary>A page can be shared by link.</summary>
    public bool SharingEnabled { get; }

    /// <summary>Whether operator feedback — the panel's Bug/Idea buttons — is offered.</summary>
    bool FeedbackEnabled { get; }

    /// <summary>The Script panel is offered.</summary>
    bool ScriptEditingEnabled { get; }

    /// <summary>The data-package manager is offered.</summary>
    public bool DataPackagesEnabled { get; }

    /// <summary>The dropdown offers the engine's symbol lists.</summary>
    bool ExternalSymbolListsEnabled { get; }

    /// <summary>List every symbol list the engine can enumerate (footprint only — no row
    /// loads).</summary>
    List<ExternalSymbolListInfo> GetExternalSymbolLists();

    /// <summary>Full symbol set for one list. Name is the row's short description.</summary>
    List<ExternalSymbolEntry> GetExternalSymbolListSymbols(string key);

    /// <summary>Resolve one of this build's list records by its composite key.</summary>
    internal SymbolList? ResolveExternalSymbolList(string key);

    // --- the page's live preferences ----------------------------------------------------
    /// <summary>The page's Data menu reports the live-bar preference after every toggle.</summary>
    public void LiveBarPreferenceChanged(bool enabled);

    // --- the page's UI settings ---------------------------------------------------------
    /// <summary>Whether data updates run — false is "preview mode".</summary>
    public bool DataUpdatesEnabled { get; }

    /// <summary>Whether Account &amp; Membership is offered.</summary>
    public bool AccountEnabled { get; }

    /// <summary>The host's startup sequence; the forms must not run while this is pending.
    /// Already finished by default.</summary>
    public Task IdentitySettled { get; }

    /// <summary>Show the research nav entry.</summary>
    public bool ResearchNavEnabled { get; }

    /// <summary>Open (or focus) the research tab, optionally with the chart's question.
    /// No-op on hosts without a research surface.</summary>
    public void OpenResearch(string? prompt);

    /// <summary>Theme changed.</summary>
    public void ThemeChanged(string theme);

    /// <summary>The prompt keys this user has dismissed.</summary>
    public IReadOnlyList<string> DismissedPrompts { get; }

    /// <summary>Record a dismissal.</summary>
    public void DismissPrompt(string key);

    /// <summary>Forget all dismissals — every "don't show again" prompt returns.</summary>
    public void ResetPrompts();

    /// <summary>The release version to announce to the page; null when there is none.</summary>
    public string? UpdateAnnouncedVersion { get; }

    // --- external symbol list invalidation --------------------------------------------
    /// <summary>Subscribe to the host's symbol-list-changed notification, so the page can
    /// rebuild its dropdown.</summary>
    public void SubscribeExternalSymbolListsChanged(Action handler);

    /// <summary>Drop a handler given to <see cref="SubscribeExternalSymbolListsChanged"/>, once its
    /// page is closed.</summary>
    public void UnsubscribeExternalSymbolListsChanged(Action handler);

    /// <summary>Tell the host the list/symbol set may have changed on disk.</summary>
    public void ExternalSymbolListsMayHaveChanged();

    /// <summary>A page command has run for 10 s and still runs (called on a thread-pool thread).</summary>
    void BeginBusy();
}

/// <summary>Composite identity + display metadata for one symbol list, as named in the workspace
/// UI (name/category are the engine's display names).</summary>
public sealed class ExternalSymbolListInfo
{
    /// <summary>Normalized composite key of the list.</summary>
    public string Key { get; set; }
    /// <summary>
    /// Display name of the list's category, as the engine names it.
    /// </summary>
    public string Category { get; set; }
    public string Name { get; set; }
    /// <summary>null ⇒ not a favorite; otherwise its 0-based position in the favorites
    /// order.</summary>
    public int? Fav { get; set; }
    /// <summary>Name of the list's price data provider; null when it has none.</summary>
    public string? Provider { get; set; }
}

/// <summary>
/// One symbol of a list, as the page's dropdown shows it.
/// </summary>
public sealed class ExternalSymbolEntry
{
    public string Symbol { get; set; }
    /// <summary>
    /// The symbol's short description.
    /// </summary>
    public string Name { get; set; }
}
