/*
 * SubscriberSession.TryResume and RefreshEntitlements run this task synchronously and then read
 * OutputResult. Each outcome sets its own LoginResult flag. A missing or error response, or any
 * exception, sets AuthServiceNotFound. A response that is both authenticated and session-valid
 * sets Authenticated, with roles, profile properties and the raw response. Anything else sets
 * SessionInvalid.
 */
using JalveVel.Core;
using Serilog;
using System;

namespace JalveVel.Licensing
{
    // Silent boot-time session resume: redeems the stored session token via POST api/account/session.
    // A rejected session is surfaced distinctly from an unreachable endpoint.
    internal sealed class TaskSessionResume : TaskBase
    {
        private readonly string sessionToken;

        public LoginResult OutputResult;

        internal TaskSessionResume(string sessionToken)
        {
            this.sessionToken = sessionToken;
        }

        protected override string DisplayName => "Session Resume";

        protected override bool DoTask()
        {
            // Recreated on each run, so flags from an earlier attempt never carry over.
            OutputResult = new LoginResult();

            try
            {
                // Short timeout so that during an outage the offline-grace cache can take over quickly.
                var response = AccountApiClient.Post<AccountSessionResponse>(
                    "api/account/session",
                    new AccountSessionRequest
                    {
                        SessionToken = sessionToken,
                        Client = AccountApiClient.ClientId
                    },
                    TimeSpan.FromSeconds(10));

                if (response == null || response.Error)
                {
                    OutputResult.AuthServiceNotFound = true;
                }
                else if (response.Authenticated && response.SessionValid)
                {
                    OutputResult.Authenticated = true;
                    OutputResult.roles = UserServerRoles.CreateInstance(response.Roles ?? Array.Empty<string>());
                    OutputResult.profileProps = AccountApiClient.BuildProfileProps(response);
                    OutputResult.rawResponse = response;
                }
                else
                {
                    // Also reached when the response is authenticated but not session-valid, which
                    // makes TryResume clear the stored token and cache.
                    Log.Information("Device session rejected by server: {Reason}", response.SessionInvalidReason ?? "unknown");
                    OutputResult.SessionInvalid = true;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "An error occurred during session resume.");
                OutputResult.AuthServiceNotFound = true;
            }

            // Always false; callers read OutputResult instead.
            return false;
        }
    }
}
