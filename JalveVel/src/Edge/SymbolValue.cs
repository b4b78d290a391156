using System;
using System.Collections.Generic;


namespace JalveVel.Edge
{
	public class SymbolValue
	{
		public string Symbol { get; set; }
		public double Value { get; set; }

		public void Sort ()
		{
		}
	}


	public class SymbolValueList : List<SymbolValue>
	{
		public void SortByValue ( SortDirection direction )
		{
			// store the original sequence of each element
			Dictionary<SymbolValue, int> originalOrder = new Dictionary<SymbolValue, int> ();
			for ( int i = 0; i < this.Count; i++ )
			{
				// Throws on a duplicate element, so each item may appear only once in the list.
				originalOrder.Add ( this [ i ], i );
			}

			this.Sort ( ( A, B )=>
			{
				double x = A.Value;
				double y = B.Value;
				if ( direction == SortDirection.Ascending )
				{
					// if they're equal, use the reverse of the original order
					if ( x == y )
					{
						// The ascending order sorts ties in reverse of their first order, so that
						// reading it backwards gives the descending order.
						return originalOrder[ B ].CompareTo ( originalOrder[ A ] );
					}

					return A.Value.CompareTo ( B.Value );
				}
				else
				{
					// if they're equal, restore the original order
					if ( x == y )
					{
						return originalOrder[ A ].CompareTo ( originalOrder[ B ] );
					}

					return B.Value.CompareTo ( A.Value );
				}
			}
			);
		}
	}
}
