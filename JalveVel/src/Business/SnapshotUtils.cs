/*
 * Helpers that open snapshot files through SnapshotInfoProxy and return null instead of throwing
 * when a file is absent or cannot be read.
 */
using System;
using System.IO;
using JalveVel.Edge;

namespace JalveVel.Business
{
    internal static class SnapshotUtils
    {
        /// <summary>
        /// Returns the version from the snapshot's description metadata. It returns null when the
        /// file is absent, has no metadata or throws while opening.
        /// </summary>
        internal static Version GetSnapshotVersion(String filenameDb)
        {
            Version version = null;

            try
            {
                if (File.Exists(filenameDb))
                {
                    var snapshot = new SnapshotInfoProxy(filenameDb);
                    if (snapshot.DescriptionMetadata != null)
                    {
                        version = snapshot.DescriptionMetadata.Version;
                    }
                }
            }
            catch (Exception e)
            {
            }

            return version;
        }

        internal static SnapshotInfoProxy GetLatestSnapshotFromDirectory(string dirPath)
        {
            SnapshotInfoProxy snapshot = null;

            var dirInfo = new DirectoryInfo(dirPath);
            if (dirInfo.Exists)
            {
                // Uses the first .erd entry in the order GetFiles returns. A missing directory, no
                // matches or a proxy that throws all yield null.
                var files = dirInfo.GetFiles("*.erd");
                if (files.Length >= 1)
                {
                    var fi = files[0];
                    try
                    {
                        snapshot = new SnapshotInfoProxy(fi.FullName);
                    }
                    catch (Exception e)
                    {
                    }
                }
            }

            return snapshot;
        }
    }
}
