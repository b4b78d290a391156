/*
 * Drives a ChartWorkspaceBridge through JSON command messages on a CoreWebView2 page. It checks
 * layout file export and import, scanning user layouts and template scripts, and importing those
 * scripts. Ask sends one command and waits for the reply carrying an id. Answer runs in the
 * background and fills in the file dialog the command opens, so it must be started before the Ask
 * that opens the dialog.
 */
using System.Text.Json;
using System.Windows.Forms;
using ClosedXML.Excel;
using JalveVel.Core;
using JalveVel.UI;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace JalveVel.Tests;

public class LayoutFileTests
{
    static async Task<JsonElement> Ask(CoreWebView2 page, string cmd)
    {
        var reply = new TaskCompletionSource<JsonElement>();
        // Only replies with an id complete the wait. Each Ask adds a handler and never removes it;
        // TrySetResult makes later replies a no-op on already finished tasks. Clone keeps the
        // element usable apart from its parsed document.
        page.PostedToPage += json => { var r = JsonDocument.Parse(json).RootElement; if (r.TryGetProperty("id", out _)) reply.TrySetResult(r.Clone()); };
        // The command must start with '{': its brace is swapped for one carrying id 1. Example:
        // {"cmd":"proLayouts.scan"} becomes {"id":1,"cmd":"proLayouts.scan"}.
        page.PostMessageFromPage("{\"id\":1," + cmd.Substring(1));
        // Fails if no reply arrives within 60 seconds.
        Assert.Same(reply.Task, await Task.WhenAny(reply.Task, Task.Delay(60000)));
        // The reply text is the failure message, so a refused command shows its error.
        Assert.True(reply.Task.Result.GetProperty("ok").GetBoolean(), reply.Task.Result.ToString());
        return reply.Task.Result.GetProperty("result");
    }

    // The user answers the file dialog titled `title`: types the path into File name and presses Save/Open.
    static Task Answer(string title, string path) => Task.Run(async () =>
    {
        // Polls the open forms every 100 ms until one has this exact title.
        Form dialog;
        while ((dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title)) == null) await Task.Delay(100);
        // The controls belong to the dialog's UI thread, so the edits are queued there.
        dialog.BeginInvoke(new Action(() =>
        {
            // Flattens two levels: each top control, then its direct children.
            var all = dialog.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>().Prepend(c)).ToList();
            // Exactly one control must be a plain ComboBox (not a subclass) with DropDown style;
            // Single throws otherwise.
            all.OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            all.OfType<Button>().Single(b => b.Text == "Save" || b.Text == "Open").PerformClick();
        }));
    });

    [Fact]
    public async Task ALibraryFileExportsAndImportsAndTemplateScriptsAreScannedAndImported()
    {
        var page = new CoreWebView2();
        // A standalone host serves the bridge's commands for this page.
        new ChartWorkspaceBridge(new StandaloneWorkspaceHost()).Attach(page);
        string file = Path.Combine(TestProfile.Root, "layouts-export.erlayouts.json");
        const string doc = """{"version":1,"layouts":[{"name":"Two panes","areas":["Price","Volume"]}]}""";
        // Started before the export command, because that command waits on the dialog.
        var answered = Answer("Export Layouts", file);
        Assert.Equal(file, (await Ask(page, """{"cmd":"library.exportFile","name":"mine","payload":""" + doc + "}")).GetProperty("path").GetString());
        // Awaiting the answer task surfaces any failure it hit.
        await answered;
        answered = Answer("Import Layouts", file);
        // Import returns the exported document unchanged.
        Assert.Equal(doc, (await Ask(page, """{"cmd":"library.importFile"}""")).GetProperty("doc").GetRawText());
        await answered;
        // My layouts XML: a layout without area scripts is dropped; a template's Scripts sheet, not one of the shipped System ones.
        Directory.CreateDirectory(PathResolver.UserChartLayoutsConfigDir);
        // The first name is padded with spaces; the scan below reports it trimmed.
        File.WriteAllText(PathResolver.MyLayoutsXml, "<Layouts><Layout><Name> Lf panes </Name><AreaScripts>My.LfMa|Volume</AreaScripts></Layout><Layout><Name>Lf bare</Name></Layout></Layouts>");
        // One workbook under the user templates' Learn folder and one under the system templates.
        foreach (var path in new[] { Path.Combine(PathResolver.ExcelTemplatesDir, "Learn", "LfTemplate.xlsx"), Path.Combine(PathResolver.SystemExcelTemplatesDir, "LfSystem.xlsx") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var book = new XLWorkbook();
            // The Scripts sheet has a ScriptName/ScriptSource header row and one script.
            book.AddWorksheet("Scripts").Cell(1, 1).InsertData(new[] { new[] { "ScriptName", "ScriptSource" }, new[] { "LfMa", "S: MA(C, 2)" } });
            book.SaveAs(path);
        }
        // Only names starting with "Lf" are kept, so other layouts in the profile do not affect
        // the result.
        var layouts = (await Ask(page, """{"cmd":"proLayouts.scan"}""")).EnumerateArray().Where(l => l.GetProperty("name").GetString().StartsWith("Lf"));
        Assert.Equal("my:Lf panes:My.LfMa|Volume", string.Join(",", layouts.Select(l => l.GetProperty("source") + ":" + l.GetProperty("name") + ":" + l.GetProperty("areaScripts"))));
        var scripts = (await Ask(page, """{"cmd":"proLayouts.scanScripts"}""")).EnumerateArray().Where(s => s.GetProperty("template").GetString().StartsWith("Lf")).ToList();
        // Only the user template's script is listed; the system workbook's copy is left out.
        Assert.Equal("LfTemplate:LfMa:S: MA(C, 2)", string.Join(",", scripts.Select(s => s.GetProperty("template") + ":" + s.GetProperty("name") + ":" + s.GetProperty("source"))));
        // MyScripts.xml ships in UserDocs.zip, which this source lacks: an empty one with the My namespace.
        Directory.CreateDirectory(PathResolver.UserChartScriptsDir);
        if (!File.Exists(PathResolver.MyScriptsXml)) File.WriteAllText(PathResolver.MyScriptsXml, """<FormulaSpace Name="FML"><Namespace Name="My" /></FormulaSpace>""");
        // The scanned script elements are sent back as they were returned.
        var request = JsonSerializer.Serialize(new { cmd = "proLayouts.importScripts", templateScripts = scripts });
        var imported = (await Ask(page, request)).GetProperty("results")[0];
        // The first import adds the script.
        Assert.True(imported.GetProperty("imported").GetBoolean(), imported.ToString());
        Assert.True((await Ask(page, request)).GetProperty("results")[0].GetProperty("existed").GetBoolean());   // now in MyScripts
    }
}
