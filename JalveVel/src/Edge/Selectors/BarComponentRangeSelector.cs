/*
 * Passes a series when the latest value of a moving average of a chosen bar component lies
 * strictly inside the optional bounds From and To. A null bound is not checked, and when both
 * bounds are null every series passes. Lookback comes from the moving-average lookback for
 * MAPeriod and MAType, so the number of bars needed follows those two settings.
 */
using System;
using System.ComponentModel;												  
using JalveVel.Edge;
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.Selectors
{
	[DisplayName( "Series Range Selector" ), Browsable( false )]
	public class BarComponentRangeSelector : SeriesSelector
	{
		int? from;
		int? to;

		MovingAverageType mAType;
		BarComponent barComponent;
		int mAPeriod = 20;


		[DescriptionAttribute( "The low value, null=unspecified" )]
		public int? From
		{
			get
			{
				return from;
			}
			set
			{
				from = value;
			}
		}

		[DescriptionAttribute( "The high value, null=unspecified" )]
		public int? To
		{
			get
			{
				return to;
			}
			set
			{
				to = value;
			}
		}

		public MovingAverageType MAType
		{
			get
			{
				return mAType;
			}
			set
			{
				mAType = value;
			}
		}

		public BarComponent BarComponent
		{
			get
			{
				return barComponent;
			}
			set
			{
				barComponent = value;
			}
		}

		public int MAPeriod
		{
			get
			{
				return mAPeriod;
			}
			set
			{
				mAPeriod = value;
			}
		}


		public override bool Execute( BarSeries series, SelectorContext context )
		{
			bool pass = true;
			double currentValue = TechnicalAnalysis.Functions.MovingAverage( series.GetComponent( barComponent ), mAPeriod, mAType )[0];

			// Both bounds are exclusive: with From 10 and To 20, a value of 10 or 20 fails and 15
			// passes.
			if ( from.HasValue && to.HasValue )
				pass = ( currentValue > from && currentValue < to );
			else if ( from.HasValue )
				pass = ( currentValue > from );
			else if ( to.HasValue )
				pass = ( currentValue < to );

			return pass;
		}

	
		public override int Lookback
		{
			get
			{
				return TechnicalAnalysis.Functions.MovingAverageLookback( mAPeriod, mAType );
			}
		}
	}
}
