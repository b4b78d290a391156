/*
 * Stop rules that decide whether an open trade exits on the bar being examined. Each Execute gets
 * the trade's bar series from the data manager; on a hit it fills StopDetails with the exit price
 * and the display name and returns true. The first-profitable and first-unprofitable stops compare
 * bar 0's open or close with the entry price, the fixed stops compute a price level and pass it to
 * getStopDetails, and the hold-period stop exits after a number of bars.
 */
namespace JalveVel.Reports
{
    using JalveVel.Edge;
    using JalveVel.Edge.Scripting.DataProvider;

    class FirstProfitableCloseStop : Stop
    {
        /// <summary>
        /// A hit from this stop counts as a profit exit.
        /// </summary>
        public FirstProfitableCloseStop()
        {
            stopSide = StopSide.Profit;
        }
        
        /// <summary>
        /// Exits when the examined bar closes beyond the entry price in the trade's direction, with
        /// no date check, so the entry bar's own close can trigger it; a long entered at 20 exits
        /// on a close of 20.05 but not on a close of exactly 20.
        /// </summary>
        public override bool Execute(TradeListItem trade, StopDetails details, DataManagerBase dataManager)
        {
            Bar bar = dataManager.GetBarSeries(trade.Symbol)[0];

            bool result = (trade.Side == Side.Long && (bar.Close > trade.EntryPrice)) || (trade.Side == Side.Short && (bar.Close < trade.EntryPrice));

            if (result)
            {
                details.ActualExit = bar.Close;
                details.DisplayName = DisplayName;
            }

            return result;
        }
    }

    class FirstProfitableOpenStop : Stop
    {
        public FirstProfitableOpenStop()
        {
            stopSide = StopSide.Profit;
        }

        public override bool Execute(TradeListItem trade, StopDetails details, DataManagerBase dataManager)
        {
            Bar bar = dataManager.GetBarSeries(trade.Symbol)[0];

            // Requiring a bar dated after the entry keeps the entry bar's own open from triggering
            // the stop.
            bool result = (trade.Side == Side.Long && (bar.Date > trade.EntryDate) && (bar.Open > trade.EntryPrice))
                || (trade.Side == Side.Short && (bar.Date > trade.EntryDate) && (bar.Open < trade.EntryPrice));

            if (result)
            {
                details.ActualExit = bar.Open;
                details.DisplayName = DisplayName;
            }

            return result;
        }
    }

    class FirstUnProfitableCloseStop : Stop
    {
        public FirstUnProfitableCloseStop()
        {
            stopSide = StopSide.Loss;
        }
        
        /// <summary>
        /// Mirrors the profitable close stop with the comparisons reversed; a close equal to the
        /// entry price triggers neither stop.
        /// </summary>
        public override bool Execute(TradeListItem trade, StopDetails details, DataManagerBase dataManager)
        {
            Bar bar = dataManager.GetBarSeries(trade.Symbol)[0];
            bool result = (trade.Side == Side.Long && (bar.Close < trade.EntryPrice)) || (trade.Side == Side.Short && (bar.Close > trade.EntryPrice));
            if (result)
            {
                details.ActualExit = bar.Close;
                details.DisplayName = DisplayName;
            }

            return result;
        }
    }

    class FirstUnProfitableOpenStop : Stop
    {
        public FirstUnProfitableOpenStop()
        {
            stopSide = StopSide.Loss;
        }
        
        public override bool Execute(TradeListItem trade, StopDetails details, DataManagerBase dataManager)
        {
            Bar bar = dataManager.GetBarSeries(trade.Symbol)[0];

            // As in the profitable open stop, the entry bar is excluded, and the open has to be
            // strictly worse than the entry price.
            bool result = (trade.Side == Side.Long && (bar.Date > trade.EntryDate) && (bar.Open < trade.EntryPrice))
                || (trade.Side == Side.Short && (bar.Date > trade.EntryDate) && (bar.Open > trade.EntryPrice));

            if (result)
            {
                details.ActualExit = bar.Open;
                details.DisplayName = DisplayName;
            }

            return result;
        }
    }

    class FixedAmountStop : Stop
    {
        public double PerTradeAmount
        {
            get;
            set;
        }
      
        /// <summary>
        /// The direction of the level depends on stopSide, which this class does not set in its
        /// constructor.
        /// </summary>
        public override bool Execute(TradeListItem trade, StopDetails details, DataManagerBase dataManager)
        {
            BarSeries bars = dataManager.GetBarSeries(trade.Symbol);

            double stop = 0;
            // Spreads the dollar amount over the position: 200 over 100 shares is 2 per share, so
            // a long entered at 50 gets a loss level of 48 and a profit level of 52.
            double dollarsPerShare = this.PerTradeAmount / trade.NumShares;
            if (stopSide == StopSide.Loss)
            {
                if (trade.Side == Side.Long)
                {
                    stop = trade.EntryPrice - dollarsPerShare;
                }
                else
                {
                    stop = trade.EntryPrice + dollarsPerShare;
                }
            }
            else
            {
                if (trade.Side == Side.Long)
                {
                    stop = trade.EntryPrice + dollarsPerShare;
                }
                else
                {
                    stop = trade.EntryPrice - dollarsPerShare;
                }
            }

            // The computed level, side and stop side go to the base helper getStopDetails, and its
            // result is returned.
            return getStopDetails(bars, stop, trade.Side, stopSide, details);
        }
    }

    class FixedPercentageStop : Stop
    {
        public double Percentage
        {
            get;
            set;
        }

        public override bool Execute(TradeListItem trade, StopDetails details, DataManagerBase dataManager)
        {
            BarSeries bars = dataManager.GetBarSeries(trade.Symbol);

            double stop = 0;
            if (stopSide == StopSide.Loss)
            {
                if (trade.Side == Side.Long)
                {
                    // Example: 5 percent on a long entered at 40 gives a loss level of 40 * 95 /
                    // 100 = 38 and a profit level of 42.
                    stop = trade.EntryPrice * (100 - this.Percentage)/100;
                }
                else
                {
                    stop = trade.EntryPrice * (100 + this.Percentage) / 100;
                }
            }
            else
            {
                if (trade.Side == Side.Long)
                {
                    stop = trade.EntryPrice * (100 + this.Percentage) / 100;
                }
                else
                {
                    stop = trade.EntryPrice * (100 - this.Percentage) / 100;
                }
            }

            return getStopDetails(bars, stop, trade.Side, stopSide, details);
        }
    }

    class HoldPeriodStop : Stop
    {
        public int MaxBars
        {
            get;
            set;
        }

        public HoldPeriodStop()
        {
            stopSide = StopSide.Loss;
        }

        public override bool Execute(TradeListItem trade, StopDetails details, DataManagerBase dataManager)
        {
            BarSeries bars = dataManager.GetBarSeries(trade.Symbol);
            // A symbol with no bars never triggers this stop.
            if (bars == null || bars.Count == 0)
            {
                return false;
            }

            // Exits at bar 0's close once NumBarsInTrade reaches MaxBars; a MaxBars of 0 exits on
            // the first check.
            if (trade.NumBarsInTrade >= this.MaxBars)
            {
                details.ActualExit = bars.Close[0];
                details.DisplayName = this.DisplayName;
                return true;
            }
            return false;
        }
    }
}
