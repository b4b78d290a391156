/*
 * Imports a user zip archive into the user documents folder. It first opens the archive only to
 * count its file entries, which sets the base for the progress percentage. It then builds one
 * FastZip whose callbacks report progress, stop on cancellation and rethrow extraction failures.
 * Five deploy steps extract symbol lists, snapshots, chart scripts, configuration and reports in
 * that order, and each step after the first is skipped once cancellation has been requested.
 */
using System;
using System.IO;
using System.Threading;
using JalveVel.Core;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace JalveVel.Business
{
    internal sealed class TaskImportUserZip : TaskBase
    {
        private string zipFilename;
        private CancellationToken cancellationToken;

        internal TaskImportUserZip(string zipFilename, CancellationToken cancellationToken)
        {
            this.zipFilename = zipFilename;
            this.cancellationToken = cancellationToken;
        }

        protected override Boolean DoTask()
        {
            return ImportZip();
        }

        protected override String DisplayName
        {
            get { return "Import User Zip"; }
        }

        internal Boolean ImportZip()
        {
            ZipFile zf = null;

            try
            {
                var fs = File.OpenRead(zipFilename);
                zf = new ZipFile(fs);
                // Directory entries are left out of the total.
                _totalFileCount = 0;
                for (int i = 0; i < zf.Count; i++)
                {
                    if (zf[i].IsFile)
                    {
                        _totalFileCount++;
                    }
                }
            }
            finally
            {
                if (zf != null)
                {
                    zf.IsStreamOwner = true; // Makes close also shut the underlying stream
                    zf.Close(); // Ensure we release resources
                }
            }


            // The same FastZip and handlers serve all five deploy steps, so the progress count
            // runs across them.
            FastZip fastZip = new FastZip(
                new FastZipEvents
                {
                    ProcessFile = ProcessFileMethod,
                    FileFailure = FileFailureHandlerMethod,
                    Progress = ProgressHandlerMethod
                }
            );

            // Extraction recreates empty folders and restores file attributes and timestamps from
            // the archive.
            fastZip.CreateEmptyDirectories = true;
            fastZip.RestoreAttributesOnExtract = true;
            fastZip.RestoreDateTimeOnExtract = true;

            var unpackDir = PathResolver.UserDocumentsRoot;

            if(!Directory.Exists(PathResolver.UserDocumentsRoot))
            {
                Directory.CreateDirectory(PathResolver.UserDocumentsRoot);
            }

            // Symbol lists are deployed without a cancellation check. A cancel during this step is
            // picked up by the checks that follow.
            DeploymentHelper.DeployUserSymbolLists(zipFilename, fastZip, unpackDir);

            if (!cancellationToken.IsCancellationRequested)
            {
                DeploymentHelper.DeployUserSnapshots(zipFilename, fastZip, unpackDir);
            }

            if (!cancellationToken.IsCancellationRequested)
            {
                DeploymentHelper.DeployUserChartScripts(zipFilename, fastZip, unpackDir);
            }

            if (!cancellationToken.IsCancellationRequested)
            {
                DeploymentHelper.DeployUserConfigurationDir(zipFilename, fastZip, unpackDir);
            }

            if (!cancellationToken.IsCancellationRequested)
            {
                DeploymentHelper.DeployUserReportsDir(zipFilename, fastZip, unpackDir);
            }

            // True when cancellation was requested at any point, even if every step had already
            // run.
            return cancellationToken.IsCancellationRequested;
        }
        /// <summary>
        /// Setting ContinueRunning to false asks FastZip to stop. The current file is still counted
        /// and reported.
        /// </summary>
        private void ProcessFileMethod(object sender, ScanEventArgs args)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                args.ContinueRunning = false;
            }

            _uptoFileCount++;

            // Integer percentage of all counted files, e.g. the 30th of 120 files reports 25.
            var percentComplete = (100 * _uptoFileCount) / _totalFileCount;
            ReportProgress(percentComplete, args.Name, 0.0);
        }

        /// <summary>
        /// Rethrowing turns any extraction failure into an exception out of the deploy call, which
        /// ends the import.
        /// </summary>
        private void FileFailureHandlerMethod(object sender, ScanFailureEventArgs args)
        {
            if (args.Exception != null)
            {
                throw args.Exception;
            }
        }

        /// <summary>
        /// Lets FastZip stop during a file's progress updates when cancellation is requested.
        /// </summary>
        private void ProgressHandlerMethod(object sender, ProgressEventArgs args)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                args.ContinueRunning = false;
            }
        }

        /// <summary>
        /// Number of files processed so far, across every deploy step.
        /// </summary>
        private int _uptoFileCount;
        private int _totalFileCount;
    }
}
