/*
 * Passes every series unconditionally and needs no prior bars, because Lookback is zero.
 */
using System.ComponentModel;
using JalveVel.Edge;
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.Selectors
{
	[DisplayName( "All" ), Description( "Selects every stock" )]
	public class All : SeriesSelector
	{
		public override bool Execute( BarSeries series, SelectorContext context )
		{
			return true;
		} 

		public override int Lookback
		{
			get
			{
				return 0;
			}
		}
	}
}
