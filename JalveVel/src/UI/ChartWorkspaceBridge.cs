/*
 * Connects a WebView2-hosted chart page to the desktop app. Attach hooks the page's message event
 * and subscribes to shared change sources (alerts, script library, bar database, external database
 * watcher, CSV folder, symbol lists, identity, data status). Each of those sources becomes a
 * single { event } message through PostEvents. The *Core handlers check host capability and
 * licence flags, then call engine operations; script-engine and cache work is serialized on
 * _scriptGate, which the static ReleaseSharedScriptsCore shows is shared by every bridge instance.
 * PostResponse sends replies shaped { id, ok, result, error }, and Detach undoes the
 * subscriptions. The live-bar state (_liveSymbols, _livePushed, the hook flag and two timers) is
 * changed only under _liveLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using JalveVel;
using JalveVel.Core;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using System.Threading;

namespace JalveVel.UI
{
    /// <summary>
    /// Serves the embedded chart page's postMessage channel in-process and pushes change events
    /// ({ event }) back to the page when alerts, scripts, data, symbol lists or the signed-in identity change.
    /// </summary>
    public sealed partial class ChartWorkspaceBridge
    {
        /// <summary>
        /// The host supplies every capability flag and window, theme and prompt action used below;
        /// the constructor rejects null, so it is always set.
        /// </summary>
        private readonly IChartWorkspaceHost _host;
        /// <summary>
        /// Set by Attach. PostResponse reads it into a local and silently drops the reply while it
        /// is null.
        /// </summary>
        private CoreWebView2 _core;
        /// <summary>
        /// Captured on the thread that calls Attach; OffCallbackStack posts to it so UI work runs
        /// outside the WebView2 event dispatch.
        /// </summary>
        private SynchronizationContext _sync;
        private const int SlowCallSeconds = 10;
        /// <summary>
        /// One flag per subscription, so a second Attach never adds a handler twice; Detach resets
        /// them all so a later Attach can subscribe again.
        /// </summary>
        private bool _alertsHooked, _scriptsHooked, _dataHooked, _norgateHooked, _csvHooked, _symbolListsHooked, _identityHooked, _dataStatusHooked;
        /// <summary>
        /// Static, so it is shared by all bridges: the watchlist-pane log line fires only when the
        /// kind differs from the last one seen by any window.
        /// </summary>
        private static string _lastWatchlistPaneKind;
        /// <summary>
        /// Created and disposed together with _liveBatchTimer in SetLiveSymbolsCore; it fires every
        /// LiveReprobeMs (30 s) while the live symbol set is non-empty.
        /// </summary>
        private System.Threading.Timer _liveReprobe;
        private const int LiveReprobeMs = 30000;
        /// <summary>
        /// Fires every LiveBatchMs (5 s) while any live symbol is set, first firing one period
        /// after creation.
        /// </summary>
        private System.Threading.Timer _liveBatchTimer;
        private const int LiveBatchMs = 5000;
        private static int _dataUpdateRunning;

        /// <summary>
        /// Read from the licenser on every access, so a licence change applies on the next call
        /// without re-attaching.
        /// </summary>
        private static bool PremiumUnlocked => JalveVel.Licensing.Licenser.AllowChartCentralPremium;

        /// <summary>
        /// A permanent licence yields "premium-renewal"; any other licence, including none at all
        /// (null), yields "chartcentral".
        /// </summary>
        private static string UpgradeAudience =>
            (JalveVel.Licensing.Licenser.License?.HasPermanentLicense ?? false) ? "premium-renewal" : "chartcentral";

        /// <summary>
        /// All three must hold: editing enabled, premium unlocked, and either a non-trial licence
        /// (a null licence counts as non-trial) or the exact host product name. For example, a
        /// trial licence on any other host returns false.
        /// </summary>
        private bool ScriptAssistEnabled =>
            _host.ScriptEditingEnabled
            && (!(JalveVel.Licensing.Licenser.License?.IsTrial ?? false) || IsChartCentralHost)
            && PremiumUnlocked;

        /// <summary>
        /// Ordinal, case-sensitive comparison, so only the exact string matches.
        /// </summary>
        private static bool IsChartCentralHost =>
            JalveVel.Licensing.AccountApiClient.ClientProductName == "ChartCentral";

        /// <summary>
        /// Not async, so the PaywallException is thrown directly from this call rather than carried
        /// in a faulted task, and the call delegate never runs.
        /// </summary>
        private static Task<T> Paywalled<T>(string feature, Func<Task<T>> call)
        {
            if (!PremiumUnlocked)
                throw new PaywallException(feature);
            return call();
        }

        /// <summary>A holdings/watchlist pane changed the work context.</summary>
        private static object SetWorkContext(string symbol, string timeframe, string wlName, string wlKind)
        {
            // A null kind neither logs nor touches the remembered kind; only a change of kind
            // logs, and the name is appended only when present.
            if (wlKind != null && !string.Equals(wlKind, _lastWatchlistPaneKind, StringComparison.Ordinal))
            {
                _lastWatchlistPaneKind = wlKind;
                Serilog.Log.Information("WebChart: watchlist pane {Kind}{Name}", wlKind,
                    string.IsNullOrEmpty(wlName) ? "" : " — " + wlName);
            }
            // A null kind passes null for both name and kind. "external" or "local" passes the
            // name and kind through. Any other kind passes an empty name and "none". For example,
            // kind "holdings" with name "Tech" sends ("", "none").
            JalveVel.Tasks.ChartWorkContext.Update(symbol, timeframe,
                wlKind == null ? null : (wlKind is "external" or "local") ? wlName : "",
                wlKind == null ? null : wlKind is "external" or "local" ? wlKind : "none");
            return new { ok = true };
        }

        private static object DevRoutingInfo() => null;

        private bool _liveHooked;
        private readonly object _liveLock = new();
        private HashSet<string> _liveSymbols = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (double O, double H, double L, double C, double Volume)> _livePushed = new(StringComparer.OrdinalIgnoreCase);

        public ChartWorkspaceBridge(IChartWorkspaceHost host)
        {
            // Provider configuration is loaded before any handler can read it.
            _host = host ?? throw new ArgumentNullException(nameof(host));
            WorkspaceProviderConfig.EnsureLoaded();
        }

        public void Attach(CoreWebView2 core)
        {
            // Rejects null before anything is hooked, so a failed Attach leaves no partial
            // subscriptions.
            _core = core ?? throw new ArgumentNullException(nameof(core));
            // If the calling thread has no context, _sync stays null and OffCallbackStack falls
            // back to whatever context is current when it runs.
            _sync = SynchronizationContext.Current;
            core.WebMessageReceived += HandleMessage;
            // Alerts are the only document-level source gated on both a host flag and the hook
            // flag; the account and data-status hooks further down are gated the same way.
            if (_host.AlertsEnabled && !_alertsHooked)
            {
                ChartAlertStore.Changed += OnAlertStoreChanged;
                _alertsHooked = true;
            }
            if (!_scriptsHooked)
            {
                Edge.Scripting.ChartScriptLibrary.OnLibraryUpdated += OnScriptLibraryUpdated;
                _scriptsHooked = true;
            }
            if (!_dataHooked)
            {
                FileDB.Instance.FileDBUpdated += OnFileDbUpdated;
                _dataHooked = true;
            }
            if (!_norgateHooked)
            {
                JalveVel.Edge.DataProviders.NorgateDatabaseWatcher.DatabaseUpdated += OnNorgateDatabaseUpdated;
                // The watcher is started after the handler is attached, so an update raised during
                // Start already reaches this bridge.
                JalveVel.Edge.DataProviders.NorgateDatabaseWatcher.Start();
                _norgateHooked = true;
            }
            if (!_csvHooked)
            {
                CsvFolderWatcher.Changed += OnCsvFolderChanged;
                // Retarget runs after subscribing, so a change raised while the watcher re-points
                // reaches OnCsvFolderChanged.
                CsvFolderWatcher.Retarget();
                _csvHooked = true;
            }
            if (!_symbolListsHooked)
            {
                _host.SubscribeExternalSymbolListsChanged(OnExternalSymbolListsChanged);
                _symbolListsHooked = true;
            }
            // IdentityChanged is this class's own static event, raised through
            // RaiseIdentityChanged.
            if (_host.AccountEnabled && !_identityHooked)
            { IdentityChanged += OnIdentityChanged; _identityHooked = true; }
            if (_host.DataUpdatesEnabled && !_dataStatusHooked)
            { JalveVel.Core.DataUpdateStatusManager.Instance.OnDataStatusUpdate += OnDataStatusChanged; _dataStatusHooked = true; }
        }

        /// <summary>
        /// Undoes <see cref="Attach"/> when the page's window closes, so the shared events no longer
        /// hold this bridge or post to its page.
        /// </summary>
        public void Detach()
        {
            // Every handler is removed regardless of which flags were set in Attach.
            ChartAlertStore.Changed -= OnAlertStoreChanged;
            Edge.Scripting.ChartScriptLibrary.OnLibraryUpdated -= OnScriptLibraryUpdated;
            FileDB.Instance.FileDBUpdated -= OnFileDbUpdated;
            JalveVel.Edge.DataProviders.NorgateDatabaseWatcher.DatabaseUpdated -= OnNorgateDatabaseUpdated;
            CsvFolderWatcher.Changed -= OnCsvFolderChanged;
            _host.UnsubscribeExternalSymbolListsChanged(OnExternalSymbolListsChanged);
            IdentityChanged -= OnIdentityChanged;
            JalveVel.Core.DataUpdateStatusManager.Instance.OnDataStatusUpdate -= OnDataStatusChanged;
            _alertsHooked = _scriptsHooked = _dataHooked = _norgateHooked = _csvHooked = _symbolListsHooked = _identityHooked = _dataStatusHooked = false;
            // Also stops live-bar pushing for this page.
            TearDownLivePush();
        }

        /// <summary>
        /// Each change handler below posts a one-element event list; the page decides what to
        /// re-fetch.
        /// </summary>
        private void OnExternalSymbolListsChanged() =>
            PostEvents(new List<object> { new { @event = "symbollists.changed" } });

        private void OnDataStatusChanged(object sender, JalveVel.Core.DataUpdateStatusEventArgs e)
            => PostEvents(new List<object> { new { @event = "data.status" } });

        /// <summary>
        /// Static, so one RaiseIdentityChanged call notifies every attached bridge whose host
        /// enabled accounts.
        /// </summary>
        public static event Action IdentityChanged;
        public static void RaiseIdentityChanged() => IdentityChanged?.Invoke();
        private void OnIdentityChanged() => PostEvents(new List<object> { new { @event = "identity.changed" } });

        private void OnAlertStoreChanged() =>
            PostEvents(new List<object> { new { @event = "alerts.changed" } });

        private void OnScriptLibraryUpdated(object sender, EventArgs e) =>
            PostEvents(new List<object> { new { @event = "scripts.changed" } });

        private void OnFileDbUpdated(object sender, FileDBUpdatedEventArgs e)
        {
            // Only files matching one of the page's current snapshot paths (each re-evaluated per
            // event, compared case-insensitively) trigger a refresh; other database files and a
            // null or empty name are ignored.
            var changed = e?.filenameDb;
            if (string.IsNullOrEmpty(changed) || !PageDataSnapshots.Any(f =>
                    string.Equals(changed, f(), StringComparison.OrdinalIgnoreCase))) return;
            // The bar database was replaced, but the in-memory results and data caches still hold the
            // old bars — clear both before telling the page to re-run, or every chart re-run would
            // answer from the old data.
            _scriptGate.Wait();
            try
            {
                Edge.StudyResultsCacheManager.Instance.ClearCachedResults();
                Edge.Scripting.DataProvider.DataManagerFactory.Instance.ClearCache();
            }
            finally { _scriptGate.Release(); }
            // Only the file name is logged, not the full path.
            Serilog.Log.Information("WebChart: {File} updated — broadcasting data.changed", System.IO.Path.GetFileName(changed));
            PostEvents(new List<object> { new { @event = "data.changed" } });
        }

        private void OnNorgateDatabaseUpdated()
        {
            // Unlike OnFileDbUpdated, there is no file filter: every external database update
            // clears both caches under the gate.
            _scriptGate.Wait();
            try
            {
                Edge.StudyResultsCacheManager.Instance.ClearCachedResults();
                Edge.Scripting.DataProvider.DataManagerFactory.Instance.ClearCache();
            }
            finally
            {
                _scriptGate.Release();
            }

            Serilog.Log.Information("WebChart: Norgate database updated — broadcasting data.changed");

            PostEvents(new List<object> { new { @event = "data.changed" } });
            // Norgate watchlists live on disk, so a database update can also change external symbol lists.
            _host.ExternalSymbolListsMayHaveChanged();
        }

        private void OnCsvFolderChanged()
        {
            // Replace the CSV provider so files added since it was created are read, and drop cached
            // results built from the old data.
            _scriptGate.Wait();
            try
            {
                // The provider is reset inside the gate, so no script run sees the new provider
                // alongside cached results from the old one.
                WorkspaceProviderConfig.ResetCsvProvider();
                Edge.StudyResultsCacheManager.Instance.ClearCachedResults();
                Edge.Scripting.DataProvider.DataManagerFactory.Instance.ClearCache();
            }
            finally
            {
                _scriptGate.Release();
            }
            Serilog.Log.Information("WebChart: CSV folder changed — broadcasting data.changed");
            PostEvents(new List<object> { new { @event = "data.changed" } });
            // A rescan can also change external symbol lists sourced from the CSV folder.
            _host.ExternalSymbolListsMayHaveChanged();
        }

        private async Task<object> SchwabConnectCore()
        {
            // The connect form is shown on the UI context. A null return means the user closed it,
            // and is reported as a cancelled result rather than an exception.
            object shown = await OffCallbackStack(SchwabConnectForm.ShowAndGetRedirect);
            var redirectUrl = (string)shown;
            if (redirectUrl == null)
                return new { ok = false, cancelled = true, error = "Sign-in was cancelled." };
            // Finishing the connection runs on the thread pool through RunSafe, so the UI thread
            // is not blocked; its exceptions surface to the caller.
            return await RunSafe(() => WorkspaceProviderConfig.CompleteSchwabConnect(redirectUrl));
        }

        /// <summary>Hop to a clean synchronization-context callback before running
        /// UI work — the caller's stack is inside a WebView2 event dispatch.</summary>
        private async Task<object> OffCallbackStack(Func<object> work)
        {
            // Prefers the context captured at Attach; with neither available, work runs straight
            // away on the caller's thread.
            var ctx = _sync ?? SynchronizationContext.Current;
            if (ctx != null)
            {
                // The posted callback completes this source only after the current dispatch
                // returns to the message loop, so awaiting it moves work out of the WebView2
                // callback stack.
                var hop = new TaskCompletionSource<bool>();
                ctx.Post(_ => hop.SetResult(true), null);
                await hop.Task;
            }
            return work();
        }

        /// <summary>Run a bridge action on the thread pool and return its result; an exception it
        /// throws is rethrown here with its original stack.</summary>
        private static async Task<object> RunSafe(Func<object> work)
        {
            // The exception is carried in the tuple rather than left in a faulted task, then
            // rethrown below.
            var (value, fault) = await Task.Run(() =>
            {
                try { return ((object)work(), (Exception)null); }
                catch (Exception ex) { return (null, ex); }
            });
            // ExceptionDispatchInfo keeps the original stack trace instead of restarting it at
            // this frame.
            if (fault != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(fault).Throw();
            return value;
        }

        /// <summary>
        /// Invalid JSON throws from Parse, and a non-object root throws from EnumerateObject. An
        /// empty or null input counts nothing.
        /// </summary>
        private static object TelemetryCountCore(string countersJson)
        {
            int counted = 0;
            if (!string.IsNullOrEmpty(countersJson))
            {
                using var doc = JsonDocument.Parse(countersJson);
                foreach (var counter in doc.RootElement.EnumerateObject())
                {
                    // At most 32 counters are recorded per call; rejected entries do not count
                    // toward the limit.
                    if (counted >= 32)
                        break;
                    // A counter is kept only if its name matches UiCounterName and its value is a
                    // positive whole number that fits in Int64; fractions such as 1.5 fail
                    // TryGetInt64 and are skipped.
                    if (UiCounterName.IsMatch(counter.Name)
                        && counter.Value.ValueKind == JsonValueKind.Number
                        && counter.Value.TryGetInt64(out var n) && n > 0)
                    {
                        // Each value is capped at 10000. For example, {"a":3,"b":20000,"c":-1},
                        // with matching names, records a=3 and b=10000, skips c, and returns
                        // counted 2.
                        JalveVel.Core.UsageTelemetry.Count(counter.Name, Math.Min(n, 10000L));
                        counted++;
                    }
                }
            }
            return new { counted };
        }

        private void PostResponse(long id, bool ok, object result = null, string error = null)
        {
            // An error such as "paywall:alerts" is counted as "paywall.alerts". This happens
            // before the _core check, so it is counted even when the reply is dropped.
            if (!ok && error != null && error.StartsWith("paywall:", StringComparison.Ordinal))
                JalveVel.Core.UsageTelemetry.Count("paywall." + error.Substring("paywall:".Length), 1L);
            var core = _core;
            if (core == null)
                return;
            // Serialization and posting are timed separately, so the slow-response log can show
            // which one was slow.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var json = JsonSerializer.Serialize(new { id, ok, result, error }, ResponseJsonOptions);
            long serializeMs = watch.ElapsedMilliseconds;
            watch.Restart();
            try
            {
                // Posting fails once the WebView2 is gone; that is logged at debug level and the
                // reply is discarded without rethrowing.
                core.PostWebMessageAsJson(json);
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "WebChart: response dropped (WebView2 gone)");
                return;
            }
            // Logs only when the JSON exceeds 1,000,000 characters or serialization took more than
            // 30 ms.
            if (json.Length > 1000000 || serializeMs > 30)
                Serilog.Log.Debug("WebChart bridge response: {Bytes} bytes, serialize={Serialize}ms post={Post}ms",
                    json.Length, serializeMs, watch.ElapsedMilliseconds);
        }

        private object NewWindowCore()
        {
            // These capability guards throw InvalidOperationException before any host call, so a
            // refused request changes nothing.
            if (!_host.CanOpenWindows)
                throw new InvalidOperationException("This host cannot open additional windows.");
            _host.OpenNewWindow();
            return new { opened = true };
        }

        private object OpenResearchCore(string prompt)
        {
            if (!_host.ResearchNavEnabled)
                throw new InvalidOperationException("Research navigation is not available in this app.");
            // A null prompt is passed as an empty string.
            _host.OpenResearch(prompt ?? "");
            return new { opened = true };
        }

        private object ThemeCore(string theme)
        {
            // Only the exact lowercase "light" or "dark" is accepted; "Dark" is rejected.
            if (theme != "light" && theme != "dark")
                throw new InvalidOperationException("Unknown theme '" + theme + "'.");
            _host.ThemeChanged(theme);
            return new { applied = true };
        }

        private object RequireConfigurable(Func<object> fn)
        {
            // The check runs before fn, so on a non-configurable host no provider setting is
            // touched.
            if (!_host.ProvidersConfigurable)
                throw new InvalidOperationException("Data providers are configured in the main application.");
            return fn();
        }

        /// <summary>
        /// Read on every call, so installing or removing the external API takes effect without
        /// restarting the bridge.
        /// </summary>
        private static bool NorgateScriptsAvailable => JalveVel.Core.EngineHost.IsNorgateAPIAvailable;

        private object GetScriptSourcesCore()
        {
            // The engine must be ready before listing sources; the list is then pruned of
            // data-package and external-database libraries that the host or machine cannot serve.
            _host.EnsureEngineReady();
            var libs = JalveVel.Tasks.LocalApiEngine.GetScriptSources();
            if (!_host.DataPackagesEnabled)
                libs.RemoveAll(s => DataPackageScriptFiles.Contains(s.File, StringComparer.OrdinalIgnoreCase));
            if (!NorgateScriptsAvailable)
                libs.RemoveAll(s => NorgateScriptFiles.Contains(s.File, StringComparer.OrdinalIgnoreCase));
            return libs;
        }

        private object GetScriptCatalogCore(string source)
        {
            _host.EnsureEngineReady();
            // An empty or null source defaults to "SystemIndicators.xml". The same availability
            // rules as GetScriptSourcesCore apply, but here they throw instead of filtering.
            var file = string.IsNullOrEmpty(source) ? "SystemIndicators.xml" : source;
            if (!_host.DataPackagesEnabled && DataPackageScriptFiles.Contains(file, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException("This script library is not available in this app.");
            if (!NorgateScriptsAvailable && NorgateScriptFiles.Contains(file, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException("Norgate data scripts need the Norgate Data Updater (NDU) installed on this computer.");
            return JalveVel.Tasks.LocalApiEngine.GetScriptCatalog(file);
        }

        private object RunScriptCore(string script, string symbol, string cycle, int futureBars, bool prePost = false,
            string providerName = null, string adjustment = null, string toIso = null, string intradaySource = null)
        {
            // toDate stays default when ParseIsoDate returns its fallback, and the midnight
            // adjustment below is then skipped.
            var toDate = ParseIsoDate(toIso, default);
            // A bare midnight timestamp still has to include the bar stamped at that instant.
            if (toDate != default && toDate.TimeOfDay == TimeSpan.Zero && toIso != null && toIso.IndexOf('T') > 0)
                toDate = toDate.AddTicks(1);
            _host.EnsureEngineReady();
            // Script prefixes are matched case-insensitively after trimming leading whitespace, so
            // indentation cannot bypass the check.
            if (!_host.DataPackagesEnabled && script != null && DataPackageScriptPrefixes.Any(p =>
                    script.TrimStart().StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Earnings/options data scripts are not available in this app.");
            if (!NorgateScriptsAvailable && script != null && NorgateScriptPrefixes.Any(p =>
                    script.TrimStart().StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Norgate data scripts need the Norgate Data Updater (NDU) installed on this computer.");
            // A provider embedded in the symbol overrides providerName, unless the parse yields no
            // provider or "Default"; the printable symbol replaces the original.
            if (JalveVel.DataProviders.SymbolParser.TryParseSymbol(symbol, out var printable, out var wireProvider)
                && !string.IsNullOrEmpty(wireProvider)
                && !string.Equals("Default", wireProvider, StringComparison.OrdinalIgnoreCase))
            {
                symbol = printable;
                providerName = wireProvider;
            }
            // A non-null choice.Empty means no usable provider; it is checked again after intraday
            // routing.
            var choice = ResolveChartProvider(providerName, adjustment);
            var dataCycle = JalveVel.Tasks.LocalApiEngine.ParseCycleOrNull(cycle);
            // Intraday routing is attempted only for an intraday cycle on a provider without
            // intraday support, and only when no empty state is already set.
            if (choice.Empty == null && dataCycle != null && dataCycle.IsIntraday && !choice.Provider.SupportsIntraday)
                RouteIntraday(choice, intradaySource);
            // An empty result keeps the same shape as a real one (empty dates, series and plots)
            // plus the empty-state description, so the page can render it uniformly.
            if (choice.Empty != null)
                return new
                {
                    symbol, script, cycle,
                    dates = Array.Empty<DateTime>(),
                    series = Array.Empty<object>(),
                    plots = Array.Empty<object>(),
                    empty = choice.Empty,
                };
            // The external-database provider is passed as null with the adjustment; any other
            // provider is passed directly with no adjustment.
            var provider = choice.Provider is JalveVel.Edge.DataProviders.NorgatePriceDataProvider ? null : choice.Provider;
            var norgateAdjustment = choice.Provider is JalveVel.Edge.DataProviders.NorgatePriceDataProvider ? adjustment : null;
            // The gate is held for the whole run and released in finally, including when no data
            // is found.
            _scriptGate.Wait();
            try
            {
                // Live bars are merged only when the host enables live data and premium is
                // unlocked.
                return JalveVel.Tasks.LocalApiEngine.RunScriptSeries(script, symbol, cycle, default, toDate,
                    norgateAdjustment, futureBars, false, true, provider, prePost,
                    _host.LiveDataEnabled && PremiumUnlocked);
            }
            catch (JalveVel.Tasks.NoDataException ndex)
            {
                // Only NoDataException becomes a "no-data" empty state pointing the page at the
                // chart-provider action; any other exception propagates to the caller.
                Serilog.Log.Debug("WebChart runScript: {Script} on {Symbol} via {Provider} -> no data ({Message})",
                    script, symbol, choice.Requested, ndex.Message);
                return new
                {
                    symbol, script, cycle,
                    dates = Array.Empty<DateTime>(),
                    series = Array.Empty<object>(),
                    plots = Array.Empty<object>(),
                    empty = new EmptyState
                    {
                        Kind = "no-data",
                        Reason = ndex.Message,
                        Provider = choice.Requested,
                        Action = "chart-provider",
                    },
                };
            }
            finally
            {
                _scriptGate.Release();
            }
        }

        private object CompileSharedScriptsCore(List<(string, string, string)> scripts)
        {
            _host.EnsureEngineReady();
            _scriptGate.Wait();
            try
            {
                JalveVel.Tasks.LocalApiEngine.CompileSharedScripts(scripts);
                // A null list reports compiled 0.
                return new { compiled = scripts?.Count ?? 0 };
            }
            finally { _scriptGate.Release(); }
        }

        /// <summary>
        /// Static because it touches only the static gate and the engine; it does not wait for the
        /// engine to be ready.
        /// </summary>
        private static object ReleaseSharedScriptsCore()
        {
            _scriptGate.Wait();
            try
            {
                JalveVel.Tasks.LocalApiEngine.ReleaseSharedScripts();
                return new { released = true };
            }
            finally { _scriptGate.Release(); }
        }

        private object SaveSharedScriptCore(string name, string source, string origin, bool overwrite, string sharing,
            string authorCode, string authorDisplayName, string postToken)
        {
            _host.EnsureEngineReady();
            _scriptGate.Wait();
            try
            {
                return JalveVel.Tasks.LocalApiEngine.SaveSharedScript(name, source, origin, overwrite, sharing,
                    authorCode, authorDisplayName, postToken);
            }
            finally { _scriptGate.Release(); }
        }

        private object ImportTemplateScriptsCore(List<(string, string, string)> templateScripts)
        {
            _host.EnsureEngineReady();
            _scriptGate.Wait();
            try
            {
                return JalveVel.Tasks.LocalApiEngine.ImportTemplateScripts(templateScripts);
            }
            finally { _scriptGate.Release(); }
        }

        private object RemoveImportedScriptsCore()
        {
            _host.EnsureEngineReady();
            _scriptGate.Wait();
            try
            {
                return JalveVel.Tasks.LocalApiEngine.RemoveAllImportedScripts();
            }
            finally { _scriptGate.Release(); }
        }

        private object SetProvidersCore(string defaultProvider, string asciiFolder, bool asciiFirstRowIsHeader)
        {
            // The configuration is applied first, so a non-configurable host throws before the
            // watcher is retargeted or any cache is cleared.
            var result = RequireConfigurable(() =>
                WorkspaceProviderConfig.SetProviderConfig(defaultProvider, asciiFolder, asciiFirstRowIsHeader));
            // The CSV watcher follows a changed folder, external symbol lists may have changed,
            // and cached results from the old provider are cleared under the gate.
            CsvFolderWatcher.Retarget();
            _host.ExternalSymbolListsMayHaveChanged();
            _scriptGate.Wait();
            try
            {
                Edge.StudyResultsCacheManager.Instance.ClearCachedResults();
                Edge.Scripting.DataProvider.DataManagerFactory.Instance.ClearCache();
            }
            finally { _scriptGate.Release(); }
            return result;
        }

        private List<string> LiveSourceNames()
        {
            var names = new List<string>();
            // Live data disabled gives an empty list.
            if (!_host.LiveDataEnabled)
                return names;
            // A set preference is returned alone, even if it is not currently among the cache's
            // sources.
            if (JalveVel.Edge.DataProviders.LiveBarCache.Preference != null)
            {
                names.Add(JalveVel.Edge.DataProviders.LiveBarCache.Preference);
                return names;
            }
            // Without a preference, every live cache source is listed, plus one extra
            // desktop-platform name when IntradayTOSDataProvider.IsInstalled.
            names.AddRange(JalveVel.Edge.DataProviders.LiveBarCache.SourceNames());
            if (JalveVel.Edge.DataProviders.IntradayTOSDataProvider.IsInstalled)
                names.Add("thinkorswim");
            return names;
        }

        private object LiveSourceExpired()
        {
            // Returns null unless a preference is set, is not the desktop-platform source, and is
            // missing from the current source names (compared case-insensitively).
            if (!_host.LiveDataEnabled)
                return null;
            var pref = JalveVel.Edge.DataProviders.LiveBarCache.Preference;
            if (pref == null || string.Equals(pref, "thinkorswim", StringComparison.OrdinalIgnoreCase))
                return null;
            if (JalveVel.Edge.DataProviders.LiveBarCache.SourceNames()
                    .Any(n => string.Equals(n, pref, StringComparison.OrdinalIgnoreCase)))
                return null;
            // For example, preference "X" with current sources ["Y"] returns { source = "X",
            // reason = DescribeUnavailable("X") }.
            return new { source = pref, reason = WorkspaceProviderConfig.DescribeUnavailable(pref) };
        }

        private object SetLiveSourceCore(string source)
        {
            var result = WorkspaceProviderConfig.SetLiveBarSource(source);
            // Clearing the pushed cache makes the next refresh resend every symbol's bar from the
            // new source.
            lock (_liveLock)
                _livePushed.Clear();
            // The page is told to drop its live bars before the refresh starts; the refresh runs
            // on the thread pool, and this method returns without waiting for it.
            PostEvents(new List<object> { new { @event = "liveCleared" } });
            Task.Run(() => RefreshLiveBatchAndPush());
            return result;
        }

        private object SetIntradaySourceCore(string source, bool remember)
        {
            var result = RequireConfigurable(() =>
                WorkspaceProviderConfig.SetIntradayProvider(remember ? source : "ask"));
            if (remember)
                _host.DismissPrompt("intraday-source");
            return result;
        }

        private object DismissPromptCore(string key)
        {
            // Blank keys throw; the key is trimmed before dismissal, and the updated dismissed
            // list is returned.
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentException("promptKey is required");
            _host.DismissPrompt(key.Trim());
            return new { dismissed = _host.DismissedPrompts };
        }

        private object ResetPromptsCore()
        {
            _host.ResetPrompts();
            // The stored intraday provider is cleared only where providers are configurable here.
            if (_host.ProvidersConfigurable)
                WorkspaceProviderConfig.SetIntradayProvider(null);
            Serilog.Log.Information("ChartCentral: reminders and choices reset");
            return new { dismissed = _host.DismissedPrompts };
        }

        private static object SerializeLiveBar(JalveVel.Tasks.LocalApiEngine.LiveBar lb)
        {
            // Only the date is serialized (intraday time is dropped); prices are rounded with
            // Round7, and a NaN volume becomes JSON null.
            return new
            {
                time = lb.Date.ToString("yyyy-MM-dd"),
                open = JalveVel.Tasks.LocalApiEngine.Round7(lb.Open),
                high = JalveVel.Tasks.LocalApiEngine.Round7(lb.High),
                low = JalveVel.Tasks.LocalApiEngine.Round7(lb.Low),
                close = JalveVel.Tasks.LocalApiEngine.Round7(lb.Close),
                volume = double.IsNaN(lb.Volume) ? (double?)null : JalveVel.Tasks.LocalApiEngine.Round7(lb.Volume),
                live = true,
                source = lb.Source,
            };
        }

        /// <summary>Builds the currently forming intraday bar from the live last price when the stored
        /// bars stop exactly one bucket short of it during market hours; null otherwise.</summary>
        private static object TrySynthesizeFormingBar(string symbol, DateTime lastBar,
            JalveVel.Edge.Scripting.DataProvider.DataCycle requested,
            TimeSpan sessionOpenT, TimeSpan sessionLastT, bool prePost)
        {
            // An HOUR base multiplies Repeat by 60, and any other base is taken as minutes. For
            // example, Repeat 2 of HOUR gives 120.
            int minutes = requested.Repeat
                * (requested.CycleBase == JalveVel.Edge.Scripting.DataProvider.DataCycleBase.HOUR ? 60 : 1);
            // A non-positive bucket size or a session whose open is later than its last bar
            // produces no bar.
            if (minutes <= 0 || sessionOpenT > sessionLastT)
                return null;
            var step = TimeSpan.FromMinutes(minutes);
            // Session limits are fixed in Eastern time: 9:30–16:00 for regular hours, 4:00–20:00
            // with pre/post.
            var sessionStart = prePost ? new TimeSpan(4, 0, 0) : new TimeSpan(9, 30, 0);
            var sessionEnd = prePost ? new TimeSpan(20, 0, 0) : new TimeSpan(16, 0, 0);
            var nowEastern = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, EasternTz);
            var dayOpen = nowEastern.Date + sessionOpenT;
            if (nowEastern <= dayOpen)
                return null;
            // Whole steps since the session open. For example, open 9:30 with a 5-minute step at
            // 10:07 gives 7 steps and a 10:05 bucket.
            long elapsedSteps = (nowEastern - dayOpen).Ticks / step.Ticks;
            var bucket = dayOpen.AddTicks(elapsedSteps * step.Ticks);
            // The bucket must lie wholly inside the session. For example, a 60-minute step at
            // 15:30 would end at 16:30, past 16:00, so no bar is built.
            if (bucket.TimeOfDay < sessionStart || bucket.TimeOfDay + step > sessionEnd)
                return null;
            // Stored bars already reach or pass this bucket, so there is nothing to synthesize.
            if (lastBar >= bucket)
                return null;
            // Either the last bar is the bucket just before (10:00 before 10:05), or the bucket
            // opens today's session and the last bar is an earlier day's last bucket.
            bool followsLast = lastBar == bucket - step;
            bool opensNewDay = bucket.TimeOfDay == sessionOpenT && lastBar.Date < bucket.Date
                && lastBar.TimeOfDay == sessionLastT;
            if (!followsLast && !opensNewDay)
                return null;
            // An unknown market state (null) is treated as closed.
            if (!(JalveVel.Edge.DataProviders.AlpacaPriceDataProvider.TryGetMarketOpen() ?? false))
                return null;
            var live = JalveVel.Tasks.LocalApiEngine.TryGetLiveBar(symbol);
            if (live == null)
                return null;
            Serilog.Log.Debug("WebChart getBars: synthesized {Symbol} forming bar at {Bucket:HH:mm} from live LAST {Last}",
                symbol, bucket, live.Close);
            // With only a last price known, open, high, low and close all equal it, and volume is
            // left null.
            var last = JalveVel.Tasks.LocalApiEngine.Round7(live.Close);
            return new
            {
                time = bucket.ToString("yyyy-MM-dd'T'HH:mm"),
                open = last,
                high = last,
                low = last,
                close = last,
                volume = (double?)null,
                forming = true,
            };
        }

        private object SetLiveSymbolsCore(List<string> symbols)
        {
            // With live data disabled nothing changes, and the reply is live = false.
            if (!_host.LiveDataEnabled)
                return new { live = false };
            // Without premium, the symbol list is treated as empty, which also unhooks any live
            // feed; the reply is then live = false.
            bool locked = !PremiumUnlocked;
            if (locked)
                symbols = null;
            lock (_liveLock)
            {
                // The set is replaced, not edited, and the pushed bars are forgotten, so the next
                // refresh sends every symbol afresh.
                _liveSymbols = new HashSet<string>(symbols ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                _livePushed.Clear();
                bool anySymbols = _liveSymbols.Count > 0;
                // The intraday feed and both timers are set up only on the change from no symbols
                // to some, and torn down only on the change back.
                if (anySymbols && !_liveHooked)
                {
                    JalveVel.Edge.DataProviders.IntradayDataProviders.Instance.DataUpdated += OnLiveDataUpdated;
                    _liveHooked = true;
                    _liveReprobe = new System.Threading.Timer(OnLiveReprobe, null, LiveReprobeMs, LiveReprobeMs);
                    _liveBatchTimer = new System.Threading.Timer(OnLiveBatchTick, null, LiveBatchMs, LiveBatchMs);
                }
                else if (!anySymbols && _liveHooked)
                {
                    JalveVel.Edge.DataProviders.IntradayDataProviders.Instance.DataUpdated -= OnLiveDataUpdated;
                    _liveHooked = false;
                    _liveReprobe?.Dispose();
                    _liveReprobe = null;
                    _liveBatchTimer?.Dispose();
                    _liveBatchTimer = null;
                }
            }
            // The refresh runs even for an empty set, on the thread pool, without being awaited.
            Task.Run(() => RefreshLiveBatchAndPush());
            // Counted once per call with a non-empty list; locked calls never count because
            // symbols was nulled above.
            if (symbols != null && symbols.Count > 0)
                JalveVel.Core.UsageTelemetry.Count("live.symbols", 1L);
            return new { live = !locked };
        }
    }
}
