/*
 * A per-bar series of doubles that scripts compute with; a Const holds one value that stands for
 * every bar. Map drives every operator: it reads operands through At, so Const values repeat and
 * bars past an array's end read NaN. The result is as long as the longest array operand. The Is…
 * flags recognise trading-signal lines by a normalised Name, and OwnerData carries extra arrays
 * under names looked up ignoring case.
 */
using System;
using System.Collections;

namespace JalveVel.Edge.Scripting
{
    /// <summary>
    /// A named series of doubles, one value a bar, that chart scripts compute with. A Const value
    /// holds one number that stands for every bar. Operators work element by element; comparisons
    /// and logic give 1 or 0.
    /// </summary>
    public class FormulaData
    {
        /// <summary>
        /// The constructor keeps the array it is given without copying it, so writes through either
        /// reference show in both.
        /// </summary>
        public double[] Data;
        public string Name;
        public FormulaRenderType RenderType = FormulaRenderType.NORMAL;
        public FormulaType FormulaType = FormulaType.Array;
        // Extra values a line carries (e.g. COND for TEXT/SHAPE lines, TEMPLATE_TEXT).
        public Hashtable OwnerData = new Hashtable(StringComparer.OrdinalIgnoreCase);

        public FormulaData() : this(new double[0]) { }

        public FormulaData(int length) : this(new double[length]) { }

        /// <summary>
        /// Null becomes an empty series, so Length and At never meet a null array.
        /// </summary>
        public FormulaData(double[] data) { Data = data ?? new double[0]; }

        public int Length => Data.Length;

        public double this[int index] { get => Data[index]; set => Data[index] = value; }

        /// <summary>
        /// Gives null when the key is absent or its value is not a double array.
        /// </summary>
        public double[] this[string name] => OwnerData[name] as double[];

        /// <summary>
        /// Uppercases the name and drops "SIM_" and underscores, so "sim_long_entry_event" and
        /// "LongEntryEvent" both give LONGENTRYEVENT.
        /// </summary>
        private string Key => (Name ?? "").ToUpperInvariant().Replace("SIM_", "").Replace("_", "");
        public bool IsLongEntryEvent => Key == "LONGENTRYEVENT";
        public bool IsLongEntryPrice => Key == "LONGENTRYPRICE";
        public bool IsLongExitEvent => Key == "LONGEXITEVENT";
        public bool IsLongExitPrice => Key == "LONGEXITPRICE";
        public bool IsShortEntryEvent => Key == "SHORTENTRYEVENT";
        public bool IsShortEntryPrice => Key == "SHORTENTRYPRICE";
        public bool IsShortExitEvent => Key == "SHORTEXITEVENT";
        public bool IsShortExitPrice => Key == "SHORTEXITPRICE";
        public bool IsRankValue => Key == "RANKVALUE";
        public bool IsRankValue1 => Key == "RANKVALUE1";
        public bool IsRankValue2 => Key == "RANKVALUE2";
        public bool IsRankValue3 => Key == "RANKVALUE3";
        public bool IsRankValue4 => Key == "RANKVALUE4";
        public bool IsRankFilter => Key == "RANKFILTER";
        public bool IsDailyRiskOffReentry => Key == "DAILYRISKOFFREENTRY";

        /// <summary>
        /// Uses ReferenceEquals because == on this type returns a FormulaData, not a bool.
        /// </summary>
        public static bool IsNull(FormulaData f) => ReferenceEquals(f, null);

        /// <summary>The value at bar i: a Const gives its one value, a bar past the end NaN.</summary>
        internal double At(int i) => FormulaType == FormulaType.Const ? (Length > 0 ? Data[0] : double.NaN) : i < Length ? Data[i] : double.NaN;

