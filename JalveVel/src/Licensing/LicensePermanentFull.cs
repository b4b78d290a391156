using System;

namespace JalveVel.Licensing;

/// <summary>
/// Full (non-trial) serial-key licence: what the machine's verified licence document grants
/// (SerialKeyLicensing). Premium data and Chart Central premium last while its template
/// subscription runs; templates up to the licensed template set version may run.
/// </summary>
internal sealed class LicensePermanentFull : ILicense
{
    private static SerialKeyLicensing Keys => SerialKeyLicensing.Instance;

    private static bool SubscriptionActive => Keys.IsLicensed && Keys.TemplateSubscriptionEndDate >= DateTime.UtcNow.Date;

    public string VersionButtonCaption => "PRO";

    public bool IsTrial => false;

    public bool HasPermanentLicense => Keys.IsLicensed;

    public string ResubscribeLink => JalveVel.Core.BrowserLauncher.GetRedirUrl("resubscribe-premiumdata", "license");

    public string TextLicensedTo => Keys.LicensedToDisplayText;

    public string TextUsername => string.Empty;

    public string TextSubscriptionStatus => SubscriptionActive ? "Active" : "Expired";

    public string LicenseType => "PermanentFull";

    public string LicensedTemplateSetVersion => Keys.LicensedTemplateSetVersion?.ToString() ?? string.Empty;

    public string ExtraLicenseInfo => Keys.LicenseInfo;

    public string UpdateChannelPreference => Keys.LicensingCache.UpdateChannel ?? string.Empty;

    public DateTime? SubscriptionEndDate => Keys.TemplateSubscriptionEndDate;

    public bool AllowFetchPremiumData => SubscriptionActive;

    public bool AllowChartCentralPremium => SubscriptionActive;

    public bool AllowRunExcelTask(Version minRequiredTemplateLicense) =>
        Keys.IsLicensed && (SubscriptionActive || (minRequiredTemplateLicense != null && Keys.LicensedTemplateSetVersion >= minRequiredTemplateLicense));

    public bool HasFeature(string featureName) => Keys.IsLicensed && Keys.HasFeature(featureName);

    /// <summary>Revalidates with the licence server; a refusal leaves the stored document as it is.</summary>
    public void UpdateLicense() => Keys.UpdateSurety();
}
