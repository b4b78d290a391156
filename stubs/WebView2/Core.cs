// Stands in for WebView2 (Microsoft.Web.WebView2.Core): a plain stand-in with no browser behind it. It renders
// nothing; navigation is recorded in Source, a message "from the page" is delivered with PostMessageFromPage,
// and what the code posts to the page is handed to PostedToPage listeners.
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2
    {
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        /// <summary>Stand-in only: receives each message the code posts to the page (JSON, or the plain string).</summary>
        public event Action<string> PostedToPage;

        public string Source { get; private set; } = "about:blank";

        public void Navigate(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, args);
            if (!args.Cancel) Source = uri;
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => PostedToPage?.Invoke(webMessageAsJson);

        public void PostWebMessageAsString(string webMessageAsString) => PostedToPage?.Invoke(webMessageAsString);

        /// <summary>Stand-in only: plays the page posting a message (its JSON), raising WebMessageReceived.</summary>
        public void PostMessageFromPage(string webMessageAsJson) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, webMessageAsJson));
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }

        public string Source { get; }
        public string WebMessageAsJson { get; }

        /// <summary>The message when the page posted a string; like WebView2, throws when it posted anything else.</summary>
        public string TryGetWebMessageAsString() =>
            new JavaScriptSerializer().DeserializeObject(WebMessageAsJson) as string
            ?? throw new ArgumentException("The message posted is not a string.");
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;

        public string Uri { get; }
        public bool Cancel { get; set; }
    }
}
