using System;
using System.Collections.Generic;
using JalveVel.Edge.Scripting;

namespace JalveVel.Edge
{
    /// <summary>
    /// A collection of events grouped by date. The date component for each item must be the same.
    /// </summary>
    [Serializable()]
    public class EventDate : List<EdgeEvent>, IComparable<EventDate>, System.IComparable
    {
        /// <summary>
        /// The date is stored as given. The owning collection keys on Date.Date, so the time part
        /// is ignored for lookups.
        /// </summary>
        EventDateCollection view;
        DateTime date;

        /// <summary>
        /// Copy constructor. Each event is copied through EdgeEvent(EdgeEvent), which keeps only
        /// the symbol, and is re-parented to this column.
        /// </summary>
        internal EventDate(EventDate source)
        {
            this.date = source.date;
            
            foreach (EdgeEvent evt in source)
            {
                EdgeEvent newEvt = new EdgeEvent(evt);
                newEvt.Column = this;
                this.Add(newEvt);
            }
        }

        /// <summary>
        /// Creates a new instance of a EventDate using the specified date.
        /// </summary>
        /// <param name="date">The event date.</param>
        internal EventDate(DateTime date)
        {
            this.date = date;
        }

        internal EventDateCollection View
        {
            get { return view; }
            set { view = value; }
        }

        /// <summary>
        /// Gets or sets the Date of the events.
        /// </summary>
        public DateTime Date
        {
            get { return date; }
            set { date = value; }
        }

