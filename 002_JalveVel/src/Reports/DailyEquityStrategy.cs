using JalveVel.Edge;
using JalveVel.Edge.Scripting.DataProvider;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace JalveVel.Reports
{
    /// <summary>
    /// Builds one DailyEquity row per simulated date from the trade list of the required
    /// TradeSimulationStrategy.
    /// </summary>
    class DailyEquityStrategy : Strategy
    {
        internal DataTable Results { get; set; }
        internal double StartingEquity { get; set; }
        internal double EndingEquity { get; set; }

        /// <summary>
        /// The requirement must be a TradeSimulationStrategy; InitializeOutputs reads its settings
        /// at once.
        /// </summary>
        internal DailyEquityStrategy(TradeSimulationStrategy requiredStrategy) : base(requiredStrategy as Strategy)
        {
            this.InitializeOutputs();
        }

        internal TradeSimulationStrategy TradeSimulationStrategy
        {
            get
            {
                return this.RequiredStrategy as TradeSimulationStrategy;
            }
        }

        private void InitializeOutputs()
        {
            this.Results = new DataTable("DailyEquity");
            this.Results.Columns.Add("Date", typeof(DateTime));
            this.Results.Columns.Add("Cash Open", typeof(Double));
            this.Results.Columns.Add("Cash Close", typeof(Double));
            this.Results.Columns.Add("Stock Open", typeof(Double));
            this.Results.Columns.Add("Stock Close", typeof(Double));
            this.Results.Columns.Add("Equity Open", typeof(Double));
            this.Results.Columns.Add("Equity Close", typeof(Double));
            this.Results.Columns.Add("Trade Count Open", typeof(Double));
            this.Results.Columns.Add("Trade Count Close", typeof(Double));
            this.Results.Columns.Add("Max Open Trades", typeof(Int32));
            this.Results.Columns.Add("Cumulative Return %", typeof(Double));

            // Ending equity starts equal to starting equity so an empty trade list reports no
            // change.
            this.StartingEquity = this.TradeSimulationStrategy.TradeSimulationSettings.StartingEquity;
            this.EndingEquity = this.StartingEquity;
         }

        protected override void Execute()
        {
            base.Execute();
            // Results are rebuilt on every run so rows from a previous run do not accumulate.
            this.InitializeOutputs();
            List<TradeListItem> trades = this.TradeSimulationStrategy.TradeList;
            if (trades == null || trades.Count == 0)
            {
                return;
            }
            // Closed-trades-only path when HighestHigh is unavailable.
            if (trades[0].HighestHigh == 0d)
            {
                this.CalculateDailyEquityClosedTradesOnly(trades);
                return;
            }
            this.CalculateDailyEquity(trades);
        }


        /// <summary>
        /// Profit-only path: cash and equity accumulate realized P/L from zero, and stock value is
        /// always zero.
        /// </summary>
        private void CalculateDailyEquityClosedTradesOnly(List<TradeListItem> allTrades)
        {
            DateTime firstEntryDate = DateTime.MaxValue;
            DateTime lastExitDate = DateTime.MinValue;
            foreach (TradeListItem t in allTrades)
            {
                if (t.EntryDate < firstEntryDate) firstEntryDate = t.EntryDate;
                if (t.ExitDate > lastExitDate) lastExitDate = t.ExitDate;
            }

            List<TradeListItem> openTrades = new List<TradeListItem>();
            List<TradeListItem> closedTrades = new List<TradeListItem>();
            int tradeListIndex = 0;
            double cash = 0d;
            double equityClose = 0d;
            double tradeCountOpen = 0d;
            double tradeCountClose = 0d;
            int maxOpenTrades = 0;

            foreach (DateTime date in new SimulationDateCollection(firstEntryDate, lastExitDate))
            {
                double dailyProfit = 0d;
                tradeCountOpen = openTrades.Count;

                // Relies on allTrades already being in entry-date order, since this list is not
                // sorted here and trades are consumed only while they match the current date.
                for (; tradeListIndex < allTrades.Count && allTrades[tradeListIndex].EntryDate == date; tradeListIndex++)
                {
                    TradeListItem trade = allTrades[tradeListIndex];
                    openTrades.Add(trade);
                }

                foreach (TradeListItem trade in openTrades)
                {
                    if (trade.ExitDate == date)
                    {
                        closedTrades.Add(trade);
                        dailyProfit += trade.PL;
                    }
                }

                // Counted before the day's exits are removed, so trades entered and closed the
                // same day still count.
                maxOpenTrades = openTrades.Count;
                foreach (TradeListItem trade in closedTrades)
                {
                    openTrades.Remove(trade);
                }
                closedTrades.Clear();

                // Cash Close holds only this day's realized profit, not a running balance.
                cash = dailyProfit;
                equityClose += cash;
                tradeCountClose = openTrades.Count;

                {
                    DataRow r = Results.NewRow();
                    r["Date"] = date;
                    r["Cash Open"] = 0d;
                    r["Cash Close"] = cash;
                    r["Stock Open"] = 0d;
                    r["Stock Close"] = 0d;
                    r["Equity Open"] = equityClose;
                    r["Equity Close"] = equityClose;
                    r["Trade Count Open"] = tradeCountOpen;
                    r["Trade Count Close"] = tradeCountClose;
                    r["Max Open Trades"] = maxOpenTrades;
                    // Equity here starts at zero, so with StartingEquity 1000 and 50 of profit the
                    // figure is (50-1000)/1000*100 = -95%.
                    double cumulativeReturnPct = (StartingEquity > 0) ? ((equityClose - StartingEquity) / StartingEquity) * 100 : 0;
                    r["Cumulative Return %"] = cumulativeReturnPct;
                    Results.Rows.Add(r);
                }
            }

            if (Results.Rows.Count > 0)
            {
                EndingEquity = (double)Results.Rows[Results.Rows.Count - 1]["Equity Close"];
            }
        }

        private void CalculateDailyEquity(List<TradeListItem> tradeList)
        {
            // Sorting lets the index below take each day's entries as one contiguous run.
            tradeList = tradeList.OrderBy(x => x.EntryDate).ToList();

            DateTime firstEntryDate = tradeList.Min(x => x.EntryDate);
            DateTime lastExitDate = tradeList.Max(x => x.ExitDate);
            List<TradeListItem> openTrades = new List<TradeListItem>();
            List<TradeListItem> closedTrades = new List<TradeListItem>();
            List<TradeListItem> tradesToMove = new List<TradeListItem>();

            int tradeListIndex = 0;
            double cashOpen = 0d;
            double cash = this.TradeSimulationStrategy.TradeSimulationSettings.StartingEquity;
            double stockValueOpen = 0d;
            double stockValueClose = 0d;
            double equityOpen = 0d;
            double equityClose = 0d;
            double tradeCountOpen = 0d;
            double tradeCountClose = 0d;
            int maxOpenTrades = 0;

            SimulationDateCollection dateCollection = new SimulationDateCollection(firstEntryDate, lastExitDate);
            int dateCount = (int)dateCollection.Count;
            int dateIndex = 0;  

            foreach (DateTime date in dateCollection)
            {
                // Weekends are skipped, yet dateIndex counts only weekdays while dateCount
                // includes every date, so the percentage stays below 100.
                if (date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday) continue;

                tradesToMove.Clear();
                closedTrades.Clear();
                double allocatedNotional = 0d;
                double releasedNotional = 0d;

                cashOpen = cash;
                stockValueOpen = this.CalculateStockValue(openTrades, BarComponent.Open);
                equityOpen = cashOpen + stockValueOpen;
                tradeCountOpen = openTrades.Count;

                for (; tradeListIndex < tradeList.Count && tradeList[tradeListIndex].EntryDate == date; tradeListIndex++)
                {
                    TradeListItem trade = tradeList[tradeListIndex];
                    tradesToMove.Add(trade);
                    if (trade.Side == Side.Long)
                    {
                        // A long entry spends cash and a short entry adds proceeds; the
                        // subtraction below reverses the sign for shorts.
                        allocatedNotional += trade.EntryPrice * trade.NumShares;
                    }
                    else
                    {
                        allocatedNotional -= trade.EntryPrice * trade.NumShares;
                    }
                    // Half the round-trip commission is charged at entry and half at exit.
                    allocatedNotional += trade.Commission / 2;
                }
                openTrades.AddRange(tradesToMove);

                foreach (TradeListItem trade in openTrades)
                {
                    if (trade.ExitDate == date)
                    {
                        closedTrades.Add(trade);
                        if (trade.Side == Side.Long)
                        {
                            // Exits reverse the entry flow: a long sale returns cash, a short
                            // cover costs cash.
                            releasedNotional += (trade.ExitPrice * trade.NumShares);
                        }
                        else
                        {
                            releasedNotional -= (trade.ExitPrice * trade.NumShares);
                        }
                        releasedNotional -= trade.Commission / 2;
                    }
                }
                maxOpenTrades = openTrades.Count;

                foreach (TradeListItem trade in closedTrades)
                {
                    openTrades.Remove(trade);
                }
                // Example: 10000 cash, long 100 shares bought at 50 with commission 10 gives 10000
                // + 0 - (5000 + 5) = 4995.
                cash = cashOpen + releasedNotional - allocatedNotional;

                // Marked after today's exits are removed, so closed trades carry no stock value at
                // the close.
                stockValueClose = this.CalculateStockValue(openTrades, BarComponent.Close);
                equityClose = cash + stockValueClose;
                tradeCountClose = openTrades.Count;

                DataRow r = Results.NewRow();
                r["Date"] = date;
                r["Cash Open"] = cashOpen;
                r["Cash Close"] = cash;
                r["Stock Open"] = stockValueOpen;
                r["Stock Close"] = stockValueClose;
                r["Equity Open"] = equityOpen;
                r["Equity Close"] = equityClose;
                r["Trade Count Open"] = tradeCountOpen;
                r["Trade Count Close"] = tradeCountClose;
                r["Max Open Trades"] = maxOpenTrades;
                double cumulativeReturnPct = (StartingEquity > 0) ? ((equityClose - StartingEquity) / StartingEquity) * 100 : 0;
                r["Cumulative Return %"] = cumulativeReturnPct;
                Results.Rows.Add(r);

                // Integer division: with 250 dates, index 125 reports 50%.
                int percentCompleted = (100 * dateIndex) / dateCount;
                string progressReport = String.Format("Daily Equity: {0}%", percentCompleted);
                this.ReportProgress(percentCompleted, progressReport, 0d);
                dateIndex++;
            }

            if (Results.Rows.Count > 0)
            {
                EndingEquity = (double)Results.Rows[Results.Rows.Count - 1]["Equity Close"];
            }
        }

        /// <summary>
        /// Marks open positions at the given bar component, adding longs and subtracting shorts.
        /// </summary>
        private double CalculateStockValue(List<TradeListItem> trades, BarComponent component)
        {
            double stockValue = 0;

            foreach (TradeListItem trade in trades)
            {
                double currentValue = 0d;
                BarSeries bars = this._dataManager.GetBarSeries(trade.Symbol);
                // Symbols without bar data add nothing to the total.
                if (bars != null)
                {
                    // The date comes from the shared TimeSeriesContext, not from the loop date in
                    // the caller.
                    DateTime simulationDate = TimeSeriesContext.Instance.Date;
                    if (bars.Contains(simulationDate))
                    {
                        currentValue = bars.GetComponent(component)[0] * trade.NumShares;
                    }
                    else
                    {
                        // A missing bar falls back to the last close before the date, and then to
                        // the entry price.
                        DateTime dateBefore = bars.DateBefore(simulationDate);
                        if (dateBefore != DateTime.MinValue)
                        {
                            currentValue = bars.GetBar(dateBefore).Close * trade.NumShares;
                        }
                        else
                        {
                            currentValue = trade.EntryPrice * trade.NumShares;
                        }
                    }

                    if (trade.Side == Side.Short)
                    {
                        stockValue -= currentValue;
                    }
                    else
                    {
                        stockValue += currentValue;
                    }
                }
            }

            return stockValue;
        }
    }
}

