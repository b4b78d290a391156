using System;

namespace JalveVel.Edge
{
    /// <summary>
    /// Not inherited, so a derived script class must declare its own placement.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class PanePlacementAttribute : Attribute
    {
        /// <summary>
        /// True renders on the shared price pane (main chart); false uses own sub pane.
        /// </summary>
        public bool Overlay { get; set; }
    }

    /// <summary>
    /// Friendly parser (not a enforced file contract). Unrecognized tokens fall
    /// through to the consuming site's existing own-pane default.
    /// </summary>
    public static class PanePlacement
    {
        /// <returns>true if token was recognized and <paramref name="overlay"/> set.</returns>
        public static bool TryParse(string token, out bool overlay)
        {
            // Null, blank and lower-case tokens are accepted; null is treated as empty and so is
            // unrecognized.
            string normalized = (token ?? string.Empty).Trim().ToUpperInvariant();
            switch (normalized)
            {
                case "MAIN":
                case "PRICE":
                case "OVERLAY":
                    overlay = true;
                    return true;
                case "SUB":
                case "OWN":
                case "SEPARATE":
                    overlay = false;
                    return true;
                default:
                    // Overlay is set to false on failure too, which is only a value to satisfy the
                    // out parameter.
                    overlay = false;
                    return false;
            }
        }
    }

    /// <summary>
    /// Declared by premium (Business Edition) add-in scripts. Host code may read it
    /// when deciding whether to load/hide premium scripts.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class PremiumScriptAttribute : Attribute
    {
    }

    /// <summary>
    /// Implemented by candle-selector and other scripts that shift reads on a bar
    /// strip (<c>Date[0]</c> = open of bar <c>t+1</c>). Scanner reserves extra
    /// bars for bar <c>t+1</c> OHLCV on charts, but <b>not</b> on
    /// early-exit scans.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class RequiresFutureBarsAttribute : Attribute
    {
        /// <summary>
        /// Fallback candle count for chart reserve when <c>ReservedFutureBars()</c>
        /// returns 0 (file-loaded candle with no embedded lists, etc.).
        /// </summary>
        public int DefaultBars { get; set; }
    }

    /// <summary>
    /// Declares which selector entry methods a selector overrides so the runtime can skip
    /// building/dispatching over no-op sites. Selectors that don't declare the attribute
    /// fall back to historical behavior (treated as overriding both methods).
    ///
    /// As of the C#-selector EBNF reduction, the open-side declaration is the same
    /// HasEntryEvents flag used by the rank-selector family: the runtime calls
    /// <c>SelectEvents(FormulaData data, double dt)</c> on any selector with
    /// <c>HasEntryEvents = true</c> (rank or candle), and <c>SelectTrades(FormulaData,
    /// trades, resultView)</c> on any selector with <c>HasExitEvents = true</c>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class ScriptEventsAttribute : Attribute
    {
        public bool HasEntryEvents { get; set; }
        public bool HasExitEvents { get; set; }
    }

    /// <summary>
    /// Declares a selector script's data-scope range as a single comparator-bound expression:
    /// a comparator (==, &lt;, &lt;=, &gt;, &gt;=) followed by an enum value from the
    /// <c>DataCycleBase</c> family (INTRADAY, EOD, MINUTE, HOUR, DAY, WEEK, MONTH, QUARTER,
    /// YEAR). The string form mirrors <c>DataFrequency</c> at the data-scope level — a
    /// bare enum token (e.g. <c>EOD</c>) is shorthand for &gt;= (inclusive lower bound).
    /// Gates which <see cref="JalveVel.Edge.Scripting.DataProvider.DataCycle"/> the selector
    /// contributes events to.
    ///
    /// <para>When both this attribute and <see cref="ScriptEventsAttribute"/> are absent, the
    /// selector inherits the full data scope (previous behavior). The chart (info-display)
    /// path always allows; only the selector / scan path applies the filter.</para>
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class TimeframesAttribute : Attribute
    {
        /// <summary>
        /// Canonical format: "[comparator ]ENUM", e.g. ">= DAY", "&gt; MINUTE", "HOUR".
        /// A bare enum token defaults to the inclusive comparator (==). Enum values match
        /// the JalveVel.Edge.Scripting.DataProvider.DataCycleBase family.
        /// </summary>
        public string Expression { get; set; }
    }