        /// <summary>
        /// Returns true if an event with the specified symbol exists in the collection; otherwise, false.
        /// </summary>
        /// <param name="symbol"></param>
        /// <returns></returns>
        public bool ContainsSymbol(string symbol)
        {
            bool found = false;
            foreach (EdgeEvent item in this)
            {
                // Symbol matching here is ordinal and case-sensitive, while EdgeEvent.Equals
                // ignores case.
                if (string.CompareOrdinal(item.Symbol, symbol) == 0)
                {
                    found = true;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Clears the custom data from each event in the collection.
        /// </summary>
        public void ClearEventData()
        {
            foreach (EdgeEvent evt in this)
            {
                evt.ClearData();
            }
        }

        /// <summary>
        /// Gets the event with the specified symbol if it exists; otherwise, null.
        /// </summary>
        /// <param name="symbol"></param>
        /// <returns></returns>
        public EdgeEvent GetEvent(string symbol)
        {
            EdgeEvent item = null;
            foreach (EdgeEvent evt in this)
            {
                if (string.CompareOrdinal(evt.Symbol, symbol) == 0)
                {
                    item = evt;
                    break;
                }
            }
            return item;
        }

        /// <summary>
        /// Randomly shuffles the events in the collection.
        /// </summary>
        public void ShuffleEvents()
        {
            // Fisher-Yates shuffle. Each position swaps with a random index in [i, Count), which
            // makes every ordering equally likely.
            for (int i = 0; i < this.Count; i++)
            {
                //  The swap candidate is equal to or higher than the current iteration index
                EdgeEvent swapCandidate = this[i];
                // Next(n) returns a value in [0, n), so swapIdx always stays within [i, Count-1].
                int swapIdx = JalveVel.Core.RandomGenerator.Instance.Next(this.Count - i) + i;
                this[i] = this[swapIdx];
                this[swapIdx] = swapCandidate;
            }
        }

        /// <summary>
        /// Merges any events with match the specified events.
        /// </summary>
        /// <param name="events">A column of events to merge.</param>
        public void MergeEvents(List<EdgeEvent> events)
        {
            foreach (EdgeEvent item in events)
            {
                if (!ContainsSymbol(item.Symbol))
                {
                    item.Column = this;
                    Add(item);
                }
            }
        }

        /// <summary>
        /// Sorts the event by the value of a data item. 
        /// </summary>
        /// <param name="name"></param>
        /// <param name="direction"></param>
        public void SortByEventValue(string name, SortDirection direction)
        {
            // GetEventValue returns NaN for missing or non-double values, and double.CompareTo
            // orders NaN before all numbers. Missing values therefore go first when ascending and
            // last when descending.
            try
            {
                Sort((A, B) =>
                {
                    double aValue = A.GetEventValue(name);
                    double bValue = B.GetEventValue(name);
                    if (direction == SortDirection.Ascending)
                    {
                        return aValue.CompareTo(bValue);
                    }
                    else
                    {
                        return bValue.CompareTo(aValue);
                    }
                });
            }
            catch (InvalidCastException)
            {
                throw new IndexOutOfRangeException(string.Format("Event does not contain a data item of type double with name {1}", name));
            }
        }

        /// <summary>
        /// Performs a stable sort on this collection by event value.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="direction"></param>
        public void SortStableByEventValue(string name, SortDirection direction)
        {
            try
            {
                //  First sort in existing order so we can "damp" any subsequent sort
                Dictionary<EdgeEvent, int> originalOrder = new Dictionary<EdgeEvent, int>();
                for (int i = 0; i < this.Count; i++)
                {
                    originalOrder.Add(this[i], i);
                }
                Sort((A, B) =>
                {
                    double aValue = A.GetEventValue(name);
                    double bValue = B.GetEventValue(name);
                    if (direction == SortDirection.Ascending)
                    {
                        // When ascending, ties are ordered by reversed starting position; when
                        // descending, ties keep their starting order.
                        if (aValue == bValue)
                        {
                            return originalOrder[B].CompareTo(originalOrder[A]);
                        }
                        else
                        {
                            return aValue.CompareTo(bValue);
                        }
                    }
                    else
                    {
                        if (aValue == bValue)
                        {
                            return originalOrder[A].CompareTo(originalOrder[B]);
                        }
                        else
                        {
                            return bValue.CompareTo(aValue);
                        }
                    }
                });
            }
            catch (InvalidCastException)
            {
                throw new IndexOutOfRangeException(string.Format("Event does not contain a data item of type double with name {1}", name));
            }
        }

        /// <summary>
        /// Writes 1-based ranks in the current order, so call it after sorting. Example: three
        /// events get 1, 2 and 3.
        /// </summary>
        internal void AddRankings()
        {
            for (int i = 0; i < this.Count; i++)
            {
                this[i]["rank"] = Convert.ToDouble(i + 1);
            }
        }


        /// <summary>
        /// Keeps the top N events and removes the remainder.
        /// </summary>
        /// <param name="N">Defines the top N</param>
        /// <param name="eventDataName">The name of the event data to use when sorting</param>
        public void KeepTopN(int N, string eventDataName)
        {
            SortStableByEventValue(eventDataName, SortDirection.Descending);

            //  Check for negative index
            int index = 0;
            if (this.Count > N)
            {
                //  Remove the bottom N items
                index = this.Count - N;
                RemoveRange(N, index);
            }
        }

        /// <summary>
        /// Keeps the bottom N events and removes the remainder.
        /// </summary>
        /// <param name="N">Defines the bottom N</param>
        /// <param name="eventDataName">The name of the event data to use when sorting</param>
        public void KeepBottomN(int N, string eventDataName)
        {
            SortStableByEventValue(eventDataName, SortDirection.Ascending);

            //  Check for negative index
            int index = 0;
            if (this.Count > N)
            {
                //  Remove the top N items
                index = this.Count - N;
                RemoveRange(N, index);
            }
        }

        /// <summary>
        /// Keeps the first N events and removes the remainder;
        /// </summary>
        /// <param name="N"></param>
        public void KeepFirstN(int N)
        {
            //  Check for negative index
            int index = 0;
            if (Count > N)
            {
                //  Remove the bottom N items
                index = Count - N;
                RemoveRange(N, index);
            }
        }

        /// <summary>
        /// Removes any events that have been marked for discard.
        /// </summary>
        public void RemoveDiscards()
        {
            RemoveAll(isMarkedForDiscard);
        }
        private static bool isMarkedForDiscard(EdgeEvent item)
        {
            return item.MarkForDiscard;
        }

        #region IComparable<EventDate> Members

        /// <summary>
        /// Compares full DateTime values, time included, unlike the collection's date-only key.
        /// </summary>
        public int CompareTo(EventDate other)
        {
            return this.date.CompareTo(other.date);
        }
        #endregion

        #region IComparable Members

        public int CompareTo(object other)
        {
            return this.date.CompareTo(((EventDate)other).date);
        }

        #endregion
    }
}
