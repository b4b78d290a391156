using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using JalveVel.UI;
using JalveVel.Core;
using Velopack;

namespace JalveVel.ChartCentral;

internal static class Program {
    internal static readonly Serilog.Core.LoggingLevelSwitch LogLevelSwitch =
        new Serilog.Core.LoggingLevelSwitch(Serilog.Events.LogEventLevel.Information);

    internal static void ApplyLogLevel(string name) {
        // Matching is case-insensitive. null or any unknown name falls back to Information.
        LogLevelSwitch.MinimumLevel = name?.ToLowerInvariant() switch {
            "verbose" => Serilog.Events.LogEventLevel.Verbose,
            "debug" => Serilog.Events.LogEventLevel.Debug,
            _ => Serilog.Events.LogEventLevel.Information
        };
    }
    internal static string DisplayVersion { get; } = ComputeDisplayVersion();

    // Default Velopack feed; ERCHARTCENTRAL_UPDATE_URL overrides it.
    private const string DefaultUpdateFeedUrl =
        "https://updates.example/chartcentral";

    /// <summary>Human-readable update channel for the tray (set by the background check).</summary>
    internal static volatile string? UpdateChannelStatus;
    internal static volatile string? InstalledVersionText;

    private static System.Windows.Forms.Timer? _alertEvalTimer;
    private static bool _lastEodDataFlag;

    [STAThread]
    static void Main() {
        // Velopack needs to see the hook args on a cold (first) launch to
        // finish installation — must run before any window is up.
        VelopackApp.Build().Run();

        // Daily log files, size-capped (1 GiB per file), shared-safe, 14 files kept.
        string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalveVel", "ChartCentral", "logs");
        ApplyLogLevel(ShellPrefs.LogLevel);
        Serilog.Log.Logger = new Serilog.LoggerConfiguration()
            .MinimumLevel.ControlledBy(LogLevelSwitch)
            .WriteTo.File(Path.Combine(logDir, "chart-central-.log"),
                Serilog.Events.LogEventLevel.Verbose,
                "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1_073_741_824, rollingInterval: Serilog.RollingInterval.Day,
                shared: true, retainedFileCountLimit: 14)
            .CreateLogger();
        Serilog.Log.Information("Chart Central starting, version {Version}, log level {Level}",
            typeof(Program).Assembly.GetName().Version, LogLevelSwitch.MinimumLevel);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Serilog.Log.Error(e.ExceptionObject as Exception, "Chart Central: unhandled exception");

        // Make the Norgate Data API loadable before anything provider-bound touches it.
        if (JalveVel.Edge.DataProviders.NorgateApiAssemblyResolve.IsNorgateDataApiAvailable) {
            JalveVel.Edge.DataProviders.NorgateApiAssemblyResolve.LoadUnresolvedAssemblies();
            EngineHost.IsNorgateAPIAvailable = true;
        }
        Serilog.Log.Information("Norgate Data API available: {Available}", EngineHost.IsNorgateAPIAvailable);
        // The SpreadsheetGear license must be set before any workbook is created. Without its
        // resource the start logs the failure and goes on.
        try { SpreadsheetGear.Factory.SetSignedLicense(JalveVel.Core.TaskPS.getps()["sgk"]); }
        catch (Exception ex) { Serilog.Log.Warning(ex, "SpreadsheetGear license not set"); }
        EstablishStartupLicense();

        ApplicationConfiguration.Initialize();

        // Make sure the WinForms synchronization context is installed before
        // anything captures it.
        Application.ThreadException += (_, e) =>
            Serilog.Log.Error(e.Exception, "Chart Central: UI thread exception");
        // Install the WinForms context explicitly if none is current yet. EngineHost.UIContext
        // below captures whatever is current at this point.
        if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext) {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }
        // The engine marshals back to the UI thread through this context.
        EngineHost.UIContext = SynchronizationContext.Current;
        int uiThreadId = Environment.CurrentManagedThreadId;
        // Capture the UI thread id once. The check compares against this id on every call, without
        // needing a control handle.
        EngineHost.IsUiThreadCheck = () => Environment.CurrentManagedThreadId == uiThreadId;

