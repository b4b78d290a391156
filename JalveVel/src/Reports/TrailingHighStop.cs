using JalveVel.Business;
using JalveVel.Edge;
using JalveVel.Edge.Scripting.DataProvider;
using Newtonsoft.Json;
using Serilog;

namespace JalveVel.Reports
{
    /// <summary>
    /// Computes a stop price from Percentage and hands the bar-by-bar check to getStopDetails.
    /// </summary>
    internal class TrailingHighStop:Stop
    { 
        // Percentage distance of the stop from its reference price
        public double Percentage { get; set; }

        public override bool Execute(TradeListItem trade, StopDetails details, DataManagerBase dataManager)
        {  
            BarSeries barSeries = dataManager.GetBarSeries(trade.Symbol);
            double _stopPrice = 0;
            // Only a long-side loss stop trails the highest high; a short-side profit stop uses a
            // fixed band below the entry price, and every other side and direction uses a fixed
            // band above the entry price. With Percentage 5 and HighestHigh 100, the
            // stop is 95.
            if (stopSide == StopSide.Loss && trade.Side == Core.TradeDirection.Long)
            {
                _stopPrice = trade.HighestHigh * ((100 - Percentage) / 100);
            }
            else if (stopSide != StopSide.Loss && trade.Side != Core.TradeDirection.Long)
            {
                _stopPrice = trade.EntryPrice * ((100 - Percentage) / 100);
            }
            else
            {
                // With Percentage 5 and EntryPrice 40, this gives 42.
                _stopPrice = trade.EntryPrice * ((100 + Percentage) / 100);
            } 
            return getStopDetails(barSeries, _stopPrice, trade.Side, stopSide, details);
        }
    }
}
