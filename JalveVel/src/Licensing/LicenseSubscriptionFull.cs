/*
 * Represents a paid subscription whose permissions all depend on one end date compared with an
 * estimated server clock. The constructor truncates the end date to midnight, stores a server-time
 * snapshot and starts a stopwatch. serverUtcNow adds the elapsed time to that snapshot, so the
 * checks never read the local system clock. The chartCentralOnly flag narrows the license: it
 * blocks premium data and formulas on PkgA data, but Excel tasks and ChartCentral premium are
 * still allowed.
 */
using JalveVel.Chart.Service;
using JalveVel.Core;
using Serilog;
using System;
using System.Diagnostics;

namespace JalveVel.Licensing;

/// <summary>
/// Users subscription has permanent license
/// </summary>
internal class LicenseSubscriptionFull : ILicense
{
    private DateTime endDate;
    private DateTime staticServerTime;
    private Stopwatch stopwatch;
    private bool hasPermanentLicense;
    private bool chartCentralOnly;

    internal LicenseSubscriptionFull(DateTime endDate, DateTime serverTime, bool hasPermanentLicense, bool chartCentralOnly = false)
    {
        this.endDate = endDate.Date;
        this.staticServerTime = serverTime;
        this.hasPermanentLicense = hasPermanentLicense;
        this.chartCentralOnly = chartCentralOnly;

        stopwatch = new();
        stopwatch.Start();
    }

    private DateTime serverUtcNow
    {
        get => staticServerTime + stopwatch.Elapsed;
    }

    public string VersionButtonCaption => chartCentralOnly ? "CC Premium" : "PRO Subscriber";

    public bool HasPermanentLicense => hasPermanentLicense;

    public bool IsTrial => false;

    /// <summary>
    /// The comparison is by date, so the end day itself counts: with endDate on the 31st, the
    /// status is Active for all of the 31st and Expired from the 1st.
    /// </summary>
    public string TextSubscriptionStatus => this.endDate >= this.serverUtcNow.Date ? "Active" : "Expired";

    public string TextLicensedTo => UserServerProperties.Instance.DisplayName;

    public string TextUsername => UserServerProperties.Instance.UserName ?? String.Empty;

    public string LicenseType => chartCentralOnly ? "ChartCentralSub" : "SubscriptionFull";

    public string LicensedTemplateSetVersion => "All";

    public string ExtraLicenseInfo => "";

    public bool AllowRunExcelTask(Version minRequiredTemplateLicense)
    {
        return this.endDate >= serverUtcNow.Date;
    }

    public void UpdateLicense()
    {
        // Calls within 30 minutes of this object's creation return without refreshing. The
        // stopwatch is never reset here, so after that every call refreshes.
        if (stopwatch.Elapsed < TimeSpan.FromMinutes(30))
        {
            return;
        }

        SubscriberSession.RefreshEntitlements();
    }

    public DateTime? SubscriptionEndDate => endDate;

    public bool AllowFetchPremiumData => !chartCentralOnly && this.endDate >= serverUtcNow.Date;

    public bool AllowChartCentralPremium => this.endDate >= serverUtcNow.Date;

    public bool AllowRunFormulaOnPkgAData => !chartCentralOnly && this.endDate >= serverUtcNow.Date;

    public string ResubscribeLink => !hasPermanentLicense
    ? JalveVel.Core.BrowserLauncher.GetRedirUrl("resubscribe-erpro", "license")
    : JalveVel.Core.BrowserLauncher.GetRedirUrl("resubscribe-premiumdata", "license");

    public bool HasFeature(string featureName) => UserServerProperties.Instance.HasFeature(featureName);

    public string UpdateChannelPreference => UserServerProperties.Instance.UpdateChannel ?? string.Empty;
}
