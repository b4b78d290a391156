namespace JalveVel.Reports
{
    /// <summary>
    /// Controls what happens when portfolio exits risk off.
    /// </summary>
    public enum RiskOffReentryMode
    {
        /// <summary>
        /// Positions that were exited due to risk off are re-entered when exiting risk off.
        /// </summary>
        ReenterExitedPositions,

        /// <summary>
        /// Normal entry events must occur before new positions are opened. Positions exited due to risk off
        /// are not re-entered when exiting risk off.
        /// </summary>
        WaitForNewEntry
    }
}
