/*
 * Static licensing facade: the rest of the program reads permissions and display text here, and
 * each member delegates to the current ILicense held in License. When License is null, the checks
 * for premium data, ChartCentral premium, Excel tasks, PkgA formulas and pattern scripts return
 * true. Features and trial state return false, and texts return empty. It also reads the
 * authentication preference from LoginSettings and performs sign-out. Its machine-SID and
 * template-version helpers return null instead of throwing.
 */
using JalveVel.Chart.Service;
using JalveVel.Core;
using JalveVel.Properties;
using Serilog;
using System;
using System.Linq;
using System.IO;
using System.DirectoryServices;
using System.Security.Principal;
using System.Xml.Linq;
using System.Threading.Tasks;

namespace JalveVel.Licensing;

internal static class Licenser
{
    /// <summary>
    /// Limit shown in TextAITemplateLimitReached; no count is enforced here.
    /// </summary>
    public const int MaxFreeAITemplateUses = 5;
    public static string AuthenticationPreferenceUsername = "USERNAME";
    public static string AuthenticationPreferenceSerialKey = "SERIALKEY";
    public static string AuthenticationPreferenceStartupChoice = "STARTUP";

    public static string GetVersionButtonCaption() => License?.VersionButtonCaption ?? string.Empty;

    /// <summary>
    /// Comparisons ignore case. An unset (null) preference compares unequal to every constant, so
    /// all three checks return false.
    /// </summary>
    public static bool IsAuthenticationPreferenceLoginDialog() =>
      string.Compare(LoginSettings.Default.AuthenticationPreference, AuthenticationPreferenceUsername, ignoreCase: true) == 0;

    public static bool IsAuthenticationPreferenceSerialKey() =>
      string.Compare(LoginSettings.Default.AuthenticationPreference, AuthenticationPreferenceSerialKey, ignoreCase: true) == 0;

    public static bool IsAuthenticationPreferenceStartupChoice() =>
      string.Compare(LoginSettings.Default.AuthenticationPreference, AuthenticationPreferenceStartupChoice, ignoreCase: true) == 0;

    /// <summary>True once an authentication preference has been stored.</summary>
    public static bool IsAuthenticationPreferenceSet() =>
      !string.IsNullOrEmpty(LoginSettings.Default.AuthenticationPreference);

    /// <summary>True when a device session token is stored locally.</summary>
    public static bool HasStoredSession => !string.IsNullOrEmpty(LoginSettings.Default.SessionToken);

    /// <summary>True when the license comes from a subscriber session (not serial key).</summary>
    public static bool IsSubscriberSession =>
      License is LicenseSubscriptionTrial || License is LicenseSubscriptionFull
      || License is LicenseFreeAccount;

    /// <summary>
    /// Logout resets this to null, after which the members here fall back to their no-license
    /// defaults.
    /// </summary>
    public static ILicense License { get; set; }

    /// <summary>Signs out: revokes device session, clears token and cached entitlements.</summary>
    public static void Logout()
    {
        // Reloads settings first so the token read below is the one currently stored, not a stale
        // in-memory copy.
        LoginSettings.Default.Reload();
        string token = LoginSettings.Default.SessionToken;

        if (!string.IsNullOrEmpty(token))
        {
            // Revocation runs in the background and is not awaited, so sign-out finishes locally
            // even when the server call is slow or fails.
            _ = Task.Run(() => AccountApiClient.RevokeSession(token));
        }

        // Clears the token, resets the preference to the startup choice and saves, before clearing
        // the cached entitlements and identity.
        LoginSettings.Default.SessionToken = string.Empty;
        LoginSettings.Default.AuthenticationPreference = AuthenticationPreferenceStartupChoice;
        LoginSettings.Default.Save();

        SessionEntitlementCache.Delete();
        UserServerProperties.Instance.IdentityToken = string.Empty;
        ChartShareClient.InvalidateRejectedIdentity();
        License = null;
        Log.Information("Logged out: device session cleared");
    }

    public static bool IsTrial => License?.IsTrial ?? false;

    public static string ResubscribeLink => License?.ResubscribeLink ?? string.Empty;

    public static bool HasFullSerialKeyLicense()
    {
        // Only a non-trial serial-key license counts; a licensed trial returns false.
        return SerialKeyLicensing.Instance.IsLicensed && !SerialKeyLicensing.Instance.IsTrial;
    }

    public static void UpdateLicense()
    {
        // Delegates to the license's own refresh rule, such as the 30-minute gate in the full
        // subscription or nothing for a trial. With no license it does nothing.
        License?.UpdateLicense();
    }

    public static string TextLicensedTo => License?.TextLicensedTo ?? String.Empty;

    public static string TextUsername => License?.TextUsername ?? String.Empty;

    public static string TextNotSubscribedTemplate => "This template was released after your subscription expired. To get access to this and all current templates PLUS the next 12 months of template releases, premium EOD data and Options IV data, please re-subscribe to JalveVel Premium.";
    public static string TextNotSubscribedPremiumDataTemplate => "This template uses JalveVel premium data. Please re-subscribe to JalveVel Premium for another 12 months of EOD data, Options IV data and template releases.";

