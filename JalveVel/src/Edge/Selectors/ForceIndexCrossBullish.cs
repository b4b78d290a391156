/*
 * Selects a series when the fast EMA of the force index turns from negative at index 1 to positive
 * at index 0. The slow EMA of the force index must also be positive at index 0, and the close at
 * index 0 must be above its 22-period EMA. Only the two force-index periods are adjustable; the 22
 * is fixed in both Execute and Lookback.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.Selectors
{
    /// <summary>
    /// Force Index goes from negative to positive and price closes above 22-day EMA
    /// </summary>
    [DisplayName("Force Index Cross - Bullish")]
    [Browsable(false)]
    public class ForceIndexCrossBullish : SeriesSelector
    {
        private int fastPeriod = 2;
        private int slowPeriod = 13;
        public int FastPeriod
        {
            get { return fastPeriod; }
            set { fastPeriod = value; }
        }
        public int SlowPeriod
        {
            get { return slowPeriod; }
            set { slowPeriod = value; }
        }
        

        public override bool Execute(BarSeries series, SelectorContext context)
        {
            DataSeries closingPrices = series.Close;
            DataSeries forceIndex = Functions.ForceIndex(closingPrices, series.Volume);
            DataSeries fastFI = Functions.Ema(forceIndex, fastPeriod);
            DataSeries slowFI = Functions.Ema(forceIndex, slowPeriod);
            DataSeries ema22 = Functions.Ema(closingPrices, 22);

            // Every comparison is strict, so a fast value of exactly zero at either bar fails the
            // cross, and NaN values fail too.
            return (slowFI[0] > 0.0 && fastFI[1] < 0.0 && fastFI[0] > 0.0 && closingPrices[0] > ema22[0]);
        }

        public override int Lookback
        {
            // This covers both the slow EMA and the 22-period close EMA.
            get { return Math.Max(Functions.EmaLookback(slowPeriod), Functions.EmaLookback(22)); }
        }
    }
}
