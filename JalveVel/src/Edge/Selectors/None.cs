/*
 * Rejects every series and needs no prior bars, so running it leaves nothing selected.
 */
using System.ComponentModel;
using JalveVel.Edge;
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.Selectors
{
	[DisplayName( "None" ), Description( "Selects Nothing, useful for clearing out the signals grid" )]
	public class None : SeriesSelector
	{
		public override bool Execute( BarSeries series, SelectorContext context )
		{
			return false;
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
