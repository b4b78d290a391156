/*
 * Builds a per-day equity table from the trade list of the required TradeSimulationStrategy, and
 * runs after that strategy completes. Execute rebuilds an empty table and reloads the starting
 * equity from the simulation settings. It then picks one of two calculations: a
 * realized-profit-only pass when the first trade has no HighestHigh, or a full pass that tracks
 * cash and marks open positions to market through CalculateStockValue. Both walk the simulation
 * dates from the first entry to the last exit, move trades into an open list on their entry date
 * and out on their exit date, write one DataRow per date, and set EndingEquity from the last row's
 * closing equity.
 */
using JalveVel.Edge;
using JalveVel.Edge.Scripting.DataProvider;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace JalveVel.Reports
{
    class DailyEquityStrategy : Strategy
    {
        /// <summary>
        /// Holds one row per simulated date; each run replaces the whole table, so a reference
        /// taken before a rerun points at the discarded table.
        /// </summary>
        internal DataTable Results { get; set; }
        /// <summary>
        /// Copied from the simulation settings at initialization and used as the base for
        /// Cumulative Return %; when it is zero or negative that column is 0.
        /// </summary>
        internal double StartingEquity { get; set; }
        /// <summary>
        /// Equals StartingEquity until a run writes at least one row, then holds that run's last
        /// Equity Close.
        /// </summary>
        internal double EndingEquity { get; set; }

        /// <summary>
        /// The base constructor subscribes to the required strategy's completed event, and
        /// InitializeOutputs reads TradeSimulationSettings here already, so the argument needs to
        /// be a TradeSimulationStrategy whose settings are set.
        /// </summary>
        internal DailyEquityStrategy(TradeSimulationStrategy requiredStrategy) : base(requiredStrategy as Strategy)
        {
            this.InitializeOutputs();
        }

        /// <summary>
        /// Evaluates to null when RequiredStrategy is not a TradeSimulationStrategy.
        /// </summary>
        internal TradeSimulationStrategy TradeSimulationStrategy
        {
            get
            {
                return this.RequiredStrategy as TradeSimulationStrategy;
            }
        }

        /// <summary>
        /// Creates a new table instead of clearing rows, so each call resets the column schema, the
        /// rows and the starting equity together.
        /// </summary>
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

            // Read again on every run, so a change to the simulation settings between runs is
            // picked up.
            this.StartingEquity = this.TradeSimulationStrategy.TradeSimulationSettings.StartingEquity;
            this.EndingEquity = this.StartingEquity;
         }

        protected override void Execute()
        {
            base.Execute();
            // Re-initializing drops the rows of any earlier run, so a rerun does not append to old
            // results.
            this.InitializeOutputs();
            List<TradeListItem> trades = this.TradeSimulationStrategy.TradeList;
            // A missing or empty list leaves an empty table, with EndingEquity equal to
            // StartingEquity.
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
        /// Profit-only path: cash and equity accumulate realized P/L from the starting equity, and
        /// stock value is always zero.
        /// </summary>
        private void CalculateDailyEquityClosedTradesOnly(List<TradeListItem> allTrades)
        {
            // Scans every trade for the date span because this path does not sort the list.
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
            double cash = StartingEquity;
            double equityClose = StartingEquity;
            double tradeCountOpen = 0d;
            double tradeCountClose = 0d;
            int maxOpenTrades = 0;

            // Every date the collection yields gets a row here; unlike the full path, this path
            // has no weekend check.
            foreach (DateTime date in new SimulationDateCollection(firstEntryDate, lastExitDate))
            {
                double dailyProfit = 0d;
                tradeCountOpen = openTrades.Count;

                // The index only advances while the next trade's EntryDate equals the current
                // date, so this walk depends on the list arriving already ordered by EntryDate.
                for (; tradeListIndex < allTrades.Count && allTrades[tradeListIndex].EntryDate == date; tradeListIndex++)
                {
                    TradeListItem trade = allTrades[tradeListIndex];
                    openTrades.Add(trade);
                }

                // A trade that enters and exits on the same date was added just above, so its
                // profit counts on that date.
                foreach (TradeListItem trade in openTrades)
                {
                    if (trade.ExitDate == date)
                    {
                        closedTrades.Add(trade);
                        dailyProfit += trade.PL;
                    }
                }

                // Counts every trade open at any point of the day, including those closing today,
                // because it is taken before the closed trades are removed.
                maxOpenTrades = openTrades.Count;
                // Removal runs in a separate loop because removing from openTrades while
                // enumerating it would throw.
                foreach (TradeListItem trade in closedTrades)
                {
                    openTrades.Remove(trade);
                }
                closedTrades.Clear();

                // Cash is the running balance; with no stock held it equals the equity.
                cash += dailyProfit;
                // Opening equity is the previous close, which is StartingEquity on the first date;
                // Cash Open reuses it because cash and equity are equal on this path.
                double equityOpen = equityClose;
                equityClose = cash;
                tradeCountClose = openTrades.Count;

                {
                    DataRow r = Results.NewRow();
                    r["Date"] = date;
                    r["Cash Open"] = equityOpen;
                    r["Cash Close"] = cash;
                    r["Stock Open"] = 0d;
                    r["Stock Close"] = 0d;
                    r["Equity Open"] = equityOpen;
                    r["Equity Close"] = equityClose;
                    r["Trade Count Open"] = tradeCountOpen;
                    r["Trade Count Close"] = tradeCountClose;
                    r["Max Open Trades"] = maxOpenTrades;
                    // Example: starting equity 10,000 and closing equity 10,500 give (500 /
                    // 10,000) * 100 = 5.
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
            // Sorting lets the index walk below find each trade on its entry date; OrderBy is
            // stable, so trades with the same entry date keep their original relative order.
            tradeList = tradeList.OrderBy(x => x.EntryDate).ToList();

            // Min and Max cannot throw on an empty sequence here because Execute returns early for
            // an empty list.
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
            // dateCount is the collection's full Count, while dateIndex advances only on weekday
            // rows, so the reported percentage stays below 100; PostExecute reports 100
            // afterwards.
            int dateCount = (int)dateCollection.Count;
            int dateIndex = 0;  

            foreach (DateTime date in dateCollection)
            {
                // Weekend dates produce no row and leave cash and the open trades unchanged.
                if (date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday) continue;

                tradesToMove.Clear();
                closedTrades.Clear();
                double allocatedNotional = 0d;
                double releasedNotional = 0d;

                // Opening values are taken before today's entries, so a trade entered today is in
                // neither Stock Open nor Trade Count Open.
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
                        // A long entry spends price times shares; for example, 100 shares at 10
                        // with a commission of 2 allocate 1,000 + 1 = 1,001.
                        allocatedNotional += trade.EntryPrice * trade.NumShares;
                    }
                    else
                    {
                        // A short entry takes in its proceeds, so the allocation goes negative:
                        // 100 shares at 10 with commission 2 give -1,000 + 1 = -999, which raises
                        // cash by 999.
                        allocatedNotional -= trade.EntryPrice * trade.NumShares;
                    }
                    // Half of the commission is charged at entry and the other half at exit.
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
                            // Closing the long example at 12 releases 1,200 - 1 = 1,199, so over
                            // the whole trade cash changes by 1,199 - 1,001 = 198.
                            releasedNotional += (trade.ExitPrice * trade.NumShares);
                        }
                        else
                        {
                            // Covering a short costs its exit value, so the released notional
                            // drops.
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
                // Cash moves only through today's entries and exits; open positions are counted
                // separately through the stock value.
                cash = cashOpen + releasedNotional - allocatedNotional;

                // The closing stock value covers only trades still open after today's exits, and
                // it uses the Close component instead of Open.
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

                // Example: with 20 dates in the collection, the sixth weekday row reports (100 *
                // 5) / 20 = 25.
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
        /// Sums the marked value of the positions, adding longs and subtracting shorts, so a short
        /// lowers the stock value while its sale proceeds sit in cash; a symbol with no bar series
        /// adds nothing.
        /// </summary>
        private double CalculateStockValue(List<TradeListItem> trades, BarComponent component)
        {
            double stockValue = 0;

            foreach (TradeListItem trade in trades)
            {
                double currentValue = 0d;
                BarSeries bars = this._dataManager.GetBarSeries(trade.Symbol);
                if (bars != null)
                {
                    // The valuation date comes from the shared TimeSeriesContext, not from a
                    // parameter; when the series contains that date, index 0 of the requested
                    // component series is read.
                    DateTime simulationDate = TimeSeriesContext.Instance.Date;
                    if (bars.Contains(simulationDate))
                    {
                        currentValue = bars.GetComponent(component)[0] * trade.NumShares;
                    }
                    else
                    {
                        // When that date has no bar, the last earlier bar's Close is used whatever
                        // component was requested, and with no earlier bar the entry price is
                        // used.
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
