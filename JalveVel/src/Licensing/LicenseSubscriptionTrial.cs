/*
 * Represents a trial license defined by start and end dates plus a server-time snapshot that a
 * stopwatch advances, so day counts do not depend on the local system clock. Every permission and
 * the status text depend only on TrialDaysRemaining being positive, and UpdateLicense does
 * nothing.
 */
using JalveVel.Chart.Service;
using JalveVel.Core;
using Serilog;
using System;
using System.Diagnostics;

namespace JalveVel.Licensing;

/// <summary>
/// User has a Trial License, but no valid Subscription
/// </summary>
internal class LicenseSubscriptionTrial : ILicense
{
    private DateTime trialStartDate;
    private DateTime trialEndDate;
    private DateTime staticServerTime;
    private Stopwatch stopwatch;

    public LicenseSubscriptionTrial(DateTime trialStartDate, DateTime trialEndDate, DateTime serverTime)
    {
        this.trialStartDate = trialStartDate;
        this.trialEndDate = trialEndDate;
        this.staticServerTime = serverTime;
        this.stopwatch = new();
        this.stopwatch.Start();
    }

    private DateTime serverUtcNow
    {
        get => staticServerTime + stopwatch.Elapsed;
    }

    /// <summary>
    /// Counts the end day inclusively. With a midnight end on the 10th, on the 10th this gives 0 +
    /// 1 = 1 and the trial is active. On the 11th it gives -1 + 1 = 0, which every check treats as
    /// expired.
    /// </summary>
    public int TrialDaysRemaining { get => (this.trialEndDate - this.serverUtcNow.Date).Days + 1; }

    public DateTime? SubscriptionEndDate { get => this.trialEndDate; }

    public int TrialDaysElapsed { get => (this.serverUtcNow.Date - this.trialStartDate).Days + 1; }

    /// <summary>
    /// Both day counts are inclusive: a start on the 1st and an end on the 14th allows 13 + 1 = 14
    /// days, and the start day itself is day 1.
    /// </summary>
    public int TrialDaysAllowed { get => (this.trialEndDate - this.trialStartDate).Days + 1; }

    public string VersionButtonCaption => "Upgrade Your Trial License";

    public bool HasPermanentLicense => false;

    public bool IsTrial => true;

    public string TextSubscriptionStatus => this.TrialDaysRemaining > 0 ? "Active" : "Expired";
    public string TextLicensedTo => UserServerProperties.Instance.DisplayName;

    public string TextUsername => UserServerProperties.Instance.UserName ?? String.Empty;

    public string LicenseType => "SubscriptionTrial";

    public string LicensedTemplateSetVersion => "All";

    public string ExtraLicenseInfo => "";

    public bool AllowRunExcelTask(Version minRequiredTemplateLicense)
    {
        return this.TrialDaysRemaining > 0;
    }

    public void UpdateLicense()
    {
    }

    public bool AllowFetchPremiumData => this.TrialDaysRemaining > 0;

    public bool AllowChartCentralPremium => this.TrialDaysRemaining > 0;

    public bool AllowRunFormulaOnPkgAData => this.TrialDaysRemaining > 0;

    public string ResubscribeLink => JalveVel.Core.BrowserLauncher.GetRedirUrl("upgrade-trial", "license");

    public bool HasFeature(string featureName) => UserServerProperties.Instance.HasFeature(featureName);

    public string UpdateChannelPreference => UserServerProperties.Instance.UpdateChannel ?? string.Empty;
}
