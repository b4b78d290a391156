/*
 * Portfolio risk state: normal or risk-off.
 */
using JalveVel.Edge.Scripting.DataProvider;

namespace JalveVel.Reports
{
    public enum RiskOffState
    {
        Normal,
        RiskOff
    }
}
