/*
 * Writes small per-symbol CSV price files into fresh folders under the test profile root, builds
 * selector settings over them and runs TaskDesignProcessor, checking which symbols each stage
 * keeps on each date. The first test chains a moving-average cross with TopN, then feeds those
 * series results back in with BottomN alone; the second checks that Alpha10 ranks only symbols
 * with enough history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalveVel.Business;
using JalveVel.Edge;
using JalveVel.Edge.DataProviders;
using JalveVel.Edge.Selectors;
using JalveVel.Edge.TechnicalAnalysis;
using Xunit;

namespace JalveVel.Tests;

public class ScanTests
{
    // Scan settings over a folder of per-symbol CSV files, read by the ASCII provider.
    static SelectorSettings ScanSettings(string folder, ICollection<string> symbols)
    {
        var csv = new ASCIIFilesPriceDataProvider { RootFolder = folder };
        csv.ApplyLayout(ASCIIFilesPriceDataProvider.InspectFolder(folder));
        csv.Initialize();
        // The same symbols feed both the in-memory list, which supplies the data manager, and the
        // run list.
        var list = new InMemorySymbolList(symbols.Select(s => new SymbolInfo(s)).ToList(), csv);
        return new SelectorSettings
        {
            RuntimeSymbols = new RuntimeSymbols { RunList = new HashSet<string>(symbols) },
            DataManager = list.GetDataManager(),
            PreSelectors = new List<SeriesSelector>(),
        };
    }

    // Weekday closes from Tue 2 Jan 2024. Close crossing above its 3-bar SMA: AAA, BBB and CCC on
    // 8 Jan (from 9 to 12, 11 and 10: +33%, +22%, +11%), DDD on 10 Jan (9 to 12).
    static readonly Dictionary<string, double[]> Closes = new()
    {
        ["AAA"] = new double[] { 10, 10, 10, 9, 12, 12, 12 },
        ["BBB"] = new double[] { 10, 10, 10, 9, 11, 11, 11 },
        ["CCC"] = new double[] { 10, 10, 10, 9, 10, 10, 10 },
        ["DDD"] = new double[] { 10, 10, 10, 10, 10, 9, 12 },
    };

    // The scan as ExcelReportsHelper.GetEvents runs it: series selector, then TopN(2) by 1-bar % gain.
    [Fact]
    public void MovingAverageCrossThenTopNPicksTheHandWorkedSymbols()
    {
        string folder = Path.Combine(TestProfile.Root, "scan-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (var kv in Closes)
        {
            var day = new DateTime(2024, 1, 2);
            var lines = new List<string> { "Date,Open,High,Low,Close,Volume" };
            foreach (double c in kv.Value)
            {
                // Open, high, low and close all equal the close and volume is fixed at 1000, so
                // only the closes drive the selectors.
                lines.Add($"{day:yyyy-MM-dd},{c},{c},{c},{c},1000");
                // Friday steps three days to Monday, so from Tue 2 Jan the seven bars fall on 2,
                // 3, 4, 5, 8, 9 and 10 Jan.
                day = day.AddDays(day.DayOfWeek == DayOfWeek.Friday ? 3 : 1);
            }
            File.WriteAllLines(Path.Combine(folder, kv.Key + ".csv"), lines);
        }
        var settings = ScanSettings(folder, Closes.Keys);
        // Fast period 1 compares each close with the 3-bar SMA: on 8 Jan AAA closes 12, above (10
        // + 9 + 12) / 3 = 10.33, after closing 9 below 9.67 the bar before.
        settings.BaseFilterPrototype = new MovingAverageCross { CrossDirection = MovingAverageCross.Cross.FromBelow, FastPeriod = 1, SlowPeriod = 3, MAType = MovingAverageType.SMA };
        settings.GroupFilterPrototype = new TopN { N = 2 };
        settings.SimulationDates = new SimulationDateCollection(new DateTime(2024, 1, 2), new DateTime(2024, 1, 10));
        var processor = new TaskDesignProcessor { SelectorSettings = settings };
        processor.TaskStart(null);

        // Renders each event date as MM-dd followed by its symbols, with dates separated by
        // semicolons, so one string checks both the dates and the picks.
        string Picks(EventDateCollection events) => string.Join("; ", events.Select(d => $"{d.Date:MM-dd}:" + string.Join(",", d.Select(e => e.Symbol))));
        Assert.Equal("01-08:AAA,BBB,CCC; 01-10:DDD", Picks(processor.SeriesResults));
        // TopN keeps the two largest gainers on 8 Jan, and DDD passes alone on 10 Jan.
        Assert.Equal("01-08:AAA,BBB; 01-10:DDD", Picks(processor.FinalResults));

        // With no series selector the group stage ranks the events handed in with the settings.
        settings.BaseFilterPrototype = null;
        settings.EventDateCollection = processor.SeriesResults;
        // BottomN of 1 keeps the smallest gainer on 8 Jan, CCC at +11%.
        settings.GroupFilterPrototype = new BottomN { N = 1 };
        var groupOnly = new TaskDesignProcessor { SelectorSettings = settings };
        groupOnly.TaskStart(null);
        Assert.Equal("01-08:CCC; 01-10:DDD", Picks(groupOnly.FinalResults));
    }

    // Alpha10 reads Close[10], so on 17 Jan a symbol needs 10 earlier bars: AAA has 11, BBB 10, CCC 9.
    [Fact]
    public void Alpha10RanksOnlySymbolsWithTenEarlierBars()
    {
        string folder = Path.Combine(TestProfile.Root, "alpha-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Sixteen calendar days from 2 Jan leave twelve weekdays, so days[11] is 17 Jan.
        var days = Enumerable.Range(0, 16).Select(i => new DateTime(2024, 1, 2).AddDays(i)).Where(d => d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday).ToList();
        string[] symbols = { "AAA", "BBB", "CCC" };
        // Symbol s skips the first s days, giving AAA 12 bars, BBB 11 and CCC 10, each closing 10
        // and then one higher per bar.
        for (int s = 0; s < 3; s++)
            File.WriteAllLines(Path.Combine(folder, symbols[s] + ".csv"), new[] { "Date,Open,High,Low,Close,Volume" }.Concat(days.Skip(s).Select((d, i) => $"{d:yyyy-MM-dd},{10 + i},{10 + i},{10 + i},{10 + i},1000")));
        var settings = ScanSettings(folder, symbols);
        settings.BaseFilterPrototype = new All();
        settings.GroupFilterPrototype = new Alpha10();
        settings.SimulationDates = new SimulationDateCollection(days[11], days[11]);
        var processor = new TaskDesignProcessor { SelectorSettings = settings };
        processor.TaskStart(null);
        // Sorting the picks checks which symbols are kept, not Alpha10's ranking order.
        Assert.Equal(new[] { "AAA", "BBB" }, processor.FinalResults.Single().Select(e => e.Symbol).OrderBy(x => x));
    }
}
