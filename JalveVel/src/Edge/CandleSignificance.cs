/*
 * Candle significance: bullish, bearish, both, or indecision, as single choices.
 */
namespace JalveVel.Edge
{
    public enum CandleSignificance
    {
        Bullish,
        Bearish,
        BullishAndBearish,
        Indecision
    }
}
