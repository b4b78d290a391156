using System.Xml.Serialization;

namespace JalveVel.Reports;

/// <summary>
/// Configuration for a Risk-Off controller instance.
/// When enabled, monitors a Risk-Off script against a trigger symbol; when the result is false (market NOT-OK)
/// the simulation closes all positions and withholds new entries until the value returns to true.
/// </summary>
[Serializable]
public class RiskOffSettings
{
    /// <summary>Whether the Risk-Off controller is active.</summary>
    [XmlElement]
    public bool Enabled { get; set; }

    /// <summary>
    /// The Chart Script namespace and name string used for Risk-Off evaluation.
    /// </summary>
    [XmlElement]
    public string ScriptName { get; set; } = string.Empty;

    /// <summary>Symbol whose data is used to evaluate the Risk-Off script.</summary>
    [XmlElement]
    public string TriggerSymbol { get; set; } = string.Empty;

    /// <summary>Symbols excluded from being impacted by the Risk-Off controller.</summary>
    [XmlArray]
    [XmlArrayItem("Symbol")]
    public List<string> ExcludedSymbols { get; set; } = new();

    /// <summary>How positions that were exited are handled when the market recovers.</summary>
    [XmlElement]
    public RiskOffReentryMode ReentryMode { get; set; }

    /// <summary>Creates a copy of these settings.</summary>
    public RiskOffSettings Clone()
    {
        // ExcludedSymbols gets a new list, so editing the clone's exclusions leaves the original
        // untouched.
        return new RiskOffSettings
        {
            Enabled = Enabled,
            ScriptName = ScriptName,
            TriggerSymbol = TriggerSymbol,
            ExcludedSymbols = new List<string>(ExcludedSymbols),
            ReentryMode = ReentryMode,
        };
    }
}
