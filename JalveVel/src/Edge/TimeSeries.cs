/*
 * Maps a series of bar dates to positions, keyed by calendar day, so that bars can be addressed
 * either by absolute index or relative to the shared TimeSeriesContext date. A series built from
 * another one shares that series' date list and day-to-index map by reference, so changes made
 * through one show in the other, and its offset is added on top of the source's offset. Certain
 * Name values switch on simulation-role flags. Study results are cached per series and each host
 * is registered with StudyResultsCacheManager.
 */
using System;
using System.Collections.Generic;
using Serilog;
using JalveVel.Edge.Scripting;

namespace JalveVel.Edge {
    public abstract class TimeSeries : ITimeSeries, ICacheableResultHost, IList<System.DateTime> {

        #region Instance fields

        static internal string exceptionBarIndexOutOfRange = "Attempt to reference a Bar outside of available range.";

        /// <summary>
        /// Number of leading bars that the Date property hides. It accumulates across series built
        /// from other series.
        /// </summary>
        int offset = 0;
        protected TimeSeriesContext timeContext;
        List<System.DateTime> date;
        /// <summary>
        /// Keyed by DateTime.Date, so two bars with the same day but different times cannot both be
        /// indexed.
        /// </summary>
        protected Dictionary<System.DateTime, int> dateToIndex;
        /// <summary>
        /// Caches the results of DateBefore. It is created lazily, and a synchronized series shares
        /// it only if it already existed at the time of synchronizing.
        /// </summary>
        protected Dictionary<System.DateTime, System.DateTime> missingDateToPrevDate;
        string name;

        #endregion

        #region Constructors

        protected TimeSeries() {
        }

        protected TimeSeries(string name) {
            Name = name;
        }

        protected TimeSeries(LinkedList<System.DateTime> dates, string name, int offset) {
            Initialize(dates, name, offset);
        }

        protected TimeSeries(TimeSeries syncSeries, string name, int offset) {
            Initialize(syncSeries, name, offset);
        }

        /// <summary>
        /// Only the first entry for each day is kept and indexed. Any later entry for the same day
        /// is logged and left out of the date list.
        /// </summary>
        protected void Initialize(LinkedList<System.DateTime> dates, string name, int offset) {
            Name = name;
            this.offset = offset;

            date = new List<System.DateTime>(dates.Count);
            dateToIndex = new Dictionary<System.DateTime, int>(dates.Count);
            timeContext = TimeSeriesContext.Instance;
            LinkedListNode<System.DateTime> dn = dates.First;
            int index = 0;
            while (dn != null) {
                if (!dateToIndex.ContainsKey(dn.Value.Date)) {
                    date.Add(dn.Value);
                    dateToIndex[dn.Value.Date] = index;
                }
                else {
                    Log.Error("More than one time slot per day");
                }
                dn = dn.Next;
                index++;
            }
        }

        /// <summary>
        /// The list and dictionaries are shared, not copied. The offsets add up, so a source offset
        /// of 2 with an offset argument of 3 gives 5.
        /// </summary>
        protected void Initialize(TimeSeries syncSeries, string name, int offset) {
            Name = name;
            this.date = syncSeries.date;
            this.dateToIndex = syncSeries.dateToIndex;
            this.timeContext = syncSeries.timeContext;
            this.missingDateToPrevDate = syncSeries.missingDateToPrevDate;
            this.offset = syncSeries.offset + offset;
        }

        #endregion

        #region Index translation 

        /// <summary>
        /// A relative index counts back from the context day. With the context day at index 10, a
        /// relative index of 3 gives 7, and -2 gives 12. While the context IsNull, the index is
        /// returned unchanged. The context day must be in the series, or the dictionary lookup
        /// throws.
        /// </summary>
        internal int RelativeToAbsolute(int relativeIndex) {
            int absIndex = relativeIndex;
            if (!timeContext.IsNull) {
                System.DateTime d = timeContext.Date;
                absIndex = dateToIndex[d.Date] - relativeIndex;
            }
            return absIndex;
        }

