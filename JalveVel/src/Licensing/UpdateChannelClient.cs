using JalveVel.Core;
using Serilog;
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace JalveVel.Licensing
{
    // Sets the account's update-channel preference on the server. The caller should not persist the
    // setting locally when this returns a failure message.
    internal static class UpdateChannelClient
    {
        private static string serviceAddress => ServerBase.Address + "api/account/updatechannel";

        static readonly JsonSerializerOptions wireOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// Sets the calling seat's update-channel preference. Returns null on success, or a short
        /// human-readable failure message the caller can show inline. Never throws. On success the
        /// in-memory preference is updated as well.
        /// </summary>
        public static async System.Threading.Tasks.Task<string> SetAsync(string channel)
        {
            try
            {
                string identityToken = await ChartShareClient.GetIdentityTokenAsync();
                // An empty token stops here, before any request is sent.
                if (string.IsNullOrEmpty(identityToken))
                    return "Could not establish your identity with the JalveVel server. Please check your connection and try again.";

                // Serialized with the names identityToken and channel; the camel-case policy
                // leaves them unchanged.
                string json = JsonSerializer.Serialize(new { identityToken, channel }, wireOptions);

                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(30);

                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using HttpResponseMessage response = await client.PostAsync(serviceAddress, content);
                // A non-success status, an exception and a timeout after 30 seconds can all return
                // the same message; only the log tells them apart.
                if (!response.IsSuccessStatusCode)
                {
                    Log.Warning("Update channel POST returned HTTP {Status}", response.StatusCode);
                    return "The JalveVel server could not be reached. Please try again later.";
                }

                string body = await response.Content.ReadAsStringAsync();
                var parsed = JsonSerializer.Deserialize<UpdateChannelResponse>(body, wireOptions);
                // A literal null body deserializes to null and counts as rejected; an empty or
                // malformed body throws and lands in the catch.
                if (parsed == null || !parsed.Ok)
                {
                    Log.Warning("Update channel POST rejected: {Error}", parsed?.Error ?? "(no body)");
                    return "The JalveVel server did not accept the change. Please try again later.";
                }

                // The server persisted it; refresh the in-memory value for this launch.
                Licenser.SetUpdateChannelPreferenceInMemory(channel);
                Log.Information("Update channel preference set to {Channel}", channel);
                return null;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Update channel POST failed");
                return "The JalveVel server could not be reached. Please try again later.";
            }
        }

        /// <summary>
        /// Properties bind case-insensitively, so the server's ok and error fields match here. A
        /// missing Ok reads as false.
        /// </summary>
        private class UpdateChannelResponse
        {
            public bool Ok { get; set; }
            public string Error { get; set; }
        }
    }
}
