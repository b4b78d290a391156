using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Serilog;

namespace JalveVel.Edge.DataProviders;

/// <summary>
/// Schwab OAuth lifecycle. Schwab issues a 7-day refresh token with no login flow and
/// no renewal API: once it has lapsed there is no recovery path but a human re-running
/// the interactive authorization in a browser.
///
/// Design for that constraint rather than against it:
/// - refresh tokens are NEVER rotated unless the token endpoint returns a new one — a
///   refresh that produces no new refresh token changes nothing, including the clock
/// - a refused grant (invalid_client / invalid_grant) is permanent and cached as dead,
///   so callers stop attempting instead of logging the same 401 forever
/// </summary>
public static class SchwabAuth
{
    // SCHWAB_HOST_URL (scheme and host) replaces https://api.schwabapi.com.
    internal static string ApiHost => Environment.GetEnvironmentVariable("SCHWAB_HOST_URL") ?? "https://api.schwabapi.com";
    private static string TokenEndpoint => ApiHost + "/v1/oauth/token";
    private static string AuthorizeEndpoint => ApiHost + "/v1/oauth/authorize";

    /// <summary>Refresh access tokens this long before they expire rather than racing the clock.</summary>
    private static readonly TimeSpan AccessRefreshMargin = TimeSpan.FromMinutes(5);

    /// <summary>The 7-day refresh-token lifetime, counted from the date it was obtained.</summary>
    private static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(7);

    private static readonly object _lock = new();
    private static readonly HttpClient _http = new(new HttpClientHandler
    {
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
    })
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    // Credentials live here rather than being read from the environment per call so the UI can
    // (re)enter them, and so a refreshed refresh token can be persisted and survive a restart.
    // Environment variables remain a fallback for headless / CI use.
    private static string _appKey;
    private static string _appSecret;
    private static string _refreshToken;

    // When the refresh token was OBTAINED. Schwab's 7-day clock starts at authorization and is
    // NOT refreshed by using it — logging in again resets it.
    private static DateTime _refreshObtainedUtc;

    // In-memory only — access tokens live 30 minutes and are worthless after a restart.
    private static string _accessToken;
    private static DateTime _accessExpiresUtc;

    /// <summary>Non-null once the refresh token is known to be refused; holds the reason.</summary>
    private static string _deadReason;

    /// <summary>
    /// Raised when Schwab issues a new refresh token — from either the authorization-code
    /// exchange or a refresh response that returned one. The subscriber is responsible for
    /// persisting AppKey + AppSecret + RefreshToken + the obtained date together.
    /// </summary>
    public static event Action<string, DateTime> RefreshTokenUpdated;

    /// <summary>
    /// Raised once when the refresh token is known to be refused. The subscriber should drop
    /// the dependent providers to Disconnected so the UI reflects reality instead of showing a
    /// connected state that cannot produce data. Fires at most once per load of a bad token.
    /// </summary>
    public static event Action<string> ConnectionLost;

    /// <summary>Callback URL registered on the Schwab app. Override with SCHWAB_CALLBACK_URL.</summary>
    public static string CallbackUrl =>
        Environment.GetEnvironmentVariable("SCHWAB_CALLBACK_URL") ?? "https://127.0.0.1:8182";

    /// <summary>
    /// Seeds the credentials from persisted settings. Passing a refresh token obtained most
    /// recently is what makes the 7-day clock line up with reality.
    /// </summary>
    public static void SetCredentials(string appKey, string appSecret, string refreshToken,
        DateTime refreshObtainedUtc)
    {
        lock (_lock)
        {
            _appKey = Trimmed(appKey);
            _appSecret = Trimmed(appSecret);
            _refreshToken = Trimmed(refreshToken);
            // A default obtained date is treated as now, which starts the 7-day estimate from this
            // call.
            _refreshObtainedUtc = refreshObtainedUtc == default ? DateTime.UtcNow : refreshObtainedUtc;
            _accessToken = null;
            _accessExpiresUtc = default;
            _deadReason = null;
        }
        Log.Information("Schwab: credentials {State}", HasCredentials ? "set" : "cleared");
    }

