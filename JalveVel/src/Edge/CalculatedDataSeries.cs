/*
 * A DataSeries whose values are computed by a delegate rather than stored.
 */
using JalveVel.Edge.Scripting.DataProvider;
using Indicators = JalveVel.Edge.Scripting.DataProvider.Indicators;


namespace JalveVel.Edge
{
    public class CalculatedDataSeries : DataSeries
    {
        BarSeries contextBarSeries;
        CalculateDelegate calculateDelegate;

        internal CalculatedDataSeries(CalculateDelegate calculationDelegate, string name) : base(name)
        {
            this.calculateDelegate = calculationDelegate;
        }


        public BarSeries ContextBarSeries { get { return this.contextBarSeries; } set { this.contextBarSeries = value; } }

        public CalculateDelegate CalculateDelegate { get { return this.calculateDelegate; } }

        /// <summary>
        /// The index is ignored: every read calls the delegate on ContextBarSeries, so all
        /// positions return the value computed for the current context series, and a null context
        /// is passed through unchanged.
        /// </summary>
        public override double this[int index]
        {
            get
            {
                return this.calculateDelegate(this.contextBarSeries);
            }
        }

    }
}
