/*
 * Passes a series when the moving average of its closes, not the latest close, lies strictly
 * between the optional From and To bounds. An unset bound is ignored, and with neither set the
 * series always passes.
 */
using System;
using System.ComponentModel;
using JalveVel.Edge.TechnicalAnalysis;
using Math = System.Math;
using Functions = JalveVel.Edge.TechnicalAnalysis.Functions;

namespace JalveVel.Edge.Selectors
{
    [DisplayName("Price Filter")]
    [Browsable(false)]
    public class PriceFilter : SeriesSelector
    {
        private int? from;
        private int? to;
        private int mAPeriod = 20;
        private MovingAverageType mAType = MovingAverageType.SMA;

        [Description("The low value for price, null=unspecified")]
        public int? From
        {
            get { return from; }
            set { from = value; }
        }

        [Description("The high value for price, null=unspecified")]
        public int? To
        {
            get { return to; }
            set { to = value; }
        }
        public MovingAverageType MAType
        {
            get { return mAType; }
            set { mAType = value; }
        }
        public int MAPeriod
        {
            get { return mAPeriod; }
            set { mAPeriod = value; }
        }

        public override bool Execute(BarSeries series, SelectorContext context)
        {
            bool isCheckInRange = true;
            // Despite its name, this holds the MAPeriod-bar average of closes at index 0, computed
            // with MAType.
            double close = Functions.MovingAverage(series.Close, mAPeriod, mAType)[0];
            if ((this.from != null) && (this.to != null))
            {
                // Both bounds are exclusive: with From 10, To 50 and an average of exactly 50, the
                // check fails. The int? bounds are lifted to double for the comparison.
                isCheckInRange = (close > this.from) && (close < this.to);
            }
            else if (this.from != null)
            {
                isCheckInRange = (close > this.from);
            }
            else if (this.to != null)
            {
                isCheckInRange = (close < this.to);
            }

            return isCheckInRange; 
        }

        public override int Lookback
        {
            // Returns the period itself, whichever MAType is chosen.
            get { return mAPeriod; }
        }
    }
}