    public static string TextNotSubscribedChartScriptData => "This Chart Script uses JalveVel premium data. Please re-subscribe to JalveVel Premium for another 12 months of EOD data, Options IV data and template releases.";
    public static string TextNotSubscribedDownloadData => "Your JalveVel Premium subscription has expired. Please re-subscribe for another 12 months of EOD data, Options IV data and template releases.";

    public static string TextSubscriptionStatus => License?.TextSubscriptionStatus ?? String.Empty;

    public static bool AllowFetchPremiumData => License?.AllowFetchPremiumData ?? true;

    public static bool AllowChartCentralPremium => License?.AllowChartCentralPremium ?? true;

    public static bool HasFeature(string featureName) => License?.HasFeature(featureName) ?? false;

    /// <summary>Update channel preference (e.g. "stable" or "beta") from the license entitlements.</summary>
    public static string UpdateChannelPreference => License?.UpdateChannelPreference ?? string.Empty;

    /// <summary>Updates channel preference in memory only — caller must persist it.</summary>
    public static void SetUpdateChannelPreferenceInMemory(string channel)
    {
        // Writes both UserServerProperties, which the subscription license classes read, and the
        // serial-key licensing cache's copy.
        UserServerProperties.Instance.UpdateChannel = channel;
        SerialKeyLicensing.Instance.LicensingCache.UpdateChannel = channel;
    }

    /// <summary>On by default when no license is loaded — fail open.</summary>
    public static bool AllowRunFormulaOnPkgAData => License?.AllowFetchPremiumData ?? true;

    /// <summary>On by default when no license is loaded — fail open.</summary>
    public static bool AllowRunPatternRecognitionScripts => License?.AllowFetchPremiumData ?? true;

    public static string LicensedTemplateSetVersion => License?.LicensedTemplateSetVersion ?? String.Empty;

    public static string ExtraLicenseInfo => License?.ExtraLicenseInfo ?? String.Empty;

    /// <summary>
    /// With no license loaded this is true, because IsTrial falls back to false and
    /// AllowFetchPremiumData to true. A trial license always gives false.
    /// </summary>
    public static bool HasActiveSubscription => !IsTrial && AllowFetchPremiumData;

    public static string TextAITemplateLimitReached =>
      $"You have used all {MaxFreeAITemplateUses} of your free AI Template Builder uses.\n\n" +
      $"Subscribe to JalveVel Premium for unlimited access to AI Template Builder, " +
      $"premium data, and template updates.";

    /// <summary>
    /// Returns true if the current Excel Running Template meets the required template license AND
    /// license does not prohibit running the task.
    /// </summary>
    public static bool AllowRunExcelTask(Version minRequiredTemplateLicense) => License?.AllowRunExcelTask(minRequiredTemplateLicense) ?? true;

    /// <summary>Handler that shows the subscription-required dialog.</summary>
    public static Action SubscriptionRequiredDialogHandler { get; set; }

    /// <summary>Shows the subscription-required dialog via UI handler.</summary>
    public static void ShowSubscriptionRequiredDialog()
    {
        // The UI host supplies the handler; without one the request is only logged.
        if (SubscriptionRequiredDialogHandler != null)
        {
            SubscriptionRequiredDialogHandler();
        }
        else
        {
            Log.Warning("Subscription-required dialog requested but no handler is registered (headless host)");
        }
    }

    public static string MachineSid
    {
        get
        {
            try
            {
            // Binds to the local computer through the WinNT directory provider and reads the
            // objectSID bytes of its first child entry. AccountDomainSid drops the final account
            // number, leaving the machine part of that SID.
            var localMachine = new DirectoryEntry(string.Format("WinNT://{0},Computer", Environment.MachineName));
            var machineSidString = new SecurityIdentifier((byte[])localMachine.Children.Cast<DirectoryEntry>().First().InvokeGet("objectSID"), 0);
            string machineSid = machineSidString.AccountDomainSid.ToString();

            return machineSid;
            }
            catch (Exception ex)
            {
                // No WinNT provider (Mono/Linux): no SID; callers fall back to "Unknown".
                Log.Debug(ex, "Machine SID unavailable");
                return null;
            }
        }
    }

    /// <summary>
    /// Returns the Version number installed on the Excel Host
    /// </summary>
    public static Version GetTemplatesInstalledVersion()
    {
        // Stays null when the templates XML is missing or cannot be parsed, when its root lacks a
        // Version attribute, or when the value is not a valid version. Every such failure is
        // caught and logged at debug level.
        Version result = null;

        if (File.Exists(PathResolver.SystemCategoryTemplatesXmlFilename))
        {
            try
            {
                XElement rootElem = XElement.Load(PathResolver.SystemCategoryTemplatesXmlFilename);
                result = new Version(rootElem.Attribute("Version").Value);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Failed to read template version from config file");
            }
        }

        return result;
    }
}
