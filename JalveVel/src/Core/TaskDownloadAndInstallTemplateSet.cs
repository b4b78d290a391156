/*
 * Downloads a zipped trading template set from the URL in InputDownloadInfo and extracts it over
 * the Excel templates folder. DoTask runs these steps in order: clear old downloads, pick a fresh
 * download folder, download while relaying progress, extract, then delete that folder.
 * InputDownloadInfo must be set before the task runs.
 */
using JalveVel.Business;
using JalveVel.Wire;
using ICSharpCode.SharpZipLib.Zip;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace JalveVel.Core;
internal class TaskDownloadAndInstallTemplateSet : TaskBase
{
    #region input properties
    public TradingTemplateSet InputDownloadInfo;
    #endregion
    protected override string DisplayName
    {
        get
        {
            return "Download and Install Tempalate Set";
        }
    }

    protected override bool DoTask()
    {
        FileHelpers.DeleteOrphanedDownloadFiles(DateTime.Now.Date);
        DirectoryInfo cacheFolder = new DirectoryInfo(FileHelpers.GetUniqueRootDownloadFolderPath(PathResolver.AppTempDataDownloadDataDir, "templates", "full"));

        if (!cacheFolder.Exists)
        {
            cacheFolder.Create();
        }
        Uri uri = new Uri(InputDownloadInfo.DownloadUrl);
        string filename = uri.LocalPath;
        // The local filename is the last segment of the URL path, e.g. /files/set.zip gives
        // set.zip.
        filename = filename.Split('/').Last();
        string fullpathFilename = Path.Combine(cacheFolder.FullName, filename);
        ReportProgress(0, "Downloading Template Set " + InputDownloadInfo.Version.ToString());
        // DoTask is synchronous, so it blocks here until the async download finishes, and only
        // then extracts.
        downloadFileAsync(new System.Uri(InputDownloadInfo.DownloadUrl), fullpathFilename).GetAwaiter().GetResult();
        installDownloadedFile(fullpathFilename);
        // Cleanup - remove zipped file and directory
        Directory.Delete(Path.GetDirectoryName(fullpathFilename), true);
        return false;
    }

    private async System.Threading.Tasks.Task downloadFileAsync(System.Uri uri, string filename)
    {
        WebClient myWebClient = new WebClient();
        // WebClient progress events are relayed to this task's progress reporting.
        myWebClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(webClient_DownloadProgressChanged);
        await myWebClient.DownloadFileTaskAsync(uri, filename);
    }

    void webClient_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
    {
        ReportProgress(e.ProgressPercentage, "Downloading File");
    }

    private void installDownloadedFile(string filename)
    {
        FastZip fastZip = new FastZip();
        fastZip.CreateEmptyDirectories = true;
        fastZip.RestoreAttributesOnExtract = true;
        fastZip.RestoreDateTimeOnExtract = true;

        string fileName = filename;
        string targetDir = PathResolver.ExcelTemplatesDir;
        if (!Directory.Exists(targetDir))
        {
            Directory.CreateDirectory(targetDir);
        }
        // Read-only flags are cleared before extraction so Overwrite.Always can replace existing
        // files. They are cleared again afterward because attributes restored from the archive may
        // set them again.
        JalveVel.Business.DeploymentHelper.ClearReadOnlyRecursively(targetDir);
        fastZip.ExtractZip(fileName, targetDir, FastZip.Overwrite.Always, null, null, null, true, false);

        JalveVel.Business.DeploymentHelper.ClearReadOnlyRecursively(targetDir);
    }
}
