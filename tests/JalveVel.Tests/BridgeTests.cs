using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using JalveVel.Core;
using JalveVel.Controls.BarChart;
using JalveVel.Edge.Scripting;
using JalveVel.Licensing;
using JalveVel.Tasks;
using JalveVel.UI;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace JalveVel.Tests;

public class BridgeTests
{
    /// <summary>
    /// Shared by every Send on every page, and incremented before use, so the first id is 1 and
    /// each later Send gets a new number; a reply can then be matched to its request alone.
    /// </summary>
    static long _nextId;

    // The page: a bridge attached to the WebView2 stand-in as Attach does; Ask posts one message and awaits its reply.
    internal static CoreWebView2 Page(Task identitySettled = null)
    {
        var core = new CoreWebView2();
        // The bridge is attached before the page is returned, so the first message posted from the
        // page already reaches it; identitySettled lets a test hold premium commands until it
        // completes.
        new ChartWorkspaceBridge(new StandaloneWorkspaceHost(identitySettled: identitySettled)).Attach(core);
        return core;
    }

    static Task<JsonElement> Send(CoreWebView2 core, string message)
    {
        long id = ++_nextId;
        var reply = new TaskCompletionSource<JsonElement>();
        // The listener is added before posting, so a reply that arrives during PostMessageFromPage
        // is not missed. Listeners are never removed, so earlier ones see later replies too; they
        // ignore them because the id differs, and TrySetResult tolerates a second match.
        core.PostedToPage += json =>
        {
            var root = JsonDocument.Parse(json).RootElement;
            // Clone gives an element that does not depend on the parsed document, so the reply
            // stays readable after this handler returns.
            if (root.TryGetProperty("id", out var got) && got.GetInt64() == id) reply.TrySetResult(root.Clone());
        };
        // The message must begin with a brace (after optional whitespace); it is dropped and the
        // id put in its place, so with id 3, {"cmd":"nope"} is sent as {"id":3,"cmd":"nope"}.
        core.PostMessageFromPage("{\"id\":" + id + "," + message.TrimStart().Substring(1));
        return reply.Task;
    }

    static async Task<JsonElement> Ask(CoreWebView2 core, string message)
    {
        var reply = Send(core, message);
        // A reply that never comes fails here after 60 seconds instead of hanging the run; once
        // this passes, Result is already set and does not block.
        Assert.Same(reply, await Task.WhenAny(reply, Task.Delay(60000)));
        return reply.Result;
    }

    internal static async Task<JsonElement> Ok(CoreWebView2 core, string message)
    {
        var reply = await Ask(core, message);
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        // Returns a default JsonElement when the reply has no result property, so callers that
        // read properties must expect one.
        return reply.TryGetProperty("result", out var result) ? result : default;
    }

