/*
 * These tests build snapshot files from CSV folders through SnapshotCreationManager and read them
 * back through SnapshotInfoProxy. They then merge partial snapshots into a base, copy single-point
 * record files with new metadata, and check that an unreadable file gets no index. Two further
 * tests cover the round trip of an option symbol under a comma-decimal culture and the
 * update-channel gate on the live bar preference. All files are written under TestProfile.Root,
 * and any thread culture or static setting a test changes is put back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FileDB;
using JalveVel.Business;
using JalveVel.Core;
using JalveVel.Edge;
using JalveVel.Edge.DataProviders;
using JalveVel.Licensing;
using Xunit;

namespace JalveVel.Tests;

public class FoundationsTests
{
    /// <summary>
    /// Every bar date and every expected snapshot date is an offset from this single start day.
    /// </summary>
    static readonly DateTime D0 = new DateTime(2024, 1, 1);

    /// <summary>
    /// The row is date, open, high, low, close and volume, so Bar(2, 12, 200) gives
    /// "2024-01-03,11,13,10,12,200".
    /// </summary>
    static string Bar(int day, double close, int volume) => $"{D0.AddDays(day):yyyy-MM-dd},{close - 1},{close + 1},{close - 2},{close},{volume}";

    // Creates a snapshot the way the program does: a definition over a CSV folder, through SnapshotCreationManager.
    static string CreateSnapshot(string name, Dictionary<string, string[]> rows)
    {
        var dir = Path.Combine(TestProfile.Root, "foundations-" + name);
        Directory.CreateDirectory(dir);
        // Each dictionary key becomes "<key>.csv", with the header line first, and the files must
        // exist before InspectFolder reads the folder layout.
        foreach (var r in rows) File.WriteAllLines(Path.Combine(dir, r.Key + ".csv"), new[] { "Date,Open,High,Low,Close,Volume" }.Concat(r.Value));
        var csv = new ASCIIFilesPriceDataProvider { RootFolder = dir };
        csv.ApplyLayout(ASCIIFilesPriceDataProvider.InspectFolder(dir));
        csv.Initialize();
        var sd = new SnapshotDefinition { SnapshotName = name, SnapshotDescription = "d", SnapshotUserFilename = name, UseAllHistory = true };
        sd.SetDataProvider(csv);
        sd.SymbolInfos = rows.Keys.Select(s => new SymbolInfo(s)).ToList();
        return SnapshotCreationManager.Instance.CreateSnapshotFromSnapshotDefinition(sd, null);
    }

    /// <summary>
    /// AAA has ten days with closes 10 to 19 and volumes 0 to 900, and BBB has three days with
    /// closes 50 to 52 and volume 7.
    /// </summary>
    static readonly Dictionary<string, string[]> BaseRows = new()
    {
        ["AAA"] = Enumerable.Range(0, 10).Select(i => Bar(i, 10 + i, 100 * i)).ToArray(),
        ["BBB"] = Enumerable.Range(0, 3).Select(i => Bar(i, 50 + i, 7)).ToArray(),
    };

    /// <summary>
    /// All six fields are compared as one tuple, so a failure shows the whole bar at once.
    /// </summary>
    static void AssertBar(Bar bar, int day, double close, double volume) =>
        Assert.Equal((D0.AddDays(day), close - 1, close + 1, close - 2, close, volume), (bar.Date, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume));

    [Fact]
    public void SnapshotFromADefinitionReadsBackTheSameBars()
    {
        using var snap = new SnapshotInfoProxy(CreateSnapshot("base", BaseRows));
        // The title comes from SnapshotName, and the date span runs over AAA's days 0 to 9.
        Assert.Equal(("base", D0, D0.AddDays(9)), (snap.Title, snap.EarliestDate, snap.LatestDate));
        var aaa = snap.GetBarsFromFile("AAA");
        Assert.Equal(10, aaa.Count);
        for (int i = 0; i < 10; i++) AssertBar(aaa[i], i, 10 + i, 100 * i);
        // Range with a limit keeps the newest bars; "to date" counts back from the last bar on or before it.
        Assert.Equal(new[] { 15.0, 16.0 }, snap.GetBars("AAA", D0.AddDays(3), D0.AddDays(6), 2).Select(b => b.Close));
        // Days 3 to 6 hold closes 13 to 16, so a limit of 2 gives 15 and 16. Noon of day 4 falls
        // back to day 4's close of 14, and three bars back from it are 12, 13 and 14.
        Assert.Equal(new[] { 12.0, 13.0, 14.0 }, snap.GetBarsToDate("AAA", D0.AddDays(4).AddHours(12), 3).Select(b => b.Close));
        Assert.Equal(new[] { 50.0, 51.0, 52.0 }, snap.GetBarSeries("BBB").Close.Data);
    }

    [Fact]
    public void PartialUpdatesSinglePointCopiesAndBadHeaders()
    {
        // A partial snapshot replaces the bar of its first day and appends the next; symbols it lacks are left out.
        string base_ = CreateSnapshot("base2", BaseRows);
        // The partial holds only AAA days 9 and 10. Day 9's close of 19 becomes 30, day 10 is
        // added to make 11 bars, and day 8 keeps its close of 18 and volume of 800.
        var partial = CreateSnapshot("partial", new() { ["AAA"] = new[] { Bar(9, 30, 5), Bar(10, 31, 6) } });
        var apply = new TaskApplyPartialSnapshot { InputBaseSnapshotFilename = base_, InputPartialSnapshotFilename = partial };
        apply.TaskStart(null);
        using (var merged = new SnapshotInfoProxy(apply.OutputSnapshotFilename))
        {
            var aaa = merged.GetBarsFromFile("AAA");
            Assert.Equal(11, aaa.Count);
            AssertBar(aaa[8], 8, 18, 800);
            AssertBar(aaa[9], 9, 30, 5);
            AssertBar(aaa[10], 10, 31, 6);
            Assert.False(merged.ContainsSymbol("BBB"));
        }

        // A partial day the base lacks is inserted before the next base bar, which is kept.
        var gapBase = CreateSnapshot("base-gap", new() { ["AAA"] = new[] { Bar(0, 10, 1), Bar(2, 12, 3), Bar(3, 13, 4) } });
        var gapPartial = CreateSnapshot("partial-gap", new() { ["AAA"] = new[] { Bar(1, 21, 2), Bar(3, 23, 4), Bar(4, 24, 5) } });
        var gapApply = new TaskApplyPartialSnapshot { InputBaseSnapshotFilename = gapBase, InputPartialSnapshotFilename = gapPartial };
        gapApply.TaskStart(null);
        using (var merged = new SnapshotInfoProxy(gapApply.OutputSnapshotFilename))
            Assert.Equal(new[] { 10.0, 21, 12, 23, 24 }, merged.GetBarsFromFile("AAA").Select(b => b.Close));

        // Single-point records (as DataUpdatePkgManager writes them), copied by TaskUpdateSnapshotMetadata.
        var source = Path.Combine(TestProfile.Root, "points.erd");
        using (var bw = new BinaryWriter(File.Create(source)))
        {
            // The metadata declares the DataPoint_1Way record type, and the copy is later checked
            // for that same type.
            new DataMetadata(D0, "points", "", StockDataRecordType.DataPoint_1Way).WriteMetadata(bw);
            foreach (var (symbol, n) in new[] { ("AAA", 3), ("NONE", 0) })
            {
                // Each symbol block is a header wrapped in begin and end tokens, then a stock
                // block of records closed by an end record. NONE gets zero records.
                FileTokens.WriteBeginHeader(bw); new StockHeaderRecord(symbol, "").WriteHeader(bw); FileTokens.WriteEndHeader(bw);
                FileTokens.WriteBeginStock(bw);
                for (int i = 0; i < n; i++) new StockDataRecordSingleDataPoint(D0.AddDays(i), 5 + i).WriteData(bw);
                StockDataRecordSingleDataPoint.WriteEndRecord(bw);
                FileTokens.WriteEndStock(bw);
            }
        }
        new TaskCreateIndex(source).TaskStart(null);
        var target = Path.Combine(TestProfile.Root, "points-copy.erd");
        new TaskUpdateSnapshotMetadata { SourceSnapshotFilename = source, TargetSnapshotFilename = target, Metadata = new SnapshotJSONMetadata { SnapshotID = "x" } }.TaskStart(null);
        // The copied file is indexed on its own before it is opened.
        new TaskCreateIndex(target).TaskStart(null);
        using (var copy = new SnapshotInfoProxy(target))
        {
            Assert.Equal((StockDataRecordType.DataPoint_1Way, "x"), (copy.Metadata.StockDataRecordType, copy.DescriptionMetadata.SnapshotID));
            // Each single point reads back as a bar whose open and close both equal its value (5,
            // 6 and 7 from 5 + i), with zero volume.
            Assert.Equal(new[] { (5.0, 5.0, 0.0), (6.0, 6.0, 0.0), (7.0, 7.0, 0.0) }, copy.GetBarsFromFile("AAA").Select(b => (b.Open, b.Close, b.Volume)));
            // A symbol with only its end record is indexed, with no bars.
            Assert.True(copy.ContainsSymbol("NONE"));
            Assert.Empty(copy.GetBars("NONE"));
        }

        // Unreadable metadata: no index is left behind.
        var bad = Path.Combine(TestProfile.Root, "bad.erd");
        // A file of 64 zero bytes has no readable metadata. CreateIndex still returns true but
        // writes no .eri file, while TaskStart throws instead.
        File.WriteAllBytes(bad, new byte[64]);
        Assert.True(new TaskCreateIndex(bad).CreateIndex());
        Assert.False(File.Exists(Path.ChangeExtension(bad, "eri")));
        // The task run that snapshot creation and updates make reports it.
        Assert.Throws<InvalidDataException>(() => new TaskCreateIndex(bad).TaskStart(null));
    }

    // An option symbol with a fractional strike, built in a comma-decimal culture, reads back.
    [Fact]
    public void AnOptionSymbolWithAFractionalStrikeReadsBack()
    {
        var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
        // The previous culture is saved first and restored in the finally block, so later tests on
        // this thread keep their own culture.
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            var symbol = RegexUtilities.MakeOptionSymbol("SPY", new DateTime(2024, 3, 15), "P", 452.5);
            // The "[mark]" suffix comes back as the name component, separate from the root,
            // expiry, type and strike.
            Assert.True(RegexUtilities.ExtractSymbolComponents(symbol + "[mark]", out var root, out var expiration, out var type, out var strike, out var name));
            Assert.Equal(("SPY", new DateTime(2024, 3, 15), JalveVel.OptionsModel.OptionType.Put, 452.5, "mark"), (root, expiration, type, strike, name));
        }
        finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
    }

    [Fact]
    public void BetaChannelOfTheLicenceOpensTheByoLiveSourceGate()
    {
        // The licence, update channel and preference are all static, so each is reset in the
        // finally block.
        var old = Licenser.License;
        try
        {
            // With a free account, only the channel changes between the two reads of the same
            // stored preference.
            Licenser.License = new LicenseFreeAccount();
            LiveBarCache.Preference = "Alpaca";
            UserServerProperties.Instance.UpdateChannel = "stable";
            Assert.Null(LiveBarCache.Preference); // kept, but reads as automatic while the gate is off
            UserServerProperties.Instance.UpdateChannel = "beta";
            Assert.True(FeatureGates.BetaChannel());
            Assert.Equal("Alpaca", LiveBarCache.Preference);
        }
        finally { Licenser.License = old; UserServerProperties.Instance.UpdateChannel = null; LiveBarCache.Preference = null; }
    }
}
