/*
 * Measures where each close sits inside 20-period, 2-deviation SMA Bollinger bands, as a fraction
 * of the band width. It selects the series when that position changes between index 1 and index 0
 * by at least the threshold Kahuna chooses. Big moves need a change of 0.4 band widths and little
 * ones 0.24, in either direction.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.Selectors
{
    [DisplayName("Eureka")]
    [Description("Describe what your selector does here")]
    [Browsable(false)]
    public class Eureka : SeriesSelector
    {
        public enum KahunaType
        {
            LittleUp,
            LittleDown,
            BigUp,
            BigDown
        }


        

        private KahunaType kahunaType = KahunaType.BigUp;

        public KahunaType Kahuna
        {
            get { return kahunaType;  }
            set { kahunaType = value; }
        }

        public override bool Execute(BarSeries series, SelectorContext context)
        {
            DataSeries lowerBand = Functions.Bbands(series.Close, 20, 2, 2, MovingAverageType.SMA).LowerBand;
            DataSeries upperBand = Functions.Bbands(series.Close, 20, 2, 2, MovingAverageType.SMA).UpperBand;

            // Position within the bands: a close of 105 with lower 100 and upper 110 gives 0.5.
            // The value goes below 0 or above 1 when the close is outside the bands.
            var yesterday = (series.Close[1] - lowerBand[1]) / (upperBand[1] - lowerBand[1]);
            var today = (series.Close[0] - lowerBand[0]) / (upperBand[0] - lowerBand[0]); 


            var diff = today - yesterday;
            var bigUp = diff >= .4;
            var bigDown = diff <= -.4;
            // The little thresholds are inclusive lower bounds, so every big move also passes the
            // little test. A change of 0.45 passes both BigUp and LittleUp, while 0.3 passes only
            // LittleUp.
            var littleUp = diff >= .24;
            var littleDown = diff <= -.24; 

            bool result = false; 
            switch (kahunaType)
            {
                case KahunaType.BigUp: result = bigUp; break;
                case KahunaType.BigDown: result = bigDown; break;
                case KahunaType.LittleUp: result = littleUp; break;
                case KahunaType.LittleDown: result = littleDown; break;
            }
            return result;     
        }

        public override int Lookback
        {
            get { return Functions.BbandsLookback(20, 2, 2, MovingAverageType.SMA); }
        }
    }
}
