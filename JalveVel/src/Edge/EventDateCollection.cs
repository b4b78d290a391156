/*
 * A date-keyed collection of EventDate columns, each holding the EdgeEvents for one calendar day.
 * Keys are the date part of each column's Date. Events added through AddEvent or Merge at
 * different times on one day therefore share a column, and events whose symbol is already there
 * are skipped. Other members sort columns, split events by their SIM_ entry and exit data, read
 * data names from the first non-empty column, and prune by date or symbol. Columns and events
 * moved into another collection are shared, not copied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace JalveVel.Edge
{
    [Serializable()]
    public class EventDateCollection : KeyedCollection<DateTime, EventDate>
    {
        EventDateCollection prevView;

        /// <summary>
        /// A null comparer means the default DateTime comparer. Threshold 0 makes KeyedCollection
        /// build its key dictionary on the first Add; until then Dictionary is null, which
        /// ContainsKey checks for.
        /// </summary>
        internal EventDateCollection():
            base(null, 0)
        {
            this.prevView = null;
        }

        internal EventDateCollection(EventDateCollection prevView) :
            base(null, 0)
        {
            this.prevView = prevView;
        }

        /// <summary>
        /// Strips the time of day so every time on one calendar day maps to the same key; changing
        /// a column's Date after it has been added does not move it to a new key.
        /// </summary>
        protected override DateTime GetKeyForItem(EventDate col)
        {
            return col.Date.Date;
        }

        /// <summary>
        /// Adds the event to the collection creating a new event date column if needed.
        /// </summary>
        /// <param name="edgeEvent">The event to add.</param>
        /// <param name="date">The date of the event.</param>
        public void AddEvent(EdgeEvent edgeEvent, DateTime date)
        {
            // A fresh column is always built and the event's Column points at it first. When a
            // column for that day already exists, MergeEvents re-points the event to the existing
            // column and appends it only if no event there has the same symbol under an ordinal
            // comparison. Two events for one symbol at 09:30 and 16:00 on the same day leave only
            // the first.
            EventDate column = new EventDate(date.Date);

            edgeEvent.Column = column;
            column.Add(edgeEvent);

            if (Contains(column.Date))
            {
                this[column.Date].MergeEvents(column);
            }
            else
            {
                Add(column);
            }
        }

        /// <summary>
        /// Returns the Event With Index RowIndex From the Column with Index ColIndex
        /// </summary>
        internal EdgeEvent GetEventItem(int colIndex, int rowIndex)
        {
            EdgeEvent item = null;
            // Only upper bounds are checked: a column or row index past the end yields null
            // instead of throwing.
            if (colIndex < Count)
            {
                if (rowIndex < this[colIndex].Count)
                {
                    item = this[colIndex][rowIndex];
                }
            }
            return item;
        }

        /// <summary>
        /// Sorts the collection by the date of its events.
        /// </summary>
        /// <param name="dir"></param>
        internal void SortByDate(SortDirection dir)
        {
            // Sorting the underlying list reorders positions without touching the date-key lookup,
            // which maps keys to items rather than to indices, so keyed access stays valid; if
            // Items were not a List, nothing would happen.
            List<EventDate> list = Items as List<EventDate>;

            if (list != null)
            {
                if (dir == SortDirection.Ascending)
                {
                    list.Sort((a, b) =>
                    {
                        return a.CompareTo(b);
                    });
                }
                else
                {
                    list.Sort((a, b) =>
                    {
                        return b.CompareTo(a);
                    });
                }
            }
        }

        internal void AddRankings()
        {
            // Each column numbers its events 1 to Count in their current order under the "rank"
            // data name, so events should already be sorted within each column.
            foreach (EventDate currCol in Items)
            {
                currCol.AddRankings();
            }
        }

        internal bool ContainsKey(DateTime date)
        {
            //  Special case for empty view
            if (Dictionary == null)
            {
                return false;
            }

            return Dictionary.ContainsKey(date);
        }

        public HashSet<SymbolInfo> GetAllSymbolInfos()
        {
            HashSet<SymbolInfo> allSymbols = new HashSet<SymbolInfo>();

            foreach (EventDate currCol in this)
            {                
                foreach (EdgeEvent edgeEvent in currCol)
                {
                    //  Use the symbol as the name
                    object value;
                    // Events without a "Description" entry get an empty description; a Description
                    // that is not a string becomes null through the as cast.
                    string description = "";
                    string symbol = edgeEvent.Symbol;
                    if (edgeEvent.TryGetData("Description", out value))
                    {
                        description = value as string;
                    }
                    SymbolInfo symbolInfo = new SymbolInfo(symbol, description);
                    if (!allSymbols.Contains(symbolInfo))
                    {
                        allSymbols.Add(symbolInfo);
                    }
                }            
            }
            return allSymbols;
        }

        /// <summary>
        /// The events are split into two new collections; the first contains only those with entry events, the second contains only
        /// those with exit events.
        /// </summary>
        /// <param name="entryEvents"></param>
        /// <param name="exitEvents"></param>
        internal void SplitEntryAndExits(out EventDateCollection entryEvents, out EventDateCollection exitEvents)
        {
            entryEvents = new EventDateCollection();
            exitEvents = new EventDateCollection();

            foreach (EventDate currCol in this)
            {
                foreach (EdgeEvent evt in currCol)
                {
                    bool isLongEntry = false;
                    object value;
                    evt.TryGetData("SIM_LONGENTRYEVENT", out value);
                    if (value != null)
                    {
                        isLongEntry = Convert.ToDouble(value) > 0;
                    }
                    bool isShortEntry = false;
                    evt.TryGetData("SIM_SHORTENTRYEVENT", out value);
                    if (value != null)
                    {
                        isShortEntry = Convert.ToDouble(value) > 0;
                    }
                    if (isLongEntry || isShortEntry)
                    {
                        // AddEvent re-points each added event's Column into the new collection, so
                        // after the split the source columns no longer own the events they list;
                        // an event flagged as both entry and exit is placed in both collections.
                        entryEvents.AddEvent(evt, currCol.Date);
                    }

                    bool isLongExit = false;
                    evt.TryGetData("SIM_LONGEXITEVENT", out value);
                    if (value != null)
                    {
                        isLongExit = Convert.ToDouble(value) > 0;
                    }
                    bool isShortExit = false;
                    evt.TryGetData("SIM_SHORTEXITEVENT", out value);
                    if (value != null)
                    {
                        isShortExit = Convert.ToDouble(value) > 0;
                    }
                    if (isLongExit || isShortExit)
                    {
                        exitEvents.AddEvent(evt, currCol.Date);
                    }
                }
            }
        }

        /// <summary>
        /// Merges this collection with another event collection. They must have similar event date columns.
        /// </summary>
        /// <param name="edc"></param>
        internal void Merge(EventDateCollection edc)
        {
            if (edc == null)
            {
                return;
            }

            //  Merge by date
            foreach (EventDate col in edc)
            {
                //  If there's a column with a matching date, merge the events, otherwise
                //  add the entire column.
                if (Contains(col.Date))
                {
                    this[col.Date].MergeEvents(col);
                }
                else
                {
                    // The column object itself is added, so afterwards both collections share it
                    // and changes made through either show in both.
                    Add(col);
                }
            }
            //  Keep the events sorted across all columns
            SortByDate(SortDirection.Ascending);
        }

        /// <summary>
        /// Gets the maximum number of events found in any column.
        /// </summary>
        internal int GetMaxColEvents()
        {
            int max = 0;
            foreach (EventDate juddCol in this)
            {
                max = Math.Max(max, juddCol.Count);
            }
            return max;
        }

        internal int GetTotalEventCount()
        {
            int count = 0;
            foreach (EventDate juddCol in this)
            {
                count += juddCol.Count;
            }
            return count;
        }

        /// <summary>
        /// Returns the name of the first event data item on the first event in the collection.
        /// </summary>
        /// <returns></returns>
        public string GetFirstDataName()
        {
            string name = string.Empty;

            // Only the first event of the first non-empty column is inspected, and the loop stops
            // there even if that event's only name is "event", in which case the empty string
            // comes back; names from that event come before those of its PrevItem chain.
            foreach (EventDate currCol in this)
            {
                if (currCol.Count > 0)
                {
                    //  Ignore the "event" item
                    List<string> dataNames = currCol[0].GetDataNames();
                    foreach (string currName in dataNames)
                    {
                        if (string.Compare(currName, "event", true) != 0)
                        {
                            name = currName;
                            break;
                        }
                    }
                    break;
                }
            }
            return name;

        }

        public List<string> GetDataNames()
        {
            // Samples a single event, the first in the first non-empty column, so the Contains
            // checks below assume every event carries the same data names; their name matches are
            // case-sensitive, and an empty collection yields an empty list.
            List<string> dataNames = new List<string>();
            foreach (EventDate currCol in this)
            {
                if (currCol.Count > 0)
                {
                    dataNames = currCol[0].GetDataNames();
                    break;
                }
            }
            return dataNames;
        }

        public bool ContainsScriptedEntryEvents()
        {
            List<string> dataNames = GetDataNames();
            return dataNames.Contains("SIM_LONGENTRYEVENT") || dataNames.Contains("SIM_SHORTENTRYEVENT");
        }

        public bool ContainsScriptedExitEvents()
        {
            List<string> dataNames = GetDataNames();
            return dataNames.Contains("SIM_LONGEXITEVENT") || dataNames.Contains("SIM_SHORTEXITEVENT");
        }

        public bool ContainsRankValues()
        {
            List<string> dataNames = GetDataNames();
            return dataNames.Contains("SIM_RANKVALUE");
        }

        public bool ContainsEventWeights()
        {
            List<string> dataNames = GetDataNames();
            return dataNames.Contains("SIM_WEIGHT");
        }

        public DateTime Earliest 
        {
            get
            {
                // Enumerable.Min and Max throw InvalidOperationException on an empty collection,
                // and both compare full Date values including the time of day.
                return Items.Min(x => x.Date);
            }
        }

        public DateTime Latest
        {
            get
            {
                return Items.Max(x => x.Date);
            }
        }

        public SortDirection GetSortDirection()
        {
            SortDirection direction = SortDirection.Ascending;
            // Only the first and last columns are compared, so a partly sorted collection can
            // report either direction; fewer than two columns, or equal end dates, report
            // Ascending.
            List<EventDate> list = Items as List<EventDate>;
            if (list.Count >= 2)
            {
                //  Assume all dates are sorted as we need just 2 to get a direction
                if (DateTime.Compare(list[0].Date, list[list.Count - 1].Date) > 0)
                {
                    direction = SortDirection.Descending;
                }
            }
            return direction;
        }

        /// <summary>
        /// Removes all the events occurring on or after the specified date from the collection.
        /// </summary>
        /// <param name="cutoffDate"></param>
        public void RemoveDatesAfter(DateTime cutoffDate)
        {
            // Walks backwards so that removing an item does not shift positions still to be
            // visited. Comparing date parts makes the cutoff cover its whole day: a cutoff at
            // 10:00 also removes that day's column.
            for (int i = this.Count - 1; i >= 0; i--)
            {
                if (this[i].Date.Date >= cutoffDate.Date)
                {
                    RemoveAt(i);
                }
            }
        }

        public void RemoveEventsNotInSymbolsCollection(HashSet<string> symbols)
        {
            // Membership uses the HashSet's own comparer, and columns emptied this way stay in the
            // collection.
            for (int currCol = this.Count - 1; currCol >= 0; currCol--)
            {
                EventDate juddCol = this[currCol];
                for (int currEvent = juddCol.Count - 1; currEvent >= 0; currEvent--)
                {
                    if (!symbols.Contains(juddCol[currEvent].Symbol))
                    {
                        juddCol.RemoveAt(currEvent);
                    }
                }
            }
        }
    }
}
