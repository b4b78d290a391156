/*
 * Explicit values 0 to 5 fix each merge choice's number, from HIGH through SUM.
 */
namespace JalveVel.Edge.Scripting.DataProvider
{
    public enum MergeCycleType
    {
        HIGH = 0,
        LOW = 1,
        OPEN = 2,
        CLOSE = 3,
        ADJCLOSE = 4,
        SUM= 5
    };
}
