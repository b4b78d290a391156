/*
 * Maps a symbol list file to its snapshot database file and back by keeping the base name and
 * swapping directory and extension.
 */
using System;

namespace JalveVel.Business
{
    internal sealed class SnapshotCreatedEventArgs : EventArgs {
         public string FilenameDb;

         public SnapshotCreatedEventArgs(string filenameDb) {
             FilenameDb = filenameDb;
         }
    }
    internal sealed class SnapshotHelper
    {
        /// <summary>
        /// Drops any folder and extension, so "lists\Tech.txt" becomes "Tech.erd" under the user
        /// snapshots directory; the method below reverses it.
        /// </summary>
        public static string SymbolListName2SnapshotDbName(string symbolListName)
        {
            return System.IO.Path.Combine(Core.PathResolver.UserSnapshotsDir,
                System.IO.Path.GetFileNameWithoutExtension(symbolListName) + ".erd");
        }

        public static string SnapshotDbName2SymbolListName(string snapshotDbName)
        {
            return System.IO.Path.Combine(Core.PathResolver.UserSymbolListsDir,
                System.IO.Path.GetFileNameWithoutExtension(snapshotDbName) + ".txt");
        }
    }
}