        // 0 means the EULA was never accepted. Raising the accepted version number here makes
        // every user who accepted an older version see the dialog again.
        if (ShellPrefs.EulaAcceptedVersion < 1) {
            using (var eula = new EulaDialog()) {
                if (eula.ShowDialog() != DialogResult.OK) {
                    Serilog.Log.Information("EULA declined — exiting");
                    // Flush before returning, because the normal shutdown path at the end of Main
                    // is skipped.
                    Serilog.Log.CloseAndFlush();
                    return;
                }
            }
            ShellPrefs.EulaAcceptedVersion = 1;
            Serilog.Log.Information("EULA v{Version} accepted", 1);
        }

        // Restore saved windows.
        var slots = WindowRegistry.Load();
        Serilog.Log.Information("Chart Central opening {Count} window(s): {Slots}",
            slots.Count, string.Join(", ", slots.Select(s => s.Id)));
        StartBackgroundUpdateCheck();
        StartChartAlerts();
        TrayNotifier.Start();
        StartDataUpdateNotifications();
        // Poll for new end-of-day data announcements.
        _ = Task.Run(() => DataUpdateStatusManager.Instance.RunPollingLoopAsync());
        JalveVel.Edge.DataProviders.IntradayDataProviders.Instance.EnableIntraday = true;
        UsageTelemetry.Start(ShellPrefs.InstallId, "standalone");
        // The message loop ends only when ExitThread is called. Closing the last window alone does
        // not end it.
        Application.Run(new MultiWindowContext(slots.Select(s => new MainForm(s.Id, s))));
        UsageTelemetry.Stop();
        TrayNotifier.Stop();
        // This runs after the message loop returns, so the update hand-off happens once per
        // process, not once per window close.
        ApplyPendingUpdateOnExit();
        Serilog.Log.Information("Chart Central exited");
        Serilog.Log.CloseAndFlush();
    }

    private static string ComputeDisplayVersion() {
        // 26.0.15+abc123ef -> 26.0.15
        var assembly = typeof(Program).Assembly;
        string? informational = assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational)) {
            // plus > 0 keeps a leading '+' string whole. For example, "26.0.15+abc123ef" becomes
            // "26.0.15", and "26.0.15" is returned unchanged.
            int plus = informational.IndexOf('+');
            return plus > 0 ? informational.Substring(0, plus) : informational;
        }
        return assembly.GetName().Version?.ToString(3) ?? "?";
    }

    private static Task _startupSessionResume = Task.CompletedTask;
    internal static Task StartupSessionResume => _startupSessionResume;

    private static void EstablishStartupLicense() {
        // Must run before any window is created: windows check the license as they start.
        JalveVel.Licensing.AccountApiClient.ClientProductName = "ChartCentral";
        // Start every run on the free license. The resume task and the serial-key branch below may
        // replace it. Windows opened in the meantime see the free baseline.
        JalveVel.Licensing.Licenser.License = new JalveVel.Licensing.LicenseFree();
        if (JalveVel.Licensing.Licenser.IsAuthenticationPreferenceLoginDialog() &&
            JalveVel.Licensing.Licenser.HasStoredSession) {
            // The resume runs in the background so that window creation does not wait for the
            // network. The update check awaits StartupSessionResume before choosing a channel.
            _startupSessionResume = Task.Run(() => {
                try {
                    var result = JalveVel.Licensing.SubscriberSession.TryResume(out var outcome);
                    if (result == JalveVel.Licensing.SubscriberSession.ResumeResult.Resumed ||
                        result == JalveVel.Licensing.SubscriberSession.ResumeResult.ResumedFromCache) {
                        Serilog.Log.Information("Subscriber session resumed ({Result})", result);
                        // Charts opened before this completed ran against the free
                        // baseline — tell them the identity changed.
                        JalveVel.UI.ChartWorkspaceBridge.RaiseIdentityChanged();
                    } else {
                        Serilog.Log.Information("Session resume: {Result} — running as free", result);
                    }
                } catch (Exception ex) {
                    Serilog.Log.Warning(ex, "Session resume failed — running as free");
                }
            });
        } else if (!JalveVel.Licensing.Licenser.IsAuthenticationPreferenceStartupChoice() &&
                   JalveVel.Licensing.Licenser.HasFullSerialKeyLicense()) {
            JalveVel.Licensing.Licenser.License = new JalveVel.Licensing.LicensePermanentFull();
            Serilog.Log.Information("Licensed via the machine's serial-key license document");
        }
    }

    /// <summary>Alert evaluation: when new EOD data is announced, once an hour, and
    /// live during the session.</summary>
    private static void StartChartAlerts() {
        Core.DataUpdateStatusManager.Instance.OnDataStatusUpdate += (_, args) => {
            // Only on the rising edge of the new-data flag.
            bool edge = args.IsNewEodDataAvailable && !_lastEodDataFlag;
            _lastEodDataFlag = args.IsNewEodDataAvailable;
            if (edge) AlertEvaluator.EvaluateAsync("data-refresh", false, null);
        };
        // 3,600,000 ms is one hour. The WinForms timer ticks on the UI thread that created it.
        _alertEvalTimer = new System.Windows.Forms.Timer { Interval = 3_600_000 };
        _alertEvalTimer.Tick += (_, _) => AlertEvaluator.EvaluateAsync("hourly", false, null);
        _alertEvalTimer.Start();
        AlertEvaluator.StartLiveWatch();
        // First pass seeds the known set without firing — don't replay history.
        AlertEvaluator.EvaluateAsync("startup", true, null);
    }

    private static bool _lastEodToastFlag;
    private static DateTime _lastEodToastUtc = DateTime.MinValue;

    /// <summary>Tray nudge when new end-of-day data is announced (edge-triggered,
    /// throttled); clicking it starts the data update.</summary>
    private static void StartDataUpdateNotifications() {
        Core.DataUpdateStatusManager.Instance.OnDataStatusUpdate += (_, args) => {
            // A false announcement re-arms the toast. The next true one can then show again,
            // subject to the six-hour throttle below.
            if (!args.IsNewEodDataAvailable) { _lastEodToastFlag = false; return; }
            if (_lastEodToastFlag) return;
            if (!Licensing.Licenser.AllowChartCentralPremium) return;
            // Throttle by wall-clock time, measured in UTC. If a toast was shown at 09:00 and the
            // flag re-arms, it stays quiet until 15:00. A non-premium license never sets the flag,
            // so it does not consume the throttle.
            if (DateTime.UtcNow - _lastEodToastUtc < TimeSpan.FromHours(6)) return;
            _lastEodToastFlag = true; _lastEodToastUtc = DateTime.UtcNow;
            Serilog.Log.Information("New EOD data announced — offering the download from the tray");
            TrayNotifier.Show("New market data is ready", "Click to download the latest JalveVel EOD data.",
                15_000, () => StartDataUpdate("tray notification"));
        };
    }

    /// <summary>Run the shared data update pipeline from the tray.</summary>
    internal static void StartDataUpdate(string source) {
        Serilog.Log.Information("Data update started from the {Source}", source);
        TrayNotifier.Show("Downloading market data",
            "This can take a few minutes. Chart Central will let you know when it finishes.", 8000);
        _ = Task.Run(async () => {
            try {
                string? lastText = null;
                var started = await ChartWorkspaceBridge.RunDataUpdateAsync(
                    new Progress<JalveVel.Core.TaskProgressData>(p => {
                        // Log only when the progress text changes, so repeated reports of the same
                        // step do not flood the log.
                        if (!string.IsNullOrEmpty(p?.CurrentText) && p.CurrentText != lastText) {
                            lastText = p.CurrentText;
                            Serilog.Log.Information("Data update: {Text}", p.CurrentText);
                        }
                    }));
                // false means another update was already running and this request was not started.
                // It is not an error.
                if (!started) {
                    Serilog.Log.Information("Tray data update skipped — one is already running");
                    TrayNotifier.Show("Update already running", "Chart Central is already downloading data.", 6000);
                    return;
                }
                Serilog.Log.Information("Tray-initiated data update completed");
                TrayNotifier.Show("Market data updated", "Your charts are up to date.", 8000);
            } catch (Exception ex) {
                Serilog.Log.Warning(ex, "Tray-initiated data update failed");
                TrayNotifier.Show("Data update failed", ex.Message + " — try Workspace → Update data in a Chart Central window.", 12000);
            }
        });
    }

    private static UpdateManager? _pendingUpdateManager;
    private static UpdateInfo? _pendingUpdate;

    /// <summary>Hand a downloaded update to the Velopack updater when the app
    /// exits — this runs after Application.Run returns rather than on each
    /// window close.</summary>
    private static void ApplyPendingUpdateOnExit() {
        if (_pendingUpdate == null) return;
        try {
            // Velopack waits for this process to exit, then applies the staged release silently.
            // restart: false means the app is not relaunched afterwards. Failures are only logged,
            // so shutdown always continues to the final log flush.
            _pendingUpdateManager!.WaitExitThenApplyUpdates(_pendingUpdate, silent: true, restart: false);
            Serilog.Log.Information("Update {Version} will be applied now (app exiting)",
                _pendingUpdate.TargetFullRelease.Version);
        } catch (Exception ex) {
            Serilog.Log.Warning(ex, "Could not hand off the pending update to the updater on exit");
        }
    }

    /// <summary>
    /// Checks for updates once the startup session resume has settled, then once
    /// an hour. Download happens immediately; the update applies on exit via
    /// <see cref="ApplyPendingUpdateOnExit"/> — no surprise restarts mid-session.
    /// </summary>
    private static void StartBackgroundUpdateCheck() {
        string feedUrl = Environment.GetEnvironmentVariable("ERCHARTCENTRAL_UPDATE_URL");
        if (string.IsNullOrWhiteSpace(feedUrl)) feedUrl = DefaultUpdateFeedUrl;
        var interval = TimeSpan.FromHours(1);

        _ = Task.Run(async () => {
            UpdateManager mgr;
            try {
                mgr = new UpdateManager(feedUrl);
            } catch (Exception ex) {
                // Feed URL errored at construction — quiet skip, never a crash.
                Serilog.Log.Information("Updater disabled (feed {Feed}): {Message}", feedUrl, ex.Message);
                return;
            }
            if (!mgr.IsInstalled) {
                Serilog.Log.Information("Update check skipped — not a Velopack install (dev run)");
                UpdateChannelStatus = "dev run, no updates";
                return;
            }
            InstalledVersionText = mgr.CurrentVersion?.ToString();
            // Wait out the startup session resume so the channel below reflects
            // the resolved license instead of racing it.
            try { await _startupSessionResume; } catch { }
            // The channel is fixed per UpdateManager, so each iteration builds a
            // fresh manager with ExplicitChannel set from the current license state.
            string? loggedChannel = null, lastFailure = null;
            while (true) {
                try {
                    bool beta = FeatureGates.BetaChannel();
                    string channel = beta ? "beta" : "win";
                    UpdateChannelStatus = beta ? "beta channel" : "stable channel";
                    if (channel != loggedChannel) {
                        Serilog.Log.Information("Update channel: {Channel} (installed {Version})",
                            beta ? "beta" : "stable", mgr.CurrentVersion);
                        loggedChannel = channel;
                    }
                    // Each pass builds a fresh manager, because the channel is fixed once a
                    // manager exists. A license change that flips FeatureGates.BetaChannel
                    // therefore takes effect on the next hourly pass.
                    var channelMgr = new UpdateManager(feedUrl,
                        new UpdateOptions { ExplicitChannel = channel });
                    var update = await channelMgr.CheckForUpdatesAsync();
                    if (update != null) {
                        Serilog.Log.Information("Update {Version} available on channel {Channel} — downloading",
                            update.TargetFullRelease.Version, channel);
                        await channelMgr.DownloadUpdatesAsync(update);
                        // Stash the manager alongside the update — applying on exit needs it.
                        _pendingUpdateManager = channelMgr;
                        _pendingUpdate = update;
                        Serilog.Log.Information("Update {Version} downloaded; will be applied when the app exits",
                            update.TargetFullRelease.Version);
                        MainForm.AnnounceStagedUpdate(update.TargetFullRelease.Version.ToString());
                        // Once a release is staged, the loop ends, so no further checks or
                        // downloads run in this process. A newer release published later is picked
                        // up on the next launch.
                        break;
                    }
                    Serilog.Log.Debug("Update check: up to date ({Version})", mgr.CurrentVersion);
                    lastFailure = null;
                } catch (Exception ex) {
                    // Log at Information only when the error changes; repeats go to Debug.
                    if (ex.Message != lastFailure) {
                        lastFailure = ex.Message;
                        Serilog.Log.Information("Update check failed (feed {Feed}): {Message}", feedUrl, ex.Message);
                    } else {
                        Serilog.Log.Debug("Update check failed again (feed {Feed}): {Message}", feedUrl, ex.Message);
                    }
                }
                // The one-hour delay runs after failures as well, so a broken feed is retried at
                // most once an hour.
                await Task.Delay(interval);
            }
        });
    }
}