    /// <summary>Pasted values routinely carry trailing whitespace and line breaks.</summary>
    private static string Trimmed(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Field values win; environment variables are used only when the field is null, and Trimmed
    /// turns blank input into null so it falls back.
    /// </summary>
    private static string ResolvedAppKey => _appKey ?? Environment.GetEnvironmentVariable("SCHWAB_APP_KEY");
    private static string ResolvedAppSecret => _appSecret ?? Environment.GetEnvironmentVariable("SCHWAB_APP_SECRET");
    private static string ResolvedRefreshToken => _refreshToken ?? Environment.GetEnvironmentVariable("SCHWAB_REFRESH_TOKEN");

    public static bool HasCredentials =>
        !string.IsNullOrEmpty(ResolvedAppKey) &&
        !string.IsNullOrEmpty(ResolvedAppSecret) &&
        !string.IsNullOrEmpty(ResolvedRefreshToken);

    /// <summary>Credentials are present and still believed to be accepted by Schwab.</summary>
    public static bool IsUsable => HasCredentials && _deadReason == null;

    /// <summary>Why the credentials were rejected, or null if they have not been found bad.</summary>
    public static string DeadReason => _deadReason;

    /// <summary>
    /// When the refresh token will lapse, per the known 7-day lifetime. Schwab exposes no
    /// endpoint returning actual expiration, so this is derived from the obtained date.
    /// null when no refresh token is held.
    /// </summary>
    public static DateTime? RefreshTokenExpiresUtc
    {
        get
        {
            lock (_lock)
            {
                // With no obtained date, expiry is reported as 7 days from now, so the value moves
                // on each read.
                var obtained = _refreshObtainedUtc == default ? DateTime.UtcNow : _refreshObtainedUtc;
                // Checks the resolved token, so an environment-only token also reports an expiry.
                return ResolvedRefreshToken == null ? null : obtained + RefreshTokenLifetime;
            }
        }
    }

    /// <summary>
    /// URL to open in a browser to authorize against Schwab. Produces an authorization code,
    /// which is exchanged via <see cref="ExchangeAuthCode"/>.
    /// </summary>
    public static string BuildAuthorizeUrl()
    {
        var uri = $"{AuthorizeEndpoint}" +
                  $"?client_id={Uri.EscapeDataString(ResolvedAppKey ?? "")}" +
                  $"&redirect_uri={Uri.EscapeDataString(CallbackUrl)}";
        return uri;
    }

    /// <summary>
    /// Returns a valid access token, refreshing when needed. Returns null when credentials
    /// are absent, the refresh token has been refused, or Schwab is unreachable.
    /// </summary>
    public static string TryGetAccessToken()
    {
        // Checked outside the lock; credentials set concurrently are seen on the next call.
        if (!HasCredentials) return null;
        // Hold the lock across the whole refresh, including the network round trip.
        // Releasing it around the HTTP POST would let two callers both see an expired
        // token and both POST the same refresh token - which Schwab REJECTS as
        // "refresh_token_authentication_error: {invalid_client}" once it has been
        // rotated by the first request, and that refusal would then be cached as a
        // permanent ConnectionLost for a session that was otherwise healthy.
        // Waiting on the loser of the race is cheaper than the false death it prevents.
        string rotatedRefreshToken = null;
        DateTime rotatedAt = default;
        string deathCause = null;
        string token;
        lock (_lock)
        {
            if (_deadReason != null) return null;
            // Serves the cached token until 5 minutes before expiry; e.g. a 1800 s token is reused
            // for 25 minutes.
            if (_accessToken != null && DateTime.UtcNow < _accessExpiresUtc - AccessRefreshMargin)
                return _accessToken;

            var response = PostTokenRequest(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = ResolvedRefreshToken
            }, out bool refused, out string reason);

            if (response == null)
            {
                // Only a 4xx marks the token dead; network failures leave state unchanged so the
                // next call retries.
                if (refused) { _deadReason = reason; _accessToken = null; deathCause = reason; }
                token = null;
            }
            else
            {
                _accessToken = response.access_token;
                // Falls back to 1800 seconds when expires_in is missing or zero.
                _accessExpiresUtc = DateTime.UtcNow.AddSeconds(response.expires_in > 0 ? response.expires_in : 1800);

                // A refresh response without a refresh token must NOT roll the obtained
                // date forward - the clock keeps running from the original authorization.
                if (!string.IsNullOrEmpty(response.refresh_token) && response.refresh_token != ResolvedRefreshToken)
                {
                    // Rotation writes the field, so a token that came from the environment is
                    // replaced in memory from here on.
                    _refreshToken = response.refresh_token;
                    _refreshObtainedUtc = DateTime.UtcNow;
                    rotatedRefreshToken = response.refresh_token;
                    rotatedAt = _refreshObtainedUtc;
                }
                token = _accessToken;
            }
        }
        // Raise the events AFTER releasing the lock. Subscribers may immediately call
        // back into auth (a dependent provider's connection status) or its download
        // path, which takes this same lock - raising inside would deadlock.
        if (rotatedRefreshToken != null)
            RefreshTokenUpdated?.Invoke(rotatedRefreshToken, rotatedAt);
        if (deathCause != null)
        {
            Log.Warning("Schwab: refresh token refused ({Reason}) — reconnect required", deathCause);
            ConnectionLost?.Invoke(deathCause);
        }
        return token;
    }

    /// <summary>
    /// Forces the cached access token to be discarded so the next call refreshes it. Used to
    /// treat an expiring access token proactively before a download, rather than letting a
    /// request fail with 401.
    ///
    /// This deliberately does NOT touch the refresh token. The two lifetimes are independent:
    /// the access token lasts 30 minutes, the refresh token 7 days. Dropping the refresh token
    /// here would trade a recoverable event (the next refresh succeeds) for a permanent one
    /// (<see cref="_deadReason"/> would stop every future attempt until someone reconnects).
    /// </summary>
    public static void InvalidateAccessToken()
    {
        lock (_lock) { _accessToken = null; }
    }

