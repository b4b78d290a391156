/*
 * Sends user feedback and reads feedback status and the feedback thread from the hosted feedback
 * routes, using ChartShareClient for the identity token and for dropping a rejected one. The
 * public methods check their input, build a field dictionary and pass it to CallAsync. CallAsync
 * puts MachineSID, the identity token and the fields into one JSON object, passes it through
 * LicenseXorCipher.EW and posts the result as a quoted JSON string to api/feedback/{route}.
 * StatusAsync alone turns failures into an unavailable result; the other calls throw
 * InvalidOperationException.
 */
using JalveVel.Licensing;
using Serilog;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalveVel.Core
{
    /// <summary>
    /// Native client for the chart-share feedback endpoints. Mirrors ChartShareClient (same identity
    /// plumbing) against the feedback controller; rejected feedback is never cached or queued —
    /// a failed send is simply reported back to the panel.
    /// </summary>
    internal static class ChartFeedbackClient
    {
        /// <summary>
        /// When the environment variable is set it replaces the default host; the script-assist and
        /// chart-share clients repeat this same lookup.
        /// </summary>
        private static readonly string BaseUrl =
            Environment.GetEnvironmentVariable("ERCHARTSHARE_BASEURL") ?? DataUpdateStatusManager.baseAddress;

        /// <summary>
        /// One HttpClient is shared by every call in this class, and CallAsync's relative routes
        /// resolve against BaseAddress.
        /// </summary>
        private static readonly HttpClient _http = new() { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(120) };
        /// <summary>
        /// Used only by BuildContextJson, so context fields that are null are left out of the
        /// context JSON.
        /// </summary>
        private static readonly JsonSerializerOptions ContextJsonOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
        private const int MaxBodyLength = 2000;
        private const int MaxPngBytes = 3000000;

        /// <summary>Whether feedback is usable, plus the near-limit send budget.</summary>
        public static async Task<object> StatusAsync()
        {
            try
            {
                // Status is a validated-license surface only: emit a validated identity when one can
                // mint, and require it for availability, but never throw when identity is absent.
                var token = await ChartShareClient.GetIdentityTokenAsync();
                // A missing token is checked here because CallAsync without identityRequired would
                // still post. Feedback is then reported unavailable and no request is sent.
                if (token is null)
                    return new { available = false, remainingToday = 0 };
                // The server's JsonElement is boxed as object, so callers get either it or the
                // anonymous fallback shape.
                return await CallAsync("status", null);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Feedback status check failed — feedback hidden");
                return new { available = false, remainingToday = 0 };
            }
        }

        public static Task<JsonElement> ThreadAsync()
            => CallAsync("thread", null, identityRequired: true);

        public static Task<JsonElement> SendAsync(string body, string pngBase64, string provider, string hostMode)
        {
            body = (body ?? "").Trim();
            if (body.Length == 0) throw new InvalidOperationException("The message is empty.");
            if (body.Length > MaxBodyLength) throw new InvalidOperationException($"Message is too long (max {MaxBodyLength} characters).");
            // Decoded size is estimated as three quarters of the Base64 length. For example,
            // 4,000,000 characters count as 3,000,000 bytes and pass, while 4,000,004 characters
            // count as 3,000,003 and are rejected.
            if (!string.IsNullOrEmpty(pngBase64) && (pngBase64.Length * 3) / 4 > MaxPngBytes)
                throw new InvalidOperationException("The screenshot is too large to attach.");
            var fields = new Dictionary<string, object>
            {
                ["Body"] = body,
                ["ContextJson"] = BuildContextJson(provider, hostMode)
            };
            if (!string.IsNullOrEmpty(pngBase64)) fields["PngBase64"] = pngBase64;
            return CallAsync("send", fields, identityRequired: true);
        }

        /// <summary>Machine-generated, data-free environment context (never user-authored). Every field
        /// is optional; null fields are omitted.</summary>
        private static string BuildContextJson(string provider, string hostMode)
        {
            // On any exception this returns null, and the ContextJson field is then sent as null.
            try
            {
                string version = typeof(ChartFeedbackClient).Assembly.GetName().Version?.ToString();
                return JsonSerializer.Serialize(new
                {
                    addon_version = version,
                    host_mode = string.IsNullOrWhiteSpace(hostMode) ? null : hostMode.Trim(),
                    provider_name = string.IsNullOrWhiteSpace(provider) ? null : provider.Trim()
                }, ContextJsonOptions);
            }
            catch { return null; } // context is best-effort — never blocks a send
        }

        private static async Task<JsonElement> CallAsync(string route, Dictionary<string, object> fields = null, bool identityRequired = false)
        {
            for (int attempt = 0; ; attempt++)
            {
                // The envelope is rebuilt on every attempt so that a retry picks up a fresh token.
                // Fields are copied in afterwards, so a field named MachineSID or IdentityToken
                // would replace those values.
                var wireObj = new Dictionary<string, object> { ["MachineSID"] = Licenser.MachineSid ?? "Unknown" };
                var identity = await ChartShareClient.GetIdentityTokenAsync();
                if (identity is null && identityRequired)
                    throw new InvalidOperationException("Feedback requires a validated JalveVel license or account sign-in.");
                if (identity is not null) wireObj["IdentityToken"] = identity;
                if (fields is not null)
                    foreach (var kv in fields) wireObj[kv.Key] = kv.Value;
                string wire = LicenseXorCipher.EW(JsonSerializer.Serialize(wireObj));
                using var content = new StringContent($"\"{wire}\"", Encoding.UTF8, "application/json");
                using var resp = await _http.PostAsync($"api/feedback/{route}", content);
                if (!resp.IsSuccessStatusCode)
                {
                    Log.Warning("Feedback API {Route} returned {StatusCode}", route, (int)resp.StatusCode);
                    throw new InvalidOperationException($"The feedback service returned an error ({(int)resp.StatusCode}).");
                }
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                // A successful HTTP status can still carry an application error in an "error"
                // property.
                if (doc.RootElement.TryGetProperty("error", out var err))
                {
                    // Only the first attempt can retry. It does so only when errorCode is
                    // "identity" and ChartShareClient actually had a login or whoami token to
                    // drop; a second rejection throws.
                    if (attempt == 0 &&
                        doc.RootElement.TryGetProperty("errorCode", out var errorCode) &&
                        errorCode.ValueKind == JsonValueKind.String &&
                        errorCode.GetString() == "identity" &&
                        ChartShareClient.InvalidateRejectedIdentity())
                    {
                        continue;
                    }
                    Log.Warning("Feedback API {Route} error: {Error}", route, err.GetString());
                    throw new InvalidOperationException(err.GetString());
                }
                // The element is cloned because doc is disposed when this iteration ends.
                return doc.RootElement.Clone();
            }
        }
    }
}
