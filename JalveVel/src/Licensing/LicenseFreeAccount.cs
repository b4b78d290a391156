using System;

namespace JalveVel.Licensing;

/// <summary>
/// Account exists (signed in) but no usable subscription: lapsed, or entitlements cleared.
/// </summary>
internal sealed class LicenseFreeAccount : ILicense
{
    /// <summary>
    /// Latest end date across the account's entitlements. Default = no entitlement
    /// found at all (true free account that never subscribed).
    /// </summary>
    private static DateTime LapsedEntitlementEnd
    {
        // Dates are compared with their time dropped, so two entitlements ending the same day
        // count as equal.
        get
        {
            UserServerProperties p = UserServerProperties.Instance;
            DateTime end = p.MaintenanceEndDate.Date;

            if (p.TemplateSubEndDate.Date > end)
            {
                end = p.TemplateSubEndDate.Date;
            }

            if (p.ChartCentralSubEndDate.Date > end)
            {
                end = p.ChartCentralSubEndDate.Date;
            }

            // A trial end date counts only while the account is still flagged as a trial.
            if (p.IsTrial && p.DateTrialTo.Date > end)
            {
                end = p.DateTrialTo.Date;
            }

            return end;
        }
    }

    public string VersionButtonCaption => "Free";

    public bool HasPermanentLicense => UserServerProperties.Instance.PurchasedJalveVel;

    public bool IsTrial => false;

    /// <summary>"Expired" if they once had an entitlement, otherwise blank (true free account).</summary>
    public string TextSubscriptionStatus => LapsedEntitlementEnd != default ? "Expired" : string.Empty;

    public string TextLicensedTo => UserServerProperties.Instance.DisplayName;

    public string TextUsername => UserServerProperties.Instance.UserName;

    public string LicenseType => "FreeAccount";

    public string LicensedTemplateSetVersion => string.Empty;

    public string ExtraLicenseInfo => string.Empty;

    /// <summary>Date their data access lapsed; null for a fresh free account.</summary>
    public DateTime? SubscriptionEndDate => LapsedEntitlementEnd != default ? LapsedEntitlementEnd : null;

    /// <summary>
    /// A free account can never run template tasks, whatever version is required.
    /// </summary>
    public bool AllowRunExcelTask(Version minRequiredTemplateLicense) => false;

    public bool AllowFetchPremiumData => false;

    public bool AllowChartCentralPremium => false;

    public bool AllowRunFormulaOnPkgAData => false;

    /// <summary>
    /// Unlike the subscriber licence, this refreshes on every call with no rate limit.
    /// </summary>
    public void UpdateLicense() => SubscriberSession.RefreshEntitlements();

    /// <summary>
    /// Users who bought the app are sent to the premium-data resubscribe page, everyone else to the
    /// full product page.
    /// </summary>
    public string ResubscribeLink => !HasPermanentLicense
        ? JalveVel.Core.BrowserLauncher.GetRedirUrl("resubscribe-erpro", "free")
        : JalveVel.Core.BrowserLauncher.GetRedirUrl("resubscribe-premiumdata", "free");

    public bool HasFeature(string featureName) => UserServerProperties.Instance.HasFeature(featureName);

    public string UpdateChannelPreference => UserServerProperties.Instance.UpdateChannel ?? string.Empty;
}
