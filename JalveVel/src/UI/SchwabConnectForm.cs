using System.Windows.Forms;
using JalveVel.Edge.DataProviders;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Serilog;

namespace JalveVel.UI;

/// <summary>
/// In-app OAuth flow for a standalone user to link their Schwab account: show Schwab's
/// authorize page in an embedded browser and capture the redirect that carries the
/// authorization code.
/// </summary>
internal sealed class SchwabConnectForm : Form
{
    /// <summary>Returns the final redirected URL (contains the ?code=...), or null if
    /// the user closed the window before Schwab redirected.</summary>
    public static string? ShowAndGetRedirect()
    {
        // ShowDialog blocks until the form closes, either by the callback being caught or by the
        // user; the URL field is read after that.
        using var form = new SchwabConnectForm();
        form.ShowDialog();
        return form._redirectUrl;
    }

    private readonly WebView2 _webView = new() { Dock = DockStyle.Fill };
    private readonly Label _status = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
        Text = "Loading Schwab sign-in…"
    };
    private string? _redirectUrl;

    private SchwabConnectForm()
    {
        Text = "Connect your Schwab account";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(920, 720);
        MinimizeBox = false;
        ShowIcon = false;
        Controls.Add(_webView);
        Controls.Add(_status);
        _webView.Visible = false;
    }

    /// <summary>
    /// async void is required by the override; every failure is caught below and shown in the
    /// status label instead of propagating.
    /// </summary>
    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        try
        {
            // Per-user WebView2 data folder for the sign-in browser.
            var userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalveVel", "ChartCentral", "WebView2Auth");
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: userData);
            await _webView.EnsureCoreWebView2Async(environment);
            // The handler is attached before Navigate so the very first navigation is already
            // observed.
            _webView.CoreWebView2.NavigationStarting += OnNavigationStarting;
            _webView.CoreWebView2.Navigate(SchwabAuth.BuildAuthorizeUrl());
            _webView.Visible = true;
            _status.Visible = false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Schwab connect: WebView2 initialization failed");
            // The web view stays hidden, so the label stays in view carrying the error text.
            _status.Text = "The sign-in browser could not start.\r\n" + ex.Message;
        }
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!IsAuthCallback(e.Uri))
            return;
        // The callback host may not serve a page; cancelling keeps the browser from trying to load
        // it.
        e.Cancel = true; // never actually load the callback — only its URL is needed
        _redirectUrl = e.Uri;
        // Closing is deferred with BeginInvoke so the form is not torn down inside the WebView2
        // event callback.
        BeginInvoke(() =>
        {
            DialogResult = DialogResult.OK;
            Close();
        });
    }

    private static bool IsAuthCallback(string uri)
    {
        if (uri.StartsWith(SchwabAuth.CallbackUrl, StringComparison.OrdinalIgnoreCase))
            return true;

        // Otherwise treat the first navigation to a non-Schwab host that carries an
        // authorization code as the callback.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
            return false;
        var host = parsed.Host;
        // Suffix match on the host, so subdomains of these domains count as Schwab pages and a
        // code seen there is not taken as the callback.
        if (host.EndsWith("schwab.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith("schwabapi.com", StringComparison.OrdinalIgnoreCase))
            return false; // still on Schwab's own (login / consent) pages
        // A code query parameter on any other absolute URL is enough to count as the redirect.
        return System.Web.HttpUtility.ParseQueryString(parsed.Query)["code"] != null;
    }
}
