// Stand-in for the chart control's native paint event data (no renderer is rebuilt).
using System;

namespace JalveVel.ChartServices.Rendering
{
    /// <summary>Stand-in: the chart control's native paint event data (no renderer is rebuilt).</summary>
    public class NativePaintArgs : EventArgs { }
}
