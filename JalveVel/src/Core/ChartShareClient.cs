using JalveVel.Licensing;
using Serilog;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalveVel.Core
{
    /// <summary>
    /// Native client for the hosted chart-share API. Every request is a pure transport envelope —
    /// the whole JSON payload (MachineSID, identity and fields) XOR+Base64-encoded and posted as a
    /// single JSON string, so nothing is sent in the clear (the same LicenseXorCipher transport the
    /// license HTTP client uses).
    /// </summary>
    internal static class ChartShareClient
    {
        /// <summary>
        /// Same host resolution as the feedback and assist clients; all three share the identity
        /// token cached here.
        /// </summary>
        private static readonly string BaseUrl =
            Environment.GetEnvironmentVariable("ERCHARTSHARE_BASEURL") ?? DataUpdateStatusManager.baseAddress;

        private static readonly HttpClient _http = new() { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(120) };
        private const int MaxTitleLength = 120;
        private const int MaxCommentLength = 2000;
        /// <summary>
        /// Counted in UTF-16 chars of the raw spec JSON, not in bytes.
        /// </summary>
        private const int MaxSpecJsonChars = 200000;
        private const int MaxPngBytes = 3000000;
        /// <summary>
        /// Thumbnail cap in estimated decoded bytes; see Base64Bytes.
        /// </summary>
        private const int MaxThumbBytes = 100000;

        /// <summary>Publish a chart as a post. Identity is the validated JalveVel license's own signed
        /// token; the caller supplies everything else.</summary>
        /// <param name="metaSymbol">Optional native-provider symbol — avoids re-parsing it from the spec.</param>
        /// <param name="metaTimeframeKey">Optional native-provider timeframe key (e.g. "3600" or "W:5").</param>
        public static async Task<JsonElement> PostAsync(string title, string comment, string specJson, string pngBase64, string thumbBase64, string metaSymbol = null, string metaTimeframeKey = null, IReadOnlyList<string> metaSymbols = null)
        {
            // Trim before the checks, so a title of only spaces counts as missing.
            title = (title ?? "").Trim();
            comment = (comment ?? "").Trim();
            if (title.Length == 0) throw new InvalidOperationException("A title is required.");
            if (title.Length > MaxTitleLength) throw new InvalidOperationException($"Title is too long (max {MaxTitleLength} characters).");
            if (comment.Length > MaxCommentLength) throw new InvalidOperationException($"Comment is too long (max {MaxCommentLength} characters).");
            if (string.IsNullOrWhiteSpace(specJson)) throw new InvalidOperationException("The chart could not be captured.");
            if (specJson.Length > MaxSpecJsonChars) throw new InvalidOperationException("This chart is too large to share (try fewer drawings).");
            if (string.IsNullOrEmpty(pngBase64) || string.IsNullOrEmpty(thumbBase64)) throw new InvalidOperationException("The chart snapshot could not be captured.");
            // Checked only after both images are known to be non-empty.
            if (Base64Bytes(pngBase64) > MaxPngBytes) throw new InvalidOperationException("The chart snapshot image is too large to share.");
            if (Base64Bytes(thumbBase64) > MaxThumbBytes) throw new InvalidOperationException("The chart thumbnail image is too large to share.");

            // Prefer the explicitly-supplied provider identity; only fall back to the spec's
            // chartState symbol / timeframe when the caller didn't supply them.
            string symbol = string.IsNullOrWhiteSpace(metaSymbol) ? null : metaSymbol.Trim();
            // An explicit caller value always wins; the spec is parsed only to fill whichever of
            // the two is missing.
            string timeframeKey = string.IsNullOrWhiteSpace(metaTimeframeKey) ? null : metaTimeframeKey.Trim();
            // Malformed spec JSON throws here, before any request is made.
            if (symbol is null || timeframeKey is null)
            {
                using var specDoc = JsonDocument.Parse(specJson);
                if (specDoc.RootElement.TryGetProperty("chartState", out var state))
                {
                    // A non-string symbol is ignored and the value stays null.
                    if (state.TryGetProperty("symbol", out var symProp) && symProp.ValueKind == JsonValueKind.String)
                        symbol = symProp.GetString();
                    if (state.TryGetProperty("timeframe", out var tfProp))
                    {
                        if (tfProp.ValueKind == JsonValueKind.String) timeframeKey = tfProp.GetString();
                        else if (tfProp.ValueKind == JsonValueKind.Object && tfProp.TryGetProperty("base", out var baseProp) && baseProp.ValueKind == JsonValueKind.String)
                        {
                            // A missing or non-numeric repeat means 1; a value that is not an
                            // Int32 throws.
                            int rep = tfProp.TryGetProperty("repeat", out var repProp) && repProp.ValueKind == JsonValueKind.Number ? repProp.GetInt32() : 1;
                            // Example: base "W" with repeat 5 gives "W:5"; repeat 1 or less gives
                            // just "W".
                            timeframeKey = rep <= 1 ? baseProp.GetString() : $"{baseProp.GetString()}:{rep}";
                        }
                    }
                }
            }
            // Neither the caller nor the spec supplied a value, so the post is rejected before any
            // network call.
            if (string.IsNullOrEmpty(symbol) || string.IsNullOrEmpty(timeframeKey))
                throw new InvalidOperationException("The chart's symbol or timeframe could not be captured.");

            var fields = new Dictionary<string, object>
            {
                ["Title"] = title,
                ["Comment"] = comment,
                ["Symbol"] = symbol,
                ["TimeframeKey"] = timeframeKey,
                ["SpecJson"] = specJson,
                ["PngBase64"] = pngBase64,
                ["ThumbBase64"] = thumbBase64
            };
            // An empty list is treated like null and not sent.
            if (metaSymbols != null && metaSymbols.Count > 0) fields["Symbols"] = metaSymbols;
            return await CallAsync("create", fields, identityRequired: true);
        }

        /// <summary>The global feed, paginated. Every filter is optional.</summary>
        public static Task<JsonElement> FeedAsync(string author = null, string symbol = null, string tag = null, int page = 0, int pageSize = 0)
        {
            // Zero or negative page and size mean "server default" and are omitted.
            var fields = new Dictionary<string, object>();
            if (!string.IsNullOrWhiteSpace(author)) fields["Author"] = author.Trim();
            if (!string.IsNullOrWhiteSpace(symbol)) fields["Symbol"] = symbol.Trim();
            if (!string.IsNullOrWhiteSpace(tag)) fields["Tag"] = tag.Trim();
            if (page > 0) fields["Page"] = page;
            if (pageSize > 0) fields["PageSize"] = pageSize;
            // Identity is attached when available, but an anonymous feed is still allowed.
            return CallAsync("feed", fields.Count == 0 ? null : fields, attachIdentity: true);
        }

        public static Task<JsonElement> CollectionsListAsync()
            => CallAsync("collections.list", null);

        public static Task<JsonElement> CollectionsGetAsync(string slug)
            => CallAsync("collections.get", new() { ["Slug"] = (slug ?? "").Trim() });

        /// <summary>Toggle the signed-in identity's bookmark on a post.</summary>
        public static Task<JsonElement> BookmarkToggleAsync(string token)
            => CallByTokenAsync("bookmarks.toggle", token, identityRequired: true);

        /// <summary>The caller's own bookmarks.</summary>
        public static Task<JsonElement> BookmarksListAsync()
            => CallAsync("bookmarks.list", new Dictionary<string, object>(), identityRequired: true);

        /// <summary>
        /// No identity is required; one is still sent when available, through CallAsync's default.
        /// </summary>
        public static Task<JsonElement> GetAsync(string token)
            => CallByTokenAsync("get", token);

        /// <summary>One post's snapshot image, fetched here so it can be served through the host
        /// bridge.</summary>
        public static Task<JsonElement> ImageAsync(string token)
            => CallByTokenAsync("image", token);

        /// <summary>Delete your own post.</summary>
        public static Task<JsonElement> DeleteAsync(string token)
            => CallByTokenAsync("delete", token, identityRequired: true);

        /// <summary>Edit your own post (title + comment only — the snapshot and provenance never
        /// change; re-shoot instead).</summary>
        public static Task<JsonElement> UpdateAsync(string token, string title, string comment)
        {
            title = (title ?? "").Trim();
            comment = (comment ?? "").Trim();
            // The token is checked after trimming title and comment, but before any of their
            // limits.
            if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("This shared chart is no longer available.");
            if (title.Length == 0) throw new InvalidOperationException("A title is required.");
            if (title.Length > MaxTitleLength) throw new InvalidOperationException($"Title is too long (max {MaxTitleLength} characters).");
            if (comment.Length > MaxCommentLength) throw new InvalidOperationException($"Comment is too long (max {MaxCommentLength} characters).");
            return CallAsync("update", new Dictionary<string, object>
            {
                ["Token"] = token.Trim(),
                ["Title"] = title,
                ["Comment"] = comment
            }, identityRequired: true);
        }

        public static Task<JsonElement> LikeAsync(string token)
            => CallByTokenAsync("like", token, identityRequired: true);

        public static Task<JsonElement> CommentsAsync(string token)
            => CallByTokenAsync("comments", token);

        public static Task<JsonElement> CommentAsync(string token, string comment)
        {
            if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("No shared chart was specified.");
            comment = (comment ?? "").Trim();
            if (comment.Length == 0) throw new InvalidOperationException("The comment is empty.");
            // This comment limit is 1000, stricter than the post comment's MaxCommentLength.
            if (comment.Length > 1000) throw new InvalidOperationException("Comment is too long (max 1000 characters).");
            return CallAsync("comment", new Dictionary<string, object>
            {
                ["Token"] = token.Trim(),
                ["Comment"] = comment
            }, identityRequired: true);
        }

        /// <summary>Public-safe profile card for the in-panel popover. The alias is
        /// re-validated here before it ever reaches the wire, so no markup value can probe arbitrary
        /// identity strings at the server.</summary>
        public static Task<JsonElement> ProfileAsync(string alias)
        {
            // Lowercased before matching, so mixed-case input is accepted and normalized.
            alias = (alias ?? "").Trim().ToLowerInvariant();
            // Only 2–30 chars of a-z, 0-9 or underscore pass.
            if (!Regex.IsMatch(alias, "^[a-z0-9_]{2,30}$")) throw new InvalidOperationException("Invalid profile alias.");
            return CallAsync("profile", new Dictionary<string, object> { ["Alias"] = alias });
        }

        public static Task<JsonElement> DeleteCommentAsync(long commentId)
        {
            // Ids are positive; zero or negative is rejected locally.
            if (commentId <= 0) throw new InvalidOperationException("No comment was specified.");
            return CallAsync("deletecomment", new Dictionary<string, object> { ["CommentId"] = commentId }, identityRequired: true);
        }

        private static Task<JsonElement> CallByTokenAsync(string route, string token, bool identityRequired = false)
        {
            // The token is trimmed before sending; blank tokens never reach the wire.
            if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("No shared chart was specified.");
            return CallAsync(route, new Dictionary<string, object> { ["Token"] = token.Trim() }, identityRequired: identityRequired);
        }

        // --- identity minting (whoami) ---

        private static string _serialToken;
        /// <summary>
        /// Used with the 7-day reuse window.
        /// </summary>
        private static DateTime _serialTokenFetchedUtc;
        /// <summary>
        /// Used with the 5-minute back-off after a failed whoami.
        /// </summary>
        private static DateTime _serialTokenFailedUtc;
        /// <summary>
        /// Once set, the login token is skipped until the process restarts; nothing shown here
        /// clears this flag.
        /// </summary>
        private static bool _loginTokenRejected;

        /// <summary>The validated-license identity token for chart sharing: the app-login token when
        /// one exists and has not been rejected; otherwise a token minted on demand from the stored
        /// license credential via the server's whoami route. That keeps chart sharing available on
        /// the serial alone (no app login required); the minted token is cached for 7 days and a
        /// failed mint is not retried for 5 minutes.
        /// Null when neither identity is available.</summary>
        internal static async Task<string> GetIdentityTokenAsync()
        {
            // A login token takes priority over a serial-minted one.
            string login = UserServerProperties.Instance.IdentityToken;
            if (!string.IsNullOrEmpty(login) && !_loginTokenRejected) return login;
            // Reuse the minted token for 7 days from the moment it was fetched.
            if (_serialToken != null && DateTime.UtcNow - _serialTokenFetchedUtc < TimeSpan.FromDays(7))
                return _serialToken;
            // Within 5 minutes of a failed mint, no new call is made; an older token is returned
            // if one exists.
            if (DateTime.UtcNow - _serialTokenFailedUtc < TimeSpan.FromMinutes(5))
                return _serialToken; // recently failed: retry later (null if never succeeded)
            // Without a stored licence credential no mint is possible; return whatever is already
            // cached.
            if (!LicenseDocumentStore.TryGetStoredCredential(out string licenseJson, out string signature))
                return _serialToken;
            // Static fields with no lock: concurrent callers can mint at the same time, and the
            // last write wins.
            try
            {
                // attachIdentity false is required: attaching would call back into this method and
                // recurse.
                var resp = await CallAsync("whoami", new Dictionary<string, object>
                {
                    ["LicenseJson"] = licenseJson,
                    ["Signature"] = signature
                }, attachIdentity: false);
                // A reply without a string token is neither a success nor a recorded failure, so
                // the next call tries again.
                if (resp.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String)
                {
                    _serialToken = t.GetString();
                    _serialTokenFetchedUtc = DateTime.UtcNow;
                    Log.Information("Chart share identity minted via whoami");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Chart share whoami failed");
                _serialTokenFailedUtc = DateTime.UtcNow;
            }
            // Returns the old cached token, or null, when the mint failed or gave nothing.
            return _serialToken;
        }

        /// <summary>Called when the server rejects a token the client believed usable. The stored
        /// login token is cached, so this quarantines it and drops the whoami token; the next lookup
        /// falls back to whoami.</summary>
        internal static bool InvalidateRejectedIdentity()
        {
            // Counts as a rejection only when a login token was in use and not already
            // quarantined.
            bool hadLogin = !_loginTokenRejected && !string.IsNullOrEmpty(UserServerProperties.Instance.IdentityToken);
            if (hadLogin) _loginTokenRejected = true;
            bool hadSerial = _serialToken != null;
            _serialToken = null;
            // Clearing both timestamps lets the next lookup call whoami at once, skipping the
            // back-off.
            _serialTokenFetchedUtc = default;
            _serialTokenFailedUtc = default;
            if (hadLogin || hadSerial) Log.Warning("Chart share identity token rejected by the server — re-minting via whoami");
            // False means nothing was dropped, so callers must not retry.
            return hadLogin || hadSerial;
        }

        // --- enabled / identity ---

        /// <summary>Whether this JalveVel can share (an identity token is available), and who the
        /// licensee is.</summary>
        public static async Task<object> EnabledAsync()
        {
            // Any failure disables posting rather than throwing to the panel.
            try
            {
                var identity = await GetIdentityTokenAsync();
                string licensedTo = null;
                // Licensee lookup failures are ignored; the display name may then be null.
                try { licensedTo = Licenser.TextLicensedTo; } catch { }
                // Prefer the chart-share token's signed display name, else the licensee.
                string display = TokenDisplayName(identity) ?? licensedTo;
                return new { enabled = identity is not null, displayName = display };
            }
            catch (Exception ex)
            {
                // fail closed: posting disabled
                Log.Warning(ex, "Chart share enabled-check failed — posting disabled");
                return new { enabled = false, displayName = (string)null };
            }
        }

        /// <summary>
        /// Reads the middle part of a three-part dot-separated token without checking any
        /// signature; this is for display only.
        /// </summary>
        private static string TokenDisplayName(string token)
        {
            try
            {
                if (string.IsNullOrEmpty(token)) return null;
                string[] parts = token.Split('.');
                if (parts.Length != 3) return null;
                // Converts base64url to standard Base64.
                string b64 = parts[1].Replace('-', '+').Replace('_', '/');
                // Pads to a multiple of 4, e.g. a length of 10 gets 2 '=' characters.
                b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
                using var doc = JsonDocument.Parse(Convert.FromBase64String(b64));
                // Any decode or parse failure, including a non-string "name", gives null through
                // the catch.
                return doc.RootElement.TryGetProperty("name", out var n) ? n.GetString() : null;
            }
            catch { return null; }
        }

        // --- transport ---

        private static async Task<JsonElement> CallAsync(string route, Dictionary<string, object> fields, bool attachIdentity = true, bool identityRequired = false)
        {
            // Loops at most twice; see the retry condition below.
            for (int attempt = 0; ; attempt++)
            {
                var wireObj = new Dictionary<string, object> { ["MachineSID"] = Licenser.MachineSid ?? "Unknown" };
                // whoami passes false here so minting cannot re-enter token lookup.
                if (attachIdentity)
                {
                    var identity = await GetIdentityTokenAsync();
                    if (identity is null && identityRequired)
                        throw new InvalidOperationException("Sharing requires a validated JalveVel license or account sign-in.");
                    if (identity is not null) wireObj["IdentityToken"] = identity;
                }
                if (fields is not null)
                    foreach (var kv in fields) wireObj[kv.Key] = kv.Value;
                string wire = LicenseXorCipher.EW(JsonSerializer.Serialize(wireObj));
                using var content = new StringContent($"\"{wire}\"", Encoding.UTF8, "application/json");
                // Route names include dots, such as "collections.list", and are used verbatim in
                // the path.
                using var resp = await _http.PostAsync($"api/chartposts/{route}", content);
                if (!resp.IsSuccessStatusCode)
                {
                    Log.Warning("Chart share API {Route} returned {StatusCode}", route, (int)resp.StatusCode);
                    throw new InvalidOperationException($"The sharing service returned an error ({(int)resp.StatusCode}).");
                }
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                if (doc.RootElement.TryGetProperty("error", out var err))
                {
                    // An "identity" error code means the cached token is no longer accepted.
                    // Quarantine it, re-mint via whoami, and retry once — so delete /
                    // edit / like / comment self-recover instead of needing a panel reload.
                    if (attempt == 0 && attachIdentity &&
                        doc.RootElement.TryGetProperty("errorCode", out var errorCode) &&
                        errorCode.ValueKind == JsonValueKind.String &&
                        errorCode.GetString() == "identity" &&
                        InvalidateRejectedIdentity())
                    {
                        continue;
                    }
                    Log.Warning("Chart share API {Route} error: {Error}", route, err.GetString());
                    throw new InvalidOperationException(err.GetString());
                }
                return doc.RootElement.Clone();
            }
        }

        /// <summary>
        /// Estimated decoded size, e.g. 4 chars gives 3 bytes; padding inflates it by at most 2.
        /// </summary>
        private static int Base64Bytes(string base64) => (base64.Length * 3) / 4;
    }
}
