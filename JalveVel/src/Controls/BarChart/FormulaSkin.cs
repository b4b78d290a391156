// Stand-ins for the chart control's skin and area (the chart page draws; no chart control is rebuilt).
namespace JalveVel.Controls.BarChart
{
    /// <summary>
    /// Stand-in: the chart control's drawing skin (not rebuilt here; the chart page draws). The
    /// skin collection editor refreshes it after an edit, which needs nothing without a renderer.
    /// </summary>
    public class FormulaSkin
    {
        public void RefreshCollectionValue() { }
    }

    /// <summary>Stand-in: one area (pane) of the chart control, as selection events carry it.</summary>
    public class FormulaArea { }
}
