/*
 * Passes a series when a fast moving average of closes crosses a slow one between the previous and
 * latest bar, in the direction set by CrossDirection. Both averages use the same MAType. Lookback
 * takes the larger of the two moving-average lookbacks, so either period may be the longer one.
 */
using System;
using System.ComponentModel;
using JalveVel.Edge;
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.Selectors
{
	[DisplayName( "Moving Average Cross" )]
	public class MovingAverageCross : SeriesSelector
	{
		MovingAverageType mAType;
		MovingAverageCross.Cross crossDirection;

		public enum Cross {FromAbove, FromBelow };
		int slowPeriod = 50;
		int fastPeriod = 20;

		public MovingAverageCross.Cross CrossDirection
		{
			get
			{
				return crossDirection;
			}
			set
			{
				crossDirection = value;
			}
		}

		public int SlowPeriod
		{
			get
			{
				return slowPeriod;
			}
			set
			{
				slowPeriod = value;
			}
		}

		public int FastPeriod
		{
			get
			{
				return fastPeriod;
			}
			set
			{
				fastPeriod = value;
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


		
		
		
		public override bool Execute( BarSeries series, SelectorContext context )
		{	
			DataSeries slow = TechnicalAnalysis.Functions.MovingAverage( series.Close, slowPeriod, mAType );
			DataSeries fast = TechnicalAnalysis.Functions.MovingAverage( series.Close, fastPeriod, mAType );

			bool result = false;
			
			// FromAbove needs the fast average above the slow one on the previous bar and below it
			// on the latest; FromBelow is the reverse. Equal values on either bar count as no
			// cross.
			switch ( crossDirection )
			{
				case Cross.FromAbove:
				{
					if ( fast[1] > slow[1] && fast[0] < slow[0] )
						result = true;
					break;
				}

				case Cross.FromBelow:
				{
					if ( fast[1] < slow[1] && fast[0] > slow[0] )
						result = true;
					break;
				}
			}

			return result;
		}

		
		public override int Lookback
		{
			get
			{ 
				int slowL = TechnicalAnalysis.Functions.MovingAverageLookback( slowPeriod, mAType );
				int fastL = TechnicalAnalysis.Functions.MovingAverageLookback( fastPeriod, mAType );
				return Math.Max( slowL, fastL );
			}
		}
	}
}
