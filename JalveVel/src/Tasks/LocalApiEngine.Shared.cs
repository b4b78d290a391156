/*
 * Holds the shared state and data shapes of the static LocalApiEngine: lock objects, precompiled
 * regular expressions, the fixed table of breadth index silos, a set of template types, and the
 * DTO classes that results are returned in. The backtest report readers pull metrics out of a
 * SpreadsheetGear workbook. ReadTradeSummarySheet sends each summary cell through AddNum, which
 * scales ratios to percents and rounds them, and takes its drawdown percent from
 * ReadColumnMaxMagnitude. ReadPeriodPerformanceSheet builds one row per dated period through
 * ReadPct. The readers catch sheet and cell errors and return empty, null or zero instead of
 * throwing. The bootstrap helpers pick a Norgate price provider by adjustment and check whether a
 * chart script name resolves to a loaded formula.
 */
using System.Collections.Concurrent;
using FML;
using Serilog;
using System.Drawing;
using JalveVel.Config;
using JalveVel.Core;
using JalveVel.Edge;
using JalveVel.Edge.Backtest;
using JalveVel.Edge.DataProviders;
using JalveVel.Edge.Periscope;
using JalveVel.Edge.Scripting;
using JalveVel.Reports;
using JalveVel.Reports.TradingStrategyReport;
using JalveVel.Tasks.Broker;
using JalveVel.Tasks.Broker.Models;
using JalveVel.Data;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using NorgateData;
using SpreadsheetGear;
using SpreadsheetGear.Windows.Forms;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Norgate = JalveVel.Edge.DataProviders.NorgatePriceDataProvider;


namespace JalveVel.Tasks
{
    public static partial class LocalApiEngine
    {
        // One bootstrap at a time — a second first-data call waits on the outcome
        // instead of racing Providers.Initialize().
        private static readonly object _initLock = new();
        /// <summary>
        /// Read once from DateTimeHelpers when the type initializes and kept for the life of the
        /// process.
        /// </summary>
        private static readonly TimeZoneInfo EasternTz = DateTimeHelpers.EasternTimeZone;
        /// <summary>
        /// Accepts a letter or underscore followed by up to 63 letters, digits or underscores, so
        /// 64 characters at most; "my_rsi2" passes, while "2rsi", "my-rsi" and a 65-character name
        /// fail.
        /// </summary>
        private static readonly Regex ScriptNamePattern = new(@"^[A-Za-z_][A-Za-z0-9_]{0,63}$");
        // FML('Name') literal calls.
        private static readonly Regex FmlLiteralCall = new(@"\bFML\s*\(\s*'([^']*)'", RegexOptions.IgnoreCase);
        // FML(variable) calls.
        private static readonly Regex FmlDynamicCall = new(@"\bFML\s*\(\s*(?!')([A-Za-z_][A-Za-z0-9_]*)", RegexOptions.IgnoreCase);
        private static readonly object _editorDraftGate = new();

        #region Public DTOs

        public sealed class StatusInfo
        {
            public bool NorgateInstalled { get; set; }
            public bool Bootstrapped { get; set; }
            public string? EngineVersion { get; set; }
            public DateTime? LastDataDate { get; set; }
            public string? Error { get; set; }
        }

        public sealed class SymbolEntry
        {
            public string Symbol { get; set; }
            public string? Name { get; set; }
        }

        public sealed class BarDto
        {
            public DateTime Date { get; set; }
            public double Open { get; set; }
            public double High { get; set; }
            public double Low { get; set; }
            public double Close { get; set; }
            public double Volume { get; set; }
        }

        public sealed class PricesResult
        {
            public string Symbol { get; set; }
            public string? SecurityName { get; set; }
            public string Adjustment { get; set; }
            public List<BarDto> Bars { get; set; }
        }

        public sealed class ScanRow
        {
            public DateTime Date { get; set; }
            public string Symbol { get; set; }
            public Dictionary<string, double> Values { get; set; }
        }

