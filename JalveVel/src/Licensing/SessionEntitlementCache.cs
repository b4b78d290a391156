/*
 * Keeps sign-in working across restarts and outages. SubscriberSession.Establish turns a
 * LoginResult's roles and server profile properties into a Licenser.License and a SessionOutcome.
 * TryResume redeems the stored session token through TaskSessionResume and saves the raw response
 * to SessionEntitlementCache when the outcome is licensed. When no server answer arrives,
 * TryResume rebuilds a LoginResult from that file and runs the same Establish logic, but only
 * within GraceWindow of the write time. A rejected session clears both the stored token and the
 * cache file, and LoginSettings is reloaded before each write.
 */
using JalveVel.Core;
using Serilog;
using System;
using System.IO;
using System.Text.Json;

namespace JalveVel.Licensing
{
    // Offline grace for sign-in. Once the live entitlement check succeeds, the raw account/login response
    // is cached; when the API is unreachable the app runs on that cached entitlement for a bounded window
    // measured from when the cache was written.
    internal static class SessionEntitlementCache
    {
        /// <summary>
        /// Measured against CachedUtc, which every Save resets, so each successful licensed check
        /// restarts the 14 days.
        /// </summary>
        internal static readonly TimeSpan GraceWindow = TimeSpan.FromDays(14);

        /// <summary>
        /// TryLoad reads with the same options; indentation affects only the written file's layout.
        /// </summary>
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// The on-disk envelope holds the UTC write time and the server response unchanged, so the
        /// offline path can rebuild profile properties from it with BuildProfileProps.
        /// </summary>
        private sealed class CacheFile
        {
            public DateTime CachedUtc { get; set; }
            public AccountLoginResponse Response { get; set; }
        }

