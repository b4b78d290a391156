using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalveVel.Business;
using JalveVel.Controls.BarChart;
using JalveVel.Core;
using JalveVel.Edge;
using JalveVel.Edge.DataProviders;
using JalveVel.Edge.Scripting;
using JalveVel.Reports;
using JalveVel.Tasks;
using Xunit;

namespace JalveVel.Tests;

public class ReportsTests
{
    // Weekday closes from 2 Jan 2024. Entry when the close crosses above 9.5, exit when it falls:
    // in at 10 on 4 Jan, out at 12 on 9 Jan (+2 x 1000 shares); in at 10 on 12 Jan, out at 9 on
    // 15 Jan (-1 x 1000 shares).
    static readonly double[] Aaa = { 8, 9, 10, 11, 12.5, 12, 9, 8, 10, 9, 9.2 };
    static readonly string Folder = Path.Combine(Path.GetTempPath(), "ReportsTests" + Guid.NewGuid().ToString("N"));

    static ReportsTests()
    {
        if (!File.Exists(PathResolver.MyScriptsXml))
        {
            Directory.CreateDirectory(PathResolver.UserChartScriptsDir);
            var root = new FormulaSpace { Name = "FML" };
            root.AddFormulaSpace(new FormulaSpace("My"));
            root.Write(PathResolver.MyScriptsXml);
        }
        foreach (var (name, source) in new[] { ("RtEntry", "EVENT: CROSS(C, 9.5);"), ("RtExit", "EVENT: C < REF(C, 1);"), ("RtMarketOk", "OK: C > 0;"), ("RtRank", "R: C / REF(C, 1) - 1;") })
            Assert.Null(AdHocScriptCompiler.SaveToMyScripts(ScriptTextParser.Parse(name, source, false)));
        PluginManager.LoadNow(PathResolver.MyScriptsDll);
        Directory.CreateDirectory(Folder);
        WriteBars("AAA", Aaa);
        WriteBars("BBB", Aaa.Select(_ => 20.0).ToArray());
        WriteBars("CCC", new double[] { 1, 1, 1, 1, 0, 0, 1, 1, 1, 1, 1 });   // the market is not OK on 8 and 9 Jan
        DeploymentHelper.DeployShippedStarterFiles();
    }

    static void WriteBars(string symbol, double[] closes, string folder = null, DateTime? start = null)
    {
        var day = start ?? new DateTime(2024, 1, 2);
        var lines = new List<string> { "Date,Open,High,Low,Close,Volume" };
        foreach (double c in closes)
        {
            lines.Add($"{day:yyyy-MM-dd},{c},{c},{c},{c},1000");
            day = day.AddDays(day.DayOfWeek == DayOfWeek.Friday ? 3 : 1);
        }
        Directory.CreateDirectory(folder ??= Folder);
        File.WriteAllLines(Path.Combine(folder, symbol + ".csv"), lines);
    }

    static SymbolList Symbols()
    {
        var csv = new ASCIIFilesPriceDataProvider { RootFolder = Folder };
        csv.ApplyLayout(ASCIIFilesPriceDataProvider.InspectFolder(Folder));
        csv.Initialize();
        return new InMemorySymbolList(new List<SymbolInfo> { new SymbolInfo("AAA"), new SymbolInfo("BBB") }, csv);
    }

    static TradeSimulationSettings Settings() => new TradeSimulationSettings
    {
        EntryScript = "My.RtEntry", ExitScript = "My.RtExit", ExitType = TradeExitCondition.ExitEvents,
        UseSimulationDates = true, SimulationStartDate = new DateTime(2024, 1, 2), SimulationEndDate = new DateTime(2024, 1, 16),
    };

