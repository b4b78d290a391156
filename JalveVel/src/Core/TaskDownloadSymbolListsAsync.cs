/*
 * Replaces the application's symbol list files with the latest published set. DoTask asks
 * DataUpdateStatusManager for the newest symbol list info, downloads the zip with progress, and
 * extracts it through a nested TaskUnzipData. It then deletes the current list files, copies in
 * the extracted ones and removes the download folder. The delete and install steps run between the
 * optional SymbolListHost bulk-operation hooks.
 */
using JalveVel.Business;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using JalveVel.Edge;
using JalveVel.Wire;

namespace JalveVel.Core;

internal class TaskDownloadSymbolListsAsync : TaskBaseAsync
{
    protected override string DisplayName
    {
        get
        {
            return "Download and Install Symbol Lists";
        }
    }
    protected override async Task<bool> DoTask()
    {
        FileHelpers.DeleteOrphanedDownloadFiles(DateTime.Now.Date);
        DataUpdateInfo dui = await DataUpdateStatusManager.Instance.GetLatestSymbolListInfoAsync();
        // Download progress is relayed as an integer percent; 100 is reported as Completed.
        IProgress<double> pdownload = new Progress<double>(pctComplete =>
        {
            if(pctComplete < 100)
            {
                ReportProgress(Convert.ToInt32(pctComplete), "Downloading Symbol Lists");
            }
            else
            {
                ReportProgress(Convert.ToInt32(pctComplete), "Completed");
            }
        });
        string filename = await DataUpdateStatusManager.Instance.DownloadFileUsingHttpClient(dui, "symbollists", pdownload);

        string extractFolder = unzip(filename);
        // The finally block ends the bulk operation even if deleting or installing throws; both
        // hooks are skipped when unset.
        SymbolListHost.BeginBulkOperation?.Invoke();
        try
        {
            deleteExistingSystemLists();
            install(extractFolder);
        }
        finally
        {
            SymbolListHost.EndBulkOperation?.Invoke();
        }
        Directory.Delete(Path.GetDirectoryName(filename), true);
        return false;
    }

    private string unzip(string sourceFilename)
    {
        TaskUnzipData unzip = new TaskUnzipData() { InputFilename = sourceFilename };
        // Runs synchronously and shares this task's progress reporter.
        unzip.TaskStart(progress);
        return unzip.OutputDirectoryName;
    }

    private void deleteExistingSystemLists()
    {
        string sourceFolder = PathResolver.ApplicationSymbolListsDir;
        if (Directory.Exists(sourceFolder))
        {
            // Only files directly in the folder are removed; a failed delete is logged and the
            // remaining files are still tried.
            string[] sourceFiles = Directory.GetFiles(sourceFolder);
            foreach (string source in sourceFiles)
            {
                try
                {
                    File.Delete(source);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Unable to delete file " + Path.GetFileName(source) + " during cleanup.");
                }
            }
        }
    }

    private void install(string extractFolder)
    {
        // Now copy new files from files folder into \lists folder
        string[] files = Directory.GetFiles(extractFolder);
        int pctComplete = 0;
        foreach (string file in files)
        {
            string target = Path.Combine(PathResolver.ApplicationSymbolListsDir, Path.GetFileName(file));
            try
            {
                if (!Directory.Exists(PathResolver.ApplicationSymbolListsDir))
                {
                    Directory.CreateDirectory(PathResolver.ApplicationSymbolListsDir);
                }
                // Square brackets are stripped from the target name before copying, and existing
                // targets are overwritten.
                target = FileHelpers.RemoveSquareBrackets(target);
                File.Copy(file, target, true);
                pctComplete++;
                // Progress counts successful copies only, e.g. the third of twelve files reports
                // 25; a failed copy is logged and skipped.
                ReportProgress((int)(((double)pctComplete / (double)files.Length) * 100.0), "Updating Symbol List: " + Path.GetFileName(target));
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Unable to install symbol list " + Path.GetFileName(file));
            }
        }
    }
}
