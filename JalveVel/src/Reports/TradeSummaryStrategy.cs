using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JalveVel.Core;
using JalveVel.Edge;
using SpreadsheetGear;

namespace JalveVel.Reports
{
    /// <summary>
    /// Last strategy of the chain: writes the settings, the trade list and the daily equity of the
    /// required strategies into a copy of the trade summary template and fills its summary cells.
    /// </summary>
    class TradeSummaryStrategy : Strategy
    {
        // Trade List columns, in the order of the values each trade row gives.
        private static readonly string[] tradeListColumns = { "TL_HDR_SYMBOL", "TL_HDR_SIDE", "TL_HDR_ENTRYDATE", "TL_HDR_ENTRYPRICE",
            "TL_HDR_EXITDATE", "TL_HDR_EXITPRICE", "TL_HDR_SHARES", "TL_HDR_LENGTH", "TL_HDR_PLP", "TL_HDR_PL", "TL_HDR_MFEP",
            "TL_HDR_MAEP", "TL_HDR_COMM", "TL_HDR_EXITREASON" };

        internal IWorkbook Workbook { get; private set; }

        /// <summary>
        /// The requirement is a DailyEquityStrategy (full template) or a TradeSimulationStrategy
        /// (template without daily equity).
        /// </summary>
        internal TradeSummaryStrategy(Strategy requiredStrategy) : base(requiredStrategy)
        {
        }

        /// <summary>
        /// This is null when the requirement is a TradeSimulationStrategy, and every daily-equity
        /// step keys off that null.
        /// </summary>
        private DailyEquityStrategy DailyEquityStrategy => RequiredStrategy as DailyEquityStrategy;

        /// <summary>
        /// Takes the simulation behind the daily equity when there is one, otherwise the
        /// requirement itself.
        /// </summary>
        private TradeSimulationStrategy TradeSimulationStrategy => DailyEquityStrategy?.TradeSimulationStrategy ?? RequiredStrategy as TradeSimulationStrategy;

        protected override void Execute()
        {
            base.Execute();
            TradeSimulationSettings settings = TradeSimulationStrategy.TradeSimulationSettings;
            // A null trade list is treated as empty, so counts, sums and averages below come out
            // as 0.
            List<TradeListItem> trades = TradeSimulationStrategy.TradeList ?? new List<TradeListItem>();
            DataTable equity = DailyEquityStrategy?.Results;
            IWorkbook workbook = ExcelReportsHelper.OpenTemplateViaStream(equity != null
                ? PathResolver.ApplicationTemplateTradeSummary : PathResolver.ApplicationTemplateTradeSummaryNoDailyEquity);
            // All writes happen under the workbook-set lock, and the finally releases it even when
            // a sheet write throws.
            workbook.WorkbookSet.GetLock();
            try
            {
                new TSSimulationSettingsWrapper(workbook.Worksheets["Simulation Settings"]).ReportSettings(settings);
                writeTradeList(workbook.Worksheets["Trade List"], trades);
                // Without daily equity this stays null, and writeSummary then builds its curve
                // from the trades.
                List<double> equityCloses = equity != null ? writeDailyEquity(workbook.Worksheets["Daily Equity Data"], equity) : null;
                if (equity != null)
                {
                    writePeriods(workbook.Worksheets["Annual Performance"], equity, equityCloses, settings.StartingEquity, d => d.Year);
                    // The month key is Year*12+Month, so each month is distinct across years. For
                    // example, March 2021 gives 2021*12+3 = 24255.
                    writePeriods(workbook.Worksheets["Monthly Performance"], equity, equityCloses, settings.StartingEquity, d => d.Year * 12 + d.Month);
                }
                writeSummary(new TSSummaryWrapper(workbook.Worksheets["Trade Summary"]), settings, trades, equity, equityCloses);
            }
            finally
            {
                workbook.WorkbookSet.ReleaseLock();
            }
            // Set only after every sheet was written. If an exception occurs, Workbook keeps its
            // previous value.
            Workbook = workbook;
        }

