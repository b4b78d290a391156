using JalveVel.Edge.DataProviders;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalveVel.UI;

/// <summary>
/// Workspace-wide data provider configuration: which provider new charts use by default and where
/// the ASCII (CSV) folder lives. Persisted at <see cref="ChartCentralPaths.Providers"/>. On first
/// run (no config file) Norgate Data becomes the default when installed and ready; otherwise the
/// default is derived: JalveVel if its data files are present, otherwise Yahoo — so first launch
/// just works on any machine.
/// </summary>
internal static class WorkspaceProviderConfig
{
    private static string ConfigFile => ChartCentralPaths.Providers;

    /// <summary>
    /// Effective CSV root folder: the folder is owned by the Settings → Data providers dialog.
    /// Returns the configured folder while it exists; none when unset or gone.
    /// </summary>
    public static string? CsvFolder
    {
        get
        {
            string? folder = Config().AsciiFolder;
            return string.IsNullOrEmpty(folder) || !Directory.Exists(folder) ? null : folder;
        }
    }

    /// <summary>
    /// Whether the configured CSV (ASCII) data folder holds symbol — the trust signal for
    /// CSV-sourced symbols that are not in any tracked universe. False when no folder is
    /// configured or its file listing cannot be read.
    /// </summary>
    public static bool CsvFolderHasSymbol(string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol))
            return false;
        try
        {
            // WorkspaceAscii returns null when no usable folder is set, and == true turns that
            // null into false.
            return WorkspaceAscii()?.HasSymbol(symbol) == true;
        }
        catch (Exception ex)
        {
            // Unreadable configured folder → no CSV signal; the symbol may still be tracked via
            // the core engine — callers union the two.
            Log.Debug(ex, "ChartCentral: CSV folder lookup failed for {Symbol}", symbol);
        }
        return false;
    }

    /// <summary>
    /// Drops the cached CSV provider so the next <see cref="WorkspaceAscii"/> call re-reads the
    /// configured folder — used after the folder is edited or repaired in the providers dialog.
    /// The provider's per-file profile cache must not outlive a rewrite of the folder's files.
    /// </summary>
    public static void ResetCsvProvider()
    {
        lock (_cfgLock)
            _workspaceAscii = null;
        CsvFileProfile.ClearCache();
    }

    private static WorkspaceProviderConfig.ProviderConfig? _cfg;
    private static ASCIIFilesPriceDataProvider? _workspaceAscii;
    /// <summary>
    /// Provider name auto-selected on this run's first launch (Norgate found). Surfaced once
    /// through <see cref="GetProviderConfig"/> so the UI can explain the choice; reset to null
    /// after that so it shows a single time.
    /// </summary>
    private static string? _autoSelectedPending;

    private const string ProviderNameEreod = "JalveVel";
    private sealed class ProviderConfig
    {
        public string? DefaultProvider { get; set; }
        public string? AsciiFolder { get; set; }
        public bool AsciiFirstRowIsHeader { get; set; } = true;
        public string? AlpacaKeyId { get; set; }
        public string? AlpacaSecretProtected { get; set; } // base64 of DPAPI-protected secret
        // Schwab OAuth: a registered API app + a 7-day rotating refresh token. An access token
        // is memory-only, re-minted on demand.
        public string? SchwabAppKey { get; set; }
        public string? SchwabAppSecretProtected { get; set; }
        public string? SchwabRefreshTokenProtected { get; set; }
        public DateTime? SchwabRefreshObtainedUtc { get; set; } // UTC; anchors the 7-day window
        /// <summary>Preferred live source (<see cref="LiveBarCache"/>) or null = automatic.</summary>
        public string? LiveBarSource { get; set; }
        /// <summary>
        /// Intraday bar source, globally: a provider name (Yahoo/Alpaca/Schwab) or
        /// <see cref="IntradayAsk"/>. Null = never chosen → the chart modal ASKS per chart. An
        /// unavailable choice REFUSES with an honest notice rather than substituting another source.
        /// </summary>
        public string? IntradayProvider { get; set; }
    }

    /// <summary>Stored value meaning "ask per chart" (vs. null = unset, same answer).</summary>
    public const string IntradayAsk = "ask";

    /// <summary>
    /// The configured default provider, or the derived one: JalveVel when its data is present,
    /// otherwise Yahoo.
    /// </summary>
    public static string EffectiveDefaultName()
    {
        ProviderConfig cfg = Config();
        if (!string.IsNullOrWhiteSpace(cfg.DefaultProvider))
            return cfg.DefaultProvider;
        return EreodAvailable() ? ProviderNameEreod : "Yahoo";
    }

#nullable disable
    // Outcome of resolving a provider name: the provider, or a refusal with its reason and kind.
    public sealed class Resolution
    {
        public PriceDataProvider Provider;
        public string Requested;
        public bool Unavailable; // no silent substitution
        public string Reason;
        public string Kind; // reconnect / provider-unavailable / needs-intraday-source
        public PriceDataProvider ProviderOrThrow()
        {
            PriceDataProvider p = Provider;
            if (p == null) throw new InvalidOperationException(Reason ?? Requested + " is not available");
            return p;
        }
    }
