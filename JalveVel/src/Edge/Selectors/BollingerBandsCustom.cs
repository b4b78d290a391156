/*
 * Selects a bar series when its close sits under the lower Bollinger band of its closes. With
 * RequireReverse set, it instead selects when the close was under that band at index 1 and is
 * above it at index 0. TimePeriod, NumDeviations and MAType feed both the band calculation and
 * Lookback, so the warm-up always matches the band settings. The same deviation count is passed
 * for the upper and the lower band.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.Selectors
{
    /// <summary>
    /// Bollinger Band custom selector
    /// </summary>
    [DisplayName("Bollinger Band Custom Selector")]
    [Browsable(false)]
    public class BollingerBandsCustom : SeriesSelector
    {
        private int timePeriod = 20;
        private double nbDev = 2.0;
        private MovingAverageType mAType = MovingAverageType.SMA;
        private bool requireReverse = false;

        public int TimePeriod
        {
            get { return timePeriod; }
            set { timePeriod = value; }
        }
                
        public double NumDeviations
        {
            get { return nbDev; }
            set { nbDev = value; }
        }
                
        public MovingAverageType MAType
        {
            get { return mAType; }
            set { mAType = value; }
        }
                
        public bool RequireReverse
        {
            get { return requireReverse; }
            set { requireReverse = value; }
        }

        public override bool Execute(BarSeries barSeries, SelectorContext context)
        {
            var bBands = Functions.Bbands(barSeries.Close, timePeriod, nbDev, nbDev, mAType);
            var boundBelowToday = barSeries.Close[0] < bBands.LowerBand[0];
            var boundBelowYesterday = barSeries.Close[1] < bBands.LowerBand[1];
            // Measured against the lower band, not the upper: together with the index-1 test this
            // detects the close climbing back through the lower band. A close exactly equal to the
            // band at index 0 counts as neither below nor above.
            var boundAboveToday = barSeries.Close[0] > bBands.LowerBand[0];
            var result = false;
            if (RequireReverse)
                result = boundBelowYesterday && boundAboveToday;
            else
                result = boundBelowToday;
            return result; 
          }

        public override int Lookback
        {
            get { return Functions.BbandsLookback(timePeriod, nbDev, nbDev, MAType); }
        }
    }
}
