/*
 * Passes a series whose chosen component, Close by default, crossed either Bollinger band between
 * the previous and latest bar, up through the upper band or down through the lower one. The upper
 * and lower deviation counts are set separately, and both are passed to Bbands and BbandsLookback.
 */
using System.ComponentModel;
using JalveVel.Edge;
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.Selectors
{
	[DisplayName( "Bollinger Bands Cross - Any" )]
	public class BollingerBandsCrossAny : SeriesSelector
	{
		int timePeriod = 20;
		double nbDevUp = 2;
		double nbDevDn = 2;
		MovingAverageType mAType;
		BarComponent component = BarComponent.Close;

		public int TimePeriod
		{
			get { return timePeriod; }
			set { timePeriod = value; }
		}

		public double NumDeviationsUp
		{
			get { return nbDevUp; }
			set { nbDevUp = value; }
		}

		public double NumDeviationsDn
		{
			get { return nbDevDn; }
			set { nbDevDn = value; }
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
			BbandsResultSeries bands = TechnicalAnalysis.Functions.Bbands( ds, timePeriod, nbDevUp, nbDevDn, mAType );

			// Index 0 is the latest bar and index 1 the one before. The strict comparisons mean
			// that a value equal to a band on either bar gives no cross in that direction.
			bool upCross = ( ( ds[0] > bands.UpperBand[0] ) && ( ds[1] < bands.UpperBand[1] ) );
			bool downCross = ( ( ds[0] < bands.LowerBand[0] ) && ( ds[1] > bands.LowerBand[1] ) );

			return ( upCross || downCross );
		}

		public override int Lookback
		{
			get
			{
				return TechnicalAnalysis.Functions.BbandsLookback( timePeriod, nbDevUp, nbDevDn, mAType );
			}
		}
	}
}
