using JalveVel.Edge;
using JalveVel.Edge.Scripting;
using JalveVel.Edge.Scripting.DataProvider;
using Serilog;

namespace JalveVel.Reports;

/// <summary>
/// Runs a Chart Script against each trade's symbol and turns its SIM_* output lines into the
/// simulation's stop logic. SIM_STOP / SIM_TARGET / SIM_TRAIL lines are price levels evaluated on
/// the prior bar's value (available during the execution phase); SIM_STOPDISTANCE /
/// SIM_TARGETDISTANCE / SIM_TRAILDISTANCE lines are trade-entry-anchored distances measured from
/// the actual entry fill.
/// </summary>
internal sealed class StopScriptRunner
{
    /// <summary>Line-name prefixes that mark script outputs as simulation stop/target/trail lines.</summary>
    public const string StopPrefix = "SIM_STOP";
    /// <summary>
    /// These prefixes filter what GetOrEvaluate keeps. StopPrefix also matches SIM_STOPLEVEL and
    /// SIM_STOPDISTANCE, and TrailPrefix matches SIM_TRAILDISTANCE.
    /// </summary>
    public const string TargetPrefix = "SIM_TARGET";
    public const string TrailPrefix = "SIM_TRAIL";

    /// <summary>Declared output lines the simulation acts on.</summary>
    public const string StopLevelLine = "SIM_STOPLEVEL";
    public const string StopDistanceLine = "SIM_STOPDISTANCE";
    public const string TrailDistanceLine = "SIM_TRAILDISTANCE";
    public const string TargetLevelLine = "SIM_TARGETLEVEL";
    public const string TargetDistanceLine = "SIM_TARGETDISTANCE";

    /// <summary>
    /// These arrays decide which lines count for each side, and they supply the spelling stored in
    /// DeclaredSimLines results.
    /// </summary>
    private static readonly string[] LossLines = { StopLevelLine, StopDistanceLine, TrailDistanceLine };
    private static readonly string[] ProfitLines = { TargetLevelLine, TargetDistanceLine };

    private readonly string formulaString;
    // symbol -> lineName -> per-bar values; null entry means the script failed for that symbol.
    private readonly Dictionary<string, Dictionary<string, double[]>> cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds symbol|line pairs, so each missing-value warning is logged once per runner.
    /// </summary>
    private readonly HashSet<string> warnedUnarmed = new(StringComparer.OrdinalIgnoreCase);

    public StopScriptRunner(string formulaString)
    {
        // Trimmed to match how ValidateScript looks the script up. Null becomes empty, which fails
        // the library lookup.
        this.formulaString = formulaString?.Trim() ?? string.Empty;
    }

    /// <summary>The script formula string (as stored in settings) this runner evaluates.</summary>
    public string FormulaString => formulaString;

    /// <summary>
    /// Builds the stop objects for one side (SIM_STOP* -> loss, SIM_TARGET* -> profit) from the script's
    /// declared output lines. Throws (via ValidateScript) if the script can't serve the side.
    /// </summary>
    public static List<Stop> BuildStops(string formulaString, Stop.StopSide side)
    {
        // Validating first makes a missing or unsuitable script throw here instead of yielding
        // stops that never arm.
        var errors = ValidateScript(formulaString, side);
        if (errors.Count > 0)
            throw new InvalidOperationException(string.Join(" ", errors));

        // One runner is shared by every stop of this side, so the script runs once per symbol for
        // all of its lines.
        var runner = new StopScriptRunner(formulaString);
        var stops = new List<Stop>();
        foreach (var line in DeclaredSimLines(formulaString, side))
        {
            // LEVEL lines become level stops and SIM_TRAILDISTANCE becomes a trailing stop.
            // SIM_STOPDISTANCE and SIM_TARGETDISTANCE become distance stops.
            Stop stop = string.Equals(line, StopLevelLine, StringComparison.OrdinalIgnoreCase)
                     || string.Equals(line, TargetLevelLine, StringComparison.OrdinalIgnoreCase)
                ? new ScriptLevelStop(runner, line)
                : string.Equals(line, TrailDistanceLine, StringComparison.OrdinalIgnoreCase)
                    ? new ScriptTrailingStop(runner, line)
                    : new ScriptDistanceStop(runner, line);
            stop.stopSide = side;
            stop.DisplayName = runner.FormulaString;
            stops.Add(stop);
        }
        return stops;
    }

