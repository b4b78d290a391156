/*
 * Holds one dated OHLC bar with volume, a CSV form of that bar, and a named list of bars that can
 * be sorted by date.
 */
namespace JalveVel.Edge.DataProviders
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using JalveVel.Core;

    public sealed class PriceData
    {
        public static string HeaderCsv = "Date,Open,High,Low,Close";

        public DateTime Date;

        public double Open;
        public double High;
        public double Low;
        public double Close;
        public double Vol;

        /// <summary>
        /// Writes the five HeaderCsv columns and leaves out Vol. Prices are rounded to two places,
        /// so 12.3456 becomes 12.35, and the date uses the invariant month/day/year pattern.
        /// </summary>
        public string GetAsCsv()
        {
            // The date uses the invariant culture's short format, and the numbers use the invariant
            // culture's decimal separator, so they do not clash with comma separators.
            string s = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4}",
                Date.ToString("d", CultureInfo.InvariantCulture),
                Math.Round(Open, 2),
                Math.Round(High, 2),
                Math.Round(Low, 2),
                Math.Round(Close, 2));

            return s;
        }
    }

    public sealed class PriceDataCollection : List<PriceData>
    {
        public string Name { get; set; }

        public PriceDataCollection() { }
        public PriceDataCollection(int capacity) : base(capacity) { }
        public PriceDataCollection(System.Collections.Generic.IEnumerable<PriceData> col) : base(col) { }

        /// <summary>
        /// Sorts in place, oldest first. List.Sort is not stable, so bars that share a date may
        /// change order.
        /// </summary>
        public void SortByDate()
        {
            this.Sort((x, y) => x.Date.CompareTo(y.Date));
        }
    }
}
