/*
 * Event arguments that carry the FormulaArea that has become the selected area.
 */
using System;

namespace JalveVel.Controls.BarChart
{
    public class SelectedAreaChangedEventArgs : EventArgs
    {
        public FormulaArea NewArea;

        public SelectedAreaChangedEventArgs(FormulaArea NewArea)
        {
            this.NewArea = NewArea;
        }
    }
}
