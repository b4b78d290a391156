using System;

namespace JalveVel.Core
{
    // Base URL of the data server.
    internal static class ServerBase
    {
        public const string ProductionAddress = "https://www.data-server.example/";
        public const string DevServerEnvVar = "JALVEVEL_DEV_SERVER";

        /// <summary>
        /// Evaluated once at type initialization; changing the source later has no effect this
        /// process.
        /// </summary>
        public static readonly string Address = Resolve();

        /// <summary>True when Address differs from the production address.</summary>
        public static bool IsDevOverride =>
            !string.Equals(Address, ProductionAddress, StringComparison.Ordinal);

        // Returns a UriBuilder on the development server (scheme/host/port from
        // Address, path as given), or null when no override is in effect.
        public static UriBuilder TryDevUriBuilder(string path)
        {
            if (!IsDevOverride) return null;
            var dev = new Uri(Address);
            // Port -1 tells UriBuilder to use the scheme default, avoiding an explicit ":443" or
            // ":80".
            return new UriBuilder(dev.Scheme, dev.Host,
                dev.IsDefaultPort ? -1 : dev.Port, path);
        }

        private static string Resolve()
        {
            string dev = Environment.GetEnvironmentVariable(DevServerEnvVar);
            if (!string.IsNullOrWhiteSpace(dev)) return dev.Trim().TrimEnd('/') + "/";
            return ProductionAddress;
        }
    }
}
