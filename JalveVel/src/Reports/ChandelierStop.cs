/*
 * Places a stop at the 20-bar highest high minus three 20-bar ATRs, and lets getStopDetails
 * produce the returned result.
 */
#pragma warning disable

namespace JalveVel.Reports
{
    class ChandelierStop : Stop
    {
        public override bool Execute(TradeListItem trade, StopDetails details, Edge.Scripting.DataProvider.DataManagerBase dataManager)
        {
            var priceBars = dataManager.GetBarSeries(trade.Symbol);
            var maximum = Edge.TechnicalAnalysis.Functions.Max(priceBars.High, 20);
            var atr = Edge.TechnicalAnalysis.Functions.Atr(priceBars.High, priceBars.Low, priceBars.Close, 20);
            // Both series are read at index 1. For example, a high of 50 and an ATR of 2 give 50 -
            // 3*2 = 44.
            double stopPrice = maximum[1] - 3*atr[1];
            return getStopDetails(priceBars, stopPrice, trade.Side, stopSide, details);
        }
    }
}
