/*
 * Represents a bar period as a base unit and a repeat count, and gives three operations that other
 * code builds on: parsing and printing the "MINUTE5" form, numbering the bucket a date falls in so
 * bars can be grouped into longer cycles, and stepping a date forward one cycle. ToString and
 * Parse produce and read the same text, the Yahoo provider looks intraday cycles up by that text,
 * and CommonDataProvider projects future bar dates with the + operator. Instances are immutable,
 * and equality compares base and repeat.
 */
using System;
using System.Globalization;

namespace JalveVel.Edge.Scripting.DataProvider
{
    /// <summary>
    /// A bar period: a DataCycleBase unit repeated Repeat times, written "MINUTE5", "DAY1".
    /// </summary>
    public class DataCycle
    {
        public DataCycleBase CycleBase { get; }
        public int Repeat { get; }

        public DataCycle(DataCycleBase cycleBase, int repeat)
        {
            // A zero repeat would make GetSequence divide by zero and a negative one would step
            // dates backwards, so both are refused here and in Parse.
            if (repeat < 1) throw new ArgumentOutOfRangeException(nameof(repeat));
            CycleBase = cycleBase;
            Repeat = repeat;
        }

        public static DataCycle Day => new DataCycle(DataCycleBase.DAY, 1);
        public static DataCycle Week => new DataCycle(DataCycleBase.WEEK, 1);
        public static DataCycle Month => new DataCycle(DataCycleBase.MONTH, 1);
        public static DataCycle Quarter => new DataCycle(DataCycleBase.QUARTER, 1);
        public static DataCycle Year => new DataCycle(DataCycleBase.YEAR, 1);

        /// <summary>Periods shorter than a day.</summary>
        public bool IsIntraday => CycleBase < DataCycleBase.DAY;

        /// <summary>
        /// Reads a base name followed by an optional repeat ("MINUTE15", "hour", "DAY1"); case and
        /// surrounding blanks are ignored. Anything else throws a FormatException.
        /// </summary>
        public static DataCycle Parse(string text)
        {
            string s = (text ?? "").Trim().ToUpperInvariant();
            // Scans back over trailing digits, so "MINUTE15" leaves the name "MINUTE" with repeat
            // 15, and "HOUR" has no digits and gets repeat 1.
            int digits = s.Length;
            while (digits > 0 && char.IsDigit(s[digits - 1])) digits--;
            string name = s.Substring(0, digits);
            int repeat = digits == s.Length ? 1 : int.Parse(s.Substring(digits), CultureInfo.InvariantCulture);
            // IsDefined rejects comma-joined names such as "DAY,WEEK", which TryParse may turn
            // into a value no member has.
            if (name.Length == 0 || !Enum.TryParse(name, out DataCycleBase cycleBase) || !Enum.IsDefined(typeof(DataCycleBase), cycleBase) || repeat < 1)
                throw new FormatException($"'{text}' is not a data cycle such as DAY1 or MINUTE5.");
            return new DataCycle(cycleBase, repeat);
        }

        /// <summary>
        /// The number of the cycle bucket that an OLE Automation date falls in; bars with equal
        /// numbers belong to one bar of this cycle. Intraday buckets start at the 09:30 session
        /// open of each day, weeks on Monday.
        /// </summary>
        public int GetSequence(double oaDate)
        {
            DateTime d = DateTime.FromOADate(oaDate);
            // Whole days of the OA date, used by the sub-day, DAY and WEEK cases.
            int day = (int)Math.Floor(oaDate);
            long unit;
            switch (CycleBase)
            {
                // Counts milliseconds since midnight in Repeat-sized buckets, and the day number
                // is not part of this result.
                case DataCycleBase.TICK: return (int)Math.Round((oaDate - day) * 86400000 / Repeat);
                case DataCycleBase.SECOND:
                    // Each day gets 86400/Repeat+1 numbers, one more than its buckets, so two days
                    // never share a number.
                    return unchecked((int)(day * (86400L / Repeat + 1) + d.TimeOfDay.Ticks / TimeSpan.TicksPerSecond / Repeat));
                case DataCycleBase.MINUTE:
                case DataCycleBase.HOUR:
                    unit = CycleBase == DataCycleBase.HOUR ? 60 * Repeat : Repeat;
                    // Minutes count from the 09:30 open, so earlier times are negative: with
                    // MINUTE5, 09:42 gives 12 and bucket 2, and 09:29 gives -1 and bucket -1.
                    long minutes = (long)Math.Floor(d.TimeOfDay.TotalMinutes) - (9 * 60 + 30);
                    // Each day gets 1440/unit+2 numbers, so the pre-open buckets still fit: for
                    // HOUR1 a day spans buckets -10 to 14, which is 25 of its 26 numbers.
                    return (int)(day * (1440 / unit + 2) + FloorDiv(minutes, unit));
                case DataCycleBase.DAY: return FloorDiv(day, Repeat);
                // OA day 2 is Monday, 1 January 1900, so subtracting 2 makes each group of 7 start
                // on a Monday.
                case DataCycleBase.WEEK: return FloorDiv(FloorDiv(day - 2, 7), Repeat);
                case DataCycleBase.MONTH: return FloorDiv(d.Year * 12 + d.Month - 1, Repeat);
                case DataCycleBase.QUARTER: return FloorDiv(d.Year * 4 + (d.Month - 1) / 3, Repeat);
                case DataCycleBase.HALFYEAR: return FloorDiv(d.Year * 2 + (d.Month - 1) / 6, Repeat);
                default: return FloorDiv(d.Year, Repeat);
            }
        }

        /// <summary>
        /// Rounds toward negative infinity for a positive b, unlike C# division: FloorDiv(-1, 5) is
        /// -1 where -1/5 is 0.
        /// </summary>
        static int FloorDiv(long a, long b) => (int)(a >= 0 ? a / b : -((-a + b - 1) / b));

        /// <summary>The date one cycle after <paramref name="date"/>.</summary>
        public static DateTime operator +(DateTime date, DataCycle cycle)
        {
            int n = cycle.Repeat;
            switch (cycle.CycleBase)
            {
                case DataCycleBase.TICK: return date.AddMilliseconds(n);
                case DataCycleBase.SECOND: return date.AddSeconds(n);
                case DataCycleBase.MINUTE: return date.AddMinutes(n);
                case DataCycleBase.HOUR: return date.AddHours(n);
                case DataCycleBase.DAY: return date.AddDays(n);
                case DataCycleBase.WEEK: return date.AddDays(7 * n);
                // AddMonths clamps to the month's last day, so 31 January plus MONTH1 lands on the
                // last day of February.
                case DataCycleBase.MONTH: return date.AddMonths(n);
                case DataCycleBase.QUARTER: return date.AddMonths(3 * n);
                case DataCycleBase.HALFYEAR: return date.AddMonths(6 * n);
                default: return date.AddYears(n);
            }
        }

        /// <summary>
        /// Gives the form Parse reads, such as MINUTE5 or DAY1, and the Yahoo provider's interval
        /// lookup depends on this exact text.
        /// </summary>
        public override string ToString() => CycleBase.ToString() + Repeat.ToString(CultureInfo.InvariantCulture);

        public override bool Equals(object obj) => obj is DataCycle c && c.CycleBase == CycleBase && c.Repeat == Repeat;

        /// <summary>
        /// Puts the base in the upper bits and the repeat in the lower, consistent with Equals.
        /// </summary>
        public override int GetHashCode() => ((int)CycleBase << 16) ^ Repeat;
    }
}
