using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JalveVel.Core;
using JalveVel.Edge.DataProviders;
using JalveVel.Licensing;
using JalveVel.Tasks;
using Microsoft.Web.WebView2.Core;
using Serilog;

namespace JalveVel.UI;

/// <summary>
/// Host side of the bridge between the chart workspace page and the app. Responses and
/// host→page pushes are posted to the page as JSON web messages.
/// </summary>
public sealed partial class ChartWorkspaceBridge
{
    public static Action DevTriggerLicenseRefresh { get; set; }

    private object SetLiveEnabledCore(bool on)
    {
        // The app-level capability check comes first, so an app without live data reports that
        // instead of a paywall.
        if (!_host.LiveDataEnabled)
        {
            throw new InvalidOperationException("Live data is not available in this app.");
        }

        // Only turning live on is gated; turning it off is always allowed, so a lapsed subscriber
        // can still stop live bars.
        if (on && !PremiumUnlocked)
        {
            throw new PaywallException("live");
        }

        IntradayDataProviders.Instance.EnableIntraday = on;
        _host.LiveBarPreferenceChanged(on);

        if (on)
        {
            lock (_liveLock)
            {
                // Forgetting what was pushed makes the next push resend every subscribed symbol's
                // current bar, so a page that just turned live on gets a full snapshot instead of
                // only later changes.
                _livePushed.Clear();
            }

            // Fire-and-forget so the toggle reply is not held up by the provider refresh; faults
            // in this task are not observed here.
            _ = Task.Run(() => { RefreshLiveBatchAndPush(); });
        }

        return new { enabled = on };
    }

    // --- live-bar push paths: the page's subscribed symbols are pushed as `liveBar` messages.