namespace JalveVel.Reports
{
    using JalveVel.Core;
    using SpreadsheetGear;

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

        private DailyEquityStrategy DailyEquityStrategy => RequiredStrategy as DailyEquityStrategy;

        private TradeSimulationStrategy TradeSimulationStrategy => DailyEquityStrategy?.TradeSimulationStrategy ?? RequiredStrategy as TradeSimulationStrategy;

        protected override void Execute()
        {
            base.Execute();
            TradeSimulationSettings settings = TradeSimulationStrategy.TradeSimulationSettings;
            List<TradeListItem> trades = TradeSimulationStrategy.TradeList ?? new List<TradeListItem>();
            DataTable equity = DailyEquityStrategy?.Results;
            IWorkbook workbook = ExcelReportsHelper.OpenTemplateViaStream(equity != null
                ? PathResolver.ApplicationTemplateTradeSummary : PathResolver.ApplicationTemplateTradeSummaryNoDailyEquity);
            workbook.WorkbookSet.GetLock();
            try
            {
                new TSSimulationSettingsWrapper(workbook.Worksheets["Simulation Settings"]).ReportSettings(settings);
                writeTradeList(workbook.Worksheets["Trade List"], trades);
                List<double> equityCloses = equity != null ? writeDailyEquity(workbook.Worksheets["Daily Equity Data"], equity) : null;
                writeSummary(new TSSummaryWrapper(workbook.Worksheets["Trade Summary"]), settings, trades, equity, equityCloses);
            }
            finally
            {
                workbook.WorkbookSet.ReleaseLock();
            }
            Workbook = workbook;
        }

