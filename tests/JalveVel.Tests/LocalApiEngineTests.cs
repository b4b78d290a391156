/*
 * Tests the local API behind the script editor: saving, validating, drafting, deleting and sharing
 * scripts, running a script's series over a CSV folder, and listing sources, catalogs and
 * dependency closures. The static constructor creates MyScripts.xml only if it is missing.
 * CsvFolder gives every series test the same ten AAA bars. Scripts saved here are looked up
 * through ChartScriptLibrary, and FML.ERROR marks a name that did not register.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalveVel.Controls.BarChart;
using JalveVel.Core;
using JalveVel.Edge.DataProviders;
using JalveVel.Edge.Scripting;
using JalveVel.Tasks;
using Xunit;

namespace JalveVel.Tests;

public class LocalApiEngineTests
{
    static LocalApiEngineTests()
    {
        Directory.CreateDirectory(PathResolver.UserChartScriptsDir);
        // An existing MyScripts.xml is kept, so scripts saved by earlier tests remain.
        if (File.Exists(PathResolver.MyScriptsXml)) return;
        var root = new FormulaSpace { Name = "FML" };
        root.AddFormulaSpace(new FormulaSpace("My"));
        root.Write(PathResolver.MyScriptsXml);
    }

    // A CSV folder with ten daily bars of AAA (close 10..19), read by the ASCII Files provider.
    static PriceDataProvider CsvFolder()
    {
        // A fixed folder; AAA.csv is rewritten on every call with the same ten rows.
        var dir = Path.Combine(TestProfile.Root, "csv");
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, "AAA.csv"), new[] { "Date,Open,High,Low,Close,Volume" }.Concat(Enumerable.Range(0, 10)
            .Select(i => $"{new DateTime(2024, 1, 1).AddDays(i):yyyy-MM-dd},{10 + i},{11 + i},{9 + i},{10 + i},100")));
        var csv = new ASCIIFilesPriceDataProvider { RootFolder = dir };
        csv.ApplyLayout(ASCIIFilesPriceDataProvider.InspectFolder(dir));
        // The layout is applied before Initialize, as in DataEngineTests.
        csv.Initialize();
        return csv;
    }

    [Fact]
    public void ScriptSeriesBucketsCoarserCyclesAndRefusesAnUnknownSymbol()
    {
        // With the final argument true, the save goes through directly.
        Assert.True(LocalApiEngine.SaveMyScript("Ser", "S: MA(C, 2)", "", true).Saved);
        // Weekly: the daily bars bucketed by week, each dated by its first bar.
        var w = LocalApiEngine.RunScriptSeries("My.Ser", "AAA", "Weekly", default, default, null, 0, true, false, CsvFolder(), false, false);
        Assert.Equal(new[] { new DateTime(2024, 1, 1), new DateTime(2024, 1, 8) }, w.Dates);
        // 1 January 2024 is a Monday. Week one holds closes 10 to 16 and ends at 16; week two
        // holds 17 to 19 and ends at 19. The two-bar average of the second week is (16 + 19) / 2 =
        // 17.5.
        Assert.Equal(17.5, w.Lines[0].Values[1]);
        Assert.Null(w.Lines[0].Segs);
        // ZZZ has no file in the folder, so the run throws NoDataException.
        Assert.Throws<NoDataException>(() => LocalApiEngine.RunScriptSeries("My.Ser", "ZZZ", "Daily", default, default, null, 0, true, true, CsvFolder(), false, false));
    }

    [Fact]
    public void MyScriptIsValidatedSavedConfirmedAndDeleted()
    {
        // The unclosed parenthesis fails validation, so nothing is saved or registered.
        var bad = LocalApiEngine.SaveMyScript("EdBad", "X: MA(C, 3", "", false);
        Assert.False(bad.Saved || bad.Validation.Ok);
        Assert.NotEmpty(bad.Validation.Diagnostics);
        Assert.IsType<FML.ERROR>(ChartScriptLibrary.GetFormulaByName("My.EdBad"));

        // Validation resolves N from the #PARAM line without saving.
        Assert.True(LocalApiEngine.ValidateScript("EdGood", "#PARAM N, 3, 1, 9\r\nM: MA(C, N)").Ok);
        Assert.True(LocalApiEngine.SaveMyScript("EdGood", "M: MA(C, 3)", "three-bar", false).Saved);
        Assert.IsNotType<FML.ERROR>(ChartScriptLibrary.GetFormulaByName("My.EdGood"));
        // With the final argument false, a second save of different source under an existing name
        // asks for confirmation, and the stored source stays the three-bar version.
        Assert.True(LocalApiEngine.SaveMyScript("EdGood", "M: MA(C, 4)", "", false).ConfirmRequired);
        Assert.Equal("M: MA(C, 3)", LocalApiEngine.GetScriptForEdit("My.EdGood").Source.Trim());

        Assert.Contains("deleted = True", LocalApiEngine.DeleteMyScript("EdGood").ToString());
        // The second delete finds nothing to remove.
        Assert.Contains("deleted = False", LocalApiEngine.DeleteMyScript("EdGood").ToString());
    }

    [Fact]
    public void DraftLoadsAheadUntilReleased()
    {
        // A draft loads under the My namespace without being saved.
        Assert.Contains("applied = True", LocalApiEngine.CompileDraftScript("Dft", "D: C * 2").ToString());
        Assert.IsNotType<FML.ERROR>(ChartScriptLibrary.GetFormulaByName("My.Dft"));
        Assert.Contains("released = True", LocalApiEngine.ReleaseDraftScript().ToString());
        Assert.IsType<FML.ERROR>(ChartScriptLibrary.GetFormulaByName("My.Dft"));
        // Releasing again finds no draft.
        Assert.Contains("released = False", LocalApiEngine.ReleaseDraftScript().ToString());
    }

    [Fact]
    public void SharedScriptIsSavedInspectedAndViewOnlyIsNotKept()
    {
        var saved = LocalApiEngine.SaveSharedScript("Trend", "T: MA(C, 2)", "Acme", false, "embed", "a1", "Ann", "p1");
        Assert.True(saved.Saved);
        // The same source and name again report Unchanged.
        Assert.True(LocalApiEngine.SaveSharedScript("Trend", "T: MA(C, 2)", "Acme", false, "embed", "a1", "Ann", "p1").Unchanged);
        // Different source under an existing name reports Exists.
        Assert.True(LocalApiEngine.SaveSharedScript("Trend", "T: MA(C, 5)", "Acme", false, "embed", "a1", "Ann", "p2").Exists);
        // Imported scripts are kept by reference: their source is not passed on.
        Assert.Throws<InvalidOperationException>(() => LocalApiEngine.GetScriptSource("Acme.Trend"));
        // The hash of the saved source is what InspectSharedScripts compares against.
        var hash = Business.ImportedScriptStore.HashSource("T: MA(C, 2)");
        var status = LocalApiEngine.InspectSharedScripts(new List<(string, string, string)> { ("Acme", "Trend", hash), ("Acme", "Gone", null) });
        // Installed and matching, because the hash is of the saved source; the unsaved "Gone" is
        // not installed.
        Assert.True(status[0].Installed && status[0].Matches);
        Assert.False(status[1].Installed);
        // The "view" mode is refused instead of keeping the script.
        Assert.Throws<InvalidOperationException>(() => LocalApiEngine.SaveSharedScript("Peek", "P: C", "Acme", false, "view", "a1", "Ann", "p3"));
        // Only Trend was imported, so exactly one is removed.
        Assert.Contains("removed = 1", LocalApiEngine.RemoveAllImportedScripts().ToString());
        Assert.IsType<FML.ERROR>(ChartScriptLibrary.GetFormulaByName("Acme.Trend"));
    }

    [Fact]
    public void LibraryCatalogAndSourceClosureFollowTheScripts()
    {
        // The script has a parameter defaulting to 3 and a MAIN pane, which the catalog entry
        // reflects.
        Assert.True(LocalApiEngine.SaveMyScript("Base", "#PARAM N, 3, 1, 9\r\n@PANE('MAIN')\r\nB: MA(C, N)", "", true).Saved);
        // Uses refers to My.Base and to My.Gone, which does not exist.
        Assert.True(LocalApiEngine.SaveMyScript("Uses", "U: FML('My.Base') + FML('My.Gone')", "", true).Saved);
        // At least two, not exactly two, because other tests save scripts to the same file.
        Assert.Contains(LocalApiEngine.GetScriptSources(), s => s.File == "MyScripts.xml" && s.ScriptCount >= 2);
        var entry = LocalApiEngine.GetScriptCatalog("MyScripts.xml").Single(e => e.FullName == "My.Base");
        Assert.Equal(("My.Base(3)", "MAIN"), (entry.DefaultRef, entry.Pane));
        // A name that climbs out of the scripts folder is refused.
        Assert.Throws<ArgumentException>(() => LocalApiEngine.GetScriptCatalog("../MyScripts.xml"));
        var closure = LocalApiEngine.GetScriptSourceClosure("My.Uses", false);
        // The closure lists the requested script first, then its dependency; the missing reference
        // is reported as unavailable.
        Assert.Equal(new[] { "Uses", "Base" }, closure.Scripts.Select(s => s.Name));
        Assert.Equal(new[] { "My.Gone" }, closure.Unavailable);
    }

    [Fact]
    public void FunctionCatalogListsBuiltInsWithCategories()
    {
        var ma = LocalApiEngine.GetFunctionCatalog().Single(f => f.Name == "MA");
        Assert.False(string.IsNullOrEmpty(ma.Category));
        // Built-ins come with a category and a signature text.
        Assert.Equal("MA(X,N)", ma.Signature);
    }

    [Theory]
    [InlineData("1bad", "X: C")]
    [InlineData("a b", "X: C")]
    [InlineData("NoSource", " ")]
    public void BadNamesAndMissingSourcesAreRefused(string name, string source)
    {
        // Each entry point (validate, save, draft and shared save) applies the same checks.
        Assert.Throws<InvalidOperationException>(() => LocalApiEngine.ValidateScript(name, source));
        Assert.Throws<InvalidOperationException>(() => LocalApiEngine.SaveMyScript(name, source, "", true));
        Assert.Throws<InvalidOperationException>(() => LocalApiEngine.CompileDraftScript(name, source));
        Assert.Throws<InvalidOperationException>(() => LocalApiEngine.SaveSharedScript(name, source, "Acme", true, "embed", null, null, null));
    }
}