/// <summary>
/// Hosts the restored <see cref="MainForm"/> windows; the message loop runs
/// until ExitThread is called.
/// </summary>
internal sealed class MultiWindowContext : ApplicationContext {
    public MultiWindowContext(IEnumerable<MainForm> forms) {
        // Windows are shown as soon as the context is built, before the message loop starts.
        foreach (var f in forms) f.Show();
    }
}

/// <summary>Desktop-wide shell preferences (close action), consumer-local.</summary>
internal static class ShellPrefs {
    private static string PrefsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalveVel", "ChartCentral", "shell.json");

    private sealed class Model {
        public string? CloseAction { get; set; } // "tray" | "exit" | null
        public string? LogLevel { get; set; }    // "Information" | "Debug" | "Verbose"
        public string? InstallId { get; set; }   // anonymous telemetry id, minted once
        public int EulaAcceptedVersion { get; set; } // 0 = not yet accepted
        public bool? LiveBars { get; set; }      // the page's live-bar toggle
        public List<string>? DismissedPrompts { get; set; }
    }

    private static Model? _model;
    private static Model Load() {
        // The model is loaded once and cached. A later edit to the file on disk is not seen until
        // restart.
        if (_model != null) return _model;
        try {
            if (File.Exists(PrefsFile)) _model = System.Text.Json.JsonSerializer.Deserialize<Model>(File.ReadAllText(PrefsFile));
        } catch (Exception ex) { Serilog.Log.Warning(ex, "ChartCentral: shell prefs unreadable — using defaults"); }
        // A missing file, unreadable JSON, or the literal "null" all yield a default model. The
        // defaults are not saved until a setter writes them.
        return _model ?? (_model = new Model());
    }
    private static void Save() {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(PrefsFile)!);
            // Save writes the whole cached model, so every setter persists all fields, not just
            // the one it changed.
            File.WriteAllText(PrefsFile, System.Text.Json.JsonSerializer.Serialize(Load(),
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        } catch (Exception ex) { Serilog.Log.Warning(ex, "ChartCentral: shell prefs save failed"); }
    }

