/*
 * Builds report payloads, each a RunArtifacts holding an ordered list of ReportArtifact items, for
 * six kinds of run: backtests, scans, snapshots, template values, rank-and-index runs and Monte
 * Carlo resampling. Each public entry point creates a run with a fresh 12-character id. Most of
 * them add a settings card first, then table or chart artifacts whose SemanticType picks the
 * renderer. Backtest and rank runs read a calculated SpreadsheetGear workbook through named ranges
 * and the data ranges that ExcelReportsHelper finds; the other kinds only reshape engine result
 * objects. The private sheet readers catch their own exceptions, log a warning and return null, so
 * a failure drops only that artifact.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JalveVel.Reports;
using Serilog;
using SpreadsheetGear;

namespace JalveVel.Tasks
{
    /// <summary>
    /// Turns a finished (already sheet-calculated) simulation workbook, or an
    /// already-extracted run result, into the typed report payload.
    ///
    /// Two layers: the charts + Trade List are specific artifacts pulled from the
    /// engine tables; on top of that, every other worksheet is dumped as a generic
    /// rectangle so every number the engine produced (Key Statistics, Compliance
    /// Checks, Filter Statistics, etc.) ends up in the report.
    /// </summary>
    internal static class ReportArtifactExtractor
    {
        /// <summary>Sheets the dedicated artifacts already cover; the generic dump
        /// would just duplicate them.</summary>
        private static readonly HashSet<string> ConsumedSheets = new(StringComparer.OrdinalIgnoreCase)
        {
            "Trade Summary", "Simulation Settings", "Trade List", "Daily Equity Data", "Annual Performance", "Monthly Performance"
        };
        /// <summary>
        /// Cap on data rows taken from each generic sheet. The header row is read on top of it, so
        /// up to 201 sheet rows are scanned, and blank rows inside that window still count against
        /// the cap.
        /// </summary>
        private const int GenericSheetMaxRows = 200;

        /// <summary>
        /// Shared by both Trade List paths, sheet and trade items, so the report text is the same
        /// whichever source wins.
        /// </summary>
        private const string TradeListDescription =
            "Every simulated trade: entry and exit dates/prices, holding length, and the gain or loss after the simulation's sizing rules. " +
            "Click a row to see the trade on the equity curve and on the stock's own price chart.";

        /// <summary>
        /// Extracts the persistable artifacts. <paramref name="trades"/> is the
        /// post-limits trade list. Sheet-driven parts (max-drawdown column,
        /// named-range Trade List, generic sheets) need <paramref name="workbook"/>;
        /// without it we fall back to the trade items and the tables passed in.
        /// </summary>
        public static RunArtifacts Extract(
            IWorkbook? workbook,
            List<TradeListItem>? trades,
            DataTable? equity,
            Dictionary<string, object>? summary,
            Dictionary<string, string>? effectiveSettings,
            List<LocalApiEngine.PeriodPerformanceDto>? annual,
            List<LocalApiEngine.PeriodPerformanceDto>? monthly)
        {
            // RunId is the first 12 hex digits of a dash-free GUID, and ReportType tags the
            // payload for the renderer. Every other entry point repeats this header shape with its
            // own ReportType.
            var run = new RunArtifacts
            {
                RunId = Guid.NewGuid().ToString("N")[..12],
                CreatedUtc = DateTime.UtcNow,
                ReportType = "backtest",
                Artifacts = new List<ReportArtifact>()
            };

            // Trade Summary stays a Key/Value table.
            if (summary is { Count: > 0 })
            {
                // Added only when the summary is non-null and non-empty, so a run with no summary
                // has no Trade Summary card rather than an empty one.
                run.Artifacts.Add(new ReportArtifact
                {
                    Name = "summaryStats", SemanticType = "summaryStats", Title = "Trade Summary",
                    Fields = summary
                });
            }

            // The engine's effective settings (defaults included for everything
            // unspecified).
            if (effectiveSettings is { Count: > 0 })
            {
                // The settings values are strings; ToDictionary retypes them as object to fit the
                // Fields shape shared with the other cards. Keys cannot repeat because the source
                // is already a dictionary.
                run.Artifacts.Add(new ReportArtifact
                {
                    Name = "effectiveSettings", SemanticType = "settings", Title = "Simulation Settings",
                    Description = "The complete configuration the simulation actually ran with — engine defaults included, not just the values that were requested.",
                    Fields = effectiveSettings.ToDictionary(kv => kv.Key, kv => (object)kv.Value)
                });
            }

            // Equity curve from the DataTable, plus the sheet's max-drawdown column
            // when the workbook has it.
            var equityArtifact = ExtractEquityCurve(workbook, equity);
            // ExtractEquityCurve returns null when the equity table is missing or empty, and no
            // placeholder artifact is added in that case.
            if (equityArtifact != null) run.Artifacts.Add(equityArtifact);

            // Trade List: prefer the sheet's named ranges — fall back to the trade items.
            var tradeList = ExtractTradeListFromSheet(workbook) ?? ExtractTradeList(trades);
            // The sheet path returns null in these cases: no workbook or Trade List sheet, no data
            // rows, no named header that resolves, or an exception while reading. Only then are
            // the trade items used, and that path is null too when the list is empty.
            if (tradeList != null) run.Artifacts.Add(tradeList);

            // Annual comes before monthly, and the artifact list keeps that order. Each call adds
            // nothing for a null or empty list.
            AddPeriodPerformance(run, "annualPerformance", "Annual Performance", annual);
            AddPeriodPerformance(run, "monthlyPerformance", "Monthly Performance", monthly);

            // Then: dump every other worksheet generically so reports still carry
            // the long tail of stats (filter stats, compliance, key stats, etc.).
            if (workbook is not null)
                AddGenericSheets(run, workbook);

            // Artifacts keep insertion order: summary, settings, equity, trade list, the period
            // tables, then generic sheets in workbook order.
            return run;
        }

        /// <summary>
        /// Turns a finished Scan (already extracted, no workbook involved) into the
        /// settings card and the table artifact the report renders — one row per
        /// (symbol, bar) where the script's signal fired, newest first, carrying the
        /// script's output values on that bar.
        /// </summary>
        public static RunArtifacts ExtractScan(
            LocalApiEngine.ScanResult scan,
            string? watchlist, int universeCount, string? indexMask,
            DateTime from, DateTime to, string adjustment)
        {
            // Scan runs never touch a workbook; everything below comes from the ScanResult and the
            // request arguments.
            var run = new RunArtifacts
            {
                RunId = Guid.NewGuid().ToString("N")[..12],
                CreatedUtc = DateTime.UtcNow,
                ReportType = "scan",
                Artifacts = new List<ReportArtifact>(),
            };

            // With no watchlist name the universe is shown as a count, so 500 becomes "500
            // symbols". Dates are formatted yyyy-MM-dd, while DateCount and RowCount stay numeric.
            var settings = new Dictionary<string, object>
            {
                ["Script"] = scan.Script,
                ["Universe"] = string.IsNullOrEmpty(watchlist) ? $"{universeCount} symbols" : watchlist,
                ["From"] = from.ToString("yyyy-MM-dd"),
                ["To"] = to.ToString("yyyy-MM-dd"),
                ["Adjustment"] = adjustment,
                ["Dates scanned"] = scan.DateCount,
                ["Signal rows"] = scan.RowCount,
            };
            // The mask row appears only when a mask was supplied; the ! just silences the nullable
            // warning after the IsNullOrEmpty check.
            if (!string.IsNullOrEmpty(indexMask))
                settings["Index membership mask"] = indexMask!;
            // Marks a truncated result on the card so readers know the older signal rows are
            // absent from the table.
            if (scan.Truncated)
                settings["Truncated"] = "yes — oldest rows dropped by maxRows";
            run.Artifacts.Add(new ReportArtifact
            {
                Name = "scanSettings", SemanticType = "settings", Title = "Scan Settings",
                Fields = settings,
            });

            // Columns: symbol/date first, then every output value the engine returned
            // per row.
            var columns = new List<string> { "symbol", "date" };
            // A null ValueNames list gives a table with only the symbol and date columns.
            columns.AddRange(scan.ValueNames ?? new List<string>());

            var rows = new List<object?[]>(scan.Rows.Count);
            // Newest date first. Rows on the same date are ordered by symbol ignoring case, so
            // "msft" and "MSFT" compare equal and both follow "AAPL".
            foreach (var r in scan.Rows.OrderByDescending(x => x.Date).ThenBy(x => x.Symbol, StringComparer.OrdinalIgnoreCase))
            {
                var row = new object?[columns.Count];
                row[0] = r.Symbol;
                row[1] = r.Date.ToString("yyyy-MM-dd");
                // Value columns start at index 2, after the two fixed ones. Each name is looked up
                // in the row's Values and rounded to 4 places, so 1.234567 becomes 1.2346; a name
                // the row lacks leaves a null cell.
                for (int i = 2; i < columns.Count; i++)
                    row[i] = r.Values.TryGetValue(columns[i], out var v) ? (object)Math.Round(v, 4) : null;
                rows.Add(row);
            }

            run.Artifacts.Add(new ReportArtifact
            {
                Name = "scanResults", SemanticType = "scanResults", Title = "Scan Results",
                Description = "Every date the script's signal fired, per symbol (most recent first), with the script's output values on that bar. " +
                              "Click a row to chart the symbol around its signal date.",
                Columns = columns, Rows = rows,
            });

            return run;
        }

        /// <summary>
        /// Turns a finished Snapshot (already extracted, no workbook involved — same
        /// as <see cref="ExtractScan"/>) into the settings card and the table artifact
        /// the report renders: one dynamic column per configured script output, one
        /// row per symbol, each cell that symbol's value at its last bar on/before
        /// the report date.
        /// </summary>
        public static RunArtifacts ExtractSnapshot(
            LocalApiEngine.SnapshotResult snap,
            string? watchlist, string? indexMask, string adjustment)
        {
            var run = new RunArtifacts
            {
                RunId = Guid.NewGuid().ToString("N")[..12],
                CreatedUtc = DateTime.UtcNow,
                ReportType = "snapshot",
                Artifacts = new List<ReportArtifact>(),
            };

            // A null AsOfDate shows as "latest bar". The universe and mask rows follow the same
            // rules as the scan card.
            var settings = new Dictionary<string, object>
            {
                ["As of"] = snap.AsOfDate?.ToString("yyyy-MM-dd") ?? "latest bar",
                ["Universe"] = string.IsNullOrEmpty(watchlist) ? $"{snap.UniverseCount} symbols" : watchlist,
                ["Adjustment"] = adjustment,
                ["Symbols reported"] = snap.RowCount,
            };
            if (!string.IsNullOrEmpty(indexMask))
                settings["Index membership mask"] = indexMask!;
            // The skipped-count and empty-column rows are added only when there is something to
            // report.
            if (snap.SkippedNoData > 0)
                settings["Skipped (no data at date)"] = snap.SkippedNoData;
            if (snap.EmptyColumns is { Count: > 0 })
                settings["Empty columns"] = string.Join(", ", snap.EmptyColumns);
            run.Artifacts.Add(new ReportArtifact
            {
                Name = "snapshotSettings", SemanticType = "settings", Title = "Snapshot Settings",
                Fields = settings,
            });

            // Columns: symbol/name/date first, then each configured script output.
            var columns = new List<string> { "symbol", "name", "date" };
            // Script outputs sit after symbol, name and date, which is why the value loop below
            // starts at index 3.
            columns.AddRange(snap.Columns ?? new List<string>());

            var rows = new List<object?[]>(snap.Rows.Count);
            // Snapshot rows keep the order the engine returned them in; unlike the scan table, no
            // sorting is applied here.
            foreach (var r in snap.Rows)
            {
                var row = new object?[columns.Count];
                row[0] = r.Symbol;
                row[1] = r.Name;
                row[2] = r.Date.ToString("yyyy-MM-dd");
                for (int i = 3; i < columns.Count; i++)
                    row[i] = r.Values.TryGetValue(columns[i], out var v) ? (object)Math.Round(v, 4) : null;
                rows.Add(row);
            }

            run.Artifacts.Add(new ReportArtifact
            {
                Name = "snapshotResults", SemanticType = "snapshotResults", Title = "Snapshot Results",
                Description = "One row per symbol: each configured script output evaluated at the symbol's last trading bar on or before the report date. " +
                              "Click a row to chart the symbol around that date.",
                Columns = columns, Rows = rows,
            });

            return run;
        }

        /// <summary>
        /// Turns a finished Template Values run (already extracted, no workbook
        /// involved — same as <see cref="ExtractScan"/>/<see cref="ExtractSnapshot"/>)
        /// into the settings card and the table artifact the report renders: every
        /// template column, including Excel-formula ones, one row per symbol. Doubles
        /// are rounded; every other value passes through as it is.
        /// </summary>
        public static RunArtifacts ExtractTemplateValues(
            LocalApiEngine.TemplateValuesResult tv,
            string? watchlist, string adjustment)
        {
            var run = new RunArtifacts
            {
                RunId = Guid.NewGuid().ToString("N")[..12],
                CreatedUtc = DateTime.UtcNow,
                ReportType = "templatevalues",
                Artifacts = new List<ReportArtifact>(),
            };

            var settings = new Dictionary<string, object>
            {
                ["Template"] = tv.Template,
                ["Sheet"] = tv.Sheet,
                ["As of"] = tv.AsOfDate?.ToString("yyyy-MM-dd") ?? "latest bar",
                ["Universe"] = string.IsNullOrEmpty(watchlist) ? $"{tv.UniverseCount} symbols" : watchlist,
                ["Adjustment"] = adjustment,
                ["Symbols reported"] = tv.RowCount,
                ["Visible after template filter"] = tv.VisibleCount,
                ["Elapsed (s)"] = tv.ElapsedSeconds,
            };
            // Collects the headers of columns flagged IsCalculated. When Columns is null the
            // result is null, and the pattern check below skips the row.
            var calculated = tv.Columns?.Where(c => c.IsCalculated).Select(c => c.Header).ToList();
            if (calculated is { Count: > 0 })
                settings["Calculated columns"] = string.Join(", ", calculated);
            run.Artifacts.Add(new ReportArtifact
            {
                Name = "templateValuesSettings", SemanticType = "settings", Title = "Template Values Settings",
                Fields = settings,
            });

            // Columns: symbol/name/date/inReport first, then each template column, in
            // the template's own header order.
            var columns = new List<string> { "symbol", "name", "date", "inReport" };
            // Template headers keep the template's own order; a null Columns list leaves only the
            // four fixed columns.
            columns.AddRange((tv.Columns ?? new List<LocalApiEngine.TemplateValuesColumn>()).Select(c => c.Header));

            // Rows may be null here, unlike in the scan and snapshot paths, and is then treated as
            // an empty list.
            var rows = new List<object?[]>(tv.Rows?.Count ?? 0);
            foreach (var r in tv.Rows ?? new List<LocalApiEngine.TemplateValuesRow>())
            {
                var row = new object?[columns.Count];
                row[0] = r.Symbol;
                row[1] = r.Name;
                // Date is nullable, so a row with no date gets a null cell rather than a formatted
                // string.
                row[2] = r.Date?.ToString("yyyy-MM-dd");
                // inReport is "Y" for rows the template's filter left visible and an empty string
                // otherwise, never null.
                row[3] = r.Visible ? "Y" : "";
                // Only doubles are rounded to 4 places. Strings, booleans or other values from
                // formula columns are stored untouched, and a header missing from the row's Values
                // gives null.
                for (int i = 4; i < columns.Count; i++)
                    row[i] = r.Values.TryGetValue(columns[i], out var v)
                        ? (v is double d ? (object)Math.Round(d, 4) : v)
                        : null;
                rows.Add(row);
            }

            run.Artifacts.Add(new ReportArtifact
            {
                Name = "templateValues", SemanticType = "snapshotResults", Title = "Template Values",
                Description = "One row per symbol from the template's data sheet, read back from the calculated report workbook (script and Excel-formula columns alike). " +
                              "inReport = the template's own autofilter left the row visible. Click a row to chart the symbol.",
                Columns = columns, Rows = rows,
            });

            return run;
        }

        /// <summary>
        /// Turns a finished Rank &amp; Indexing run into the report-card artifacts,
        /// from the <b>workbook's</b> Indexes and AverageRank sheets. The
        /// <see cref="ReportArtifact.SemanticType"/> names are the chart renderers'
        /// contract.
        /// </summary>
        public static RunArtifacts ExtractRankIndex(
            IWorkbook wb, string rankScript, string? filterScript,
            string? universeName, int universeCount,
            DateTime from, DateTime to, string adjustment, string? reportFile, string? survivorship = null)
        {
            var run = new RunArtifacts
            {
                RunId = Guid.NewGuid().ToString("N")[..12],
                CreatedUtc = DateTime.UtcNow,
                ReportType = "rankindex",
                Artifacts = new List<ReportArtifact>(),
            };

            // The comparison index's name for the settings card.
            var compName = wb.Names["ER_SETTING_COMPARISONINDEXCOMPONENTSYMBOLS"]?.RefersToRange?.Text;
            // The comparison index entry uses the text of the component-symbols named range, or
            // "$NDX" when the name or its range is missing. The fixed explanatory entries are
            // literal text and appear on every rank card.
            var settings = new Dictionary<string, object>
            {
                ["Ranking script"] = rankScript,
                ["Filter"] = string.IsNullOrEmpty(filterScript) ? "None" : filterScript!,
                ["Universe"] = universeName ?? $"{universeCount} symbols",
                ["From"] = from.ToString("yyyy-MM-dd"),
                ["To"] = to.ToString("yyyy-MM-dd"),
                ["Adjustment"] = adjustment,
                ["Index semantics"] = "Informational, not achievable returns: frictionless, equal-weight, daily-rebalanced baskets; no transaction costs modeled (by design)",
                ["Comparison index"] = (compName ?? "$NDX") + " (price basis — sits below total-return baskets)",
                // A name that vanishes books 0% on its last day — right for
                // acquisitions/buyouts, mildly kind to bankruptcies.
                ["Discontinued names"] = "book 0% on their final day (correct for buyouts, slightly kind to failures)",
            };
            // The optional survivorship and report-file rows appear only when their arguments are
            // non-empty.
            if (!string.IsNullOrEmpty(survivorship))
                settings["Survivorship"] = survivorship!;
            if (!string.IsNullOrEmpty(reportFile))
                settings["Debug report file"] = reportFile!;
            run.Artifacts.Add(new ReportArtifact
            {
                Name = "rankSettings", SemanticType = "settings", Title = "Ranking & Indexing Settings",
                Fields = settings,
            });

            // Curves and rankings are each optional; a missing sheet or a read failure can leave
            // the settings card as the only artifact.
            var curves = ExtractIndexCurves(wb);
            if (curves != null) run.Artifacts.Add(curves);

            var rankings = ExtractRankings(wb);
            if (rankings != null) run.Artifacts.Add(rankings);

            return run;
        }

        /// <summary>
        /// Turns a finished Monte Carlo resampling into the report artifacts: the
        /// inputs card, a per-fraction summary table, and one cumulative
        /// distribution table per fixed fraction.
        /// </summary>
        public static RunArtifacts ExtractMonteCarlo(
            string source, int tradeCount, int numSimulations, int tradesPerSimulation,
            List<LocalApiEngine.MonteCarloFractionDto> fractions,
            List<(double FixedFraction, double[] FinalEquity, double[] MaxDrawdown)> distributions)
        {
            var run = new RunArtifacts
            {
                RunId = Guid.NewGuid().ToString("N")[..12],
                CreatedUtc = DateTime.UtcNow,
                ReportType = "montecarlo",
                Artifacts = new List<ReportArtifact>(),
            };

            // The inputs card always carries all four values, whatever the distributions contain.
            run.Artifacts.Add(new ReportArtifact
            {
                Name = "mcSettings", SemanticType = "settings", Title = "Monte Carlo Inputs",
                Description = "What was resampled: the source trade list and the simulation shape. " +
                              "Each simulation draws trades at random (with replacement) from the source returns and compounds them in a random order.",
                Fields = new Dictionary<string, object>
                {
                    ["Source"] = source,
                    ["Source trades"] = tradeCount,
                    ["Simulations"] = numSimulations,
                    ["Trades per simulation"] = tradesPerSimulation,
                },
            });

            // One row per entry in fractions, in list order. Values pass through unrounded, unlike
            // in the distribution tables below.
            run.Artifacts.Add(new ReportArtifact
            {
                Name = "mcSummary", SemanticType = "table", Title = "Distribution Summary",
                Description = "Per fixed fraction of equity risked: the 5th/50th/95th percentile final equity (multiple of starting equity, 1.0 = breakeven), " +
                              "the 5th/50th/95th percentile max drawdown (positive percent), and the share of simulations ending at a loss.",
                Columns = new List<string> { "fixedFraction", "finalEquityP5", "finalEquityP50", "finalEquityP95", "maxDrawdownPctP5", "maxDrawdownPctP50", "maxDrawdownPctP95", "probLossPct" },
                Rows = fractions.Select(f => new object?[]
                {
                    f.FixedFraction, f.FinalEquityP5, f.FinalEquityP50, f.FinalEquityP95,
                    f.MaxDrawdownPctP5, f.MaxDrawdownPctP50, f.MaxDrawdownPctP95, f.ProbLossPct
                }).ToList(),
            });

            // Each tuple becomes its own table artifact, and its Name embeds the fraction to two
            // decimals: 0.1 gives "mcDistribution:FF 0.10". Two fractions that round to the same
            // text would share a name.
            foreach (var (fraction, finalEquity, maxDrawdown) in distributions)
            {
                // The row count comes from FinalEquity. MaxDrawdown is read with the same index,
                // so it must be at least as long.
                var count = finalEquity.Length;
                var rows = new List<object?[]>(count);
                for (int i = 0; i < count; i++)
                {
                    // Probability spreads evenly from 0 to 1 by position: with 5 values the rows
                    // get 0, 0.25, 0.5, 0.75 and 1. A single value gets 1.0 to avoid dividing by
                    // zero, and an empty array adds no rows.
                    var probability = count == 1 ? 1.0 : (double)i / (count - 1);
                    // Drawdown is scaled from a fraction to percent, so 0.183 becomes 18.3. Rows
                    // pair values by index in array order, so the probability column reads as a
                    // distribution only if each array arrives sorted ascending.
                    rows.Add(new object?[]
                    {
                        Math.Round(probability, 6), Math.Round(finalEquity[i], 4), Math.Round(maxDrawdown[i] * 100.0, 4)
                    });
                }

                run.Artifacts.Add(new ReportArtifact
                {
                    Name = $"mcDistribution:FF {fraction:0.00}", SemanticType = "table",
                    Title = $"Cumulative Distribution — Fixed Fraction {fraction:0.00}",
                    Description = "Final equity and max drawdown of every simulation, each column sorted ascending: " +
                                  "at cumulativeProbability p, a share p of simulations came in at or below that column's value.",
                    Columns = new List<string> { "cumulativeProbability", "finalEquity", "maxDrawdownPct" },
                    Rows = rows,
                });
            }

            return run;
        }

        /// <summary>
        /// Reads the Indexes sheet back out of the workbook: one series per sheet
        /// row, named after the row's label, one point per date column — values the
        /// engine could not index come through as null points (the line breaks).
        /// </summary>
        private static ReportArtifact? ExtractIndexCurves(IWorkbook wb)
        {
            try
            {
                // Any exception from the sheet lookup or the helpers is caught below and turns
                // into a null result.
                var ws = wb.Worksheets["Indexes"];
                var dataRange = ExcelReportsHelper.GetWorksheetDataRange(ws);
                var datesRow = ExcelReportsHelper.GetWorksheetDateRowRange(ws);
                if (dataRange is null || datesRow is null || dataRange.RowCount == 0) return null;
                // Column 0 of the data range holds the row label and column 1 is not read; each
                // column from index 2 on is one date. A 12-column data range gives 10 dates.
                var colCount = dataRange.ColumnCount - 2;
                if (colCount <= 0) return null;

                var dates = new DateTime?[colCount];
                for (int d = 0; d < colCount; d++)
                {
                    // Each date comes from intersecting the data column with the date row. A cell
                    // that is not a numeric serial leaves that date null, and such columns are
                    // dropped from the output later.
                    var dc = dataRange[0, 2 + d].EntireColumn.Intersect(datesRow);
                    dates[d] = dc is not null && dc.Value is double dv ? wb.NumberToDateTime(dv) : null;
                }

                // The benchmark's name and component symbols from their named ranges.
                var compName = wb.Names["ER_SETTING_COMPARISONINDEXNAME"]?.RefersToRange?.Text?.Trim();
                // Both named values are trimmed. Either may be null when its name or range is
                // missing, which turns off the benchmark relabelling below.
                var compComp = wb.Names["ER_SETTING_COMPARISONINDEXCOMPONENTSYMBOLS"]?.RefersToRange?.Text?.Trim();

                var headers = new List<string>();
                var series = new List<double?[]>();
                for (int row = 0; row < dataRange.RowCount; row++)
                {
                    var name = dataRange[row, 0].Text;
                    // Blank-label rows are skipped entirely, so headers and series stay
                    // index-aligned.
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // Value treats non-numeric cells and NaN as missing, so gaps come through as
                    // null points.
                    double? Value(int c) => dataRange[row, 2 + c].Value is double dv && !double.IsNaN(dv) ? dv : null;
                    var pts = new double?[colCount];
                    for (int c = 0; c < colCount; c++) pts[c] = Value(c);
                    // Label the benchmark row with its component symbols as well;
                    // bands/baskets keep their sheet names.
                    var label = name.Trim();
                    // The match is exact and case-sensitive after trimming. A row "X" with
                    // components "A,B" becomes "X (A,B)"; without both named values the label
                    // stays as it is.
                    if (!string.IsNullOrEmpty(compName) && label == compName && !string.IsNullOrEmpty(compComp))
                        label = compName + " (" + compComp + ")";
                    headers.Add(label);
                    series.Add(pts);
                }
                // No labelled rows means there is nothing to chart.
                if (headers.Count == 0) return null;

                var columns = new List<string> { "date" };
                columns.AddRange(headers);
                // Walk the date columns from last to first; columns without a date
                // are skipped.
                var rows = new List<object?[]>(colCount);
                // Rows are emitted from the rightmost date column to the leftmost, so the table
                // lists the last sheet column first.
                for (int d = colCount - 1; d >= 0; d--)
                {
                    if (dates[d] is null) continue;
                    var r = new object?[columns.Count];
                    r[0] = dates[d]!.Value.ToString("yyyy-MM-dd");
                    for (int s = 0; s < headers.Count; s++)
                        r[s + 1] = series[s][d] is { } v ? Math.Round(v, 4) : null;
                    rows.Add(r);
                }

                return new ReportArtifact
                {
                    Name = "indexCurves",
                    SemanticType = "indexCurves",
                    Title = "Rotating & Static Indexes (base 100)",
                    Description = "Each line tracks an equal-weight basket of the stocks in one rank band (e.g. 90–100 = the top decile by the ranking script), compounded daily from 100. Rotating (_R) re-picks the basket every day from the previous day's ranks; Static (_S) keeps the stocks it started with. COMP is the benchmark price index. These are informational, frictionless indexes — no trading costs — not returns you could achieve.",
                    Columns = columns,
                    Rows = rows,
                };
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "rankindex: index curves extraction failed");
                return null;
            }
        }

        /// <summary>
        /// Reads the AverageRank sheet: one row per symbol, sorted by average
        /// rank descending (best first).
        /// </summary>
        private static ReportArtifact? ExtractRankings(IWorkbook wb)
        {
            try
            {
                var ws = wb.Worksheets["AverageRank"];
                var data = ExcelReportsHelper.GetWorksheetDataRange(ws);
                var datesRow = ExcelReportsHelper.GetWorksheetDateRowRange(ws);
                // Needs at least the symbol, name and average-rank columns. Columns 3 and 4 are
                // optional because Cell returns null past the range's width.
                if (data is null || data.RowCount == 0 || data.ColumnCount < 3) return null;

                // Cell yields null for an out-of-range column, a non-numeric cell or NaN.
                static double? Cell(IRange r, int row, int c)
                    => c < r.ColumnCount && r[row, c].Value is double dv && !double.IsNaN(dv) ? dv : null;

                // One date, read above column 2, labels every row. If that cell is not a numeric
                // serial, the date column is null for all rows.
                var dateCell = data[0, 2].EntireColumn.Intersect(datesRow)?.Value;
                var latest = dateCell is double dv ? wb.NumberToDateTime(dv).ToString("yyyy-MM-dd") : null;

                var rows = new List<object?[]>();
                for (int row = 0; row < data.RowCount; row++)
                {
                    var sym = data[row, 0].Text;
                    if (string.IsNullOrWhiteSpace(sym)) continue;
                    var avgRank = Cell(data, row, 2);
                    var prevAvgRank = Cell(data, row, 3);
                    var lastRank = Cell(data, row, 4);
                    // Arithmetic on nullable doubles gives null when any operand is null. Example:
                    // rank 0.80, prev 0.75 and last 0.72 give change 0.05, prior change 0.03 and
                    // acceleration 0.02.
                    var rankChange = avgRank - prevAvgRank;
                    var prevRankChange = prevAvgRank - lastRank;
                    var rankAccel = rankChange - prevRankChange;
                    // The average rank must stay at index 3 of this array, because the sort below
                    // reads r[3].
                    rows.Add(new object?[]
                    {
                        sym.Trim(),
                        data[row, 1].Text,
                        latest,
                        avgRank is { } r0 ? Math.Round(r0, 4) : null,
                        prevAvgRank is { } r1 ? Math.Round(r1, 4) : null,
                        rankChange is { } r2 ? Math.Round(r2, 4) : null,
                        rankAccel is { } r3 ? Math.Round(r3, 4) : null,
                    });
                }
                // Blank-symbol rows were skipped; if none remain, no rankings artifact is
                // produced.
                if (rows.Count == 0) return null;

                // Rows without a rank sort last.
                double CellVal(object?[] r) => r[3] is double d ? d : double.MinValue;
                // Descending: best ranks first.
                rows.Sort((a, b)
                    => Comparer<double>.Default.Compare(CellVal(b), CellVal(a)));

                // SemanticType "snapshotResults" reuses the snapshot table renderer. The seven
                // column names match the seven values built per row.
                return new ReportArtifact
                {
                    Name = "rankings", SemanticType = "snapshotResults",
                    Title = "Current Rankings (percentile 0–1, smoothed)",
                    Description = "Where each stock sits in the pack right now: its ranking-script value converted to a percentile against all the others (1 = strongest, 0 = weakest), smoothed over the rank-averaging window. rankChange compares to the prior day; rankAccel is the change in that change. Click a row to chart the symbol.",
                    Columns = new List<string> { "symbol", "name", "date", "rank", "prevRank", "rankChange", "rankAccel" },
                    Rows = rows,
                };
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "rankindex: rankings extraction failed");
                return null;
            }
        }

        /// <summary>
        /// Builds the equity curve from the engine's DataTable, which must have Date, Equity Close
        /// and Cumulative Return % columns because DataRow indexing by name throws otherwise. The
        /// workbook only contributes the optional drawdown column. Returns null for a null or empty
        /// table.
        /// </summary>
        private static ReportArtifact? ExtractEquityCurve(IWorkbook? workbook, DataTable? equity)
        {
            if (equity is null || equity.Rows.Count == 0) return null;

            // The sheet's max-drawdown column is only used when it lines up row for
            // row with the equity table.
            var maxDD = ReadColumnValues(workbook, "Daily Equity Data", "COL_MAX_DD_PCT");
            // A length mismatch, such as 250 sheet rows against 252 table rows, drops the drawdown
            // column entirely rather than misaligning it with the dates.
            var maxDDOk = maxDD is not null && maxDD.Length == equity.Rows.Count;

            var columns = new List<string> { "date", "equity", "cumulativeReturnPct" };
            if (maxDDOk) columns.Add("maxDrawdownToDatePct");

            var rows = new List<object?[]>(equity.Rows.Count);
            for (int i = 0; i < equity.Rows.Count; i++)
            {
                var dr = equity.Rows[i];
                var row = new object?[columns.Count];
                row[0] = dr["Date"] is DateTime d ? d.ToString("yyyy-MM-dd") : null;
                // Non-double equity or return cells become 0.0 rather than null, so those two
                // series never break. A non-DateTime date becomes null.
                row[1] = dr["Equity Close"] is double eq ? Math.Round(eq, 2) : 0.0;
                row[2] = dr["Cumulative Return %"] is double cr ? Math.Round(cr, 4) : 0.0;
                if (maxDDOk)
                {
                    var dd = maxDD![i];
                    // Drawdown is forced negative and converted to percent whatever the sheet's
                    // sign: 0.125 and -0.125 both become -12.5. Null sheet cells stay null.
                    row[3] = dd is double ddv ? Math.Round(-Math.Abs(ddv) * 100.0, 4) : null;
                }
                rows.Add(row);
            }

            return new ReportArtifact
            {
                Name = "equityCurve", SemanticType = "equityCurve", Title = "Portfolio Equity",
                Description = "The portfolio's total value day by day through the simulation — cash plus open positions marked at each close. Hover or click trades in the Trade List to see where they sit on this curve.",
                Columns = columns, Rows = rows
            };
        }

        /// <summary>
        /// Reads the Trade List straight off the (already calculated) sheet via
        /// <see cref="TradeListSheetColumns"/> — the named header ranges that locate
        /// each column.
        /// </summary>
        private static ReportArtifact? ExtractTradeListFromSheet(IWorkbook? workbook)
        {
            try
            {
                // A null workbook or a missing Trade List sheet gives null, which lets Extract
                // fall back to the trade items.
                var tl = workbook?.Worksheets["Trade List"];
                if (tl is null) return null;
                var data = ExcelReportsHelper.GetWorksheetDataRange(tl);
                if (data is null || data.RowCount == 0) return null;

                // Only the columns whose named header exists on the sheet.
                var read = TradeListSheetColumns
                    .Select(s => (s.Name, s.Kind, Range: ExcelReportsHelper.TryGetNamedRange(tl, s.NameRange)?.EntireColumn.Intersect(data)))
                    .Where(s => s.Range is not null)
                    .ToList();
                // Each header's entire column is intersected with the data range, giving a
                // one-column range aligned with the data rows. Output columns follow the
                // TradeListSheetColumns order, minus any header that is missing. If none resolve,
                // the caller falls back to the trade items.
                if (read.Count == 0) return null;

                var rows = new List<object?[]>(data.RowCount);
                for (int r = 0; r < data.RowCount; r++)
                {
                    var row = new object?[read.Count];
                    for (int c = 0; c < read.Count; c++)
                    {
                        // [r, 0] addresses row r of the one-column range, so every output column
                        // reads the same sheet row.
                        var cell = read[c].Range![r, 0];
                        var v = cell.Value;
                        // Date cells are serial numbers converted through the workbook's own date
                        // system. Non-numeric cells, NaN and infinities become null in the numeric
                        // kinds.
                        row[c] = read[c].Kind switch
                        {
                            TLKind.Date => v is double dv ? workbook!.NumberToDateTime(dv).ToString("yyyy-MM-dd") : null,
                            TLKind.Number => v is double d && !double.IsNaN(d) && !double.IsInfinity(d) ? (object)Math.Round(d, 4) : null,
                            // The sheet stores percentages as fractions (0.2134 for
                            // 21.34%); report them as percent.
                            TLKind.PctFraction => v is double d && !double.IsNaN(d) && !double.IsInfinity(d) ? (object)Math.Round(d * 100, 4) : null,
                            // Text columns keep the cell's own formatting.
                            _ => string.IsNullOrEmpty(cell.Text) ? null : cell.Text,
                        };
                    }
                    rows.Add(row);
                }

                return new ReportArtifact
                {
                    Name = "tradeList", SemanticType = "tradeList", Title = "Trade List",
                    Description = TradeListDescription,
                    Columns = read.Select(s => s.Name).ToList(), Rows = rows
                };
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "trade list sheet extraction failed; falling back to trade items");
                return null;
            }
        }

        /// <summary>
        /// Maps each report column name to the named header range that locates it on the Trade List
        /// sheet, and to how its cells are converted. The array order is the output column order.
        /// </summary>
        private static readonly (string Name, string NameRange, TLKind Kind)[] TradeListSheetColumns =
        {
            ("symbol",     "TL_HDR_SYMBOL",     TLKind.Text),
            ("side",       "TL_HDR_SIDE",       TLKind.Text),
            ("entryDate",  "TL_HDR_ENTRYDATE",  TLKind.Date),
            ("entryPrice", "TL_HDR_ENTRYPRICE", TLKind.Number),
            ("exitDate",   "TL_HDR_EXITDATE",   TLKind.Date),
            ("exitPrice",  "TL_HDR_EXITPRICE",  TLKind.Number),
            ("shares",     "TL_HDR_SHARES",     TLKind.Number),
            ("days",       "TL_HDR_LENGTH",     TLKind.Number),
            ("pctGainLoss","TL_HDR_PLP",        TLKind.PctFraction),
            ("profitLoss", "TL_HDR_PL",         TLKind.Number),
            ("mfePct",     "TL_HDR_MFEP",       TLKind.PctFraction),
            ("maePct",     "TL_HDR_MAEP",       TLKind.PctFraction),
            ("commission", "TL_HDR_COMM",       TLKind.Number),
            ("exitReason", "TL_HDR_EXITREASON", TLKind.Text),
        };

        /// <summary>
        /// Conversion kinds: Text keeps the displayed text, Date turns a serial into yyyy-MM-dd,
        /// Number rounds to 4 places, and PctFraction multiplies by 100 and then rounds.
        /// </summary>
        private enum TLKind { Text, Date, Number, PctFraction }

        /// <summary>
        /// Fallback Trade List built from the trade items. Its columns differ from the sheet
        /// version: there is no percent gain, MFE or MAE, and barsInTrade replaces days. Null or
        /// empty input gives null.
        /// </summary>
        private static ReportArtifact? ExtractTradeList(List<TradeListItem>? trades)
        {
            if (trades is null || trades.Count == 0) return null;
            var rows = trades.Select(t =>
            {
                // Uses the free-text exit reason when present, otherwise the enum's name.
                var reason = t.ExitReasonText ?? t.ExitReason.ToString();
                // The values must stay in the same order as the 11-entry Columns list below.
                // Prices round to 4 places, and P/L and commission to 2.
                return new object?[]
                {
                    t.Symbol, t.Side.ToString(),
                    t.EntryDate.ToString("yyyy-MM-dd"), Math.Round(t.EntryPrice, 4),
                    t.ExitDate.ToString("yyyy-MM-dd"),  Math.Round(t.ExitPrice, 4),
                    t.NumShares, Math.Round(t.PL, 2), t.NumBarsInTrade,
                    (object?)reason, Math.Round(t.Commission, 2),
                };
            }).ToList();
            return new ReportArtifact
            {
                Name = "tradeList", SemanticType = "tradeList", Title = "Trade List",
                Description = TradeListDescription,
                Columns = new List<string> { "symbol", "side", "entryDate", "entryPrice", "exitDate", "exitPrice", "shares", "profitLoss", "barsInTrade", "exitReason", "commission" },
                Rows = rows
            };
        }

        /// <summary>
        /// Adds one periodPerformance table with a row per period in list order, rounding returns
        /// and drawdowns to 4 places. It does nothing for null or empty input, so Extract can call
        /// it unconditionally.
        /// </summary>
        private static void AddPeriodPerformance(RunArtifacts run, string name, string title, List<LocalApiEngine.PeriodPerformanceDto>? periods)
        {
            if (periods is null || periods.Count == 0) return;
            run.Artifacts.Add(new ReportArtifact
            {
                Name = name, SemanticType = "periodPerformance", Title = title,
                Description = "The portfolio's total return within each period, and the worst peak-to-trough drawdown it experienced inside that period.",
                Columns = new List<string> { "period", "totalReturnPct", "maxDrawdownPct" },
                Rows = periods.Select(p => new object?[]
                {
                    p.Period, Math.Round(p.TotalReturnPct, 4), Math.Round(p.MaxDrawdownPct, 4)
                }).ToList()
            });
        }

        /// <summary>
        /// Dumps every non-consumed worksheet as a simple rectangle: the first row
        /// gives the column names, numbers stay numbers and everything else lands as
        /// the cell's text. At most <see cref="GenericSheetMaxRows"/> data rows.
        /// </summary>
        private static void AddGenericSheets(RunArtifacts run, IWorkbook workbook)
        {
            // Sheets are visited in workbook order, so the generic tables follow the sheet tab
            // order.
            foreach (IWorksheet ws in workbook.Worksheets)
            {
                try
                {
                    // The set's comparer ignores case, so "trade list" is skipped as well.
                    if (ConsumedSheets.Contains(ws.Name)) continue;
                    var data = ExcelReportsHelper.GetWorksheetDataRange(ws);
                    // Needs a header row plus at least one data row.
                    if (data is null || data.RowCount < 2 || data.ColumnCount < 1) continue;

                    // rowCount includes the header row, so 201 covers 200 data rows; a 50-row
                    // sheet reads data rows 1 through 49.
                    var rowCount = Math.Min(data.RowCount, GenericSheetMaxRows + 1);
                    var columns = new List<string>();
                    // Header texts become column names as they are; only a null Text falls back to
                    // col1, col2 and so on.
                    for (int c = 0; c < data.ColumnCount; c++)
                        columns.Add(data[0, c].Text ?? $"col{c + 1}");

                    var rows = new List<object?[]>();
                    for (int r = 1; r < rowCount; r++)
                    {
                        var line = new object?[data.ColumnCount];
                        bool any = false;
                        for (int c = 0; c < data.ColumnCount; c++)
                        {
                            var raw = data[r, c].Value;
                            // Finite doubles stay numeric, while NaN and infinities become null.
                            // Anything else uses the cell's display text, with empty text stored
                            // as null.
                            line[c] = raw switch
                            {
                                double ds => double.IsNaN(ds) || double.IsInfinity(ds) ? null : (object?)ds,
                                _ => string.IsNullOrEmpty(data[r, c].Text) ? null : data[r, c].Text,
                            };
                            if (line[c] is not null) any = true;
                        }
                        // Rows whose cells are all null are dropped, though they still used up
                        // part of the 200-row window.
                        if (any) rows.Add(line);
                    }
                    // A sheet with a header but only blank rows adds no artifact.
                    if (rows.Count == 0) continue;

                    // The "sheet:" prefix keeps these names apart from the fixed artifact names
                    // used elsewhere in the class.
                    run.Artifacts.Add(new ReportArtifact
                    {
                        Name = "sheet:" + ws.Name, SemanticType = "table", Title = ws.Name,
                        Columns = columns, Rows = rows
                    });
                }
                catch (Exception ex)
                {
                    // One unreadable sheet shouldn't sink the whole extraction — log
                    // and keep going.
                    Log.Warning(ex, "artifact extraction skipped sheet {Sheet}", ws.Name);
                }
            }
        }

        /// <summary>
        /// Reads the column under a named range off a worksheet, limited to the
        /// sheet's data range; non-numeric and NaN cells come back as null. Returns
        /// null when the sheet, the name or the range is missing, or on any error.
        /// </summary>
        private static double?[]? ReadColumnValues(IWorkbook? workbook, string sheetName, string colName)
        {
            // Any exception makes the whole result null, which the equity curve treats as having
            // no drawdown column.
            try
            {
                var ws = workbook?.Worksheets[sheetName];
                if (ws is null) return null;
                // The named range only marks the column. Intersecting its entire column with the
                // data range keeps just the data rows, so the array length equals the data row
                // count that the equity code compares against.
                var col = ExcelReportsHelper.TryGetNamedRange(ws, colName)?.EntireColumn;
                if (col is null) return null;
                var dataRange = ExcelReportsHelper.GetWorksheetDataRange(ws)?.Intersect(col);
                if (dataRange is null) return null;
                var vals = new double?[dataRange.RowCount];
                for (int i = 0; i < dataRange.RowCount; i++)
                    vals[i] = dataRange[i, 0].Value is double d && !double.IsNaN(d) ? d : null;
                return vals;
            }
            catch { return null; }
        }
    }
}