        private static void writeTradeList(IWorksheet worksheet, List<TradeListItem> trades)
        {
            // A column whose name the sheet lacks gives a negative number, and that value is
            // skipped below.
            int[] cols = tradeListColumns.Select(name => ExcelReportsHelper.GetColNumReferredToByName(worksheet, name)).ToArray();
            int firstRow = ExcelReportsHelper.GetWorksheetDataRange(worksheet).Row;
            for (int i = 0; i < trades.Count; i++)
            {
                TradeListItem t = trades[i];
                // Percent columns are fractions of the entry cost, e.g. 50 x 100 shares = 5000,
                // and P/L 250 gives 0.05. A zero cost gives 0.
                double cost = t.EntryPrice * t.NumShares;
                object[] values = { t.Symbol, t.Side.ToString(), worksheet.Workbook.DateTimeToNumber(t.EntryDate), t.EntryPrice,
                    worksheet.Workbook.DateTimeToNumber(t.ExitDate), t.ExitPrice, t.NumShares, t.NumBarsInTrade, ratio(t.PL, cost), t.PL,
                    ratio(t.MFE, cost), ratio(t.MAE, cost), t.Commission, t.ExitReasonText ?? t.ExitReason.ToString() };
                for (int c = 0; c < cols.Length; c++)
                {
                    // Trade i goes to row firstRow + i. The values array must stay in
                    // tradeListColumns order.
                    if (cols[c] >= 0) worksheet.Cells[firstRow + i, cols[c]].Value = values[c];
                }
            }
            setDataRows(worksheet, trades.Count);
        }

        /// <summary>
        /// Copies the DailyEquity table under the sheet's headers of the same text and fills the
        /// drawdown-to-date column (COL_MAX_DD_PCT, a negative fraction of the running peak).
        /// Returns the closing equities.
        /// </summary>
        private static List<double> writeDailyEquity(IWorksheet worksheet, DataTable equity)
        {
            IRange data = ExcelReportsHelper.GetWorksheetDataRange(worksheet);
            int ddCol = ExcelReportsHelper.GetColNumReferredToByName(worksheet, "COL_MAX_DD_PCT");
            // The header row is the row directly above the data range, across its full width.
            IRange headers = worksheet.Cells[data.Row - 1, data.Column, data.Row - 1, data.Column + data.ColumnCount - 1];
            var closes = new List<double>();
            // Starting at double.MinValue lets the first close become the first peak.
            double peak = double.MinValue;
            foreach (IRange header in headers)
            {
                // Sheet headers with no table column of that text are left empty.
                if (!equity.Columns.Contains(header.Text)) continue;
                for (int r = 0; r < equity.Rows.Count; r++)
                {
                    object v = equity.Rows[r][header.Text];
                    // Dates are written as workbook serial numbers so the cells hold date values.
                    worksheet.Cells[data.Row + r, header.Column].Value = v is DateTime d ? worksheet.Workbook.DateTimeToNumber(d) : v;
                }
            }
            for (int r = 0; r < equity.Rows.Count; r++)
            {
                // The table must have an "Equity Close" column of type double, or the cast throws.
                double close = (double)equity.Rows[r]["Equity Close"];
                closes.Add(close);
                peak = Math.Max(peak, close);
                // The drawdown is negative or zero, e.g. a close of 90 under a peak of 100 gives
                // -0.1.
                if (ddCol >= 0) worksheet.Cells[data.Row + r, ddCol].Value = ratio(close - peak, peak);
            }
            setDataRows(worksheet, equity.Rows.Count);
            return closes;
        }

