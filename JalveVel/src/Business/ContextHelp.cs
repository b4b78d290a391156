/*
 * Opens a help page for a given context ID in a new browser window. ShowHelp takes the URI builder
 * from ServerBase when one is returned, otherwise a fixed https address, then adds four query
 * pairs in a fixed order through appendQueryString.
 */
using System;
using System.Web;
using JalveVel.Core;

namespace JalveVel.Business
{
    sealed class ContextHelp
    {

        public static void ShowHelp(string contextId)
        {
            UriBuilder ub = ServerBase.TryDevUriBuilder("details.aspx");
            if (ub == null)
            {
                ub = new UriBuilder();
                ub.Scheme = "https";
                ub.Host = "www.help-docs.example";
                ub.Path = "details.aspx";
            }
            appendQueryString(ub, "ctx=erproddocs");
            string ver = "ver=" + HttpUtility.UrlEncode(VersionHelper.GetCurrentVersion().ToString());
            appendQueryString(ub, ver);
            string ctxid = "contextID=" + contextId;
            appendQueryString(ub, ctxid);
            string mode = "mode=1";
            appendQueryString(ub, mode);
            BrowserLauncher.OpenNewBrowser(ub.ToString());
        }

        internal static void appendQueryString(UriBuilder baseUri, string queryToAppend)
        {
            // UriBuilder.Query reads back with its leading '?', so Substring(1) drops it before
            // joining, and a bare '?' counts as empty; '?ctx=erproddocs' plus 'mode=1' becomes
            // 'ctx=erproddocs&mode=1'.
            if (baseUri.Query != null && baseUri.Query.Length > 1)
                baseUri.Query = baseUri.Query.Substring(1) + "&" + queryToAppend;
            else
                baseUri.Query = queryToAppend;

        }
    }
}
