/*
 * Delegate for paint events that carry NativePaintArgs instead of plain EventArgs.
 */
using JalveVel.ChartServices.Rendering;

namespace JalveVel.Controls.BarChart
{
	public delegate void NativePaintHandler(object sender, NativePaintArgs e);
}
