/*
 * Deploys and maintains the app's per-user files. It extracts starter files from the AppData and
 * UserDocs zip archives with SharpZipLib's FastZip, copies shipped starter folders, removes
 * outdated layouts and legacy config, snapshots user data before pre-release versions, and clears
 * app state on uninstall. DeployUserStarterFiles runs the startup steps in a fixed order, each in
 * its own try so one failure does not stop the next. FastZip directory filters limit each
 * extraction to one folder, and a predicate from NewerInZipOnly can limit overwrites to files the
 * zip holds newer. MyScripts.xml is handled apart: it is seeded only when missing and can be reset
 * or repaired with numbered or timestamped backups.
 */
using JalveVel.Core;
using ICSharpCode.SharpZipLib.Zip;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalveVel.Business
{
    /// <summary>
    /// Handles deployment of starter files from zip archives.
    /// </summary>
    internal sealed class DeploymentHelper
    {
        /// <summary>
        /// Process-wide cache of the first successful MyScripts backup path. Only
        /// BackupMalformedMyScripts sets it, and only after the copy succeeds. A null value means
        /// no backup has been made yet in this process.
        /// </summary>
        private static string _myScriptsBackupPath;
        // ── Pre-beta snapshot ────────────────────────────────────────────────
        //
        // Before the app runs on a pre-release (beta) version, archive the user's
        // MyScripts.xml + settings into a per-pre-release-version folder, once per
        // version. Failures are swallowed: a snapshot must never block startup.
        public static void SnapshotBeforePrerelease()
        {
            try
            {
                var key = JalveVel.Deployment.VelopackUpdater.InstalledVersionKey;
                // A hyphen in the version key marks a pre-release, as in semantic-version tags
                // such as 2.1.0-beta1. A null key means there is no installed version, so nothing
                // is captured.
                if (key == null || !key.Contains('-'))
                    return;                                 // not a pre-release version

                // The snapshot folder is LocalAppSnapshotsDir\PreBeta\<version key>. Whether this
                // folder exists is the only record that the version was already captured.
                var snap = Path.Combine(PathResolver.LocalAppSnapshotsDir, "PreBeta", key);
                if (Directory.Exists(snap))
                    return;                                 // already captured for this version

                Directory.CreateDirectory(snap);

                if (File.Exists(PathResolver.MyScriptsXml))
                    File.Copy(PathResolver.MyScriptsXml, Path.Combine(snap, "MyScripts.xml"), overwrite: true);

                var userSettings = PathResolver.UserSettingsDir;
                if (Directory.Exists(userSettings))
                {
                    var snapSettings = Path.Combine(snap, "Settings");
                    Directory.CreateDirectory(snapSettings);
                    // Directory.GetFiles defaults to the top directory only, so JSON files in
                    // subfolders of the settings directory are not captured.
                    foreach (var f in Directory.GetFiles(userSettings, "*.json"))
                        File.Copy(f, Path.Combine(snapSettings, Path.GetFileName(f)), overwrite: true);
                }

                Log.Information("Pre-beta snapshot for {VersionKey} written to {Dir}", key, snap);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Pre-beta snapshot failed — continuing without it");
            }
        }

        // ── Uninstall cleanup ────────────────────────────────────────────────
        //
        // Removes the per-user app-state directories on uninstall: the AppData root and
        // every publisher_strongName_* folder under Local.
        public static void DeleteAppStateForUninstall()
        {
            try
            {
                // AppDataRoot is removed first. GetDirectories throws if LocalAppDataRoot is
                // absent; the outer catch absorbs that. Failures on single folders are swallowed
                // inside the helper, so one locked folder does not stop the rest.
                tryDeleteDirectoryBestEffort(PathResolver.AppDataRoot);

                foreach (var dir in Directory.GetDirectories(PathResolver.LocalAppDataRoot, "JalveVelPro_StrongName_*"))
                    tryDeleteDirectoryBestEffort(dir);
            }
            catch { /* uninstall cleanup is strictly best-effort */ }
        }

        /// <summary>
        /// Deletes legacy user.config files below the publisher_strongName_* folders that hold
        /// a userSettings section without configSections, which cannot be read any more.
        /// </summary>
        public static void DeleteUnreadableLegacyUserConfig()
        {
            try
            {
                // Any read or access error ends the whole scan through the outer catch. Files
                // already deleted before the error stay deleted.
                foreach (var dir in Directory.GetDirectories(
                    PathResolver.LocalAppDataRoot, "JalveVelPro_StrongName_*"))
                {
                    foreach (var userConfig in Directory.GetFiles(dir, "user.config", SearchOption.AllDirectories))
                    {
                        var text = File.ReadAllText(userConfig);
                        // Plain substring test. A file holding "<userSettings>" but no
                        // "<configSections>" is deleted; a file holding both is kept, and so is a
                        // file with neither.
                        if (text.Contains("<userSettings>") && !text.Contains("<configSections>"))
                        {
                            File.Delete(userConfig);
                            Log.Information("Deleted unreadable legacy user.config: {Path}", userConfig);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Legacy user.config cleanup failed");
            }
        }

        /// <summary>
        /// Returns quietly when the directory is missing. Every exception is swallowed, so callers
        /// cannot tell whether the delete happened.
        /// </summary>
        private static void tryDeleteDirectoryBestEffort(string directory)
        {
            try
            {
                if (!Directory.Exists(directory))
                    return;
                // Recursive Directory.Delete on Windows fails on read-only files, so their
                // attributes are cleared first. A failure while clearing is ignored so that the
                // delete is still attempted.
                try { ClearReadOnlyRecursively(directory); } catch { }
                Directory.Delete(directory, true);          // recursive
            }
            catch { /* best effort; ignore */ }             // another running instance may hold it
        }

        // ── User starter-file deployment ─────────────────────────────────────

        /// <summary>
        /// Deploys user-facing starter files from the deployment zip archives.
        /// NOT a security mechanism.
        /// </summary>
        public static void DeployUserStarterFiles()
        {
            // The order matters. Zip extraction runs first, so UpgradeDelete can remove bracketed
            // symbol-list files that the zips may have restored. The shipped starter folders are
            // copied last, so their files overwrite same-named files extracted from the zips
            // (except MyScripts.xml).
            try { Log.Information("Deploying user starter files"); DeployZippedFiles(); }
            catch (Exception loadEx) { Log.Error(loadEx, "Error deploying zipped files"); }

            try { Log.Information("Deploying upgrade/archive files"); UpgradeArchive(); }
            catch (Exception loadEx) { Log.Error(loadEx, "Error Upgrading/Archiving existing files"); }

            try { Log.Information("Deploying upgrade data providers"); UpgradeDataProviders(); }
            catch (Exception loadEx) { Log.Error(loadEx, "Error Upgrading data providers"); }

            try { Log.Information("Deploying Upgrade/Delete files"); UpgradeDelete(); }
            catch (Exception loadEx) { Log.Error(loadEx, "Error Upgrading/Deleting files"); }

            try { Log.Information("Deploying shipped starter files"); DeployShippedStarterFiles(); }
            catch (Exception loadEx) { Log.Error(loadEx, "Error deploying shipped starter files"); }
        }

        /// <summary>
        /// Copies the starter files shipped beside the program ("Starter Files\AppData" and
        /// "Starter Files\UserDocs", laid out as the deployment zips) to the AppData and user
        /// documents roots: the trade summary and system Excel templates.
        /// </summary>
        public static void DeployShippedStarterFiles()
        {
            // The "Starter Files" folder sits beside the executable (AppContext.BaseDirectory).
            // Each of its two subfolders is copied only if it exists, and a missing one is skipped
            // without a log entry.
            string shipped = Path.Combine(AppContext.BaseDirectory, "Starter Files");
            foreach ((string folder, string dest) in new[] { ("AppData", PathResolver.AppDataRoot), ("UserDocs", PathResolver.UserDocumentsRoot) })
                if (Directory.Exists(Path.Combine(shipped, folder))) CopyFolder(Path.Combine(shipped, folder), dest);
        }

        /// <summary>
        /// Each of the three steps catches and logs its own errors, so a failure in one still lets
        /// the later ones run.
        /// </summary>
        public static void UpgradeDelete()
        {
            DeleteDockLayoutsIfRequired();
            DeleteLegacyFiles();
            DeleteBracketedFiles(PathResolver.UserSymbolListsDir);
        }

        private static void DeleteDockLayoutsIfRequired()
        {
            // Dock layouts are deleted only for upgrades from a version older than the threshold
            // in shouldDeleteDockLayouts.
            try { if (shouldDeleteDockLayouts()) DeleteDockLayouts(); }
            catch (Exception ex) { Log.Error(ex, "Error deleting Dock Layouts."); }
        }

        private static void DeleteLegacyFiles()
        {
            try
            {
                var dir = new DirectoryInfo(PathResolver.ApplicationConfigurationUserDir);
                // Read-only flags are cleared first so that the recursive delete of the whole
                // ApplicationConfigurationUserDir tree can remove every file.
                if (dir.Exists) { ClearReadOnlyRecursively(dir.FullName); dir.Delete(true); }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error deleting legacy files in directory '" + PathResolver.ApplicationConfigurationUserDir + "'.");
            }
        }

        /// <summary>
        /// Nothing is caught here. The first File.Delete that throws skips the remaining layouts,
        /// and the exception reaches the caller; DeleteDockLayoutsIfRequired logs it.
        /// </summary>
        public static void DeleteDockLayouts()
        {
            if (File.Exists(PathResolver.AppTemplatesDockLayoutXmlFilename)) File.Delete(PathResolver.AppTemplatesDockLayoutXmlFilename);
            if (File.Exists(PathResolver.AppSecurityChartDockLayoutXmlFilename)) File.Delete(PathResolver.AppSecurityChartDockLayoutXmlFilename);
            if (File.Exists(PathResolver.AppEntriesAndExitsDockLayoutXmlFilename)) File.Delete(PathResolver.AppEntriesAndExitsDockLayoutXmlFilename);
            if (File.Exists(PathResolver.AppTradeSimulationDockLayoutXmlFilename)) File.Delete(PathResolver.AppTradeSimulationDockLayoutXmlFilename);
            if (File.Exists(PathResolver.AppEdgeClubActiveSymbolsLayoutXmlFilename)) File.Delete(PathResolver.AppEdgeClubActiveSymbolsLayoutXmlFilename);
        }

        private static void DeleteBracketedFiles(string folderPath)
        {
            try
            {
                if (Directory.Exists(folderPath))
                {
                    // The pattern is tested against the name without its extension.
                    // "[Watchlist].txt" gives "[Watchlist]" and matches. "Watch[1].txt" and
                    // "[].txt" do not, because .+ needs at least one character between the
                    // brackets.
                    string pattern = @"^\[.+\]$";
                    foreach (string file in Directory.GetFiles(folderPath))
                    {
                        if (Regex.IsMatch(Path.GetFileNameWithoutExtension(file), pattern))
                        {
                            // Each delete has its own try, so one locked file is logged and the
                            // loop goes on to the next file.
                            try { File.Delete(file); Log.Information("Deleted file: " + file); }
                            catch (Exception ex) { Log.Error(ex, "Error deleting file: " + file); }
                        }
                    }
                }
                else Log.Warning("Directory does not exist: " + folderPath);
            }
            catch (Exception ex) { Log.Error(ex, "Error accessing folder: " + folderPath); }
        }

        public static bool shouldDeleteDockLayouts()
        {
            bool result = false;
            if (VersionHelper.IsPreviousVersionLessThan(new Version(13, 0, 0, 66))) result = true;
            return result;
        }

        private static void deleteFileIfExists(string filename)
        {
            // The read-only flag is cleared before deleting, because File.Delete fails on
            // read-only files. Errors are logged only at Debug level.
            try { if (File.Exists(filename)) { ClearReadOnly(filename); File.Delete(filename); } }
            catch (Exception ex) { Log.Debug(ex, "Error deleting file"); }
        }

        public static void UpgradeArchive()
        {
        }

        public static void UpgradeDataProviders()
        {
        }

        public static void CopyFolder(string sourceFolder, string destFolder)
        {
            // Copies recursively, keeping the subfolder structure. Errors from listing the source
            // folder are not caught and reach the caller.
            if (!Directory.Exists(destFolder)) Directory.CreateDirectory(destFolder);
            string[] files = Directory.GetFiles(sourceFolder);
            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                string dest = Path.Combine(destFolder, name);
                if (Customizable(file))
                {
                    // With overwrite false, and only when the destination is missing, a
                    // user-edited MyScripts.xml is never replaced. A copy failure is logged and
                    // the loop goes on.
                    if (!File.Exists(dest)) { try { File.Copy(file, dest, false); } catch (Exception ex) { Log.Error(ex, "Error Copying files"); } }
                }
                else
                {
                    // Clears read-only on an existing target so that the overwriting File.Copy can
                    // replace it.
                    if (File.Exists(dest) && (File.GetAttributes(dest) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        File.SetAttributes(dest, File.GetAttributes(dest) & ~FileAttributes.ReadOnly);
                    try { File.Copy(file, dest, true); } catch (Exception ex) { Log.Error(ex, "Error Copying files"); }
                }
            }
            string[] folders = Directory.GetDirectories(sourceFolder);
            // Each subfolder of the source is copied into a same-named subfolder of the
            // destination, which CopyFolder creates when it is missing.
            foreach (string folder in folders) { string dest = Path.Combine(destFolder, Path.GetFileName(folder)); CopyFolder(folder, dest); }
        }

        // MyScripts.xml is user-owned: it is only copied when the destination has none yet.
        private static bool Customizable(string file)
        {
            // Only the file name is compared, ignoring case. So "myscripts.XML" in any subfolder
            // also gets the keep-existing rule.
            return string.Compare(Path.GetFileName(file), "MyScripts.xml", ignoreCase: true) == 0;
        }

        public static string FindMissingApplicationDataFile()
        {
            // Returns the first missing item: the templates folder itself if it is absent,
            // otherwise the first listed file that does not exist. Returns null only when all of
            // them exist.
            if (!Directory.Exists(PathResolver.ApplicationTemplatesDir)) return PathResolver.ApplicationTemplatesDir;
            string[] required = [PathResolver.ApplicationTemplateTradeSummary,
            PathResolver.ApplicationTemplateEntriesExitsGridView,
            PathResolver.ApplicationTemplateEntriesExitsListView,
            PathResolver.ApplicationTemplateWarehouse,
            PathResolver.ApplicationTemplatePriceHistory,
            PathResolver.ApplicationReportViewInformation];
            foreach (var file in required) if (!File.Exists(file)) return file;
            return null;
        }

        // ── Private deployment helpers ───────────────────────────────────────

        private static void DeployZippedFiles()
        {
            // Only an installed app deploys the bundled packages; a dev run keeps local edits.
            if (!JalveVel.Deployment.VelopackUpdater.IsInstalledApp) {
                Log.Information("Not an installed app (dev run) - skipping AppData/UserDocs zip deployment so local edits are preserved");
                return;
            }
            // AppData is extracted before UserDocs. Both use Always overwrite here, since no
            // keep-newer predicate is passed.
            DeployAppDataZippedFiles();
            DeployUserDocsZippedFilesSilent();
        }

        /// <summary>
        /// Deploys the starter files for a companion host once per installed version; a marker
        /// file in the host's version folder records that it was done. Only zip entries newer
        /// than the files on disk replace them (keepNewerLocalFiles); failures are logged and
        /// swallowed.
        /// </summary>
        public static void DeployCompanionHostStarterFiles(string hostName)
        {
            // Not an installed app (dev run): leave local files untouched.
            if (!JalveVel.Deployment.VelopackUpdater.IsInstalledApp) {
                Log.Information("Not an installed app (dev run) - skipping AppData/UserDocs zip deployment so local edits are preserved");
                return;
            }

            // When there is no version key, every such run shares the marker "unknown.txt", so the
            // deploy happens once for all of them.
            var versionKey = JalveVel.Deployment.VelopackUpdater.InstalledVersionKey ?? "unknown";
            var hostDir = Path.Combine(PathResolver.ApplicationVersionDir, hostName);
            var markerFilename = Path.Combine(hostDir, versionKey + ".txt");

            if (File.Exists(markerFilename))
            {
                Log.Debug("{Host} {Version}: starter files already deployed", hostName, versionKey);
                return;
            }

            var appDataZip = PathResolver.ApplicationZippedAppDataFilename;
            var userDocsZip = PathResolver.ApplicationZippedUserDocsFilename;
            // Both zips must exist. If either is missing, nothing is extracted and no marker is
            // written, so the next launch tries again.
            if (!File.Exists(appDataZip) || !File.Exists(userDocsZip))
            {
                Log.Error("{Host}: deployment zips not found ({AppData}, {UserDocs}) - starter files not deployed",
                    hostName, appDataZip, userDocsZip);
                return;
            }

            Log.Information("{Host} {Version}: first run of this version - deploying starter files (newer-in-zip only)", hostName, versionKey);
            try
            {
                // keepNewerLocalFiles makes each extraction use Prompt mode with the
                // NewerInZipOnly predicate. Files on disk that are as new as, or newer than, their
                // zip entry are kept.
                DeployAppDataZippedFiles(keepNewerLocalFiles: true);
                DeployUserDocsZippedFilesSilent(keepNewerLocalFiles: true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "{Host}: error deploying starter files", hostName);
            }

            try
            {
                Directory.CreateDirectory(hostDir);
                // The marker's content is a timestamp in the sortable "s" format, but only the
                // file's existence is checked. It is written even when the extraction above threw,
                // so the deploy is retried only if writing the marker fails.
                File.WriteAllText(markerFilename, DateTime.Now.ToString("s"));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "{Host}: could not write the deploy marker {Marker} - will redeploy next launch", hostName, markerFilename);
            }
        }

        public static void DeployAppDataZippedFiles(bool keepNewerLocalFiles = false)
        {
            // RestoreAttributesOnExtract copies each entry's stored file attributes, which can
            // include read-only, onto the extracted files. Later extractions therefore clear
            // read-only first.
            var fastZip = new FastZip { CreateEmptyDirectories = true, RestoreAttributesOnExtract = true, RestoreDateTimeOnExtract = true };
            string zipFile = PathResolver.ApplicationZippedAppDataFilename;
            Log.Information("AppData Zipfile: $" + zipFile);
            string destFolder = PathResolver.AppDataRoot;
            Log.Information("AppData Dest: $" + destFolder);

            // NewerInZipOnly opens the zip at this point, outside any try. A missing or unreadable
            // zip throws to the caller when keepNewerLocalFiles is true.
            var confirmOverwrite = keepNewerLocalFiles ? NewerInZipOnly(zipFile, destFolder) : null;
            try { if (!Directory.Exists(destFolder)) Directory.CreateDirectory(destFolder); }
            catch (Exception ex) { Log.Debug(ex, "Error Creating App Data Directory"); }

            try
            {
                if (Directory.Exists(PathResolver.ApplicationConfigurationRoot))
                    ClearReadOnlyRecursively(PathResolver.ApplicationConfigurationRoot);
                // The null file filter and the "+Configuration" directory filter limit extraction
                // to entries under directories matching Configuration. Failures are logged as
                // template deployment errors and not rethrown.
                fastZip.ExtractZip(zipFile, destFolder, OverwriteModeFor(confirmOverwrite), confirmOverwrite, null, "+Configuration", true);
            }
            catch (Exception ex) { Log.Error(ex, "Error Deploying Application Templates"); }
        }

        public static void DeployUserDocsZippedFilesSilent(bool keepNewerLocalFiles = false)
        {
            string zipFile = PathResolver.ApplicationZippedUserDocsFilename;
            Log.Information("UserDocs Zipfile: $" + zipFile);
            var fastZip = new FastZip { CreateEmptyDirectories = true, RestoreAttributesOnExtract = true, RestoreDateTimeOnExtract = true };
            string destFolder = PathResolver.UserDocumentsRoot;
            Log.Information("UserDocs Dest: $" + destFolder);

            // One predicate is built from every file entry of the whole zip, so the three folder
            // extractions below can share it.
            var confirmOverwrite = keepNewerLocalFiles ? NewerInZipOnly(zipFile, destFolder) : null;
            try { if (!Directory.Exists(PathResolver.UserDocumentsRoot)) Directory.CreateDirectory(PathResolver.UserDocumentsRoot); }
            catch (Exception ex) { Log.Error(ex, "Error Creating User Docs Root Directory"); }
            // Chart scripts, configuration and reports are extracted as three separate passes,
            // each in its own try. A failure in one still lets the others run. Report failures are
            // logged only at Debug level.
            try { DeployUserChartScripts(zipFile, fastZip, destFolder, confirmOverwrite); }
            catch (Exception ex) { Log.Error(ex, "Error Deploying Chart Scripts"); }
            try { DeployUserConfigurationDir(zipFile, fastZip, destFolder, confirmOverwrite); }
            catch (Exception ex) { Log.Error(ex, "Error Deploying Configuration Files"); }
            try { DeployUserReportsDir(zipFile, fastZip, destFolder, confirmOverwrite); }
            catch (Exception ex) { Log.Debug(ex, "Error Deploying Report Files"); }
        }

        public static void DeployUserSymbolLists(string zipFilename, FastZip fastZip, string destFolder)
        {
            // Read-only is cleared before extraction so that Always can overwrite, and again after
            // it because restored attributes may set it back.
            if (Directory.Exists(PathResolver.UserSymbolListsDir))
                ClearReadOnlyRecursively(PathResolver.UserSymbolListsDir);
            fastZip.ExtractZip(zipFilename, destFolder, FastZip.Overwrite.Always, null, null, "+Symbol Lists", true);
            if (Directory.Exists(PathResolver.UserSymbolListsDir))
                ClearReadOnlyRecursively(PathResolver.UserSymbolListsDir);
        }

        public static void DeployUserChartScripts(string zipFilename, FastZip fastZip, string destFolder,
            ICSharpCode.SharpZipLib.Zip.FastZip.ConfirmOverwriteDelegate keepNewer = null)
        {
            // Read-only is cleared before extraction so that files restored as read-only by an
            // earlier deploy can be overwritten.
            if (Directory.Exists(PathResolver.UserChartScriptsDir))
                ClearReadOnlyRecursively(PathResolver.UserChartScriptsDir);

            // MyScripts.xml is the user's own file: it is excluded from the regular extraction
            // and only seeded from the zip when the user has none yet.
            var seedMyScripts = !File.Exists(PathResolver.MyScriptsXml);
            // keepNewer: chart-script files are deployed with the newer-in-the-zip-only guard.
            fastZip.ExtractZip(zipFilename, destFolder, OverwriteModeFor(keepNewer), keepNewer, "-MyScripts", "+Chart Scripts", true);
            // seedMyScripts was captured before the main pass. With Overwrite.Never, the seeding
            // pass cannot replace anything already on disk.
            if (seedMyScripts)
                fastZip.ExtractZip(zipFilename, destFolder, FastZip.Overwrite.Never, null, "+MyScripts", "+Chart Scripts", true);
            // Both calls do nothing when the file is missing.
            ClearReadOnly(PathResolver.MyScriptsXml);
            ClearReadOnly(PathResolver.MyScriptsDll);
        }

        /// <summary>
        /// UI action (the caller confirms before invoking). Re-extracts the system chart
        /// scripts; MyScripts.xml (the user's own file) is never touched. Returns true on
        /// success; sets `message` either way.
        /// </summary>
        public static bool RestoreSystemChartScripts(out string message)
        {
            var zipFile = PathResolver.ApplicationZippedUserDocsFilename;
            if (!File.Exists(zipFile))
            {
                Log.Error("Restore system scripts: deployment zip not found at {Zip}", zipFile);
                message = "The deployment package (UserDocs.zip) was not found, so nothing was restored. Please contact support.";
                return false;
            }
            try
            {
                var fastZip = new FastZip { CreateEmptyDirectories = true, RestoreAttributesOnExtract = true, RestoreDateTimeOnExtract = true };
                // No predicate is passed, so the system scripts are extracted with
                // Overwrite.Always. If ChartScriptCompiledDir is missing, GetFiles throws after
                // the files were already extracted, and the method returns false.
                DeployUserChartScripts(zipFile, fastZip, PathResolver.UserDocumentsRoot);

                // Reload the compiled DLLs so the change is visible without a manual restart.
                foreach (var dll in Directory.GetFiles(PathResolver.ChartScriptCompiledDir, "*.dll"))
                    JalveVel.Controls.BarChart.PluginManager.LoadNow(dll);

                Log.Information("System chart scripts restored from {Zip}", zipFile);
                message = "System chart scripts have been restored to the versions shipped with this release. " +
                          "Your MyScripts file was not changed.";
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Restore system scripts failed");
                message = "Restoring the system chart scripts failed:\n\n" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// UI action. Backs up the current MyScripts.xml to Chart Scripts\MyScripts.backup-{timestamp}.xml
        /// first, then extracts the shipped MyScripts.xml/MyScripts.dll over the user's copy and
        /// reloads MyScripts.dll so the change takes effect immediately. Returns false (and
        /// changes nothing) if the backup copy can't be written.
        /// </summary>
        public static bool ResetMyScriptsToDefault(out string message)
        {
            var zipFile = PathResolver.ApplicationZippedUserDocsFilename;
            if (!File.Exists(zipFile))
            {
                Log.Error("Reset MyScripts: deployment zip not found at {Zip}", zipFile);
                message = "The deployment package (UserDocs.zip) was not found, so nothing was changed. Please contact support.";
                return false;
            }

            string backupPath = null;
            if (File.Exists(PathResolver.MyScriptsXml))
            {
                try
                {
                    // The timestamp has one-second resolution. With overwrite false, a second
                    // reset within the same second fails to copy, so nothing is changed. When
                    // MyScripts.xml is absent, no backup is made and backupPath stays null.
                    backupPath = Path.Combine(PathResolver.UserChartScriptsDir,
                        $"MyScripts.backup-{DateTime.Now:yyyyMMdd-HHmmss}.xml");
                    File.Copy(PathResolver.MyScriptsXml, backupPath, overwrite: false);
                    Log.Information("Reset MyScripts: current file backed up to {Backup}", backupPath);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Reset MyScripts: backup failed — aborting, nothing changed");
                    message = "A backup of your current MyScripts.xml could not be saved, so nothing was changed.\n\nError: " + ex.Message;
                    return false;
                }
            }

            try
            {
                // Read-only is cleared beforehand because Overwrite.Always cannot replace
                // read-only targets. It is cleared again afterwards so later edits and deploys can
                // write to the files.
                ClearReadOnly(PathResolver.MyScriptsXml);
                ClearReadOnly(PathResolver.MyScriptsDll);

                var fastZip = new FastZip();
                fastZip.ExtractZip(zipFile, PathResolver.UserDocumentsRoot, FastZip.Overwrite.Always, null,
                    "+MyScripts", "+Chart Scripts", true);
                ClearReadOnly(PathResolver.MyScriptsXml);
                ClearReadOnly(PathResolver.MyScriptsDll);

                // The reloaded DLL makes the reset visible at once. RecordCompiled then records
                // the new XML as compiled.
                JalveVel.Controls.BarChart.PluginManager.LoadNow(PathResolver.MyScriptsDll);
                ChartScriptRebuildScanner.RecordCompiled(PathResolver.MyScriptsXml);

                Log.Information("MyScripts reset to the shipped default from {Zip}", zipFile);
                message = "MyScripts has been reset to the system-supplied default.";
                if (backupPath != null)
                    message += "\n\nA backup of your previous file was saved to:\n" + backupPath;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Reset MyScripts failed");
                message = "Resetting MyScripts failed:\n\n" + ex.Message;
                if (backupPath != null)
                    message += "\n\nYour previous file was backed up to:\n" + backupPath;
                return false;
            }
        }

        /// <summary>
        /// If MyScripts.xml is present but structurally incomplete (the 'My' namespace is
        /// missing), back it up and repair it in place by re-wrapping the programs into a 'My'
        /// namespace. Returns a human-readable summary to show the user, or null if no repair
        /// was needed.
        /// </summary>
        public static string RepairMyScriptsIfNeeded()
        {
            var myScriptsPath = PathResolver.MyScriptsXml;
            // With no MyScripts.xml there is nothing to repair, so the method returns null and no
            // backup is made.
            if (!File.Exists(myScriptsPath)) return null;

            try
            {
                // Read the file. If it can't be read due to a transient lock or network
                // contention (OneDrive sync, antivirus scan), retry once before concluding
                // the file is actually corrupt.
                JalveVel.Controls.BarChart.FormulaSpace root;
                // A failure on both read attempts throws into the catch below, which takes the
                // replace-from-zip path.
                root = ReadMyScriptsWithRetry(myScriptsPath);

                if (root.Namespaces["MY"] != null)
                    return null; // structurally intact

                Log.Warning("MyScripts.xml is missing the 'My' namespace — attempting repair");

                // Back up the original in the Errors folder so the user has a reference.
                var backupPath = BackupMalformedMyScripts(myScriptsPath);

                // Without a backup, do not rewrite the file in place.
                if (backupPath == null)
                {
                    Log.Error("Could not back up MyScripts.xml — leaving the file untouched rather than rewriting it with no surviving copy");
                    return "Your MyScripts.xml file has a structural problem, but a backup copy could not be saved, so the file has been left untouched. Your scripts may not appear in the My Scripts tab until this is resolved. Please contact support.";
                }

                // Rebuild the structure preserving the top-level and namespaced programs.
                var preserved = new List<JalveVel.Controls.BarChart.FormulaProgram>();
                // Programs are collected from the root first, then from each direct child
                // namespace in order. Their order in the rebuilt My namespace follows this order.
                foreach (var program in root.Programs)
                    preserved.Add(program);
                foreach (var child in root.Namespaces)
                {
                    var childSpace = (JalveVel.Controls.BarChart.FormulaSpace)child;
                    foreach (var program in childSpace.Programs)
                        preserved.Add(program);
                }

                // The rebuilt root, named "FML", holds only the new My namespace. The original
                // child namespaces are not recreated; their programs all move into My.
                var repaired = new JalveVel.Controls.BarChart.FormulaSpace();
                repaired.Name = "FML";
                var myNamespace = new JalveVel.Controls.BarChart.FormulaSpace();
                myNamespace.Name = "My";
                repaired.AddFormulaSpace(myNamespace);
                foreach (var program in preserved)
                    myNamespace.Programs.Add(program);

                // The file is written before compiling. If Compile throws, the catch below gets
                // the cached backup of the original, deletes the freshly written XML and the DLL,
                // and extracts the shipped copy.
                repaired.Write(myScriptsPath);
                repaired.Compile(PathResolver.MyScriptsDll);

                Log.Information("MyScripts.xml repaired successfully ({Count} scripts preserved)", preserved.Count);
                // Chooses singular or plural for the message: 1 gives "1 script preserved", 3
                // gives "3 scripts preserved".
                var count = preserved.Count == 1 ? "script" : "scripts";
                return $"Your MyScripts.xml file had a structural problem and has been repaired. {preserved.Count} {count} preserved.\n\n" +
                       $"A backup of the original file was saved to:\n{backupPath}";
            }
            catch (Exception ex)
            {
                // Repair failed — back up (cached if already done) and replace with the
                // shipped copy from the deployment zip.
                Log.Error(ex, "Failed to read/repair MyScripts.xml");
                // Without a backup, the unreadable file is left in place rather than deleted.
                var backupPath = BackupMalformedMyScripts(myScriptsPath);

                if (backupPath == null)
                {
                    Log.Error("Could not back up MyScripts.xml — leaving the file in place rather than replacing it without a backup");
                    return "Your MyScripts.xml file could not be read, and a backup copy could not be saved, so the file has been left untouched. Your scripts may not appear in the My Scripts tab until this is resolved. Please contact support.\n\nError: " + ex.Message;
                }

                try
                {
                    // Both files are deleted before extraction. If the zip turns out to be
                    // missing, the user is left with no MyScripts.xml, and only the backup
                    // remains.
                    if (File.Exists(myScriptsPath)) File.Delete(myScriptsPath);
                    if (File.Exists(PathResolver.MyScriptsDll)) File.Delete(PathResolver.MyScriptsDll);

                    var zipFile = PathResolver.ApplicationZippedUserDocsFilename;
                    if (File.Exists(zipFile))
                    {
                        var fastZip = new FastZip();
                        // Overwrite.Always with the file filter "+MyScripts" and the directory
                        // filter "+Chart Scripts" extracts only the MyScripts entries of the
                        // chart-scripts folder.
                        fastZip.ExtractZip(zipFile, PathResolver.UserDocumentsRoot, FastZip.Overwrite.Always, null,
                            "+MyScripts", "+Chart Scripts", true);
                        ClearReadOnly(PathResolver.MyScriptsXml);
                        ClearReadOnly(PathResolver.MyScriptsDll);
                        Log.Information("Fresh MyScripts.xml extracted from deployment zip");
                        return "Your MyScripts.xml file was corrupted and could not be repaired. It has been replaced with a fresh copy. " +
                               "Any custom scripts you had previously saved to the library will need to be re-added.\n\n" +
                               "A backup of the original file was saved to:\n" + backupPath;
                    }

                    Log.Error("Deployment zip not found at {ZipPath} — cannot replace MyScripts.xml", zipFile);
                    return "Your MyScripts.xml file is corrupted and could not be repaired. " +
                           "The deployment zip was not found, so the file could not be replaced.\n\n" +
                           "A backup was saved to:\n" + backupPath;
                }
                catch (Exception ex2)
                {
                    Log.Error(ex2, "Failed to replace MyScripts.xml from deployment zip");
                    return $"Your MyScripts.xml file is corrupted and could not be repaired or replaced.\n\n" +
                           $"A backup was saved to:\n{backupPath}\n\n" +
                           $"Error: {ex2.Message}";
                }
            }
        }

        /// <summary>
        /// Reads MyScripts.xml, retrying once after a 2-second delay if the first attempt
        /// fails. Guards against transient lock contention (OneDrive sync, antivirus scan)
        /// causing a false negative that would trigger a destructive file replacement.
        /// </summary>
        private static JalveVel.Controls.BarChart.FormulaSpace ReadMyScriptsWithRetry(string myScriptsPath)
        {
            try
            {
                // The using declaration closes the reader before the catch runs, so the second
                // attempt does not conflict with a handle from the first.
                using var reader = new StreamReader(myScriptsPath);
                return JalveVel.Controls.BarChart.FormulaSpace.Read(reader);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "First read of MyScripts.xml failed — retrying once in case the file was transiently locked");
                // Blocks the calling thread for two seconds. If the second read also throws, that
                // exception reaches RepairMyScriptsIfNeeded.
                System.Threading.Thread.Sleep(2000);
                using var reader = new StreamReader(myScriptsPath);
                return JalveVel.Controls.BarChart.FormulaSpace.Read(reader);
            }
        }

        /// <summary>
        /// Copies the malformed MyScripts.xml (and its paired DLL, if present) to the
        /// Chart Scripts\Errors folder, incrementing the run number until a free slot is found
        /// (MyScripts_error_1, MyScripts_error_2, …) so no previous backup is ever overwritten.
        /// The DLL backup uses the same number with a .dll_saved extension.
        /// A successful backup path is kept in _myScriptsBackupPath and returned by later calls
        /// without touching the disk again.
        /// </summary>
        private static string BackupMalformedMyScripts(string myScriptsPath)
        {
            // Returning the cached path means a second call in the same process, as in the
            // repair's catch path, reuses the first backup instead of making another.
            if (_myScriptsBackupPath != null)
                return _myScriptsBackupPath;

            try
            {
                var errorsDir = Path.Combine(PathResolver.UserChartScriptsDir, "Errors");
                if (!Directory.Exists(errorsDir))
                    Directory.CreateDirectory(errorsDir);

                // Only the .xml names are probed. If MyScripts_error_1.xml and
                // MyScripts_error_2.xml exist, run becomes 3.
                int run = 1;
                while (File.Exists(Path.Combine(errorsDir, $"MyScripts_error_{run}.xml")))
                    run++;

                var backupPath = Path.Combine(errorsDir, $"MyScripts_error_{run}.xml");
                File.Copy(myScriptsPath, backupPath);
                Log.Information("Backed up malformed MyScripts.xml to {BackupPath}", backupPath);

                // Also preserve the compiled DLL if one exists.
                var myScriptsDll = PathResolver.MyScriptsDll;
                if (File.Exists(myScriptsDll))
                {
                    // The DLL backup reuses the XML's number. File.Copy without overwrite throws
                    // if that .dll_saved name already exists, and the method returns null.
                    var backupDllPath = Path.Combine(errorsDir, $"MyScripts_error_{run}.dll_saved");
                    File.Copy(myScriptsDll, backupDllPath);
                    Log.Information("Backed up MyScripts DLL to {BackupPath}", backupDllPath);
                }

                _myScriptsBackupPath = backupPath;
                return backupPath;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to back up malformed MyScripts.xml");
                // A failed backup is not cached, so a later call tries again.
                return null;
            }
        }

        public static void DeployUserConfigurationDir(string zipFilename, FastZip fastZip, string destFolder,
            ICSharpCode.SharpZipLib.Zip.FastZip.ConfirmOverwriteDelegate keepNewer = null)
        {
            if (Directory.Exists(PathResolver.UserConfigurationRootDir))
                ClearReadOnlyRecursively(PathResolver.UserConfigurationRootDir);
            // Configuration files under the user documents root go through the optional keep-newer
            // predicate, which gives Prompt mode; without it, Always is used.
            fastZip.ExtractZip(zipFilename, destFolder, OverwriteModeFor(keepNewer), keepNewer, null, "+Configuration", true);
        }

        public static void DeployUserReportsDir(string zipFilename, FastZip fastZip, string destFolder,
            ICSharpCode.SharpZipLib.Zip.FastZip.ConfirmOverwriteDelegate keepNewer = null)
        {
            if (Directory.Exists(PathResolver.UserReportsDir))
                ClearReadOnlyRecursively(PathResolver.UserReportsDir);
            // Same flow as the configuration pass, limited by the directory filter to folders
            // matching Reports.
            fastZip.ExtractZip(zipFilename, destFolder, OverwriteModeFor(keepNewer), keepNewer, null, "+Reports", true);
        }

        /// <summary>
        /// Overwrite mode for an extraction: Always when no predicate is given, otherwise
        /// Prompt, so FastZip asks the ConfirmOverwrite predicate for each existing file.
        /// </summary>
        private static ICSharpCode.SharpZipLib.Zip.FastZip.Overwrite OverwriteModeFor(
            ICSharpCode.SharpZipLib.Zip.FastZip.ConfirmOverwriteDelegate keepNewer)
        {
            return keepNewer != null
                ? ICSharpCode.SharpZipLib.Zip.FastZip.Overwrite.Prompt
                : ICSharpCode.SharpZipLib.Zip.FastZip.Overwrite.Always;
        }

        /// <summary>
        /// Maps each entry of the zip to the full path it would deploy to and returns a
        /// ConfirmOverwrite predicate that allows overwriting only when the zip entry's
        /// timestamp is newer than the file on disk. Files not in the zip are allowed.
        /// </summary>
        private static ICSharpCode.SharpZipLib.Zip.FastZip.ConfirmOverwriteDelegate NewerInZipOnly(
            string zipFilename, string destFolder)
        {
            // Keys ignore case, matching how Windows file names compare. This lets the paths
            // FastZip passes in match the keys however their case differs.
            var entryTimes = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(zipFilename))
            {
                foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry entry in zip)
                {
                    if (!entry.IsFile) continue;
                    // Zip entry names use '/' separators, so they are converted before being
                    // joined to destFolder. GetFullPath normalizes both this key and the lookup
                    // below to the same form.
                    var target = Path.GetFullPath(Path.Combine(destFolder, entry.Name.Replace('/', Path.DirectorySeparatorChar)));
                    entryTimes[target] = entry.DateTime;
                }
            }
            return targetName =>
            {
                var target = Path.GetFullPath(targetName);
                // A target that is not in the zip map gives true, so it may be overwritten. In
                // Prompt mode FastZip asks only about files that already exist; new files are
                // created without asking.
                if (!entryTimes.TryGetValue(target, out var zipTime)) return true;
                // Overwrites only when the zip entry is strictly newer. A zip entry at 10:00 over
                // a file written at 09:00 gives true; over a file written at 11:00, or at exactly
                // 10:00, the local file is kept.
                var keepNew = zipTime > File.GetLastWriteTime(target);
                if (!keepNew) Log.Debug("Deploy: keeping {File} (on disk {OnDisk:s} >= zip {InZip:s})",
                    target, File.GetLastWriteTime(target), zipTime);
                return keepNew;
            };
        }

        public static void DeployUserSnapshots(string zipFilename, FastZip fastZip, string destFolder)
        {
            // The folder is created first, so the Exists check before clearing read-only always
            // passes unless creation failed.
            if (!Directory.Exists(PathResolver.UserSnapshotsDir))
                Directory.CreateDirectory(PathResolver.UserSnapshotsDir);
            if (Directory.Exists(PathResolver.UserSnapshotsDir))
                ClearReadOnlyRecursively(PathResolver.UserSnapshotsDir);
            fastZip.ExtractZip(zipFilename, destFolder, FastZip.Overwrite.Always, null, null, "+Snapshots", true);
            if (Directory.Exists(PathResolver.UserSnapshotsDir))
                ClearReadOnlyRecursively(PathResolver.UserSnapshotsDir);
        }

        internal static void ClearReadOnly(string file)
        {
            // Does nothing when the file is missing. Only the read-only bit is removed; the other
            // attributes stay as they were.
            if (File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly);
        }

        internal static void ClearReadOnlyRecursively(string directory)
        {
            // Directory.GetFiles throws on a missing directory, which is why callers check
            // Directory.Exists before calling.
            foreach (var file in Directory.GetFiles(directory)) ClearReadOnly(file);
            foreach (var subDir in Directory.GetDirectories(directory)) ClearReadOnlyRecursively(subDir);
        }

        // ── Diagnostic utilities ─────────────────────────────────────────────

        public static IEnumerable<FileSystemInfo> GetAllFilesAndDirectories(string dir)
        {
            // Walks the tree with an explicit stack instead of recursion. Results are produced
            // lazily, so the walk only runs as the caller enumerates them.
            var dirInfo = new DirectoryInfo(dir);
            var stack = new Stack<FileSystemInfo>();
            stack.Push(dirInfo);
            while (stack.Count > 0)
            {
                FileSystemInfo fileSystemInfo = stack.Pop();
                // Each directory, the root first, is yielded before its contents. Children are
                // pushed in listing order and popped in reverse, so siblings come out last-listed
                // first.
                if (fileSystemInfo is DirectoryInfo subDirectoryInfo)
                {
                    yield return subDirectoryInfo;
                    foreach (var fsi in subDirectoryInfo.GetFileSystemInfos()) stack.Push(fsi);
                    dirInfo = subDirectoryInfo;
                }
                else { yield return fileSystemInfo; dirInfo = null; }
            }
        }

        public static void LogAllFilesAndDirectories(string dir)
        {
            // Only files are logged; directories from the walk are filtered out. A missing or
            // inaccessible directory throws during enumeration.
            foreach (var f in GetAllFilesAndDirectories(dir).Where(fsi => fsi is FileInfo).Select(fsi => fsi.FullName))
                Log.Debug("fsi: {0}", f);
        }
    }
}
