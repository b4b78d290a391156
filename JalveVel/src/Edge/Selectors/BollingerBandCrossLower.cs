/*
 * Passes a series whose chosen bar component, Close by default, has just crossed below the lower
 * Bollinger band: it was above the band on the previous bar and is below it on the latest.
 * NumDeviations feeds both the up and down deviation arguments of Bbands and BbandsLookback.
 */
using System.ComponentModel;
using JalveVel.Edge;
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.Selectors
{
	[DisplayName( "Bollinger Band Cross - Lower" )]
	public class BollingerBandCrossLower : SeriesSelector
	{
		int timePeriod = 20;
		double nbDev = 2;
		MovingAverageType mAType;
		BarComponent component = BarComponent.Close;
	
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

		public BarComponent Component
		{
			get { return component; }
			set { component = value; }
		}

		public override bool Execute( BarSeries barSeries, SelectorContext context )
		{
			DataSeries ds = barSeries.GetComponent( component );
			BbandsResultSeries bands = TechnicalAnalysis.Functions.Bbands( ds, timePeriod, nbDev, nbDev, mAType );

			// The comparisons are strict, so a value equal to the band on either bar does not
			// count as a cross.
			return ( ds[0] < bands.LowerBand[0] && ds[1] > bands.LowerBand[1] );
		}

		public override int Lookback
		{
			get
			{
				return TechnicalAnalysis.Functions.BbandsLookback( timePeriod, nbDev, nbDev, mAType );
			}
		}
	}
}
