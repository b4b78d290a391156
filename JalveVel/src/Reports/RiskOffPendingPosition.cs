using JalveVel.Edge;

namespace JalveVel.Reports;

/// <summary>
/// A position eligible to be re-entered once the market recovers.
/// </summary>
internal class RiskOffReentryInfo
{
    public string Symbol { get; set; }

    public Side Side { get; set; }

    /// <summary>
    /// ExitValue divided by the reentry close, truncated. RiskOffManager only builds these with at
    /// least 1 share.
    /// </summary>
    public int NumShares { get; set; }

    /// <summary>
    /// The close on the reentry day.
    /// </summary>
    public double EntryPrice { get; set; }

    public int BarsInTradeAtExit { get; set; }

    public EdgeEvent OriginalEdgeEvent { get; set; }
}

/// <summary>
/// An entry event held back while the market was not-OK.
/// </summary>
internal class QueuedEntryEvent
{
    public EdgeEvent EdgeEvent { get; set; }

    /// <summary>
    /// The date the event was queued for, not the date it is later evaluated.
    /// </summary>
    public DateTime OriginalDate { get; set; }
}

/// <summary>
/// A position that was exited by the Risk-Off controller and may be re-entered later.
/// </summary>
internal class RiskOffPendingPosition
{
    public string Symbol { get; set; }

    public Side Side { get; set; }

    /// <summary>Dollar value of the position when it was exited.</summary>
    public double ExitValue { get; set; }

    public DateTime OriginalEntryDate { get; set; }

    public DateTime? HoldPeriodExpiry { get; set; }

    public int BarsInTradeAtExit { get; set; }

    public bool DoNotReenter { get; set; }

    /// <summary>
    /// Set only when DoNotReenter is set to true.
    /// </summary>
    public string DoNotReenterReason { get; set; }

    public EdgeEvent OriginalEdgeEvent { get; set; }
}
