/*
 * Flags enum with power-of-two values, so Bullish | Bearish combines to 3.
 */
using System;

namespace JalveVel.Edge.TechnicalAnalysis
{
    [Flags]
    public enum CandleSignificanceFlags : short
    {
        None = 0,
        Bullish = 1,
        Bearish = 2,
        Indecision = 4
    }
}
