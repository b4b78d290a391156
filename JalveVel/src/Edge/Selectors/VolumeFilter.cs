/*
 * Passes a series when the 20-bar simple moving average of its volume lies strictly between the
 * optional From and To bounds. An unset bound is ignored, and with neither set every series
 * passes. The averaging period has no property, so it stays at 20, and Lookback reports that same
 * value.
 */
using System;
using System.ComponentModel;
using JalveVel.Edge.TechnicalAnalysis;
using Math = System.Math;
using Functions = JalveVel.Edge.TechnicalAnalysis.Functions;

namespace JalveVel.Edge.Selectors
{
    [DisplayName("Volume Filter")]
    [Browsable(false)]
    public class VolumeFilter : SeriesSelector
    {
        private int? from = null;
        private int? to = null;
        private int movingAveragePeriod = 20;

        [Description("The low value for volume, null=unspecified")]
        public int? From
        {
            get { return from; }
            set { from = value; }
        }
        
        [Description("The high value for volume, null=unspecified")]
        public int? To
        {
            get { return to; }
            set { to = value; }
        }
        
        public override bool Execute(BarSeries series, SelectorContext context)
        {
            bool isInRange = true;
            double volume =  Functions.Sma(series.Volume, movingAveragePeriod)[0];
            if ((this.from != null) && (this.to != null))
            {
                // Both bounds are exclusive: with From 100000 and an average of exactly 100000,
                // the check fails. The int? bounds are lifted to double for the comparison.
                isInRange = (volume > this.from) && (volume < this.to);
            }
            else if (this.from != null)
            {
                isInRange = (volume > this.from);
            }
            else if (this.to != null)
            {
                isInRange = (volume < this.to);
            }
            return isInRange;
        }

        public override int Lookback
        {
            get { return movingAveragePeriod; }
        }
    }
}
