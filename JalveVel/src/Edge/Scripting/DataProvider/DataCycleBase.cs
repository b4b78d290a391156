/*
 * Data cycle units ordered from finest, TICK, to coarsest, YEAR, with values 0 to 9.
 */
namespace JalveVel.Edge.Scripting.DataProvider
{
    public enum DataCycleBase
    {
        TICK,
        SECOND,
        MINUTE,
        HOUR,
        DAY,
        WEEK,
        MONTH,
        QUARTER,
        HALFYEAR,
        YEAR
    }
}
