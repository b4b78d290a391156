/*
 * Pairs a display label with a BarRepresentation value, and ToString returns only the label, so
 * anything that renders the item as text shows the name while the value stays attached.
 */
namespace JalveVel.Business;

internal sealed class BarRepresentationItem
{
    private string displayName;
    private BarRepresentation barRepresentation;

    internal BarRepresentationItem(string displayName, BarRepresentation barRepresentation)
    {
        this.displayName        = displayName;
        this.barRepresentation  = barRepresentation;
    }

    /// <summary>
    /// Both properties can be set after construction, and ToString then shows the new label.
    /// </summary>
    internal string DisplayName { get { return displayName;  } set { displayName = value;          }}
    internal BarRepresentation BarRepresentation { get { return barRepresentation;  } set { barRepresentation = value;          }}

    public override string ToString()
    {
        return displayName;
    }
}
