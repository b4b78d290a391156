using JalveVel.Edge;

namespace JalveVel.Reports;

internal abstract class Stop
{
    public enum StopSide
    {
        Profit,
        Loss
    }
    /// <summary>
    /// BuildStops sets this after construction. getStopDetails receives it as a parameter and
    /// decides the fill direction from it.
    /// </summary>
    public StopSide stopSide { get; set; }
    /// <summary>The script formula string behind this stop when it came from a stop/target script; null otherwise.</summary>
    public string DisplayName { get; set; }
    /// <summary>
    /// Return true if the passed trade hits this stop on the current bar.
    /// </summary>
    public abstract bool Execute(TradeListItem trade, StopDetails details, Edge.Scripting.DataProvider.DataManagerBase dataManager);

    /// <summary>
    /// Checks whether the stop price is hit on the current bar and, if so, records the fill price
    /// in the details and returns true.
    /// </summary>
    /// <param name="series">The bar series being evaluated</param>
    /// <param name="stopPrice">The stop or target price level</param>
    /// <param name="side">The trade side (long or short)</param>
    /// <param name="stopSide">Loss for a protective stop; Profit for a profit target</param>
    /// <param name="details">Receives the actual exit price when the stop is hit</param>
    protected bool getStopDetails(BarSeries series, double stopPrice, Side side, StopSide stopSide, StopDetails details)
    {
        bool result = false;

        // DisplayName is copied even when the level is not hit.
        details.DisplayName = DisplayName;

        // Long targets and short stops sit above the price. Example for a long target at 105: an
        // open of 107 exits at 107, while an open of 103 with a high of 106 exits at 105.
        if ((side == Side.Long && stopSide == StopSide.Profit) ||
            (side == Side.Short && stopSide == StopSide.Loss))
        {
            // The level lies above the price. An open at or above the level fills at the open;
            // otherwise a high that reaches the level fills at the level.
            if (series.Open[0] >= stopPrice)
            {
                result = true;
                details.ActualExit = series.Open[0];
            }
            else if (series.High[0] >= stopPrice)
            {
                result = true;
                details.ActualExit = stopPrice;
            }
        }
        else
        {
            // The level lies below the price. An open at or below the level fills at the open;
            // otherwise a low that reaches the level fills at the level.
            if (series.Open[0] <= stopPrice)
            {
                // On a gap through the level the fill is the open. Example: a long stop at 95 with
                // an open of 93 exits at 93, not 95.
                result = true;
                details.ActualExit = series.Open[0];
            }
            else if (series.Low[0] <= stopPrice)
            {
                result = true;
                // Example: an open of 97 with a low of 94 touches 95 during the bar, so the exit
                // is at 95.
                details.ActualExit = stopPrice;
            }
        }

        // ActualExit is written only on a hit, and StopHit is never set here.
        return result;
    }

    /// <summary>
    /// Determines the first hit and the corresponding StopDetails associated with it. If there
    /// are more than one stop hit in a bar, but one of them is a profit target and the other
    /// a protective stop, and the positions was NOT profitable on the open of the bar, then the
    /// protective stop takes precedence, and that stop detail is returned
    /// </summary>
    internal static ExitReason GetFirstHit(List<Stop> stopsHit, List<StopDetails> stopsDetails, out StopDetails stopDetails)
    {
        ExitReason result = ExitReason.AmbiguousStop;
        // stopsDetails must be non-empty and index-parallel to stopsHit. An empty list throws
        // here.
        stopDetails = stopsDetails[0]; // the first one by default

        if (stopsHit.Count == 1)
        {
            // If only a single stop was hit, it's easy!
            if (stopsHit[0] is HoldPeriodStop)
            {
                result = ExitReason.HoldPeriod;
            }
            else if (stopsHit[0].stopSide == StopSide.Loss)
            {
                result = ExitReason.ProtectiveStop;
            }
            else
            {
                result = ExitReason.ProfitStop;
            }
        }
        else
        {
            // If there are multiple stops hit, then we have to consult the list of StopDetails
            for (int i = 0; i < stopsHit.Count; i++)
            {
                // With several hits, list order sets precedence: the first gap-open or hold-period
                // stop wins. If none is present, the result is AmbiguousStop with the first
                // detail.
                var stop = stopsHit[i];

                if (stop is FirstProfitableOpenStop)
                {
                    // the position was profitable when it gapped open, so we close at
                    // the profit target
                    result = ExitReason.ProfitStop;
                    stopDetails = stopsDetails[i];
                    break;
                }
                else if (stop is FirstUnProfitableOpenStop)
                {
                    // the position was not profitable when it gapped open, so we close at
                    // the protective stop
                    result = ExitReason.ProtectiveStop;
                    stopDetails = stopsDetails[i];
                    break;
                }
                else if (stop is HoldPeriodStop)
                {
                    // the hold period ended
                    result = ExitReason.HoldPeriod;
                    stopDetails = stopsDetails[i];
                    break;
                }
            }
        }

        return result;
    }
}
