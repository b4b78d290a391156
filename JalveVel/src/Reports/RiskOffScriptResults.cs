namespace JalveVel.Reports;

/// <summary>
/// Stores the per-day boolean results from a Risk-Off script against the trigger symbol.
/// </summary>
internal class RiskOffScriptResults
{
    /// <summary>
    /// Date-keyed market state. True means the market is OK; false means not-OK/risk-off.
    /// </summary>
    public Dictionary<DateTime, bool> MarketOkDates { get; set; } = new();

    /// <summary>The symbol used to run the Risk-Off script.</summary>
    public string? TriggerSymbol { get; set; }

    /// <summary>The raw script formula string used to build these results.</summary>
    public string? FormulaString { get; set; }

    /// <summary>
    /// Missing dates are treated as market OK.
    /// </summary>
    public bool IsMarketOk(DateTime date)
    {
        // Time of day is ignored. An absent date returns true.
        return !MarketOkDates.TryGetValue(date.Date, out bool marketOk) || marketOk;
    }
}