    /// <summary>
    /// Validates a script for use as a simulation stop/target: it must exist and declare at least one
    /// output line the simulation can act on for that side. Returns error messages (empty when valid).
    /// </summary>
    public static List<string> ValidateScript(string formulaString, Stop.StopSide side)
    {
        var errors = new List<string>();
        string kind = side == Stop.StopSide.Loss ? "Stop script" : "Target script";
        if (string.IsNullOrWhiteSpace(formulaString))
        {
            errors.Add($"{kind} is enabled but no script is selected.");
            return errors;
        }
        var fb = ChartScriptLibrary.GetFormulaByName(formulaString.Trim());
        if (fb == null || fb is FML.ERROR)
        {
            errors.Add($"{kind} '{formulaString}' was not found in the Chart Script library.");
            return errors;
        }
        // Existing is not enough. A script with only target lines fails for the loss side, and the
        // reverse.
        if (DeclaredSimLines(fb, side).Count == 0)
        {
            var wanted = side == Stop.StopSide.Loss ? LossLines : ProfitLines;
            errors.Add($"{kind} '{formulaString}' declares none of the output lines a {kind.ToLowerInvariant()} needs ({string.Join(", ", wanted)}).");
        }
        return errors;
    }

    /// <summary>Which SIM lines (of the given side) a script REALLY declares, in canonical order.</summary>
    public static List<string> DeclaredSimLines(string formulaString, Stop.StopSide side)
    {
        var fb = ChartScriptLibrary.GetFormulaByName(formulaString?.Trim() ?? string.Empty);
        return fb == null || fb is FML.ERROR ? new List<string>() : DeclaredSimLines(fb, side);
    }

    public static List<string> DeclaredSimLines(FormulaBase fb, Stop.StopSide side)
    {
        var wanted = side == Stop.StopSide.Loss ? LossLines : ProfitLines;
        var result = new List<string>();
        // Lines are added in the script's output order, using the spelling from wanted, each at
        // most once regardless of case.
        foreach (var line in DeclaredOutputLines(fb))
            foreach (var w in wanted)
                if (string.Equals(line, w, StringComparison.OrdinalIgnoreCase) && !result.Contains(w))
                    result.Add(w);
        return result;
    }

