/*
 * Compiles chart scripts through the same save path the editor uses, runs them on eight daily
 * bars, and checks the outputs bar by bar. The static constructor rewrites MyScripts.xml with an
 * empty My namespace before any test. Save then parses, saves, compiles and loads a script and
 * fetches it by its My name. Bars builds the provider from the Close array, so every expected
 * value can be traced from those closes.
 */
using System;
using System.IO;
using System.Linq;
using JalveVel.Business;
using JalveVel.Controls.BarChart;
using JalveVel.Core;
using JalveVel.Edge.Scripting;
using JalveVel.Edge.Scripting.DataProvider;
using Xunit;

// Tests that set environment variables (LicensingTests, DataServerTests) race with the profile paths read here:
// on Mono setenv/getenv are not thread-safe, so test classes run one after another.

namespace JalveVel.Tests;

public class FormulaEngineTests
{
    /// <summary>
    /// The closes rise from 10 to 15 and then fall to 13 and 11, which the MA, IF and REF cases
    /// below rely on.
    /// </summary>
    static readonly double[] Close = { 10, 11, 12, 13, 14, 15, 13, 11 };

    /// <summary>
    /// Overwrites MyScripts.xml unconditionally, unlike LocalApiEngineTests, which keeps an
    /// existing file.
    /// </summary>
    static FormulaEngineTests()
    {
        Directory.CreateDirectory(PathResolver.UserChartScriptsDir);
        var root = new FormulaSpace { Name = "FML" };
        root.AddFormulaSpace(new FormulaSpace("My"));
        root.Write(PathResolver.MyScriptsXml);
    }

    static IDataProvider Bars()
    {
        var cdp = new CommonDataProvider(null);
        var dates = Close.Select((_, i) => new DateTime(2024, 1, 1).AddDays(i).ToOADate()).ToArray();
        // The arrays are open (close - 1), high, low, close, volume (close * 100) and dates. The
        // Ops test shows this: at bar 3, (C - O) * 3 / 2 - 1 = (13 - 12) * 1.5 - 1 = 0.5.
        cdp.LoadBinary(new[] { Close.Select(c => c - 1).ToArray(), Close, Close, Close, Close.Select(c => c * 100).ToArray(), dates });
        return cdp;
    }

    // The editor's save (LocalApiEngine.SaveMyScript after validation): parse, save into
    // MyScripts.xml, compile MyScripts_xml.dll, load it.
    static FormulaBase Save(string name, string source)
    {
        // A null result means the save succeeded; any returned value fails the test here.
        Assert.Null(AdHocScriptCompiler.SaveToMyScripts(ScriptTextParser.Parse(name, source, false)));
        PluginManager.LoadNow(PathResolver.MyScriptsDll);
        return ChartScriptLibrary.GetFormulaByName("My." + name);
    }

    [Fact]
    public void SavedScriptRunsOnBarsAndGivesTheMovingAverage()
    {
        // Brace, // and ' comments are all accepted in the source. Bar 2 averages 10, 11, 12 to
        // 11, and bar 7 averages 15, 13, 11 to 13.
        var ma = Save("Avg", "{ a 3-bar average }\r\nMA3 : ma(c, 3);  // the line\r\n' done").Run(Bars())["MA3"];
        // Bar 1 has only two closes, too few for a three-bar average.
        Assert.True(double.IsNaN(ma[1]));
        Assert.Equal(new[] { 11.0, 12, 13, 14, 14, 13 }, ma.Data.Skip(2));
    }

    [Fact]
    public void SecurityViolationsFailCompilationAndRegisterNothing()
    {
        var unsafeScript = AdHocScriptCompiler.Compile(ScriptTextParser.Parse("Sneaky", "X: System.Environment.ProcessorCount", true));
        Assert.Contains("System.Environment.ProcessorCount", unsafeScript.SecurityViolations);
        Assert.Null(unsafeScript.CompiledAssembly);
        Assert.False(unsafeScript.Success);
        // The script is refused, so its name resolves to the error formula.
        Assert.IsType<FML.ERROR>(ChartScriptLibrary.GetFormulaByName("MY.Sneaky"));
    }

    [Fact]
    public void UnknownNameGivesErrorScript()
    {
        var error = ChartScriptLibrary.GetFormulaByName("NoSuchScript");
        Assert.IsType<FML.ERROR>(error);
        // The error formula's first output names the missing script.
        Assert.Equal("Undefined chart script \"NoSuchScript\"", error.Run(Bars())[0].Name);
    }

    [Fact]
    public void ParamDefaultsAndNamedParamsChangeTheResult()
    {
        var fb = Save("Len", "#PARAM N, 2, 1, 50\r\nM: MA(C, n)");
        // The default N = 2 averages bars 4 and 5: (14 + 15) / 2 = 14.5. The lower-case n in the
        // source refers to N.
        Assert.Equal(14.5, fb.Run(Bars())["M"][5]);
        // The reference "(3)[M]" sets N to 3 and selects output M: (13 + 14 + 15) / 3 = 14.
        Assert.Equal(14.0, ChartScriptLibrary.GetFormulaByName("My.Len(3)[M]").GetFormulaData(Bars(), "My.Len(3)[M]")[5]);
    }

    [Fact]
    public void OperatorsAndIfWorkBarByBar()
    {
        // Volume is close * 100, so V >= 1100 holds from close 11 up. UP is true on bars 1 to 5: a
        // rise on at least 1100 volume.
        var pkg = Save("Ops", "UP := C > REF(C, 1) AND V >= 1100;\r\nSIG: IF(UP, SERIES(1), 0); D: (C - O) * 3 / 2 - 1\r\nE: IF(C <> 13 OR NOT(UP), C, -C)").Run(Bars());
        Assert.Equal(new double[] { 0, 1, 1, 1, 1, 1, 0, 0 }, pkg["SIG"].Data);
        Assert.Equal(0.5, pkg["D"][3]);
        // Only bar 3 has C = 13 and UP true, so only it is negated. Bar 6 also closes at 13 but is
        // not UP.
        Assert.Equal(new double[] { 10, 11, 12, -13, 14, 15, 13, 11 }, pkg["E"].Data);
    }
}
