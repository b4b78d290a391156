/*
 * Forwards one assistant conversation turn to api/scriptassist/send and returns the parsed reply.
 * The turn carries the current script, plus optional diagnostics, signal-check data and chart
 * context. SendAsync checks the message array and the script size, then builds fields in which the
 * JSON inputs are embedded as JSON values rather than strings. CallAsync adds MachineSID and an
 * identity token from ChartShareClient, passes the serialized envelope through LicenseXorCipher.EW
 * and posts it as a quoted JSON string. Server errors become InvalidOperationException, with one
 * retry after an identity rejection.
 */
using JalveVel.Licensing;
using Serilog;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace JalveVel.Core
{
    /// <summary>
    /// Native client for the chart-script assist proxy (draft script strategy improvements through a
    /// hosted assistant). Mirrors ChartFeedbackClient: validated-identity-gated, transport-encrypted
    /// envelope, one identity re-mint retry. No caching, no queueing.
    /// </summary>
    internal static class ChartScriptAssistClient
    {
        private static readonly string BaseUrl =
            Environment.GetEnvironmentVariable("ERCHARTSHARE_BASEURL") ?? DataUpdateStatusManager.baseAddress;

        private static readonly HttpClient _http = new() { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(120) };
        /// <summary>
        /// This counts array elements, so 24 turns are accepted and a 25th is rejected.
        /// </summary>
        private const int MaxTurns = 24;
        private const int MaxUserTextLength = 4000;
        private const int MaxSourceLength = 20000;

        /// <summary>One assistant turn. <paramref name="messagesJson"/> is the client's [{role,content}] array.</summary>
        public static Task<JsonElement> SendAsync(string messagesJson, string scriptName, string scriptSource, bool scriptEditable, string diagnosticsJson, string symbol, string timeframe, string hostMode, string signalCheckJson = null)
        {
            // Blank input parses as "[]" and is rejected as empty, so the second deserialization
            // further down only ever sees non-blank text.
            using (var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(messagesJson) ? "[]" : messagesJson))
            {
                var arr = doc.RootElement;
                if (arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() == 0)
                    throw new InvalidOperationException("The message is empty.");
                if (arr.GetArrayLength() > MaxTurns)
                    throw new InvalidOperationException("This conversation is too long — start a new assistant session.");
                // Only the last element's content is checked. A missing content property or a null
                // value counts as empty, and the length limit applies to the untrimmed text.
                var lastText = (arr[arr.GetArrayLength() - 1].TryGetProperty("content", out var c) ? c.GetString() : "") ?? "";
                if (lastText.Trim().Length == 0)
                    throw new InvalidOperationException("The message is empty.");
                if (lastText.Length > MaxUserTextLength)
                    throw new InvalidOperationException($"Message is too long (max {MaxUserTextLength} characters).");
            }
            // A null script counts as empty, so only a length over 20,000 characters blocks the
            // send.
            if ((scriptSource ?? "").Length > MaxSourceLength)
                throw new InvalidOperationException("The script is too large for the assistant.");
            var fields = new Dictionary<string, object>
            {
                ["Messages"] = JsonSerializer.Deserialize<JsonElement>(messagesJson),
                ["ScriptName"] = scriptName ?? "",
                ["ScriptSource"] = scriptSource ?? "",
                ["ScriptEditable"] = scriptEditable
            };
            // Optional fields are added only when non-blank, so the server sees them as absent
            // rather than empty.
            if (!string.IsNullOrWhiteSpace(diagnosticsJson))
                fields["Diagnostics"] = JsonSerializer.Deserialize<JsonElement>(diagnosticsJson);
            if (!string.IsNullOrWhiteSpace(symbol)) fields["Symbol"] = symbol.Trim();
            if (!string.IsNullOrWhiteSpace(timeframe)) fields["Timeframe"] = timeframe.Trim();
            if (!string.IsNullOrWhiteSpace(hostMode)) fields["HostMode"] = hostMode.Trim();
            if (!string.IsNullOrWhiteSpace(signalCheckJson))
                fields["SignalCheck"] = JsonSerializer.Deserialize<JsonElement>(signalCheckJson);
            return CallAsync("send", fields);
        }

        private static async Task<JsonElement> CallAsync(string route, Dictionary<string, object> fields)
        {
            for (int attempt = 0; ; attempt++)
            {
                var wireObj = new Dictionary<string, object> { ["MachineSID"] = Licenser.MachineSid ?? "Unknown" };
                var identity = await ChartShareClient.GetIdentityTokenAsync();
                // This client has no identityRequired switch, so a missing token always throws
                // before any request is made.
                if (identity is null)
                    throw new InvalidOperationException("The assistant requires a validated JalveVel license or account sign-in.");
                wireObj["IdentityToken"] = identity;
                foreach (var kv in fields) wireObj[kv.Key] = kv.Value;
                string wire = LicenseXorCipher.EW(JsonSerializer.Serialize(wireObj));
                using var content = new StringContent($"\"{wire}\"", Encoding.UTF8, "application/json");
                using var resp = await _http.PostAsync($"api/scriptassist/{route}", content);
                if (!resp.IsSuccessStatusCode)
                {
                    Log.Warning("Script assist API {Route} returned {StatusCode}", route, (int)resp.StatusCode);
                    throw new InvalidOperationException($"The assist service returned an error ({(int)resp.StatusCode}).");
                }
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                if (doc.RootElement.TryGetProperty("error", out var err))
                {
                    // The retry happens only on the first attempt, when errorCode is "identity"
                    // and ChartShareClient dropped a token. The loop then fetches a new token; a
                    // repeated rejection throws.
                    if (attempt == 0 &&
                        doc.RootElement.TryGetProperty("errorCode", out var errorCode) &&
                        errorCode.ValueKind == JsonValueKind.String &&
                        errorCode.GetString() == "identity" &&
                        ChartShareClient.InvalidateRejectedIdentity())
                    {
                        continue;
                    }
                    Log.Warning("Script assist API {Route} error: {Error}", route, err.GetString());
                    throw new InvalidOperationException(err.GetString());
                }
                // The element is cloned because doc is disposed when this iteration ends.
                return doc.RootElement.Clone();
            }
        }
    }
}
