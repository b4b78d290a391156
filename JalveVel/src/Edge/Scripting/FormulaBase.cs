/*
 * Base of compiled chart scripts and the function library they call. Run(dp) stores the provider
 * in DataProvider and then calls the subclass's Run(). The price properties and Bars read their
 * series from that provider. Functions turn Const inputs into full series with Expand, hand arrays
 * to TA-Lib, and put the results back on the bars with Aligned. Parameters live in Params in
 * declaration order and are read back through Param or ParamText. FormulaHelper.Split parses
 * parameter lists, and FML.ERROR is a script that yields one all-NaN line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using JalveVel.Core;
using JalveVel.Edge.DataProviders;
using JalveVel.Edge.Scripting.DataProvider;
using Ta = TicTacTec.TA.Library.Core;

namespace JalveVel.Edge.Scripting
{
    /// <summary>
    /// Base class of every compiled chart script (FormulaSpace.CSharpSource writes the subclasses)
    /// and the built-in function library the scripts call: the members with a Category attribute.
    /// </summary>
    public class FormulaBase
    {
        /// <summary>
        /// Must be set (by Run) before any series is read; while it is null, every price series and
        /// Bars is empty.
        /// </summary>
        public IDataProvider DataProvider;
        /// <summary>
        /// Order matters: SetParams fills by position and FullName lists the parameters in this
        /// order.
        /// </summary>
        public readonly FormulaParamCollection Params = new FormulaParamCollection();
        public string Description { get; set; } = "";
        public string DisplayCategory { get; set; }
        public string OutputLineFilter { get; set; }

        // The script's name under the FML root, e.g. "My.MA20" for class FML.My.MA20.
        public string TypeName => GetType().FullName.StartsWith("FML.") ? GetType().FullName.Substring(4) : GetType().FullName;
        public string Name => GetType().Name;
        public string DisplayName => Name;
        public string CreateName => TypeName;
        public string CombineName => Params.Count == 0 ? Name : Name + "(" + Params + ")";
        public string FullName => Params.Count == 0 ? TypeName : TypeName + "(" + Params + ")";

        /// <summary>
        /// Value starts at the default, so a parameter nobody sets still reads its default.
        /// </summary>
        protected void AddParam(string name, string defaultValue, string min, string max, FormulaParamType type)
            => Params.Add(new FormulaParam(name, defaultValue, min, max, type) { Value = defaultValue });

        /// <summary>
        /// Names are compared ignoring case, and with duplicate names the first one wins.
        /// </summary>
        private FormulaParam FindParam(string name)
            => Params.Cast<FormulaParam>().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public void SetParam(string name, string value)
        {
            FormulaParam p = FindParam(name);
            // An unknown name is ignored without error.
            if (p != null) p.Value = value;
        }

        /// <summary>Sets the parameters in declaration order; extra values are ignored.</summary>
        public void SetParams(string[] values)
        {
            // Stops at the shorter of values and Params. Null does nothing, and parameters past
            // the given values keep their current values.
            for (int i = 0; values != null && i < values.Length && i < Params.Count; i++)
                Params[i].Value = values[i];
        }

        protected string ParamText(string name) => FindParam(name)?.Value;
        /// <summary>
        /// A missing parameter, or text that TryParseDouble rejects, gives NaN rather than
        /// throwing.
        /// </summary>
        protected double Param(string name) => ScriptNumber.TryParseDouble(ParamText(name), out double d) ? d : double.NaN;

        /// <summary>Runs the script over the provider's bars; OutputLineFilter keeps only that line.</summary>
        public FormulaPackage Run(IDataProvider dp)
        {
            // Must come before Run(), because the script's series accessors read DataProvider; it
            // stays set afterward.
            DataProvider = dp;
            FormulaPackage package = Run();
            // When the package has no FormulaData by that name, the whole package is returned
            // unfiltered.
            if (!string.IsNullOrEmpty(OutputLineFilter) && package[OutputLineFilter] is FormulaData only)
                return new FormulaPackage(new[] { only }, package.Name, package.Description);
            return package;
        }

        protected virtual FormulaPackage Run() => new FormulaPackage();

        /// <summary>
        /// The name is not used; the output filtering comes only from OutputLineFilter.
        /// </summary>
        public FormulaPackage GetFormulaPackage(IDataProvider dp, string name) => Run(dp);

        /// <summary>The output named in brackets (NAME[LINE]), else the last output.</summary>
        public FormulaData GetFormulaData(IDataProvider dp, string name)
        {
            FormulaPackage package = Run(dp);
            // For "My.X[LINE]", open is 4 and close is 9, so the substring from index 5 of length
            // 4 is "LINE".
            int open = name?.IndexOf('[') ?? -1, close = name?.IndexOf(']') ?? -1;
            if (open >= 0 && close > open) return package[name.Substring(open + 1, close - open - 1)];
            // With no bracket, the last output is chosen; an empty package gives null.
            return package.Count > 0 ? package[package.Count - 1] : null;
        }

        /// <summary>A copy of f named as an output line.</summary>
        protected static FormulaData Out(FormulaData f, string name)
            => new FormulaData(f.Data) { Name = name, RenderType = f.RenderType, FormulaType = f.FormulaType, OwnerData = f.OwnerData };

        private int Bars => DataProvider?.Count ?? 0;
        /// <summary>
        /// A missing provider or a missing series name gives an empty series.
        /// </summary>
        private FormulaData Series(string name) => new FormulaData(DataProvider?[name] ?? new double[0]);
        /// <summary>
        /// A Const is repeated to the bar count so TA-Lib sees one value per bar. An array is
        /// passed back as the same array, not a copy.
        /// </summary>
        private double[] Expand(FormulaData f) => f.FormulaType == FormulaType.Const ? Enumerable.Repeat(f.At(0), Bars).ToArray() : f.Data;

        // Places a TA-Lib result (n values from bar beg) on the bars, NaN before it.
        private static FormulaData Aligned(double[] result, int length, int beg, int n)
        {
            // For MA over 10 bars with N = 3, TA-Lib returns beg 2 and n 8, so bars 0 and 1 stay
            // NaN and results fill bars 2 to 9.
            var r = new FormulaData(Enumerable.Repeat(double.NaN, length).ToArray());
            if (n > 0) Array.Copy(result, 0, r.Data, beg, n);
            return r;
        }

        [Category("Price"), Description("Open price")] public FormulaData O => Series("OPEN");
        [Category("Price"), Description("High price")] public FormulaData H => Series("HIGH");
        [Category("Price"), Description("Low price")] public FormulaData L => Series("LOW");
        [Category("Price"), Description("Close price")] public FormulaData C => Series("CLOSE");
        [Category("Price"), Description("Volume")] public FormulaData V => Series("VOLUME");
        [Category("Price"), Description("Open price")] public FormulaData OPEN => O;
        [Category("Price"), Description("High price")] public FormulaData HIGH => H;
        [Category("Price"), Description("Low price")] public FormulaData LOW => L;
        [Category("Price"), Description("Close price")] public FormulaData CLOSE => C;
        [Category("Price"), Description("Volume")] public FormulaData VOL => V;
        [Category("Price"), Description("Volume")] public FormulaData VOLUME => V;
        [Category("Price"), Description("Bar date as an OLE date number")] public FormulaData DATE => Series("DATE");

        [Category("Moving Average"), Description("Simple moving average of X over N bars")]
        public FormulaData MA(FormulaData X, double N)
        {
            double[] d = Expand(X), r = new double[d.Length];
            // This return keeps an empty input from reaching TA-Lib with an end index of -1.
            if (d.Length == 0) return new FormulaData();
            // N is truncated toward zero, so 2.7 means 2 bars.
            Ta.Sma(0, d.Length - 1, d, (int)N, out int beg, out int n, r);
            return Aligned(r, d.Length, beg, n);
        }

        [Category("Moving Average"), Description("Exponential moving average of X over N bars")]
        public FormulaData EMA(FormulaData X, double N)
        {
            double[] d = Expand(X), r = new double[d.Length];
            if (d.Length == 0) return new FormulaData();
            Ta.Ema(0, d.Length - 1, d, (int)N, out int beg, out int n, r);
            return Aligned(r, d.Length, beg, n);
        }

        [Category("Math"), Description("Sum of X over N bars; N = 0 sums from the first bar")]
        public FormulaData SUM(FormulaData X, double N)
        {
            double[] d = Expand(X), r = new double[d.Length];
            // Only a positive N gives a rolling sum; zero or a negative N gives a running total,
            // such as 1,2,3 becoming 1,3,6.
            if (N > 0)
            {
                if (d.Length == 0) return new FormulaData();
                Ta.Sum(0, d.Length - 1, d, (int)N, out int beg, out int n, r);
                return Aligned(r, d.Length, beg, n);
            }
            // Once a NaN is met, every later running total is NaN.
            for (int i = 0; i < d.Length; i++) r[i] = (i > 0 ? r[i - 1] : 0) + d[i];
            return new FormulaData(r);
        }

        [Category("Reference"), Description("X as it was N bars ago")]
        public FormulaData REF(FormulaData X, double N)
        {
            double[] d = Expand(X), r = new double[d.Length];
            // A positive N shifts values back and a negative N reads ahead. With N = 1, bar 0 is
            // NaN and bar i holds d[i-1]; any source bar outside the series gives NaN.
            for (int i = 0; i < d.Length; i++) r[i] = i - (int)N >= 0 && i - (int)N < d.Length ? d[i - (int)N] : double.NaN;
            return new FormulaData(r);
        }

        [Category("Logic"), Description("A where COND is true (nonzero), else B")]
        public FormulaData IF(FormulaData COND, FormulaData A, FormulaData B)
        {
            // The nested Map calls only size the result to the longest of COND, A and B, keeping
            // Const when all three are Const. The loop then fills it, treating a NaN condition as
            // false.
            FormulaData r = FormulaData.Map(COND, FormulaData.Map(A, B, (a, b) => 0), (c, z) => 0);
            for (int i = 0; i < r.Length; i++) r.Data[i] = COND.At(i) != 0 && !double.IsNaN(COND.At(i)) ? A.At(i) : B.At(i);
            return r;
        }

        [Category("Logic"), Description("1 where X is false (zero), else 0")]
        public FormulaData NOT(FormulaData X) => !X;

        [Category("Logic"), Description("1 on the bars where A crosses above B")]
        public FormulaData CROSS(FormulaData A, FormulaData B)
        {
            // Bar 0 stays 0 because it has no previous bar. With A = 1,3 and B = 2,2, bar 1 gives
            // 1, since 3 > 2 and 1 <= 2.
            FormulaData r = FormulaData.Map(A, B, (a, b) => 0);
            for (int i = 1; i < r.Length; i++) r.Data[i] = A.At(i) > B.At(i) && A.At(i - 1) <= B.At(i - 1) ? 1 : 0;
            return r;
        }

        [Category("Reference"), Description("Bars since X was last true; NaN before the first time")]
        public FormulaData BARSSINCE(FormulaData X)
        {
            double[] d = Expand(X), r = new double[d.Length];
            // NaN + 1 stays NaN, so bars before the first true stay NaN. For example, X = 0,1,0,0
            // gives NaN,0,1,2.
            for (int i = 0; i < d.Length; i++) r[i] = d[i] != 0 && !double.IsNaN(d[i]) ? 0 : i > 0 ? r[i - 1] + 1 : double.NaN;
            return new FormulaData(r);
        }

        [Category("Reference"), Description("X on every bar, as a series")]
        public FormulaData SERIES(FormulaData X) => new FormulaData(Expand(X));

        [Category("Norgate Data"), Description("1 on the bars where Norgate Data lists the symbol in index NAME, else 0")]
        public FormulaData INDEXCONSTITUENT(string NAME)
        {
            double[] dates = DATE.Data;
            var member = new Dictionary<DateTime, double>();
            // If no Norgate provider is registered, or there are no bars, every bar is 0. The
            // query spans the first to the last bar date for the provider's Code.
            if (dates.Length > 0 && Providers.GetDataProviderByGlobalName(NorgatePriceDataProvider.GlobalName) is NorgatePriceDataProvider norgate)
                foreach (PriceData p in norgate.GetIndexConstituentTimeSeries(DataProvider.GetStringData("Code"), NAME, DateTime.FromOADate(dates[0]), DateTime.FromOADate(dates[dates.Length - 1])))
                    member[p.Date.Date] = p.Close;
            return new FormulaData(dates.Select(d => member.TryGetValue(DateTime.FromOADate(d).Date, out double v) ? v : 0).ToArray());
        }

        [Category("Reference"), Description("The line of another chart script, e.g. FML('MA(20)') or FML('My.X[LINE]')")]
        public FormulaData FML(string NAME) => ChartScriptLibrary.GetFormulaByName(NAME).GetFormulaData(DataProvider, NAME);
    }

    /// <summary>Parameter lists of script references such as "EMA(14,2)".</summary>
    public static class FormulaHelper
    {
        /// <summary>Splits at the commas outside brackets and quotes; quotes around a value are dropped.</summary>
        public static string[] Split(string text)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            char quote = '\0';
            // The loop runs one step past the end and treats that step as a comma, so the last
            // part is flushed. Null is treated as empty text.
            for (int i = 0; i <= (text ??= "").Length; i++)
            {
                char ch = i < text.Length ? text[i] : ',';
                // Inside quotes, brackets and commas are ignored until the same quote character
                // closes them.
                if (quote != '\0') { if (ch == quote) quote = '\0'; }
                else if (ch == '\'' || ch == '"') quote = ch;
                else if (ch == '(' || ch == '[') depth++;
                else if (ch == ')' || ch == ']') depth--;
                else if (ch == ',' && depth == 0)
                {
                    string part = text.Substring(start, i - start).Trim();
                    // Matching outer quotes are removed after trimming, so "14,'a,b',MA(C,5)"
                    // splits into 14, a,b and MA(C,5).
                    if (part.Length >= 2 && (part[0] == '\'' || part[0] == '"') && part[part.Length - 1] == part[0])
                        part = part.Substring(1, part.Length - 2);
                    parts.Add(part);
                    start = i + 1;
                }
            }
            // Blank text gives no parts instead of one empty part, but "a," still gives "a" and
            // "".
            return text.Trim().Length == 0 ? new string[0] : parts.ToArray();
        }
    }
}

namespace FML
{
    /// <summary>
    /// The script handed out for a name no loaded script has: one empty line named by MSG.
    /// </summary>
    public class ERROR : JalveVel.Edge.Scripting.FormulaBase
    {
        public ERROR() => AddParam("MSG", "", "", "", JalveVel.Edge.Scripting.FormulaParamType.String);

        protected override JalveVel.Edge.Scripting.FormulaPackage Run()
            => new JalveVel.Edge.Scripting.FormulaPackage(new[] { Out(SERIES(double.NaN), ParamText("MSG")) });
    }
}
