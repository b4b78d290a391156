/*
 * Pairs a display label with a CalculationBaseline value, and ToString returns only the label, so
 * anything that renders the item as text shows the name while the baseline stays attached.
 */
namespace JalveVel.Business;

internal sealed class CalculationBaselineConfigItem
{
    private string displayName;
    private CalculationBaseline calcBaseline;

    internal CalculationBaselineConfigItem(string displayName, CalculationBaseline calcBaseline)
    {
        this.displayName    = displayName;
        this.calcBaseline   = calcBaseline;
    }

    /// <summary>
    /// Both properties can be set after construction, and ToString then shows the new label.
    /// </summary>
    internal string DisplayName { get { return displayName;  } set { displayName = value;          }}
    internal CalculationBaseline CalcBaseline { get { return calcBaseline;  } set { calcBaseline = value;          }}

    public override string ToString()
    {
        return displayName;
    }
}
