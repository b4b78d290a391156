/*
 * Selects a series whose moving average of closes has risen at each five-bar step over the last
 * fifteen bars and whose close has just moved from below that average to above it.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using JalveVel.Edge.TechnicalAnalysis;
using Math = System.Math;

namespace JalveVel.Edge.Selectors
{
    /// <summary>
    /// Reversal off of trending MA
    /// </summary>
    [DisplayName("Reversal off of trending MA")]
    [Browsable(false)]
    public class MAReversalCustom : SeriesSelector
    {
        private int timePeriod = 20;
        private MovingAverageType mAType = MovingAverageType.SMA; 

        public int TimePeriod
        {
            get { return timePeriod; }
            set { timePeriod = value; }
        }

        public MovingAverageType MAType
        {
            get { return mAType; }
            set { mAType = value; }
        }

        public override bool Execute(BarSeries barSeries, SelectorContext context)
        {
          DataSeries closes = barSeries.Close; 
          DataSeries ma = Functions.MovingAverage(closes, timePeriod, mAType);

          // Each sampled average must beat the one five bars further back, so index 0 beats 5, 5
          // beats 10 and 10 beats 15; equal values break the trend. Reading index 15 is why
          // Lookback adds 15 to the average's own warm-up.
          bool trend = (ma[0] > ma[5] && ma[5] > ma[10] && ma[10] > ma[15] ? true : false); 
          bool reversal = (closes[1] < ma[1] && closes[0] > ma[0] ? true : false); 

          return trend && reversal; 
        }

        public override int Lookback
        {
            get { return 15 + Functions.MovingAverageLookback(timePeriod, MAType); }
        }
    }
}
