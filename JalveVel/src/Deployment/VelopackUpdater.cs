using System;
using Serilog;
using Velopack;

namespace JalveVel.Deployment
{
    /// <summary>What Velopack knows of this installation; a dev run is not installed and has no version.</summary>
    internal static class VelopackUpdater
    {
        private static readonly Lazy<UpdateManager> manager = new Lazy<UpdateManager>(() =>
        {
            try { return new UpdateManager(AppDomain.CurrentDomain.BaseDirectory); }
            catch (Exception ex) { Log.Debug(ex, "Velopack locator unavailable"); return null; }
        });

        internal static bool IsInstalledApp => manager.Value?.IsInstalled == true;

        /// <summary>The installed version text, e.g. "13.1.0-beta2"; null when not installed.</summary>
        internal static string InstalledVersionKey => IsInstalledApp ? manager.Value.CurrentVersion?.ToString() : null;

        internal static Version InstalledVersion
        {
            get
            {
                var v = IsInstalledApp ? manager.Value.CurrentVersion : null;
                return v == null ? null : new Version(v.Major, v.Minor, v.Patch);
            }
        }
    }
}
