/*
 * Performs the interactive sign-in. It posts the user's credentials to api/account/login, asks the
 * server to issue a session token, and leaves the outcome in OutputResult for the caller. A
 * missing or error response, or any exception, sets AuthServiceNotFound, and a rejection sets
 * InvalidCredentials. Success fills in roles, profile properties, the session token and the raw
 * response, which PersistSession later caches.
 */
using JalveVel.Core;
using Serilog;
using System;

namespace JalveVel.Licensing
{
    internal sealed class TaskLogin : TaskBase
    {
        private AuthenticationCredentials credentials;

        /// <summary>
        /// Replaced by a new LoginResult at the start of each DoTask, so it holds only the latest
        /// attempt.
        /// </summary>
        public LoginResult OutputResult;

        internal TaskLogin(AuthenticationCredentials credentials)
        {
            this.credentials = credentials;
        }

        protected override string DisplayName => "Login";

        protected override bool DoTask()
        {
            OutputResult = new LoginResult();

            try
            {
                var response = AccountApiClient.Post<AccountLoginResponse>(
                    "api/account/login",
                    new AccountLoginRequest
                    {
                        UserName = credentials.userName,
                        Password = credentials.password,
                        Client = AccountApiClient.ClientId,
                        IssueSessionToken = true
                    });

                if (response == null || response.Error)
                {
                    OutputResult.AuthServiceNotFound = true;
                    OutputResult.Authenticated = false;
                }
                else if (response.Authenticated)
                {
                    OutputResult.Authenticated = true;
                    OutputResult.roles = UserServerRoles.CreateInstance(response.Roles ?? Array.Empty<string>());
                    OutputResult.profileProps = AccountApiClient.BuildProfileProps(response);
                    OutputResult.SessionToken = response.SessionToken;
                    OutputResult.rawResponse = response;
                }
                else
                {
                    OutputResult.InvalidCredentials = true;
                    OutputResult.Authenticated = false;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "An error occurred during the login operation.");
                OutputResult.AuthServiceNotFound = true;
                OutputResult.Authenticated = false;
            }

            // Returns false on every path; the outcome is reported only through OutputResult.
            return false;
        }
    }
}
