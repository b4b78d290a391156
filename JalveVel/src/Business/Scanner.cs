/*
 * Runs selectors against bar series and collects matches into date columns of an
 * EventDateCollection. BuildScanResults runs the pre-selectors and then the main selector on one
 * series at one point in time, and files a match as an EdgeEvent in the column for that calendar
 * day; exit-only matches lose their entry flags. BuildGroupScanResults copies an existing column's
 * events whose symbols have enough history, runs a group filter over the copy, and drops the
 * column if nothing survives. A nested cache keeps bar series per symbol, tied to the exact date
 * range each was requested for.
 */
using JalveVel.Edge;
using JalveVel.Edge.Scripting;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.Edge.Scripting.Indicators;
using NDde.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace JalveVel.Business
{
    internal sealed class Scanner
    {
        #region Cache bar series to make searches over repeated date ranges more efficient

        /// <summary>
        /// Per-symbol cache that remembers the from/to range each series was loaded for, sized
        /// initially for 3000 symbols.
        /// </summary>
        private class BarSeriesCache
        {
            private Dictionary<string, BarSeriesCacheResult> seriesDict;

            public BarSeriesCache()
            {
                seriesDict = new Dictionary<string, BarSeriesCacheResult>(3000);
            }

            internal bool Contains(string symbol)
            {
                return seriesDict.ContainsKey(symbol);
            }

            internal BarSeries GetSeries(string symbol)
            {
                // This form only hits entries that were added with the full MinValue..MaxValue
                // range.
                return GetSeries(symbol, DateTime.MinValue, DateTime.MaxValue);
            }

            /// <summary>
            /// Returns the series only on an exact range match. A mismatch evicts the entry and
            /// returns null, so the caller reloads the series and calls AddSeries; for example, a
            /// series added for A..B is returned for A..B, but a request for A..C removes it.
            /// </summary>
            internal BarSeries GetSeries(string symbol, DateTime from, DateTime to)
            {
                BarSeriesCacheResult barSeriesCacheResult = null;
                BarSeries result = null;

                if (seriesDict.TryGetValue(symbol, out barSeriesCacheResult))
                {
                    if (from != barSeriesCacheResult.RequestedFrom || to != barSeriesCacheResult.RequestedTo)
                    {
                        seriesDict.Remove(symbol);
                    }
                    else
                    {
                        result = barSeriesCacheResult.CachedSeries;
                    }
                }

                return result;
            }

            /// <summary>
            /// Unlike GetSeries, ignores the requested range and never evicts.
            /// </summary>
            internal BarSeries GetCachedSeries(string symbol)
            {
                BarSeriesCacheResult barSeriesCacheResult = null;

                BarSeries result = null;

                if (seriesDict.TryGetValue(symbol, out barSeriesCacheResult))
                {
                    result = barSeriesCacheResult.CachedSeries;
                }

                return result;
            }

            internal void AddSeries(BarSeries series, DateTime from, DateTime to)
            {
                // Keyed by the series' own Symbol, replacing any earlier entry along with its
                // range.
                seriesDict[series.Symbol] = new(series, from, to);
            }

            internal void Clear()
            {
                seriesDict.Clear();
            }
        }

        #endregion

        public static void BuildScanResults(BarSeries series, SeriesSelector mainSelector, List<SeriesSelector> preSelectors, DateTime intraDate, EventDateCollection view)
        {
            bool result = true;

            string symbol = string.Empty;

            bool isExitEvent;

            bool preSelect = true;

            // Pre-selectors run in order and stop at the first rejection; with an empty list
            // preSelect stays true and the main selector always runs.
            foreach (SeriesSelector preSelector in preSelectors)
            {
                preSelect = preSelector.Execute(series, SelectorContext.Instance);

                if (!preSelect)
                {
                    break;
                }
            }

            // A series rejected by pre-selection still reaches the main selector when that
            // selector produces scripted exit events, so it can yield an exit-only event.
            isExitEvent = !preSelect && mainSelector.ProducesScriptedExitEvents;

            result = preSelect || isExitEvent;

            if (result)
            {
                try
                {
                    result = mainSelector.Execute(series, SelectorContext.Instance);
                }
                catch (IndexOutOfRangeException)
                {
                    result = false;

                    Serilog.Log.Debug(string.Format("IndexOutOfRangeException caught while proessing symbol:{0} on Date:{1}", series.Symbol, intraDate));
                }
                catch (OutOfMemoryException)
                {
                    Serilog.Log.Debug(string.Format("OutOfMemoryException caught while proessing symbol:{0} on Date:{1}", series.Symbol, intraDate));
                    throw;
                }
                catch (Exception e)
                {
                    Serilog.Log.Debug(e, "A problem was detected while running selector code. See log for details");
                    throw new UserCodeException("A problem was detected while running selector code. See log for details", e);
                }
            }

            if (!result)
            {
                return;
            }

            // A selector may supply its own event item; otherwise a bare event for the symbol is
            // created.
            EdgeEvent newEvent = mainSelector.UserCreatedEventItem;

            if (newEvent == null)
            {
                newEvent = new EdgeEvent(series.Symbol);
            }

            // On the exit path the event is kept only if it carries an exit flag, and
            // DemoteToExitOnlyEvent then zeroes its entry flags.
            if (isExitEvent && !DemoteToExitOnlyEvent(newEvent))
            {
                return;
            }

            EventDate newEventColumn;

            // Columns are looked up by calendar day, and a later intraday match moves the column's
            // Date forward but never back. For example, a column at 10:00 becomes 14:30 after a
            // 14:30 match and stays 14:30 after a 09:00 match.
            if (view.ContainsKey(intraDate.Date))
            {
                newEventColumn = view[intraDate.Date];

                if (intraDate > newEventColumn.Date)
                {
                    newEventColumn.Date = intraDate;
                }
            }
            else
            {
                newEventColumn = new EventDate(intraDate);

                newEventColumn.View = view;

                view.Add(newEventColumn);
            }

            newEvent.Column = newEventColumn;

            newEventColumn.Add(newEvent);
        }

        /// <summary>
        /// Returns false and leaves the item untouched when neither exit flag is set; otherwise it
        /// zeroes the entry flags and returns true.
        /// </summary>
        private static bool DemoteToExitOnlyEvent(EdgeEvent item)
        {
            bool hasExitFlag = eventFlagSet(item, "SIM_LONGEXITEVENT")
                            || eventFlagSet(item, "SIM_SHORTEXITEVENT");

            if (!hasExitFlag)
            {
                return false;
            }

            // Clear only the entry flags that are present.
            foreach (var entryFlagName in new[] { "SIM_LONGENTRYEVENT", "SIM_SHORTENTRYEVENT" })
            {
                if (item.TryGetData(entryFlagName, out _))
                {
                    item[entryFlagName] = 0d;
                }
            }

            return true;
        }

        private static bool eventFlagSet(EdgeEvent item, string name)
        {
            if (!item.TryGetData(name, out var value))
            {
                return false;
            }

            if (value == null)
            {
                return false;
            }

            var doubleValue = Convert.ToDouble(value);

            return !double.IsNaN(doubleValue) && doubleValue > 0;
        }

        /// <summary>
        /// Builds the group-filtered column for origCol's calendar day, reusing a column already in
        /// the view so the filter also sees that column's earlier events.
        /// </summary>
        public static void BuildGroupScanResults(EventDate origCol, EventSelector filter, EventDateCollection view, DataManagerBase dataManager)
        {
            DateTime colDate = origCol.Date.Date;

            EventDate sdsCol;

            if (view.ContainsKey(colDate))
            {
                sdsCol = view[colDate];
            }
            else
            {
                sdsCol = new(origCol.Date);

                sdsCol.View = view;

                view.Add(sdsCol);
            }

            foreach (EdgeEvent s in origCol)
            {
                BarSeries bars = dataManager.GetBarSeries(s.Symbol);

                // An event is copied only if its symbol has bars, a bar on that day, and a
                // GetCountEarlierDates result of at least filter.Lookback.
                if (bars != null && bars.Contains(colDate) && bars.GetCountEarlierDates() >= filter.Lookback)
                {
                    EdgeEvent filteredSignal = new EdgeEvent(sdsCol, s);

                    sdsCol.Add(filteredSignal);
                }
            }

            try
            {
                filter.Execute(sdsCol, dataManager);

                // A column the filter empties is removed, so no blank date stays in the view.
                if (sdsCol.Count == 0)
                {
                    view.Remove(sdsCol.Date);
                }
            }
            catch (Exception e)
            {
                string errorStr = "A problem was detected while running selector code. See log for details";

                Serilog.Log.Error(e, errorStr);

                throw new UserCodeException(errorStr, e);
            }
        }
    }
}
