/*
 * Drives serial-key activation and later revalidation. Activate and UpdateSurety each build a
 * request from machine data (hashed hardware identifiers, machine SID, machine name, assembly
 * version) and post it as JSON to the validate endpoint. ValidateAgainstServer then maps the
 * server's Result string to EnumValidateResult, saving or clearing the signed document through
 * LicenseDocumentStore. Every license query (IsLicensed, IsTrial, LicenseInfo, HasFeature and the
 * rest) reads a LicensingCache that is built lazily from the stored document. ClearCache drops
 * that cache around each server exchange, so the next read reflects what was just saved. Key
 * checks strip input to the allowed alphabet before checking length or inserting hyphens.
 */
using JalveVel.Core;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace JalveVel.Licensing
{
    // Client side of the serial-key licensing exchange: the key and the machine's identity go to the
    // server, a server-signed license comes back and is stored locally.
    internal class SerialKeyLicensing
    {
        private const string AllowableKeyChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        /// <summary>
        /// Created eagerly. The private constructor makes Instance the only way to reach it.
        /// </summary>
        static readonly SerialKeyLicensing singleton = new SerialKeyLicensing();

        /// <summary>
        /// Recomputed on every read, so a change to ServerBase.Address applies to the next request.
        /// The path is appended directly, with no separator added.
        /// </summary>
        private static string serviceAddress => ServerBase.Address + "api/license/validate";

        /// <summary>
        /// Writes camelCase names and matches names case-insensitively on read, so PascalCase
        /// properties map to the server's JSON in both directions.
        /// </summary>
        static readonly JsonSerializerOptions wireOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// Null until LicensingCache is first read, and null again after ClearCache.
        /// </summary>
        LicensingCache licensingCache = null;
        /// <summary>
        /// The end date most recently written to the log, compared against the current one in
        /// logEntitlementOnChange.
        /// </summary>
        DateTime lastLoggedTemplateSubEnd = DateTime.MinValue;

        private SerialKeyLicensing() { }

        public static SerialKeyLicensing Instance => singleton;

        // Logs the entitlement summary only when the cached TemplateSubscriptionEndDate changes. The
        // MinValue sentinel means the first refresh after startup is always logged.
        private void logEntitlementOnChange(EnumValidateResult result)
        {
            // UpdateSurety cleared the cache before validating, so this read rebuilds it from the
            // document that ValidateAgainstServer may have just saved.
            DateTime templateSubEnd = LicensingCache.TemplateSubscriptionEndDate;
            if (templateSubEnd == lastLoggedTemplateSubEnd) return;

            lastLoggedTemplateSubEnd = templateSubEnd;
            // "current" means the end date is at or after the current local time, not just on or
            // after today's date.
            Log.Information("License refreshed ({Result}): premium data entitlement runs to {EndDate:u} ({State})",
                result, templateSubEnd, templateSubEnd >= DateTime.Now ? "current" : "expired");
        }

        /// <summary>
        /// Builds the cache from LicenseDocumentStore.Load() on first access. The field is assigned
        /// only after Initialize returns, so if Initialize throws the field stays null and the next
        /// read tries again.
        /// </summary>
        public LicensingCache LicensingCache
        {
            get
            {
                if (licensingCache == null)
                {
                    var cache = new LicensingCache();
                    cache.Initialize(LicenseDocumentStore.Load());
                    licensingCache = cache;
                }

                return licensingCache;
            }
        }

        // Forces the signed license document to be re-read on the next access.
        public void ClearCache() => licensingCache = null;

        /// <summary>
        /// Rejects a key whose stripped form isn't 30 characters before any network call. Otherwise
        /// it sends the hyphenated key in a fresh request and clears the cache. Any exception,
        /// including network, timeout and JSON failures, becomes InvalidKey.
        /// </summary>
        public EnumValidateResult Activate(string key)
        {
            if (!DoesInstallKeyMatchKeyset(key))
                return EnumValidateResult.InvalidKey;

            try
            {
                var request = BuildRequest();
                // The server always receives the canonical grouped form, whatever case, spacing or
                // separators the user typed.
                request.SerialKey = NormalizeKey(key);

                var result = ValidateAgainstServer(request);
                // Cleared on every outcome that doesn't throw, including Revoked, where the stored
                // document was just deleted.
                ClearCache();

                return result;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Serial key activation failed");
                return EnumValidateResult.InvalidKey;
            }
        }

        // Revalidates the install against the server. On failure the cached license is kept and
        // InvalidKey is returned.
        public EnumValidateResult UpdateSurety()
        {
            EnumValidateResult result = EnumValidateResult.InvalidKey;
            // Cleared before the exchange so that the cache rebuilt afterwards, first in
            // logEntitlementOnChange, reads the newly saved document.
            ClearCache();

            try
            {
                var request = BuildRequest();

                // Reuse the install guid from the signed document; without one, fall back to the legacy
                // install guid. With neither there is nothing to validate.
                var existing = LicenseDocumentStore.Load();
                // No SerialKey is set on this path; the install is identified to the server only
                // by its install guid.
                if (existing != null)
                    request.InstallGuid = existing.InstallGuid;
                else
                {
                    var legacyGuid = LicenseDocumentStore.TryGetLegacyInstallGuid();
                    if (legacyGuid == null)
                        return EnumValidateResult.InvalidKey;
                    request.InstallGuid = legacyGuid;
                }

                result = ValidateAgainstServer(request);
                // Runs for every outcome that doesn't throw, not only Ok. After Revoked, the cache
                // is rebuilt with no stored document.
                logEntitlementOnChange(result);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "UpdateSurety failed; keeping the cached license, which may be stale");
                result = EnumValidateResult.InvalidKey;
            }

            return result;
        }

        // Migrates a site that has a legacy install guid but no signed document yet. No-op once a signed
        // document exists or when no legacy guid can be read.
        public void MigrateFromLegacySuretyIfNeeded()
        {
            try
            {
                // Load reads the signed store, not the legacy one, so once migration has saved a
                // document every later call returns here.
                if (LicenseDocumentStore.Load() != null)
                    return;

                var legacyGuid = LicenseDocumentStore.TryGetLegacyInstallGuid();
                if (legacyGuid == null)
                    return;

                Log.Debug("Migrating from legacy surety, install guid {Guid}", legacyGuid);
                // UpdateSurety finds no signed document and sends the legacy guid. An Ok result
                // saves a signed document, which ends the migration.
                var result = UpdateSurety();
                Log.Debug("Legacy surety migration result: {Result}", result);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Legacy surety migration attempt failed; will retry on a later run");
            }
        }

        // Background variant used by the UI so a slow network call doesn't freeze the form.
        public async Task<EnumValidateResult> ExecuteUpdateSurety()
        {
            try
            {
                // Runs on a background task; the continuation returns to the calling context.
                return await Task.Run(UpdateSurety).ConfigureAwait(true);
            }
            catch (Exception)
            {
                // A fallback only; UpdateSurety already turns its own exceptions into InvalidKey.
                return EnumValidateResult.InvalidKey;
            }
        }

        /// <summary>
        /// Gathers the machine description that Activate and UpdateSurety share; each caller then
        /// adds SerialKey or InstallGuid. AppVersion falls back to "unknown" when the assembly has
        /// no version. MachineIdentifiers.GetCurrent runs several WMI queries, so this is the slow
        /// local step of each request.
        /// </summary>
        private static LicenseValidateRequest BuildRequest()
        {
            return new LicenseValidateRequest
            {
                MachineSid = Licenser.MachineSid,
                CpuName = Environment.MachineName,
                AppVersion = "PRO2024 " + (typeof(SerialKeyLicensing).Assembly.GetName().Version?.ToString() ?? "unknown"),
                Identifiers = MachineIdentifiers.GetCurrent(),
            };
        }

        /// <summary>
        /// Matches Result strings case-sensitively. "Revoked" deletes the stored document,
        /// "Violation" passes through, and any unrecognised string yields InvalidKey. A null or
        /// empty Result, including the null returned for a non-2xx HTTP status, also yields
        /// InvalidKey.
        /// </summary>
        private static EnumValidateResult ValidateAgainstServer(LicenseValidateRequest request)
        {
            var response = PostValidate(request);
            if (response == null || string.IsNullOrEmpty(response.Result))
            {
                Log.Debug("License validate: no/empty response from server");
                return EnumValidateResult.InvalidKey;
            }

            Log.Debug("License validate: server returned Result={Result}", response.Result);
            switch (response.Result)
            {
                case "Ok":
                    // Only a document whose signature verifies is persisted.
                    if (LicenseDocumentStore.Save(response.LicenseJson, response.Signature))
                        return EnumValidateResult.Ok;
                    // Reached only when Save rejected the document; control leaves the switch and
                    // reaches the signature-failure return below.
                    break;

                case "Revoked":
                    LicenseDocumentStore.Clear();
                    return EnumValidateResult.Revoked;

                case "Violation":
                    return EnumValidateResult.Violation;

                case "InvalidKey":
                default:
                    return EnumValidateResult.InvalidKey;
            }

            Log.Debug("License response failed signature verification");
            return EnumValidateResult.InvalidKey;
        }

        /// <summary>
        /// Sends a synchronous POST through HttpClient.Send with a 30-second timeout. A non-2xx
        /// status returns null. Timeouts, connection errors and a 2xx body that isn't valid JSON
        /// throw to the callers, whose catch blocks turn them into InvalidKey.
        /// </summary>
        private static LicenseValidateResponse PostValidate(LicenseValidateRequest request)
        {
            string json = JsonSerializer.Serialize(request, wireOptions);

            // A new client for each call, disposed along with the request and response.
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(30);

            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, serviceAddress) { Content = content };
            using var response = client.Send(httpRequest);

            if (!response.IsSuccessStatusCode)
            {
                Log.Debug("License validate returned HTTP {Status}", response.StatusCode);
                return null;
            }

            using var responseReader = new StreamReader(response.Content.ReadAsStream());
            return JsonSerializer.Deserialize<LicenseValidateResponse>(responseReader.ReadToEnd(), wireOptions);
        }

        public bool IsTrial => LicensingCache.IsTrial;
        public bool IsLicensed => LicensingCache.IsLicensed;
        public bool IsTrialExpired => LicensingCache.IsTrialExpired;
        public Guid InstallGuid => LicensingCache.InstallGuid;
        // Whole days left in the trial.
        public int GetTrialDaysLeft() => (int)(LicensingCache.TrialExpires - DateTime.Now.Date).TotalDays;
        public string CustomerName => LicensingCache.CustomerName;

        /// <summary>
        /// A diagnostic summary. Trial fields appear only for trial licenses, and TrialDaysLeft
        /// only while the trial hasn't expired. Example: an unlicensed install yields just
        /// "IsLicensed:False, " with its trailing separator. A paid license lists the customer,
        /// install counts, IsTrial:False and the install guid.
        /// </summary>
        public string LicenseInfo
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("IsLicensed:{0}, ", IsLicensed);
                if (IsLicensed)
                {
                    sb.AppendFormat("CustomerName:{0}, ", LicensingCache.CustomerName);
                    sb.AppendFormat("InstallCount:{0}, ", LicensingCache.InstallCount);
                    sb.AppendFormat("MaxInstalls:{0}, ", LicensingCache.MaxInstalls);
                    sb.AppendFormat("IsTrial:{0}, ", LicensingCache.IsTrial);
                    if (IsTrial)
                    {
                        sb.AppendFormat("IsTrialExpired:{0}, ", LicensingCache.IsTrialExpired);
                        if (!IsTrialExpired)
                            sb.AppendFormat("TrialDaysLeft:{0}, ", GetTrialDaysLeft());
                    }
                    sb.AppendFormat("InstallGuid:{0}", LicensingCache.InstallGuid);
                }

                return sb.ToString();
            }
        }

        public Version LicensedTemplateSetVersion => LicensingCache.LicensedTemplateSetVersion;
        public DateTime TemplateSubscriptionEndDate => LicensingCache.TemplateSubscriptionEndDate;

        public bool HasFeature(string featureName)
        {
            return LicensingCache.HasFeature(featureName);
        }

        /// <summary>
        /// Precedence is: unlicensed, then trial (expired, or days remaining), then the customer
        /// name. Example: a licensed trial with 3 whole days left shows "Trial, 3 days remaining".
        /// </summary>
        public string LicensedToDisplayText
        {
            get
            {
                string text = string.Empty;

                if (!LicensingCache.IsLicensed)
                    text = "Unlicensed";
                else if (LicensingCache.IsTrial)
                {
                    text = "Trial License";
                    if (IsTrialExpired)
                        text = "Trial Expired";
                    else
                        text = string.Format("Trial, {0} days remaining", GetTrialDaysLeft());
                }
                else
                {
                    text = LicensingCache.CustomerName;
                }

                return text;
            }
        }

        // A license key is 6 groups of 5 allowable characters separated by hyphens, 35 chars total.
        // The validity check/formatting strips any input down to those chars.
        public static bool DoesInstallKeyMatchKeyset(string key)
        {
            // Null or blank input is rejected here, before StripKey would call ToUpperInvariant on
            // it.
            if (string.IsNullOrWhiteSpace(key))
                return false;

            return StripKey(key).Length == 30;
        }

        /// <summary>
        /// Uppercases with the invariant culture, so locale casing rules don't change the result.
        /// It then keeps, in order, only characters found in AllowableKeyChars.
        /// </summary>
        private static string StripKey(string key)
        {
            StringBuilder strippedKeyStringBuilder = new StringBuilder();
            string upperKey = key.ToUpperInvariant();

            for (int i = 0; i < upperKey.Length; i++)
            {
                char c = upperKey[i];
                if (AllowableKeyChars.IndexOf(c) >= 0)
                    strippedKeyStringBuilder.Append(c);
            }
            return strippedKeyStringBuilder.ToString();
        }

        /// <summary>
        /// Example: for a 30-character stripped key, hyphens go in at 25, 20, 15, 10 and 5. Working
        /// from the right keeps the earlier positions valid, giving six groups of five and 35
        /// characters. A key of any other length comes back stripped but without hyphens.
        /// </summary>
        private static string NormalizeKey(string key)
        {
            StringBuilder formattedKeyStringBuilder = new StringBuilder(StripKey(key));

            if (formattedKeyStringBuilder.Length == 30)
            {
                for (int i = 25; i > 0; i -= 5)
                    formattedKeyStringBuilder.Insert(i, '-');
            }

            return formattedKeyStringBuilder.ToString();
        }

        // Retained for API continuity with callers; there is nothing separate to switch on here.
        public static void EnableLicensedFeatures()
        {
        }
    }
}