    static async Task<string> Error(CoreWebView2 core, string message)
    {
        var reply = await Ask(core, message);
        Assert.False(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        // Returns the error text so tests can assert the exact refusal, such as a paywall tag or
        // an unknown-command message.
        return reply.GetProperty("error").GetString();
    }

    // A CSV folder with three daily bars of AAPL, chosen as the page's Data providers dialog does.
    static async Task<string> CsvProvider(CoreWebView2 core)
    {
        // Rewritten on each call; the three bars have closes 10.5, 11.5 and 12, which the bar and
        // script tests below rely on.
        var dir = Path.Combine(TestProfile.Root, "bridge-csv");
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, "AAPL.csv"), new[] { "Date,Open,High,Low,Close,Volume",
            "2024-01-02,10,11,9,10.5,1000", "2024-01-03,10.5,12,10,11.5,1200", "2024-01-04,11.5,12.5,11,12,1100" });
        await Ok(core, "{\"cmd\":\"providers.set\",\"default\":\"ASCII Files\",\"asciiFolder\":" + JsonSerializer.Serialize(dir) + "}");
        return dir;
    }

    // A closed window's bridge lets go of the shared events: a change to the alerts reaches the
    // open page only.
    [Fact]
    public async Task AClosedPageGetsNoMoreEvents()
    {
        var closed = new CoreWebView2();
        var bridge = new ChartWorkspaceBridge(new StandaloneWorkspaceHost());
        bridge.Attach(closed);
        // Detached before anyone listens, so anything the closed core receives after this point
        // would come from the shared alert event it should have let go.
        bridge.Detach();
        var toClosed = new List<string>();
        closed.PostedToPage += toClosed.Add;
        var open = Page();
        var toOpen = new TaskCompletionSource<bool>();
        open.PostedToPage += json => { if (json.Contains("alerts.changed")) toOpen.TrySetResult(true); };

        ChartAlertStore.RaiseChanged();
        // Once the open page has the event, the raise has been delivered, so checking the closed
        // page's list right after is meaningful.
        Assert.Same(toOpen.Task, await Task.WhenAny(toOpen.Task, Task.Delay(30000)));
        Assert.Empty(toClosed);
    }

    [Fact]
    public async Task BarsComeFromTheCsvFolderTheProvidersDialogChose()
    {
        var page = Page();
        var dir = await CsvProvider(page);
        var config = await Ok(page, """{"cmd":"providers.get"}""");
        Assert.Equal("ASCII Files", config.GetProperty("defaultProvider").GetString());
        var csv = config.GetProperty("providers").EnumerateArray().Single(p => p.GetProperty("name").GetString() == "ASCII Files");
        Assert.Equal(dir, csv.GetProperty("folder").GetString());
        Assert.True(csv.GetProperty("available").GetBoolean());
        var inspected = await Ok(page, "{\"cmd\":\"providers.csvInspect\",\"asciiFolder\":" + JsonSerializer.Serialize(dir) + "}");
        // The inspection reads the date format from the CSV files in the folder, which use values
        // like 2024-01-02.
        Assert.Equal("yyyy-MM-dd", inspected.GetProperty("dateFormat").GetString());

        var bars = await Ok(page, """{"cmd":"getBars","symbol":"AAPL","period":"DAY1"}""");
        Assert.Equal("ASCII Files", bars.GetProperty("provider").GetString());
        Assert.Equal(new[] { 10.5, 11.5, 12 }, bars.GetProperty("bars").EnumerateArray().Select(b => b.GetProperty("c").GetDouble()));
    }

    [Fact]
    public async Task ASavedScriptRunsOnTheChartsSymbol()
    {
        // Creates the user scripts file with a root FML space holding a My space when none exists
        // yet, so the save below has somewhere to go and the script is found as My.BrMa.
        if (!File.Exists(PathResolver.MyScriptsXml))
        {
            Directory.CreateDirectory(PathResolver.UserChartScriptsDir);
            var root = new FormulaSpace { Name = "FML" };
            root.AddFormulaSpace(new FormulaSpace("My"));
            root.Write(PathResolver.MyScriptsXml);
        }
        Assert.True(LocalApiEngine.SaveMyScript("BrMa", "S: MA(C, 2)", "", true).Saved);
        var page = Page();
        await CsvProvider(page);
        Assert.Equal("S: MA(C, 2)", (await Ok(page, """{"cmd":"getScriptSource","name":"My.BrMa"}""")).GetProperty("source").GetString());
        var run = await Ok(page, """{"cmd":"runScript","script":"My.BrMa","symbol":"AAPL","cycle":"Daily"}""");
        // The page gets each line as runs of defined values: MA(C, 2) starts at the second bar.
        var seg = run.GetProperty("lines")[0].GetProperty("segs")[0];
        Assert.Equal(1, seg.GetProperty("s").GetInt32());
        // MA(C, 2) over closes 10.5, 11.5, 12: the first bar has no value, bar 1 is (10.5+11.5)/2
        // = 11 and bar 2 is (11.5+12)/2 = 11.75, so the run starts at s = 1.
        Assert.Equal(new[] { 11, 11.75 }, seg.GetProperty("v").EnumerateArray().Select(v => v.GetDouble()));
    }

    [Fact]
    public async Task DrawingsLayoutsAndWatchlistsAreSavedAndReloaded()
    {
        var page = Page();
        await Ok(page, """{"cmd":"drawings.save","scope":{"storageKey":"main","symbol":"AAPL"},"drawings":[{"type":"hline","price":11}]}""");
        await Ok(page, """{"cmd":"library.save","items":[{"name":"Two panes"}]}""");
        await Ok(page, """{"cmd":"watchlists.save","data":{"lists":[{"name":"Tech","symbols":["AAPL"]}]}}""");
        // A new page with a new bridge shows the data comes back from storage, not from the first
        // bridge's memory; another symbol's drawings load as an empty array.
        page = Page();
        Assert.Equal(11, (await Ok(page, """{"cmd":"drawings.load","scope":{"storageKey":"main","symbol":"AAPL"}}"""))[0].GetProperty("price").GetInt32());
        Assert.Equal(0, (await Ok(page, """{"cmd":"drawings.load","scope":{"storageKey":"main","symbol":"MSFT"}}""")).GetArrayLength());
        Assert.Equal("Two panes", (await Ok(page, """{"cmd":"library.get"}"""))[0].GetProperty("name").GetString());
        Assert.Equal("Tech", (await Ok(page, """{"cmd":"watchlists.get"}""")).GetProperty("lists")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task SymbolListsAndNamesComeFromTheCsvFolder()
    {
        var page = Page();
        await CsvProvider(page);
        var lists = (await Ok(page, """{"cmd":"symbollists.get"}""")).GetProperty("data");
        var key = lists.EnumerateArray().First(l => l.GetProperty("category").GetString() == "CSV Files").GetProperty("key").GetString();
        var symbols = await Ok(page, "{\"cmd\":\"symbollists.symbols\",\"key\":" + JsonSerializer.Serialize(key) + "}");
        Assert.Contains(symbols.GetProperty("entries").EnumerateArray(), e => e.GetProperty("symbol").GetString() == "AAPL");
        Assert.True((await Ok(page, """{"cmd":"symbols.names","symbols":["AAPL"]}""")).GetProperty("data").TryGetProperty("names", out _));
    }

    [Fact]
    public async Task AlertsAreListedAndAckedAndSavingMeetsThePaywallOnTheFreeLicence()
    {
        // Sets the static licence for the whole process, so this test does not depend on what an
        // earlier test left behind.
        Licenser.License = new LicenseFree();
        var page = Page();
        Assert.Equal("paywall:alerts", await Error(page, """{"cmd":"alerts.save","alert":{"symbol":"AAPL"}}"""));
        Assert.Equal(0, (await Ok(page, """{"cmd":"alerts.list"}""")).GetProperty("data").GetArrayLength());
        Assert.Equal(0, (await Ok(page, """{"cmd":"alerts.ack","ids":["a1"]}""")).GetProperty("acked").GetInt32());
    }

    [Fact]
    public async Task AccountLoginIsRefusedByTheServer()
    {
        TestProfile.StartServer();
        var login = await Ok(Page(), """{"cmd":"account.login","username":"someone","password":"secret"}""");
        // The outer reply is ok because the command was answered; the server's refusal is the ok
        // flag inside its result.
        Assert.False(login.GetProperty("ok").GetBoolean());
        Assert.Equal("missing-credentials", (await Ok(Page(), """{"cmd":"account.login","username":"someone"}""")).GetProperty("reason").GetString());
    }

    [Fact]
    public async Task DispatcherRefusesUnknownCommandsAndCapabilitiesTheHostLacks()
    {
        var page = Page();
        Assert.Equal("Unknown bridge command 'nope'", await Error(page, """{"cmd":"nope"}"""));
        Assert.Equal("Research navigation is not available in this app.", await Error(page, """{"cmd":"host.openResearch","prompt":"x"}"""));
        Assert.Equal("This host cannot open additional windows.", await Error(page, """{"cmd":"host.newWindow"}"""));
        Assert.Equal("Unknown theme 'pink'.", await Error(page, """{"cmd":"host.theme","theme":"pink"}"""));
    }

    [Fact]
    public async Task PremiumCommandsWaitForIdentityThenMeetThePaywall()
    {
        Licenser.License = new LicenseFree();
        var identity = new TaskCompletionSource<bool>();
        var page = Page(identity.Task);
        // Send rather than Ask, so the test can see the reply still pending while identity has not
        // settled.
        var reply = Send(page, """{"cmd":"editor.save","name":"X","source":"X: C"}""");
        await Task.Delay(300);
        Assert.False(reply.IsCompleted);
        identity.SetResult(true);
        // The editor save is answered only after identity settles, and then with the paywall
        // refusal for the free licence.
        Assert.Equal("paywall:script-editing", (await reply).GetProperty("error").GetString());
        Assert.Equal("paywall:sharing", await Error(page, """{"cmd":"share.post","title":"t"}"""));
        Assert.Equal("paywall:boards", await Error(page, """{"cmd":"board.run","template":"t"}"""));
    }

    [Fact]
    public async Task SharingFeedbackAssistAndLiveStopWhereTheFreeLicenceDoes()
    {
        TestProfile.StartServer();
        Licenser.License = new LicenseFree();
        var page = Page();
        Assert.Equal(0, (await Ok(page, """{"cmd":"share.feed","author":"nobody"}""")).GetProperty("total").GetInt32());
        Assert.StartsWith("Sharing requires", await Error(page, """{"cmd":"share.delete","token":"x"}"""));
        Assert.False((await Ok(page, """{"cmd":"feedback.status"}""")).GetProperty("available").GetBoolean());
        Assert.StartsWith("Feedback requires", await Error(page, """{"cmd":"feedback.send","body":"hi"}"""));
        Assert.Equal("The script assistant is not available in this app.", await Error(page, """{"cmd":"assist.send","messages":[]}"""));
        Assert.False((await Ok(page, """{"cmd":"live.setSymbols","symbols":["AAPL"]}""")).GetProperty("live").GetBoolean());
        Assert.Equal("paywall:live", await Error(page, """{"cmd":"live.setEnabled","on":true}"""));
    }

    [Fact]
    public async Task ASharedChartKeepsAllThePagesSymbols()
    {
        TestProfile.StartServer();
        // The old licence is kept and restored in finally, and the identity token cleared, so
        // later tests see neither this test's subscription nor its sign-in.
        var old = Licenser.License;
        try
        {
            // The test's own setup: a paid subscription and a signed-in identity.
            Licenser.License = new LicenseSubscriptionFull(DateTime.UtcNow.Date.AddDays(30), DateTime.UtcNow, false);
            UserServerProperties.Instance.IdentityToken = "pair-trader";
            var page = Page();
            string token = (await Ok(page, """{"cmd":"share.post","title":"Pair","spec":{},"pngBase64":"cG5n","thumbBase64":"dGh1bWI=","symbol":"AAA","timeframeKey":"D","symbols":["AAA","BBB"]}"""))
                .GetProperty("token").GetString();
            var feed = await Ok(page, """{"cmd":"share.feed","author":"pair-trader"}""");
            var post = feed.GetProperty("posts").EnumerateArray().Single(p => p.GetProperty("token").GetString() == token);
            // Both symbols the page sent come back with the post in the author's feed, not just
            // the chart's main symbol.
            Assert.Equal(new[] { "AAA", "BBB" }, post.GetProperty("symbols").EnumerateArray().Select(x => x.GetString()));
        }
        finally { Licenser.License = old; UserServerProperties.Instance.IdentityToken = null; }
    }

    [Fact]
    public async Task HostAndAppCommandsAnswerThePage()
    {
        var page = Page();
        Assert.True((await Ok(page, """{"cmd":"host.theme","theme":"dark"}""")).GetProperty("applied").GetBoolean());
        // The page sends one counter whose value is 2, and the assertion expects counted to be 1
        // for it.
        Assert.Equal(1, (await Ok(page, """{"cmd":"telemetry.count","counters":{"ui.x":2}}""")).GetProperty("counted").GetInt32());
        Assert.True((await Ok(page, """{"cmd":"context.update","symbol":"AAPL","timeframe":"D"}""")).GetProperty("ok").GetBoolean());
        // Compared with whether the snapshot file exists, so the check holds on a profile with or
        // without downloaded data.
        Assert.Equal(File.Exists(PathResolver.LocalAppMasterUsaEodSnapshotFilename), (await Ok(page, """{"cmd":"data.status"}""")).GetProperty("hasData").GetBoolean());
    }
}
