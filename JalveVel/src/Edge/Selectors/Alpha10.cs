/*
 * Ranks a set of events by adding up each symbol's positions in three ascending orderings: its 1-,
 * 5- and 10-bar close-to-close fractional change. It then keeps the N events with the highest or
 * lowest total. Execute fills three SymbolValueList columns and sorts each one on its own. It
 * turns each sorted position into a 1-based rank keyed by symbol, writes the summed rank to each
 * event under "Alpha10", and then trims with KeepTopN or KeepBottomN. Lookback is 10 because the
 * oldest close read is Close[10].
 */
namespace JalveVel.Edge.Selectors
{
	using System.Collections.Generic;
	using System.ComponentModel;
	using JalveVel.Edge;
	using JalveVel.Edge.Scripting.DataProvider;

	[DisplayName( "Alpha 10" )]
	[DescriptionAttribute( "Ranks using a combination of 1, 5 and 10 day percentage price change" )]
	class Alpha10 : EventSelector
	{
		int n = 4;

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

		public RankPosition TopOrBottom 
		{ 
			get; 
			set; 
		}

		public override void Execute( EventDate events, DataManagerBase dataManager )
		{
			
			SymbolValueList col1 = new SymbolValueList();
			SymbolValueList col2 = new SymbolValueList();
			SymbolValueList col3 = new SymbolValueList();

			foreach ( EdgeEvent e in events )
			{
				BarSeries series = dataManager.GetBarSeries( e.Symbol );

				double close0 = series.Close[0];
				double pct1 = ( close0 - series.Close[1] ) / series.Close[1];
				double pct5 = ( close0 - series.Close[5] ) / series.Close[5];
				double pct10 = ( close0 - series.Close[10] ) / series.Close[10];

				addToCol( e, pct1, col1 );
				addToCol( e, pct5, col2 );
				addToCol( e, pct10, col3 );
			}

			col1.SortByValue( SortDirection.Ascending );
			col2.SortByValue( SortDirection.Ascending );
			col3.SortByValue( SortDirection.Ascending );

			Dictionary<string, double> rankCol1 = new Dictionary<string, double>();
			Dictionary<string, double> rankCol2 = new Dictionary<string, double>();
			Dictionary<string, double> rankCol3 = new Dictionary<string, double>();

			// Each column is sorted separately, so index i may name a different symbol in each
			// column; ranks are later looked up by symbol, not by position. Ascending order gives
			// the largest change the highest rank: changes -0.02, 0.01 and 0.03 get ranks 1, 2 and
			// 3.
			for ( int i = 0; i < col1.Count; i++ )
			{
				addRank( i + 1, col1[i], rankCol1 );
				addRank( i + 1, col2[i], rankCol2 );
				addRank( i + 1, col3[i], rankCol3 );
			}

			foreach ( EdgeEvent e in events )
			{
				double rank1 = rankCol1[e.Symbol];
				double rank2 = rankCol2[e.Symbol];
				double rank3 = rankCol3[e.Symbol];

				e["Alpha10"] = rank1 + rank2 + rank3;
			}

			if ( TopOrBottom == RankPosition.Top )
				events.KeepTopN( N, "Alpha10" );
			else
				events.KeepBottomN( N, "Alpha10" );
		}


		public override int Lookback
		{
			get
			{
				return 10;
			}
		}



		private void addToCol( EdgeEvent eventItem, double value, SymbolValueList col )
		{
			SymbolValue sv = new SymbolValue();
			sv.Symbol = eventItem.Symbol;
			sv.Value = value;
													 
			col.Add( sv );
		}

		/// <summary>
		/// Dictionary.Add throws if the same symbol appears twice among the events.
		/// </summary>
		private void addRank( double rank, SymbolValue symVal, Dictionary<string, double> rankCol )
		{
			rankCol.Add( symVal.Symbol, rank );
		}

	}
}
