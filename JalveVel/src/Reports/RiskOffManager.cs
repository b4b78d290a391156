using JalveVel.Edge;

namespace JalveVel.Reports;

/// <summary>
/// Core state machine for the Risk-Off controller.
/// Evaluates market timing data and determines position actions.
/// </summary>
internal class RiskOffManager
{
    private readonly RiskOffScriptResults _scriptResults;
    private readonly TradeSimulationSettings _simulationSettings;
    private readonly Edge.Scripting.DataProvider.DataManagerBase _dataManager;

    /// <summary>The settings governing this controller instance.</summary>
    public RiskOffSettings Settings { get; }

    /// <summary>Current state of the controller.</summary>
    public RiskOffState CurrentState { get; private set; }

    /// <summary>Date when the market first turned not-OK.</summary>
    public DateTime? TriggerDate { get; private set; }

    // Per-symbol reentry data: symbol -> dictionary of date -> value (0 or 1)
    private readonly Dictionary<string, Dictionary<DateTime, double>> _symbolReentryData = new();

    // Pending positions awaiting potential reentry
    private readonly List<RiskOffPendingPosition> _pendingPositions = new();

    // Entry events queued while market is not-OK (when ReentryMode = ReenterNone)
    private readonly List<QueuedEntryEvent> _queuedEntries = new();

    public RiskOffManager(
        RiskOffSettings settings,
        RiskOffScriptResults scriptResults,
        TradeSimulationSettings simulationSettings,
        Edge.Scripting.DataProvider.DataManagerBase dataManager)
    {
        Settings = settings;
        _scriptResults = scriptResults;
        _simulationSettings = simulationSettings;
        _dataManager = dataManager;
    }

    /// <summary>
    /// Evaluate whether the market is OK on the given date.
    /// Returns the action the simulation loop should take.
    /// </summary>
    public RiskOffAction EvaluateDay(DateTime date)
    {
        // Missing dates count as market OK, so a gap in the timing data never triggers a risk-off.
        bool marketOk = _scriptResults.IsMarketOk(date);

        // ExitPositions is returned only on the day of the Normal to RiskOff transition. Later
        // not-OK days return None, and so does every OK day while Normal.
        if (CurrentState == RiskOffState.Normal)
        {
            if (!marketOk)
            {
                // Transition to RiskOff
                TriggerDate = date;
                CurrentState = RiskOffState.RiskOff;
                return RiskOffAction.ExitPositions;
            }
            return RiskOffAction.None;
        }

        // CurrentState == RiskOffState.RiskOff
        if (marketOk)
        {
            // Transition back to Normal
            CurrentState = RiskOffState.Normal;
            // The first OK day after a risk-off returns Clear once and resets the trigger. The
            // next not-OK day starts a fresh RiskOff with a new TriggerDate.
            TriggerDate = null;
            return RiskOffAction.Clear;
        }

        return RiskOffAction.None;
    }

    /// <summary>
    /// Register reentry reference data for a symbol.
    /// Data maps dates to values where value > 0 means "OK to reenter."
    /// </summary>
    public void RegisterSymbolReentryData(string symbol, Dictionary<DateTime, double> reentryData)
    {
        // Replaces any earlier data for the symbol. The dictionary uses the default comparer, so
        // symbol lookup is case-sensitive, unlike IsExcludedSymbol.
        _symbolReentryData[symbol] = reentryData;
    }

    /// <summary>
    /// Check if a pending position passes its reentry criteria on the given date.
    /// Returns true if there's no matching reference data or if value > 0.
    /// </summary>
    public bool PassesReentryCriteria(string symbol, DateTime date)
    {
        if (!_symbolReentryData.TryGetValue(symbol, out var data))
            return true; // No reference data → reentry allowed

        // Lookup is by date.Date, so keys carrying a time of day never match and reentry is then
        // allowed.
        if (!data.TryGetValue(date.Date, out var value))
            return true; // No data for this date → allow reentry

        return value > 0; // 1 = OK, 0 = skip
    }

