/*
 * Declares the licence contract that LicenseFree and LicensePermanentFull implement: captions and
 * texts for display, entitlement checks for premium data, Chart Central and Excel tasks, feature
 * lookup, and UpdateLicense, which asks the implementation to refresh itself.
 */
using System;

namespace JalveVel.Licensing;

/// <summary>The licence in force (Licenser.License): what the user may do and how it is shown.</summary>
internal interface ILicense
{
    string VersionButtonCaption { get; }
    bool IsTrial { get; }
    bool HasPermanentLicense { get; }
    string ResubscribeLink { get; }
    string TextLicensedTo { get; }
    string TextUsername { get; }
    string TextSubscriptionStatus { get; }
    string LicenseType { get; }
    string LicensedTemplateSetVersion { get; }
    string ExtraLicenseInfo { get; }
    string UpdateChannelPreference { get; }
    DateTime? SubscriptionEndDate { get; }
    bool AllowFetchPremiumData { get; }
    bool AllowChartCentralPremium { get; }
    bool AllowRunExcelTask(Version minRequiredTemplateLicense);
    bool HasFeature(string featureName);
    void UpdateLicense();
}