    /// <summary>
    /// Parses/evaluates <see cref="TimeframesAttribute.Expression"/> against a runtime
    /// <see cref="JalveVel.Edge.Scripting.DataProvider.DataCycle"/>. Invalid expressions
    /// collapse to "allow" so a malformed declaration never silently disables runs.
    /// </summary>
    public static class TimeframeRange
    {
        /// <summary>True when the cycle satisfies the expression. Always true if expression is null/empty/invalid.</summary>
        public static bool Allows(string expression, JalveVel.Edge.Scripting.DataProvider.DataCycle cycle)
        {
            // A null cycle always passes, so callers without a cycle are never filtered.
            if (cycle == null) return true;
            string op;
            JalveVel.Edge.Scripting.DataProvider.DataCycleBase bound;
            if (!TryParse(expression, out op, out bound)) return true;
            // Comparisons use the enum's numeric order, so the DataCycleBase members must stay
            // declared from shortest to longest cycle for >, < and the rest to mean coarser or
            // finer.
            int cycleRank = (int)cycle.CycleBase;
            int boundRank = (int)bound;
            switch (op)
            {
                case ">": return cycleRank > boundRank;
                case ">=": return cycleRank >= boundRank;
                case "<": return cycleRank < boundRank;
                case "<=": return cycleRank <= boundRank;
                // Any other operator, including one from a bare token, compares for equality.
                default: /* == */ return cycleRank == boundRank;
            }
        }

        /// <summary>True if the expression parses cleanly into a (comparator, DataCycleBase) pair.</summary>
        public static bool IsValidExpression(string expression)
        {
            string op;
            JalveVel.Edge.Scripting.DataProvider.DataCycleBase bound;
            return TryParse(expression, out op, out bound);
        }

        /// <summary>
        /// Grammar: ([comparator] WS)? ENUM. Comparator ∈ {==, =, &lt;, &lt;=, &gt;, &gt;=};
        /// default comparator when omitted is == since a bare enum is shorthand for the
        /// inclusive boundary. ENUM ∈ DataCycleBase (INTRADAY, EOD, MINUTE, HOUR, DAY,
        /// WEEK, MONTH, QUARTER, YEAR).
        /// </summary>
        private static bool TryParse(string expression,
            out string op,
            out JalveVel.Edge.Scripting.DataProvider.DataCycleBase bound)
        {
            // Defaults apply whenever parsing fails, but callers then ignore op and bound.
            op = "==";
            bound = JalveVel.Edge.Scripting.DataProvider.DataCycleBase.DAY;
            string s = (expression ?? string.Empty).Trim().ToUpperInvariant();
            if (s.Length == 0) return false;

            // Friendly enum-only shortcuts: INTRADAY ≡ "<DAY", EOD ≡ ">=DAY". Both
            // straddle a multi-enum range and don't fit cleanly into a comparator+enum
            // grammar, so accept them as bare tokens for ergonomics.
            if (s == "INTRADAY") { op = "<"; return true; }
            // These shortcuts are checked before the regex, so they need no comparator and take a
            // DAY bound from the default.
            if (s == "EOD")      { op = ">="; return true; }

            // grammar: [comparator ] ENUM
            var match = System.Text.RegularExpressions.Regex.Match(
                s, @"^(>=|<=|==|=|>|<)?\s*([A-Z]+)$");
            if (!match.Success) return false;

            // A single "=" is kept as the default "==", so "= DAY" and "== DAY" mean the same.
            if (match.Groups[1].Success && match.Groups[1].Value != "=")
                op = match.Groups[1].Value;

            // INTRADAY and EOD only count as bare tokens; with a comparator such as ">= EOD" they
            // fall to default and the expression is invalid.
            switch (match.Groups[2].Value)
            {
                case "MIN": case "MINUTE":  bound = JalveVel.Edge.Scripting.DataProvider.DataCycleBase.MINUTE;  return true;
                case "HOUR": case "H":      bound = JalveVel.Edge.Scripting.DataProvider.DataCycleBase.HOUR;    return true;
                case "DAY": case "DAILY": case "D":
                                            bound = JalveVel.Edge.Scripting.DataProvider.DataCycleBase.DAY;     return true;
                case "WEEKLY": case "WEEK": case "W":
                                            bound = JalveVel.Edge.Scripting.DataProvider.DataCycleBase.WEEK;    return true;
                case "MONTH": case "MONTHLY": case "M":
                                            bound = JalveVel.Edge.Scripting.DataProvider.DataCycleBase.MONTH;   return true;
                case "QUARTER": case "QUARTERLY": case "Q":
                                            bound = JalveVel.Edge.Scripting.DataProvider.DataCycleBase.QUARTER; return true;
                case "YEARLY": case "YEAR": case "Y":
                                            bound = JalveVel.Edge.Scripting.DataProvider.DataCycleBase.YEAR;    return true;
                default: return false;
            }
        }
    }
}
