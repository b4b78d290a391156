using SpreadsheetGear;

namespace JalveVel.Reports
{
    /// <summary>
    /// One row of a workbook's chart layout table: the chart settings a clicked symbol opens with.
    /// </summary>
    internal class ChartLayoutSettings
    {
        internal string Comment { get; set; }
        internal string AreaScripts { get; set; }
        internal string AreaPercents { get; set; }
        internal string DataCycle { get; set; }
        internal string LayoutCategory { get; set; }
        internal string LayoutName { get; set; }
        internal string Symbol { get; set; }
    }

    /// <summary>
    /// The range a chart layout row applies to, with that row's settings.
    /// </summary>
    internal class ChartLayoutSettingsRangeLookup
    {
        internal IRange Range { get; set; }
        internal ChartLayoutSettings LayoutSettings { get; set; }
    }
}
