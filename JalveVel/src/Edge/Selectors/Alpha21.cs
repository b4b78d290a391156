/*
 * Scores each event's symbol by how its latest close compares with closes 5, 10, 15 and 21 bars
 * back, then keeps only the N best or worst scorers. Each lookback fills its own list, which is
 * sorted and turned into a symbol-to-rank map. The four ranks are summed onto the event under
 * "Alpha21" and then used to trim the events.
 */
namespace JalveVel.Edge.Selectors
{
	using System.Collections.Generic;
	using System.ComponentModel;
	using JalveVel.Edge;
	using JalveVel.Edge.Scripting.DataProvider;

	[DisplayName( "Alpha 21" )]
	[DescriptionAttribute( "Ranks using a combination of 5, 10, 15 and 21 day percentage price change" )]
	class Alpha21 : EventSelector
	{
		/// <summary>
		/// By default, four events are kept.
		/// </summary>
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

		public RankPosition TopOrBottom { get; set; }

		/// <summary>
		/// Works like Alpha10, but over 5, 10, 15 and 21 bar changes. With 3 symbols, a symbol
		/// ranked highest in every column scores 12.
		/// </summary>
		public override void Execute( EventDate events, DataManagerBase dataManager )
		{
			SymbolValueList col1 = new SymbolValueList();
			SymbolValueList col2 = new SymbolValueList();
			SymbolValueList col3 = new SymbolValueList();
			SymbolValueList col4 = new SymbolValueList();

			foreach ( EdgeEvent e in events )
			{
				BarSeries series = dataManager.GetBarSeries( e.Symbol );
				
				double close0 = series.Close[0];
				// If a past close is zero, the change becomes infinity or NaN and still takes part
				// in the sort.
				double pct5 = ( close0 - series.Close[5] ) / series.Close[5];
				double pct10 = ( close0 - series.Close[10] ) / series.Close[10];
				double pct15 = ( close0 - series.Close[15] ) / series.Close[15];
				double pct21 = ( close0 - series.Close[21] ) / series.Close[21];

				addToCol( e, pct5, col1 );
				addToCol( e, pct10, col2 );
				addToCol( e, pct15, col3 );
				addToCol( e, pct21, col4 );
			}

			// Sorting ascending gives the smallest change rank 1 and the largest change rank equal
			// to the count.
			col1.SortByValue( SortDirection.Ascending );
			col2.SortByValue( SortDirection.Ascending );
			col3.SortByValue( SortDirection.Ascending );
			col4.SortByValue( SortDirection.Ascending );

			Dictionary<string, double> rankCol1 = new Dictionary<string, double>();
			Dictionary<string, double> rankCol2 = new Dictionary<string, double>();
			Dictionary<string, double> rankCol3 = new Dictionary<string, double>();
			Dictionary<string, double> rankCol4 = new Dictionary<string, double>();

			// Loops over events.Count, so every event must have added an entry to each column.
			// Duplicate symbols throw in Dictionary.Add.
			for ( int i = 0; i < events.Count; i++ )
			{
				// A rank is a position in its sorted list, so tied values still get different
				// ranks.
				addRank( i + 1, col1[i], rankCol1 );
				addRank( i + 1, col2[i], rankCol2 );
				addRank( i + 1, col3[i], rankCol3 );
				addRank( i + 1, col4[i], rankCol4 );
			}

			foreach ( EdgeEvent e in events )
			{
				double rank1 = rankCol1[e.Symbol];
				double rank2 = rankCol2[e.Symbol];
				double rank3 = rankCol3[e.Symbol];
				double rank4 = rankCol4[e.Symbol];

				// The score runs from 4 to four times the count. With 3 symbols, one that is
				// lowest in every column scores 4.
				e["Alpha21"] = rank1 + rank2 + rank3 + rank4;
			}

			// Any value other than Top keeps the bottom N.
			if ( TopOrBottom == RankPosition.Top )
				events.KeepTopN( N, "Alpha21" );
			else
				events.KeepBottomN( N, "Alpha21" );
		}


		public override int Lookback
		{
			get
			{
				// Close[21] is read, which needs 22 bars.
				return 21;
			}
		}



		private void addToCol( EdgeEvent eventItem, double value, SymbolValueList col )
		{
			SymbolValue sv = new SymbolValue();
			sv.Symbol = eventItem.Symbol;
			sv.Value = value;
													 
			col.Add( sv );
		}

		private void addRank( double rank, SymbolValue symVal, Dictionary<string, double> rankCol )
		{
			rankCol.Add( symVal.Symbol, rank );
		}

	}
}