        public TimeSeriesContext Context {
            get { return timeContext;}
        }

        #endregion

        #region Public members

        /// <summary>
        /// Finds the last bar on or before searchDate by a linear scan, and caches each hit. For
        /// example, with bars on days 1, 3 and 5, searching day 4 gives day 3. It returns
        /// DateTime.MinValue, without caching, when the series is empty or the first bar is not
        /// earlier than searchDate.
        /// </summary>
        public System.DateTime DateBefore(System.DateTime searchDate) {
            System.DateTime r = System.DateTime.MinValue;

            if (missingDateToPrevDate == null) {
                missingDateToPrevDate = new Dictionary<System.DateTime, System.DateTime>(256);
            }

            if (missingDateToPrevDate.ContainsKey(searchDate)) {
                return missingDateToPrevDate[searchDate];
            }
            else {
                if (date.Count > 0 && date[0] < searchDate) {
                    r = date[0];
                    for (int i = 1; i < date.Count; i++) {
                        if (date[i] > searchDate) {
                            break;
                        }
                        else {
                            r = date[i];
                        }
                    }
                    missingDateToPrevDate[searchDate] = r;
                }
            }
            return r;
        }

        /// <summary>
        /// Gives the relative index of the last bar, which is zero or negative. With 100 bars and
        /// the context at index 90, the result is -9, and RelativeToAbsolute maps -9 back to 99.
        /// </summary>
        public int GetLastRelativeIndex() {
            int maxIndex = Count-1;
            int contextIndex = IndexOf(timeContext.Date);
            return -(maxIndex - contextIndex);
        }

        /// <summary>
        /// Counts the bars after the given day. The day must be present, because IndexOf throws for
        /// a missing day.
        /// </summary>
        public int GetCountLaterDates(DateTime from) {
            int maxIndex = Count-1;
            int contextIndex = IndexOf(from);
            return maxIndex - contextIndex;
        }

        /// <summary>
        /// The context's absolute index, used as a relative index, maps to bar 0. For example, a
        /// context at index 90 gives 90, and 90 - 90 is 0.
        /// </summary>
        public int GetFirstRelativeIndex() {
            return IndexOf(timeContext.Date);
        }

        public int GetCountEarlierDates() {
            return IndexOf(timeContext.Date);
        }

        /// <summary>
        /// Matching is case-insensitive. The setter only ever turns flags on, so renaming a series
        /// does not clear a flag already set.
        /// </summary>
        public string Name {
            get {
                return name;
            } set {
                name = value;
                if (String.Compare(name, "SIM_LONGENTRYEVENT", true) == 0) {
                    IsLongEntryEvent = true;
                }
                if (String.Compare(name, "SIM_LONGENTRYPRICE", true) == 0) {
                    IsLongEntryPrice = true;
                }

                if (String.Compare(name, "SIM_LONGEXITEVENT", true) == 0) {
                    IsLongExitEvent = true;
                }

                if (String.Compare(name, "SIM_LONGEXITPRICE", true) == 0) {
                    IsLongExitPrice = true;
                }

                if (String.Compare(name, "SIM_SHORTENTRYEVENT", true) == 0) {
                    IsShortEntryEvent = true;
                }

                if (String.Compare(name, "SIM_SHORTENTRYPRICE", true) == 0) {
                    IsShortEntryPrice = true;
                }

                if (String.Compare(name, "SIM_SHORTEXITEVENT", true) == 0) {
                    IsShortExitEvent = true;
                }

                if (String.Compare(name, "SIM_SHORTEXITPRICE", true) == 0) {
                    IsShortExitPrice = true;
                }

                if (String.Compare(name, "SIM_RANKVALUE", true) == 0) {
                    IsRankValue = true;
                }
            }
        }
        #endregion

        #region Properties

        protected int Offset { 
            get {
                return offset;
            } 
        }