    /// <summary>
    /// All saved library scripts that declare at least one SIM line of the given stop/target
    /// side, as namespaced names. The loss side covers SIM_STOPLEVEL/SIM_STOPDISTANCE/
    /// SIM_TRAILDISTANCE; the profit side covers
    /// SIM_TARGETLEVEL/SIM_TARGETDISTANCE. Used when importing a scenario whose stop or
    /// target slot names no script: the first candidate fills the slot. Candidates that
    /// cannot be loaded are skipped.
    /// </summary>
    public static List<string> ScriptsDeclaringLinesFor(Stop.StopSide side)
    {
        var wanted = side == Stop.StopSide.Loss ? LossLines : ProfitLines;
        var candidateNames = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var script in ChartScriptLibrary.GetDeclaredOutputLinesForAllScripts())
        {
            if (!script.Lines.Any(l => wanted.Contains(l, StringComparer.OrdinalIgnoreCase)))
                continue;
            // A script listed more than once is loaded once.
            if (!seen.Add(script.NamespacedName))
                continue;
            Edge.Scripting.FormulaBase fb;
            // A script that fails to load is skipped instead of aborting the whole list.
            try { fb = ChartScriptLibrary.GetFormulaByName(script.NamespacedName); } catch { continue; }
            if (fb == null || fb is FML.ERROR) continue;
            candidateNames.Add(fb.CreateName);
        }
        return candidateNames;
    }

    /// <summary>
    /// The output-line names one script formula produces: runs the script against empty data
    /// and reads the returned FormulaPackage names, falling back to the script's own
    /// OUTPUTLINE/OUTPUTVALIDATIONLINE declarations. Shared with the Chart Script Editor's
    /// line-selection checkboxes and the SIM-line detection above, so both see one mechanism.
    /// </summary>
    public static List<string> DeclaredOutputLines(Edge.Scripting.FormulaBase fb)
    {
        var result = new List<string>();
        if (fb == null) return result;
        try
        {
            // Running on empty data yields the line names. Any exception falls through to parsing
            // the source.
            var pkg = fb.Run(Edge.Scripting.DataProvider.CommonDataProvider.Empty);
            for (int i = 0; i < pkg.Count; i++)
            {
                string n = pkg[i]?.Name;
                if (!string.IsNullOrEmpty(n)) result.Add(n);
            }
        }
        catch
        {
            // best-effort; fall through to the source declarations below
        }
        // The source is parsed only when the run produced no names. Failures there leave the list
        // empty.
        if (result.Count == 0)
        {
            try
            {
                var source = ChartScriptLibrary.GetScriptSourceByName(fb.TypeName);
                result.AddRange(JalveVel.Business.ScriptTextParser.GetOutputLineNames(source));
            }
            catch { }
        }
        return result;
    }

    /// <summary>Prior-bar value of a named script line on the series' current bar. False if unavailable.</summary>
    public bool TryGetPriorBarValue(BarSeries series, string lineName, out double value)
    {
        value = double.NaN;
        if (series == null) return false;
        var values = GetOrEvaluate(series);
        if (values == null || !values.TryGetValue(lineName, out var arr) || arr == null) return false;

        // Uses the simulation's current date. The prior bar's value is read, so the level is known
        // before the current bar trades. Example: on bar 10, arr[9] is used.
        int index = series.IndexOf(TimeSeriesContext.GetDate());
        int prior = index - 1;
        // Unavailable when the date is not in the series, on the first bar, or when the script
        // output is shorter than the series.
        if (index < 0 || prior < 0 || prior >= arr.Length) return false;
        value = arr[prior];
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            value = double.NaN;
            // The warning is logged once per symbol and line, so warm-up bars don't flood the log.
            if (warnedUnarmed.Add(series.Symbol + "|" + lineName))
                Log.Warning("Stop script {Script}: {Line} has no value for {Symbol} on {Date:yyyy-MM-dd} (warm-up or script error); the stop stays unarmed on such bars",
                    formulaString, lineName, series.Symbol, series.Date[prior]);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Anchor value for the trade: the value on the bar before the entry bar, or on the entry bar
    /// itself when the trade was filled at that bar's close (and the bar's close differs from its
    /// open). Falls back to the prior-bar value when the entry date is not in the series or the
    /// anchored value is unavailable.
    /// </summary>
    public bool TryGetEntryAnchoredValue(BarSeries series, string lineName, TradeListItem trade, out double value)
    {
        value = double.NaN;
        if (series == null || trade == null) return false;
        var values = GetOrEvaluate(series);
        if (values == null || !values.TryGetValue(lineName, out var arr) || arr == null) return false;

        int entryIndex = series.IndexOf(trade.EntryDate);
        if (entryIndex >= 0)
        {
            Bar entryBar = series.GetBar(trade.EntryDate);
            // The entry bar's own value is used only when the fill equals that bar's close and the
            // close differs from the open. Example: open 50, close 52, fill 52 uses the entry bar,
            // while a fill at 50 uses the bar before. When open equals close the two fills can't
            // be told apart, so the bar before is used.
            int bar = entryBar != null && entryBar.Close != entryBar.Open && trade.EntryPrice == entryBar.Close
                ? entryIndex
                : entryIndex - 1;
            if (bar >= 0 && bar < arr.Length && !double.IsNaN(arr[bar]) && !double.IsInfinity(arr[bar]))
            {
                value = arr[bar];
                return true;
            }
        }
        // This falls back to the bar before the current simulation date, not the bar before the
        // entry.
        return TryGetPriorBarValue(series, lineName, out value);
    }

    /// <summary>
    /// The script's SIM_STOP*/SIM_TARGET*/SIM_TRAIL* output lines for a series. Evaluates once per
    /// symbol and caches; returns null on failure (missing script or runtime error). Keys are line
    /// names as declared (OUTPUTLINE/OUTPUTVALIDATIONLINE labels).
    /// </summary>
    private Dictionary<string, double[]> GetOrEvaluate(BarSeries series)
    {
        string symbol = series.Symbol ?? string.Empty;
        // Failures are cached as null as well, so a failing script is not rerun on every bar for
        // that symbol.
        if (cache.TryGetValue(symbol, out var cached)) return cached;

        Dictionary<string, double[]> values = null;
        try
        {
            var formula = ChartScriptLibrary.GetFormulaByName(formulaString);
            if (formula == null || formula is FML.ERROR)
                throw new InvalidOperationException("script '" + formulaString + "' not found");
            var dataProvider = series.ToCommonDataProvider();
            var package = formula.Run(dataProvider);
            values = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var fd in package)
            {
                // Nameless, null or data-less lines are skipped.
                if (FormulaData.IsNull(fd) || string.IsNullOrEmpty(fd.Name) || fd.Data == null) continue;
                // Any SIM_ stop/target/trail line is kept; the side is chosen
                // by which stop object (loss vs profit) asks for a given line.
                if (fd.Name.StartsWith(StopPrefix, StringComparison.OrdinalIgnoreCase)
                    || fd.Name.StartsWith(TargetPrefix, StringComparison.OrdinalIgnoreCase)
                    || fd.Name.StartsWith(TrailPrefix, StringComparison.OrdinalIgnoreCase))
                    values[fd.Name] = fd.Data;
            }
            // An empty dictionary is cached, not null. Later lookups simply find no line, without
            // another warning.
            if (values.Count == 0)
                Log.Warning("Stop script {Script} produced no SIM_STOP/SIM_TARGET/SIM_TRAIL line for {Symbol}",
                    formulaString, symbol);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Stop script {Script} failed for {Symbol}; its stops stay unarmed for this symbol",
                formulaString, symbol);
            values = null;
        }
        // The result is cached whether the run succeeded or failed.
        cache[symbol] = values;
        return values;
    }
}