        /// <summary>
        /// Writes one row per period of the daily equity: the period's last date, its return over
        /// the previous period's last close (the starting equity for the first period) and its
        /// largest drawdown from a peak within the period (a negative fraction, the period's base
        /// counting as its first peak). The run has no comparison series, so the comparison
        /// columns stay empty. The sheet's COL_ names are then pointed at the rows written.
        /// </summary>
        private static void writePeriods(IWorksheet worksheet, DataTable equity, List<double> closes, double start, Func<DateTime, int> period)
        {
            int[] cols = new[] { "COL_PERIOD", "COL_TOTAL_RETURN", "COL_MAX_DD" }.Select(name => ExcelReportsHelper.GetColNumReferredToByName(worksheet, name)).ToArray();
            // Period rows start on the row of the COL_PERIOD name.
            int firstRow = worksheet.Names["COL_PERIOD"].RefersToRange.Row, row = firstRow;
            // The first period's return and drawdown are measured from the starting equity.
            double periodStart = start, peak = start, drawdown = 0;
            for (int r = 0; r < closes.Count; r++)
            {
                DateTime date = (DateTime)equity.Rows[r]["Date"];
                peak = Math.Max(peak, closes[r]);
                drawdown = Math.Min(drawdown, ratio(closes[r] - peak, peak));
                // Rows are grouped while the next date has the same key, so each period is written
                // at its last row. Rows must be in date order for this grouping.
                if (r + 1 < closes.Count && period((DateTime)equity.Rows[r + 1]["Date"]) == period(date)) continue;
                // The return is taken over the previous period's close, e.g. 10000 rising to 11000
                // gives 0.1.
                object[] values = { worksheet.Workbook.DateTimeToNumber(date), ratio(closes[r] - periodStart, periodStart), drawdown };
                for (int c = 0; c < cols.Length; c++) worksheet.Cells[row, cols[c]].Value = values[c];
                row++;
                // The next period's base and initial peak are this period's last close.
                periodStart = peak = closes[r];
                drawdown = 0;
            }
            // With no closes nothing was written, and the names keep their template ranges.
            if (row == firstRow) return;
            // Every sheet-level name is cut down to its first column over the written rows.
            foreach (IName name in worksheet.Names)
                name.RefersTo = "=" + name.RefersToRange[0, 0, row - firstRow - 1, 0].GetAddress(true, true, ReferenceStyle.A1, true);
        }