    // LocalApiEngine.RunBacktest of the RtEntry/RtExit scripts over the CSV folder as the "ASCII Files" provider.
    static LocalApiEngine.BacktestResult Backtest(LocalApiEngine.BacktestSpec spec)
    {
        var csv = (ASCIIFilesPriceDataProvider)Providers.GetDataProviderByGlobalName("ASCII Files");
        csv.RootFolder = Folder;
        csv.ApplyLayout(ASCIIFilesPriceDataProvider.InspectFolder(Folder));
        csv.Initialize();
        spec.EntryScript = "My.RtEntry";
        spec.ExitScript = "My.RtExit";
        spec.Provider = "ASCII Files";
        return LocalApiEngine.RunBacktest(spec);
    }

    // LocalApiEngine.RunBacktest over the CSV folder as the "ASCII Files" provider: the summary is
    // read back from the trade summary workbook. Equity peaks at 102500 on 8 Jan and ends at 101000.
    [Fact]
    public void BacktestSummaryMatchesTheHandWorkedTrades()
    {
        var result = Backtest(new LocalApiEngine.BacktestSpec { Symbols = new List<string> { "AAA", "BBB" }, From = new DateTime(2024, 1, 2), To = new DateTime(2024, 1, 16) });
        Assert.Equal(2.0, result.Summary["tradeCount"]);
        Assert.Equal(1000.0, result.Summary["netProfit"]);
        Assert.Equal(50.0, result.Summary["winRatePct"]);
        Assert.Equal(101000.0, result.Summary["equityEnd"]);
        Assert.Equal(1500.0, result.Summary["maxDrawdownDollars"]);
        Assert.Equal(-1.4634, result.Summary["maxDrawdownPct"]);
        Assert.Equal("My.RtExit", result.EffectiveSettings["ExitScript"]);

        // Settings read the same under a comma-decimal culture: with no exit events, a 7.5% stop (9.25)
        // takes both AAA trades out at 9, on 10 and 15 Jan (-1 x 1000 shares each).
        var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try { result = Backtest(new LocalApiEngine.BacktestSpec { Symbols = new List<string> { "AAA" }, From = new DateTime(2024, 1, 2), To = new DateTime(2024, 1, 16), Settings = "ExitType=FixedHoldPeriod\nHoldPeriod=20\nUsePercentageStopLoss=True\nPercentageStop=7.5" }); }
        finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
        Assert.Equal(-2000.0, result.Summary["netProfit"]);
    }

    // Over a year end, weekday closes from 26 Dec 2023 (1000 shares a trade, equity 100000): in at
    // 10 on 27 Dec, 12 on 28 Dec (102000), out at 11 on 29 Dec (101000); in at 10 on 2 Jan, 10.5 on
    // 3 Jan (101500), out at 10.1 on 4 Jan (101100); in at 10 on 1 Feb, out at 9.5 on 2 Feb (100600).
    [Fact]
    public void BacktestPeriodPerformanceFollowsTheDailyEquity()
    {
        WriteBars("YYY", new[] { 9, 10, 12, 11, 9, 10, 10.5, 10.1 }.Concat(Enumerable.Repeat(9.0, 19)).Concat(new[] { 10, 9.5 }).ToArray(), start: new DateTime(2023, 12, 26));
        var result = Backtest(new LocalApiEngine.BacktestSpec { Symbols = new List<string> { "YYY" }, From = new DateTime(2023, 12, 26), To = new DateTime(2024, 2, 2), IncludeMonthly = true });
        Assert.Equal(new[] { "2023", "2024" }, result.AnnualPerformance.Select(p => p.Period));
        Assert.Equal(new[] { 1, (100600 / 101000.0 - 1) * 100 }.Select(v => Math.Round(v, 4)), result.AnnualPerformance.Select(p => p.TotalReturnPct));
        Assert.Equal(-900 / 101500.0 * 100, result.AnnualPerformance[1].MaxDrawdownPct, 4);   // 3 Jan's 101500 to 2 Feb's 100600
        Assert.Equal(new[] { "2023-12", "2024-01", "2024-02" }, result.MonthlyPerformance.Select(p => p.Period));
        Assert.Equal(new[] { 1, (101100 / 101000.0 - 1) * 100, (100600 / 101100.0 - 1) * 100 }.Select(v => Math.Round(v, 4)), result.MonthlyPerformance.Select(p => p.TotalReturnPct));
        Assert.Equal(new[] { -1000 / 102000.0 * 100, -400 / 101500.0 * 100, -500 / 101100.0 * 100 }.Select(v => Math.Round(v, 4)), result.MonthlyPerformance.Select(p => p.MaxDrawdownPct));
        var names = RunResultStore.GetManifest(result.RunId).Artifacts.Select(a => a.Name).ToList();
        Assert.Contains("annualPerformance", names);
        Assert.Contains("monthlyPerformance", names);
    }