        /// <summary>
        /// Writes to a temporary file and then moves it over the real path, so the final path never
        /// holds a partly written file. Failures are logged and swallowed, and the caller carries
        /// on.
        /// </summary>
        internal static void Save(AccountLoginResponse response)
        {
            if (response == null) return;
            try
            {
                string path = PathResolver.SessionCacheFilename;
                // Creates the folder on first use; does nothing when it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string tempPath = path + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(
                    new CacheFile { CachedUtc = DateTime.UtcNow, Response = response }, options));
                File.Move(tempPath, path, overwrite: true);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not write session entitlement cache");
            }
        }

        /// <summary>
        /// Returns false, with null and default outputs, for a missing file, a file without a
        /// Response, or any read or parse exception (which is logged). CachedUtc is returned as
        /// stored; the caller applies GraceWindow.
        /// </summary>
        internal static bool TryLoad(out AccountLoginResponse response, out DateTime cachedUtc)
        {
            response = null;
            cachedUtc = default;
            try
            {
                string path = PathResolver.SessionCacheFilename;
                if (!File.Exists(path)) return false;
                CacheFile file = JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(path), options);
                if (file?.Response == null) return false;
                response = file.Response;
                cachedUtc = file.CachedUtc;
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not read session entitlement cache");
                return false;
            }
        }

        /// <summary>
        /// A missing file is not an error; a failed delete is only logged.
        /// </summary>
        internal static void Delete()
        {
            try
            {
                string path = PathResolver.SessionCacheFilename;
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not delete session entitlement cache");
            }
        }
    }

    // Establishes the subscriber session from a successful account/login or account/session response,
    // shared by the fresh sign-in path and the silent boot-time resume. Sets the in-memory Licenser
    // license and reports why no entitlement applies. Pure session state; no UI.
    internal static class SubscriberSession
    {
        // LicensedChartCentral is only established when the running client is ChartCentral.
        // TemplatesExpired and NotAuthorized stay last.
        internal enum SessionOutcome
        {
            /// <summary>
            /// The first four values are the licensed outcomes IsLicensed recognises; Establish
            /// returns the other three without setting Licenser.License.
            /// </summary>
            LicensedTrial,
            LicensedSubscriber,
            LicensedPermanent,
            LicensedChartCentral,
            TrialExpired,
            TemplatesExpired,
            NotAuthorized
        }

        internal static bool IsLicensed(SessionOutcome outcome) =>
            outcome == SessionOutcome.LicensedTrial ||
            outcome == SessionOutcome.LicensedSubscriber ||
            outcome == SessionOutcome.LicensedPermanent ||
            outcome == SessionOutcome.LicensedChartCentral;

        /// <summary>
        /// An exact, case-sensitive comparison with the client product name.
        /// </summary>
        private static bool IsChartCentralClient => AccountApiClient.ClientProductName == "ChartCentral";

        /// <summary>
        /// Branch order decides precedence, and every comparison uses the server's date and
        /// includes the end day. Example: on server day 10, a subscriber flagged as trial from day
        /// 1 to day 20 gets LicensedTrial even if a paid subscription also runs.
        /// </summary>
        internal static SessionOutcome Establish(LoginResult result)
        {
            var roles = result.roles;
            var props = UserServerProperties.CreateInstance(result.profileProps);

            if (roles.Subscriber && props.IsTrial && props.DateTrialFrom.Date <= props.ServerTime.Date &&
                props.DateTrialTo.Date >= props.ServerTime.Date)
            {
                Licenser.License = new LicenseSubscriptionTrial(props.DateTrialFrom, props.DateTrialTo, props.ServerTime);
                return SessionOutcome.LicensedTrial;
            }

            if (roles.Subscriber)
            {
                // Uses the later of the maintenance end and the template-subscription end, as a
                // date. Example: maintenance ends day 30 and templates day 15, so the end is day
                // 30.
                var subscriptionEndDate = (props.MaintenanceEndDate.Date >= props.TemplateSubEndDate.Date
                    ? props.MaintenanceEndDate : props.TemplateSubEndDate).Date;

                if (subscriptionEndDate >= props.ServerTime.Date)
                {
                    Licenser.License = new LicenseSubscriptionFull(
                        subscriptionEndDate, props.ServerTime, props.PurchasedJalveVel, false);
                    return props.PurchasedJalveVel ? SessionOutcome.LicensedPermanent : SessionOutcome.LicensedSubscriber;
                }
            }

            // Checked after the subscriber branches so a subscriber's entitlement outranks it, and only
            // when the account carries a ChartCentral subscription that has not yet ended.
            if (IsChartCentralClient)
            {
                DateTime chartCentralEndDate = props.ChartCentralSubEndDate.Date;
                if (chartCentralEndDate >= props.ServerTime.Date)
                {
                    Licenser.License = new LicenseSubscriptionFull(chartCentralEndDate, props.ServerTime, false, true);
                    return SessionOutcome.LicensedChartCentral;
                }
            }

            // Any trial-flagged account that reaches this point reports TrialExpired, whether its
            // window has passed or it lacks the Subscriber role.
            if (props.IsTrial)
                return SessionOutcome.TrialExpired;

            if (props.PurchasedJalveVel)
                return SessionOutcome.TemplatesExpired;

            // A ChartCentral client whose ChartCentral subscription has lapsed is treated like
            // TemplatesExpired; an account with no ChartCentral end date at all stays NotAuthorized.
            if (IsChartCentralClient && props.ChartCentralSubEndDate != default)
                return SessionOutcome.TemplatesExpired;

            return SessionOutcome.NotAuthorized;
        }

        /// <summary>
        /// Sets a free-account license without running Establish. The cache file that
        /// PersistSession just wrote is then deleted, so an offline resume finds no cached
        /// entitlement for this account.
        /// </summary>
        internal static void EstablishFreeAccountSession(LoginResult result, string userName)
        {
            Licenser.License = new LicenseFreeAccount();
            PersistSession(result, userName);
            SessionEntitlementCache.Delete();
        }

        // Refreshes the cached entitlements using the stored session token.
        internal static void RefreshEntitlements()
        {
            // Returns quietly with no token, when the task throws, or when the result is null or
            // unauthenticated. Unlike TryResume, a rejected session here leaves the token and
            // cache in place.
            string sessionToken = JalveVel.Properties.LoginSettings.Default.SessionToken;
            if (string.IsNullOrEmpty(sessionToken)) return;

            var task = new TaskSessionResume(sessionToken);
            try
            {
                task.TaskStart(null);
            }
            catch
            {
                return;
            }

            LoginResult result = task.OutputResult;
            if (result == null || !result.Authenticated) return;

            // Establish replaces Licenser.License when licensed. The cache is refreshed only for a
            // licensed outcome, so an unlicensed answer leaves the older file and its grace window
            // alone.
            if (IsLicensed(Establish(result)))
                SessionEntitlementCache.Save(result.rawResponse);
        }

        /// <summary>
        /// Records the sign-in in LoginSettings and caches the raw response. Reloading first picks
        /// up values saved elsewhere, so only the four fields set here change. A missing token is
        /// stored as empty, which makes a later TryResume return NoSession.
        /// </summary>
        internal static void PersistSession(LoginResult result, string userName)
        {
            JalveVel.Properties.LoginSettings.Default.Reload();
            JalveVel.Properties.LoginSettings.Default.LastLoginDate = DateTime.Now;
            JalveVel.Properties.LoginSettings.Default.LastUserName = userName;
            JalveVel.Properties.LoginSettings.Default.SessionToken = result.SessionToken ?? string.Empty;
            JalveVel.Properties.LoginSettings.Default.AuthenticationPreference = Licenser.AuthenticationPreferenceUsername;
            JalveVel.Properties.LoginSettings.Default.Save();

            if (string.IsNullOrEmpty(result.SessionToken))
            {
                Log.Warning("Login succeeded but the server minted no session token");
            }

            // Saved without checking the outcome, unlike in RefreshEntitlements and TryResume.
            SessionEntitlementCache.Save(result.rawResponse);
        }

        /// <summary>
        /// Resumed and ResumedFromCache are the licensed results. SessionInvalid and
        /// EntitlementLapsed mean the server answered. Unreachable covers no answer combined with a
        /// missing, stale or unlicensed cache.
        /// </summary>
        internal enum ResumeResult
        {
            NoSession,
            Resumed,
            ResumedFromCache,
            SessionInvalid,
            EntitlementLapsed,
            Unreachable
        }

        // Silent boot-time resume from the stored device session.
        internal static ResumeResult TryResume(out SessionOutcome outcome)
        {
            // NotAuthorized is the default, so every exit that doesn't establish a license still
            // returns a defined outcome.
            outcome = SessionOutcome.NotAuthorized;

            string sessionToken = JalveVel.Properties.LoginSettings.Default.SessionToken;
            if (string.IsNullOrEmpty(sessionToken))
                return ResumeResult.NoSession;

            var task = new TaskSessionResume(sessionToken);
            try
            {
                task.TaskStart(null);
            }
            catch
            {
                // Treated as unreachable below (AuthServiceNotFound).
            }

            // If the task left no result at all, it is handled as an unreachable server.
            LoginResult result = task.OutputResult ?? new LoginResult { AuthServiceNotFound = true };

            if (result.Authenticated)
            {
                outcome = Establish(result);
                if (IsLicensed(outcome))
                {
                    // Saving restarts the grace window, and LastLoginDate records the silent
                    // resume.
                    SessionEntitlementCache.Save(result.rawResponse);
                    JalveVel.Properties.LoginSettings.Default.Reload();
                    JalveVel.Properties.LoginSettings.Default.LastLoginDate = DateTime.Now;
                    JalveVel.Properties.LoginSettings.Default.Save();
                    return ResumeResult.Resumed;
                }

                // The server answered but grants nothing, so the cache is dropped and a later
                // outage can't restore the lapsed entitlement.
                SessionEntitlementCache.Delete();
                return ResumeResult.EntitlementLapsed;
            }

            if (result.SessionInvalid)
            {
                // Reload first so a concurrent token write isn't clobbered.
                JalveVel.Properties.LoginSettings.Default.Reload();
                JalveVel.Properties.LoginSettings.Default.SessionToken = string.Empty;
                JalveVel.Properties.LoginSettings.Default.Save();
                SessionEntitlementCache.Delete();
                return ResumeResult.SessionInvalid;
            }

            // No server answer (network / API down). Within the grace window, fall back on the last
            // cached entitlement.
            if (SessionEntitlementCache.TryLoad(out var cachedResponse, out var cachedUtc) &&
                DateTime.UtcNow - cachedUtc <= SessionEntitlementCache.GraceWindow)
            {
                // Example: a cache written 3 days ago passes the 14-day check, and
                // BuildResultFromCache moves the server time forward 3 days. A cached subscription
                // that ended during those 3 days then fails Establish, and resume reports
                // Unreachable.
                outcome = Establish(BuildResultFromCache(cachedResponse, cachedUtc));
                if (IsLicensed(outcome))
                {
                    Log.Warning("Server unreachable; running on cached entitlements from {CachedUtc:u}", cachedUtc);
                    return ResumeResult.ResumedFromCache;
                }
            }

            return ResumeResult.Unreachable;
        }

        /// <summary>
        /// Builds the same authenticated LoginResult shape TaskLogin produces for a live login,
        /// minus the session token. The cached response object is changed in memory, but the file
        /// isn't rewritten.
        /// </summary>
        private static LoginResult BuildResultFromCache(AccountLoginResponse cached, DateTime cachedUtc)
        {
            // Advance server time by the age of the cache so days-left math doesn't overstate how much
            // time remains.
            cached.ServerTimeUtc += DateTime.UtcNow - cachedUtc;

            return new LoginResult
            {
                Authenticated = true,
                roles = UserServerRoles.CreateInstance(cached.Roles ?? Array.Empty<string>()),
                profileProps = AccountApiClient.BuildProfileProps(cached),
                rawResponse = cached
            };
        }
    }
}