        /// <summary>A copy holding the bars dated on or before date (dates as OLE dates, one a bar).</summary>
        public FormulaData CloneToDate(DateTime date, double[] dates)
        {
            // Counting stops at the first date after the limit, so dates are expected in ascending
            // order. The count is also capped by both lengths.
            double limit = date.ToOADate();
            int n = 0;
            while (n < dates.Length && n < Length && dates[n] <= limit) n++;
            // The copy is shallow: Name and the OwnerData table are shared with the original, and
            // only Data is new.
            var copy = (FormulaData)MemberwiseClone();
            copy.Data = new double[n];
            Array.Copy(Data, copy.Data, n);
            return copy;
        }

        /// <summary>Applies f bar by bar; two Consts give a Const.</summary>
        internal static FormulaData Map(FormulaData a, FormulaData b, Func<double, double, double> f)
        {
            bool isConst = a.FormulaType == FormulaType.Const && b.FormulaType == FormulaType.Const;
            // Const operands do not set the length: an array of 5 with a Const gives 5 values, and
            // arrays of 3 and 5 give 5, with NaN standing in past the shorter one.
            int n = isConst ? 1 : Math.Max(a.FormulaType == FormulaType.Const ? 0 : a.Length, b.FormulaType == FormulaType.Const ? 0 : b.Length);
            var r = new FormulaData(n) { FormulaType = isConst ? FormulaType.Const : FormulaType.Array };
            for (int i = 0; i < n; i++) r.Data[i] = f(a.At(i), b.At(i));
            return r;
        }

        private static double Flag(bool b) => b ? 1 : 0;
        /// <summary>
        /// NaN counts as false in every logical operator.
        /// </summary>
        private static bool True(double d) => d != 0 && !double.IsNaN(d);

        /// <summary>
        /// A plain number becomes a one-value Const, so C &gt; 10 compares each bar with 10.
        /// </summary>
        public static implicit operator FormulaData(double d) => new FormulaData(new[] { d }) { FormulaType = FormulaType.Const };
        public static implicit operator FormulaData(double[] data) => new FormulaData(data);

        public static FormulaData operator +(FormulaData a, FormulaData b) => Map(a, b, (x, y) => x + y);
        public static FormulaData operator -(FormulaData a, FormulaData b) => Map(a, b, (x, y) => x - y);
        public static FormulaData operator *(FormulaData a, FormulaData b) => Map(a, b, (x, y) => x * y);
        public static FormulaData operator /(FormulaData a, FormulaData b) => Map(a, b, (x, y) => x / y);
        /// <summary>
        /// Unary operators pass the operand twice so they can reuse Map; only the first argument is
        /// used.
        /// </summary>
        public static FormulaData operator -(FormulaData a) => Map(a, a, (x, y) => -x);
        public static FormulaData operator !(FormulaData a) => Map(a, a, (x, y) => Flag(!True(x)));
        public static FormulaData operator >(FormulaData a, FormulaData b) => Map(a, b, (x, y) => Flag(x > y));
        public static FormulaData operator <(FormulaData a, FormulaData b) => Map(a, b, (x, y) => Flag(x < y));
        public static FormulaData operator >=(FormulaData a, FormulaData b) => Map(a, b, (x, y) => Flag(x >= y));
        public static FormulaData operator <=(FormulaData a, FormulaData b) => Map(a, b, (x, y) => Flag(x <= y));
        /// <summary>
        /// Comparison works bar by bar and returns a series; NaN == NaN gives 0.
        /// </summary>
        public static FormulaData operator ==(FormulaData a, FormulaData b) => Map(a, b, (x, y) => Flag(x == y));
        public static FormulaData operator !=(FormulaData a, FormulaData b) => Map(a, b, (x, y) => Flag(x != y));
        public static FormulaData operator &(FormulaData a, FormulaData b) => Map(a, b, (x, y) => Flag(True(x) && True(y)));
        public static FormulaData operator |(FormulaData a, FormulaData b) => Map(a, b, (x, y) => Flag(True(x) || True(y)));

        /// <summary>
        /// Equality is by reference, because == compares values bar by bar; GetHashCode follows the
        /// same identity.
        /// </summary>
        public override bool Equals(object obj) => ReferenceEquals(this, obj);
        public override int GetHashCode() => base.GetHashCode();
    }
}
