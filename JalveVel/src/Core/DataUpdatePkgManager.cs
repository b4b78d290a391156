/*
 * Brings a data package up to date on disk. It fetches the server's list of base and partial
 * packages, compares it with the local snapshots, deletes stale base, partial and full snapshots,
 * and downloads, unzips and installs new packages in parallel. It then rebuilds the full snapshot
 * by copying the base, or by merging the partial's bars into it. The package configuration passed
 * to the constructor supplies every directory, file name and request URI. Static entry points run
 * this on the thread pool for each package type, and a static map shared by all instances
 * remembers the last discovery error for each package.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JalveVel.Business;
using JalveVel.Edge;
using JalveVel.Licensing;
using JalveVel.Wire;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Serilog;

namespace JalveVel.Core;

internal class DataUpdatePkgManager
{
    /// <summary>
    /// Keyed by package name; holds the "Type: message" signature of the most recent discovery
    /// failure, so a repeated failure is logged at debug instead of warning.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string>
        lastDiscoveryErrors = new();

    public DataUpdatePkgManager(IPkgConfig config)
    {
        this.config = config;
    }

    private IPkgConfig config { get; set; }

    /// <summary>
    /// Runs discovery on the thread pool; the result is null when the server list could not be
    /// fetched or read.
    /// </summary>
    public static async Task<DataUpdatePkgDiscovery> GetDataUpdateDiscoveryPkgA() {
        var mgr = new DataUpdatePkgManager(new PkgAConfig());
        return await Task.Run(() => mgr.DiscoverRequiredPkgUpdates());
    }

    public static async Task<DataUpdatePkgDiscovery> GetDataUpdateDiscoveryPkgB() {
        var mgr = new DataUpdatePkgManager(new PkgBConfig());
        return await Task.Run(() => mgr.DiscoverRequiredPkgUpdates());
    }

    private const string PkgGeFeatureFlag = "pkg_ge";

    /// <summary>
    /// Without the licence feature it returns an empty discovery with every property null, so all
    /// its flags are false and IsNeedAnyAction reports nothing to do.
    /// </summary>
    public static async Task<DataUpdatePkgDiscovery> GetDataUpdateDiscoveryPkgGE() {
        DataUpdatePkgDiscovery? dud = new DataUpdatePkgDiscovery();

        if (Licenser.HasFeature(PkgGeFeatureFlag)) {
            var mgr = new DataUpdatePkgManager(new PkgGEConfig());
            dud = await Task.Run(() => mgr.DiscoverRequiredPkgUpdates());
        }

        return dud;
    }

    /// <summary>
    /// Reports 0% before and 100% with the elapsed milliseconds after the update; if the update
    /// throws, the exception propagates and the 100% report is not sent.
    /// </summary>
    public static async Task DoPkgAUpdate(IProgress<TaskProgressData>? progress, bool force)
    {
        Serilog.Log.Debug($"[BEGIN PKGA UPDATE] force: {force}");
        var stopWatch = Stopwatch.StartNew();

        progress?.Report(new TaskProgressData(0, "Starting PKGA update", 0));

        var mgr = new DataUpdatePkgManager(new PkgAConfig());
        await Task.Run(() => mgr.DoPackageUpdate(progress, force));

        stopWatch.Stop();

        progress?.Report(new TaskProgressData(100, "Complete", stopWatch.ElapsedMilliseconds));

        Serilog.Log.Debug($"[END PKGA UPDATE]: {stopWatch.ElapsedMilliseconds}ms");
    }

    public static async Task DoPkgBUpdate(IProgress<TaskProgressData>? progress, bool force)
    {
        Serilog.Log.Debug($"[BEGIN PKGB UPDATE] force: {force}");
        var stopWatch = Stopwatch.StartNew();

        progress?.Report(new TaskProgressData(0, "Starting PKGB update", 0));

        var mgr = new DataUpdatePkgManager(new PkgBConfig());
        await Task.Run(() => mgr.DoPackageUpdate(progress, force));

        stopWatch.Stop();

        progress?.Report(new TaskProgressData(100, "Complete", stopWatch.ElapsedMilliseconds));

        Serilog.Log.Debug($"[END PKGB UPDATE]: {stopWatch.ElapsedMilliseconds}ms");
    }

    public static async Task DoPkgGEUpdate(IProgress<TaskProgressData>? progress, bool force)
    {
        Serilog.Log.Debug($"[BEGIN PKGGE UPDATE] force: {force}");
        var stopWatch = Stopwatch.StartNew();

        progress?.Report(new TaskProgressData(0, "Starting PKGGE update", 0));

        var mgr = new DataUpdatePkgManager(new PkgGEConfig());
        await Task.Run(() => mgr.DoPackageUpdate(progress, force));

        stopWatch.Stop();

        progress?.Report(new TaskProgressData(100, "Complete", stopWatch.ElapsedMilliseconds));

        Serilog.Log.Debug($"[END PKGGE UPDATE]: {stopWatch.ElapsedMilliseconds}ms");
    }

    /// <summary>
    /// Returns the newest snapshot in the master base directory, or null if there is none.
    /// </summary>
    internal SnapshotInfoProxy? GetCurBaseSnapshot()
    {
        return SnapshotUtils.GetLatestSnapshotFromDirectory(config.MasterBaseDir);
    }

    internal SnapshotInfoProxy? GetCurPartialSnapshot()
    {
        return SnapshotUtils.GetLatestSnapshotFromDirectory(config.MasterPartialDir);
    }

    /// <summary>
    /// A full snapshot exists only as the single file at the configured path; returns null when
    /// that file is absent.
    /// </summary>
    internal SnapshotInfoProxy? GetCurFullSnapshot()
    {
        SnapshotInfoProxy? fullSnapshot = null;

        if (System.IO.File.Exists(config.MasterFullSnapshotFilename))
        {
            fullSnapshot = new SnapshotInfoProxy(config.MasterFullSnapshotFilename);
        }

        return fullSnapshot;
    }

    /// <summary>
    /// Removes the directory recursively; any failure is logged at debug and swallowed, so the
    /// update goes on and later steps see whatever remains on disk.
    /// </summary>
    internal void DeletePartialSnapshotDir()
    {
        try
        {
            var di = new DirectoryInfo(config.MasterPartialDir);

            if (di.Exists)
            {
                di.Delete(true);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Error deleting {Pkg} partial snapshot dir", config.pkgName);
        }
    }

    internal void DeleteBaseSnapshotDir()
    {
        try
        {
            var di = new DirectoryInfo(config.MasterBaseDir);

            if (di.Exists)
            {
                di.Delete(true);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Error deleting {Pkg} base snapshot dir", config.pkgName);
        }
    }

    internal void DeleteFullSnapshot()
    {
        SnapshotCreationManager.Instance.DeleteSnapshot(config.MasterFullSnapshotFilename);
    }

    /// <summary>
    /// A null version becomes new Version(), which prints as 0.0; the value is sent only as a query
    /// parameter, e.g. "?version=2.1". A non-success status throws HttpRequestException. The result
    /// can still be null if the body is a JSON null.
    /// </summary>
    internal async Task<List<DataUpdateInfo>?> GetUpdateListAsync(Version? curversion)
    {
        List<DataUpdateInfo>? dataUpdateInfos = [];

        curversion ??= new Version();

        using var client = new HttpClient();
        
        // send a curversion query parameter to prevent client caching
        string requestUri = $"{this.config.UpdateListRequestUri}?version={curversion}";
        client.BaseAddress = new Uri(DataUpdateStatusManager.baseAddress);
        await DataUpdateStatusManager.AttachIdentityHeaderAsync(client);
        HttpResponseMessage response = await client.GetAsync(requestUri);
        
        // Check if the response is successful
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Request failed with status code: {response.StatusCode}");
        }

        // Deserialize the response if successful
        var jsonString = await response.Content.ReadAsStringAsync();
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        dataUpdateInfos = System.Text.Json.JsonSerializer.Deserialize<List<DataUpdateInfo>>(jsonString, options);
        
        return dataUpdateInfos;
    }

    /// <summary>
    /// The download reports its percentage through the caller's progress, then is unzipped and
    /// installed. Finally the directory holding the downloaded archive is deleted recursively,
    /// together with the archive itself.
    /// </summary>
    internal async Task Download(IProgress<TaskProgressData>? progress, DataUpdateInfo dui)
    {
        FileHelpers.DeleteOrphanedDownloadFiles(DateTime.Now.Date);

        // Below 100 the message names the package being downloaded; at 100 it switches to
        // "Completed".
        IProgress<double> percentageProgress = new Progress<double>((double pctComplete) =>
        {
            if (pctComplete < 100)
            {
                progress?.Report(new TaskProgressData(Convert.ToInt32(pctComplete), "Downloading " + config.pkgDisplayName + " data", 0));
            }
            else
            {
                progress?.Report(new TaskProgressData(Convert.ToInt32(pctComplete), "Completed", 0));
            }
        });

        string fullOutputFilename = await DataUpdateStatusManager.Instance.DownloadFileUsingHttpClient(dui, config.pkgName, percentageProgress);

        string extractedFolderPathname = this.unzip(fullOutputFilename);
        this.install(extractedFolderPathname);

        // Delete the attached task directory
        System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(fullOutputFilename) ?? string.Empty, true);
    }

    /// <summary>
    /// Builds a merged snapshot file in the temp snapshot folder. Symbols come from the base
    /// snapshot's list, and each one's base and partial bars are joined and written as one record.
    /// The header metadata stores the partial's version as Version, the base version as
    /// OriginalFullVersion and the base's snapshot ID. The method returns the merged file's path
    /// after its index has been built.
    /// </summary>
    internal string AppendPartialToBase(
        SnapshotInfoProxy baseSnapshot, SnapshotInfoProxy partialSnapshot,
        IProgress<TaskProgressData>? progress)
    {
        var fullVersion = baseSnapshot.DescriptionMetadata.Version;
        var partialVersion = partialSnapshot.DescriptionMetadata.Version;
        var symbols = baseSnapshot.SymbolInfos;
        string metadata = string.Empty;
        string fullOutputFilename = System.IO.Path.Combine(PathResolver.ApplicationTempSnapshots, config.pkgName + "_merged.erd");
        var parentDir = System.IO.Path.GetDirectoryName(fullOutputFilename);

        if (!System.IO.Directory.Exists(parentDir))
        {
            System.IO.Directory.CreateDirectory(parentDir ?? string.Empty);
        }

        // The stream below opens with FileMode.CreateNew, which throws if the file exists, so a
        // leftover merged file from an earlier run must be removed first.
        if (System.IO.File.Exists(fullOutputFilename))
        {
            System.IO.File.Delete(fullOutputFilename);
        }

        var smjson = new SnapshotJSONMetadata()
        {
            Version = partialVersion,
            OriginalFullVersion = fullVersion,
            SnapshotID = baseSnapshot.DescriptionMetadata.SnapshotID
        };

        metadata = JsonConvert.SerializeObject(smjson, Formatting.None);

        using (var fs = new System.IO.FileStream(fullOutputFilename, System.IO.FileMode.CreateNew))
        {
            using (var bw = new System.IO.BinaryWriter(fs))
            {
                // write the file header
                // metadata info is:snapshot id, partial version, diff from version
                var md = new FileDB.DataMetadata(DateTime.Now, config.pkgName + "-merged", metadata,
                    FileDB.StockDataRecordType.DataPoint_1Way);
                md.WriteMetadata(bw);

                int iCount = 0;
                int progressPercent = 0;
                int totalSyms = symbols.Count;

                // throttle progress output to no more than every 1% of symbols processed
                int ticksPerPercent = Math.Max(1,(int)(totalSyms / 100.0));

                foreach (var symbolInfo in symbols)
                {
                    if ((iCount % ticksPerPercent) == 0)
                    {
                        // Uses iCount + 1 so the first report is above zero; with 250 symbols,
                        // iCount 100 gives (101/250)*100 = 40%.
                        progressPercent = (int)(((iCount + 1) / (double)totalSyms) * 100);
                        progress?.Report(new TaskProgressData(progressPercent, $"Applying {config.pkgDisplayName} partial update {partialVersion} to {fullVersion}", 0));
                    }

                    ++iCount;

                    // read the old symbol
                    var barsFh = baseSnapshot.GetBarsFromFile(symbolInfo.Symbol);

                    // read the partial
                    var barsPartial = partialSnapshot.GetBarsFromFile(symbolInfo.Symbol);

                    // merge the two lists
                    barsFh.AddRange(barsPartial);

                    // write the final updated symbol
                    writeBarsToFile(bw, symbolInfo.Symbol, barsFh);
                }
            }
        }

        // Create the index for the merged file
        var idxTask = new TaskCreateIndex(fullOutputFilename);
        // Runs after the using blocks have closed the writer, so the index is built from the
        // complete, flushed file.
        idxTask.TaskStart(progress);

        return fullOutputFilename;
    }

    public async Task<bool> IsUpdateRequired()
    {
        var pkgUpdateDiscovery = await this.DiscoverRequiredPkgUpdates();
        // A failed discovery returns null, which counts as no update required.
        return pkgUpdateDiscovery?.IsNeedAnyAction ?? false;
    }

    /// <summary>
    /// Fetches the server list, keeps the last base entry and the last partial entry, and records
    /// the local snapshots. Any exception, including the null list dereferenced through the !
    /// operator, is caught and turned into a null result. The failure is logged at warning level
    /// only when its signature differs from the one stored for this package.
    /// </summary>
    public async Task<DataUpdatePkgDiscovery> DiscoverRequiredPkgUpdates() {
        DataUpdatePkgDiscovery? pkgUpdateDiscovery = null;

        try {
            List<DataUpdateInfo>? dataUpdateInfos = await GetUpdateListAsync(new Version(2024, 7, 22));

            pkgUpdateDiscovery = new DataUpdatePkgDiscovery();

            // LastOrDefault means the last matching entry in server order wins; if there is no
            // entry of a type, that property stays null.
            pkgUpdateDiscovery.BaseDui = dataUpdateInfos!.LastOrDefault(x => x != null && x.Type == "base");
            pkgUpdateDiscovery.PartialDui = dataUpdateInfos!.LastOrDefault(x => x != null && x.Type == "partial");

            // collect info on what we have in the local folder
            pkgUpdateDiscovery.CurrentBaseSnapshot = GetCurBaseSnapshot();
            pkgUpdateDiscovery.CurrentPartialSnapshot = GetCurPartialSnapshot();
            pkgUpdateDiscovery.CurrentFullSnapshot = GetCurFullSnapshot();

            // Clear the remembered failure for this package — probe recovered.
            lastDiscoveryErrors.TryRemove(config.pkgName, out _);
        } catch (Exception ex) {
            // Log discovery failures at warning level (not Debug/spam) with a dedupe: a publish
            // node being down should surface, but we don't want the same error repeated every probe.
            var errorSig = ex.GetType().Name + ": " + ex.Message;
            var previousError = lastDiscoveryErrors.TryGetValue(config.pkgName, out var prior) ? prior : null;

            if (previousError == errorSig) {
                Serilog.Log.Debug(ex, "Data update discovery for {Pkg} failed again: {Error}", config.pkgName, errorSig);
            } else {
                // The new signature is stored before logging, so the next identical failure takes
                // the debug-only branch.
                lastDiscoveryErrors[config.pkgName] = errorSig;
                Serilog.Log.Warning("Data update discovery for {Pkg} failed: {Error}", config.pkgName, errorSig);
                Serilog.Log.Debug(ex, "Data update discovery failure detail for {Pkg}", config.pkgName);
            }

            pkgUpdateDiscovery = null;
        }

        return pkgUpdateDiscovery;
    }

    /// <summary>
    /// Order matters: cached snapshots are released first, then stale files are deleted, then
    /// downloads run, and the full snapshot is rebuilt last from what is on disk afterwards. With
    /// force, all three local snapshots are deleted, and any package the server lists is downloaded
    /// again.
    /// </summary>
    public async Task DoPackageUpdate(IProgress<TaskProgressData>? progress, bool force)
    {
        // close the file db so subsequent reads will reopen the db along with the new tickers
        FileDB.Instance.ClearCachedExtraDataSnapshots();

        var fullSnapshotChanged = false;

        // Discovery can return null, so the update stops here in that case.
        var pkgUpdateDiscovery = await this.DiscoverRequiredPkgUpdates();

        if (pkgUpdateDiscovery == null)
        {
            Serilog.Log.Debug("Data update discovery for {Pkg} failed; update skipped", config.pkgName);
            progress?.Report(new TaskProgressData(0, "Unable to discover " + config.pkgDisplayName + " data updates", 0));
            return;
        }

        // log update info school-teacher style.  if someone complains about the update not working, this could give use some more insight
        pkgUpdateDiscovery.Log();

        // first delete any files that need to go
        if (pkgUpdateDiscovery.IsNeedDeleteBase || force)
        {
            Serilog.Log.Debug("Deleting Base");
            this.DeleteBaseSnapshotDir();
        }

        if (pkgUpdateDiscovery.IsNeedDeletePartial || force)
        {
            Serilog.Log.Debug("Deleting Partial");
            this.DeletePartialSnapshotDir();
        }

        // Deleting the full file marks it as changed even if no rebuild follows, so listeners
        // still get the update event.
        if (pkgUpdateDiscovery.IsNeedDeleteFull || force)
        {
            Serilog.Log.Debug("Deleting Full");
            this.DeleteFullSnapshot();

            fullSnapshotChanged = true;
        }

        // Base and partial downloads run concurrently; WhenAll waits for both and rethrows if
        // either fails, which stops the update before the rebuild.
        List<Task> tasks = new List<Task>();

        // don't await these!
        if (pkgUpdateDiscovery.IsNeedDownloadBase || (force && pkgUpdateDiscovery.BaseDui != null))
        {
            Serilog.Log.Debug("Downloading Base");
            Task t = Task.Run(() => { return this.Download(progress, pkgUpdateDiscovery.BaseDui!); });
            tasks.Add(t);
        }

        if (pkgUpdateDiscovery.IsNeedDownloadPartial || (force && pkgUpdateDiscovery.PartialDui != null))
        {
            Serilog.Log.Debug("Downloading Partial");
            Task t = Task.Run(() => { return this.Download(progress, pkgUpdateDiscovery.PartialDui!); });
            tasks.Add(t);
        }

        await Task.WhenAll(tasks);

        // update the original FileDB for this session
        SnapshotInfoProxy? baseSnapshot = this.GetCurBaseSnapshot();
        SnapshotInfoProxy? partialSnapshot = this.GetCurPartialSnapshot();
        SnapshotInfoProxy? fullSnapshot = this.GetCurFullSnapshot();

        if (baseSnapshot != null)
        {
            if (partialSnapshot == null)
            {
                // full snapshot dir = full
                if (fullSnapshot == null || fullSnapshot.Version != baseSnapshot.Version)
                {
                    var fullBaseFilename = baseSnapshot.FilenameDb;
                    SnapshotCreationManager.Instance.CopySnapshot(fullBaseFilename, config.MasterFullSnapshotFilename);

                    fullSnapshotChanged = true;

                    Serilog.Log.Debug("Nothing to merge: " + System.IO.Path.GetFileName(fullBaseFilename));
                    Serilog.Log.Debug("Base copied to full");
                }
                else
                {
                    Serilog.Log.Debug("full snapshot is up to date");
                }
            }
            else
            {
                // full snapshot dir = base + partial
                if (fullSnapshot == null || fullSnapshot.Version != partialSnapshot.Version)
                {
                    Serilog.Log.Debug("Appending partial to base");

                    // The merge runs on the thread pool and writes to a temp file, which is then
                    // moved over the master full path.
                    var fullMergedFilename = await Task.Run(() => this.AppendPartialToBase(baseSnapshot, partialSnapshot, progress));

                    SnapshotCreationManager.Instance.MoveSnapshot(fullMergedFilename, config.MasterFullSnapshotFilename);

                    fullSnapshotChanged = true;

                    Serilog.Log.Debug("Merged: " + System.IO.Path.GetFileName(fullMergedFilename));
                    Serilog.Log.Debug("Merged moved to " + System.IO.Path.GetFileName(config.MasterFullSnapshotFilename));
                }
                else
                {
                    Serilog.Log.Debug("full snapshot is up to date");
                }
            }
        }
        else
        {
            // Without a base no full snapshot is built, even if a partial is present on disk.
            Serilog.Log.Debug("Base not found");
        }

        if (fullSnapshotChanged)
        {
            // Raised once per update, and only if the full file was deleted, copied or replaced.
            FileDB.Instance.RaiseFileDbUpdatedEvent(this, new FileDBUpdatedEventArgs(config.MasterFullSnapshotFilename));
        }
    }

    // unzip the sourceFilename file and return the full path of the newly extracted directory
    // the caller is expected to cleanup the directory
    private string unzip(string sourceFilename)
    {
        // Runs the unzip task synchronously with no progress reporting; the returned directory is
        // passed on to install.
        var data = new TaskUnzipData
        {
            InputFilename = sourceFilename
        };

        data.TaskStart(null);
        return data.OutputDirectoryName;
    }

    /// <summary>
    /// Holds the FileDB write lock for the whole replacement, so readers never see a half-copied
    /// folder; the finally block releases it on the early returns too. The target folder is chosen
    /// from the parent directory's name: "_partial" is checked before "_base", and a name with
    /// neither installs nothing.
    /// </summary>
    private void install(string extractFolder)
    {
        FileDB.Instance.Lock.EnterWriteLock();

        try
        {
            var di = new DirectoryInfo(extractFolder);

            if (di.Parent == null)
            {
                return;
            }

            // do we have partial or base
            string? newFolder = null;

            if (di.Parent.Name.Contains("_partial"))
            {
                newFolder = config.MasterPartialDir;
            }
            else if (di.Parent.Name.Contains("_base"))
            {
                newFolder = config.MasterBaseDir;
            }

            if (newFolder == null)
            {
                return;
            }

            // The old folder is removed entirely, so files missing from the new package do not
            // remain.
            if (System.IO.Directory.Exists(newFolder))
            {
                System.IO.Directory.Delete(newFolder, true);
            }

            // After the delete above the folder never exists here, so it is always created.
            if (!System.IO.Directory.Exists(newFolder))
            {
                System.IO.Directory.CreateDirectory(newFolder);
            }

            // Process the list of files found in the directory.
            foreach (var fileName in System.IO.Directory.GetFiles(extractFolder))
            {
                var finame = Path.GetFileName(fileName);
                string destFile = Path.Combine(newFolder, finame);
                System.IO.File.Copy(fileName, destFile, true);
            }
        }
        finally
        {
            FileDB.Instance.Lock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Writes one symbol record: an empty-metadata header between header tokens, then one
    /// date/close data point per bar between stock tokens, and an end-of-record marker.
    /// </summary>
    private void writeBarsToFile(System.IO.BinaryWriter bw, string symbol, List<Bar> bars)
    {
        string metadata = string.Empty;

        var sh = new FileDB.StockHeaderRecord(symbol, metadata);

        FileDB.FileTokens.WriteBeginHeader(bw);
        sh.WriteHeader(bw);
        FileDB.FileTokens.WriteEndHeader(bw);

        // write data
        FileDB.FileTokens.WriteBeginStock(bw);

        // Sorts the caller's list in place; List.Sort is unstable, so bars sharing a date are all
        // written, but their order among themselves is not fixed.
        bars.Sort((x, y) => (x.Date.CompareTo(y.Date)));

        foreach (var bar in bars)
        {
            var sr = new FileDB.StockDataRecordSingleDataPoint(bar.Date, bar.Close);
            sr.WriteData(bw);
        }

        FileDB.StockDataRecordSingleDataPoint.WriteEndRecord(bw);

        FileDB.FileTokens.WriteEndStock(bw);
    }
}
