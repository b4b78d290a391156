namespace JalveVel.Tasks;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TicTacTec.TA.Library;
using JalveVel.Business;
using JalveVel.Controls.BarChart;
using JalveVel.Core;
using JalveVel.Edge;
using JalveVel.Edge.DataProviders;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.Edge.Selectors;
using Serilog;

/// <summary>
/// Batch driver for the breadth report: runs a backtest <see cref="TaskSeriesScan"/> with the
/// Norgate Data provider and writes the scanner's OutputEvents to a CSV file. No GUI.
/// </summary>
public static class BreadthHeadlessExport
{
    /// <summary>
    /// Set only after BootstrapCore finishes, so an exception there leaves it false and the next
    /// call retries the whole setup.
    /// </summary>
    private static bool _bootstrapped;
    private static readonly object _bootstrapLock = new();
    private const string NorgateUnavailable = "Norgate Data Updater (NDU) not available — install NDU and update its local DB on this host.";

    /// <summary>
    /// One-time engine bootstrap so the backtest path works inside a standalone process.
    /// Idempotent. Call once before Run().
    /// </summary>
    public static void Bootstrap(bool requireNorgate = true)
    {
        // Serialised — only the first caller actually runs the setup.
        lock (_bootstrapLock)
        {
            if (_bootstrapped)
            {
                // An earlier bootstrap that went without Norgate (the local API engine's) does not
                // answer for a caller that requires it.
                if (requireNorgate && !NorgateApiAssemblyResolve.IsNorgateDataApiAvailable) throw new InvalidOperationException(NorgateUnavailable);
                return;
            }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            BootstrapCore(requireNorgate);
            // Warn if the cold start crosses 2s.
            Serilog.Log.Write(
                sw.ElapsedMilliseconds > 2000
                    ? Serilog.Events.LogEventLevel.Warning
                    : Serilog.Events.LogEventLevel.Information,
                "Bootstrap: engine ready in {Ms} ms",
                sw.ElapsedMilliseconds);
        }
    }

    private static void BootstrapCore(bool requireNorgate)
    {
        // Repeats the guard from Bootstrap because MarkBootstrappedByHost can set the flag without
        // taking the lock.
        if (_bootstrapped) return;

        // 0. Norgate is optional unless the caller requires it.
        if (NorgateApiAssemblyResolve.IsNorgateDataApiAvailable)
        {
            NorgateApiAssemblyResolve.LoadUnresolvedAssemblies();
            EngineHost.IsNorgateAPIAvailable = true;
        }
        else if (requireNorgate)
        {
            throw new InvalidOperationException(NorgateUnavailable);
        }
        else
        {
            Log.Information("Bootstrap: Norgate unavailable — engine will serve the host's configured providers only");
        }

        // 0b. The starter files (Excel templates) the reports and boards open.
        DeploymentHelper.DeployUserStarterFiles();

        // 1. TA-Lib compatibility.
        TicTacTec.TA.Library.Core.SetCompatibility(TicTacTec.TA.Library.Core.Compatibility.Metastock);

        // 2. Ensure the compiled-script output dir exists.
        if (!Directory.Exists(PathResolver.ChartScriptCompiledDir))
            Directory.CreateDirectory(PathResolver.ChartScriptCompiledDir);

        // 3. MyScripts.xml — recompile when the DLL is missing, older than the XML, or out of date.
        if (File.Exists(PathResolver.MyScriptsXml))
        {
            // Any one of the three conditions forces a rebuild; IsCurrent covers cases the
            // timestamps miss, such as a DLL newer than the XML but built from other content.
            bool recompile =
                !File.Exists(PathResolver.MyScriptsDll) ||
                File.GetLastWriteTimeUtc(PathResolver.MyScriptsXml) > File.GetLastWriteTimeUtc(PathResolver.MyScriptsDll) ||
                !Business.ChartScriptRebuildScanner.IsCurrent(PathResolver.MyScriptsXml, PathResolver.MyScriptsDll);
            if (recompile)
                RecompileScriptXml(PathResolver.MyScriptsXml, PathResolver.MyScriptsDll);
        }

        // 3b. Recompile any user script xml that is newer than its compiled "<name>_xml.dll".
        foreach (var dll in Directory.GetFiles(PathResolver.ChartScriptCompiledDir, "*_xml.dll"))
        {
            var dllName = Path.GetFileNameWithoutExtension(dll);
            // MyScripts is handled by the stricter check above, so it is skipped here to avoid
            // compiling it twice.
            if (dllName.Equals("MyScripts_xml", StringComparison.OrdinalIgnoreCase)) continue;
            // xml name = DLL name minus the "_xml" suffix.
            var xml = Path.Combine(PathResolver.UserChartScriptsDir, dllName[..^"_xml".Length] + ".xml");
            if (!File.Exists(xml)) continue;
            // Only a strictly newer XML triggers a rebuild; equal timestamps keep the existing
            // DLL.
            if (File.GetLastWriteTimeUtc(xml) <= File.GetLastWriteTimeUtc(dll)) continue;

            RecompileScriptXml(xml, dll);
        }

        // 4. Load the compiled formula DLLs.
        PluginManager.Instance.Load(PathResolver.ChartScriptCompiledDir);

        // Plugins must load after every recompile, or a rebuilt DLL would not be picked up until a
        // later process.
        _bootstrapped = true;
    }