    /// <summary>null = not chosen yet.</summary>
    public static bool? CloseToTray {
        get => Load().CloseAction switch { "tray" => true, "exit" => false, _ => null };
        // null clears the choice. It is written back as "not chosen", which is different from
        // "exit".
        set { Load().CloseAction = value == null ? null : value == true ? "tray" : "exit"; Save(); }
    }

    public static string LogLevel {
        get => Load().LogLevel ?? "Information";
        set { Load().LogLevel = value; Save(); }
    }
    public static int EulaAcceptedVersion {
        get => Load().EulaAcceptedVersion;
        set { Load().EulaAcceptedVersion = value; Save(); }
    }

    public static bool? LiveBars {
        get => Load().LiveBars;
        set { Load().LiveBars = value; Save(); }
    }

    /// <summary>The prompt keys the user dismissed ("don't show again").</summary>
    public static IReadOnlyList<string> DismissedPrompts => Load().DismissedPrompts ?? new List<string>();
    public static void DismissPrompt(string key) {
        var list = Load().DismissedPrompts ??= new List<string>();
        if (!list.Contains(key)) { list.Add(key); Save(); }
    }
    public static void ResetPrompts() { Load().DismissedPrompts = null; Save(); }

    /// <summary>Anonymous install id for usage telemetry, created once.</summary>
    public static string InstallId {
        get {
            var model = Load();
            if (string.IsNullOrWhiteSpace(model.InstallId)) {
                // Format "N" gives 32 hex digits without dashes. The id is saved at once so the
                // same id is reused on later runs.
                model.InstallId = Guid.NewGuid().ToString("N");
                Save();
            }
            return model.InstallId;
        }
    }
}

