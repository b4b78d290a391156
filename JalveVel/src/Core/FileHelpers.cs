using System;
using System.IO;
using Serilog;

namespace JalveVel.Core
{
    internal static class FileHelpers
    {
        /// <summary>Fills the template's {0} with a new guid inside folder; false if that name is taken.</summary>
        internal static bool GetTempFileName(string folder, string template, out string filename)
        {
            filename = Path.Combine(folder, string.Format(template, Guid.NewGuid().ToString("N")));
            return !File.Exists(filename);
        }

        /// <summary>A new folder path below root for one download of the given kind and type.</summary>
        internal static string GetUniqueRootDownloadFolderPath(string root, string kind, string type)
            => Path.Combine(root, $"{kind}_{type}_{Guid.NewGuid():N}");

        /// <summary>Removes download folders and files that were last written before the given date.</summary>
        internal static void DeleteOrphanedDownloadFiles(DateTime olderThan)
        {
            var root = new DirectoryInfo(PathResolver.AppTempDataDownloadDataDir);
            if (!root.Exists) return;
            foreach (var entry in root.GetFileSystemInfos())
            {
                try
                {
                    if (entry.LastWriteTime >= olderThan) continue;
                    if (entry is DirectoryInfo dir) dir.Delete(true); else entry.Delete();
                }
                catch (Exception ex) { Log.Debug(ex, "Could not delete orphaned download {0}", entry.FullName); }
            }
        }

        internal static string RemoveSquareBrackets(string path)
            => Path.Combine(Path.GetDirectoryName(path), Path.GetFileName(path).Replace("[", "").Replace("]", ""));

        internal static void DeleteFile(string filename)
        {
            if (File.Exists(filename)) File.Delete(filename);
        }
    }
}
