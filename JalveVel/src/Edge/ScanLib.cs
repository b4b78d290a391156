/*
 * Holds the selector base class, which has run hooks, value equality and cloning. It also holds a
 * shared context naming the series and bar being worked on, and helpers that test value conditions
 * and crossings. The engine calls DoInitializeRun before the main loop and DoFinalizeRun after it;
 * these wrappers reach the protected hooks that subclasses override. Equality, hashing and cloning
 * all go through ValueEqualsImpl, so they stay consistent with one another.
 */
using System;
using System.ComponentModel;
using JalveVel.Core;
using System.ComponentModel.Design;


namespace JalveVel.Edge
{
	/// <summary>
	/// Base class of the selectors, compared and cloned by value.
	/// </summary>
	[ Serializable ]
		public class Selector : ICloneable
	{

		EdgeEvent eventItem;

		/// <summary>
		/// This function is called as close to before the execution of an entire run as possible, ie before the main loop.
		/// </summary>
		protected virtual void InitializeRun () { }
		internal void DoInitializeRun () { InitializeRun (); }

		/// <summary>
		/// This function is called after the entire run is complete, ie after the main loop.
		/// </summary>
		protected virtual void FinalizeRun () { }
		internal void DoFinalizeRun () { FinalizeRun (); }

		[ Browsable ( false ) ]
		public virtual int Lookback
		{
			get { return 0; }
		}

		[ Browsable ( false ) ]
		internal EdgeEvent UserCreatedEventItem
		{
			get { return eventItem; }
			set { eventItem = value; }
		}

		public override bool Equals ( object obj )
		{
			// Equals and GetHashCode both delegate to ValueEqualsImpl, so they must change
			// together to keep equal selectors hashing alike.
			return ValueEqualsImpl.EqualsImpl ( obj, this );
		}

		public static bool operator == ( Selector a, Selector b )
		{
			// Object.Equals returns true for two nulls and false for one null; otherwise it calls
			// a.Equals(b). That call is the value comparison, and it avoids recursing into this
			// operator.
			return Object.Equals ( a, b );
		}

		public static bool operator != ( Selector a, Selector b )
		{
			return ! Object.Equals ( a, b );
		}

		public override int GetHashCode ()
		{
			return ValueEqualsImpl.GetHashCodeImpl ( this );
		}

		public object Clone ()
		{
			// MemberwiseClone gives a shallow copy, which is handed to
			// ValueEqualsImpl.CloneCloneableFields; its result is what is returned.
			object clone = MemberwiseClone ();
			return ValueEqualsImpl.CloneCloneableFields ( clone );
		}
	}


	/// <summary>
	/// The series and bar a selector is working on.
	/// </summary>
	public class SelectorContext : ICustomTypeDescriptor
	{
		internal static SelectorContext Instance
		{
			get { return singleton; }
		}

		BarSeries contextSeries;
		/// <summary>
		/// The private constructor makes this the only instance, so setting ContextSeries or
		/// CurrentBar changes what every reader sees.
		/// </summary>
		static readonly SelectorContext singleton = new SelectorContext ();

		SelectorContext () { }

		public BarSeries ContextSeries
		{
			get { return contextSeries; }
			set { contextSeries = value; }
		}

		public int CurrentBar { get; set; }

		// required by ICustomTypeDescriptor
		#region ICustomTypeDescriptor Members

		public AttributeCollection GetAttributes ()
		{
			// Every ICustomTypeDescriptor member throws, so any component-model consumer that
			// queries this object fails.
			throw new NotSupportedException ();
		}

		public string GetClassName ()
		{
			throw new NotSupportedException ();
		}

		public string GetComponentName ()
		{
			throw new NotSupportedException ();
		}

		public TypeConverter GetConverter ()
		{
			throw new NotSupportedException ();
		}

		public EventDescriptor GetDefaultEvent ()
		{
			throw new NotSupportedException ();
		}

		public PropertyDescriptor GetDefaultProperty ()
		{
			throw new NotSupportedException ();
		}

		public object GetEditor ( Type editorBaseType )
		{
			throw new NotSupportedException ();
		}

		public EventDescriptorCollection GetEvents ( Attribute[] attributes )
		{
			throw new NotSupportedException ();
		}

		public EventDescriptorCollection GetEvents ()
		{
			throw new NotSupportedException ();
		}

		public PropertyDescriptorCollection GetProperties ( Attribute[] attributes )
		{
			throw new NotSupportedException ();
		}

		public PropertyDescriptorCollection GetProperties ()
		{
			throw new NotSupportedException ();
		}

		public object GetPropertyOwner ( PropertyDescriptor pd )
		{
			throw new NotSupportedException ();
		}

		#endregion

	}


	public class SelectorHelper
	{
		/// <summary>
		/// Double.CompareTo treats NaN as equal to NaN and lower than any number, unlike ==. With
		/// Val1 = NaN and Val2 = NaN, Equal is true; with Val1 = 1 and Val2 = NaN, Greater is true.
		/// A condition not listed leaves the result false.
		/// </summary>
		public static bool CheckDataCondition ( double Val1, DataCondition condition, double Val2 )
		{
			bool result = false;
			switch ( condition )
			{
				case DataCondition.Equal:
					result = Val1.CompareTo ( Val2 ) == 0;
					break;
				case DataCondition.Greater:
					result = Val1.CompareTo ( Val2 ) > 0;
					break;
				case DataCondition.GreaterOrEqual:
					result = Val1.CompareTo ( Val2 ) == 0 || Val1.CompareTo ( Val2 ) > 0;
					break;
				case DataCondition.Less:
					result = Val1.CompareTo ( Val2 ) < 0;
					break;
				case DataCondition.LessOrEqual:
					result = Val1.CompareTo ( Val2 ) == 0 || Val1.CompareTo ( Val2 ) < 0;
					break;
				case DataCondition.NotEqual:
					result = Val1.CompareTo ( Val2 ) != 0;
					break;
			}
			return result;
		}

		public static bool CheckCrossCondition ( DataSeries seriesA, CrossCondition condition, DataSeries seriesB )
		{
			bool result = false;
			switch ( condition )
			{
				case CrossCondition.CrossesFromAbove:
					// Comparisons are strict, so equal values at either index are no cross.
					// Example: A[1]=5, B[1]=4, A[0]=3, B[0]=4 crosses from above; with A[0]=4 it
					// does not.
					result = seriesA [ 1 ] > seriesB [ 1 ] && seriesA [ 0 ] < seriesB [ 0 ];
					break;
				case CrossCondition.CrossesFromBelow:
					result = seriesA [ 1 ] < seriesB [ 1 ] && seriesA [ 0 ] > seriesB [ 0 ];
					break;
				case CrossCondition.CrossesFromAny:
					result = ( seriesA [ 1 ] > seriesB [ 1 ] && seriesA [ 0 ] < seriesB [ 0 ] )
						|| ( seriesA [ 1 ] < seriesB [ 1 ] && seriesA [ 0 ] > seriesB [ 0 ] );
					break;
			}
			return result;
		}
	}
}
