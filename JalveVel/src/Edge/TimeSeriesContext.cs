/*
 * A single process-wide holder for the current bar date and a null flag, read by every TimeSeries
 * for relative indexing. IsNull starts true, which makes relative indexes pass through unchanged.
 * Set Date to a day present in the series before clearing IsNull, so the lookups can succeed.
 */
using System;

namespace JalveVel.Edge {
    public class TimeSeriesContext {
        private static readonly TimeSeriesContext singleton = new TimeSeriesContext();

        public static TimeSeriesContext Instance { 
            get {
                return singleton;
            }
        }

        internal System.DateTime Date { get; set; }

        internal bool IsNull { get; set; } = true;

        private TimeSeriesContext() { 
        }

        public static System.DateTime GetDate() {
            return TimeSeriesContext.Instance.Date;
        }

        public static void SetDate(System.DateTime date) {
            TimeSeriesContext.Instance.Date = date;
        }

        public static bool GetIsNull() {
            TimeSeriesContext tsc = TimeSeriesContext.Instance;
            return tsc.IsNull;
        }

        public static void SetIsNull(bool value) {
            TimeSeriesContext tsc = TimeSeriesContext.Instance;
            tsc.IsNull = value;
        }
    }
}
