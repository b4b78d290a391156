/*
 * Applies a list of end-of-day data updates to the local master USA EOD snapshot. Updates are
 * sorted by version and processed one at a time: each is downloaded, extracted with a nested
 * TaskUnzipData, and applied as a partial or full update before its download folder is deleted. A
 * partial is merged onto either the current master or the previous master, chosen by comparing
 * major.minor.build versions; a full update copies extracted files over the master files. Both
 * paths replace master files under FileDB's write lock and raise FileDB's updated event afterward.
 */
using JalveVel.Business;
using JalveVel.Wire;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;


namespace JalveVel.Core;

internal class TaskUpdateEodDataAsync : TaskBaseAsync
{

    #region // input properties
    /// <summary>
    /// Must be set before the task runs; it is sorted in place.
    /// </summary>
    public List<DataUpdateInfo> InputUpdateInfoList;
    #endregion

    protected override string DisplayName
    {
        get
        {
            return "TaskUpdateEodData";
        }
    }

    protected override async Task<bool> DoTask()
    {
        await updateERData();

        return false; // not cancelled
    }

    private async Task updateERData()
    {
        if (!Directory.Exists(PathResolver.LocalAppSnapshotsMasterDir))
        {
            Directory.CreateDirectory(PathResolver.LocalAppSnapshotsMasterDir);
        }
        // Ascending version order applies older updates before newer ones, since each partial is
        // merged onto a master left by earlier steps.
        InputUpdateInfoList.Sort(delegate(DataUpdateInfo x, DataUpdateInfo y)
        {
            return x.Version.CompareTo(y.Version);
        });

        foreach (DataUpdateInfo dui in InputUpdateInfoList)
        {
            await processUpdateInfo(dui);
        }
    }

    private async Task processUpdateInfo(DataUpdateInfo updateInfo)
    {
        FileHelpers.DeleteOrphanedDownloadFiles(DateTime.Now.Date);
        ReportProgress(0, "Downloading " + updateInfo.Type + " update version " + updateInfo.Version.ToString());
        string filename = await downloadFile(updateInfo.DownloadUrl, updateInfo);

        ReportProgress(0, "Unzipping " + updateInfo.Type + " update version " + updateInfo.Version.ToString());
        TaskUnzipData unzip = new TaskUnzipData() { InputFilename = filename };
        unzip.TaskStart(progress);

        string extractFolder = unzip.OutputDirectoryName;
        // Type is matched case-insensitively against partial; any other value is applied as a full
        // update.
        if (string.Compare(updateInfo.Type, "partial", true) == 0)
        {
            ReportProgress(0, "Applying partial update version " + updateInfo.Version.ToString());
            applyPartialUpdate(extractFolder, updateInfo.Version);
        }
        else
        {
            ReportProgress(0, "Applying full update version " + updateInfo.Version.ToString());
            applyFullUpdate(extractFolder, updateInfo.Version);
        }
        // Deletes the whole download folder, including the Extracted subfolder that TaskUnzipData
        // made beside the zip.
        Directory.Delete(Path.GetDirectoryName(filename), true);
    }

    private void applyPartialUpdate(string extractFolder, Version partialVersion)
    {
        string[] files = Directory.GetFiles(extractFolder, "*.erd");
        // With no .erd in the archive nothing is applied; otherwise only the first .erd found is
        // used.
        if (files.Length < 1)
        {
            return;
        }
        string newPartialSnapshotFilename = files[0];
        string masterFilename = PathResolver.LocalAppMasterUsaEodSnapshotFilename;
        SnapshotInfoProxy masterSnapshot = new SnapshotInfoProxy(masterFilename);
        string prevMasterFilename = PathResolver.LocalAppMasterUsaEodPrevSnapshotFilename;
        SnapshotInfoProxy prevMasterSnapshot = null;
        if (File.Exists(prevMasterFilename))
        {
            prevMasterSnapshot = new SnapshotInfoProxy(prevMasterFilename);
        }
        SnapshotInfoProxy baseMasterForPartial = getBaseForPartialUpdate(masterSnapshot, prevMasterSnapshot, partialVersion);
        TaskApplyPartialSnapshot apply = new TaskApplyPartialSnapshot() { InputBaseSnapshotFilename = baseMasterForPartial.FilenameDb, InputPartialSnapshotFilename = newPartialSnapshotFilename };
        apply.TaskStart(progress);
        string resultSnapshotFilename = apply.OutputSnapshotFilename;
        // When the partial is newer than the master, the current master is saved as the previous
        // master before it is overwritten below, so it remains available as the base
        // getBaseForPartialUpdate can pick.
        if (isVersionForNewDay(partialVersion, masterSnapshot.DescriptionMetadata.Version))
        {
            SnapshotCreationManager.Instance.CopySnapshot(masterFilename, prevMasterFilename);
        }
        // The master .erd and .eri are replaced together under the write lock, and the updated
        // event is raised only after the lock is released.
        FileDB.Instance.Lock.EnterWriteLock();
        try
        {
            File.Copy(resultSnapshotFilename, masterFilename, true);
            File.Copy(Path.ChangeExtension(resultSnapshotFilename, ".eri"), Path.ChangeExtension(masterFilename, ".eri"), true);
            SnapshotCreationManager.Instance.DeleteSnapshot(resultSnapshotFilename);
        }
        finally
        {
            FileDB.Instance.Lock.ExitWriteLock();
        }
        FileDB.Instance.RaiseFileDbUpdatedEvent(this, new FileDBUpdatedEventArgs(PathResolver.LocalAppMasterUsaEodSnapshotFilename));
    }

