/*
 * Computes the same stop as ChandelierStop (the 20-bar highest high minus three 20-bar ATRs) and
 * passes it to getStopDetails.
 */
#pragma warning disable

namespace JalveVel.Reports
{
    class TrailingStop : Stop
    {
        public override bool Execute(TradeListItem trade, StopDetails details, Edge.Scripting.DataProvider.DataManagerBase dataManager)
        {
            var priceBars = dataManager.GetBarSeries(trade.Symbol);
            var minimum = Edge.TechnicalAnalysis.Functions.Max(priceBars.High, 20);
            var atr = Edge.TechnicalAnalysis.Functions.Atr(priceBars.High, priceBars.Low, priceBars.Close, 20);
            // Reads index 1 of each series. For example, a high of 120 with an ATR of 5 gives 120
            // - 3*5 = 105.
            double stopPrice = minimum[1] - 3*atr[1];
            return getStopDetails(priceBars, stopPrice, trade.Side, stopSide, details);
        }
    }
}
