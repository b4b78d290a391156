using System;
using System.Collections.Generic;
using System.ComponentModel.Design;

using JalveVel.Edge.Scripting.DataProvider;

using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace JalveVel.Edge
{
	/// <summary>
	/// A selector that is given the day's events and a <see cref="DataManagerBase"/> and keeps, in order, the events it selects.
	/// </summary>
	[Serializable]
	abstract class EventSelector : Selector
	{
		// These are intended to be implemented in the user-created event
		// classes which inherit from this.

		public abstract void Execute(EventDate events, DataManagerBase dataManager);

		/// <summary>
		/// Computes the day's ranking scores. The default implementation computes none and returns <c>false</c>.
		/// </summary>
		/// <param name="events">The day's events.</param>
		/// <param name="dataManager">The data source.</param>
		/// <returns><c>true</c> if scores were computed.</returns>
		public virtual Boolean Score(EventDate events, DataManagerBase dataManager) { return false; }


		/// <summary>
		/// The name of the event value that events are ranked by; <c>null</c> when events have no score.
		/// </summary>
		[Browsable(false)]
		public virtual String ScoreDataName { get { return null; } }


		/// <summary>
		/// <c>true</c> if lower scores represent better events.
		/// </summary>
		[Browsable(false)]
		public virtual Boolean LowerScoreIsBetter { get { return false; } }


		/// <summary>
		/// <c>true</c> if events need a rank value to take part in the selection.
		/// </summary>
		[Browsable(false)]
		public virtual Boolean RequiresRankValues { get { return true; } }


		/// <summary>
		/// Removes the events that have no value for <paramref name="dataName"/>, since they cannot be ranked.
		/// </summary>
		/// <returns>The number of events remaining.</returns>
		protected static Int32 RemoveUnrankable(EventDate eventDate, String dataName)
		{
			// A missing data name or an empty day leaves the events as they are.
			if (String.IsNullOrEmpty(dataName) || eventDate.Count == 0)
				return eventDate.Count;

			var before = eventDate.Count;

			// An event whose value is NaN has no rank, so it could not be ordered against the
			// others.
			eventDate.RemoveAll(ee => Double.IsNaN(ee.GetEventValue(dataName)));

			if (eventDate.Count < before)
				Serilog.Log.Debug("{Selector}: {Removed} of {Total} symbols have no {DataName} on {Date:yyyy-MM-dd} and cannot be ranked - excluded from selection", nameof(DesignerCodeCategory.RankSelector), before - eventDate.Count, before, dataName, eventDate.Date);

			return eventDate.Count;
		}


		/// <summary>
		/// Whether the correlation screen is on: a positive maximum correlation and a lookback of at least 2.
		/// </summary>
		protected static Boolean CorrelationGateEnabled(Double maxCorrelation, Int32 correlationLookback) => maxCorrelation > 0 && correlationLookback >= 2;


		/// <summary>
		/// Selects the first <paramref name="selectN"/> events, in their current order, that are mutually uncorrelated: a candidate joins the selection only if its Pearson correlation with every member selected so far is less than <paramref name="maxCorrelation"/>, measured on the trailing <paramref name="lookback"/> daily simple returns through the event's day.
		/// </summary>
		protected void SelectWithCorrelationGate(EventDate eventDate, DataManagerBase dataManager, Int32 selectN, Double maxCorrelation, Int32 lookback, Dictionary<String, List<KeyValuePair<DateTime, Double>>> returnsCache = null)
		{
			var selector = GetType().Name;
			var selected = new List<EdgeEvent>();
			var selectedReturns = new List<Dictionary<DateTime, Double>>();
			var examined = 0;

			// Iterates over a copy because the day's list is cleared and refilled at the end.
			foreach (var candidate in new List<EdgeEvent>(eventDate))
			{
				// Stops as soon as selectN events are kept, so later candidates are never examined
				// or logged.
				if (selected.Count >= selectN)
					break;

				examined++;

				// A candidate without enough usable returns is skipped, not selected, and the
				// search moves on to the next one.
				if (!TryGetDailyReturns(dataManager, candidate.Symbol, eventDate.Date, lookback, out var returns, out var reason, returnsCache))
				{
					Serilog.Log.Information("{Selector}: {Symbol} ineligible on {Date:yyyy-MM-dd}: {Reason}", selector, candidate.Symbol, eventDate.Date, reason);
					continue;
				}

				var correlated = false;

				for (var j = 0; j < selected.Count && !correlated; j++)
				{
					// Each candidate is checked against every member kept so far; the first
					// failing comparison ends the check.
					var corr = Pearson(returns, selectedReturns[j], lookback, out var common);

					// A correlation that cannot be computed counts as correlated, so the candidate
					// is left out rather than let through.
					if (Double.IsNaN(corr))
					{
						Serilog.Log.Information("{Selector}: {Symbol} ineligible on {Date:yyyy-MM-dd}: correlation with {Other} cannot be computed ({Common} of {Lookback} return dates in common, or a constant price)", selector, candidate.Symbol, eventDate.Date, selected[j].Symbol, common, lookback);
						correlated = true;
					}
					else if (corr >= maxCorrelation)
					{
						Serilog.Log.Information("{Selector}: {Symbol} rejected: correlation with {Other} = {Corr:F4}, threshold = {Max:F2} ({Date:yyyy-MM-dd}, {Lookback} bars)", selector, candidate.Symbol, selected[j].Symbol, corr, maxCorrelation, eventDate.Date, lookback);
						correlated = true;
					}
				}

				if (!correlated)
				{
					selected.Add(candidate);
					// Returns are stored as a lookup so later candidates can be matched to this
					// member by date.
					selectedReturns.Add(ToLookup(returns));
				}
			}

			Serilog.Log.Debug("{Selector}: correlation gate on {Date:yyyy-MM-dd} kept {Kept} of {SelectN} after examining {Examined} of {Count} ranked symbols (max {Max}, {Lookback} bars)", selector, eventDate.Date, selected.Count, selectN, examined, eventDate.Count, maxCorrelation, lookback);

			// The day's events are replaced by the selection, in the order they were examined.
			eventDate.Clear();
			eventDate.AddRange(selected);
		}


		/// <summary>
		/// The latest <paramref name="lookback"/> daily simple returns through <paramref name="asOf"/>, <c>close[t] / close[t-1] - 1</c>, each paired with its date.
		/// </summary>
		/// <remarks>
		/// <c>false</c> with a <paramref name="reason"/> when the series is missing, a close is unusable, or fewer than <paramref name="lookback"/> + 1 closes lie at or before the date.
		/// When a <paramref name="cache"/> is given, results, failures included, are kept per symbol.
		/// </remarks>
		protected static Boolean TryGetDailyReturns(DataManagerBase dataManager, String symbol, DateTime asOf, Int32 lookback, out List<KeyValuePair<DateTime, Double>> returns, out String reason, Dictionary<String, List<KeyValuePair<DateTime, Double>>> cache = null)
		{
			// A cached null marks an earlier failure, so the same symbol is not fetched again that
			// day.
			if (cache != null && cache.TryGetValue(symbol, out returns))
			{
				reason = returns == null ? "no usable price history (see the earlier line for this symbol)" : null;
				return returns != null;
			}

			var ok = tryGetDailyReturnsUncached(dataManager, symbol, asOf, lookback, out returns, out reason);

			// The cache is keyed by symbol only, so it holds good for a single as-of date and
			// lookback.
			if (cache != null)
				cache[symbol] = ok ? returns : null;

			return ok;
		}

		static Boolean tryGetDailyReturnsUncached(DataManagerBase dataManager, String symbol, DateTime asOf, Int32 lookback, out List<KeyValuePair<DateTime, Double>> returns, out String reason)
		{
			returns = null;
			reason = null;

			var series = dataManager.GetBarSeries(symbol);

			if (series == null || series.Count == 0)
			{
				reason = "no price data";
				return false;
			}

			// When asOf has no bar of its own, the last bar before it is used instead.
			int end;  // the index of the last bar at or before asOf
			if (series.Contains(asOf))
				end = series.IndexOf(asOf);
			else
			{
				var prior = series.DateBefore(asOf);

				if (prior == DateTime.MinValue)
				{
					reason = "no bar on or before this date";
					return false;
				}

				end = series.IndexOf(prior);
			}

			// N returns need N + 1 closes; a lookback of 20 needs 21 bars ending at end.
			var closesNeeded = lookback + 1;

			if (end + 1 < closesNeeded)
			{
				reason = $"only {end + 1} of the {closesNeeded} bars needed for a {lookback}-bar correlation";
				return false;
			}

			var close = series.GetComponent(BarComponent.Close).Data;

			if (close == null || close.Count <= end)
			{
				reason = "close series shorter than its dates";
				return false;
			}

			returns = new List<KeyValuePair<DateTime, Double>>(lookback);

			// Covers indexes end - lookback + 1 through end, each paired with the close before it.
			for (int i = end - lookback + 1; i <= end; i++)
			{
				double current = close[i - 1], loSoThis = close[i];

				// A zero or negative previous close would make the division meaningless or
				// infinite.
				if (Double.IsNaN(current) || Double.IsNaN(loSoThis) || current <= 0)
				{
					reason = $"unusable close on {series.Date[i - 1]:yyyy-MM-dd}";
					returns = null;
					return false;
				}

				// The date keeps only the day part, so series with different bar times still line
				// up when matched.
				returns.Add(new KeyValuePair<DateTime, Double>(series.Date[i].Date, loSoThis / current - 1));
			}

			return true;
		}


		/// <summary>
		/// The returns as a lookup by date.
		/// </summary>
		protected static Dictionary<DateTime, Double> ToLookup(List<KeyValuePair<DateTime, Double>> returns)
		{
			var lookup = new Dictionary<DateTime, Double>(returns.Count);

			foreach (var kvp in returns)
				lookup[kvp.Key] = kvp.Value;

			return lookup;
		}


		/// <summary>
		/// The Pearson correlation of two return series over their common dates, with the number of common dates in <paramref name="common"/>; NaN when fewer than 2 dates, or fewer than 90% of <paramref name="lookback"/>, are common, or when either series is constant over them.
		/// </summary>
		protected static Double Pearson(List<KeyValuePair<DateTime, Double>> a, Dictionary<DateTime, Double> b, Int32 lookback, out Int32 common)
		{
			var sumA = 0D; var sumB = 0D;
			var sumAA = 0D; var sumBB = 0D; var sumAB = 0D;

			common = 0;

			foreach (var kvp in a)
			{
				if (!b.TryGetValue(kvp.Key, out var bStory))
					continue;

				var aStory = kvp.Value;

				common++;
				sumA += aStory; sumB += bStory;
				sumAA += aStory * aStory; sumBB += bStory * bStory; sumAB += aStory * bStory;
			}

			// too few common dates make for a meaningless correlation

			if (common < 2 || common < (Int32)Math.Ceiling(lookback * 0.9))
				return Double.NaN;

			var n = (Double)common;
			// This is the sum of cross products about the mean, written as a single pass over raw
			// sums.
			var numerator = sumAB - sumA * sumB / n;
			var ssA = sumAA - sumA * sumA / n;
			var ssB = sumBB - sumB * sumB / n;

			// A zero or negative sum of squares, from a flat series or rounding, would divide by
			// zero.
			if (ssA <= 0 || ssB <= 0)
				return Double.NaN;

			return numerator / Math.Sqrt(ssA * ssB);
		}
	}
}
