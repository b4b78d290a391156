using System;
using System.Diagnostics;
using Serilog;

namespace JalveVel.Core
{
    internal static class BrowserLauncher
    {
        /// <summary>The data server's redirect link for a page id, tagged with where it was asked from.</summary>
        internal static string GetRedirUrl(string id, string source)
            => ServerBase.Address + "redir?id=" + Uri.EscapeDataString(id) + "&src=" + Uri.EscapeDataString(source);

        internal static void OpenNewBrowser(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Warning(ex, "Could not open a browser for {Url}", url); }
        }
    }
}
