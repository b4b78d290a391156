using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using JalveVel.UI;

namespace JalveVel.Core;

/// <summary>
/// Usage telemetry. Coarse feature-level counters + environment/deployment facts,
/// periodically flushed to api/usage/report.
///
/// Rules:
///  - counter names only (a-z0-9.-, whitelist-validated), bounded in number
///  - batch only on a timer and on Stop() — never per user action
///  - identity = the install id passed to Start()
///  - Counters are snapshot-and-swapped atomically — a failed POST MERGES the
///    batch back, so events recorded during the in-flight POST are never lost
///  - kill switch: "disabled":true from the server → stop flushing for this process
///  - fire-and-forget; everything swallowed; no UI
/// </summary>
internal static class UsageTelemetry
{
    // Name shape for every emitted counter (whitelist).
    private static readonly Regex NameShape = new("^[a-z0-9.\\-]{1,64}$", RegexOptions.Compiled);

    // Cap distinct counter names so a bug can't mint unbounded names.
    private const int MaxDistinctNames = 200;

    // First flush shortly after startup; then every 30 minutes.
    private static readonly TimeSpan FirstFlushDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan FlushInterval = TimeSpan.FromMinutes(30);

    private static volatile bool _started;
    private static readonly object _gate = new();
    private static volatile bool _disabled;                // server kill switch

    private static string? _installId;
    private static string? _mode;
    private static string? _sessionId;
    private static int _sessionSeq;
    private static DateTime _sessionDay;                   // local date of the current session (day rollover)
    private static ConcurrentDictionary<string, long> _counters = new();
    private static DateTime _batchStartUtc;

    private static CancellationTokenSource? _cts;
    private static Task? _loop;

