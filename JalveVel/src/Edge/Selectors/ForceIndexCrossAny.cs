/*
 * Passes a series when a fast EMA of the force index, computed from closes and volume, turns from
 * negative to positive while a slow EMA of the same index is above zero. Lookback uses only the
 * slow period's EMA lookback.
 */
using System;
using System.ComponentModel;
using JalveVel.Edge;
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.Selectors
{
	[DisplayName( "Force Index Cross - Any" ), Browsable( false )]
	public class ForceIndexCrossAny : SeriesSelector
	{
		int fastPeriod = 2;
		int slowPeriod = 13;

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

		
	
		
		public override bool Execute( BarSeries series, SelectorContext context )
		{
			// first compute force index
			DataSeries fi = TechnicalAnalysis.Functions.ForceIndex( series.Close, series.Volume );
			DataSeries fastEma = TechnicalAnalysis.Functions.Ema( fi, fastPeriod );
			DataSeries slowEma = TechnicalAnalysis.Functions.Ema( fi, slowPeriod );

			bool pass = false;
			if ( slowEma[0] > 0 ) // confirm that we're in an upward trend
			{
				// Both checks are strict, so a fast EMA of exactly zero on either bar gives no
				// pass.
				if ( fastEma[1] < 0 && fastEma[0] > 0 )
					pass = true;
			}
			
			return pass;
		}

		
		public override int Lookback
		{
			get
			{
				return TechnicalAnalysis.Functions.EmaLookback( slowPeriod );
			}
		}
	}
}
