/*
 * Declares LogLevel, ordered from Verbose to Fatal with values 0 to 5, and IPkgConfig, a read-only
 * set of package names, master directory and snapshot settings and an update list URI.
 */
using System;

namespace JalveVel.Core
{
    public enum LogLevel
    {
        Verbose,
        Debug,
        Information,
        Warning,
        Error,
        Fatal
    }

    interface IPkgConfig
    {
        public string pkgName { get; }
        public string pkgDisplayName { get; }
        public string MasterBaseDir { get; }
        public string MasterPartialDir { get; }
        public string MasterFullSnapshotFilename { get; }
        public String UpdateListRequestUri { get; }
    }
}
