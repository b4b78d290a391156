// Stands in for the Norgate Data Updater API (NorgateData.DataAccess): securities, watchlists, bars and
// fundamentals served from files in the install folder's data\ beside bin\ (this assembly):
//   data/prices/<SYMBOL>.csv      Date,Open,High,Low,Close,Volume   (the same bars for every adjustment type)
//   data/securities.csv           SYMBOL,Name
//   data/watchlists/<Name>.txt    one symbol a line
//   data/indices/<Name>.txt       current constituents, one symbol a line
//   data/fundamentals.csv         SYMBOL,Field,Value,yyyy-MM-dd
using System.Globalization;

namespace NorgateData
{
    internal static class NamespaceAnchor { }
}

namespace NorgateData.DataAccess.Core
{
    internal static class NamespaceAnchor { }
}

namespace NorgateData.DataAccess
{
    public enum AdjustmentType { None, Capital, CapitalSpecial, TotalReturn }

    public enum PaddingType { None, Reserved1, Reserved2, AllMarketDays, AllWeekDays, AllCalendarDays }

    public sealed class OperationResult
    {
        public static readonly OperationResult Success = new(null);
        public OperationResult(string errorMessage) => ErrorMessage = errorMessage;
        public string ErrorMessage { get; }
        public bool IsSuccess() => ReferenceEquals(this, Success);
    }

    public sealed class PriceRecord
    {
        public DateTime Date { get; set; }
        public double Open { get; set; }
        public double High { get; set; }
        public double Low { get; set; }
        public double Close { get; set; }
        public double Volume { get; set; }
    }

    public sealed class TimeSeriesRecord
    {
        public DateTime Date { get; set; }
        public double Value { get; set; }
    }

    public sealed class Security
    {
        public string Symbol { get; set; }
        public string Name { get; set; }
    }

    public sealed class SecurityList : List<Security> { }

    public sealed class Watchlist
    {
        internal List<string> Symbols = new();
        public string Name { get; internal set; }
        public int ConstituentCount => Symbols.Count;

        public OperationResult GetSecurityList(out SecurityList securities)
        {
            securities = new SecurityList();
            securities.AddRange(Symbols.Select(s => new Security { Symbol = s, Name = Api.GetSecurityName(s).Item2 }));
            return OperationResult.Success;
        }
    }

