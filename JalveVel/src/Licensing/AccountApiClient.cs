/*
 * Sends requests to the account service and turns login replies into a profile dictionary. Post
 * serializes the request, wraps it with LicenseXorCipher.EW, posts it to ServerBase.Address plus
 * the route and deserializes the reply into the caller's type. RevokeSession is a best-effort Post
 * with a 10 second timeout; its failures are only logged. BuildProfileProps produces the keys that
 * UserServerProperties.CreateInstance reads. The remaining classes are the request and response
 * shapes that go over the wire, plus a credentials holder.
 */
using JalveVel.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace JalveVel.Licensing
{
    // Client of the account service (sign-in, device sessions): each request is JSON, sent in the
    // LicenseXorCipher envelope as one JSON string to ServerBase.Address + route; replies are plain JSON.
    internal static class AccountApiClient
    {
        /// <summary>
        /// Reply property names that differ only in case, such as camelCase ones, still bind to the
        /// PascalCase properties of the response classes.
        /// </summary>
        static readonly JsonSerializerOptions wireOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        /// <summary>Product name of the running client, e.g. "ChartCentral"; set once at start.</summary>
        public static string ClientProductName { get; set; }

        /// <summary>
        /// Gives the product name, or "JalveVel" when none was set, then a space and the assembly
        /// version.
        /// </summary>
        public static string ClientId => (ClientProductName ?? "JalveVel") + " " + typeof(AccountApiClient).Assembly.GetName().Version;

        /// <summary>Null when the server answers with an HTTP error; network failures throw.</summary>
        public static T Post<T>(string route, object request, TimeSpan? timeout = null) where T : class
        {
            // Each call creates and disposes its own HttpClient; the timeout defaults to 30
            // seconds.
            using var client = new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(30) };
            // Serializing with the runtime type writes every property of the concrete request
            // class, not just the members of object.
            string wire = LicenseXorCipher.EW(JsonSerializer.Serialize(request, request.GetType()));
            // Base64 output contains only letters, digits, '+', '/' and '=', so wrapping it in
            // quotes gives a valid JSON string literal without any escaping.
            using var content = new StringContent($"\"{wire}\"", Encoding.UTF8, "application/json");
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, ServerBase.Address + route) { Content = content };
            // The synchronous Send blocks the calling thread, and timeouts or network errors
            // propagate to the caller as exceptions.
            using var response = client.Send(httpRequest);
            if (!response.IsSuccessStatusCode)
                return null;
            using var reader = new StreamReader(response.Content.ReadAsStream());
            // A literal "null" body also yields null here, and a malformed body throws
            // JsonException.
            return JsonSerializer.Deserialize<T>(reader.ReadToEnd(), wireOptions);
        }

        /// <summary>
        /// The reply is ignored and every exception is caught, so a failed revoke never reaches the
        /// caller.
        /// </summary>
        public static void RevokeSession(string sessionToken)
        {
            try
            {
                Post<AccountSessionResponse>("api/account/session/revoke",
                    new AccountSessionRequest { SessionToken = sessionToken, Client = ClientId }, TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "Session revoke failed");
            }
        }

        // The profile as UserServerProperties.CreateInstance reads it.
        public static Dictionary<string, object> BuildProfileProps(AccountLoginResponse r) => new Dictionary<string, object>
        {
            ["UserName"] = r.UserName,
            ["DisplayName"] = r.DisplayName,
            ["IdentityToken"] = r.IdentityToken,
            ["UpdateChannel"] = r.UpdateChannel,
            ["Features"] = r.Features ?? Array.Empty<string>(),
            ["PurchasedJalveVel"] = r.PurchasedJalveVel,
            ["IsTrial"] = r.IsTrial,
            ["DateTrialFrom"] = r.DateTrialFrom,
            ["DateTrialTo"] = r.DateTrialTo,
            ["MaintenanceEndDate"] = r.MaintenanceEndDate,
            ["TemplateSubEndDate"] = r.TemplateSubEndDate,
            ["ChartCentralSubEndDate"] = r.ChartCentralSubEndDate,
            ["ServerTime"] = r.ServerTimeUtc,
        };
    }

    internal class AccountLoginRequest
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Client { get; set; }
        public bool IssueSessionToken { get; set; }
    }

    internal class AccountSessionRequest
    {
        public string SessionToken { get; set; }
        public string Client { get; set; }
    }

    /// <summary>
    /// BuildProfileProps copies these fields one to one, except that ServerTimeUtc is stored under
    /// the key "ServerTime".
    /// </summary>
    internal class AccountLoginResponse
    {
        public bool Error { get; set; }
        public bool Authenticated { get; set; }
        public string[] Roles { get; set; }
        public string SessionToken { get; set; }
        public DateTime ServerTimeUtc { get; set; }
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public string IdentityToken { get; set; }
        public string UpdateChannel { get; set; }
        public string[] Features { get; set; }
        public bool PurchasedJalveVel { get; set; }
        public bool IsTrial { get; set; }
        public DateTime DateTrialFrom { get; set; }
        public DateTime DateTrialTo { get; set; }
        public DateTime MaintenanceEndDate { get; set; }
        public DateTime TemplateSubEndDate { get; set; }
        public DateTime ChartCentralSubEndDate { get; set; }
    }

    /// <summary>
    /// Because it inherits the login fields, a session reply carries the full profile as well as
    /// whether the session is valid.
    /// </summary>
    internal class AccountSessionResponse : AccountLoginResponse
    {
        public bool SessionValid { get; set; }
        public string SessionInvalidReason { get; set; }
    }

    /// <summary>
    /// The fields are readonly, so a set of credentials cannot change after construction.
    /// </summary>
    internal class AuthenticationCredentials
    {
        internal readonly string userName;
        internal readonly string password;
        internal readonly bool rememberMe;

        internal AuthenticationCredentials(string userName, string password, bool rememberMe)
        {
            this.userName = userName;
            this.password = password;
            this.rememberMe = rememberMe;
        }
    }
}
