using JalveVel.Edge;

namespace JalveVel.Reports;

/// <summary>
/// Script stops write StopLevel before the hit test, so it is set even on bars without a hit.
/// ActualExit changes only on a hit.
/// </summary>
internal class StopDetails
{
    /// <summary>True if the scenario being evaluated got stopped out on this bar of trading</summary>
    public bool StopHit { get; set; }
    /// <summary>The price where the stop-loss is, within the current bar of trading</summary>
    public double StopLevel { get; set; }
    /// <summary>If the StopHit is true, then this is the actual exit price of trading</summary>
    public double ActualExit { get; set; }
    /// <summary>The new stop level, if in trailing mode.</summary>
    public double NewStopLevel { get; set; }
    /// <summary>The script formula string behind the stop that produced this detail; null for fixed stops.</summary>
    public string DisplayName { get; set; }
}