/// <summary>Saved window layout.</summary>
internal sealed class WindowSlot {
    public string? Id { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    public bool Maximized { get; set; }
    public int Dpi { get; set; }
}

/// <summary>
/// Resident-mode notifier: the tray icon and menu, plus the app's channel for
/// reaching the user outside a window (alerts, data-update results).
/// </summary>
internal static class TrayNotifier {
    private static NotifyIcon? _icon;
    private static Control? _marshal;
    private static bool _residentBalloonShown;
    // Click action of the current balloon (e.g. starting a data update).
    private static Action? _balloonAction;

    public static bool ExitRequested { get; private set; }

    /// <summary>Mark an explicit exit requested from the app's own UI.</summary>
    public static void RequestExit() => ExitRequested = true;

    public static void Start() {
        _marshal = new Control();
        // Forcing the handle here binds the marshal control to the thread that calls Start, which
        // is the UI thread. BeginInvoke needs that handle.
        _marshal.CreateControl(); // marshal target for cross-thread balloons

        var menu = new ContextMenuStrip();
        // Disabled status line showing the running build and update channel.
        var status = new ToolStripMenuItem { Enabled = false };
        menu.Items.Add(status);
        menu.Items.Add(new ToolStripSeparator());

        // Re-read the text just before the menu draws so it tracks whatever the
        // background update check resolved.
        menu.Opening += (_, __) => {
            // The Velopack-reported version wins. Before the check sets it, or on a dev run, the
            // assembly's display version is shown.
            string v = Program.InstalledVersionText ?? Program.DisplayVersion;
            status.Text = $"Chart Central {v} — {Program.UpdateChannelStatus ?? "checking channel…"}";
        };

        // Bold = the tray icon's default action — double-clicking the icon runs the same path.
        var reopen = menu.Items.Add("Open Chart Central");
        reopen.Font = new System.Drawing.Font(reopen.Font, System.Drawing.FontStyle.Bold);
        reopen.Click += (_, _) => ReopenOrFocus();
        var updateData = new ToolStripMenuItem("Update data now");
        updateData.Click += (_, _) => Program.StartDataUpdate("tray menu");
        menu.Items.Add(updateData);
        // Subscribers only, and newer data waiting says so in the item text.
        menu.Opening += (_, _) => {
            // The enabled state and the text are recomputed on every open, so license or data
            // changes show up without rebuilding the menu.
            updateData.Enabled = Licensing.Licenser.AllowChartCentralPremium;
            updateData.Text = Core.DataUpdateStatusManager.Instance.IsNewEodDataAvailable
                ? "Update data now (new data available)" : "Update data now";
        };
        menu.Items.Add(new ToolStripSeparator());

        // Toggles persist immediately. Checked unless the user explicitly chose
        // close-window-exits-the-app (CloseToTray == false).
        var keepRunning = new ToolStripMenuItem("Keep running when window closes") { CheckOnClick = true, Checked = ShellPrefs.CloseToTray == true || ShellPrefs.CloseToTray == null };
        keepRunning.Click += (_, _) => ShellPrefs.CloseToTray = keepRunning.Checked;
        menu.Items.Add(keepRunning);

        var logLevel = new ToolStripMenuItem("Log level");
        foreach (string name in new[] { "Information", "Debug", "Verbose" }) {
            var item = new ToolStripMenuItem(name) {
                Checked = ShellPrefs.LogLevel.Equals(name, StringComparison.OrdinalIgnoreCase)
            };
            item.Click += (_, _) => {
                ShellPrefs.LogLevel = name;
                Program.ApplyLogLevel(name);
                foreach (ToolStripMenuItem sibling in logLevel.DropDownItems)
                    sibling.Checked = sibling == item;
                Serilog.Log.Information("ChartCentral: log level set to {Level}", name);
            };
            logLevel.DropDownItems.Add(item);
        }
        menu.Items.Add(logLevel);

        menu.Items.Add(new ToolStripSeparator());
        var exitItem = menu.Items.Add("Exit");
        exitItem.Click += (_, _) => Exit();

        _icon = new NotifyIcon {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath)!,
            Text = "Chart Central by JalveVel",
            Visible = true,
            ContextMenuStrip = menu
        };
        _icon.BalloonTipClicked += (_, _) => {
            // Exchange takes the action and clears it, so a balloon's handler runs at most once.
            // Clicking a balloon without a handler reopens the window instead.
            var action = Interlocked.Exchange(ref _balloonAction, null);
            (action ?? ReopenOrFocus)();
        };
        _icon.DoubleClick += (_, _) => ReopenOrFocus();
        // Desktop notifications for alerts that fired on-the-fly.
        AlertEvaluator.AlertsFired += fired => {
            if (fired == null || fired.Count == 0) return;
            string text = fired.Count == 1
                ? $"{fired[0].Symbol} {fired[0].Trigger?.Detail ?? "alert triggered"}"
                : $"{fired.Count} alerts triggered — open Chart Central to review.";
            Show("Price alert", text, 12_000);
        };
    }

