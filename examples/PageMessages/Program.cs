// Plays the chart page against the real bridge: each line of standard input is one message from the page
// (the page's JSON, e.g. {"id":1,"cmd":"host.info"}), and every message the bridge posts back is printed.
// WebView2 here is the stand-in in stubs/WebView2: no browser, no page.
using System.Text.Json;
using JalveVel.UI;
using Microsoft.Web.WebView2.Core;

// Every run starts on the free licence, as Program does: premium commands answer with the paywall.
JalveVel.Licensing.Licenser.License = new JalveVel.Licensing.LicenseFree();
// The stand-in's CoreWebView2 is made directly: no control, so no window and no UI thread.
var core = new CoreWebView2();
var replied = new System.Collections.Concurrent.BlockingCollection<long>();
core.PostedToPage += json =>
{
    Console.WriteLine(json);
    try
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("id", out var id)
            && id.ValueKind == JsonValueKind.Number) replied.Add(id.GetInt64());
    }
    catch (JsonException) { } // a plain string message: printed only
};
new ChartWorkspaceBridge(new StandaloneWorkspaceHost()).Attach(core);

string? line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    core.PostMessageFromPage(line);
    // One request at a time, as the page awaits each reply (by its id) before it goes on.
    long want;
    try { using var doc = JsonDocument.Parse(line); want = doc.RootElement.GetProperty("id").GetInt64(); }
    catch (Exception) { want = 0; }
    while (replied.TryTake(out var got, TimeSpan.FromSeconds(120)) && got != want) { }
}
