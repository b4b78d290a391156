/*
 * Tests licensing rules: a refused sign-in and serial key leave the free licence in place,
 * subscription and trial access are judged against the given server time, a cached session resumes
 * offline only within a grace window, and serial keys are format-checked. Tests that point the
 * server address at a dead port restore the variable, re-run ServerBase's static initializer, and
 * reset the cache, token and licence in finally.
 */
using JalveVel.Core;
using JalveVel.Licensing;
using System.Text.Json;
using Xunit;

namespace JalveVel.Tests;

public class LicensingTests
{
    [Fact]
    public void SignInAndSerialKeyAreRefusedAndTheFreeLicenceStays()
    {
        // Starts from a free licence so the checks below do not depend on earlier tests.
        Licenser.License = new LicenseFree();
        Assert.False(Licenser.AllowChartCentralPremium);
        TestProfile.StartServer();
        var login = new TaskLogin(new AuthenticationCredentials("someone", "secret", false));
        login.TaskStart(null);
        Assert.False(login.OutputResult.Authenticated);
        Assert.True(login.OutputResult.InvalidCredentials);
        // The server answers InvalidKey, and the licence stays free.
        Assert.Equal(EnumValidateResult.InvalidKey, SerialKeyLicensing.Instance.Activate("ABCDE-FGHJK-LMNPQ-RSTUV-WXYZ2-34567"));
        Assert.IsType<LicenseFree>(Licenser.License);
        Assert.False(Licenser.HasFullSerialKeyLicense());
        Assert.False(Licenser.AllowFetchPremiumData);
    }

    [Fact]
    public void SubscriptionEndDateIsJudgedByServerTimeAndTrialDaysCountToday()
    {
        var end = new DateTime(2030, 6, 1);
        // End of 1 June 2030: server time 23 hours into that day still counts as active.
        Assert.True(new LicenseSubscriptionFull(end, end.AddHours(23), false).AllowChartCentralPremium);
        // Thirty minutes into the second day after the end date, the subscription reads as lapsed.
        var lapsed = new LicenseSubscriptionFull(end, end.AddDays(1).AddMinutes(30), false);
        Assert.False(lapsed.AllowChartCentralPremium || lapsed.AllowFetchPremiumData);
        Assert.Equal("Expired", lapsed.TextSubscriptionStatus);
        // This licence allows chart central premium but not premium data.
        var chartCentral = new LicenseSubscriptionFull(end, end, false, chartCentralOnly: true);
        Assert.True(chartCentral.AllowChartCentralPremium);
        Assert.False(chartCentral.AllowFetchPremiumData);

        // Both trials are judged at 10:00 on the end date.
        var server = end.AddHours(10);
        var lastDay = new LicenseSubscriptionTrial(end.AddDays(-13), end, server);
        // A trial ending today has one day left, because today counts.
        Assert.Equal(1, lastDay.TrialDaysRemaining);
        Assert.True(lastDay.AllowChartCentralPremium);
        // A trial that ended the day before has zero days and grants nothing.
        var over = new LicenseSubscriptionTrial(end.AddDays(-14), end.AddDays(-1), server);
        Assert.Equal(0, over.TrialDaysRemaining);
        Assert.False(over.AllowFetchPremiumData || over.AllowChartCentralPremium);
    }

    [Theory]
    [InlineData(13, 30, true)]  // within the 14-day grace
    [InlineData(15, 30, false)] // grace over
    [InlineData(13, 12, false)] // the cache's age moves server time past the end date
    public void OfflineResumeHoldsOnlyWithinTheGraceWindow(int cacheAgeDays, int endDaysAfterCaching, bool resumes)
    {
        // Example for the third case: cached 13 days ago with the end 12 days after caching, so
        // the end lies one day in the past. Moving server time forward by the cache's age passes
        // it, and resume fails despite the 14-day window.
        DateTime cached = DateTime.UtcNow.AddDays(-cacheAgeDays);
        var response = new AccountLoginResponse
        {
            Authenticated = true, Roles = ["Subscriber"], ServerTimeUtc = cached, MaintenanceEndDate = cached.AddDays(endDaysAfterCaching)
        };
        Directory.CreateDirectory(Path.GetDirectoryName(PathResolver.SessionCacheFilename));
        // The cache file holds the caching time and the login response, the two values the grace
        // rules use.
        File.WriteAllText(PathResolver.SessionCacheFilename, JsonSerializer.Serialize(new { CachedUtc = cached, Response = response }));
        // A stored token is set for the resume attempt; finally clears it.
        JalveVel.Properties.LoginSettings.Default.SessionToken = "stored-token";
        Licenser.License = new LicenseFree();
        string server = Environment.GetEnvironmentVariable(ServerBase.DevServerEnvVar);
        try
        {
            // The account server is unreachable: nothing listens on this port.
            Environment.SetEnvironmentVariable(ServerBase.DevServerEnvVar, $"http://127.0.0.1:{TestProfile.FreePort()}/");
            typeof(ServerBase).TypeInitializer.Invoke(null, null);
            var expected = resumes ? SubscriberSession.ResumeResult.ResumedFromCache : SubscriberSession.ResumeResult.Unreachable;
            Assert.Equal(expected, SubscriberSession.TryResume(out _));
            // Only a resume from cache installs a full subscription; otherwise the free licence
            // stays.
            Assert.Equal(resumes, Licenser.License is LicenseSubscriptionFull);
        }
        finally
        {
            Environment.SetEnvironmentVariable(ServerBase.DevServerEnvVar, server);
            typeof(ServerBase).TypeInitializer.Invoke(null, null);
            SessionEntitlementCache.Delete();
            JalveVel.Properties.LoginSettings.Default.SessionToken = string.Empty;
            Licenser.License = new LicenseFree();
        }
    }

    [Theory]
    [InlineData("abcde fghjk lmnpq rstuv wxyz2 34567", true)]
    [InlineData("ABCDE-FGHJK-LMNPQ-RSTUV-WXYZ2-3456O", false)] // O, I, 0 and 1 are no key characters
    [InlineData("ABCDE-FGHJK-LMNPQ-RSTUV-WXYZ2", false)]
    [InlineData(" ", false)]
    public void SerialKeyFormatIsCheckedBeforeAnyRequest(string key, bool wellFormed) =>
        Assert.Equal(wellFormed, SerialKeyLicensing.DoesInstallKeyMatchKeyset(key));
}