    // A trade list without high/low marks (HighestHigh 0) is summed from its closed trades: cash
    // and equity run on from the starting equity, +50 on 9 Jan and +30 on 10 Jan.
    [Fact]
    public void ClosedTradesOnlyCashAndEquityRunOnFromTheStartingEquity()
    {
        var simulation = new TradeSimulationStrategy();
        simulation.TradeSimulationSettings.StartingEquity = 1000;
        var equity = new DailyEquityStrategy(simulation);
        TradeListItem Trade(int entryDay, double pl) => new() { EntryDate = new DateTime(2024, 1, entryDay), ExitDate = new DateTime(2024, 1, entryDay + 1), PL = pl };
        simulation.TradeList = new List<TradeListItem> { Trade(8, 50), Trade(9, 30) };
        var rows = equity.Results.Rows.Cast<System.Data.DataRow>().ToList();
        Assert.Equal(new[] { 1000.0, 1050, 1080 }, rows.Select(r => (double)r["Cash Close"]));
        Assert.Equal(new[] { 1000.0, 1000, 1050 }, rows.Select(r => (double)r["Cash Open"]));
        Assert.Equal(new[] { 1000.0, 1050, 1080 }, rows.Select(r => (double)r["Equity Close"]));
    }

    // Ranked by 1-day momentum from Norgate's bars (2 to 5 Jan); NONE has no bars and no rank. 2/3 and
    // -1/3 as computed lie just under their 15-digit text. Percent rank = values below / (5 - 1):
    //   3 Jan: AAA 5/3-1 = 2/3 > CCC .25 > EEE .1 > DDD -.1 > BBB 2/3-1 = -1/3  ->  1, .75, .5, .25, 0
    //   4 Jan: BBB .5 > CCC .2 > DDD 0 > EEE -1/11 > AAA -.2                    ->  1, .75, .5, .25, 0
    //   5 Jan: DDD 1/3 > AAA .25 > CCC 0 = EEE 0 > BBB -1/3                     ->  1, .75, .25, .25, 0
    // From 100 on 3 Jan, each band holds the members of the day before: R80-100 AAA then BBB,
    // 100 x .8 x 2/3; R0-20 BBB then AAA, 100 x 1.5 x 1.25.
    [Fact]
    public void RankIndexRotatesMembersByTheirPriorDayRank()
    {
        string prices = Path.Combine(TestProfile.NorgateData, "prices");
        WriteBars("AAA", new double[] { 3, 5, 4, 5 }, prices);
        WriteBars("BBB", new double[] { 3, 2, 3, 2 }, prices);
        WriteBars("CCC", new double[] { 4, 5, 6, 6 }, prices);
        WriteBars("DDD", new double[] { 10, 9, 9, 12 }, prices);
        WriteBars("EEE", new double[] { 10, 11, 10, 10 }, prices);
        var result = LocalApiEngine.RunRankIndex(new LocalApiEngine.RankIndexSpec { RankScript = "My.RtRank",
            Symbols = new List<string> { "AAA", "BBB", "CCC", "DDD", "EEE", "NONE" }, From = new DateTime(2024, 1, 3), To = new DateTime(2024, 1, 5) });
        Assert.Equal(new Dictionary<string, double?> { ["DDD"] = 1, ["AAA"] = .75, ["CCC"] = .25, ["EEE"] = .25, ["BBB"] = 0, ["NONE"] = null },
            result.TopRanked.ToDictionary(r => r.Symbol, r => r.Rank));
        Assert.Equal(100.0 * .8 * 2 / 3, result.IndexEndValues["R80-100"], 4);   // read back to 4 places
        Assert.Equal(100.0 * 1.5 * 1.25, result.IndexEndValues["R0-20"], 4);
    }

