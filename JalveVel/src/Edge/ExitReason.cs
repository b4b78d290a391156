/*
 * Reasons a trade may be closed, from exit events and stops to risk-off.
 */
namespace JalveVel.Edge
{
    public enum ExitReason
    {
        ExitEvent,
        HoldPeriod,
        ProtectiveStop,
        ProfitStop,
        AmbiguousStop,
        LastBar,
        RiskOffExit
    }
}
