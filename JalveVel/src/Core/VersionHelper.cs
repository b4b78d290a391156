/*
 * Finds the running build's version, installed version first and then the entry assembly's file
 * version, and caches it. It also keeps a versions directory of empty "{key}.txt" marker files.
 * From those markers it tells whether this build is new and whether a version recorded before the
 * current one is below a given version.
 */
using System.Reflection;

namespace JalveVel.Core
{
    internal class VersionHelper
    {
        /// <summary>
        /// Both caches are filled on first use and never reset for the life of the process.
        /// </summary>
        private static Version? currentVersion;
        private static string? currentVersionKey;

        public static Version GetCurrentVersion()
        {
            // Installed version first; otherwise the entry assembly's file version.
            if (currentVersion != null)
                return currentVersion;

            currentVersion = Deployment.VelopackUpdater.InstalledVersion;

            if (currentVersion == null)
            {
                var host = Assembly.GetEntryAssembly() ?? typeof(VersionHelper).Assembly;
                var raw = host.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
                // A missing or unparseable file version gives new Version(), which is 0.0.
                currentVersion = Version.TryParse(raw, out var v) ? v : new Version();
            }
            return currentVersion;
        }

        /// <summary>The key for the current build; callers compare this against the
        /// "{key}.txt" file stems.</summary>
        internal static string GetCurrentVersionKey()
        {
            return currentVersionKey ??= (Deployment.VelopackUpdater.InstalledVersionKey ?? GetCurrentVersion().ToString());
        }

        /// <summary>
        /// Each file name in the versions directory, without its extension, is parsed as a Version.
        /// Names that do not parse are skipped, so "1.2.0.txt" and "notes.txt" give just 1.2.0. The
        /// list is sorted ascending and may include the current version's own marker.
        /// </summary>
        public static List<Version> GetPreviousVersions()
        {
            List<Version> previousVersions = new List<Version>();

            if (Directory.Exists(PathResolver.ApplicationVersionDir))
            {
                foreach (string file in Directory.GetFiles(PathResolver.ApplicationVersionDir))
                {

                    try
                    {
                        Version tmpVersion = new Version(Path.GetFileNameWithoutExtension(file));
                        previousVersions.Add(tmpVersion);
                    }
                    catch (Exception)
                    {
                        continue;
                        // Do nothing - if one file name does not represent a version, then something is
                        // wrong somewhere - it will be addressed at the next level up the stack
                    }

                }

                previousVersions.Sort();
            }

            return previousVersions;
        }

        public static bool HasPreviousVersions()
        {
            List<Version> previousVersions = GetPreviousVersions();

            return previousVersions.Count > 0;
        }

        public static bool IsPreviousVersionLessThan(Version testVersion)
        {
            List<Version> previousVersions = GetPreviousVersions();

            if (previousVersions.Count == 0)
            {
                return false;
            }

            Version currentVersion = GetCurrentVersion();

            Serilog.Log.Debug("Current Version: {0}", currentVersion.ToString());
            Serilog.Log.Debug("CompareTo Version: {0}", testVersion.ToString());

            Version? priorVersion = null;
            // The list is ascending, so this stops at the first version not below the current one.
            // With recorded 1.0, 1.5 and 2.0 and current 2.0, the prior version is 1.5, and a test
            // version of 1.6 returns true.
            foreach (Version v in previousVersions)
            {
                if (v >= currentVersion)
                    break;
                priorVersion = v;
            }

            if (priorVersion == null)
            {
                Serilog.Log.Debug("Prior version not detected");
            }
            else
            {
                Serilog.Log.Debug("Prior Version {0}", priorVersion.ToString());
            }

            return (priorVersion != null && priorVersion < testVersion);
        }

        public static bool IsNewVersion()
        {
            bool newVersion = false;
            // A build counts as new while its own marker file is absent, so this returns true
            // until CreateVersionFileForCurrentVersion has run for the same key.
            string filename = Path.Combine(PathResolver.ApplicationVersionDir, $"{GetCurrentVersionKey()}.txt");

            if (!File.Exists(filename))
            {
                newVersion = true;
            }
            return newVersion;
        }

        public static void CreateVersionsDirectoryIfNotExist()
        {
            if (!Directory.Exists(PathResolver.ApplicationVersionDir))
            {
                Directory.CreateDirectory(PathResolver.ApplicationVersionDir);
            }
        }

        /// <summary>
        /// Creates the directory if needed, then an empty marker named by the version key; an
        /// existing marker is left untouched.
        /// </summary>
        public static void CreateVersionFileForCurrentVersion()
        {
            CreateVersionsDirectoryIfNotExist();

            string filename = Path.Combine(PathResolver.ApplicationVersionDir, $"{GetCurrentVersionKey()}.txt");

            if (!File.Exists(filename))
            {
                using (File.Create(filename))
                {
                    // NOTE: No content needed in file.
                }
            }
        }
    }
}
