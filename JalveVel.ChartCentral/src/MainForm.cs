using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using JalveVel.UI;

namespace JalveVel.ChartCentral;

/// <summary>
/// One Chart Central window: hosts the chart page in WebView2 and attaches the page's bridge.
/// Closing the last window either leaves the app resident in the tray or exits it.
/// </summary>
internal sealed class MainForm : Form {
    // A release staged by the update check; hosts created from then on announce it to the page.
    private static volatile string? _stagedUpdateVersion;

    private readonly WebView2 _webView = new() { Dock = DockStyle.Fill };
    private readonly int _slotDpi;
    private ChartWorkspaceBridge? _bridge;

    public string SlotId { get; }

    /// <summary>The bridge of this window, once the page's host is ready.</summary>
    internal ChartWorkspaceBridge? Bridge => _bridge;
    internal WebView2 WebView => _webView;

    public MainForm(string id, WindowSlot slot) {
        SlotId = id;
        Text = "Chart Central";
        _slotDpi = slot?.Dpi ?? 0;
        if (slot is { W: > 0, H: > 0 }) {
            // Bounds saved at another DPI are scaled to this screen's.
            double scale = _slotDpi > 0 ? CurrentDpi() / (double)_slotDpi : 1.0;
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(slot.X, slot.Y, (int)(slot.W * scale), (int)(slot.H * scale));
        } else {
            Size = new Size(1280, 800);
        }
        if (slot?.Maximized == true) WindowState = FormWindowState.Maximized;
        Controls.Add(_webView);
        Load += async (_, _) => await InitializePageAsync();
        Move += (_, _) => WindowRegistry.NoteChanged();
        Resize += (_, _) => WindowRegistry.NoteChanged();
    }

    /// <summary>The window's bounds as a slot for windows.json.</summary>
    public WindowSlot CurrentSlot() {
        var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        return new WindowSlot {
            Id = SlotId, X = b.X, Y = b.Y, W = b.Width, H = b.Height,
            Maximized = WindowState == FormWindowState.Maximized, Dpi = CurrentDpi()
        };
    }

    /// <summary>Where the chart page is deployed beside the program.</summary>
    internal static string PageUrl =>
        new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "page", "index.html")).AbsoluteUri;

    private async Task InitializePageAsync() {
        try {
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalveVel", "ChartCentral", "WebView2");
            var env = await CoreWebView2Environment.CreateAsync(userDataFolder: dataDir);
            await _webView.EnsureCoreWebView2Async(env);
            var host = new StandaloneWorkspaceHost(
                () => new MainForm(WindowRegistry.NextFreeSlotId(), new WindowSlot()).Show(),
                Program.StartupSessionResume) {
                UpdateAnnouncedVersion = _stagedUpdateVersion,
                PersistLiveBarPreference = on => ShellPrefs.LiveBars = on,
                ReadDismissedPrompts = () => ShellPrefs.DismissedPrompts,
                PersistDismissedPrompt = key => ShellPrefs.DismissPrompt(key),
                ClearDismissedPrompts = ShellPrefs.ResetPrompts
            };
            _bridge = new ChartWorkspaceBridge(host);
            _bridge.Attach(_webView.CoreWebView2);
            _webView.CoreWebView2.Navigate(PageUrl);
            Serilog.Log.Information("ChartCentral: window {Slot} ready", SlotId);
        } catch (Exception ex) {
            Serilog.Log.Error(ex, "ChartCentral: window {Slot} could not host the chart page", SlotId);
        }
    }

    /// <summary>A release was downloaded and applies on exit (called from a worker thread).</summary>
    public static void AnnounceStagedUpdate(string version) {
        var form = Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => !f.IsDisposed && f.IsHandleCreated);
        void Announce() {
            _stagedUpdateVersion = version;
            Serilog.Log.Information("ChartCentral: update {Version} staged; announced to new windows", version);
        }
        if (form != null) form.BeginInvoke((Action)Announce); else Announce();
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        WindowRegistry.NoteClosing(CurrentSlot());
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e) {
        base.OnFormClosed(e);
        _bridge?.Detach();
        WindowRegistry.NoteClosed();
        if (Application.OpenForms.OfType<MainForm>().Any(f => f != this && !f.IsDisposed)) return;
        // The last window: its bounds are written now, then the app either stays in the tray or exits.
        WindowRegistry.WriteFinal();
        if (TrayNotifier.ExitRequested || ShellPrefs.CloseToTray == false) {
            TrayNotifier.RequestExit();
            Application.ExitThread();
        } else {
            TrayNotifier.NoteResident();
        }
    }

    private int CurrentDpi() {
        using var g = CreateGraphics();
        return (int)Math.Round(g.DpiX);
    }
}