    public static class Api
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static string Data => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Api).Assembly.Location.Replace('\\', '/')), "..", "data"));
        static OperationResult NotFound(string what) => new(what + " not found");

        public static DateTime LastDatabaseUpdateTime =>
            Directory.Exists(Data) ? Directory.GetFiles(Data, "*", SearchOption.AllDirectories).Select(File.GetLastWriteTime).DefaultIfEmpty().Max() : default;

        public static (OperationResult, List<PriceRecord>) GetData(string symbol, DateTime from, DateTime to, PaddingType padding,
            AdjustmentType adjustment, int limit, string frequency, bool flag1, bool flag2)
        {
            var bars = ReadBars(symbol);
            if (bars == null) return (NotFound("Security " + symbol), null);
            if (to == default) to = DateTime.MaxValue;
            // AllMarketDays pads every weekday here, holidays included, the same as AllWeekDays;
            // Norgate pads it only to the exchange's trading days.
            if (padding is PaddingType.AllWeekDays or PaddingType.AllMarketDays or PaddingType.AllCalendarDays && bars.Count > 0)
            {
                var padded = new List<PriceRecord>();
                var byDate = bars.ToDictionary(b => b.Date);
                for (var d = bars[0].Date; d <= bars[^1].Date; d = d.AddDays(1))
                {
                    if (byDate.TryGetValue(d, out var bar)) padded.Add(bar);
                    else if (padding == PaddingType.AllCalendarDays || (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday))
                    {
                        double c = padded[^1].Close;
                        padded.Add(new PriceRecord { Date = d, Open = c, High = c, Low = c, Close = c });
                    }
                }
                bars = padded;
            }
            bars = bars.Where(b => b.Date >= from.Date && b.Date <= to).ToList();
            if (limit > 0 && bars.Count > limit) bars.RemoveRange(0, bars.Count - limit);
            return (OperationResult.Success, bars);
        }

        public static (OperationResult, string) GetSecurityName(string symbol)
        {
            var row = Rows("securities.csv").FirstOrDefault(r => Same(r[0], symbol));
            return row != null ? (OperationResult.Success, row.ElementAtOrDefault(1) ?? "") : (NotFound("Security " + symbol), null);
        }

        public static (OperationResult, double?, DateTime?) GetFundamentals(string symbol, string field)
        {
            var row = Rows("fundamentals.csv").FirstOrDefault(r => r.Length >= 4 && Same(r[0], symbol) && Same(r[1], field));
            if (row == null) return (NotFound("Field " + field + " for " + symbol), null, null);
            return (OperationResult.Success, double.Parse(row[2], Inv), DateTime.Parse(row[3], Inv));
        }

        public static (OperationResult, List<Watchlist>) GetAllWatchlists() =>
            (OperationResult.Success, Names("watchlists").Select(n => GetWatchlist(n).Item2).ToList());

        public static (OperationResult, Watchlist) GetWatchlist(string name)
        {
            string file = Path.Combine(Data, "watchlists", name + ".txt");
            if (!File.Exists(file)) return (NotFound("Watchlist " + name), null);
            return (OperationResult.Success, new Watchlist { Name = name, Symbols = Lines(file) });
        }

        public static (OperationResult, List<string>) GetAvailableIndexConstituentNames() => (OperationResult.Success, Names("indices"));

        /// <summary>1 on each of the symbol's bar dates while it is a constituent (the index file lists current members), else 0.</summary>
        public static (OperationResult, List<TimeSeriesRecord>) GetIndexConstituentTimeSeries(string symbol, string indexName, DateTime from, DateTime to, PaddingType padding, int limit)
        {
            string file = Path.Combine(Data, "indices", indexName + ".txt");
            if (!File.Exists(file)) return (NotFound("Index " + indexName), null);
            // Membership is one value for every date, taken from today's list, so a current member
            // reads 1 even before it joined; Norgate gives the membership as of each date.
            bool member = Lines(file).Any(s => Same(s, symbol));
            return Series(symbol, from, to, padding, limit, member ? 1 : 0);
        }

        /// <summary>1 on each of the symbol's bar dates: every security with prices here is listed.</summary>
        public static (OperationResult, List<TimeSeriesRecord>) GetMajorExchangeListedTimeSeries(string symbol, DateTime from, DateTime to, PaddingType padding, int limit) =>
            Series(symbol, from, to, padding, limit, 1);

        static (OperationResult, List<TimeSeriesRecord>) Series(string symbol, DateTime from, DateTime to, PaddingType padding, int limit, double value)
        {
            var (result, bars) = GetData(symbol, from, to, padding, AdjustmentType.None, limit, "D", false, false);
            return (result, bars?.Select(b => new TimeSeriesRecord { Date = b.Date, Value = value }).ToList());
        }

        static List<PriceRecord> ReadBars(string symbol)
        {
            string file = Path.Combine(Data, "prices", symbol + ".csv");
            if (!File.Exists(file)) return null;
            var bars = new List<PriceRecord>();
            foreach (var f in File.ReadAllLines(file).Select(l => l.Split(',')))
                if (f.Length >= 6 && DateTime.TryParse(f[0], Inv, DateTimeStyles.None, out var d))
                    bars.Add(new PriceRecord { Date = d.Date, Open = ParseNumber(f[1]), High = ParseNumber(f[2]), Low = ParseNumber(f[3]), Close = ParseNumber(f[4]), Volume = ParseNumber(f[5]) });
            return bars.OrderBy(b => b.Date).ToList();
        }

        static double ParseNumber(string text) => double.Parse(text, Inv);
        static bool Same(string a, string b) => string.Equals(a.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
        static List<string> Lines(string file) => File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        static IEnumerable<string[]> Rows(string name) =>
            File.Exists(Path.Combine(Data, name)) ? File.ReadAllLines(Path.Combine(Data, name)).Select(l => l.Split(',')) : Enumerable.Empty<string[]>();
        static List<string> Names(string dir) =>
            Directory.Exists(Path.Combine(Data, dir)) ? Directory.GetFiles(Path.Combine(Data, dir), "*.txt").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n).ToList() : new List<string>();
    }
}
