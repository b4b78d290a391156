using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using JalveVel.UI;
using Xunit;

namespace JalveVel.Tests;

public class AlertTests
{
    [Fact]
    public async Task ALineCrossedSinceTheBaselineFiresItsAlertAnUncrossedOneAdvancesAndAGoneDrawingCountsAFailure()
    {
        // The page: a CSV folder chosen in the providers dialog, and two lines drawn on ALRTX's chart.
        var page = BridgeTests.Page();
        var dir = Path.Combine(TestProfile.Root, "alert-csv");
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, "ALRTX.csv"), new[] { "Date,Open,High,Low,Close,Volume",
            "2024-01-02,10,10.6,9.8,10.2,1000", "2024-01-03,10.2,10.8,10,10.5,1000",
            "2024-01-04,10.5,12.2,10.4,12,1000", "2024-01-05,12,12.3,11.6,11.8,1000" });
        await BridgeTests.Ok(page, "{\"cmd\":\"providers.set\",\"default\":\"ASCII Files\",\"asciiFolder\":" + JsonSerializer.Serialize(dir) + "}");
        await BridgeTests.Ok(page, """{"cmd":"drawings.save","scope":{"storageKey":"main","symbol":"ALRTX"},"drawings":[{"id":"alrtx-up","type":"hline","price":11},{"id":"alrtx-far","type":"hray","a":{"price":20}}]}""");

        // Saving through the bridge meets the paywall on the free licence, so the records go to the store directly.
        ChartAlertRecord Alert(string id, string drawingId) => new() { Id = id, Symbol = "ALRTX", DrawingId = drawingId, Kind = "drawing",
            Provider = "ASCII Files", Status = "armed", Condition = new ChartAlertCondition { Direction = "above" }, LastEvaluatedBar = "2024-01-03" };
        ChartAlertStore.Insert(Alert("alrtx-1", "alrtx-up"));
        ChartAlertStore.Insert(Alert("alrtx-2", "alrtx-far"));
        ChartAlertStore.Insert(Alert("alrtx-3", "alrtx-gone"));
        var fired = new List<ChartAlertRecord>();
        Action<IReadOnlyList<ChartAlertRecord>> onFired = f => fired.AddRange(f);
        AlertEvaluator.AlertsFired += onFired;
        try
        {
            await AlertEvaluator.EvaluateAsync("test");
            var saved = ChartAlertStore.Load().Where(a => a.Symbol == "ALRTX").ToDictionary(a => a.Id);

            Assert.Equal(("triggered", "2024-01-04", 11.0, "above", "crossed above 11.00"), (saved["alrtx-1"].Status,
                saved["alrtx-1"].Trigger.BarTime, saved["alrtx-1"].Trigger.Price, saved["alrtx-1"].Trigger.Direction, saved["alrtx-1"].Trigger.Detail));
            Assert.Equal("alrtx-1", Assert.Single(fired).Id);
            // The ray at 20 is never reached: still armed, its baseline moved to the last settled bar, its price synced from the drawing.
            Assert.Equal(("armed", "2024-01-05", 20.0), (saved["alrtx-2"].Status, saved["alrtx-2"].LastEvaluatedBar, saved["alrtx-2"].DisplayPrice));
            // A drawing that is gone counts a failure on a normal pass; the record stays armed until the third.
            Assert.Equal(("armed", 1), (saved["alrtx-3"].Status, saved["alrtx-3"].FailCount));
        }
        finally
        {
            AlertEvaluator.AlertsFired -= onFired;
            foreach (var id in new[] { "alrtx-1", "alrtx-2", "alrtx-3" })
                await BridgeTests.Ok(page, "{\"cmd\":\"alerts.delete\",\"alertId\":\"" + id + "\"}");
        }
    }

    // The startup clean-up removes alerts whose drawing is gone, but not one whose drawings file
    // cannot be read.
    [Fact]
    public async Task TheStartupCleanUpKeepsAnAlertWhoseDrawingsFileCannotBeRead()
    {
        Directory.CreateDirectory(ChartCentralPaths.DrawingsDir);
        var file = Path.Combine(ChartCentralPaths.DrawingsDir, "main_ALRTY.json");
        File.WriteAllText(file, "[{\"id\":\"alrty-up\",\"type\":\"hline\",\"pri");
        ChartAlertStore.Insert(new ChartAlertRecord { Id = "alrty-1", Symbol = "ALRTY", DrawingId = "alrty-up", Kind = "drawing", Status = "armed" });
        try
        {
            await AlertEvaluator.EvaluateAsync("startup", gcOrphans: true);
            Assert.Contains(ChartAlertStore.Load(), a => a.Id == "alrty-1");
        }
        finally
        {
            ChartAlertStore.Delete("alrty-1");
            File.Delete(file);
        }
    }

    // An alert saved while a pass is between its load and its save stays. The pass is held on
    // reading ALRTW's drawings file, a pipe that the test writes once the user's alert is saved.
    [Fact]
    public async Task AnAlertSavedDuringAPassIsKeptByItsSave()
    {
        Directory.CreateDirectory(ChartCentralPaths.DrawingsDir);
        var file = Path.Combine(ChartCentralPaths.DrawingsDir, "main_ALRTW.json");
        System.Diagnostics.Process.Start("mkfifo", "\"" + file + "\"").WaitForExit();
        ChartAlertRecord Alert(string id) => new() { Id = id, Symbol = "ALRTW", DrawingId = "alrtw-up", Kind = "drawing", Provider = "ASCII Files", Status = "armed" };
        ChartAlertStore.Insert(Alert("alrtw-1"));
        try
        {
            var pass = AlertEvaluator.EvaluateAsync("test");
            // The writer says "open" once the pass, past its load, opens the pipe to read it.
            var writer = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("sh", "-c 'exec 3>\"$0\"; echo open; cat >&3' \"" + file + "\"")
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            var open = writer.StandardOutput.ReadLineAsync();
            Assert.Same(open, await Task.WhenAny(open, Task.Delay(30000)));
            ChartAlertStore.Insert(Alert("alrtw-2"));
            writer.StandardInput.Write("[{\"id\":\"alrtw-up\",\"type\":\"hline\",\"price\":5}]");
            writer.StandardInput.Close();
            await pass;
            // The pass found no prices for ALRTW and counted a failure on the alert it loaded.
            Assert.Equal(1, ChartAlertStore.Load().Single(a => a.Id == "alrtw-1").FailCount);
            Assert.Contains(ChartAlertStore.Load(), a => a.Id == "alrtw-2");
        }
        finally
        {
            ChartAlertStore.Delete("alrtw-1");
            ChartAlertStore.Delete("alrtw-2");
            File.Delete(file);
        }
    }
}
