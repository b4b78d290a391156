using JalveVel.Edge;
using JalveVel.Edge.Scripting;
using SpreadsheetGear;

namespace JalveVel.Controls.BarChart
{
}