        public sealed class ScanResult
        {
            public string RunId { get; set; }
            public string Script { get; set; }
            public List<string> ValueNames { get; set; }
            public int DateCount { get; set; }
            public int RowCount { get; set; }
            public bool Truncated { get; set; }
            public List<ScanRow> Rows { get; set; }
        }

        #endregion

        #region Daily stock-market breadth cards

        /// <summary>
        /// Ten fixed silos in a set order. Each has a short code, a display name, a "Current &amp;
        /// Past" list name, a $-prefixed index symbol and a starting date. The Nasdaq comment
        /// covers NDX and NBI; NYSE follows them.
        /// </summary>
        private static readonly BreadthSiloDef[] BreadthSilos =
        {
            new("DJIA", "Dow Jones Industrials", "Dow Jones Industrial Average Current & Past", "$DJI", new DateTime(1950, 1, 3)),
            new("SP100", "S&P 100", "S&P 100 Current & Past", "$OEX", new DateTime(1989, 9, 11)),
            new("SP500", "S&P 500", "S&P 500 Current & Past", "$SPX", new DateTime(1957, 3, 4)),
            new("SP400", "S&P MidCap 400", "S&P MidCap 400 Current & Past", "$MID", new DateTime(1991, 6, 19)),
            new("SP600", "S&P SmallCap 600", "S&P SmallCap 600 Current & Past", "$SML", new DateTime(1994, 10, 28)),
            new("R2000", "Russell 2000", "Russell 2000 Current & Past", "$RUT", new DateTime(1990, 7, 3)),
            new("R3000", "Russell 3000", "Russell 3000 Current & Past", "$RUA", new DateTime(1990, 7, 3)),
            // Nasdaq family.
            new("NDX", "Nasdaq 100", "Nasdaq 100 Current & Past", "$NDX", new DateTime(1993, 10, 1)),
            new("NBI", "Nasdaq Biotechnology", "Nasdaq Biotechnology Current & Past", "$NBI", new DateTime(2001, 5, 21)),
            new("NYSE", "NYSE Composite", "NYSE Composite Current & Past", "$NYA", new DateTime(1995, 1, 1))
        };