#nullable restore

    /// <summary>
    /// Resolve what the workspace means without mutating the defaults. Null/blank means the
    /// effective default; explicit unavailable names are refused rather than silently replaced
    /// by another provider.
    /// </summary>
    public static Resolution Resolve(string requestedName)
    {
        Config();
        // A blank request is resolved to the effective default before the readiness check, so the
        // Requested field on a refusal always names a concrete provider.
        string name = string.IsNullOrWhiteSpace(requestedName)
            ? EffectiveDefaultName() : requestedName.Trim();
        PriceDataProvider p = TryGetReady(name);
        if (p != null)
            return new Resolution { Provider = p, Requested = name };
        string reason = DescribeUnavailable(name);
        Log.Warning("ChartCentral: provider {Requested} unavailable — refusing (no substitution): {Reason}",
            name, reason);
        // Schwab's 7-day sign-in is the one recoverable-but-repetitive unavailability: only a
        // user sign-in fixes it — the client renders this kind as a reconnect card.
        return new Resolution
        {
            Requested = name, Unavailable = true, Reason = reason,
            Kind = IsSchwabExpired(name) ? "reconnect" : "provider-unavailable",
        };
    }

    /// <summary>True for Schwab when a connection exists but its sign-in expired/was revoked.</summary>
    private static bool IsSchwabExpired(string name)
        => string.Equals(name, "Schwab", StringComparison.OrdinalIgnoreCase)
           && SchwabAuth.HasCredentials && SchwabAuth.DeadReason != null;

    /// <summary>
    /// One honest sentence for why a provider cannot serve this chart, so a refused study names
    /// its state rather than a blank error.
    /// </summary>
    public static string DescribeUnavailable(string requested)
    {
        bool Is(string n) => string.Equals(requested, n, StringComparison.OrdinalIgnoreCase);

        if (Is("ASCII Files") || Is("ASCII") || Is("CSV"))
        {
            string? folder = Config().AsciiFolder;
            if (string.IsNullOrEmpty(folder))
                return "CSV files: no folder has been chosen";
            if (!Directory.Exists(folder))
                return "CSV folder not found: " + folder;
            // When no layout inspection has recorded a problem yet, a generic read failure is
            // reported.
            return "CSV files: " + (_asciiLayoutProblem ?? "the folder could not be read");
        }
        if (Is("Norgate Data"))
        {
            if (!NorgateApiAssemblyResolve.IsNorgateDataApiAvailable)
                return "Norgate Data needs the Norgate Data Updater (NDU) on this computer";
            return "Norgate Data is not serving data right now — is the Norgate Data Updater (NDU) running?";
        }
        if (Is(ProviderNameEreod))
            return "JalveVel end-of-day data has not been downloaded on this computer";
        if (Is("HGSI"))
            return "HGSI database not found on this computer";
        if (Is("Alpaca"))
            return "Alpaca is not connected — add your API key under Data providers";
        if (Is("Schwab"))
        {
            if (!SchwabAuth.HasCredentials)
                return "Schwab is not connected — set it up under Data providers";
            if (SchwabAuth.DeadReason != null)
                return "Schwab sign-in has expired";
            return "Schwab is not connected";
        }
        if (Providers.GetDataProviderByGlobalName(requested) == null)
            return "'" + requested + "' is not a data provider on this computer";
        return requested + " is not available on this computer";
    }

    /// <summary>
    /// Intraday-capable providers actually serviceable on this machine/account, in choice order —
    /// the Settings dropdown and the chart modal offer exactly these, so a refused study never
    /// names an unusable source.
    /// </summary>
    public static List<string> IntradaySourceChoices()
    {
        var names = new List<string>();
        if (TryGetReady("Yahoo") != null)
            names.Add("Yahoo");
        if (JalveVel.Core.FeatureGates.ByoIntradayProvidersExposed())
        {
            if (AlpacaPriceDataProvider.HasCredentials && TryGetReady("Alpaca") != null)
                names.Add("Alpaca");
            if (SchwabAuth.IsUsable && TryGetReady("Schwab") != null)
                names.Add("Schwab");
        }
        return names;
    }

    /// <summary>
    /// Configured intraday source for the transport: a provider name, or null = ask per chart
    /// (the client modal). Never auto-resolved here — asking is the product behavior.
    /// </summary>
    public static string IntradayProviderSetting => Config().IntradayProvider;

    /// <summary>
    /// Persists the global intraday source from the Settings dropdown. Null/blank = ask per
    /// chart; any non-blank value must be serviceable NOW (an honest refusal otherwise).
    /// </summary>
    public static object SetIntradayProvider(string source)
    {
        string chosen = string.IsNullOrWhiteSpace(source) ? null : source.Trim();
        // Both null and "ask" mean ask per chart. "ask" in any casing is stored as the constant,
        // so an explicit choice stays distinguishable from never having chosen.
        if (chosen != null && !string.Equals(chosen, IntradayAsk, StringComparison.OrdinalIgnoreCase))
        {
            // Only sources that are serviceable at this moment are accepted, so a source that is
            // temporarily down cannot be saved.
            string match = IntradaySourceChoices().FirstOrDefault(
                n => string.Equals(n, chosen, StringComparison.OrdinalIgnoreCase));
            if (match == null)
                throw new InvalidOperationException(
                    "'" + chosen + "' cannot serve intraday bars on this computer.");
            chosen = match; // canonical casing
        }
        else if (chosen != null)
        {
            chosen = IntradayAsk; // explicit "ask per chart"
        }
        lock (_cfgLock)
        {
            var cfg = Config();
            cfg.IntradayProvider = chosen;
            Save(cfg);
        }
        Log.Information("ChartCentral: intraday source set to {Source}", chosen ?? "(ask)");
        JalveVel.Core.UsageTelemetry.Count(
            "intraday.source." + (chosen ?? IntradayAsk).ToLowerInvariant().Replace(' ', '-'));
        return new { intradaySource = chosen, intradayChoices = IntradaySourceChoices() };
    }

    /// <summary>
    /// The intraday provider for a miss, or a refusal. A session choice (the modal's picked
    /// source) wins over the stored setting. Explicit choices REFUSE honestly when unavailable —
    /// never substituted; no choice at all asks the client to pick one.
    /// </summary>
    public static Resolution ResolveIntradaySource(string chartProviderName, string sessionChoice)
    {
        string configured = string.IsNullOrWhiteSpace(sessionChoice)
            ? IntradayProviderSetting : sessionChoice.Trim();
        if (configured != null && !string.Equals(configured, IntradayAsk, StringComparison.OrdinalIgnoreCase))
        {
            PriceDataProvider p = TryGetReady(configured);
            // A source that is ready but has no intraday bars is refused just like an unavailable
            // one. Another source is never tried.
            if (p != null && p.SupportsIntraday)
                return new Resolution { Provider = p, Requested = configured };
            string reason = p == null ? DescribeUnavailable(configured)
                : configured + " has no intraday bars";
            Log.Warning("ChartCentral: intraday source {Source} unavailable — refusing (no substitution): {Reason}",
                configured, reason);
            // Same recoverable-but-repetitive case as the daily refusal: an expired Schwab
            // sign-in gets the reconnect card on both refusal paths.
            return new Resolution { Requested = configured, Unavailable = true, Reason = reason,
                Kind = IsSchwabExpired(configured) ? "reconnect" : "provider-unavailable" };
        }
        // No usable source → let the client ASK.
        return new Resolution { Requested = chartProviderName, Unavailable = true, Kind = "needs-intraday-source",
            Reason = chartProviderName + " has no intraday bars" };
    }

    /// <summary>
    /// Configuration shown by UI: effective default + Norgate availability + ASCII folder.
    /// </summary>
    public static object GetProviderConfig()
    {
        ProviderConfig cfg = Config();
        string autoNote;
        lock (_cfgLock)
        {
            autoNote = _autoSelectedPending;
            // The value is read and cleared under one lock, so only one caller receives the
            // auto-selection note.
            _autoSelectedPending = null; // shown once
        }
        var np = Providers.GetDataProviderByGlobalName("Norgate Data") as NorgatePriceDataProvider;
        // Bring-your-own account providers are listed only while the feature gate exposes them.
        bool byoVisible = JalveVel.Core.FeatureGates.ByoIntradayProvidersExposed();
        var list = new List<object>
        {
            Describe(ProviderNameEreod, "JalveVel end-of-day data", EreodAvailable(),
                "Included with JalveVel PRO data downloads."),
        };
        // HGSI is listed only where its database is found on THIS computer, hidden entirely
        // where it is not instead of shown as a dead option.
        if (HgsiAvailable())
            list.Add(Describe("HGSI", "HGSI database", true,
                "Found automatically when HGSI is installed."));
        list.AddRange(new object[]
        {
            new
            {
                name = "Norgate Data", displayName = "Norgate Data",
                available = NorgateApiAssemblyResolve.IsNorgateDataApiAvailable,
                note = "Needs the Norgate Data Updater (NDU) on this computer.", custom = false,
                adjustmentTypes = new[] { "TotalReturn", "CapitalSpecial", "Capital", "None" },
                adjustmentType = np?.AdjustmentTypeString ?? "TotalReturn",
            },
            // Yahoo is ALWAYS present, so a machine whose default falls back to Yahoo
            // always sees the provider it resolved.
            Describe("Yahoo", "Yahoo Finance", true, "Free online data — no setup needed."),
        });
        if (byoVisible)
        {
            list.Add(Describe("Alpaca", "Alpaca",
                AlpacaPriceDataProvider.HasCredentials,
                "US stocks & ETFs with intraday bars, from your own free Alpaca account."));
            list.Add(Describe("Schwab", "Schwab",
                SchwabAuth.IsUsable,
                "Real-time US stocks & ETFs, from your own Schwab account."));
        }
        list.Add(new
        {
            name = "ASCII Files", displayName = "CSV files",
            available = !string.IsNullOrEmpty(cfg.AsciiFolder) && Directory.Exists(cfg.AsciiFolder),
            note = "One file per symbol in a folder you choose.",
            custom = true, // true → the UI shows the Settings folder payload
            folder = cfg.AsciiFolder ?? "",
            firstRowIsHeader = cfg.AsciiFirstRowIsHeader,
        });
        return new
        {
            enabled = true,
            defaultProvider = EffectiveDefaultName(),
            autoSelected = autoNote,
            alpaca = (byoVisible ? AlpacaStatus() : null), // account housekeeping, like liveBar
            schwab = (byoVisible ? SchwabStatus() : null), // account housekeeping, like liveBar
            liveBarSource = cfg.LiveBarSource,             // null = automatic (live-bar panel)
            liveBarChoices = LiveBarSourceChoices(),
            intradaySource = cfg.IntradayProvider,         // mandatory dropdown; null/"ask" = per chart
            intradayChoices = IntradaySourceChoices(),
            providers = list.ToArray(),
        };
    }

    /// <summary>
    /// The provider-settings payload for one named provider: the same `config` shape the client
    /// Settings reads (its `adjustmentType` field for the Norgate price adjustment, its
    /// `available` for the staleness signal), instead of rebroadcasting the full catalog.
    /// </summary>
    public static object GetSingleProviderConfig(string globalName)
    {
        // Only Norgate has a single-provider payload; any other name throws.
        if (globalName != "Norgate Data")
            throw new InvalidOperationException("No single-provider config for '" + globalName + "'.");
        var np = Providers.GetDataProviderByGlobalName("Norgate Data") as NorgatePriceDataProvider;
        return new
        {
            enabled = false, // no default-provider dropdown in this reply
            defaultProvider = "Norgate Data",
            providers = new object[]
            {
                new
                {
                    name = "Norgate Data", displayName = "Norgate Data",
                    available = NorgateApiAssemblyResolve.IsNorgateDataApiAvailable,
                    note = "Needs the Norgate Data Updater (NDU) on this computer.", custom = false,
                    adjustmentTypes = new[] { "TotalReturn", "CapitalSpecial", "Capital", "None" },
                    adjustmentType = np?.AdjustmentTypeString ?? "TotalReturn",
                },
            },
        };
    }

    /// <summary>
    /// Applies the default provider name and ASCII folder chosen in the Data providers dialog.
    /// </summary>
    public static object SetProviderConfig(string defaultProvider, string asciiFolder, bool asciiFirstRowIsHeader)
    {
        lock (_cfgLock)
        {
            var cfg = Config();
            if (!string.IsNullOrWhiteSpace(defaultProvider))
            {
                // whichever provider the client sent is in charge.
                PriceDataProvider? p =
                    Providers.GetDataProviderByGlobalName(defaultProvider.Trim());
                if (p == null)
                    throw new InvalidOperationException("Unknown data provider '" + defaultProvider + "'.");
                // The provider's own Name is stored instead of the text the client sent, so casing
                // and whitespace are normalized. An unknown name throws before anything is saved.
                // A blank name leaves the current default unchanged.
                cfg.DefaultProvider = p.Name;
            }
            // The folder is always overwritten, so a blank value clears a previously set folder.
            cfg.AsciiFolder = string.IsNullOrWhiteSpace(asciiFolder) ? null : asciiFolder.Trim();
            cfg.AsciiFirstRowIsHeader = asciiFirstRowIsHeader;
            Save(cfg);
            _cfg = cfg;
            // The profile cache is not cleared here; ResetCsvProvider does that.
            _workspaceAscii = null; // rebuild lazily with the new folder
        }
        Log.Information("ChartCentral: providers set — default={Default} asciiFolder={Folder}",
            EffectiveDefaultName(), Config().AsciiFolder ?? "(none)");
        return GetProviderConfig();
    }

    /// <summary>One provider entry of the settings payload.</summary>
    private static object Describe(string name, string displayName, bool available, string note)
        => new { name, displayName, available, note, custom = false };

    /// <summary>Decrypts and applies stored Alpaca credentials (startup + after set).</summary>
    private static void ApplyAlpacaCredentials(ProviderConfig cfg)
    {
        if (string.IsNullOrEmpty(cfg.AlpacaKeyId) || string.IsNullOrEmpty(cfg.AlpacaSecretProtected))
            return;
        try
        {
            byte[] blob = Convert.FromBase64String(cfg.AlpacaSecretProtected);
            string secret = System.Text.Encoding.UTF8.GetString(
                System.Security.Cryptography.ProtectedData.Unprotect(
                    blob, null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            AlpacaPriceDataProvider.SetCredentials(cfg.AlpacaKeyId, secret);
            // Registration runs only after the decrypt succeeded. A blob protected for another
            // Windows user or machine throws and falls into the warning below.
            Providers.Instance.LoadFromConfiguration(); // register it once it has credentials
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ChartCentral: stored Alpaca key cannot be decrypted on this machine — re-enter it in the providers dialog");
        }
    }

    /// <summary>Saves Alpaca API keys (secret DPAPI-protected), loads them into the credential store.</summary>
    public static object SetAlpacaKeys(string keyId, string secret)
    {
        if (string.IsNullOrWhiteSpace(keyId) || string.IsNullOrWhiteSpace(secret))
            throw new InvalidOperationException("Both the API key ID and the secret key are required.");
        keyId = keyId.Trim();
        secret = secret.Trim();
        lock (_cfgLock)
        {
            var cfg = Config();
            cfg.AlpacaKeyId = keyId;
            cfg.AlpacaSecretProtected = Convert.ToBase64String(
                System.Security.Cryptography.ProtectedData.Protect(
                    System.Text.Encoding.UTF8.GetBytes(secret), null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser));
            Save(cfg);
            _cfg = cfg;
        }
        AlpacaPriceDataProvider.SetCredentials(keyId, secret);
        Providers.Instance.LoadFromConfiguration();
        Log.Information("ChartCentral: Alpaca credentials saved ({KeyId})", MaskKeyId(keyId));
        JalveVel.Core.UsageTelemetry.Count("provider.alpaca-connected");
        return AlpacaStatus();
    }

    /// <summary>Removes the stored Alpaca keys from this computer.</summary>
    public static object ClearAlpacaKeys()
    {
        lock (_cfgLock)
        {
            var cfg = Config();
            cfg.AlpacaKeyId = null;
            cfg.AlpacaSecretProtected = null;
            Save(cfg);
            _cfg = cfg;
        }
        AlpacaPriceDataProvider.SetCredentials(null, null);
        Providers.Instance.LoadFromConfiguration();
        Log.Information("ChartCentral: Alpaca credentials cleared");
        return AlpacaStatus();
    }

    /// <summary>Current Alpaca connection state, without exposing the secret.</summary>
    public static object AlpacaStatus()
    {
        ProviderConfig cfg = Config();
        string? keyHint = !string.IsNullOrEmpty(cfg.AlpacaKeyId) ? MaskKeyId(cfg.AlpacaKeyId)
            : (AlpacaPriceDataProvider.HasCredentials ? "(environment)" : null);
        return new
        {
            connected = AlpacaPriceDataProvider.HasCredentials,
            keyHint,
        };
    }

    /// <summary>Live test of the stored keys (one small daily-bars request). UI button.</summary>
    public static object TestAlpaca()
    {
        if (!AlpacaPriceDataProvider.HasCredentials)
            return new { ok = false, message = "No Alpaca key configured." };
        var p = Providers.GetDataProviderByGlobalName("Alpaca") as AlpacaPriceDataProvider;
        if (p == null)
            return new { ok = false, message = "Alpaca provider is not available." };
        DateTime? last = p.GetLastDate();
        if (last == null)
            return new { ok = false, message = "Alpaca returned no data — check the key (paper-account keys work; see the log for details)." };
        string plan = p.HasRealtimeSip() == true
            ? "paid data plan — real-time consolidated market data"
            : "free data plan — real-time IEX, consolidated data on a 15-minute delay";
        return new { ok = true, message = $"Connected ({plan}). Latest daily bar {last:yyyy-MM-dd}." };
    }

    private static string MaskKeyId(string keyId)
        => keyId.Length > 5 ? keyId[..2] + "…" + keyId[^3..] : "•••";

    /// <summary>Re-persists the rotated refresh token (SchwabAuth.RefreshTokenUpdated hook).</summary>
    private static void PersistSchwabRefreshToken(string refreshToken, DateTime obtainedUtc)
    {
        lock (_cfgLock)
        {
            // This reads _cfg directly instead of calling Config(), because this hook can fire
            // while Config() is still loading. If nothing is loaded yet, or no Schwab app is set,
            // the token is not written.
            var cfg = _cfg;
            if (cfg == null || string.IsNullOrEmpty(cfg.SchwabAppKey))
                return;
            cfg.SchwabRefreshTokenProtected = Protect(refreshToken);
            cfg.SchwabRefreshObtainedUtc = obtainedUtc;
            Save(cfg);
        }
        Log.Information("ChartCentral: Schwab refresh token persisted (good until {Expires:yyyy-MM-dd HH:mm}Z)",
            obtainedUtc.AddDays(7));
    }

    /// <summary>Decrypts and applies stored Schwab credentials (startup + after the keys set).</summary>
    private static void ApplySchwabCredentials(ProviderConfig cfg)
    {
        if (string.IsNullOrEmpty(cfg.SchwabAppKey) || string.IsNullOrEmpty(cfg.SchwabAppSecretProtected))
            return;
        try
        {
            string secret = Unprotect(cfg.SchwabAppSecretProtected);
            string? refresh = string.IsNullOrEmpty(cfg.SchwabRefreshTokenProtected)
                ? null : Unprotect(cfg.SchwabRefreshTokenProtected);
            SchwabAuth.SetCredentials(cfg.SchwabAppKey, secret, refresh,
                cfg.SchwabRefreshObtainedUtc ?? default);
            // Providers are registered only when a refresh token exists. App keys alone cannot
            // serve data until the user signs in.
            if (refresh != null)
                Providers.Instance.LoadFromConfiguration();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ChartCentral: stored Schwab credentials cannot be decrypted on this machine — set up Schwab again in the providers dialog");
        }
    }

    /// <summary>
    /// Live bar sources offered by the provider panel: the live bar cache's sources, plus
    /// thinkorswim when it is installed.
    /// </summary>
    public static List<string> LiveBarSourceChoices()
    {
        // A copy is made so that adding thinkorswim does not change the cache's list.
        var names = new List<string>(LiveBarCache.SourceNames());
        if (IntradayTOSDataProvider.IsInstalled)
            names.Add("thinkorswim");
        return names;
    }

    /// <summary>Persists the preferred live bar source. Null/blank = automatic.</summary>
    public static object SetLiveBarSource(string source)
    {
        string? chosen = string.IsNullOrWhiteSpace(source) ? null : source.Trim();
        // The match ignores case, but the value is stored as the user typed it, not in the
        // canonical casing.
        if (chosen != null && !LiveBarSourceChoices().Any(
                n => string.Equals(n, chosen, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("'" + chosen + "' is not an available live bar source.");
        lock (_cfgLock)
        {
            var cfg = Config();
            cfg.LiveBarSource = chosen;
            Save(cfg);
        }
        LiveBarCache.Preference = chosen;
        JalveVel.Core.UsageTelemetry.Count("live.source." + (chosen ?? "auto").ToLowerInvariant());
        return new { liveBarSource = chosen, liveBarChoices = LiveBarSourceChoices() };
    }

    /// <summary>Saves the Schwab API app keys; clears a rotated token IF the app changed.</summary>
    public static object SetSchwabKeys(string appKey, string appSecret)
    {
        if (string.IsNullOrWhiteSpace(appKey) || string.IsNullOrWhiteSpace(appSecret))
            throw new InvalidOperationException("Both the Client ID and the Client Secret are required.");
        appKey = appKey.Trim();
        appSecret = appSecret.Trim();
        string? keepRefresh = null;
        DateTime keepObtained = default;
        lock (_cfgLock)
        {
            var cfg = Config();
            // The comparison is ordinal and case-sensitive, so a re-entry that differs only in
            // case counts as a new app and drops the stored sign-in.
            if (!string.Equals(cfg.SchwabAppKey, appKey, StringComparison.Ordinal))
            {
                cfg.SchwabRefreshTokenProtected = null; // a new app gets a fresh grant
                cfg.SchwabRefreshObtainedUtc = null;
            }
            else if (!string.IsNullOrEmpty(cfg.SchwabRefreshTokenProtected))
            {
                // The same app keeps its existing grant. A token that can no longer be decrypted,
                // for example under another Windows user, is dropped so the user signs in again
                // instead of failing on every load.
                try { keepRefresh = Unprotect(cfg.SchwabRefreshTokenProtected); keepObtained = cfg.SchwabRefreshObtainedUtc ?? default; }
                catch { cfg.SchwabRefreshTokenProtected = null; cfg.SchwabRefreshObtainedUtc = null; }
            }
            cfg.SchwabAppKey = appKey;
            cfg.SchwabAppSecretProtected = Protect(appSecret);
            Save(cfg);
            _cfg = cfg;
        }
        // SetCredentials is called outside the lock with the plain-text secret; only the protected
        // form is persisted.
        SchwabAuth.SetCredentials(appKey, appSecret, keepRefresh, keepObtained);
        Providers.Instance.LoadFromConfiguration();
        Log.Information("ChartCentral: Schwab app credentials saved ({AppKey})", MaskKeyId(appKey));
        return SchwabStatus();
    }

    /// <summary>Finishes the Schwab sign-in from the redirect URL the user pasted back.</summary>
    public static object CompleteSchwabConnect(string redirectUrl)
    {
        string? error = SchwabAuth.ExchangeAuthCode(redirectUrl);
        if (error != null)
            return new { ok = false, message = "Schwab sign-in failed: " + error };
        Providers.Instance.LoadFromConfiguration();
        JalveVel.Core.UsageTelemetry.Count("provider.schwab-connected");
        return new { ok = true, message = "Connected to Schwab.", schwab = SchwabStatus() };
    }

    /// <summary>Removes the stored Schwab app keys and sign-in from this computer.</summary>
    public static object ClearSchwab()
    {
        lock (_cfgLock)
        {
            var cfg = Config();
            cfg.SchwabAppKey = null;
            cfg.SchwabAppSecretProtected = null;
            cfg.SchwabRefreshTokenProtected = null;
            cfg.SchwabRefreshObtainedUtc = null;
            Save(cfg);
            _cfg = cfg;
        }
        SchwabAuth.SetCredentials(null, null, null, default);
        Providers.Instance.LoadFromConfiguration();
        Log.Information("ChartCentral: Schwab credentials cleared");
        return SchwabStatus();
    }

    /// <summary>Current Schwab connection state, without exposing the secret or tokens.</summary>
    public static object SchwabStatus()
    {
        ProviderConfig cfg = Config();
        bool configured = !string.IsNullOrEmpty(cfg.SchwabAppKey) || SchwabAuth.HasCredentials;
        string? keyHint = !string.IsNullOrEmpty(cfg.SchwabAppKey) ? MaskKeyId(cfg.SchwabAppKey)
            : (SchwabAuth.HasCredentials ? "(environment)" : null);
        DateTime? expires = SchwabAuth.RefreshTokenExpiresUtc;
        double? daysLeft = expires.HasValue
            ? Math.Max(0d, Math.Round((expires.Value - DateTime.UtcNow).TotalDays, 1))
            : null;
        return new
        {
            configured,
            connected = SchwabAuth.IsUsable && SchwabAuth.HasCredentials,
            keyHint,
            callbackUrl = SchwabAuth.CallbackUrl,
            daysLeft,
            deadReason = SchwabAuth.DeadReason,
        };
    }

    /// <summary>Live test of the Schwab connection (one small daily-bars request). UI button.</summary>
    public static object TestSchwab()
    {
        if (!SchwabAuth.HasCredentials)
            return new { ok = false, message = "Schwab is not connected — sign in first." };
        if (!SchwabAuth.IsUsable)
            return new { ok = false, message = "Schwab needs a fresh sign-in (weekly reconnect)." };
        var p = Providers.GetDataProviderByGlobalName("Schwab") as SchwabPriceDataProvider;
        if (p == null)
            return new { ok = false, message = "Schwab provider is not available." };
        DateTime? last = p.GetLastDate();
        if (last == null)
            return new { ok = false, message = "Schwab returned no data — see the log for details." };
        return new { ok = true, message = $"Connected (real-time consolidated data). Latest daily bar {last:yyyy-MM-dd}." };
    }

    private static string Protect(string value)
        => Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(value), null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser));

    private static string Unprotect(string base64Blob)
        => System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
            Convert.FromBase64String(base64Blob), null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser));

    /// <summary>Loads persisted config and registers any account provider that has credentials.</summary>
    public static void EnsureLoaded()
        => Config();

    #region Persistence

    private static readonly object _cfgLock = new();

    static WorkspaceProviderConfig()
    {
        // A rotated refresh token must outlive this process.
        SchwabAuth.RefreshTokenUpdated += PersistSchwabRefreshToken;
    }

    private static ProviderConfig Config()
    {
        lock (_cfgLock)
        {
            // Fast path only: the lock is released before the file is read, so two threads can
            // both load on first use. The later one still adopts whichever config was stored first
            // through the ??= below.
            if (_cfg != null) return _cfg;
        }
        ProviderConfig? cfg = null;
        bool hadFile = false;
        try
        {
            hadFile = File.Exists(ConfigFile);
            if (hadFile)
                cfg = System.Text.Json.JsonSerializer.Deserialize<ProviderConfig>(File.ReadAllText(ConfigFile));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ChartCentral: provider config unreadable — using defaults");
        }
        // First run (no config file): Norgate Data when installed and ready; otherwise the
        // default stays derived. A Norgate choice is persisted immediately so it stays stable
        // and visible even after Norgate is later uninstalled.
        if (cfg == null && !hadFile)
            cfg = FirstRunConfig();

        // Register saved account credentials (decrypt here).
        if (cfg != null)
        {
            // Credentials are applied before _cfg is published. Decrypt failures are only logged,
            // so the config still loads and the account provider stays unregistered.
            ApplyAlpacaCredentials(cfg);
            ApplySchwabCredentials(cfg);
            LiveBarCache.Preference = cfg.LiveBarSource; // persisted stream choice
        }

        lock (_cfgLock)
        {
            // ??= keeps a config another thread already published, so every caller shares one
            // instance. Save paths mutate that shared object in place. When the file is missing,
            // unreadable or deserializes to null, an all-default config is used.
            _cfg ??= cfg ?? new ProviderConfig();
            return _cfg;
        }
    }

    private static ProviderConfig FirstRunConfig()
    {
        var cfg = new ProviderConfig();
        try
        {
            if (!NorgateApiAssemblyResolve.IsNorgateDataApiAvailable)
                return cfg; // not installed → the default stays derived
            // Installed but not serving yet: leave the default derived and persist nothing.
            if (TryGetReady("Norgate Data") == null)
            {
                Log.Information("ChartCentral: first run — Norgate Data installed but not ready; default stays derived");
                // Nothing is written, so hadFile stays false on the next launch and the
                // auto-select is tried again.
                return cfg; // persists nothing: the next run will retry and pick Norgate up
            }
            cfg.DefaultProvider = "Norgate Data";
            // The choice is saved at once. After that the file exists, so this first-run path
            // never runs again.
            Save(cfg);
            lock (_cfgLock) { _autoSelectedPending = "Norgate Data"; }
            Log.Information("ChartCentral: first run — Norgate Data found, set as the default provider");
            JalveVel.Core.UsageTelemetry.Count("provider.autoselected-norgate");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ChartCentral: first-run provider auto-select failed — using defaults");
            // Save may already have written the file; clearing the field here only affects the
            // in-memory copy for this run.
            cfg.DefaultProvider = null; // fall back to the derived preference
        }
        return cfg;
    }

    private static void Save(ProviderConfig cfg)
    {
        // The root folder is created first so that the very first save works on a fresh machine.
        // Write errors are not caught here and reach the caller.
        Directory.CreateDirectory(ChartCentralPaths.Root);
        File.WriteAllText(ConfigFile, System.Text.Json.JsonSerializer.Serialize(cfg,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    #endregion Persistence

    /// <summary>
    /// Gets the named provider if it can actually serve data right now; null otherwise (including
    /// when its backing data files are missing).
    /// </summary>
    public static PriceDataProvider? TryGetReady(string globalName)
    {
        try
        {
            // The CSV aliases go to the workspace folder provider and never to the global provider
            // registry.
            if (string.Equals(globalName, "ASCII Files", StringComparison.OrdinalIgnoreCase)
                || string.Equals(globalName, "ASCII", StringComparison.OrdinalIgnoreCase)
                || string.Equals(globalName, "CSV", StringComparison.OrdinalIgnoreCase))
                return WorkspaceAscii();

            PriceDataProvider? p = Providers.GetDataProviderByGlobalName(globalName);
            if (p == null) return null;
            // Don't initialize Norgate until the API DLL is on disk.
            if (p is NorgatePriceDataProvider && !NorgateApiAssemblyResolve.IsNorgateDataApiAvailable)
                return null;
            if (string.Equals(p.Name, ProviderNameEreod, StringComparison.OrdinalIgnoreCase) && !EreodAvailable())
                return null;
            // HGSI is always registered even with no database anywhere on the computer; with no
            // stock file, reads would only throw. Check the file before initializing it.
            if (p is HGSIPriceDataProvider h && string.IsNullOrEmpty(h.StockDbFilename))
                return null;
            if (!p.IsInitialized)
                p.Initialize();
            // A provider that throws during Initialize or the availability check is treated as not
            // ready rather than failing the caller.
            return p.IsAvailable() ? p : null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ChartCentral: provider {Provider} unavailable", globalName);
            return null;
        }
    }

    /// <summary>The configured workspace ASCII folder as a provider (null when no usable folder is configured).</summary>
    private static ASCIIFilesPriceDataProvider? WorkspaceAscii()
    {
        lock (_cfgLock)
        {
            ProviderConfig cfg = Config();
            if (string.IsNullOrEmpty(cfg.AsciiFolder) || !Directory.Exists(cfg.AsciiFolder))
                return null;
            // Preserve cross-symbol caches when the folder is unchanged by reusing the instance.
            if (_workspaceAscii == null || _workspaceAscii.RootFolder != cfg.AsciiFolder)
            {
                var layout = ASCIIFilesPriceDataProvider.InspectFolder(cfg.AsciiFolder);
                // This is recorded on every inspection, including a usable one, so that
                // DescribeUnavailable can name the most recent layout problem. It stays null when
                // no inspection has run since startup.
                _asciiLayoutProblem = layout.Problem;
                if (!layout.Usable)
                {
                    // A refusal states which folder and what's wrong with it.
                    Log.Warning("ChartCentral: CSV folder {Folder} unusable — {Problem}", cfg.AsciiFolder, layout.Problem);
                    // An unusable folder leaves no cached provider, so the next call inspects the
                    // folder again and picks up a repair.
                    _workspaceAscii = null;
                    return null;
                }
                Log.Information("ChartCentral: CSV folder {Folder}: {Summary} (from {Sample})",
                    cfg.AsciiFolder, layout.Summary, layout.SampleFile);
                var p = new ASCIIFilesPriceDataProvider { RootFolder = cfg.AsciiFolder };
                // The detected layout is applied before Initialize so that the first file read
                // already uses the right delimiter and date format.
                p.ApplyLayout(layout); // delimiter / header / recognized columns / single date format
                p.Initialize();
                _workspaceAscii = p;
            }
            return _workspaceAscii;
        }
    }

    /// <summary>Description of the configured folder's layout, for the dialog (never throws).</summary>
    public static object InspectCsvFolder(string folder)
    {
        var layout = ASCIIFilesPriceDataProvider.InspectFolder(folder?.Trim());
        return new
        {
            folder = layout.Folder,
            exists = layout.Exists,
            fileCount = layout.FileCount,
            sampleFile = layout.SampleFile,
            delimiter = layout.Delimiter,
            firstRowIsHeader = layout.FirstRowIsHeader,
            columns = layout.Columns,
            dateFormat = layout.DateFormat,
            oneSymbolPerFile = layout.OneSymbolPerFile,
            problem = layout.Problem,
            summary = layout.Summary,
            usable = layout.Usable,
        };
    }

    private static string? _asciiLayoutProblem;

    /// <summary>True when the JalveVel end-of-day snapshot file exists on this computer.</summary>
    public static bool EreodAvailable()
    {
        try
        {
            return File.Exists(JalveVel.Core.PathResolver.LocalAppMasterUsaEodSnapshotFilename);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True when an HGSI stock database is found on THIS computer; HGSI is hidden rather than
    /// shown dead where none exists.
    /// </summary>
    public static bool HgsiAvailable()
    {
        try
        {
            return !string.IsNullOrEmpty(new JalveVel.Edge.DataProviders.HGSIPriceDataProvider().StockDbFilename);
        }
        catch
        {
            return false;
        }
    }
}