    private static readonly HttpClient _http = new()
    {
        BaseAddress = new(DataUpdateStatusManager.baseAddress),
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// Begin the session + flush loop. The flush loop runs on a pool thread.
    /// No-op without an install id or when already started.
    /// </summary>
    public static void Start(string installId, string mode)
    {
        // A blank or whitespace install id leaves telemetry off for the whole process, so Count
        // and Stop stay no-ops.
        if (_started || string.IsNullOrWhiteSpace(installId)) return;
        _installId = installId;
        _mode = mode ?? "";
        _sessionId = Guid.NewGuid().ToString("N");
        _sessionSeq = 0;
        _sessionDay = DateTime.Now.Date;
        _batchStartUtc = DateTime.UtcNow;
        // Set before the first Count below, since Count drops everything while _started is false.
        _started = true;

        Count("session.start");
        CountEnvironment();

        // Subscribed on each Start and never unsubscribed, so a Stop followed by Start adds the
        // handler again and counts each firing twice.
        AlertEvaluator.AlertsFired += OnAlertsFired;

        _cts = new CancellationTokenSource();
        // The loop captures this token; Stop cancels it, which ends the pending delay and the loop
        // through the swallowed exception.
        _loop = Task.Run(() => FlushLoopAsync(_cts.Token));
    }

    /// <summary>Stop flushing and send a final batch. Safe to call multiple times.</summary>
    public static void Stop()
    {
        if (!_started) return;
        // Cleared before the final flush so Count stops accepting new events during it; a second
        // Stop returns here.
        _started = false;
        try { _cts?.Cancel(); } catch { }
        // Bounded wait so shutdown is held up by at most 3 seconds even if the POST hangs; an
        // unsent batch is lost with the process.
        try { FlushAsync().Wait(TimeSpan.FromSeconds(3)); } catch { }
    }

    /// <summary>Bump a coarse counter. Name MUST be a constant-or-{category}-derived lowercase
    /// dot-separated token — never a symbol. Names failing the shape check are ignored.</summary>
    public static void Count(string name, long n = 1)
    {
        // Zero or negative amounts are dropped, so a zero alert count adds no "alert.fired" entry.
        if (!_started || _disabled || n <= 0) return;
        if (name == null || !NameShape.IsMatch(name)) return;   // whitelist
        var c = _counters;
        // Existing names keep counting once the cap is hit; only new names are refused. The check
        // and the add are not atomic, so concurrent callers can push the count slightly past 200.
        if (!c.ContainsKey(name) && c.Count >= MaxDistinctNames) return;  // bound growth
        c.AddOrUpdate(name, n, (_, v) => v + n);
    }

    private static void OnAlertsFired(System.Collections.Generic.IReadOnlyList<ChartAlertRecord>? fired)
        => Count("alert.fired", fired?.Count ?? 0);

    private static async Task FlushLoopAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(FirstFlushDelay, ct);
            // The kill switch is checked only between iterations; once set, the loop exits after
            // the current delay.
            while (!ct.IsCancellationRequested && !_disabled)
            {
                // Runs before the flush, so the day-rollover counters go into the batch sent
                // straight after.
                RollSessionOnNewDay();
                await FlushAsync();
                await Task.Delay(FlushInterval, ct);
            }
        }
        catch { /* swallowed */ }
    }

    /// <summary>A new local day starts a new session.</summary>
    private static void RollSessionOnNewDay()
    {
        var today = DateTime.Now.Date;
        // Compares local dates, so a clock or time-zone change can start a new session too.
        if (today == _sessionDay) return;
        _sessionDay = today;
        _sessionId = Guid.NewGuid().ToString("N");
        _sessionSeq = 0;
        // A sequence of 0 makes the next flush send even if no other counter moved.
        Count("session.day"); // next-day participation sentinel (daily-bucketed)
        CountEnvironment();
    }

    /// <summary>env.* counters: cheap, low-cardinality environment facts.</summary>
    private static void CountEnvironment()
    {
        if (EngineHost.IsNorgateAPIAvailable) Count("env.norgate");
    }

    private static async Task FlushAsync()
    {
        // Once disabled, counters are neither collected nor sent for the rest of the process.
        if (_disabled) return;

        // Atomic snapshot-and-swap: Count() may race this; a single atomic exchange on the
        // reference means increments land in exactly one of {old, new}.
        var batch = Interlocked.Exchange(ref _counters, new ConcurrentDictionary<string, long>());
        var batchStart = _batchStartUtc;
        // Reset now so events after the swap are dated to the next batch; the catch restores the
        // old start on failure.
        _batchStartUtc = DateTime.UtcNow;

        // Nothing to send after the first report → skip.
        if (batch.IsEmpty && _sessionSeq > 0) return;

        try
        {
            // Every environment lookup here runs inside the try, so a throwing property requeues
            // the batch the same way a failed POST does.
            var wireObj = new System.Collections.Generic.Dictionary<string, object?>
            {
                ["InstallGuid"] = _installId,
                ["MachineSID"] = SafeMachineSid(),
                ["SessionId"] = _sessionId,
                ["SessionSeq"] = _sessionSeq,
                ["AppVersion"] = VersionHelper.GetCurrentVersion().ToString(),
                ["Mode"] = _mode,
                ["ProInstalled"] = ProInstalled(),
                ["ProRunning"] = ProRunning(),
                ["TosConnected"] = JalveVel.RTD.TosRtdService.Instance.IsConnectedPassive,
                ["LicenseType"] = Licensing.Licenser.License?.LicenseType,
                ["IsTrial"] = Licensing.Licenser.IsTrial,
                ["PremiumUnlocked"] = Licensing.Licenser.AllowChartCentralPremium,
                ["HasActiveSubscription"] = Licensing.Licenser.HasActiveSubscription,
                ["SignedIn"] = Licensing.Licenser.IsSubscriberSession,
                ["UpdateChannel"] = FeatureGates.BetaChannel() ? "beta" : "stable",
                ["OsVersion"] = Environment.OSVersion.VersionString,
                ["IsDev"] = !Deployment.VelopackUpdater.IsInstalledApp,
                ["BatchStartUtc"] = batchStart.ToString("o"),
                ["BatchEndUtc"] = DateTime.UtcNow.ToString("o"),
                ["Counters"] = batch.ToDictionary(kv => kv.Key, kv => kv.Value)
            };

            // Account-linked field, capped at 5s so a hung identity call can't wedge the flush;
            // the report still goes out un-linked.
            var identityToken = await GetIdentityTokenCappedAsync();
            // Omitted rather than sent as null when the token is unavailable or timed out.
            if (identityToken != null) wireObj["IdentityToken"] = identityToken;

            // Encoded JSON, sent as a JSON string body.
            var wire = E.EW(JsonSerializer.Serialize(wireObj));

            // The encoded payload is wrapped in quotes by hand, so it must contain no quote or
            // backslash characters to stay a valid JSON string.
            using var content = new StringContent("\"" + wire + "\"", Encoding.UTF8, "application/json");
            var resp = await _http.PostAsync("api/usage/report", content);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"HTTP {(int)resp.StatusCode}");

            // Parse ONLY for the kill switch.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // Only a literal true disables; false, a string or a missing property leave reporting
            // on.
            if (doc.RootElement.TryGetProperty("disabled", out var dis) &&
                dis.ValueKind == JsonValueKind.True)
            {
                // The batch is not requeued here; those counts are dropped along with all later
                // ones.
                _disabled = true;
                return;
            }

            // Never advanced on failure or kill switch, so a retried batch keeps the same sequence
            // number.
            _sessionSeq++;  // only a 2xx response advances the sequence
        }
        catch
        {
            // Put the batch back; counts merge with whatever accrued during the POST.
            foreach (var kv in batch)
                _counters.AddOrUpdate(kv.Key, kv.Value, (_, v) => v + kv.Value);
            // Restored so the merged batch covers the whole span since the last successful send. A
            // parse failure on a 2xx reply also lands here, so a batch the server accepted can be
            // sent again.
            _batchStartUtc = batchStart;
        }
    }

    /// <summary>Subscriber identity token, capped at 5s: a hung call must not wedge the
    /// flush loop, and its hung task is abandoned.</summary>
    private static async Task<string?> GetIdentityTokenCappedAsync()
    {
        try
        {
            var mint = ChartShareClient.GetIdentityTokenAsync();
            var done = await Task.WhenAny(mint, Task.Delay(TimeSpan.FromSeconds(5)));
            // Awaiting the completed task rethrows its fault, which the catch turns into null.
            return done == mint ? await mint : null;
        }
        catch { return null; }
    }

    private static string SafeMachineSid()
    {
        try { return Licensing.Licenser.MachineSid ?? "Unknown"; }
        catch { return "Unknown"; }
    }

    /// <summary>Whether the Pro app is installed for this user.</summary>
    private static bool ProInstalled()
    {
        try
        {
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Checks only the per-user LocalApplicationData install path; an install elsewhere
            // reports false.
            return System.IO.File.Exists(System.IO.Path.Combine(localApp, "JalveVelPro", "current", "JalveVelPro.exe"));
        }
        catch { return false; }
    }

    private static bool ProRunning()
    {
        try
        {
            // GetProcessesByName returns OS process handles — dispose each.
            var procs = System.Diagnostics.Process.GetProcessesByName("JalveVelPro");
            foreach (var p in procs) p.Dispose();
            // Length is still readable after disposal; true means at least one process with that
            // name is running.
            return procs.Length > 0;
        }
        catch { return false; }
    }
}