        /// <summary>
        /// Plain lock object; the dictionary below is a non-concurrent Dictionary, so access to it
        /// needs an outside guard.
        /// </summary>
        private static readonly object _entitlementLock = new();
        /// <summary>
        /// Keys compare case-insensitively, so "sp500" and "SP500" share one cached card.
        /// </summary>
        private static readonly Dictionary<string, BreadthCardResult> _breadthCardCache =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One shared client with a six-minute timeout (360 seconds); a request that runs longer is
        /// cancelled by HttpClient.
        /// </summary>
        private static readonly HttpClient _breadthHttp = new() { Timeout = TimeSpan.FromSeconds(360) };
        /// <summary>
        /// Matches "[REF:digits]" only at the end of the string, with trailing whitespace allowed,
        /// and captures the digits: "close above band [REF:12]" gives "12".
        /// </summary>
        private static readonly Regex SnapshotRefRegex =
            new(@"\[REF:(\d+)\]\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Captures the last bracketed text at the end of a line when it has no nested brackets:
        /// "row [abc]" gives "abc". A trailing "[REF:12]" also matches here, with group "REF:12".
        /// </summary>
        private static readonly Regex SnapshotLineRegex = new(@"\[([^\[\]]+)\]\s*$", RegexOptions.Compiled);

        /// <summary>
        /// Eighteen template types. A Contains test on this HashSet is a constant-time membership
        /// check. The set is static and mutable, so any change made at runtime affects every later
        /// check.
        /// </summary>
        internal static readonly HashSet<EdgeXcelTemplateType> LastBarEventsFamily = new()
        {
            EdgeXcelTemplateType.LastBarValues,
            EdgeXcelTemplateType.GoodBadUgly,
            EdgeXcelTemplateType.GoodBadUglyIntraday,
            EdgeXcelTemplateType.FreeParking,
            EdgeXcelTemplateType.GuppyMMA,
            EdgeXcelTemplateType.PerformanceBetweenDates,
            EdgeXcelTemplateType.DopplegangerTemplate,
            EdgeXcelTemplateType.TASCEMA220UpsideBreakout,
            EdgeXcelTemplateType.TASCEMA220DownsideBreakout,
            EdgeXcelTemplateType.GLEMA210UpsideBreakout,
            EdgeXcelTemplateType.TASCCAM,
            EdgeXcelTemplateType.NewHighsMultiplePeriods,
            EdgeXcelTemplateType.NewLowsMultiplePeriods,
            EdgeXcelTemplateType.BTFSTG_RSIPowerZones,
            EdgeXcelTemplateType.BTFSTG_Crash,
            EdgeXcelTemplateType.PctBBucketsPerSymbol,
            EdgeXcelTemplateType.UndercutAndRally,
            EdgeXcelTemplateType.EventToMonteCarloResult,
        };

        #endregion

        #region Backtest report reads

        /// <summary>
        /// Flattens the "Trade Summary" sheet into a camelCase key → number map. A metric whose
        /// cell is missing, hidden, non-numeric, NaN or infinite is simply absent from the map.
        /// Both exits return the dictionary, so the result is never null, only empty.
        /// </summary>
        private static Dictionary<string, object>? ReadTradeSummarySheet(IWorkbook workbook)
        {
            var d = new Dictionary<string, object>();
            TSSummaryWrapper reader;
            try
            {
                // Any exception from the sheet lookup or from the wrapper constructor lands in the
                // catch below.
                reader = new TSSummaryWrapper(workbook.Worksheets["Trade Summary"]);
            }
            catch
            {
                return d; // missing sheet → empty result
            }

            // Each metric is passed as a lambda so that AddNum runs the property read inside its
            // own try; one failing cell skips only its own key.
            AddNum(d, "netProfit", () => reader.NetProfit);
            // A scale of 100 turns a stored ratio into a percent, e.g. 0.1234 → 12.34.
            AddNum(d, "netProfitPct", () => reader.NetProfitPct, 100); // ratio → percent
            AddNum(d, "cagrPct", () => reader.CAGR, 100);
            AddNum(d, "annualizedReturnPct", () => reader.ARR, 100);
            AddNum(d, "maxDrawdownDollars", () => reader.MPD);

            // Drawdown percent isn't on the summary sheet — take the largest magnitude
            // in the Daily Equity Data drawdown column, as a percent reported negative.
            double? ddMag = ReadColumnMaxMagnitude(workbook, "Daily Equity Data", "COL_MAX_DD_PCT");
            // Sign is forced negative whatever the stored sign: a magnitude of 0.183456 or
            // -0.183456 becomes -18.3456.
            if (ddMag.HasValue)
                d["maxDrawdownPct"] = Math.Round(-Math.Abs(ddMag.Value) * 100, 4);

            AddNum(d, "profitFactor", () => reader.ProfitFactor);
            AddNum(d, "payoffRatio", () => reader.PayoffRatio);
            AddNum(d, "sharpeRatio", () => reader.SharpeRatio);
            AddNum(d, "pessimisticReturnRatio", () => reader.PRR);
            AddNum(d, "expectationPct", () => reader.ExpectationPct, 100);
            AddNum(d, "expectationDollars", () => reader.ExpectationDollars);

            // Count-like cells may hold an int. AddNum still multiplies those by the default scale
            // of 1.0, so 42 is stored as the double 42.
            AddNum(d, "tradeCount", () => reader.TradeCountAll);
            AddNum(d, "winRatePct", () => reader.TradePctWin, 100);
            AddNum(d, "avgProfitPerTrade", () => reader.AvgProfitAll);
            AddNum(d, "avgProfitPctPerTrade", () => reader.AvgProfitPctAll, 100);
            AddNum(d, "avgTradeLengthBars", () => reader.TradeLengthAvg);
            AddNum(d, "consecutiveWinsMax", () => reader.ConsecutiveWinMax);
            AddNum(d, "consecutiveLossesMax", () => reader.ConsecutiveLossMax);
            AddNum(d, "commissionTotal", () => reader.CommissionTotal);

            AddNum(d, "equityStart", () => reader.EquityStartRange);
            AddNum(d, "equityEnd", () => reader.EquityEndRange);
            AddNum(d, "equityMin", () => reader.EquityMinRange);
            AddNum(d, "equityMax", () => reader.EquityMaxRange);
            AddNum(d, "maxOpenPositions", () => reader.MaxOpenPositionsRange);
            AddNum(d, "investmentPeriodDays", () => reader.InvestmentPeriodRange);

            AddNum(d, "avgMfePct", () => reader.MFEPAverage, 100);
            AddNum(d, "avgMaePct", () => reader.MAEPAverage, 100);
            return d;
        }

        // The 'Simulation Settings' table under the ER_SETTING_HEADER_RANGE name:
        // every cell holding text is a field label whose value sits in the cell to
        // its right; the result is keyed by the trimmed label. Null when the
        // workbook has no settings header or no values.
        private static Dictionary<string, string>? ReadSimulationSettingsSheet(IWorkbook workbook)
        {
            // Any exception while reading is logged as a warning and turns the whole result into
            // null; no partial map is returned.
            try
            {
                // The null-conditional chain yields null when the sheet, the defined name or its
                // range is missing, so the early return covers all three cases.
                var headers = workbook.Worksheets["Simulation Settings"]?
                    .Names["ER_SETTING_HEADER_RANGE"]?.RefersToRange;
                if (headers == null)
                    return null;
                var map = new Dictionary<string, string>();
                // The scan goes row by row and left to right within a row. A label that appears
                // twice, after trimming, keeps the value of the one found last.
                for (int rr = 0; rr < headers.RowCount; rr++)
                    for (int cc = 0; cc < headers.ColumnCount; cc++)
                    {
                        var hdr = headers[rr, cc];
                        // Only cells whose value is a string count as labels; numeric or date
                        // cells inside the header range are skipped.
                        if (!(hdr.Value is string label) || string.IsNullOrWhiteSpace(label))
                            continue;
                        // Offset [0, 1] is relative to the label cell: same row, next column.
                        var below = hdr[0, 1];
                        var value = below.Text;
                        // When the formatted Text is empty but a raw value exists, that value's
                        // ToString() is used instead.
                        if (string.IsNullOrEmpty(value) && below.Value != null)
                            value = below.Value.ToString();
                        // A label whose value is blank or whitespace is left out rather than
                        // stored as empty. Only the label is trimmed; the value keeps its spacing.
                        if (!string.IsNullOrWhiteSpace(value))
                            map[label.Trim()] = value;
                    }
                // An empty map collapses to null, so callers see "no settings" the same way
                // whether the name was missing or every value was blank.
                return map.Count > 0 ? map : null;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "LocalApiEngine: could not read Simulation Settings sheet");
                return null;
            }
        }

