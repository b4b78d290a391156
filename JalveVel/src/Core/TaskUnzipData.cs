/*
 * Extracts the zip at InputFilename into an Extracted folder beside it, overwriting existing
 * files, and exposes that folder in OutputDirectoryName. For example, a zip in D:\dl\x extracts to
 * D:\dl\x\Extracted. SharpZipLib progress events are relayed as integer percentages.
 */
using FileDB;
using JalveVel.Edge.DataProviders;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;

namespace JalveVel.Core;

internal class TaskUnzipData : TaskBase
{
    public string InputFilename { get; set; }
    public string OutputDirectoryName { get; set; }


    protected override string DisplayName
    {
        get
        {
            return "TaskUnzipData";
        }
    }

    protected override bool DoTask()
    {
        unzip();
        return false;
    }

    private void unzip()
    {
        var fastZipEvents = new FastZipEvents();
        fastZipEvents.Progress = new ProgressHandler(ProgressHandlerMethod);
        var fastZip = new ICSharpCode.SharpZipLib.Zip.FastZip(fastZipEvents);
        string dir = Path.GetDirectoryName(InputFilename);
        string diskpath = Path.Combine(dir, "Extracted");
        fastZip.ExtractZip(InputFilename, diskpath, FastZip.Overwrite.Always, null, null, null, true, false);
        // Set only after extraction completes, so callers read it after TaskStart returns.
        OutputDirectoryName = diskpath;
    }

    private void ProgressHandlerMethod(object sender, ProgressEventArgs args)
    {
        ReportProgress(Convert.ToInt32(args.PercentComplete), "Unzipping " + InputFilename);
    }
}
