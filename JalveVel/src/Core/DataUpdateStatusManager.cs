using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using JalveVel.Business;
using JalveVel.Wire;
using Serilog;

namespace JalveVel.Core;

/// <summary>
/// Asks the data server what end-of-day data and packages are newer than the local ones, tells
/// listeners through <see cref="OnDataStatusUpdate"/>, and runs the downloads into the local
/// database.
/// </summary>
public class DataUpdateStatusManager
{
    public static DataUpdateStatusManager Instance { get; } = new DataUpdateStatusManager();

    /// <summary>The data server's base address (see ServerBase).</summary>
    public static string baseAddress => ServerBase.Address;

    internal const string EodUpdateListRequestUri = "api/dataupdate/updatelist";
    internal const string SymbolListUpdateListRequestUri = "api/symbollists/updatelist";
    internal const string IdentityHeader = "X-Identity-Token";
    internal static TimeSpan PollingInterval = TimeSpan.FromMinutes(30);

    public event EventHandler<DataUpdateStatusEventArgs> OnDataStatusUpdate;

    public bool IsNewEodDataAvailable { get; private set; }
    public bool IsNewPkgADataAvailable { get; private set; }
    public bool IsNewPkgBDataAvailable { get; private set; }
    public bool IsNewPkgGEDataAvailable { get; private set; }
    public bool IsUpdateCheckDegraded { get; private set; }

    /// <summary>Checks for new data now, then again every <see cref="PollingInterval"/>.</summary>
    public async Task RunPollingLoopAsync(CancellationToken cancel = default)
    {
        while (!cancel.IsCancellationRequested)
        {
            try
            {
                await DoUpdateCheck();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Data update check failed");
            }
            try { await Task.Delay(PollingInterval, cancel); } catch (TaskCanceledException) { }
        }
    }