    private static void RecompileScriptXml(string xmlPath, string dllPath)
    {
        // Compile() throws when the DLL is locked by another process; keep the existing DLL then.
        try
        {
            var formulaSpace = FormulaSpace.Read(xmlPath);
            // A null read leaves both the DLL and the recorded compile state untouched.
            if (formulaSpace == null) return;
            formulaSpace.Compile(dllPath);
            // Recorded only after Compile succeeds, so a failed compile is tried again on the next
            // bootstrap.
            Business.ChartScriptRebuildScanner.RecordCompiled(xmlPath);
            Log.Information("BreadthHeadlessExport: recompiled {0} -> {1}", xmlPath, dllPath);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "BreadthHeadlessExport: recompile of {0} skipped (locked by another JalveVel process?) — loading the existing DLL", xmlPath);
        }
    }

    /// <summary>
    /// For a host that has already done this setup itself; it skips Norgate loading, recompiles and
    /// plugin loading entirely.
    /// </summary>
    public static void MarkBootstrappedByHost()
    {
        _bootstrapped = true;
    }

    /// <summary>
    /// Run the breadth scan headless for a specific index.
    /// Returns the path of the generated CSV.
    /// </summary>
    /// <param name="indexName">
    ///     Norgate index name, used as the argument to <c>ND.IS_INDEX_CONSTITUENT(...)</c>.
    /// </param>
    /// <param name="watchlistName">
    ///     Norgate watchlist name whose symbols form the scanned universe.
    /// </param>
    public static string Run(
        string indexName,
        string watchlistName,
        DateTime from,
        DateTime to,
        string entryScript,
        string adjustment,
        string outputCsvPath,
        IProgress<TaskProgressData>? progress = null)
    {
        // Bootstrap is idempotent — Norgate is required here.
        Bootstrap(requireNorgate: true);

        // Preflight: fail fast on an entry script or constituency predicate that won't resolve.
        AssertScriptResolves(entryScript);
        // Checked before any data loads, so a bad index name fails at once instead of after symbol
        // loading.
        AssertScriptResolves($"ND.IS_INDEX_CONSTITUENT({indexName})");

        // The direct cast throws InvalidCastException if the provider registered under this name
        // is of another type.
        var norgateProvider = (NorgatePriceDataProvider)Providers.GetDataProviderByGlobalName("Norgate Data");
        norgateProvider.Initialize();
        norgateProvider.AdjustmentTypeString = adjustment;

        // The watchlist fixes the symbol universe; the per-date index test below then narrows it
        // on each date.
        var symbolInfos = new NorgateApiHelper().GetSymbolInfos(watchlistName);
        var runtimeSymbols = new RuntimeSymbols { RunList = new HashSet<string>(symbolInfos.Select(si => si.Symbol)) };

        // Symbols load 252 extra leading bars before from, so indicators are warmed up by the
        // first simulated date.
        var settings = new SelectorSettings
        {
            BaseFilterPrototype = new ChartScriptSelector { ScanFormulaString = entryScript },
            GroupFilterPrototype = null,
            RuntimeSymbols = runtimeSymbols,
            SimulationDates = new SimulationDateCollection(from, to),
            SymbolLoadDates = new SimulationDateCollection(from, to, 252),
            ForceRun = true,
        };

        // Preselect: per-date index membership.
        settings.PreSelectors = new List<SeriesSelector>
        {
            new ChartScriptSelector { ScanFormulaString = $"ND.IS_INDEX_CONSTITUENT({indexName})" }
        };

        // The load window must match SymbolLoadDates, not SimulationDates, or the warm-up bars
        // would be missing.
        JalveVel.Edge.Scripting.DataProvider.DataManagerBase dataManager = norgateProvider.DataManager;
        dataManager.StartTime = settings.SymbolLoadDates.First;
        dataManager.EndTime   = settings.SymbolLoadDates.Last;
        dataManager.IsDataProviderCachingEnabled = true;
        dataManager.IsBarSeriesCachingEnabled = true;
        settings.DataManager = dataManager;

        // Clear cached study results so each backtest computes cold.
        StudyResultsCacheManager.Instance.ClearCachedResults();
        JalveVel.Edge.Scripting.DataProvider.DataManagerFactory.Instance.ClearCache();

        var scanner = new TaskSeriesScan(settings);
        // Runs synchronously; OutputEvents is read only after the scan returns.
        scanner.TaskStart(progress);

        var edc = scanner.OutputEvents;
        WriteCsv(edc, outputCsvPath);
        Log.Information("BreadthHeadlessExport: {0} -> {1} ({2} dates)",
            indexName, outputCsvPath, edc.Count);
        return outputCsvPath;
    }

    /// <summary>
    /// Throws if <paramref name="scriptRef"/> is not a loaded script. ChartScriptLibrary.GetFormulaByName
    /// returns null for an unknown name and an FML.ERROR placeholder when a formula fails to compile.
    /// </summary>
    private static void AssertScriptResolves(string scriptRef)
    {
        var formula = JalveVel.Edge.Scripting.ChartScriptLibrary.GetFormulaByName(scriptRef);
        // The object cast allows the type test whatever static type GetFormulaByName declares.
        if (formula == null || (object)formula is FML.ERROR)
        {
            var found = formula == null ? "null" : formula.GetType().Name;
            throw new InvalidOperationException(
                $"Chart script \"{scriptRef}\" did not resolve to a loaded formula (got {found}). " +
                $"Check the reference name — GroupOnly categories are dropped from the name " +
                $"(e.g. \"My.BreadthValues\", not \"My.Tests.BreadthValues\") — and confirm MyScripts.xml " +
                $"compiled and PluginManager loaded its DLL.");
        }
    }

    /// <summary>
    /// Emits one CSV row per (date, event) with all OutputValue columns.
    /// </summary>
    private static void WriteCsv(EventDateCollection edc, string csvPath)
    {
        // The header and every row use this one name list, so the columns stay aligned even when
        // an event lacks a value.
        var names = edc.GetDataNames();
        var dir = Path.GetDirectoryName(csvPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var sb = new StringBuilder();
        // Overwrites any existing file at the path.
        using var writer = new StreamWriter(csvPath, append: false);

        sb.Append("Date,Symbol");
        foreach (var n in names) { sb.Append(','); sb.Append(CsvEscape(n)); }
        writer.WriteLine(sb.ToString());

        for (int i = 0; i < edc.Count; i++)
        {
            var eventDate = edc[i];
            // Fixed ISO format so the dates sort as text and do not depend on the host culture.
            string date = eventDate.Date.ToString("yyyy-MM-dd");
            foreach (EdgeEvent ee in eventDate)
            {
                sb.Clear();
                sb.Append(date);
                sb.Append(',');
                sb.Append(CsvEscape(ee.Symbol ?? string.Empty));

                foreach (var n in names)
                {
                    sb.Append(',');
                    var v = ee.GetEventValue(n);
                    // NaN becomes an empty cell rather than the text "NaN", which keeps the column
                    // numeric.
                    if (!double.IsNaN(v))
                        sb.Append(v.ToString(CultureInfo.InvariantCulture));
                }
                writer.WriteLine(sb.ToString());
            }
        }
    }

    private static string CsvEscape(string? s)
    {
        // Null and empty both give an empty field.
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // Quotes a field only when it holds a delimiter, quote or line break; inner quotes are
        // doubled, so a"b becomes "a""b".
        if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }
}
