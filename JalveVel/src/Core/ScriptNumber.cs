/*
 * Converts numbers to and from text with the invariant culture, so output always uses a point, and
 * double and float round-trip. Parsing first tries the invariant form, then falls back to reading
 * a single comma as the decimal separator. The Parse methods throw on whatever the Try methods
 * reject, and Normalize combines both to rewrite comma numbers in invariant form.
 */
using System;
using System.Globalization;

namespace JalveVel.Core
{
    // Deterministic C#/JavaScript number serialization
    public static class ScriptNumber
    {
        /// <summary>
        /// Float allows surrounding whitespace, a leading sign, a decimal point and an exponent,
        /// but no thousands separator. As a result "1,5" fails the invariant parse and reaches the
        /// comma fallback.
        /// </summary>
        private const NumberStyles Styles = NumberStyles.Float;

        public static string Format(double value) => value.ToString("R", CultureInfo.InvariantCulture);

        public static string Format(float value) => value.ToString("R", CultureInfo.InvariantCulture);

        public static string Format(decimal value) => value.ToString(CultureInfo.InvariantCulture);

        // Format any number-ish value; non-numeric objects fall back to ToString().
        public static string Format(object value)
        {
            // Double, float and decimal must be tested before IFormattable so that they get their
            // own formats. Other IFormattable values such as int use invariant formatting, and
            // null yields null.
            switch (value)
            {
                case double d: return Format(d);
                case float f: return Format(f);
                case decimal m: return Format(m);
                case IFormattable fmt: return fmt.ToString(null, CultureInfo.InvariantCulture);
                default: return value?.ToString();
            }
        }

        public static bool TryParseDouble(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();
            if (double.TryParse(text, Styles, CultureInfo.InvariantCulture, out value)) return true;
            // decimal comma: treat a single comma as the decimal separator
            return text.IndexOf(',') >= 0 && text.IndexOf('.') < 0 &&
                text.IndexOf(',') == text.LastIndexOf(',') &&
                double.TryParse(text.Replace(',', '.'), Styles, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryParseDecimal(string text, out decimal value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();
            if (decimal.TryParse(text, Styles, CultureInfo.InvariantCulture, out value)) return true;
            // This is the same fallback as TryParseDouble: "1,5" parses as 1.5, while "1,234,5"
            // (two commas) and "1.234,5" (contains a point) are rejected.
            return text.IndexOf(',') >= 0 && text.IndexOf('.') < 0 &&
                text.IndexOf(',') == text.LastIndexOf(',') &&
                decimal.TryParse(text.Replace(',', '.'), Styles, CultureInfo.InvariantCulture, out value);
        }

        // Throwing variants for code that requires a valid number
        public static double ParseDouble(string text)
        {
            if (!TryParseDouble(text, out double value))
                throw new FormatException("'" + text + "' is not a number");
            return value;
        }

        public static decimal ParseDecimal(string text)
        {
            if (!TryParseDecimal(text, out decimal value))
                throw new FormatException("'" + text + "' is not a number");
            return value;
        }

        // Normalize a numeric string: an Invariant number is returned trimmed, a decimal-comma
        // number becomes Invariant "R". Non-numeric strings pass through unchanged.
        public static string Normalize(string text)
        {
            if (text == null) return null;
            string t = text.Trim();
            if (double.TryParse(t, Styles, CultureInfo.InvariantCulture, out _)) return t;
            // Example: " 3,25 " is trimmed to "3,25", fails the invariant parse, and is returned
            // as "3.25". Text that fails both parses is returned untrimmed.
            return TryParseDouble(t, out double value) ? Format(value) : text;
        }
    }
}