    /// <summary>
    /// Check if an entry event's symbol is excluded from the Risk-Off controller.
    /// </summary>
    public bool IsExcludedSymbol(string symbol)
    {
        // Case-insensitive linear scan of the settings list.
        return Settings.ExcludedSymbols.Contains(symbol, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Record open positions that were exited due to Risk-Off.
    /// Computes the dollar value of each exited position.
    /// </summary>
    public void RecordExitedPositions(List<TradeListItem> exitedTrades, DateTime exitDate)
    {
        // Only ReenterScript keeps pending positions. In other modes the list stays empty and
        // GetReentryPositions returns nothing.
        if (Settings.ReentryMode != RiskOffReentryMode.ReenterExitedPositions)
            return;

        foreach (var trade in exitedTrades)
        {
            // Example: 100 shares exited at 25.50 give an ExitValue of 2550. Side is ignored here,
            // and this value later sizes the reentry.
            double exitValue = trade.NumShares * trade.ExitPrice;

            _pendingPositions.Add(new RiskOffPendingPosition
            {
                Symbol = trade.Symbol,
                Side = trade.Side,
                ExitValue = exitValue,
                OriginalEntryDate = trade.EntryDate,
                BarsInTradeAtExit = trade.NumBarsInTrade,
                DoNotReenter = false,
                OriginalEdgeEvent = trade.EdgeEvent, // Store original EdgeEvent for rule data
            });
        }
    }

    /// <summary>
    /// After market reopens, update pending positions:
    /// mark as DoNotReenter if hold period expired or exit event fired during outage.
    /// </summary>
    public void UpdatePendingPositions(DateTime date, EventDateCollection? exitEvents, int barsElapsedSinceTrigger)
    {
        if (Settings.ReentryMode != RiskOffReentryMode.ReenterExitedPositions)
            return;

        // Positions already marked are skipped, so the first reason recorded is kept.
        foreach (var pending in _pendingPositions)
        {
            if (pending.DoNotReenter)
                continue;

            // Check if exit event fired during the outage
            if (_simulationSettings.ExitType == TradeExitCondition.ExitEvents && exitEvents != null)
            {
                // Only events on this date are checked, so the whole outage is covered only if
                // this is called for each day of it.
                if (ExitEventFiredForSymbol(pending.Symbol, date, exitEvents))
                {
                    pending.DoNotReenter = true;
                    pending.DoNotReenterReason = "Exit event fired while market not-OK";
                    continue;
                }
            }

            // Check if hold period expired during the outage
            if (_simulationSettings.ExitType == TradeExitCondition.FixedHoldPeriod)
            {
                // barsElapsedSinceTrigger is cumulative. Example: 3 bars at exit plus 4 elapsed
                // gives 7, and with a HoldPeriod of 7 the position is not re-entered.
                int totalBarsInTrade = pending.BarsInTradeAtExit + barsElapsedSinceTrigger;
                if (totalBarsInTrade >= _simulationSettings.HoldPeriod)
                {
                    pending.DoNotReenter = true;
                    pending.DoNotReenterReason = "Hold period expired while market not-OK";
                }
            }
        }
    }

    /// <summary>
    /// Get the list of pending positions eligible for reentry on the given date,
    /// applying reentry script checks and 1-share minimum.
    /// </summary>
    public List<RiskOffReentryInfo> GetReentryPositions(DateTime date)
    {
        var result = new List<RiskOffReentryInfo>();

        if (Settings.ReentryMode != RiskOffReentryMode.ReenterExitedPositions)
            return result;

        foreach (var pending in _pendingPositions)
        {
            if (pending.DoNotReenter)
                continue;

            // Check reentry reference data
            if (!PassesReentryCriteria(pending.Symbol, date))
                continue;

            // Get today's close price
            var series = _dataManager.GetBarSeries(pending.Symbol);
            // A missing bar only skips today. The position stays pending and is tried again on
            // later calls until ClearPendingState.
            if (series == null || !series.Contains(date))
                continue;

            // Close[0] reads the series' current bar, which is taken to be date.
            double closePrice = series.Close[0];
            if (closePrice <= 0)
                continue;

            // Calculate shares: floor(ExitValue / ClosePrice), minimum 1
            int numShares = (int)(pending.ExitValue / closePrice);
            // The cast truncates. Example: 2550 / 26.10 = 97.7, which gives 97 shares. A close
            // above ExitValue gives 0, and the position is skipped.
            if (numShares <= 0)
                continue;

            // Returned positions stay in _pendingPositions, so a second call on another day can
            // return them again until ClearPendingState.
            result.Add(new RiskOffReentryInfo
            {
                Symbol = pending.Symbol,
                Side = pending.Side,
                NumShares = numShares,
                EntryPrice = closePrice,
                BarsInTradeAtExit = pending.BarsInTradeAtExit,
                OriginalEdgeEvent = pending.OriginalEdgeEvent,
            });
        }

        return result;
    }

    /// <summary>
    /// Queue entry events for a specific date (used when ReenterNone mode suppresses them).
    /// Filters out excluded symbols.
    /// </summary>
    public void QueueEntryEvents(EventDateCollection entryEvents, DateTime date)
    {
        // A null collection or a date with no events queues nothing.
        if (entryEvents == null || !entryEvents.Contains(date))
            return;

        var dayEvents = entryEvents[date];
        foreach (var evt in dayEvents)
        {
            if (IsExcludedSymbol(evt.Symbol))
                continue;

            // There is no de-duplication, so queuing the same date twice queues its events twice.
            _queuedEntries.Add(new QueuedEntryEvent
            {
                EdgeEvent = evt,
                OriginalDate = date,
            });
        }
    }

    /// <summary>
    /// Get all queued entry events for fresh evaluation.
    /// </summary>
    public List<QueuedEntryEvent> GetQueuedEntryEvents()
    {
        // Returns a copy, so the caller's list survives ClearPendingState.
        return new List<QueuedEntryEvent>(_queuedEntries);
    }

    /// <summary>
    /// Clear all pending state (called after Clear action completes).
    /// </summary>
    public void ClearPendingState()
    {
        // Reentry reference data, CurrentState and TriggerDate are not reset here.
        _pendingPositions.Clear();
        _queuedEntries.Clear();
    }

    /// <summary>Number of pending positions eligible for reentry (DoNotReenter is false).</summary>
    public int EligibleReentryCount => _pendingPositions.Count(p => !p.DoNotReenter);

    /// <summary>The pending positions list (for audit/reporting).</summary>
    public IReadOnlyList<RiskOffPendingPosition> PendingPositions => _pendingPositions.AsReadOnly();

    /// <summary>Check if any exit event in collection is for the given symbol.</summary>
    private static bool ExitEventFiredForSymbol(string symbol, DateTime date, EventDateCollection exitEvents)
    {
        if (!exitEvents.Contains(date))
            return false;

        var dayEvents = exitEvents[date];
        return dayEvents.ContainsSymbol(symbol);
    }
}