        /// <summary>
        /// With no offset, the internal list itself is returned, so changes made by a caller affect
        /// this series and any series synchronized with it. Otherwise a new list without the first
        /// Offset dates is returned.
        /// </summary>
        public System.Collections.Generic.List<System.DateTime> Date { 
            get {
                if (Offset == 0) {
                    return date;
                } else {
                    return date.GetRange(Offset, date.Count - Offset);
                }
            }
        }

        #endregion

        #region Protected methods

        protected int GetContextAwareIndex(int index) {
            return RelativeToAbsolute(index);
        }

        #endregion

        #region IList<System.DateTime> Members

        public bool IsLongEntryEvent { get; set; }

        public bool IsLongEntryPrice { get; set; }

        public bool IsLongExitEvent { get; set; }

        public bool IsLongExitPrice { get; set; }

        public bool IsShortEntryEvent { get; set; }

        public bool IsShortEntryPrice { get; set; }

        public bool IsShortExitEvent { get; set; }

        public bool IsShortExitPrice { get; set; }

        public bool IsRankValue { get; set; }

        /// <summary>
        /// Looks up the calendar day, ignoring the time of day. A day that is not in the series
        /// throws KeyNotFoundException rather than returning -1.
        /// </summary>
        public int IndexOf(System.DateTime item) {
            return dateToIndex[item.Date];
        }

        public void Insert(int index, System.DateTime item) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Indexes of later dates in dateToIndex are shifted down by one after the removal.
        /// </summary>
        public void RemoveAt(int index) {
            // The day is captured before the removal so that its dictionary key can still be found
            // and dropped.
            System.DateTime d = date[index];
            date.RemoveAt(index);
            dateToIndex.Remove(d.Date);
            for (int i = index; i < date.Count; i++) {
                dateToIndex[date[i].Date]--;
            }
        }

        public System.DateTime this[int index] {
            get {
                return date[index];
            }
            set {
                throw new NotImplementedException();
            }
        }

        #endregion

        #region ICollection<System.DateTime> Members

        /// <summary>
        /// Each day may appear only once. A second item with the same day makes Dictionary.Add
        /// throw after the date has already been appended to the list.
        /// </summary>
        public void Add(System.DateTime item) {
            date.Add(item);
            dateToIndex.Add(item.Date, date.Count-1);
        }

        public void Clear() {
            date.Clear();
            dateToIndex.Clear();
        }

        public bool Contains(System.DateTime item) {
            return dateToIndex.ContainsKey(item.Date);
        }

        public void CopyTo(System.DateTime[] array, int arrayIndex) {
            throw new NotImplementedException();
        }

        public int Count {
            get {
                return date.Count;
            }
        }

        public bool IsReadOnly {
            get { throw new NotImplementedException(); }
        }

        public bool Remove(System.DateTime item) {
            throw new NotImplementedException();
        }

        #endregion

        #region IEnumerable<System.DateTime> Members

        public System.Collections.Generic.IEnumerator<System.DateTime> GetEnumerator() {
            throw new NotImplementedException();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            throw new NotImplementedException();
        }

        #endregion

        #region ICacheableResultHost Members

        bool ICacheableResultHost.TryGetStudyResult(int studyHashKey, out ICacheableResult studyResult) {
            return studyResults.TryGetValue(studyHashKey, out studyResult);
        }

        /// <summary>
        /// Add throws if the key already holds a result. The host is registered with the cache
        /// manager on every call.
        /// </summary>
        void ICacheableResultHost.SetStudyResult(int studyHashKey, ICacheableResult studyResult) {
            studyResults.Add(studyHashKey, studyResult);
            StudyResultsCacheManager.Instance.AddHost(this);
        }

        void ICacheableResultHost.ClearStudyResults() {
            studyResults.Clear();
        }

        /// <summary>
        /// Per-series study cache. It is not shared with synchronized series.
        /// </summary>
        Dictionary<int, ICacheableResult> studyResults = new Dictionary<int, ICacheableResult>();
        #endregion
    }
}
