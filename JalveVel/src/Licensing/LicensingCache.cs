/*
 * Holds licensing state copied from a LicenseDocument for quick checks. Initialize with a null
 * document only sets IsLicensed to false and leaves every other property as it was. With a
 * document it overwrites them, converting the template-set version and the subscription end date,
 * and replaces Features only when the document supplies a list.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace JalveVel.Licensing;

internal class LicensingCache
{
    public HashSet<string> Features { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string UpdateChannel { get; set; } = string.Empty;

    public LicensingCache()
    {
    }

    public void Initialize(LicenseDocument document)
    {
        IsLicensed = (document != null);

        if (IsLicensed)
        {
            IsTrial = document.IsTrial;
            TrialExpires = document.TrialExpires;
            // Evaluated once, against local time at initialization; it does not change as time
            // passes afterwards.
            IsTrialExpired = (document.TrialExpires < DateTime.Now);

            CustomerName = document.CustomerName;
            MaxInstalls = document.ViolationLimit;
            InstallCount = document.UsageCount;
            InstallGuid = document.InstallGuid;

            // An empty or unparsable version leaves 0.0, and the parse error is logged at debug
            // level rather than thrown.
            Version templateVersionLicensed = new Version();
            if (!string.IsNullOrEmpty(document.LicensedTemplateSetVersion))
            {
                try
                {
                    templateVersionLicensed = new Version(document.LicensedTemplateSetVersion);
                }
                catch (Exception)
                {
                    Serilog.Log.Debug("Error reading LicensedTemplateSetVersion");
                }
            }
            LicensedTemplateSetVersion = templateVersionLicensed;

            // A fixed fallback date when the document has no end date. ToUniversalTime treats an
            // Unspecified or Local value as local time and leaves a Utc value unchanged.
            DateTime templateEnd = new DateTime(2012, 1, 1);
            if (document.TemplateSubscriptionEndDate.HasValue)
            {
                templateEnd = document.TemplateSubscriptionEndDate.Value;
            }
            TemplateSubscriptionEndDate = templateEnd.ToUniversalTime();

            if (document.Features != null)
            {
                Features = new HashSet<string>(document.Features, StringComparer.OrdinalIgnoreCase);
            }
            UpdateChannel = document.UpdateChannel ?? string.Empty;
        }
    }

    public bool HasFeature(string featureName) => Features.Contains(featureName);

    public bool IsTrial { get; set; }

    public bool IsLicensed { get; set; }

    public bool IsTrialExpired { get; set; }

    public string CustomerName { get; set; }

    public int InstallCount { get; set; }

    public int MaxInstalls { get; set; }

    public DateTime TrialExpires { get; set; }

    public Guid InstallGuid { get; set; }

    public Version LicensedTemplateSetVersion { get; set; }

    public DateTime TemplateSubscriptionEndDate { get; set; }

}