        private static void writeTradeList(IWorksheet worksheet, List<TradeListItem> trades)
        {
            int[] cols = tradeListColumns.Select(name => ExcelReportsHelper.GetColNumReferredToByName(worksheet, name)).ToArray();
            int firstRow = ExcelReportsHelper.GetWorksheetDataRange(worksheet).Row;
            for (int i = 0; i < trades.Count; i++)
            {
                TradeListItem t = trades[i];
                double cost = t.EntryPrice * t.NumShares;
                object[] values = { t.Symbol, t.Side.ToString(), worksheet.Workbook.DateTimeToNumber(t.EntryDate), t.EntryPrice,
                    worksheet.Workbook.DateTimeToNumber(t.ExitDate), t.ExitPrice, t.NumShares, t.NumBarsInTrade, ratio(t.PL, cost), t.PL,
                    ratio(t.MFE, cost), ratio(t.MAE, cost), t.Commission, t.ExitReasonText ?? t.ExitReason.ToString() };
                for (int c = 0; c < cols.Length; c++)
                {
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
            IRange headers = worksheet.Cells[data.Row - 1, data.Column, data.Row - 1, data.Column + data.ColumnCount - 1];
            var closes = new List<double>();
            double peak = double.MinValue;
            foreach (IRange header in headers)
            {
                if (!equity.Columns.Contains(header.Text)) continue;
                for (int r = 0; r < equity.Rows.Count; r++)
                {
                    object v = equity.Rows[r][header.Text];
                    worksheet.Cells[data.Row + r, header.Column].Value = v is DateTime d ? worksheet.Workbook.DateTimeToNumber(d) : v;
                }
            }
            for (int r = 0; r < equity.Rows.Count; r++)
            {
                double close = (double)equity.Rows[r]["Equity Close"];
                closes.Add(close);
                peak = Math.Max(peak, close);
                if (ddCol >= 0) worksheet.Cells[data.Row + r, ddCol].Value = ratio(close - peak, peak);
            }
            setDataRows(worksheet, equity.Rows.Count);
            return closes;
        }

        private static void writeSummary(TSSummaryWrapper summary, TradeSimulationSettings settings, List<TradeListItem> trades, DataTable equity, List<double> equityCloses)
        {
            double start = settings.StartingEquity;
            double netProfit = trades.Sum(t => t.PL);
            List<double> wins = trades.Where(t => t.PL > 0).Select(t => t.PL).ToList();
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
            double peak = double.MinValue, maxDrawdown = 0;
            foreach (double e in curve)
            {
                peak = Math.Max(peak, e);
                maxDrawdown = Math.Max(maxDrawdown, peak - e);
            }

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
            summary.MaxOpenPositionsRange.Value = equity != null && equity.Rows.Count > 0 ? equity.Rows.Cast<DataRow>().Max(r => (int)r["Max Open Trades"]) : 0;
            summary.InvestmentPeriodRange.Value = days;
            summary.ARR.Value = days > 0 ? ratio(end - start, start) * 365.25 / days : 0;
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

        private static double ratio(double a, double b) => b != 0 ? a / b : 0;
    }
}