    // The trades' returns are +20% and -10%. A report saved in the user-reports folder can be
    // named by its bare file name.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void MonteCarloResamplesTheSavedTradeList(bool bareName)
    {
        var task = new TaskTradeSimulation(Settings()) { SymbolList = Symbols(), InputReportFolder = bareName ? null : Folder };
        task.TaskStart(null);
        var mc = LocalApiEngine.RunMonteCarlo(new LocalApiEngine.MonteCarloSpec { TradeSimFile = bareName ? Path.GetFileName(task.ReportFilename) : task.ReportFilename, NumSimulations = 100 });
        Assert.Equal(2, mc.TradeCount);
        Assert.Equal(5.0, mc.SourceAvgReturnPct, 6);
        Assert.Equal(50.0, mc.SourceWinRatePct, 6);
        Assert.InRange(mc.Fractions.Single().ProbLossPct, 1, 99);
    }

    // The board's template run (RunTemplateValues): script column from the CLOSE script, then the
    // template's own formula column filled down and calculated.
    [Fact]
    public void BoardTemplateRunComputesTheCalculatedColumn()
    {
        // The engine start: shipped scripts compiled and loaded.
        Assert.Equal(0, ShippedScriptCompiler.RunFromCommandLine(new[] { "--compile-scripts", Path.Combine(AppContext.BaseDirectory, "Chart Scripts"), PathResolver.ChartScriptCompiledDir }));
        PluginManager.Instance.Load(PathResolver.ChartScriptCompiledDir);
        var workbook = ExcelReportsHelper.GetReadOnlyWorkbook(Path.Combine(PathResolver.SystemExcelTemplatesDir, "StarterLastBarTemplate.xlsx"));
        Assert.Contains(ExcelReportsHelper.GetTemplateType(workbook), LocalApiEngine.LastBarEventsFamily);
        var symbols = Symbols();
        var task = new ExcelLastBarEventsTask(workbook) { SymbolList = symbols, InputInclusionSymbols = symbols.GetSelectedSymbols(), SaveReportFile = false };
        task.TaskStart(null);
        workbook.WorkbookSet.Calculate();
        var sheet = ValuesSheetReader.Read(ValuesSheetReader.FindDataSheet(workbook));
        var aaa = sheet.Rows.Single(r => r.Symbol == "AAA");
        Assert.Equal(new DateTime(2024, 1, 16), aaa.Date);
        Assert.Equal(9.2, (double)aaa.Values["Close"], 6);
        Assert.Equal(18.4, (double)aaa.Values["Close x 2"], 6);
        Assert.Equal(40.0, (double)sheet.Rows.Single(r => r.Symbol == "BBB").Values["Close x 2"], 6);
        Assert.True(sheet.Columns.Single(c => c.Header == "Close x 2").IsCalculated);
    }

    static SpreadsheetGear.IWorkbook Simulate(Action<TradeSimulationSettings> change)
    {
        var settings = Settings();
        change(settings);
        var task = new TaskTradeSimulation(settings) { SymbolList = Symbols(), SaveToFile = false };
        task.TaskStart(null);
        return task.ReportWorkbook;
    }

