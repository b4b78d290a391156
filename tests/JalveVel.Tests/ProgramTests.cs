/*
 * Drives Chart Central's window registry, main form and tray menu through the per-user files under
 * Dir. Each test first sets windows.json and window.json with Files. It then loads slots through
 * WindowRegistry.Load and opens forms, pumping the message loop until each form's bridge is
 * attached. Last, it closes the forms and reads back what was persisted. The files are shared by
 * every test in the class, so no test relies on what an earlier one left behind.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using JalveVel.ChartCentral;
using Xunit;

namespace JalveVel.Tests;

// Chart Central's own classes under Xvfb: the window roster, a window's page bridge, the tray toggles.
public class ProgramTests
{
    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalveVel", "ChartCentral");

    /// <summary>
    /// A null text deletes that file and any other text overwrites it, so one call fixes the state
    /// of both files.
    /// </summary>
    static void Files(string? windows, string? legacy)
    {
        Directory.CreateDirectory(Dir);
        foreach (var (name, text) in new[] { ("windows.json", windows), ("window.json", legacy) })
            if (text == null) File.Delete(Path.Combine(Dir, name)); else File.WriteAllText(Path.Combine(Dir, name), text);
    }

    /// <summary>
    /// Runs DoEvents in 10 ms steps for up to 10 seconds and then asserts the condition, so a
    /// timeout fails the test instead of hanging it.
    /// </summary>
    static void Pump(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        Assert.True(done());
    }

    static MainForm Open(WindowSlot slot)
    {
        var form = new MainForm(slot.Id!, slot);
        form.Show();
        // The bridge is attached after Show returns, so Open waits until it is there before
        // handing the form back.
        Pump(() => form.Bridge != null);
        return form;
    }

    /// <summary>
    /// ToList takes a copy first, because a closed form leaves OpenForms while the list is being
    /// walked.
    /// </summary>
    static void CloseAll() { foreach (var f in Application.OpenForms.OfType<MainForm>().ToList()) f.Close(); }

    static List<WindowSlot> Saved() => JsonSerializer.Deserialize<List<WindowSlot>>(File.ReadAllText(Path.Combine(Dir, "windows.json")))!;

    [Fact]
    public void Registry_RestoresSavedWindows_AndWritesBackTheBoundsOfClosedOnes()
    {
        Files("[{\"Id\":\"w1\",\"X\":10,\"Y\":20,\"W\":600,\"H\":400},{\"Id\":\"w2\",\"X\":30,\"Y\":40,\"W\":640,\"H\":480}]", null);
        var forms = WindowRegistry.Load().Select(Open).ToList();
        Assert.Equal(new[] { "w1", "w2" }, forms.Select(f => f.SlotId));
        Assert.Equal(new Rectangle(30, 40, 640, 480), forms[1].Bounds);
        forms[1].Bounds = new Rectangle(50, 60, 700, 500);
        CloseAll();
        var saved = Saved();
        // w1 was not touched and keeps X 10 and W 600; w2 was moved to 50,60 at 700 wide before
        // closing, so those are the values saved.
        Assert.Equal(new[] { (10, 600), (50, 700) }, saved.Select(s => (s.X, s.W)));

        // A pre-multi-window install: window.json's bounds come back as w1 and are written to windows.json.
        Files(null, "{\"X\":5,\"Y\":6,\"W\":800,\"H\":600,\"Maximized\":false}");
        var legacy = Open(WindowRegistry.Load().Single());
        Assert.Equal(("w1", new Rectangle(5, 6, 800, 600)), (legacy.SlotId, legacy.Bounds));
        CloseAll();
        // After closing, the slot restored from window.json is in windows.json as w1 with its
        // width of 800.
        Assert.Equal(("w1", 800), (Saved().Single().Id, Saved().Single().W));
    }

    [Theory]
    [InlineData(null, "{\"X\":1,\"Y\":2,\"W\":300,\"H\":600}", 0)]        // legacy bounds under 400x300 are ignored
    [InlineData("{not json", null, 0)]                                   // unreadable file: one default window
    [InlineData("[null,{\"Id\":\"\"}]", "{\"W\":800,\"H\":600}", 800)]   // no usable slot: the legacy file is tried
    public void Registry_Load_AlwaysYieldsAWindow(string? windows, string? legacy, int width)
    {
        Files(windows, legacy);
        // Single holds that exactly one slot comes back in every case, and each one must be named
        // w1.
        var slot = WindowRegistry.Load().Single();
        Assert.Equal(("w1", width), (slot.Id, slot.W));
    }

    [Fact]
    public void Window_AttachesItsBridge_PageMessageGetsReply_NewWindowTakesFirstFreeSlot()
    {
        var w1 = Open(new WindowSlot { Id = "w1" });
        // Opening w3 while w2 is free is what lets the test show that a new window takes w2, not
        // w4.
        Open(new WindowSlot { Id = "w3" });
        var core = w1.WebView.CoreWebView2;
        Assert.Equal(MainForm.PageUrl, core.Source);
        var replies = new List<string>();
        core.PostedToPage += replies.Add;
        // The request id 7 must come back in the reply next to ok:true.
        core.PostMessageFromPage("{\"id\":7,\"cmd\":\"host.newWindow\"}");
        Pump(() => replies.Count > 0);
        Assert.Contains("\"id\":7,\"ok\":true", replies[0]);
        Assert.Equal(new[] { "w1", "w2", "w3" }, Application.OpenForms.OfType<MainForm>().Select(f => f.SlotId).OrderBy(s => s));
        CloseAll();
    }

    [Fact]
    public void Tray_KeepRunningAndLogLevel_PersistToShellJson()
    {
        TrayNotifier.Start();
        // The finally block stops the tray and resets the level to Information, so later tests do
        // not run with either one still changed.
        try
        {
            // Reads the private static _icon field by reflection, so renaming that field breaks
            // this test.
            var icon = (NotifyIcon)typeof(TrayNotifier).GetField("_icon", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            var items = icon.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().ToList();
            string Shell(string key) => JsonDocument.Parse(File.ReadAllText(Path.Combine(Dir, "shell.json"))).RootElement.GetProperty(key).GetString()!;
            var keep = items.First(i => i.Text == "Keep running when window closes");
            Assert.True(keep.Checked);   // on until the user chose exit; the test leaves it on, so closing a last window never ends the loop
            // Each click flips the toggle and rewrites CloseAction in shell.json: turning it off
            // gives exit, and turning it back on gives tray.
            keep.PerformClick();
            Assert.Equal("exit", Shell("CloseAction"));
            keep.PerformClick();
            Assert.Equal("tray", Shell("CloseAction"));
            items.First(i => i.Text == "Log level").DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == "Verbose").PerformClick();
            Assert.Equal(("Verbose", Serilog.Events.LogEventLevel.Verbose), (Shell("LogLevel"), Program.LogLevelSwitch.MinimumLevel));
        }
        finally { TrayNotifier.Stop(); Program.ApplyLogLevel("Information"); }
    }
}
