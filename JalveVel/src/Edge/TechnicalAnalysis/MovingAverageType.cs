/*
 * The moving average types available, from SMA through T3.
 */
using JalveVel.Edge.Scripting.DataProvider;

namespace JalveVel.Edge.TechnicalAnalysis
{
    public enum MovingAverageType
    {
        SMA, EMA, WMA, DEMA, TEMA, TRIMA, KAMA, MAMA, T3
    }
}
