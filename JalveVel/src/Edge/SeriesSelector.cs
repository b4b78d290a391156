/*
 * Defines the single-series selector base, an inclusive range of calendar days for a simulation,
 * and its enumerator. While it is alive, the enumerator holds a lock on the shared
 * TimeSeriesContext and sets that context's date at each step. It also holds a singleton that
 * gathers study-result hosts so their caches can be cleared at once and then forgotten.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JalveVel.Core;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;


namespace JalveVel.Edge
{
	/// <summary>
	/// A selector that is run on a single bar series.
	/// </summary>
	[ Serializable ]
	public abstract class SeriesSelector : Selector
	{
		public abstract bool Execute ( BarSeries series, SelectorContext context );

		/// <summary>
		/// This function is called before a series is processed.
		/// </summary>
		protected virtual void InitializeSeries ( BarSeries series ) { }
		protected internal void DoInitializeSeries ( BarSeries series ) { InitializeSeries ( series ); }

		internal virtual bool ProducesScriptedExitEvents
		{
			get { return false; }
		}
	}


	/// <summary>
	/// The calendar days of a simulation, from the first to the last date.
	/// </summary>
	internal class SimulationDateCollection : IEnumerable<DateTime>
	{
		private readonly DateTime from;
		private readonly DateTime to;

		internal SimulationDateCollection ( DateTime from, DateTime to )
		{
			// The check runs before both values are cut to midnight, so a from later on the same
			// day than to still throws.
			if ( from > to )
				throw new ArgumentException ( "The 'from' date must be earlier than or equal to the 'to' date." );

			this.from = from.Date;
			this.to = to.Date;
		}

		internal SimulationDateCollection ( DateTime from, DateTime to, int offsetFromBars ) : this ( CalculateClampedFrom ( from, offsetFromBars ), to ) { }

		private static DateTime CalculateClampedFrom ( DateTime from, int offsetFromBars )
		{
			// calendar days in a year per trading days in a year
			const double CalendarDaysPerTradingDay = 365.0 / 252.0;

			// Bars are turned into calendar days at 365/252 and truncated; for example, 100 bars
			// give 144 days. The start clamps to DateTime.MinValue where AddDays would go below it
			// and throw.
			var neededOffset = ( int ) ( offsetFromBars * CalendarDaysPerTradingDay );

			if ( neededOffset > ( from - DateTime.MinValue ).TotalDays )
				return DateTime.MinValue;

			return from.AddDays ( -neededOffset );
		}

		internal DateTime First
		{
			get { return from; }
		}

		internal DateTime Last
		{
			get { return to; }
		}

		internal int Count
		{
			// Both ends are inclusive, so one day gives a Count of 1.
			get { return ( int ) ( to - from ).TotalDays + 1; }
		}

		public override bool Equals ( object obj )
		{
			var other = obj as SimulationDateCollection;
			if ( other == null )
				return false;

			return from == other.from && to == other.to;
		}

		public override int GetHashCode ()
		{
			return HashCode.Combine ( from, to );
		}

		public IEnumerator<DateTime> GetEnumerator ()
		{
			return new SimulationDateEnumerator ( from, to );
		}

		IEnumerator IEnumerable.GetEnumerator () { return GetEnumerator (); }
	}

	/// <summary>
	/// Steps through the simulation days, setting each as the current date of the time series context, which it holds locked until disposed.
	/// </summary>
	internal class SimulationDateEnumerator : IEnumerator<DateTime>
	{
		private readonly DateTime from;
		private readonly DateTime to;
		private DateTime? currentDate = null;
		private bool canMoveNext = true;

		internal SimulationDateEnumerator ( DateTime from, DateTime to )
		{
			// The lock is taken when GetEnumerator runs and released only in Dispose, which must
			// run on the same thread or Monitor.Exit throws. Meanwhile, other threads using the
			// context block.
			System.Threading.Monitor.Enter ( TimeSeriesContext.Instance );

			this.from = from; this.to = to;

			Reset ();
		}

		public DateTime Current
		{
			get
			{
				if ( currentDate != null )
					return currentDate.Value;
				else
					throw new InvalidOperationException ( "Enumeration has not started. Call MoveNext." );
			}
		}

		public void Dispose ()
		{
			TimeSeriesContext.SetIsNull ( true );
			System.Threading.Monitor.Exit ( TimeSeriesContext.Instance );

			return;
		}

		object System.Collections.IEnumerator.Current
		{
			get { return Current; }
		}

		public bool MoveNext ()
		{
			if ( !canMoveNext )
				return false;

			// For the days from D to D+2, three calls yield D, D+1 and D+2. The fourth call clears
			// the date, marks the context null and returns false, as does every later call.
			if ( currentDate == null )
				currentDate = from;
			else if ( currentDate >= to )
			{
				canMoveNext = false; currentDate = null; TimeSeriesContext.SetIsNull ( true );
				return false;
			}
			else
				currentDate = currentDate.Value.AddDays ( 1 );

			TimeSeriesContext.SetDate ( currentDate.Value );

			TimeSeriesContext.SetIsNull ( false );

			return true;
		}

		public void Reset ()
		{
			currentDate = null;
			// The context date is preset to from, but stays null until the first MoveNext.
			if ( from > to )
			{
				canMoveNext = false;
				TimeSeriesContext.SetDate ( DateTime.MinValue );
				TimeSeriesContext.SetIsNull ( true );
				return;
			}

			canMoveNext = true;
			TimeSeriesContext.SetDate ( from );
			TimeSeriesContext.SetIsNull ( true );
		}
	}

	/// <summary>
	/// Keeps the hosts of cached study results so that their results can be cleared together.
	/// </summary>
	internal class StudyResultsCacheManager
	{
		List<ICacheableResultHost> resultHosts = new List<ICacheableResultHost> ();

		private StudyResultsCacheManager ()
		{
		}

		internal static StudyResultsCacheManager Instance
		{
			get { return singleton; }
		}

		internal void AddHost ( ICacheableResultHost host )
		{
			resultHosts.Add ( host );
		}

		internal void ClearCachedResults ()
		{
			foreach ( ICacheableResultHost host in resultHosts )
				host.ClearStudyResults ();

			// The list is emptied after clearing, so hosts must call AddHost again to be cleared
			// next time. A host added twice is cleared twice.
			resultHosts.Clear ();
		}

		static readonly StudyResultsCacheManager singleton = new StudyResultsCacheManager ();
	}
}