    /// <summary>Periodic re-probe while a page holds live subscriptions and nothing has been pushed yet.
    /// Runs on a thread-pool timer; <see cref="TearDownLivePush"/> stops it.</summary>
    private void OnLiveReprobe(object state)
    {
        try
        {
            if (!IntradayDataProviders.Instance.EnableIntraday)
            {
                return; // The kill switch turned off while pending — stay dormant until a toggle-on push.
            }

            lock (_liveLock)
            {
                // Re-probing is only for the startup gap: with nothing subscribed there is nothing
                // to fetch, and once any bar has been pushed the regular update and batch paths
                // take over.
                if (_liveSymbols.Count == 0 || _livePushed.Count != 0)
                {
                    return;
                }
            }

            PushLiveBars();
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "WebChart: live re-probe failed");
        }
    }

    /// <summary>
    /// The periodic batched-live refresh: while intraday is on and a live source exists, refresh the
    /// whole subscribed symbol set in ONE batch, then push diffs exactly like <see cref="OnLiveDataUpdated"/>.
    /// Faults surface as Debug logs here.
    /// </summary>
    private void OnLiveBatchTick(object state)
    {
        try
        {
            if (!IntradayDataProviders.Instance.EnableIntraday || !LiveBarCache.HasSource)
            {
                return;
            }

            RefreshLiveBatchAndPush();
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "WebChart: live batch tick failed");
        }
    }

    private void RefreshLiveBatchAndPush()
    {
        List<string> symbols;
        lock (_liveLock)
        {
            // Copy the set under the lock so the provider refresh and the push run without holding
            // _liveLock.
            symbols = [.. _liveSymbols];
        }

        if (symbols.Count > 0 && IntradayDataProviders.Instance.EnableIntraday && LiveBarCache.HasSource)
        {
            // One batched refresh for the whole subscribed set, skipped when there are no symbols,
            // intraday is off or no live source exists; the push below still runs so diffs and
            // clears still go out.
            LiveBarCache.Refresh(symbols);
        }

        PushLiveBars();
    }

    private void OnLiveDataUpdated(object sender, EventArgs e)
    {
        if (!IntradayDataProviders.Instance.EnableIntraday)
        {
            // Kill switch off: no bar state must remain — broadcast one liveCleared to the page, host-side.
            Log.Debug("WebChart: intraday off — broadcasting liveCleared");
            PostEvents([new { op = "liveCleared" }]);
            return;
        }

        PushLiveBars();
    }

    /// <summary>
    /// Reads the live bar for every subscribed symbol (<see cref="LocalApiEngine.TryGetLiveBar"/>) and
    /// pushes the ones whose OHLCV changed since the last push as `liveBar` wire messages. Diffing
    /// against <see cref="_livePushed"/> is what keeps this cheap: most ticks move no open bar.
    /// A symbol whose live bar disappeared is pushed once as cleared.
    /// </summary>
    private void PushLiveBars()
    {
        if (_core is null)
        {
            return;
        }

        List<string> pairs;
        lock (_liveLock)
        {
            pairs = [.. _liveSymbols];
        }

        if (pairs.Count == 0)
        {
            return;
        }

        var events = new List<object>();
        foreach (var key in pairs)
        {
            var symbol = key;

            LocalApiEngine.LiveBar bar;
            try
            {
                bar = LocalApiEngine.TryGetLiveBar(symbol);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "WebChart: live bar read failed for {Symbol}", symbol);
                // A failed read leaves the symbol's last pushed state alone; the page keeps its
                // previous bar and the next push retries.
                continue;
            }

            if (bar is null)
            {
                lock (_liveLock)
                {
                    // A clear is sent only for a symbol that had a bar pushed, so a symbol with no
                    // bar yet sends nothing and repeated misses send only one clear.
                    if (_livePushed.Remove(symbol))
                    {
                        events.Add(new { op = "liveBar", symbol, cleared = true });
                    }
                }

                continue;
            }

            // The tuple's value equality is the change test, so a bar whose five OHLCV fields all
            // match the last push counts as unchanged even if the provider returned a new object.
            var sig = (bar.Open, bar.High, bar.Low, bar.Close, bar.Volume);
            lock (_liveLock)
            {
                if (_livePushed.TryGetValue(symbol, out var prev) && prev.Equals(sig))
                {
                    continue; // Open bar unchanged since the last push — nothing new for the chart.
                }

                // Recorded before posting; if the post fails the push is torn down and this state
                // is cleared there.
                _livePushed[symbol] = sig;
            }

            events.Add(new { op = "liveBar", symbol, bar = SerializeLiveBar(bar) });
        }

        if (events.Count > 0)
        {
            PostEvents(events);
        }
    }

    /// <summary>
    /// Marshals a message batch onto the UI thread (the chart's own <see cref="SynchronizationContext"/>) and sends
    /// each as a wire message. A background-thread caller never posts directly; the hop is one Post per batch.
    /// When the marshal fails, the failure reads as a Debug log and the live push is torn down.
    /// </summary>
    private void PostEvents(List<object> events)
    {
        SynchronizationContext sync = _sync;
        try
        {
            // A caller already on the UI context posts inline; any other caller, or a null
            // context, is handled by the branch that fits it, and the whole batch crosses in one
            // Post.
            if (sync is not null && sync != SynchronizationContext.Current)
            {
                // Exceptions thrown later inside the posted callback are not caught by this try;
                // that callback has its own handler.
                sync.Post(_ => PostEventsOnUiThread(events), null);
            }
            else
            {
                PostEventsOnUiThread(events);
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "WebChart: live push marshal failed");
            TearDownLivePush();
        }
    }

    private void PostEventsOnUiThread(List<object> events)
    {
        CoreWebView2 core = _core;
        if (core is null)
        {
            return;
        }

        try
        {
            foreach (var ev in events)
            {
                core.PostWebMessageAsJson(JsonSerializer.Serialize(ev, ResponseJsonOptions));
            }
        }
        catch (Exception ex)
        {
            // WebView2 disposed between ticks (chart closed) — nothing to push to.
            Log.Debug(ex, "WebChart: live push dropped (WebView2 gone)");
            TearDownLivePush();
        }
    }

    /// <summary>
    /// Drops the live-push subscription once no page can receive it: unhooks the handler, stops the
    /// re-probe and batch timers and forgets the subscribed and pushed state.
    /// </summary>
    private void TearDownLivePush()
    {
        lock (_liveLock)
        {
            if (_liveHooked)
            {
                // _liveHooked guards the unhook, so a second teardown does not remove the handler
                // twice.
                IntradayDataProviders.Instance.DataUpdated -= OnLiveDataUpdated;
                _liveHooked = false;
            }

            _liveReprobe?.Dispose();
            _liveReprobe = null;

            _liveBatchTimer?.Dispose();
            _liveBatchTimer = null;

            // A new set replaces the old one instead of being cleared; copies that callers already
            // took under the lock stay as they were.
            _liveSymbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _livePushed.Clear();
        }
    }

    // --- chart image export (the page sends the rendered chart as base64 PNG) --------------------------

    private object CopyImageCore(string pngBase64)
    {
        byte[] bytes = DecodePng(pngBase64);
        if (bytes is null)
        {
            return new { ok = false, error = "No image data." };
        }

        using var ms = new MemoryStream(bytes);
        using var decoded = Image.FromStream(ms);
        // Image.FromStream needs its stream for the image's whole lifetime, so the Bitmap copy is
        // the one handed to the clipboard.
        using var image = new Bitmap(decoded); // copy out of the stream so it can be disposed
        // Clipboard.SetImage needs an STA thread, so this must run on the UI thread.
        Clipboard.SetImage(image);

        Log.Information("WebChart: copied chart image to clipboard ({W}x{H})", image.Width, image.Height);
        return new { ok = true };
    }

    private object SaveImageCore(string pngBase64, string suggestedName)
    {
        byte[] bytes = DecodePng(pngBase64);
        if (bytes is null)
        {
            return new { ok = false, error = "No image data." };
        }

        using var dialog = new SaveFileDialog
        {
            Title = "Save Chart Image",
            Filter = "PNG Image (*.png)|*.png",
            DefaultExt = "png",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = MakeSafeFileName(string.IsNullOrWhiteSpace(suggestedName) ? "chart" : suggestedName) + ".png",
        };

        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return new { ok = false, cancelled = true };
        }

        File.WriteAllBytes(dialog.FileName, bytes);
        Log.Information("WebChart: saved chart image to {Path} ({Bytes} bytes)", dialog.FileName, bytes.Length);
        return new { ok = true, path = dialog.FileName };
    }

    /// <summary>base64 → bytes, or null when the page sent nothing decodable.</summary>
    private static byte[] DecodePng(string pngBase64)
    {
        if (string.IsNullOrEmpty(pngBase64))
        {
            return null;
        }

        try
        {
            return Convert.FromBase64String(pngBase64);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>A chart title cleaned into a filesystem-safe base name (extension handled by
    /// the dialog). Invalid file-name characters are replaced and the result is capped at 120 characters.</summary>
    private static string MakeSafeFileName(string s)
    {
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            s = s.Replace(c, '_');
        }

        s = s.Trim();
        if (s.Length == 0)
        {
            // A title made only of whitespace would leave an empty base name, so the same default
            // as the caller's is used.
            s = "chart";
        }

        // Capped at 120 characters after trimming; for example a 150-character title keeps its
        // first 120 characters, and the extension is added after the cap.
        return s.Length > 120 ? s.Substring(0, 120) : s;
    }

    /// <summary>Writes the layout library document the page composed to a user-chosen file.</summary>
    private object ExportLibraryFileCore(string payloadJson, string suggestedName)
    {
        if (string.IsNullOrEmpty(payloadJson))
        {
            return new { ok = false, error = "Nothing to export." };
        }

        using var dialog = new SaveFileDialog
        {
            Title = "Export Layouts",
            Filter = "JalveVel layouts (*.erlayouts.json)|*.erlayouts.json|JSON (*.json)|*.json",
            DefaultExt = "erlayouts.json",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = MakeSafeFileName(string.IsNullOrWhiteSpace(suggestedName) ? "my-layouts" : suggestedName)
                       + ".erlayouts.json",
        };

        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return new { ok = false, cancelled = true };
        }

        // The page's payload is written as it is, without parsing; the extension and the overwrite
        // prompt are left to the dialog.
        File.WriteAllText(dialog.FileName, payloadJson);
        Log.Information("WebChart: exported layouts to {Path} ({Chars} chars)", dialog.FileName, payloadJson.Length);
        return new { ok = true, path = dialog.FileName };
    }

    /// <summary>Lets the user choose a folder of per-symbol price files and returns the folder
    /// together with its inspection result.</summary>
    private static object BrowseCsvFolderCore(string currentFolder)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose the folder that holds your price files (.txt or .csv, one file per symbol)",
            ShowNewFolderButton = false,
        };
        // Jump to the current choice rather than reopening at the dialog's own last location.
        if (!string.IsNullOrWhiteSpace(currentFolder) && Directory.Exists(currentFolder))
        {
            dialog.SelectedPath = currentFolder; // net48's dialog opens at SelectedPath
        }

        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return new { ok = false, cancelled = true };
        }

        return new { ok = true, path = dialog.SelectedPath, inspection = WorkspaceProviderConfig.InspectCsvFolder(dialog.SelectedPath) };
    }

    /// <summary>Reads a user-chosen layouts file and hands its parsed JSON back to the page.</summary>
    private object ImportLibraryFileCore()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Import Layouts",
            Filter = "JalveVel layouts (*.erlayouts.json;*.json)|*.erlayouts.json;*.json|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
        };

        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return new { ok = false, cancelled = true };
        }

        string content;
        JsonElement parsed;
        try
        {
            content = File.ReadAllText(dialog.FileName);
        }
        catch (Exception ex)
        {
            // The message from the IO exception goes back to the page as it is, so the user sees
            // why the file could not be read.
            return new { ok = false, error = "Could not read the file: " + ex.Message };
        }

        // Validate HERE, where the error can name the cause; the parsed element crosses the wire as JSON.
        try
        {
            // Any valid JSON is accepted, including a bare number or array; checking the shape of
            // the layout document is left to the page.
            parsed = JsonSerializer.Deserialize<JsonElement>(content);
        }
        catch (JsonException ex)
        {
            return new { ok = false, error = "Not a JSON file: " + ex.Message };
        }

        Log.Information("WebChart: read layouts import file {Path} ({Chars} chars)", dialog.FileName, content.Length);
        return new { ok = true, path = dialog.FileName, doc = parsed };
    }

    // --- catalog and account ops. Side effects that launch the browser go through the host.

    /// <summary>
    /// `openProfile(alias, postToken?)` → opens the profile page for the alias in the external browser.
    /// </summary>
    private object OpenProfileCore(string alias, string postToken)
    {
        alias = (alias ?? "").Trim().ToLowerInvariant();
        // Enforce the alias rule (2-30 [a-z0-9_]) before this is ever embedded in a URL.
        if (!System.Text.RegularExpressions.Regex.IsMatch(alias, "^[a-z0-9_]{2,30}$"))
        {
            throw new InvalidOperationException("Invalid profile alias.");
        }

        // The optional short token rides the deeplink.
        var url = DataUpdateStatusManager.baseAddress +
                  "details.aspx?ctx=gurulink&frm=chartcentral&to=" + Uri.EscapeDataString(alias);
        postToken = (postToken ?? "").Trim();
        // A token longer than 16 characters is dropped without a word and the link still opens,
        // just without it.
        if (postToken.Length > 0 && postToken.Length <= 16)
        {
            url += "&p=" + Uri.EscapeDataString(postToken);
        }

        _host.OpenExternalBrowser(url);
        return new { opened = true };
    }

    /// <summary>
    /// `accountStatus`: the signed-in identity, the licence and the recorded premium-data verdict.
    /// </summary>
    private object AccountStatusCore()
    {
        bool unlocked = Licenser.IsSubscriberSession;
        string licenseType = Licenser.License?.LicenseType ?? "None";
        string licensedTo = Licenser.TextLicensedTo;
        string username = Licenser.TextUsername;
        string subStatus = Licenser.TextSubscriptionStatus;

        return new
        {
            unlocked,
            licenseType,
            licensedTo,
            username,
            subStatus,
            premiumData = PremiumUnlocked,
            audience = UpgradeAudience,
            subscriptionEndDate = Licenser.License?.SubscriptionEndDate?.ToString("yyyy-MM-dd") ?? (string)null,
        };
    }

    private object AccountLoginCore(string username, string password)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
        {
            return new { ok = false, reason = "missing-credentials" };
        }

        var task = new TaskLogin(new AuthenticationCredentials(username.Trim(), password, false));
        task.TaskStart(null);
        var result = task.OutputResult;

        if (!result.Authenticated)
        {
            // With no authentication and no invalid-credential result, the failure is reported as
            // unreachable.
            return new { ok = false, reason = result.InvalidCredentials ? "invalid-credentials" : "unreachable" };
        }

        // The licence check runs on the newly established session; only a licensed result is saved
        // as a subscriber session, and the rest become free-account identities.
        if (SubscriberSession.IsLicensed(SubscriberSession.Establish(result)))
        {
            SubscriberSession.PersistSession(result, username.Trim());
            RaiseIdentityChanged();
            return AccountStatusCore();
        }

        // A free account: no licence is granted, but the free-account identity is established at once.
        SubscriberSession.EstablishFreeAccountSession(result, username.Trim());
        RaiseIdentityChanged();
        return AccountStatusCore();
    }

    private object DataStatusCore()
    {
        var m = DataUpdateStatusManager.Instance;
        bool updateAvailable = m.IsNewEodDataAvailable || m.IsNewPkgADataAvailable ||
                               m.IsNewPkgBDataAvailable || m.IsNewPkgGEDataAvailable;

        return new
        {
            hasData = File.Exists(PathResolver.LocalAppMasterUsaEodSnapshotFilename),
            masterUsaEod = m.IsNewEodDataAvailable,
            masterCan = m.IsNewPkgADataAvailable,
            masterIntl = m.IsNewPkgBDataAvailable,
            alpha = m.IsNewPkgGEDataAvailable,
            updateAvailable,
            checkDegraded = m.IsUpdateCheckDegraded,
            running = _dataUpdateRunning != 0,
            premiumData = PremiumUnlocked,
        };
    }

    /// <summary>`dataUpdate`: runs the data update and pushes `data.progress` events whenever the
    /// percentage changes.</summary>
    private async Task<object> DataUpdateCore()
    {
        // Captured by the Progress callback, which reports on the context that created it, so
        // repeats of one percentage are posted only once.
        int lastPercent = -1;
        var progress = new Progress<TaskProgressData>(p =>
        {
            if (p is null || p.PercentComplete == lastPercent)
            {
                return;
            }

            lastPercent = p.PercentComplete;
            PostEvents([new { op = "data.progress", percent = p.PercentComplete, text = p.CurrentText }]);
        });

        // False means another update holds the flag; the paywall exception from RunDataUpdateAsync
        // is not caught here and reaches the caller.
        if (!await RunDataUpdateAsync(progress))
        {
            return new { ok = false, alreadyRunning = true };
        }

        return new { ok = true, completed = true };
    }

    /// <summary>Runs one full data update (premium-gated); returns false when one is already running.</summary>
    internal static async Task<bool> RunDataUpdateAsync(IProgress<TaskProgressData> progress)
    {
        if (!PremiumUnlocked)
        {
            throw new PaywallException("premium-data");
        }

        // Exchange sets the flag and reads the old value in one atomic step, so only one caller
        // can go from 0 to 1; the premium check runs first, so a refused caller never touches the
        // flag.
        if (Interlocked.Exchange(ref _dataUpdateRunning, 1) == 1)
        {
            return false;
        }

        try
        {
            var m = DataUpdateStatusManager.Instance;
            // The check runs before and after the downloads, so the "new data" flags that
            // DataStatusCore reports reflect what is left once the update has finished.
            await m.DoUpdateCheck();
            await m.DownloadRequiredEODUpdates(progress);
            await m.DoPkgUpdates(progress, false);
            await m.DownloadSymbolListsAsync(progress);
            await m.DoUpdateCheck();
            // Not awaited, so the update reports completion without waiting for the alerts to be
            // evaluated.
            AlertEvaluator.EvaluateAsync("data-update", false, null);
            return true;
        }
        finally
        {
            // Reset in finally, so a failed download does not leave later updates locked out.
            Interlocked.Exchange(ref _dataUpdateRunning, 0);
        }
    }

    private object AccountLogoutCore()
    {
        Licenser.Logout();
        // The free licence replaces the old one after logout, so AccountStatusCore reports "Free"
        // and not a stale subscriber licence.
        Licenser.License = new LicenseFree();
        RaiseIdentityChanged();
        return AccountStatusCore();
    }

    private object OpenResubscribeCore(string feature)
    {
        feature = (feature ?? "").Trim().ToLowerInvariant();
        // Anything that fails the pattern falls back to "paywall", which keeps both the telemetry
        // key and the frm value within a known character set.
        if (!System.Text.RegularExpressions.Regex.IsMatch(feature, "^[a-z0-9-]{1,32}$"))
        {
            feature = "paywall";
        }

        UsageTelemetry.Count("resubscribe." + feature, 1L);
        string ctx = UpgradeAudience == "premium-renewal" ? "resubscribe-premiumdata" : "subscribe-chartcentral";
        _host.OpenExternalBrowser(DataUpdateStatusManager.baseAddress + "details.aspx?ctx=" + ctx +
                                  "&frm=" + Uri.EscapeDataString("chartcentral-" + feature));
        return new { opened = true };
    }

    private object OpenManageSubscriptionCore()
    {
        _host.OpenExternalBrowser(DataUpdateStatusManager.baseAddress + "Account/ManageSubscription");
        return new { opened = true };
    }

    private object DevRefreshLicenseCore()
    {
        return new { refreshed = true };
    }

    private object OpenVendorSignupCore(string ctx)
    {
        UsageTelemetry.Count("provider." + ctx, 1L);
        _host.OpenExternalBrowser(BrowserLauncher.GetRedirUrl(ctx, "chartcentral-providers"));
        return new { opened = true };
    }

    private object OpenSetupGuideCore()
    {
        _host.OpenExternalBrowser(DataUpdateStatusManager.baseAddress + "details.aspx?ctx=chartcentral-setup&frm=chartcentral");
        return new { opened = true };
    }

    private object OpenWhatsNewCore()
    {
        UsageTelemetry.Count("help.whatsnew", 1L);
        _host.OpenExternalBrowser(DataUpdateStatusManager.baseAddress + "details.aspx?ctx=chartcentral-whatsnew&frm=chartcentral");
        return new { opened = true };
    }

    private object OpenSupportCore()
    {
        UsageTelemetry.Count("help.support", 1L);
        _host.OpenExternalBrowser(BrowserLauncher.GetRedirUrl("viewsupportpage", "chartcentral-help"));
        return new { opened = true };
    }

    private object OpenAccountProfileCore()
    {
        _host.OpenExternalBrowser(DataUpdateStatusManager.baseAddress + "Account/UserProfile");
        return new { opened = true };
    }

    // ----- provider resolution for chart data -----
    // The requested provider falls back to the host's default override; an unavailable provider
    // yields an empty state instead of a provider.

    private ChartProviderChoice ResolveChartProvider(string providerName, string adjustment)
    {
        if (string.IsNullOrEmpty(providerName))
        {
            providerName = _host.DefaultProviderOverride;
        }

        var resolution = WorkspaceProviderConfig.Resolve(providerName);
        if (resolution.Unavailable)
        {
            return new ChartProviderChoice { Requested = resolution.Requested, Empty = EmptyState.From(resolution) };
        }

        PriceDataProvider provider = resolution.Provider;
        string adjustmentType = null;
        // Only the Norgate provider takes an adjustment; when none is asked for, the resolved
        // instance and its own adjustment type are kept.
        if (provider is NorgatePriceDataProvider)
        {
            if (!string.IsNullOrEmpty(adjustment))
            {
                provider = NorgateProviderPool.Get(adjustment);
            }

            adjustmentType = ((NorgatePriceDataProvider)provider).AdjustmentTypeString;
        }

        return new ChartProviderChoice { Provider = provider, Requested = resolution.Requested, Adjustment = adjustmentType };
    }

    private static bool RouteIntraday(ChartProviderChoice choice, string sessionChoice)
    {
        // The daily provider's name is read before it is replaced, and it is kept as IntradayVia
        // so that responses name the source the user picked.
        var resolution = WorkspaceProviderConfig.ResolveIntradaySource(choice.Provider.Name, sessionChoice);
        if (resolution.Unavailable)
        {
            choice.Empty = EmptyState.From(resolution);
            choice.Provider = null;
            choice.Adjustment = null;
            return false;
        }

        choice.IntradayVia = choice.Provider.Name;
        choice.Provider = resolution.Provider;
        choice.Adjustment = null;
        return true;
    }

    private static object EmptyBarsResponse(string requestedSymbol, ChartProviderChoice choice,
                                            JalveVel.Edge.Scripting.DataProvider.DataCycle requested)
    {
        UsageTelemetry.Count("provider.empty." + TelemetrySlug(choice.Empty.Kind), 1L);
        Log.Debug("WebChart getBars: {Symbol} period={Period} -> empty ({Kind}: {Reason})",
                  requestedSymbol, requested?.ToString() ?? "EOD", choice.Empty.Kind, choice.Empty.Reason);

        return new
        {
            symbol = requestedSymbol,
            provider = choice.IntradayVia ?? choice.Requested,
            adjustment = choice.Adjustment,
            period = requested?.ToString(),
            bars = Array.Empty<object>(),
            empty = choice.Empty,
        };
    }
}