        // Signed value of largest magnitude in a named column of the sheet's data block.
        // Null when the sheet, the column name or the data range is missing.
        private static double? ReadColumnMaxMagnitude(IWorkbook workbook, string sheetName, string colName)
        {
            // Any exception, such as a bad name or range lookup, yields null, the same as a
            // missing sheet or column.
            try
            {
                IWorksheet? ws = workbook.Worksheets[sheetName];
                if (ws == null) return null;
                // The named cell only marks the column; EntireColumn widens it so the intersection
                // below can pick out the data rows.
                var colCells = ExcelReportsHelper.TryGetNamedRange(ws, colName)?.EntireColumn;
                if (colCells == null) return null;
                // Intersecting with the sheet's data range drops header and empty rows below the
                // data. Null here means the two ranges do not overlap or no data range was found.
                var dataRange = ExcelReportsHelper.GetWorksheetDataRange(ws)?.Intersect(colCells);
                if (dataRange == null) return null;
                // Stays null when no cell in the column holds a usable double, so a column of text
                // or blanks returns null rather than 0.
                double? max = null;
                for (int r = 0; r < dataRange.RowCount; r++)
                {
                    // Cells that are not doubles (text, blanks, errors) and NaN values are
                    // skipped.
                    if (dataRange[r, 0].Value is not double v || double.IsNaN(v)) continue;
                    // The sign of the winner is kept, and a strict > keeps the first of equal
                    // magnitudes: -0.10, 0.05, -0.30, 0.30 yields -0.30.
                    if (max == null || Math.Abs(v) > Math.Abs(max.Value)) max = v;
                }
                return max;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes dict[key] only when the range's value is a finite double or an int. A double is
        /// scaled and rounded to four decimals; an int is scaled without rounding. Any other value
        /// type, a null range or a null value leaves the key absent.
        /// </summary>
        private static void AddNum(Dictionary<string, object> dict, string key,
            Func<IRange> rangeGetter, double scale = 1.0)
        {
            try
            {
                object? v = rangeGetter()?.Value;
                if (v is double dv && !double.IsNaN(dv) && !double.IsInfinity(dv))
                    dict[key] = Math.Round(dv * scale, 4);
                else if (v is int iv)
                    dict[key] = iv * scale;
            }
            catch { /* hidden/missing cells — skip */ }
        }

        // ---- Monthly/Annual Performance sheets ---------------------------------------
        private static List<PeriodPerformanceDto>? ReadPeriodPerformanceSheet(IWorkbook workbook, string sheetName, bool annual)
        {
            // Returns one DTO per row whose period cell holds a date serial, or null when the
            // sheet or the period or total-return column is missing, when no row qualifies, or
            // when any exception occurs, which is logged.
            try
            {
                IWorksheet? ws = workbook.Worksheets[sheetName];
                if (ws == null) return null;

                IRange? periodCol = ws.Names["COL_PERIOD"]?.RefersToRange;
                IRange? totalReturn = ws.Names["COL_TOTAL_RETURN"]?.RefersToRange;
                IRange? compReturn = ws.Names["COL_COMP_RETURN"]?.RefersToRange;
                IRange? maxDd = ws.Names["COL_MAX_DD"]?.RefersToRange;
                IRange? compMaxDd = ws.Names["COL_COMP_MAX_DD"]?.RefersToRange;
                // Only the period and total-return columns are required. The comparison and
                // drawdown columns may be missing, in which case ReadPct reports 0 for every row.
                if (periodCol == null || totalReturn == null) return null;

                var list = new List<PeriodPerformanceDto>();
                // The period column's row count sets the loop length; a shorter value column gives
                // 0 for the extra rows through ReadPct's bounds check.
                for (int i = 0; i < periodCol.RowCount; i++)
                {
                    // Rows whose period cell is not a number (headers, blanks, text) are skipped,
                    // so list indices do not track sheet rows.
                    if (periodCol[i, 0].Value is not double oa) continue;
                    // Period cells hold OLE Automation date serials, which FromOADate converts to
                    // a DateTime.
                    var d = DateTime.FromOADate(oa);
                    list.Add(new PeriodPerformanceDto
                    {
                        Period = annual ? d.Year.ToString() : d.ToString("yyyy-MM"),
                        TotalReturnPct = ReadPct(totalReturn, i),
                        ComparisonReturnPct = ReadPct(compReturn, i),
                        MaxDrawdownPct = ReadPct(maxDd, i),
                        ComparisonMaxDrawdownPct = ReadPct(compMaxDd, i),
                    });
                }
                return list.Count > 0 ? list : null;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "LocalApiEngine: could not read {Sheet}", sheetName);
                return null;
            }
        }

        /// <summary>
        /// Returns the cell at the given row times 100, rounded to four decimals, e.g. 0.0525 →
        /// 5.25. A null column, an out-of-range row, a non-double, a NaN or a thrown exception all
        /// give 0, so a blank cell reads the same as a true zero.
        /// </summary>
        private static double ReadPct(IRange? col, int row)
        {
            try
            {
                if (col != null && row < col.RowCount && col[row, 0].Value is double d && !double.IsNaN(d))
                    return Math.Round(d * 100, 4);
            }
            catch { }
            return 0;
        }

        #endregion

        #region Bootstrap

        // No adjustment → the registered "Norgate Data" provider, initialized;
        // otherwise the pooled provider for that adjustment.
        private static Norgate GetNorgateProvider(string? adjustment)
        {
            // A null or empty adjustment selects the globally registered provider. The direct cast
            // throws InvalidCastException if that registration is some other provider type.
            // Initialize is called on every pass through this branch.
            if (string.IsNullOrEmpty(adjustment))
            {
                var p = (Norgate)Providers.GetDataProviderByGlobalName("Norgate Data");
                p.Initialize();
                return p;
            }
            // Any non-empty adjustment string goes straight to the pool unchanged; the string is
            // not checked or normalized here.
            return NorgateProviderPool.Get(adjustment);
        }

        // Does a script declare exit events? Read off the formula's
        // ScriptEventsAttribute (HasExitEvents). False when the script
        // doesn't resolve.
        private static bool ScriptEmitsExitEvents(string? scriptRef)
        {
            // Blank or whitespace references short-circuit before any library lookup.
            if (string.IsNullOrWhiteSpace(scriptRef))
                return false;
            var f = ChartScriptLibrary.GetFormulaByName(scriptRef);
            // FML.ERROR is treated like null: a formula object that stands for a failed lookup is
            // not inspected for attributes.
            if (f == null || f is FML.ERROR)
                return false;
            // Uses the attribute on the formula's runtime type; a formula class without
            // ScriptEventsAttribute reports false.
            var attr = f.GetType().GetCustomAttribute<ScriptEventsAttribute>();
            return attr?.HasExitEvents ?? false;
        }

        // Throws when a script reference doesn't resolve to a loaded formula.
        private static void AssertScriptResolves(string scriptRef)
        {
            // FML assemblies load off-thread; first script request can race the
            // background load, so grant one short warm-up retry.
            var f = ChartScriptLibrary.GetFormulaByName(scriptRef);
            // At most one retry, and Thread.Sleep blocks the calling thread for the 200 ms.
            if (f == null || f is FML.ERROR)
            {
                System.Threading.Thread.Sleep(200);
                f = ChartScriptLibrary.GetFormulaByName(scriptRef);
            }
            if (f == null || f is FML.ERROR)
            {
                // The exception message names the type that came back ("null" or e.g. ERROR) so
                // the two failure shapes can be told apart.
                string got = f == null ? "null" : f.GetType().Name;
                throw new InvalidOperationException(
                    $"Chart script \"{scriptRef}\" did not resolve to a loaded formula (got {got}). " +
                    "Check the reference name — GroupOnly categories are dropped from the name.");
            }
        }

        // ---- Breadth entitlements ------------------------------------------------
        public sealed class BreadthEntitlement
        {
            public string Index { get; set; }
            public string Name { get; set; }
            public string Watchlist { get; set; }
            public string Benchmark { get; set; }
            public DateTime SiloHistoryFrom { get; set; }
            public bool HasHistoricalConstituents { get; set; }
            public int ConstituentCount { get; set; }
            public bool BenchmarkAvailable { get; set; }
            public DateTime? BenchmarkFrom { get; set; }
            public string Level { get; set; }
            public DateTime? AccessibleFrom { get; set; }
            public string? Reason { get; set; }
        }

        /// <summary>
        /// CheckedAt is the only non-nullable timestamp. Error is a separate nullable field next to
        /// the result's other properties.
        /// </summary>
        public sealed class BreadthEntitlementsResult
        {
            public bool NorgateInstalled { get; set; }
            public string? DepthProbeSymbol { get; set; }
            public DateTime? LocalHistoryFrom { get; set; }
            public DateTime CheckedAt { get; set; }
            public List<BreadthEntitlement> Silos { get; set; }
            public string? Error { get; set; }
        }

        public sealed class BreadthCardResult
        {
            public string Index { get; set; }
            public string Level { get; set; }
            public DateTime? AccessibleFrom { get; set; }
            public string? EntitlementNote { get; set; }
            /// <summary>
            /// JsonElement comes from System.Text.Json (Newtonsoft has no such type), so the card
            /// is held as a parsed JSON value rather than as a typed object.
            /// </summary>
            public JsonElement? Card { get; set; }
            public string? Narrative { get; set; }
            public DateTime FetchedAt { get; set; }
        }

        #endregion

        #region Script series (+ live bar)

        /// <summary>
        /// Dates, Lines and Fills are separate lists with no initializers, so they stay null until
        /// the code that builds the result assigns them.
        /// </summary>
        public sealed class ScriptSeriesResult
        {
            public string Symbol { get; set; }
            public string? SecurityName { get; set; }
            public string Script { get; set; }
            public string Cycle { get; set; }
            public string Adjustment { get; set; }
            public bool Overlay { get; set; }
            public bool PaneDeclared { get; set; }
            public List<DateTime> Dates { get; set; }
            public List<ScriptSeriesLine> Lines { get; set; }
            public List<ScriptSeriesFill> Fills { get; set; }
            public string? OutsideTimeframes { get; set; }
        }

        public sealed class ScriptSeriesFill
        {
            public string Name { get; set; }
            public int Order { get; set; }
            public string? Color { get; set; }
            public bool ExtendLR { get; set; }
            public List<double?> A { get; set; }
            public List<double?> B { get; set; }
            public List<ScriptFillSeg> Segs { get; set; }
        }

        public sealed class ScriptSeriesLine
        {
            public string Name { get; set; }
            public int Order { get; set; }
            public bool LabelHidden { get; set; }
            public string RenderType { get; set; }
            public string DashStyle { get; set; }
            public string Dot { get; set; }
            public string Badge { get; set; }
            public string? Color { get; set; }
            public string? DownColor { get; set; }
            public int? Width { get; set; }
            public bool IsBinary { get; set; }
            public string? Shape { get; set; }
            public string? ShapeFill { get; set; }
            public string? ShapeOutline { get; set; }
            public string? ShapePosition { get; set; }
            public double? ShapeOffset { get; set; }
            public double? ShapeRelWidth { get; set; }
            public string? Text { get; set; }
            public double? TextFontSize { get; set; }
            public bool TextBold { get; set; }
            public string? TextFontFamily { get; set; }
            public bool TextItalic { get; set; }
            public double? TextAxisStart { get; set; }
            public double? TextFrameX { get; set; }
            public double? TextFrameY { get; set; }
            public string? BodyColor { get; set; }
            public List<double?> Values { get; set; }
            public List<double?> Open { get; set; }
            public List<double?> High { get; set; }
            public List<double?> Low { get; set; }
            public List<ScriptSeg> Segs { get; set; }
        }
        public sealed class ScriptSeg
        {
            public int S { get; set; }
            public List<double> V { get; set; }
            public List<double> O { get; set; }
            public List<double> H { get; set; }
            public List<double> L { get; set; }
        }
        public sealed class ScriptFillSeg
        {
            public int S { get; set; }
            public List<double> A { get; set; }
            public List<double> B { get; set; }
        }


        /// <summary>
        /// Public fields rather than properties, unlike every other DTO here. A serializer set up
        /// to read only properties would skip them.
        /// </summary>
        public sealed class LiveBar
        {
            public DateTime Date;
            public double Open, High, Low, Close, Volume;
            public string Source;
        }

        // Script catalog.
        public sealed class ScriptCatalogParam
        {
            public string Name { get; set; }
            public string? Default { get; set; }
            public string? Min { get; set; }
            public string? Max { get; set; }
        }
        /// <summary>
        /// Timeframes and Pane are free strings and Params is uninitialized; FutureBarsDefault
        /// defaults to 0 when unset.
        /// </summary>
        public sealed class ScriptCatalogEntry
        {
            public string Name { get; set; }
            public string FullName { get; set; }
            public string? Description { get; set; }
            public string? DefaultRef { get; set; }
            public List<ScriptCatalogParam> Params { get; set; }
            public bool UsesFutureBars { get; set; }
            public int FutureBarsDefault { get; set; }
            public string? Timeframes { get; set; }
            public string? Pane { get; set; }
            public bool Premium { get; set; }
        }

        #endregion

        #region Scripts as files

        public sealed class ScriptSourceEntry
        {
            public string File { get; set; }
            public string Name { get; set; }
            public int ScriptCount { get; set; }
        }
        public sealed class ScriptSourceResult
        {
            public string Name { get; set; }
            public string Origin { get; set; }
            public string Sharing { get; set; }
            public string Source { get; set; }
            public string Hash { get; set; }
        }
        public sealed class SaveSharedScriptResult
        {
            public bool Saved { get; set; }
            public bool Exists { get; set; }
            public bool Unchanged { get; set; }
            public string Ref { get; set; }
            public DateTime? ExistingImportedUtc { get; set; }
            public string? ExistingPostToken { get; set; }
        }

        // ---- Dependency closure ----------------------------------------------
        public sealed class ScriptClosureResult
        {
            /// <summary>
            /// Every list starts empty rather than null, so callers can Add without null checks and
            /// serialize a result with nothing in it.
            /// </summary>
            public List<ScriptSourceResult> Scripts { get; set; } = new();
            public List<string> Blocked { get; set; } = new();
            public List<string> ViewOnly { get; set; } = new();
            public List<string> Blocking { get; set; } = new();
            public List<string> Dynamic { get; set; } = new();    // FML(variable) references
            public List<string> Unavailable { get; set; } = new();
        }

        public sealed class SharedScriptStatus
        {
            public string Origin { get; set; }
            public string Name { get; set; }
            public bool Installed { get; set; }
            public bool Matches { get; set; }
            public bool Comparable { get; set; }
        }

        public sealed class ScriptEditInfo
        {
            public string Name { get; set; }
            public string? NamespacedName { get; set; }
            public string Origin { get; set; }
            public string Source { get; set; }
            public string? SourceFile { get; set; }
            public string Sharing { get; set; }
            public bool Editable { get; set; }
            public bool MayCopy { get; set; }
            public string? ReadOnlyReason { get; set; }
        }

        public sealed class ScriptDiagnostic
        {
            public int Line { get; set; }
            public string Message { get; set; }
            public string? Id { get; set; }
        }

        public sealed class ScriptValidationResult
        {
            public bool Ok { get; set; }
            /// <summary>
            /// Lists start empty. Ok is a separate flag, so an empty Diagnostics list does not by
            /// itself mean success.
            /// </summary>
            public List<ScriptDiagnostic> Diagnostics { get; set; } = new();
            public List<string> SecurityViolations { get; set; } = new();
            public List<string> Outputs { get; set; } = new();
            public List<ScriptCatalogParam> Params { get; set; } = new();
        }

        /// <summary>
        /// Validation, Ref and ConfirmRequired are separate members, so a result can carry
        /// validation output while Saved is false.
        /// </summary>
        public sealed class SaveMyScriptResult
        {
            public bool Saved { get; set; }
            public bool ConfirmRequired { get; set; }
            public string? Ref { get; set; }
            public ScriptValidationResult? Validation { get; set; }
        }

        #endregion

        #region Catalogs

        public sealed partial class FunctionCatalogEntry
        {
            public string Name { get; set; }
            public string Signature { get; set; }
            public string Category { get; set; }
            public string? Description { get; set; }
        }

        #endregion
    }
}
