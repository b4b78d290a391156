/*
 * Risk-off actions: none, exit positions, or clear.
 */
namespace JalveVel.Reports
{
    public enum RiskOffAction
    {
        None,
        ExitPositions,
        Clear
    }
}