    /// <summary>
    /// Shows a tray balloon. An optional handler runs when the user clicks the balloon.
    /// </summary>
    public static void Show(string title, string text, int timeoutMs = 10_000, Action? onClick = null) {
        // Always marshal onto the tray's own UI thread.
        OnUi(() => {
            // Each new balloon replaces the previous click action, and a null onClick clears it. A
            // click on an older balloon therefore runs the newest balloon's action.
            Interlocked.Exchange(ref _balloonAction, onClick);
            _icon?.ShowBalloonTip(timeoutMs, title, text, ToolTipIcon.Info);
        });
    }

    public static void NoteResident() {
        // First time only: explain that closing the window doesn't exit the app.
        if (_residentBalloonShown) return;
        _residentBalloonShown = true;
        Show("Chart Central is still running", "Alerts stay live in the background. Double-click the tray icon to reopen, right-click to exit.", 8000);
    }

    private static void ReopenOrFocus() {
        // Focus the first live window rather than opening duplicates. Restore a minimized window
        // first, because Activate alone does not restore it.
        var open = Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => !f.IsDisposed);
        if (open != null) {
            if (open.WindowState == FormWindowState.Minimized) {
                open.WindowState = FormWindowState.Normal;
            }
            open.Activate();
        } else {
            // With no window open, every saved slot is reopened, not just one.
            foreach (var slot in WindowRegistry.Load())
                new MainForm(slot.Id, slot).Show();
        }
    }

    /// <summary>Close every open window, then end the process.</summary>
    private static void Exit() {
        ExitRequested = true;
        // Snapshot before closing: each Close() changes OpenForms.
        var forms = Application.OpenForms.OfType<MainForm>().Where(f => !f.IsDisposed).ToList();
        // With no windows open, only the tray keeps the loop alive, so end it directly.
        if (forms.Count == 0) {
            Application.ExitThread();
            return;
        }
        foreach (var form in forms) form.Close();
    }

    public static void Stop() {
        if (_icon != null) {
            // Hide the icon before disposing it, so that it does not stay in the tray after exit.
            _icon.Visible = false;
            _icon.Dispose();
            _icon = null;
        }
    }

    private static void OnUi(Action action) {
        try {
            // If the handle is missing, for example before Start or after shutdown, the
            // notification is silently dropped.
            if (_marshal != null && _marshal.IsHandleCreated) _marshal.BeginInvoke(action);
        } catch (Exception ex) {
            // Race at shutdown only — never fatal for notifications.
            Serilog.Log.Debug(ex, "ChartCentral: tray marshal failed");
        }
    }
}