    private void applyFullUpdate(string extractFolder, Version fullVersion)
    {
        FileDB.Instance.Lock.EnterWriteLock();
        try
        {
            string[] files = Directory.GetFiles(extractFolder);
            foreach (string source in files)
            {
                // Files with other extensions are copied to a file named unknown.bin.
                string destination = "unknown.bin";
                switch (Path.GetExtension(source).ToLower())
                {
                    case ".erd":
                        destination = PathResolver.LocalAppMasterUsaEodSnapshotFilename;
                        break;
                    case ".eri":
                        destination = Path.ChangeExtension(PathResolver.LocalAppMasterUsaEodSnapshotFilename, ".eri");
                        break;
                    case ".txt":
                        destination = Path.ChangeExtension(PathResolver.LocalAppMasterUsaEodSnapshotFilename, ".txt");
                        break;
                    default:
                        break;
                }
                File.Copy(source, destination, true);
            }
        }
        finally
        {
            FileDB.Instance.Lock.ExitWriteLock();
        }
        FileDB.Instance.RaiseFileDbUpdatedEvent(this, new FileDBUpdatedEventArgs(PathResolver.LocalAppMasterUsaEodSnapshotFilename));
    }

    private SnapshotInfoProxy getBaseForPartialUpdate(SnapshotInfoProxy masterSnapshot, SnapshotInfoProxy prevMasterSnapshot, Version partialVersion)
    {
        SnapshotInfoProxy baseMasterForPartial = masterSnapshot;
        if (prevMasterSnapshot == null)
        {
            return baseMasterForPartial;
        }

        Version masterVersion = GetVersionMajorMinorBuild(masterSnapshot.DescriptionMetadata.Version);
        partialVersion = GetVersionMajorMinorBuild(partialVersion);
        if (!isVersionForNewDay(partialVersion, masterVersion))
        {
            baseMasterForPartial = prevMasterSnapshot;
        }

        return baseMasterForPartial;
    }

    private bool isVersionForNewDay(Version partialVersion, Version masterVersion)
    {
        bool isNew = false;
        partialVersion = GetVersionMajorMinorBuild(partialVersion);
        masterVersion = GetVersionMajorMinorBuild(masterVersion);

        if (partialVersion > masterVersion)
        {
            isNew = true;
        }
        return isNew;
    }

    /// <summary>
    /// Drops the revision component so that comparisons use major, minor and build only.
    /// </summary>
    public static Version GetVersionMajorMinorBuild(Version version)
    {
        return new Version(version.Major, version.Minor, version.Build);
    }

    private async Task<string> downloadFile(string url, DataUpdateInfo dui)
    {
        FileHelpers.DeleteOrphanedDownloadFiles(DateTime.Now.Date);
        // Download progress is relayed as an integer percent, with 100 reported as Completed.
        IProgress<double> pdownload = new Progress<double>(pctComplete =>
        {
            if(pctComplete < 100)
            {
                ReportProgress(Convert.ToInt32(pctComplete), "Downloading EOD Data");
            }
            else
            {
                ReportProgress(Convert.ToInt32(pctComplete), "Completed");
            }
        });
        return await DataUpdateStatusManager.Instance.DownloadFileUsingHttpClient(dui, "usa-eod", pdownload);
    }
}
