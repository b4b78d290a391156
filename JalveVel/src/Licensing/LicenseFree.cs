/*
 * Implements ILicense with fixed answers: every permission and feature check returns false, the
 * caption and type read "Free", the other texts are empty and the end date is null. UpdateLicense
 * does nothing, and only ResubscribeLink is computed, through BrowserLauncher.GetRedirUrl.
 */
using System;

namespace JalveVel.Licensing;

/// <summary>
/// Anonymous free baseline: no account, no serial key. Nothing premium is allowed.
/// </summary>
internal sealed class LicenseFree : ILicense
{
    public string VersionButtonCaption => "Free";

    public bool IsTrial => false;

    public bool HasPermanentLicense => false;

    public string ResubscribeLink => JalveVel.Core.BrowserLauncher.GetRedirUrl("resubscribe-erpro", "free");

    public string TextLicensedTo => string.Empty;

    public string TextUsername => string.Empty;

    public string TextSubscriptionStatus => string.Empty;

    public string LicenseType => "Free";

    public string LicensedTemplateSetVersion => string.Empty;

    public string ExtraLicenseInfo => string.Empty;

    public string UpdateChannelPreference => string.Empty;

    public DateTime? SubscriptionEndDate => null;

    public bool AllowFetchPremiumData => false;

    public bool AllowChartCentralPremium => false;

    /// <summary>
    /// Returns false for any version, including null.
    /// </summary>
    public bool AllowRunExcelTask(Version minRequiredTemplateLicense) => false;

    public bool HasFeature(string featureName) => false;

    public void UpdateLicense()
    {
    }
}