    // Without the exit script (hold 100 bars), the first trade (in at 10 on 4 Jan, high 12.5 on
    // 8 Jan) leaves on the bar its stop is crossed.
    [Theory]
    [InlineData("percent", 11)]   // 15% under the entry: 8.5, crossed by the close of 8
    [InlineData("trailing", 10)]  // 20% under the highest high: 10, crossed by the close of 9
    [InlineData("profit", 8)]     // 20% over the entry: 12, reached by 12.5
    public void StopsExitOnTheBarTheyAreCrossed(string stop, int exitDay)
    {
        var workbook = Simulate(s =>
        {
            s.ExitType = TradeExitCondition.FixedHoldPeriod; s.HoldPeriod = 100; s.ExitScript = "";
            s.UsePercentageStopLoss = stop == "percent"; s.PercentageStop = 15;
            s.UseTrailingHighStopLoss = stop == "trailing"; s.TrailingHighPercentage = 20;
            s.UseProfitPercentageStop = stop == "profit"; s.ProfitPercentageStop = 20;
        });
        var list = workbook.Worksheets["Trade List"];
        var data = ExcelReportsHelper.GetWorksheetDataRange(list);
        double exit = (double)list.Cells[data.Row, ExcelReportsHelper.GetColNumReferredToByName(list, "TL_HDR_EXITDATE")].Value;
        Assert.Equal(new DateTime(2024, 1, exitDay), workbook.NumberToDateTime(exit));
    }

    [Theory]
    [InlineData("shares", 2, 100.0)]      // 100 shares a trade: +2 and -1 a share
    [InlineData("cash", 0, 0.0)]          // 10000 a trade does not fit in 5000 of available equity
    [InlineData("positions", 2, 1000.0)]  // one position at a time is enough for these trades
    [InlineData("scale-in", 2, 495.0)]    // 10% of 100000, then of 101000, at 50% scale-in: 500 x 2 - 505 x 1
    public void PositionSizingAndLimits(string rule, int trades, double netProfit)
    {
        var workbook = Simulate(s =>
        {
            if (rule == "shares") { s.UseDollarsPerTrade = false; s.UseSharesPerTrade = true; s.SharesPerTrade = 100; }
            if (rule == "cash") { s.StartingEquity = 5000; s.UseOnlyAvailableEquity = true; }
            if (rule == "positions") { s.UseMaxOpenPostions = true; s.MaxPositions = 1; }
            if (rule == "scale-in") { s.UseDollarsPerTrade = false; s.UsePctEquityPerTrade = true; s.PctEquityPerTrade = 10; s.ScaleInDuplicates = true; }
        });
        var summary = new TSSummaryWrapper(workbook.Worksheets["Trade Summary"]);
        Assert.Equal((double)trades, summary.TradeCountAll.Value);
        Assert.Equal(netProfit, (double)summary.NetProfit.Value, 6);
    }

    // Held to the last bar (16 Jan, 9.2): in at 10 on 4 Jan, out at 12.5 when the market turns
    // not OK on 8 Jan; re-entered with the 12500 exited at 9 (1388 shares) on 10 Jan when it is
    // OK again, or not; the 12 Jan entry at 10 is taken either way.
    [Theory]
    [InlineData(RiskOffReentryMode.ReenterExitedPositions, 3, 2500 + 1388 * 0.2 - 800)]
    [InlineData(RiskOffReentryMode.WaitForNewEntry, 2, 2500 - 800.0)]
    public void RiskOffExitsAndReenters(RiskOffReentryMode mode, int trades, double netProfit)
    {
        var workbook = Simulate(s =>
        {
            s.ExitType = TradeExitCondition.FixedHoldPeriod; s.HoldPeriod = 100; s.ExitScript = "";
            s.UseRiskOffRule = true;
            s.RiskOffSettings = new RiskOffSettings { Enabled = true, ScriptName = "My.RtMarketOk", TriggerSymbol = "CCC", ReentryMode = mode };
        });
        var summary = new TSSummaryWrapper(workbook.Worksheets["Trade Summary"]);
        var list = workbook.Worksheets["Trade List"];
        var data = ExcelReportsHelper.GetWorksheetDataRange(list);
        Assert.Equal((double)trades, summary.TradeCountAll.Value);
        Assert.Equal(netProfit, (double)summary.NetProfit.Value, 6);
        Assert.Equal("Market Timing Exit", list.Cells[data.Row, ExcelReportsHelper.GetColNumReferredToByName(list, "TL_HDR_EXITREASON")].Text);
    }
}