    /// <summary>
    /// One status probe of every source. A source whose probe fails keeps its previous flag and
    /// marks the check degraded.
    /// </summary>
    public async Task DoUpdateCheck()
    {
        var failed = new List<string>();
        try
        {
            IsNewEodDataAvailable = (await GetRequiredEodUpdatesAsync()).Count > 0;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "EOD update check failed");
            failed.Add("eod");
        }
        IsNewPkgADataAvailable = PkgFlag(await DataUpdatePkgManager.GetDataUpdateDiscoveryPkgA(), "pkg_a", IsNewPkgADataAvailable, failed);
        IsNewPkgBDataAvailable = PkgFlag(await DataUpdatePkgManager.GetDataUpdateDiscoveryPkgB(), "pkg_b", IsNewPkgBDataAvailable, failed);
        IsNewPkgGEDataAvailable = PkgFlag(await DataUpdatePkgManager.GetDataUpdateDiscoveryPkgGE(), "pkg_ge", IsNewPkgGEDataAvailable, failed);
        IsUpdateCheckDegraded = failed.Count > 0;
        OnDataStatusUpdate?.Invoke(this, new DataUpdateStatusEventArgs
        {
            IsNewEodDataAvailable = IsNewEodDataAvailable,
            IsNewPkgADataAvailable = IsNewPkgADataAvailable,
            IsNewPkgBDataAvailable = IsNewPkgBDataAvailable,
            IsNewPkgGEDataAvailable = IsNewPkgGEDataAvailable,
            IsUpdateCheckDegraded = IsUpdateCheckDegraded,
            FailedChecks = failed,
        });
    }

    // Discovery returns null when its probe failed.
    private static bool PkgFlag(DataUpdatePkgDiscovery discovery, string name, bool previous, List<string> failed)
    {
        if (discovery != null) return discovery.IsNeedAnyAction;
        failed.Add(name);
        return previous;
    }

    /// <summary>
    /// The EOD updates the local master lacks, oldest first: every update newer than the master,
    /// or, when there is no master or a newer full update exists, the newest full update and the
    /// partial updates after it.
    /// </summary>
    internal async Task<List<DataUpdateInfo>> GetRequiredEodUpdatesAsync()
    {
        Version current = null;
        if (File.Exists(PathResolver.LocalAppMasterUsaEodSnapshotFilename))
        {
            using var master = new SnapshotInfoProxy(PathResolver.LocalAppMasterUsaEodSnapshotFilename);
            current = master.Version;
        }
        var list = (await GetUpdateListAsync(EodUpdateListRequestUri, current)).OrderBy(u => u.Version).ToList();
        var full = list.LastOrDefault(u => string.Equals(u.Type, "full", StringComparison.OrdinalIgnoreCase));
        if (full != null && (current == null || full.Version > current))
            return list.Where(u => u == full || (u.Version > full.Version && !string.Equals(u.Type, "full", StringComparison.OrdinalIgnoreCase))).ToList();
        if (current == null) return new List<DataUpdateInfo>();
        return list.Where(u => u.Version > current && string.Equals(u.Type, "partial", StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Downloads and installs the EOD updates the local master lacks.</summary>
    public async Task DownloadRequiredEODUpdates(IProgress<TaskProgressData> progress)
    {
        var required = await GetRequiredEodUpdatesAsync();
        if (required.Count == 0) return;
        await new TaskUpdateEodDataAsync { InputUpdateInfoList = required }.TaskStart(progress);
        IsNewEodDataAvailable = false;
    }

    /// <summary>Updates the packages whose check found new data (A and B also when forced).</summary>
    public async Task DoPkgUpdates(IProgress<TaskProgressData> progress, bool force)
    {
        if (IsNewPkgADataAvailable || force) await DataUpdatePkgManager.DoPkgAUpdate(progress, force);
        if (IsNewPkgBDataAvailable || force) await DataUpdatePkgManager.DoPkgBUpdate(progress, force);
        if (IsNewPkgGEDataAvailable) await DataUpdatePkgManager.DoPkgGEUpdate(progress, force);
    }

    public async Task DownloadSymbolListsAsync(IProgress<TaskProgressData> progress)
    {
        await new TaskDownloadSymbolListsAsync().TaskStart(progress);
    }

    /// <summary>The newest symbol-list package the server offers.</summary>
    public async Task<DataUpdateInfo> GetLatestSymbolListInfoAsync()
    {
        var list = await GetUpdateListAsync(SymbolListUpdateListRequestUri, null);
        return list.OrderBy(u => u.Version).LastOrDefault()
            ?? throw new InvalidOperationException("The data server offers no symbol lists.");
    }

    private static async Task<List<DataUpdateInfo>> GetUpdateListAsync(string requestUri, Version current)
    {
        using var client = new HttpClient { BaseAddress = new Uri(baseAddress) };
        await AttachIdentityHeaderAsync(client);
        using var response = await client.GetAsync($"{requestUri}?version={current ?? new Version()}");
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync();
        var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        return System.Text.Json.JsonSerializer.Deserialize<List<DataUpdateInfo>>(json, options)?.Where(u => u != null).ToList()
            ?? new List<DataUpdateInfo>();
    }

    /// <summary>
    /// Downloads an update's file into a folder of its own under the download directory (callers
    /// delete that folder) and returns the file's full path. Progress is reported in percent.
    /// </summary>
    public async Task<string> DownloadFileUsingHttpClient(DataUpdateInfo dui, string name, IProgress<double> progress)
    {
        string folder = FileHelpers.GetUniqueRootDownloadFolderPath(PathResolver.AppTempDataDownloadDataDir, name, dui.Type);
        Directory.CreateDirectory(folder);
        var uri = new Uri(new Uri(baseAddress), dui.DownloadUrl);
        string filename = Path.Combine(folder, Path.GetFileName(uri.LocalPath));
        using var client = new HttpClient();
        await AttachIdentityHeaderAsync(client);
        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        long? length = response.Content.Headers.ContentLength;
        using (var source = await response.Content.ReadAsStreamAsync())
        using (var target = File.Create(filename))
        {
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await target.WriteAsync(buffer, 0, read);
                done += read;
                if (length > 0) progress?.Report(done * 100.0 / length.Value);
            }
        }
        progress?.Report(100);
        return filename;
    }

    /// <summary>Sends the user's identity token, when there is one, with data-server requests.</summary>
    public static async Task AttachIdentityHeaderAsync(HttpClient client)
    {
        string token = await ChartShareClient.GetIdentityTokenAsync();
        if (!string.IsNullOrEmpty(token))
            client.DefaultRequestHeaders.TryAddWithoutValidation(IdentityHeader, token);
    }
}
