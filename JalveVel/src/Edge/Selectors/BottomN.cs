/*
 * Keeps the N events whose symbols score lowest under a configurable SeriesFunction, which
 * defaults to PercentageGainLoss. Execute stores the function's latest value on each event under
 * "FunctionData" and then trims the events with KeepBottomN on that key.
 */
using System.ComponentModel;
using JalveVel.Edge;
using JalveVel.Edge.TechnicalAnalysis;
using JalveVel.Edge.Scripting.DataProvider;

using JalveVel.Edge.TechnicalAnalysis.FunctionObjects;


namespace JalveVel.Edge.Selectors
{
	[DisplayName( "Bottom N" ), Description( "Selects the N bottom ranked securities" )]
	class BottomN : EventSelector
	{
		int n = 2;
		SeriesFunction function = new PercentageGainLoss();
		

		[DescriptionAttribute( "Number of items" )]
		public int N
		{
			get
			{
				return n;
			}
			set
			{
				n = value;
			}
		}

		[DescriptionAttribute( "Function that provides a comparison value to determine Bottom N" )]
		public SeriesFunction Function
		{
			get
			{
				return function;
			}
			set
			{
				function = value;
			}
		}

		public override void Execute( EventDate events, DataManagerBase dataManager )
		{
			foreach( EdgeEvent e in events )
			{
				BarSeries series = dataManager.GetBarSeries( e.Symbol );
				// An event whose symbol has no bar series gets no FunctionData value set here.
				if ( series != null )
					e[ "FunctionData" ] = function.Execute( series )[ 0 ];
			}

			events.KeepBottomN( N, "FunctionData" );
		}
	}
}