    /// <summary>
    /// Trades an authorization code for a fresh access + refresh token pair.
    /// Returns null on success; a human-readable reason on failure.
    ///
    /// Per Schwab's documented flow a new refresh token is issued here, bringing the 7-day
    /// clock back to zero. The caller MUST persist it promptly via the
    /// <see cref="RefreshTokenUpdated"/> event.
    /// </summary>
    public static string ExchangeAuthCode(string codeOrRedirectUrl)
    {
        if (string.IsNullOrWhiteSpace(codeOrRedirectUrl))
            return "no authorization code";

        var key = ResolvedAppKey;
        var secret = ResolvedAppSecret;
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(secret))
            return "app key and secret must be configured first";

        // Schwab redirects to https://127.0.0.1/?code=...&session=... (percent-encoded,
        // and the code itself often ends in '@'). Accept either the bare code or the
        // whole pasted redirect URL.
        var code = codeOrRedirectUrl.Trim();
        // The search takes the first "code=" anywhere, and the +5 skips exactly that
        // five-character marker.
        var idx = code.IndexOf("code=", StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
        {
            code = code.Substring(idx + 5);
            var amp = code.IndexOf('&');
            if (amp >= 0) code = code.Substring(0, amp);
            // Unescape only applies to URLs; a bare pasted code is used as typed after trimming.
            code = Uri.UnescapeDataString(code);
        }

        string refresh;
        DateTime obtained;
        lock (_lock)
        {
            var response = PostTokenRequest(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = CallbackUrl
            }, out _, out var reason);

            // The refused flag is ignored here: a failed code exchange never marks the existing
            // refresh token dead.
            if (response == null) return reason ?? "token exchange failed";

            _accessToken = response.access_token;
            _accessExpiresUtc = DateTime.UtcNow.AddSeconds(response.expires_in > 0 ? response.expires_in : 1800);
            // Replaces the refresh token even if the response lacks one, leaving it null and
            // HasCredentials false unless the environment supplies one.
            _refreshToken = response.refresh_token;
            _refreshObtainedUtc = DateTime.UtcNow;
            _deadReason = null;
            refresh = response.refresh_token;
            obtained = _refreshObtainedUtc;
        }
        Log.Information("Schwab: connected (auth code exchanged, refresh token good for 7 days)");
        if (!string.IsNullOrEmpty(refresh))
            RefreshTokenUpdated?.Invoke(refresh, obtained);
        return null;
    }

    /// <summary>
    /// Performs a token POST. <paramref name="refused"/> is true when Schwab has definitively
    /// rejected the credentials (4xx), which the caller should treat as permanent — retrying
    /// cannot succeed, and hammering the endpoint risks further throttling.
    /// </summary>
    private static TokenResponse PostTokenRequest(Dictionary<string, string> form, out bool refused, out string reason)
    {
        refused = false;
        reason = null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, TokenEndpoint)
            {
                Content = new FormUrlEncodedContent(form)
            };
            // Client credentials go in a Basic header built from key:secret, base64 of UTF-8, for
            // both grant types.
            var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ResolvedAppKey}:{ResolvedAppSecret}"));
            req.Headers.TryAddWithoutValidation("Authorization", "Basic " + basic);

            // Synchronous send so callers holding the lock need no async path; the 30 second
            // client timeout bounds the lock hold.
            using var resp = _http.Send(req);
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode)
            {
                // Only 4xx counts as refused; 5xx and other failures are transient.
                refused = (int)resp.StatusCode >= 400 && (int)resp.StatusCode < 500;
                reason = $"token endpoint HTTP {(int)resp.StatusCode}";
                // Schwab's error body is {"error":"...","error_description":"..."} and is
                // exactly what's needed to tell an expired token apart from a bad app key.
                Log.Warning("Schwab: {Grant} grant failed — HTTP {Status} ({Body})",
                    form["grant_type"], (int)resp.StatusCode, Truncate(body, 300));
                return null;
            }

            var token = JsonConvert.DeserializeObject<TokenResponse>(body);
            // A 2xx body without an access token is a failure but not a refusal, so it is retried
            // later.
            if (token?.access_token == null)
            {
                reason = "token endpoint returned no access token";
                Log.Warning("Schwab: {Grant} grant returned no access token", form["grant_type"]);
                return null;
            }
            Log.Debug("Schwab: {Grant} grant ok, access token {Seconds}s", form["grant_type"], token.expires_in);
            return token;
        }
        catch (Exception ex)
        {
            // Network / timeout — transient, do not mark dead.
            reason = ex.Message;
            Log.Warning("Schwab: {Grant} grant failed ({Message})", form["grant_type"], ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Truncates a body for logging. Bodies are short in practice, but a proxy or CDN can
    /// return arbitrarily large HTML and there is no reason to write all of it.
    /// </summary>
    private static string Truncate(string s, int max) =>
        string.IsNullOrEmpty(s) || s.Length <= max ? s : s.Substring(0, max);

    /// <summary>
    /// Property names match the JSON fields of the token response exactly, so Newtonsoft maps them
    /// without attributes.
    /// </summary>
    private sealed class TokenResponse
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public int expires_in { get; set; }
        public string token_type { get; set; }
        public string scope { get; set; }
    }
}
