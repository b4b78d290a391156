/*
 * A plain holder for four bar indexes, StartBar, EndBar, FirstBar and LastBar, which the
 * constructor stores in parameter order. Unlike SelectedAreaChangedEventArgs it does not derive
 * from EventArgs.
 */
namespace JalveVel.Controls.BarChart
{
    public sealed class ViewChangedArgs
    {
        public int StartBar;
        public int EndBar;
        public int FirstBar;
        public int LastBar;

        public ViewChangedArgs(int StartBar, int EndBar, int FirstBar, int LastBar)
        {
            this.StartBar = StartBar;
            this.EndBar = EndBar;
            this.FirstBar = FirstBar;
            this.LastBar = LastBar;
        }
    }

    public delegate void ViewChangedHandler(object sender, ViewChangedArgs e);
}
