/*
 * Three IPkgConfig implementations, one per data package. Each maps its package to local snapshot
 * directories and a full-snapshot filename from PathResolver, and to the server route that lists
 * its updates. Every member is a constant or a PathResolver lookup, and pkgName and pkgDisplayName
 * return the same string.
 */
using JalveVel.Core;

namespace JalveVel.Core
{
    /// <summary>
    /// Configuration for the PkgA (Stock only) data package.
    /// </summary>
    internal class PkgAConfig : IPkgConfig
    {
        public string pkgName => "pkg-a";
        public string pkgDisplayName => "pkg-a";
        /// <summary>
        /// These are expression-bodied properties, so each access reads whatever PathResolver
        /// returns at that moment.
        /// </summary>
        public string MasterBaseDir => PathResolver.LocalAppSnapshotsMasterPkgABaseDir;
        public string MasterPartialDir => PathResolver.LocalAppSnapshotsMasterPkgAPartialDir;
        public string MasterFullSnapshotFilename => PathResolver.LocalAppMasterPkgASnapshotFilename;
        public string UpdateListRequestUri => "api/dataupdatepkga/updatelist";
    }

    /// <summary>
    /// Configuration for the PkgGE (Global Equity) data package.
    /// </summary>
    internal class PkgGEConfig : IPkgConfig
    {
        public string pkgName => "pkg-ge";
        public string pkgDisplayName => "pkg-ge";
        public string MasterBaseDir => PathResolver.LocalAppSnapshotsMasterPkgGEBaseDir;
        public string MasterPartialDir => PathResolver.LocalAppSnapshotsMasterPkgGEPartialDir;
        public string MasterFullSnapshotFilename => PathResolver.LocalAppMasterPkgGESnapshotFilename;
        public string UpdateListRequestUri => "api/dataupdatepkgge/updatelist";
    }

    /// <summary>
    /// Configuration for the PkgB (US and Global Futures) data package.
    /// </summary>
    internal class PkgBConfig : IPkgConfig
    {
        public string pkgName => "pkg-b";
        public string pkgDisplayName => "pkg-b";
        public string MasterBaseDir => PathResolver.LocalAppSnapshotsMasterPkgBBaseDir;
        public string MasterPartialDir => PathResolver.LocalAppSnapshotsMasterPkgBPartialDir;
        public string MasterFullSnapshotFilename => PathResolver.LocalAppMasterPkgBSnapshotFilename;
        /// <summary>
        /// The three routes differ only in the package segment; for pkg-b it is dataupdatepkgb.
        /// </summary>
        public string UpdateListRequestUri => "api/dataupdatepkgb/updatelist";
    }
}
