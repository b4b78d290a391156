/*
 * Declares the plain data types nested in LocalApiEngine: request specs for snapshot, rank-index,
 * template-values, backtest and Monte Carlo work, the rows, columns and DTOs that make up their
 * results, and descriptors for catalog function parameters and template script imports. None of
 * these types holds logic; they only hold values. BreadthSiloDef and ResolvedSnapshotColumn are
 * private, so only code inside LocalApiEngine can use them. List properties start as null except
 * FunctionCatalogEntry.Params, and four specs preset an Adjustment string so that an omitted value
 * still yields a setting.
 */
using System;
using System.Collections.Generic;

namespace JalveVel.Tasks
{
    public static partial class LocalApiEngine
    {
        public sealed partial class FunctionCatalogEntry
        {
            /// <summary>
            /// Starts as an empty list, so code can add or enumerate parameters without a null
            /// check unless something assigns null explicitly.
            /// </summary>
            public List<FunctionParamInfo> Params { get; set; } = new List<FunctionParamInfo>();
        }

        public sealed class FunctionParamInfo
        {
            public string Name { get; set; }
            public string Type { get; set; }
        }

        /// <summary>
        /// Imported and Existed are separate flags that both default to false, and Error stays null
        /// unless assigned, so a reader has to check all three rather than infer one from another.
        /// </summary>
        public sealed class TemplateScriptImportOutcome
        {
            public string Name { get; set; }
            public string Ref { get; set; }
            public bool Imported { get; set; }
            public bool Existed { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// Immutable: every field is readonly and set only by the constructor, and the class is
        /// private to LocalApiEngine.
        /// </summary>
        private sealed class BreadthSiloDef
        {
            public readonly string Index;
            public readonly string Name;
            public readonly string Watchlist;
            public readonly string Benchmark;
            public readonly DateTime HistoryFrom;

            public BreadthSiloDef(string index, string name, string watchlist, string benchmark, DateTime historyFrom)
            {
                // Copies the arguments as given with no checks, so null strings or a default
                // HistoryFrom are stored unchanged.
                Index = index; Name = name; Watchlist = watchlist; Benchmark = benchmark; HistoryFrom = historyFrom;
            }
        }

        /// <summary>
        /// Watchlist, Symbols and IndexMask are separate properties with no defaults; nothing in
        /// this type requires any of them or stops several from being set together.
        /// </summary>
        public sealed class SnapshotSpec
        {
            public List<SnapshotColumn> Columns { get; set; }
            public List<AdHocScript> Scripts { get; set; }
            public string Watchlist { get; set; }
            public List<string> Symbols { get; set; }
            public string IndexMask { get; set; }
            /// <summary>
            /// Null means no date was supplied, which is distinct from any real date.
            /// </summary>
            public DateTime? AsOfDate { get; set; }
            /// <summary>
            /// The initializer only applies when the property is never assigned; a deserializer or
            /// object initializer that writes null replaces it with null.
            /// </summary>
            public string Adjustment { get; set; } = "CapitalSpecial";
            /// <summary>
            /// Defaults to 252 when not set; the type applies no range check, so zero or negative
            /// values are accepted here.
            /// </summary>
            public int LookbackBars { get; set; } = 252;
        }

        public sealed class SnapshotColumn
        {
            public string Formula { get; set; }
            public string Header { get; set; }
            /// <summary>
            /// Left null unless assigned, so an empty list and a null list are different states for
            /// whoever reads it.
            /// </summary>
            public List<SnapshotOutput> Outputs { get; set; }
        }

        public sealed class SnapshotOutput
        {
            public string Line { get; set; }
            /// <summary>
            /// Plain int, so an omitted value reads as 0.
            /// </summary>
            public int RefBars { get; set; }
            public string Header { get; set; }
        }

        public sealed class AdHocScript
        {
            public string Name { get; set; }
            public string Source { get; set; }
        }

        public sealed class SnapshotRow
        {
            public string Symbol { get; set; }
            public string Name { get; set; }
            public DateTime Date { get; set; }
            /// <summary>
            /// Holds only doubles, unlike TemplateValuesRow.Values, which stores objects of any
            /// type.
            /// </summary>
            public Dictionary<string, double> Values { get; set; }
        }

        public sealed class SnapshotResult
        {
            public string RunId { get; set; }
            public DateTime? AsOfDate { get; set; }
            public List<string> Columns { get; set; }
            public int UniverseCount { get; set; }
            public int RowCount { get; set; }
            public int SkippedNoData { get; set; }
            public List<string> EmptyColumns { get; set; }
            public List<SnapshotRow> Rows { get; set; }
        }

        /// <summary>
        /// Private, with public fields rather than properties; it has the same Line, RefBars and
        /// Header members as SnapshotOutput plus a FormulaRef string.
        /// </summary>
        private sealed class ResolvedSnapshotColumn
        {
            public string FormulaRef;
            public string Line;
            public int RefBars;
            public string Header;
        }

        public sealed class RankIndexSpec
        {
            public string RankScript { get; set; }
            public string FilterScript { get; set; }
            public string IndexMask { get; set; }
            public string Watchlist { get; set; }
            public List<string> Symbols { get; set; }
            /// <summary>
            /// From and To are not nullable, so an omitted date reads as DateTime.MinValue, and the
            /// type does not require From to be on or before To.
            /// </summary>
            public DateTime From { get; set; }
            public DateTime To { get; set; }
            /// <summary>
            /// Nullable, so an unset period can be told apart from any given value, including 0.
            /// </summary>
            public int? RankAvgPeriod { get; set; }
            public string ComparisonSymbols { get; set; }
            /// <summary>
            /// Same default as SnapshotSpec and TemplateValuesSpec; BacktestSpec uses a different
            /// one.
            /// </summary>
            public string Adjustment { get; set; } = "CapitalSpecial";
        }

        public sealed class RankIndexResult
        {
            public string RunId { get; set; }
            public string ReportFile { get; set; }
            public double ElapsedSeconds { get; set; }
            public int UniverseCount { get; set; }
            public string RankScript { get; set; }
            public string FilterScript { get; set; }
            public string Survivorship { get; set; }
            public Dictionary<string, double> IndexEndValues { get; set; }
            public List<RankingEntry> TopRanked { get; set; }
            public List<RankingEntry> BottomRanked { get; set; }
        }

        public sealed class RankingEntry
        {
            public string Symbol { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Both values are nullable, so an entry can name a symbol while carrying no rank or no
            /// rank change.
            /// </summary>
            public double? Rank { get; set; }
            public double? RankChange { get; set; }
        }

        public sealed class TemplateValuesSpec
        {
            public string Template { get; set; }
            public string Watchlist { get; set; }
            public List<string> Symbols { get; set; }
            public DateTime? AsOfDate { get; set; }
            public string Adjustment { get; set; } = "CapitalSpecial";
            /// <summary>
            /// Three states: null when not specified, otherwise true or false.
            /// </summary>
            public bool? IncludeLookaheadBars { get; set; }
        }

        public sealed class TemplateValuesColumn
        {
            public string Header { get; set; }
            public bool IsCalculated { get; set; }
        }

        public sealed class TemplateValuesRow
        {
            public string Symbol { get; set; }
            public string Name { get; set; }
            public DateTime? Date { get; set; }
            public bool Visible { get; set; }
            /// <summary>
            /// Values are typed as object, so a reader has to test each value's runtime type before
            /// using it.
            /// </summary>
            public Dictionary<string, object> Values { get; set; }
        }

        public sealed class TemplateValuesResult
        {
            public string RunId { get; set; }
            public string Template { get; set; }
            public string Sheet { get; set; }
            public DateTime? AsOfDate { get; set; }
            public double ElapsedSeconds { get; set; }
            public int UniverseCount { get; set; }
            public int RowCount { get; set; }
            public int VisibleCount { get; set; }
            public string Provider { get; set; }
            public List<TemplateValuesColumn> Columns { get; set; }
            public List<TemplateValuesRow> Rows { get; set; }
            public string ReportFile { get; set; }
        }

        public sealed class BacktestSpec
        {
            public string EntryScript { get; set; }
            public string ExitScript { get; set; }
            public List<AdHocScript> Scripts { get; set; }
            public string Settings { get; set; }
            public string Watchlist { get; set; }
            public List<string> Symbols { get; set; }
            public string IndexMask { get; set; }
            /// <summary>
            /// As in RankIndexSpec, unset dates read as DateTime.MinValue and no ordering between
            /// From and To is enforced.
            /// </summary>
            public DateTime From { get; set; }
            public DateTime To { get; set; }
            /// <summary>
            /// Defaults to TotalReturn, unlike the CapitalSpecial default on the other specs in
            /// this file.
            /// </summary>
            public string Adjustment { get; set; } = "TotalReturn";
            public string Provider { get; set; }
            /// <summary>
            /// This flag and the two below default to false, so each stays off unless a caller sets
            /// it.
            /// </summary>
            public bool IncludeTrades { get; set; }
            public bool IncludeEquityCurve { get; set; }
            public bool IncludeMonthly { get; set; }
        }

        public sealed class TradeDto
        {
            public string Symbol { get; set; }
            public string Side { get; set; }
            public DateTime EntryDate { get; set; }
            public double EntryPrice { get; set; }
            public DateTime ExitDate { get; set; }
            public double ExitPrice { get; set; }
            public double Shares { get; set; }
            public double ProfitLoss { get; set; }
            public int BarsInTrade { get; set; }
            public string ExitReason { get; set; }
            public double Commission { get; set; }
        }

        public sealed class EquityPointDto
        {
            public DateTime Date { get; set; }
            public double Equity { get; set; }
            public double CumulativeReturnPct { get; set; }
        }

        public sealed class PeriodPerformanceDto
        {
            public string Period { get; set; }
            public double TotalReturnPct { get; set; }
            public double ComparisonReturnPct { get; set; }
            public double MaxDrawdownPct { get; set; }
            public double ComparisonMaxDrawdownPct { get; set; }
        }

        public sealed class BacktestResult
        {
            public string RunId { get; set; }
            /// <summary>
            /// Object-valued map, so summary entries may hold values of mixed types.
            /// </summary>
            public Dictionary<string, object> Summary { get; set; }
            public Dictionary<string, string> EffectiveSettings { get; set; }
            public string Note { get; set; }
            public List<PeriodPerformanceDto> AnnualPerformance { get; set; }
            public List<PeriodPerformanceDto> MonthlyPerformance { get; set; }
            public List<TradeDto> Trades { get; set; }
            public List<EquityPointDto> EquityCurve { get; set; }
        }

        public sealed class MonteCarloSpec
        {
            public string RunId { get; set; }
            public string TradeSimFile { get; set; }
            public List<double> Returns { get; set; }
            /// <summary>
            /// Defaults to 1000 when not set, while TradesPerSimulation below defaults to 0 and
            /// FixedFractions to null.
            /// </summary>
            public int NumSimulations { get; set; } = 1000;
            public int TradesPerSimulation { get; set; }
            public bool VaryFixedFraction { get; set; }
            public List<double> FixedFractions { get; set; }
        }

        public sealed class MonteCarloFractionDto
        {
            public double FixedFraction { get; set; }
            public double FinalEquityP5 { get; set; }
            public double FinalEquityP50 { get; set; }
            public double FinalEquityP95 { get; set; }
            public double MaxDrawdownPctP5 { get; set; }
            public double MaxDrawdownPctP50 { get; set; }
            public double MaxDrawdownPctP95 { get; set; }
            public double ProbLossPct { get; set; }
        }

        public sealed class MonteCarloResult
        {
            public string RunId { get; set; }
            public string Source { get; set; }
            public int TradeCount { get; set; }
            public double SourceAvgReturnPct { get; set; }
            public double SourceWinRatePct { get; set; }
            public int NumSimulations { get; set; }
            public int TradesPerSimulation { get; set; }
            public List<MonteCarloFractionDto> Fractions { get; set; }
            public string Note { get; set; }
        }
    }
}
