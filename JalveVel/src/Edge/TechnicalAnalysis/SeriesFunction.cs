using System;
using System.ComponentModel;
using JalveVel.Core;

namespace JalveVel.Edge.TechnicalAnalysis
{
	/// <summary>
	/// Abstract class for implementing DataSeries algorithms. All functions export one basic
	/// method, Execute, which takes a BarSeries and returns a DataSeries. SeriesFunction objects
	/// support an indexer to make the output available using [] similar to a DataSeries.
	/// </summary>
	[Serializable]
	[TypeConverterAttribute( typeof( ExpandableObjectConverter ) )]
	public abstract class SeriesFunction : System.ICloneable
	{
		/// <summary>
		/// This field is not serialized, so a deserialized or fresh instance has a null context
		/// until ContextSeries is set.
		/// </summary>
		[NonSerialized] private BarSeries contextSeries;

		/// <summary>
		/// Executes the SeriesFunction on a BarSeries and returns a DataSeries
		/// </summary>
		public abstract DataSeries Execute( BarSeries barSeries );

		/// <summary>
		/// Runs Execute on ContextSeries every time it is read, so ContextSeries must be set first.
		/// </summary>
		public double this[ int index ]
		{
			get
			{
				return Execute( contextSeries )[ index ];
			}
		}

		/// <summary>
		/// Returns number of bars required before the function has relevant data
		/// </summary>
		public abstract int Lookback();

		public virtual string Name { get { return string.Empty; } }


		public BarSeries ContextSeries
		{
			get
			{
				return contextSeries;
			}
			set
			{
				contextSeries = value;
			}
		}

		// Enable comparison functions

		#region Equals and GetHashCode implementation
		public override bool Equals( object obj )
		{
			return ValueEqualsImpl.EqualsImpl( obj, this );
		}

		/// <summary>
		/// Goes through Object.Equals, so two nulls are equal and a single null is unequal without
		/// calling the override.
		/// </summary>
		public static bool operator ==( SeriesFunction a, SeriesFunction b )
		{
			return System.Object.Equals( a, b );
		}

		public static bool operator !=( SeriesFunction a, SeriesFunction b )
		{
			return !System.Object.Equals( a, b );
		}
		
		public override int GetHashCode()
		{
			return ValueEqualsImpl.GetHashCodeImpl( this );
		}
		#endregion
 

		/// <summary>
		/// Create clone of object
		/// </summary>
		public object Clone()
		{
			return JalveVel.Core.ValueEqualsImpl.CloneCloneableFields( MemberwiseClone() );
		}
	}
}
