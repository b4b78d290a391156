using System;
using System.IO;
using System.Linq;
using JalveVel.Tasks;
using Xunit;

namespace JalveVel.Tests;

public class BreadthTests
{
    // The stand-in's plan: S&P 500 Current & Past constituents and $SPX from 2020 (full, trimmed to 2020);
    // $NDX without its watchlist (reduced); nothing for the Dow (none). No IBM/KO/GE, so depth comes from the benchmark.
    [Fact]
    public void EntitlementsGradeThePlanAndTheCardIsServedFromTheAccessibleStart()
    {
        string data = TestProfile.NorgateData;
        Directory.CreateDirectory(Path.Combine(data, "watchlists"));
        Directory.CreateDirectory(Path.Combine(data, "prices"));
        File.WriteAllLines(Path.Combine(data, "watchlists", "S&P 500 Current & Past.txt"), new[] { "AAA", "BBB" });
        foreach (var s in new[] { "$SPX", "$NDX" })
            File.WriteAllLines(Path.Combine(data, "prices", s + ".csv"), new[] { "2020-01-02,1,1,1,1,0", "2020-01-03,1,1,1,1,0" });
        string breadth = Path.Combine(TestProfile.StartServer(), "breadth");
        Directory.CreateDirectory(breadth);
        // The 2019-12-31 row lies before the 2020-01-02 accessible start, so the card check below
        // expects only the two 2020 dates.
        File.WriteAllLines(Path.Combine(breadth, "SP500.csv"), new[] { "Date,Advancers,Decliners,PctAbove50,PctAbove200",
            "2019-12-31,100,400,20,30", "2020-01-02,300,200,55,60", "2020-01-03,350,150,62.5,70" });

        var ent = LocalApiEngine.GetBreadthEntitlements(refresh: true);
        var sp = ent.Silos.Single(s => s.Index == "SP500");
        // ConstituentCount is 2, matching the watchlist's two symbols, AAA and BBB, and the
        // accessible start equals the first $SPX price date.
        Assert.Equal(("full", 2, new DateTime(2020, 1, 2)), (sp.Level, sp.ConstituentCount, sp.AccessibleFrom.Value));
        Assert.StartsWith("Pre-2020 depth requires Norgate Diamond", sp.Reason);
        Assert.Equal("reduced", ent.Silos.Single(s => s.Index == "NDX").Level);
        Assert.Equal("none", ent.Silos.Single(s => s.Index == "DJIA").Level);

        var card = LocalApiEngine.GetBreadthCard("sp500", includeNarrative: true, refresh: true);
        Assert.Equal(new[] { "2020-01-02", "2020-01-03" }, card.Card.Value.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("date").GetString()));
        Assert.Equal("SP500 on 2020-01-03: 350 advancers, 150 decliners; 62.5% above the 50-day and 70% above the 200-day average.", card.Narrative);
        // DJIA, graded none, throws InvalidOperationException, while FTSE throws
        // ArgumentException, a different exception type from the refused index.
        Assert.Throws<InvalidOperationException>(() => LocalApiEngine.GetBreadthCard("DJIA"));
        Assert.Throws<ArgumentException>(() => LocalApiEngine.GetBreadthCard("FTSE"));
    }

    // The headless export over the stand-in: the watchlist's symbols, kept on each date only while in the index
    // (ND.IS_INDEX_CONSTITUENT from the shipped NorgateDataScripts.xml, compiled by the shipped-scripts build step).
    [Fact]
    public void HeadlessExportWritesTheIndexMembersEventsPerDate()
    {
        string data = TestProfile.NorgateData;
        foreach (var d in new[] { "watchlists", "prices", "indices" }) Directory.CreateDirectory(Path.Combine(data, d));
        File.WriteAllLines(Path.Combine(data, "watchlists", "S&P 500 Current & Past.txt"), new[] { "AAA", "BBB" });
        // Only AAA is listed in the index file, so BBB, though it is in the watchlist, should
        // appear in no exported row.
        File.WriteAllLines(Path.Combine(data, "indices", "Breadth Index.txt"), new[] { "AAA" });
        foreach (var s in new[] { "AAA", "BBB" })
            File.WriteAllLines(Path.Combine(data, "prices", s + ".csv"), Enumerable.Range(0, 10).Select(i => $"{new DateTime(2024, 1, 1).AddDays(i):yyyy-MM-dd},1,2,1,{10 + i},100"));
        // The export needs the compiled scripts, so the compile must return 0 and its output
        // folder must be loaded into the plugin manager before the run.
        Assert.Equal(0, JalveVel.Business.ShippedScriptCompiler.RunFromCommandLine(new[] { "--compile-scripts", Path.Combine(AppContext.BaseDirectory, "Chart Scripts"), JalveVel.Core.PathResolver.ChartScriptCompiledDir }));
        JalveVel.Controls.BarChart.PluginManager.Instance.Load(JalveVel.Core.PathResolver.ChartScriptCompiledDir);

        string csv = BreadthHeadlessExport.Run("Breadth Index", "S&P 500 Current & Past", new DateTime(2024, 1, 5), new DateTime(2024, 1, 8), "CLOSE", "None", Path.Combine(data, "breadth.csv"));
        Assert.Equal(new[] { "Date,Symbol,CLOSE", "2024-01-05,AAA,14", "2024-01-06,AAA,15", "2024-01-07,AAA,16", "2024-01-08,AAA,17" }, File.ReadAllLines(csv));
        // A script name that does not exist makes the export throw instead of writing rows.
        Assert.Throws<InvalidOperationException>(() => BreadthHeadlessExport.Run("Breadth Index", "S&P 500 Current & Past", new DateTime(2024, 1, 5), new DateTime(2024, 1, 8), "NoSuchScript", "None", csv));
    }
}
