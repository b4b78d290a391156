using System.Net.Http;
using System.Text;
using System.Text.Json;
using JalveVel.Core;
using JalveVel.Properties;
using Serilog;

namespace JalveVel.Business;

/// <summary>
/// Manages AI template generation usage tracking via the central JalveVel server.
/// Tracks by MachineSID so users cannot reset counts by clearing settings.
/// Falls back to the locally cached count if the server is unreachable.
/// </summary>
internal static class AITemplateUsageTracker
{
    /// <summary>
    /// -1 means no count has been loaded yet; GetUsageCount and InitializeAsync test for a negative
    /// value rather than zero, because zero is a real count.
    /// </summary>
    private static int _cachedCount = -1;
    /// <summary>
    /// Starts from the saved maximum, or 5 when nothing positive is saved, so the limit text has a
    /// value before the server answers.
    /// </summary>
    private static int _maxFreeUses = GetInitialMaxFreeUses();
    /// <summary>
    /// Stays true until GetMachineSid fails once, and no shown code sets it back to true.
    /// </summary>
    private static bool _machineSidAvailable = true;
    private static readonly string _baseAddress = DataUpdateStatusManager.baseAddress;
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Fetches the current usage count from the server by MachineSID.
    /// Call once at startup. Caches the result locally.
    /// </summary>
    public static async Task InitializeAsync()
    {
        try
        {
            string? machineSid = GetMachineSid();
            if (machineSid == null)
                return;

            // The encoded SID goes in a query string, so it is escaped as URI data after encoding.
            string encodedId = Uri.EscapeDataString(machineSid.Encode());
            using var client = new HttpClient();
            client.BaseAddress = new Uri(_baseAddress);
            var response = await client.GetAsync($"api/aitemplate/usage?id={encodedId}");

            if (response.IsSuccessStatusCode)
            {
                string json = await response.Content.ReadAsStringAsync();
                var usage = JsonSerializer.Deserialize<UsageResponse>(json, _jsonOptions);
                if (usage != null)
                {
                    _cachedCount = usage.count;
                    // The count is stored in settings here but not saved; only IncrementAsync
                    // calls Save.
                    Settings.Default.AITemplateUsageCount = usage.count;

                    // Take the maximum from the server when it sends one
                    if (usage.maxFreeUses > 0)
                    {
                        // A zero or negative maximum from the server is ignored so that a missing
                        // field cannot lower the limit to nothing.
                        _maxFreeUses = usage.maxFreeUses;
                        Settings.Default.AITemplateMaxFreeUses = usage.maxFreeUses;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Failed to fetch AI template usage count from server");
        }

        // Fall back to local cache if server is unreachable
        if (_cachedCount < 0)
        {
            // Reached after any failure, after a non-success status, or when there is no SID; the
            // count then comes from the last stored settings value.
            _cachedCount = Settings.Default.AITemplateUsageCount;
        }
    }

    /// <summary>
    /// Whether usage can be tracked (MachineSID available).
    /// When false, the usage limit is not enforced.
    /// </summary>
    public static bool CanTrackUsage => _machineSidAvailable;

    /// <summary>
    /// Maximum free uses allowed.
    /// </summary>
    public static int MaxFreeUses => _maxFreeUses;

    /// <summary>
    /// Returns the standard status bar text shown when the user has
    /// exhausted their free AI Generator uses.
    /// </summary>
    public static string TextLimitReached =>
        $"You have used all {_maxFreeUses} of your free AI Generator uses.\n\n" +
        $"Subscribe to JalveVel Premium for unlimited access to all AI generators, " +
        $"premium data, and template updates.";

    /// <summary>
    /// Gets the current usage count without incrementing.
    /// </summary>
    public static int GetUsageCount()
    {
        // Uses the in-memory count once it has been set, even when settings hold a different
        // value.
        if (_cachedCount >= 0)
            return _cachedCount;

        return Settings.Default.AITemplateUsageCount;
    }

    /// <summary>
    /// Increments the usage count and returns the new count.
    /// Calls the server to increment by MachineSID, then updates local cache.
    /// </summary>
    public static async Task<int> IncrementAsync()
    {
        try
        {
            // A missing SID does not stop the call; the server still gets the placeholder
            // "Untrackable".
            string? machineSid = GetMachineSid();

            var payload = new
            {
                machineSID = machineSid ?? "Untrackable",
                licensedTo = Licensing.Licenser.TextLicensedTo,
                username = Licensing.Licenser.TextUsername,
                date = DateTime.Now
            };

            string json = JsonSerializer.Serialize(payload);

            using var client = new HttpClient();
            client.BaseAddress = new Uri(_baseAddress);
            // The JSON is encoded and wrapped in quotes, so the body is a single JSON string and
            // not an object.
            using var content = new StringContent($"\"{json.Encode()}\"", Encoding.UTF8, "application/json");
            var response = await client.PostAsync("api/aitemplate/increment", content);

            if (response.IsSuccessStatusCode)
            {
                string responseJson = await response.Content.ReadAsStringAsync();
                var usage = JsonSerializer.Deserialize<UsageResponse>(responseJson, _jsonOptions);
                if (usage != null)
                {
                    _cachedCount = usage.count;
                    Settings.Default.AITemplateUsageCount = usage.count;
                    Settings.Default.Save();
                    // The server's count wins over the local count, even when it is lower.
                    return usage.count;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Failed to increment AI template usage count on server");
        }

        // Fallback to local cache
        int localCount = GetUsageCount() + 1;
        // When the server cannot be reached the count still goes up by one locally, so an offline
        // use is still counted. For example, a cached 3 becomes 4.
        _cachedCount = localCount;
        Settings.Default.AITemplateUsageCount = localCount;
        Settings.Default.Save();
        return localCount;
    }

    /// <summary>
    /// Gets the MachineSID (Security Identifier) for this user account.
    /// </summary>
    private static string? GetMachineSid()
    {
        try
        {
            // Get the MachineSID from the Licenser class.
            string machineSid = JalveVel.Licensing.Licenser.MachineSid;

            // An empty SID is treated the same as a failure, which turns off limit enforcement
            // through CanTrackUsage.
            if (string.IsNullOrEmpty(machineSid))
            {
                _machineSidAvailable = false;
                return null;
            }

            return machineSid;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Failed to retrieve MachineSID for AI template usage tracking");
            _machineSidAvailable = false;
            return null;
        }
    }

    private static int GetInitialMaxFreeUses()
    {
        int max = Settings.Default.AITemplateMaxFreeUses;
        return max > 0 ? max : 5;
    }

    /// <summary>
    /// The lowercase property names match the server's JSON; deserialisation also ignores case.
    /// </summary>
    private class UsageResponse
    {
        public int count { get; set; }
        public int maxFreeUses { get; set; }
    }
}
