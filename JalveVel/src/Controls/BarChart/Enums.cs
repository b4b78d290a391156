/*
 * Declares the enums used by the bar chart for axis label alignment and position, brush styles,
 * drag modes, hit testing, latest-value display, mouse actions, scale types, text alignment and
 * two-Y-axis layout. It also declares TransformFunc, a delegate that maps one double to another.
 * Members carry implicit values in declaration order.
 */
using JalveVel.Edge.Scripting;

namespace JalveVel.Controls.BarChart
{
    public enum AxisLabelAlign
    {
        TickRight,
        TickCenter,
        TickLeft,
        Center
    }

    public enum AxisPos
    {
        Left,
        Right
    }

    public enum BrushMapperStyle
    {
        Solid,
        Hatch,
        Linear,
        Empty
    }

    public enum ChartDragMode
    {
        None,
        Axis,
        Chart
    }

    public enum FormulaHitType
    {
        htNoWhere,
        htSize,
        htAxisX,
        htAxisY,
        htArea
    }

    public enum LatestValueType
    {
        None,
        StockOnly,
        All,
        Custom
    }

    /// <summary>
    /// Unlike the other enums here it has no access modifier, so it is internal to the assembly.
    /// </summary>
    enum MouseAction
    {
        None,
        MouseMove,
        MouseDown
    }

    public enum ScaleType
    {
        Normal,
        Log,
        SquareRoot,
        Default
    }

    public enum TextAlign
    {
        Left,
        Right
    }

    public delegate double TransformFunc(double d);

    public enum TwoYAxisType
    {
        AreaSame,
        AreaDifferent
    }
}