/// <summary>
/// Script-driven stop levels (SIM_STOPLEVEL / SIM_TARGETLEVEL, in either side): evaluated from the
/// prior bar, so they're known before the entry bar's execution phase.
/// </summary>
internal sealed class ScriptLevelStop : Stop
{
    private readonly StopScriptRunner runner;
    private readonly string lineName;
    public ScriptLevelStop(StopScriptRunner runner, string lineName) { this.runner = runner; this.lineName = lineName; }

    public override bool Execute(TradeListItem trade, StopDetails details, Edge.Scripting.DataProvider.DataManagerBase dataManager)
    {
        BarSeries series = dataManager.GetBarSeries(trade.Symbol);
        // With no prior-bar value there is no exit on this bar and StopLevel is left as it was.
        if (!runner.TryGetPriorBarValue(series, lineName, out double stopPrice)) return false;
        details.StopLevel = stopPrice;
        return getStopDetails(series, stopPrice, trade.Side, stopSide, details);
    }
}

/// <summary>
/// Script-driven trade-entry-anchored distance (SIM_STOPDISTANCE / SIM_TARGETDISTANCE): the stop
/// level is {EntryPrice -/+ distance} using the distance the script declared ON the entry bar,
/// i.e. from the actual fill - not the prior close it was computed before.
/// </summary>
internal sealed class ScriptDistanceStop : Stop
{
    private readonly StopScriptRunner runner;
    private readonly string lineName;
    public ScriptDistanceStop(StopScriptRunner runner, string lineName) { this.runner = runner; this.lineName = lineName; }

