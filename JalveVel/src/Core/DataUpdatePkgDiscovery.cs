/*
 * Compares the newest base and partial packages offered by the server with the base, partial and
 * full snapshots found on disk, and derives from them which downloads, deletions and rebuilds an
 * update has to perform. The caller fills all five properties first; the flags are then computed
 * on each read, so they always reflect the current property values. Log writes these inputs and
 * each resulting flag at debug level.
 */
namespace JalveVel.Core
{
    using System.Reflection.Metadata;
    using System;
    using System.Text.Json;
    using Serilog;
    using System.Diagnostics;
    using System.Collections.Concurrent;
    using JalveVel.Business;
    using JalveVel.Wire;
    using JalveVel.Edge;
    using JalveVel.Core;


    internal class DataUpdatePkgDiscovery
    {
        public JalveVel.Wire.DataUpdateInfo BaseDui { get; set; }
        public JalveVel.Wire.DataUpdateInfo PartialDui { get; set; }

        public JalveVel.Business.SnapshotInfoProxy CurrentBaseSnapshot { get; set; }
        public JalveVel.Business.SnapshotInfoProxy CurrentPartialSnapshot { get; set; }
        public JalveVel.Business.SnapshotInfoProxy CurrentFullSnapshot { get; set; }
        /// <summary>
        /// A missing local base makes the null-conditional Version null, so any server base counts
        /// as new; with no server base nothing is downloaded.
        /// </summary>
        public bool IsNeedDownloadBase => (this.BaseDui != null) && this.BaseDui.Version != this.CurrentBaseSnapshot?.Version;
        public bool IsNeedDownloadPartial => (this.PartialDui != null) && this.PartialDui.Version != this.CurrentPartialSnapshot?.Version;
        /// <summary>
        /// Deletes the local base when the server no longer offers one or offers a different
        /// version; for example, server 5 against local 4 sets both this and IsNeedDownloadBase.
        /// </summary>
        public bool IsNeedDeleteBase => (this.CurrentBaseSnapshot != null) && (this.BaseDui == null || this.BaseDui.Version != this.CurrentBaseSnapshot?.Version);
        public bool IsNeedDeletePartial => (this.CurrentPartialSnapshot != null) && (this.PartialDui == null || this.PartialDui.Version != this.CurrentPartialSnapshot?.Version);
        /// <summary>
        /// The full snapshot is built from base and partial, so it goes whenever either of them
        /// changes or the server offers neither.
        /// </summary>
        public bool IsNeedDeleteFull => (this.CurrentFullSnapshot != null) && (this.IsNeedDownloadBase || this.IsNeedDownloadPartial || this.IsNeedDeleteBase || this.IsNeedDeletePartial || (this.BaseDui == null && this.PartialDui == null));
        /// <summary>
        /// Only asks for a build when no full file exists and the server offers a base; a partial
        /// alone never triggers it.
        /// </summary>
        public bool IsNeedRebuildFull => (this.CurrentFullSnapshot == null) && this.BaseDui != null;
        public bool IsNeedAnyAction => this.IsNeedDownloadBase || this.IsNeedDownloadPartial || this.IsNeedDeleteBase || this.IsNeedDeletePartial || this.IsNeedDeleteFull || this.IsNeedRebuildFull;
        /// <summary>
        /// The debug output records the inputs behind every decision, so an update that did nothing
        /// can be explained from the log alone.
        /// </summary>
        public void Log()
        {
            if (this.BaseDui == null)
            {
                Serilog.Log.Debug("Latest server base version: NONE");
            }
            else
            {
                Serilog.Log.Debug($"Latest server base version: {this.BaseDui.Version}");
            }

            if (this.PartialDui == null)
            {
                Serilog.Log.Debug("Latest server partial version: NONE");
            }
            else
            {
                Serilog.Log.Debug($"Latest server partial version: {this.PartialDui.Version}");
            }

            if (this.CurrentBaseSnapshot != null)
            {
                Serilog.Log.Debug("Current base: " + this.CurrentBaseSnapshot.Description);
            }
            else
            {
                Serilog.Log.Debug("Current base not found");
            }

            if (this.CurrentPartialSnapshot != null)
            {
                Serilog.Log.Debug("Current partial: " + this.CurrentPartialSnapshot.Description);
            }
            else
            {
                Serilog.Log.Debug("Current partial not found");
            }

            if (this.CurrentFullSnapshot != null)
            {
                Serilog.Log.Debug("Current full: " + this.CurrentFullSnapshot.Description);
            }
            else
            {
                Serilog.Log.Debug("Current full not found");
            }

            Serilog.Log.Debug($"IsNeedDownloadBase: {this.IsNeedDownloadBase}");
            Serilog.Log.Debug($"IsNeedDownloadPartial: {this.IsNeedDownloadPartial}");
            Serilog.Log.Debug($"IsNeedDeleteBase: {this.IsNeedDeleteBase}");
            Serilog.Log.Debug($"IsNeedDeletePartial: {this.IsNeedDeletePartial}");
            Serilog.Log.Debug($"IsNeedDeleteFull: {this.IsNeedDeleteFull}");
            Serilog.Log.Debug($"IsNeedRebuildFull: {this.IsNeedRebuildFull}");
            Serilog.Log.Debug($"IsNeedAnyAction: {this.IsNeedAnyAction}");
        }
    }
}