        private static void writeSummary(TSSummaryWrapper summary, TradeSimulationSettings settings, List<TradeListItem> trades, DataTable equity, List<double> equityCloses)
        {
            double start = settings.StartingEquity;
            double netProfit = trades.Sum(t => t.PL);
            List<double> wins = trades.Where(t => t.PL > 0).Select(t => t.PL).ToList();
            // Zero-P/L trades count as losses here and also end a winning run below.
            List<double> losses = trades.Where(t => t.PL <= 0).Select(t => t.PL).ToList();
            List<double> plPct = trades.Select(t => ratio(t.PL, t.EntryPrice * t.NumShares)).ToList();
            List<double> mfePct = trades.Select(t => ratio(t.MFE, t.EntryPrice * t.NumShares)).ToList();
            List<double> maePct = trades.Select(t => ratio(t.MAE, t.EntryPrice * t.NumShares)).ToList();

            // Without daily equity the curve is the starting equity plus the closed trades' P/L.
            List<double> curve = equityCloses ?? trades.OrderBy(t => t.ExitDate).Aggregate(new List<double> { start }, (l, t) => { l.Add(l[l.Count - 1] + t.PL); return l; });
            List<DateTime> dates = equity != null ? equity.Rows.Cast<DataRow>().Select(r => (DateTime)r["Date"]).ToList()
                : trades.Select(t => t.EntryDate).Concat(trades.Select(t => t.ExitDate)).ToList();
            double days = dates.Count > 0 ? (dates.Max() - dates.Min()).TotalDays : 0;
            double end = curve.Count > 0 ? curve[curve.Count - 1] : start;
            // The summary drawdown is an amount (peak minus equity, never negative), unlike the
            // negative fractions on the equity sheets.
            double peak = double.MinValue, maxDrawdown = 0;
            foreach (double e in curve)
            {
                peak = Math.Max(peak, e);
                maxDrawdown = Math.Max(maxDrawdown, peak - e);
            }

            // Runs follow the trade list order as given.
            int winRun = 0, lossRun = 0, maxWinRun = 0, maxLossRun = 0;
            foreach (TradeListItem t in trades)
            {
                winRun = t.PL > 0 ? winRun + 1 : 0;
                lossRun = t.PL > 0 ? 0 : lossRun + 1;
                maxWinRun = Math.Max(maxWinRun, winRun);
                maxLossRun = Math.Max(maxLossRun, lossRun);
            }

            double avgWin = wins.Count > 0 ? wins.Average() : 0, avgLoss = losses.Count > 0 ? Math.Abs(losses.Average()) : 0;
            // Pessimistic return ratio: wins cut and losses raised by the square root of their counts.
            double prr = ratio((wins.Count - Math.Sqrt(wins.Count)) * avgWin, (losses.Count + Math.Sqrt(losses.Count)) * avgLoss);

            // Sharpe ratio of the daily equity returns, annualized over 252 days.
            List<double> returns = curve.Skip(1).Select((e, i) => ratio(e - curve[i], curve[i]) - settings.RiskFreeRateOfReturn / 100 / 252).ToList();
            // This uses the sample deviation (n-1). With fewer than two returns it is 0, and the
            // Sharpe ratio then reports 0.
            double sd = returns.Count > 1 ? Math.Sqrt(returns.Sum(r => Math.Pow(r - returns.Average(), 2)) / (returns.Count - 1)) : 0;

            summary.TradeCountAll.Value = trades.Count;
            summary.TradePctAll.Value = trades.Count > 0 ? 1d : 0d;
            summary.TradePctWin.Value = ratio(wins.Count, trades.Count);
            summary.NetProfit.Value = netProfit;
            summary.NetProfitPct.Value = ratio(netProfit, start);
            summary.AvgProfitAll.Value = trades.Count > 0 ? netProfit / trades.Count : 0;
            summary.AvgProfitPctAll.Value = plPct.Count > 0 ? plPct.Average() : 0;
            summary.ExpectationDollars.Value = trades.Count > 0 ? netProfit / trades.Count : 0;
            summary.ExpectationPct.Value = plPct.Count > 0 ? plPct.Average() : 0;
            summary.TradeLengthAvg.Value = trades.Count > 0 ? trades.Average(t => t.NumBarsInTrade) : 0;
            summary.ConsecutiveWinMax.Value = maxWinRun;
            summary.ConsecutiveLossMax.Value = maxLossRun;
            summary.CommissionRate.Value = settings.CommissionPerSide;
            summary.CommissionTotal.Value = trades.Sum(t => t.Commission);
            summary.PayoffRatio.Value = ratio(avgWin, avgLoss);
            summary.ProfitFactor.Value = ratio(wins.Sum(), Math.Abs(losses.Sum()));
            summary.PRR.Value = prr;
            summary.MPD.Value = maxDrawdown;
            summary.SharpeRatio.Value = ratio(returns.Count > 0 ? returns.Average() : 0, sd) * Math.Sqrt(252);
            summary.EquityStartRange.Value = start;
            summary.EquityEndRange.Value = end;
            summary.EquityMinRange.Value = curve.Count > 0 ? curve.Min() : start;
            summary.EquityMaxRange.Value = curve.Count > 0 ? curve.Max() : start;
            // The equity table must hold "Max Open Trades" as int for this cast.
            summary.MaxOpenPositionsRange.Value = equity != null && equity.Rows.Count > 0 ? equity.Rows.Cast<DataRow>().Max(r => (int)r["Max Open Trades"]) : 0;
            summary.InvestmentPeriodRange.Value = days;
            // This is a simple annualized return, e.g. +20% over 730.5 days gives 0.1.
            summary.ARR.Value = days > 0 ? ratio(end - start, start) * 365.25 / days : 0;
            // For example, 10000 growing to 12100 over 730.5 days gives 1.21^0.5 - 1 = 0.1. A
            // non-positive start or end gives 0 instead of calling Pow.
            summary.CAGR.Value = days > 0 && start > 0 && end > 0 ? Math.Pow(end / start, 365.25 / days) - 1 : 0;
            summary.MFEPAverage.Value = mfePct.Count > 0 ? mfePct.Average() : 0;
            summary.MFEPMin.Value = mfePct.Count > 0 ? mfePct.Min() : 0;
            summary.MFEPMax.Value = mfePct.Count > 0 ? mfePct.Max() : 0;
            summary.MAEPAverage.Value = maePct.Count > 0 ? maePct.Average() : 0;
            summary.MAEPMin.Value = maePct.Count > 0 ? maePct.Min() : 0;
            summary.MAEPMax.Value = maePct.Count > 0 ? maePct.Max() : 0;
        }

        /// <summary>
        /// Points the sheet's ER_DATA at its first <paramref name="rows"/> rows; with no rows the
        /// name is removed, so readers find no data.
        /// </summary>
        private static void setDataRows(IWorksheet worksheet, int rows)
        {
            IName name = ExcelReportsHelper.GetDefinedName(worksheet, "ER_DATA");
            IRange data = name.RefersToRange;
            if (rows == 0)
                name.Delete();
            else
                name.RefersTo = "=" + data[0, 0, rows - 1, data.ColumnCount - 1].GetAddress(true, true, ReferenceStyle.A1, true);
        }

        /// <summary>
        /// A zero divisor yields 0, so empty or zero-cost inputs report 0 instead of NaN or
        /// infinity.
        /// </summary>
        private static double ratio(double a, double b) => b != 0 ? a / b : 0;
    }
}
