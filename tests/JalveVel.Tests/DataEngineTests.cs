/*
 * Tests the data engine: CSV folder symbol lists, MetaStock and CSV readers, period parsing and
 * bucketing, as-of views and bar merging. Some tests write files under TestProfile.Root and point
 * the static CsvFolderSymbolListProvider.RootFolder at them; the class restores that static on
 * Dispose. The Bars helper builds in-memory January 2024 bars, and several date and close
 * assertions are traced from those day numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalveVel.Edge;
using JalveVel.Edge.Scripting.DataProvider;
using Xunit;

namespace JalveVel.Tests;

public class DataEngineTests : IDisposable
{
    /// <summary>
    /// Captured when the test instance is built. xUnit makes a new instance per test and disposes
    /// it afterwards, so a root folder redirected by CsvFolder never leaks into the next test.
    /// </summary>
    readonly Func<string> previousCsvRoot = CsvFolderSymbolListProvider.RootFolder;

    public void Dispose() => CsvFolderSymbolListProvider.RootFolder = previousCsvRoot;

    /// <summary>
    /// Merges one packet per (day, close) pair, all in January 2024. Open, high, low and close all
    /// equal the close, and volume is 100, so the assertions can check closes alone.
    /// </summary>
    static CommonDataProvider Bars(params (int Day, double Close)[] bars)
    {
        var cdp = new CommonDataProvider(null);
        foreach (var (day, close) in bars)
            cdp.Merge(new DataPacket { Date = new DateTime(2024, 1, day), Open = close, High = close, Low = close, Close = close, Volume = 100 });
        return cdp;
    }

    static string CsvFolder(params (string File, string Text)[] files)
    {
        // A fresh GUID folder keeps runs apart. The last segment "Prices" is why list keys below
        // read "CSV Files:Prices" and "CSV Files:Prices/Tech".
        string root = Path.Combine(TestProfile.Root, "csv-" + Guid.NewGuid().ToString("N"), "Prices");
        foreach (var (file, text) in files)
        {
            // File names may hold a subfolder such as "Tech/IBM.txt", so the parent folder is
            // created before each write.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file)));
            File.WriteAllText(Path.Combine(root, file), text);
        }
        // Redirects the static provider to this tree; Dispose puts the previous delegate back.
        CsvFolderSymbolListProvider.RootFolder = () => root;
        return root;
    }

    // B8's rules: a folder and its subfolders as lists, favourites, names files, no way out of the root.
    [Fact]
    public void SymbolListsSelectEachSymbolOnce()
    {
        // The root holds A.csv, and the Tech subfolder holds a "symbol#name" file, a names.txt,
        // and a .txt price file.
        string root = CsvFolder(("A.csv", "2024-01-02,1,1,1,1,1\n"), ("Tech/MSFT#Microsoft.csv", "2024-01-02,1,1,1,1,1\n"), ("Tech/names.txt", "MSFT Microsoft\n"), ("Tech/IBM.txt", "2024-01-02,1,1,1,1,1\n"));
        // The set passed in holds the favourite keys; only Tech is marked here.
        var lists = CsvFolderSymbolListProvider.GetLists(new HashSet<string> { "CSV Files:Prices/Tech" }).ToList();
        Assert.Equal(new[] { "CSV Files:Prices", "CSV Files:Prices/Tech" }, lists.Select(l => l.NormalizedCompositeKey));
        // Favourite flags follow the key order asserted above: the root list is not a favourite,
        // Tech is.
        Assert.Equal(new[] { false, true }, lists.Select(l => l.IsFavorite));
        // names.txt adds no symbol: Tech yields only IBM and MSFT, and the order is sorted here
        // before comparing.
        Assert.Equal(new[] { "IBM", "MSFT" }, lists[1].GetSelectedSymbols().OrderBy(s => s));
        // Looked up in lower case and still found, giving the name from the file name after '#'.
        Assert.Equal("Microsoft", lists[1].GetSymbolName("msft"));
        // A relative path that climbs above the root resolves to null instead of a list.
        Assert.Null(CsvFolderSymbolListProvider.TryResolve("Prices/../..", new HashSet<string>()));
        string file = Path.Combine(root, "list.txt");
        // The list has a header row, a '#' comment, a blank line, a lower-case symbol and a second
        // AAPL row with another name.
        File.WriteAllText(file, "Symbol,Name\n# comment\nAAPL,Apple Inc\n\nmsft\nAAPL,Apple again\n");
        var fileList = new FileSystemSymbolList("ASCII Files", file, useGlobalConfig: true);
        // The header, the comment and the blank line give no symbol, and the repeated AAPL is
        // dropped. The first spelling "msft" is kept as written.
        Assert.Equal(new[] { "AAPL", "msft" }, fileList.GetSelectedSymbolInfos().Select(s => s.Symbol));
        // The first AAPL row wins, so the name is "Apple Inc", not "Apple again".
        Assert.Equal("Apple Inc", fileList.GetSymbolName("AAPL"));
        // Case is folded and the result sorted here, so this checks only that the runtime list
        // holds the same two symbols.
        Assert.Equal(new[] { "AAPL", "MSFT" }, fileList.GetRuntimeSymbols().RunList.Select(s => s.ToUpperInvariant()).OrderBy(s => s));
    }

    /// <summary>
    /// Packs a double into four bytes: an exponent biased by 129 in the last byte and a 23-bit
    /// fraction below it, with the leading one left implicit. Bit 7 of byte 2 is masked off. Zero
    /// maps to four zero bytes. Every call here passes zero or a positive value. Example: 10 gives
    /// floor(log2 10) = 3, e = 132, fraction (10/8 - 1) * 8388608 = 2097152 = 0x200000, so the
    /// bytes are {0, 0, 0x20, 132}.
    /// </summary>
    static byte[] Mbf(double v)
    {
        if (v == 0) return new byte[4];
        int e = (int)Math.Floor(Math.Log(v, 2)) + 129;
        int m = (int)Math.Round((v / Math.Pow(2, e - 129) - 1) * 8388608);
        return new[] { (byte)m, (byte)(m >> 8), (byte)((m >> 16) & 0x7F), (byte)e };
    }

    [Fact]
    public void MetaStockFolderBarsComeBackThroughTheProvider()
    {
        // A fresh folder per run stands in for a MetaStock data directory.
        string dir = Path.Combine(TestProfile.Root, "ms-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var master = new List<byte>(new byte[] { 1, 0, 2, 0 }.Concat(new byte[49]));
        // The single MASTER record names "APPLE INC" and symbol "AAPL", with two dates in the
        // packed format.
        master.AddRange(new byte[] { 1, 0x65, 0, 28, 7, 0, 0 }.Concat(System.Text.Encoding.ASCII.GetBytes("APPLE INC".PadRight(16)))
            .Concat(new byte[2]).Concat(Mbf(1240102)).Concat(Mbf(1240103)).Concat(new byte[] { (byte)'D', 0, 0 })
            .Concat(System.Text.Encoding.ASCII.GetBytes("AAPL".PadRight(14))).Concat(new byte[3]));
        File.WriteAllBytes(Path.Combine(dir, "MASTER"), master.ToArray());
        // F1.DAT starts with a 28-byte block, then two rows of seven packed values each.
        var dat = new List<byte>(new byte[28]);
        foreach (var row in new[] { new double[] { 1240102, 10, 12, 9, 11.5, 1000, 0 }, new double[] { 1240103, 11.5, 13, 11, 12.25, 2000, 0 } })
            foreach (double v in row) dat.AddRange(Mbf(v));
        File.WriteAllBytes(Path.Combine(dir, "F1.DAT"), dat.ToArray());
        var provider = new JalveVel.Edge.DataProviders.MetaStockPriceDataProvider { RootFolder = dir };
        Assert.Equal(new[] { "AAPL" }, provider.GetAllSymbols().Select(s => s.Symbol));
        var prices = provider.GetPrices("AAPL", new DateTime(2024, 1, 1), new DateTime(2024, 12, 31), -1);
        // The assertions read each row's third value as High, its fifth as Close and its sixth as
        // Vol.
        Assert.Equal(new[] { new DateTime(2024, 1, 2), new DateTime(2024, 1, 3) }, prices.Select(p => p.Date));
        Assert.Equal(new[] { 11.5, 12.25 }, prices.Select(p => p.Close));
        Assert.Equal(new[] { 12.0, 13 }, prices.Select(p => p.High));
        Assert.Equal(new[] { 1000.0, 2000 }, prices.Select(p => p.Vol));
    }

    /// <summary>
    /// Reads a folder with one CSV file per day, each holding many symbols.
    /// </summary>
    [Fact]
    public void CsvDatePerFileFolderWithADateChangeInAFileLoads()
    {
        // Files of many symbols, one per day; the first runs past midnight and repeats AAA.
        string dir = Path.Combine(TestProfile.Root, "dpf-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "d1.csv"), "Date,Symbol,Open,High,Low,Close,Volume\n2024-01-02,AAA,1,2,1,2,10\n2024-01-02,BBB,5,5,5,5,10\n2024-01-03,AAA,9,9,9,9,10\n");
        File.WriteAllText(Path.Combine(dir, "d2.csv"), "Date,Symbol,Open,High,Low,Close,Volume\n2024-01-03,AAA,3,4,3,4,10\n2024-01-03,BBB,6,6,6,6,10\n");
        var csv = new JalveVel.Edge.DataProviders.ASCIIFilesPriceDataProvider { RootFolder = dir };
        // The layout found by inspecting the folder is applied before Initialize, the same order
        // LocalApiEngineTests uses.
        csv.ApplyLayout(JalveVel.Edge.DataProviders.ASCIIFilesPriceDataProvider.InspectFolder(dir));
        csv.Initialize();
        // The expected closes 2 and 4 show that the 3 January AAA bar from d2.csv (close 4)
        // replaces the row d1.csv carried past midnight (close 9). AAA keeps one bar per date.
        Assert.Equal(new[] { 2.0, 4.0 }, csv.GetPrices("AAA", new DateTime(2024, 1, 1), new DateTime(2024, 1, 31), -1).Select(p => p.Close));
    }

    // B1's period strings and intraday resampling: parsed cycles, refused text, buckets from the session open.
    [Fact]
    public void DataCycleParsesPeriodsRefusesUnknownTextAndBucketsFromTheSessionOpen()
    {
        Assert.Equal(new DataCycle(DataCycleBase.DAY, 1), DataCycle.Parse("DAY1"));
        // Surrounding spaces and lower case are accepted.
        Assert.True(DataCycle.Parse(" minute15 ").IsIntraday);
        Assert.Equal(new DataCycle(DataCycleBase.MINUTE, 15), DataCycle.Parse(" minute15 "));
        // An empty string, an unknown base, a zero count and a bare number each throw.
        foreach (var text in new[] { "", "FORTNIGHT1", "MINUTE0", "5" })
            Assert.Throws<FormatException>(() => DataCycle.Parse(text));
        var hour = new DataCycle(DataCycleBase.HOUR, 1);
        // All times fall on 2 January 2024, so only the hour bucket differs.
        int Seq(int h, int m) => hour.GetSequence(new DateTime(2024, 1, 2, h, m, 0).ToOADate());
        // Buckets start at the 9:30 open: 9:30 and 10:29 share one bucket, and 10:30 starts the
        // next.
        Assert.Equal(Seq(9, 30), Seq(10, 29));
        Assert.NotEqual(Seq(10, 29), Seq(10, 30));
        // The same clock bucket on the next day is still a different sequence.
        Assert.NotEqual(Seq(15, 30), hour.GetSequence(new DateTime(2024, 1, 3, 9, 30, 0).ToOADate()));
        // 1 January 2024 is a Monday, so Monday through Sunday the 7th share one week, and Monday
        // the 8th opens the next.
        Assert.Equal(DataCycle.Week.GetSequence(new DateTime(2024, 1, 1).ToOADate()), DataCycle.Week.GetSequence(new DateTime(2024, 1, 7).ToOADate()));
        Assert.NotEqual(DataCycle.Week.GetSequence(new DateTime(2024, 1, 7).ToOADate()), DataCycle.Week.GetSequence(new DateTime(2024, 1, 8).ToOADate()));
    }

    // The board's report date: the last bar on or before it, then an as-of view padded with future bars.
    [Fact]
    public void LastBarOnOrBeforeAndAsOfViewWithFutureBars()
    {
        // Bars fall on the 2nd, 4th and 8th, so indexes 0, 1 and 2 map to those days.
        var cdp = Bars((2, 10), (4, 11), (8, 12));
        // A date before the first bar gives -1.
        Assert.Equal(-1, cdp.FindIndexOfLastBarOnOrBefore(new DateTime(2024, 1, 1)));
        Assert.Equal(0, cdp.FindIndexOfLastBarOnOrBefore(new DateTime(2024, 1, 2)));
        // The 6th has no bar, so the answer is the bar on the 4th.
        Assert.Equal(1, cdp.FindIndexOfLastBarOnOrBefore(new DateTime(2024, 1, 6)));
        Assert.Equal(2, cdp.FindIndexOfLastBarOnOrBefore(new DateTime(2024, 2, 1)));
        // The static form works on the raw DATE array. 23:00 on the 7th still falls back to the
        // 4th.
        Assert.Equal(1, CommonDataProvider.FindLastIndexOnOrBefore(cdp["DATE"], new DateTime(2024, 1, 7, 23, 0, 0)));
        cdp = Bars((2, 10), (3, 11), (4, 12), (5, 13));
        // As-of index 1 plus one future bar gives three bars: indexes 0 to 2.
        var view = cdp.CreateAsOfView(1, 1);
        Assert.Equal(new[] { 10.0, 11, 12 }, view["CLOSE"]);
        // Indexes 0 to 2 plus three future slots make six. Only one real bar (close 13) lies
        // beyond index 2, so the last two slots hold NaN.
        var padded = cdp.CreateAsOfView(2, 3);
        Assert.Equal(6, padded.Count);
        Assert.Equal(new[] { 10.0, 11, 12, 13, double.NaN, double.NaN }, padded["CLOSE"]);
        // Future dates skip the weekend: Friday 5th is followed by Monday 8th and Tuesday 9th.
        Assert.Equal(new DateTime(2024, 1, 9), DateTime.FromOADate(padded["DATE"][5]));
        // With false, the last package is the last real bar, index 3, not a padded slot.
        Assert.Equal(3, padded.GetLastPackageIndex(false));
        Assert.Equal(13, padded.GetLastPackage(false).Close);
        // Index 4 is past the last of the four bars, so the view is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => cdp.CreateAsOfView(4, 0));
    }

    [Fact]
    public void MergeKeepsDatesOrderedAndNewerBarsWin()
    {
        // History has the 2nd, 4th and 8th. The merged set brings a new close for the 4th, plus
        // the 5th and 9th.
        var history = Bars((2, 10), (4, 11), (8, 12));
        history.Merge(Bars((4, 21), (5, 22), (9, 23)));
        Assert.Equal(new[] { 2, 4, 5, 8, 9 }, Array.ConvertAll(history["DATE"], d => DateTime.FromOADate(d).Day));
        // The 4th takes the incoming close 21 over 11, and the untouched 8th keeps 12.
        Assert.Equal(new[] { 10.0, 21, 22, 12, 23 }, history["CLOSE"]);
        // No adjustment is supplied, so ADJCLOSE matches CLOSE.
        Assert.Equal(history["CLOSE"], history["ADJCLOSE"]);
    }
}