    public override bool Execute(TradeListItem trade, StopDetails details, Edge.Scripting.DataProvider.DataManagerBase dataManager)
    {
        BarSeries series = dataManager.GetBarSeries(trade.Symbol);
        // Per-side distance (loss vs profit flavor) so a trade can carry both a distance
        // stop AND a distance target; unset side -> resolve from the script's entry bar.
        double dist = stopSide == Stop.StopSide.Loss ? trade.ScriptStopDistance : trade.ScriptTargetDistance;
        // NaN means not resolved yet. The distance is fixed once per trade and stored on it, so
        // later bars keep the same level even if the script line moves.
        if (double.IsNaN(dist))
        {
            if (!runner.TryGetEntryAnchoredValue(series, lineName, trade, out dist)) return false;
            if (stopSide == Stop.StopSide.Loss) trade.ScriptStopDistance = dist;
            else trade.ScriptTargetDistance = dist;
        }
        // lower anchors (the stop that closes the trade down) subtract on longs and add on shorts;
        // upper anchors (targets) are the mirror image.
        double stopPrice = trade.Side == Side.Long == (stopSide == Stop.StopSide.Loss)
            ? trade.EntryPrice - dist
            : trade.EntryPrice + dist;
        // == binds left to right, so the test is (side is long) == (stop is loss). Example: entry
        // 100 with distance 5 gives a long stop of 95, a long target of 105, a short stop of 105
        // and a short target of 95.
        details.StopLevel = stopPrice;
        return getStopDetails(series, stopPrice, trade.Side, stopSide, details);
    }
}

/// <summary>
/// Rolling trailing stop from script output SIM_TRAILDISTANCE: long -> HighestHigh (max high since entry,
/// already tracked per trade) minus trail, ratcheting upward; short -> LowestLow plus trail, ratcheting
/// downward. Evaluated from the prior bar.
/// </summary>
internal sealed class ScriptTrailingStop : Stop
{
    private readonly StopScriptRunner runner;
    private readonly string lineName;
    public ScriptTrailingStop(StopScriptRunner runner, string lineName) { this.runner = runner; this.lineName = lineName; }

    public override bool Execute(TradeListItem trade, StopDetails details, Edge.Scripting.DataProvider.DataManagerBase dataManager)
    {
        BarSeries series = dataManager.GetBarSeries(trade.Symbol);
        // On a bar with no usable value, the last level is reused. A trade never armed has NaN and
        // cannot exit.
        if (!runner.TryGetPriorBarValue(series, lineName, out double trail))
        {
            // No usable value on this bar: keep the stop where it was last set;
            // if it was never set, the stop stays unarmed.
            if (double.IsNaN(trade.ScriptTrailingStopLevel)) return false;
            details.StopLevel = trade.ScriptTrailingStopLevel;
            return getStopDetails(series, trade.ScriptTrailingStopLevel, trade.Side, stopSide, details);
        }
        double candidate, level;
        if (trade.Side == Side.Long)
        {
            // Example: HighestHigh 120 with trail 5 gives a candidate of 115. A previous level of
            // 117 stays 117, because the level never lowers.
            candidate = trade.HighestHigh - trail;
            level = double.IsNaN(trade.ScriptTrailingStopLevel) ? candidate : Math.Max(trade.ScriptTrailingStopLevel, candidate);
        }
        else
        {
            // Example: LowestLow 80 with trail 5 gives a candidate of 85. A previous level of 83
            // stays 83, because the level never rises.
            candidate = trade.LowestLow + trail;
            level = double.IsNaN(trade.ScriptTrailingStopLevel) ? candidate : Math.Min(trade.ScriptTrailingStopLevel, candidate);
        }
        // Stored on the trade so the ratchet carries across bars.
        trade.ScriptTrailingStopLevel = level;
        details.StopLevel = level;
        return getStopDetails(series, level, trade.Side, stopSide, details);
    }
}
