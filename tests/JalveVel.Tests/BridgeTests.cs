using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using JalveVel.Core;
using JalveVel.Edge.Scripting;
using JalveVel.Licensing;
using JalveVel.Tasks;
using JalveVel.UI;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace JalveVel.Tests;

public class BridgeTests
{
    static long _nextId;

    // The page: a bridge attached to the WebView2 stand-in as Attach does; Ask posts one message and awaits its reply.
    static CoreWebView2 Page(Task identitySettled = null)
    {
        var core = new CoreWebView2();
        new ChartWorkspaceBridge(new StandaloneWorkspaceHost(identitySettled: identitySettled)).Attach(core);
        return core;
    }

    static Task<JsonElement> Send(CoreWebView2 core, string message)
    {
        long id = ++_nextId;
        var reply = new TaskCompletionSource<JsonElement>();
        core.PostedToPage += json =>
        {
            var root = JsonDocument.Parse(json).RootElement;
            if (root.TryGetProperty("id", out var got) && got.GetInt64() == id) reply.TrySetResult(root.Clone());
        };
        core.PostMessageFromPage("{\"id\":" + id + "," + message.TrimStart().Substring(1));
        return reply.Task;
    }

    static async Task<JsonElement> Ask(CoreWebView2 core, string message)
    {
        var reply = Send(core, message);
        Assert.Same(reply, await Task.WhenAny(reply, Task.Delay(60000)));
        return reply.Result;
    }

    static async Task<JsonElement> Ok(CoreWebView2 core, string message)
    {
        var reply = await Ask(core, message);
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return reply.TryGetProperty("result", out var result) ? result : default;
    }

    static async Task<string> Error(CoreWebView2 core, string message)
    {
        var reply = await Ask(core, message);
        Assert.False(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return reply.GetProperty("error").GetString();
    }

    // A CSV folder with three daily bars of AAPL, chosen as the page's Data providers dialog does.
    static async Task<string> CsvProvider(CoreWebView2 core)
    {
        var dir = Path.Combine(TestProfile.Root, "bridge-csv");
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, "AAPL.csv"), new[] { "Date,Open,High,Low,Close,Volume",
            "2024-01-02,10,11,9,10.5,1000", "2024-01-03,10.5,12,10,11.5,1200", "2024-01-04,11.5,12.5,11,12,1100" });
        await Ok(core, "{\"cmd\":\"providers.set\",\"default\":\"ASCII Files\",\"asciiFolder\":" + JsonSerializer.Serialize(dir) + "}");
        return dir;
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

        var bars = await Ok(page, """{"cmd":"getBars","symbol":"AAPL","period":"DAY1"}""");
        Assert.Equal("ASCII Files", bars.GetProperty("provider").GetString());
        Assert.Equal(new[] { 10.5, 11.5, 12 }, bars.GetProperty("bars").EnumerateArray().Select(b => b.GetProperty("c").GetDouble()));
    }
}
