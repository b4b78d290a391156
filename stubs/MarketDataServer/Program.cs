// Stand-in for the Alpaca (data and paper-api), Schwab (market data and OAuth token), Nasdaq Data Link
// (QUOTEMEDIA/PRICES.csv) and Yahoo (v8 chart) web APIs: a local HttpListener on 127.0.0.1 answering the
// requests the JalveVel providers send, in the shapes they parse, computed from CSV bars in a folder:
//   <folder>/daily/<SYMBOL>.csv   Date,Open,High,Low,Close,Volume        (yyyy-MM-dd)
//   <folder>/minute/<SYMBOL>.csv  DateTime,Open,High,Low,Close,Volume    (yyyy-MM-dd HH:mm, US Eastern)
//   <folder>/names.csv            SYMBOL,Name   (optional)
// Usage: MarketDataServer <port> <folder> [alpacaPageSize]. Schwab's sign-in is not rebuilt: the token
// endpoint issues a token for any code or refresh token.
using System.Globalization;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;

namespace MarketDataServer;

/// <summary>
/// Main accepts each request on the listener thread and hands it to the thread pool, where Serve
/// calls Route and writes back whatever status, body and content type Route returns, turning any
/// thrown exception into a 400 JSON message. Route picks the service from the path prefix and its
/// segments, reads bars through Load on every request with no caching, and shapes them for that
/// service. Load reads one symbol's CSV, sorts it by time and, for intervals above one minute,
/// merges minute rows into buckets aligned to 09:30. The only state that requests change is the
/// issued-token set, which is guarded by a lock.
/// </summary>
public sealed class Bar { public DateTime T; public double O, H, L, C, V; }

public static class Program
{
    static string folder;
    static int pageSize = 10000;
    static readonly HashSet<string> tokens = new();
    static readonly TimeZoneInfo Eastern = FindEastern();
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static TimeZoneInfo FindEastern()
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById("America/New_York"); }
        catch (TimeZoneNotFoundException) { return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
    }

    public static void Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("usage: MarketDataServer <port> <folder> [alpacaPageSize]"); Environment.Exit(2); }
        folder = args[1];
        if (args.Length > 2) pageSize = int.Parse(args[2]);
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
        listener.Start();
        Console.WriteLine($"MarketDataServer listening on http://127.0.0.1:{args[0]}/ serving {Path.GetFullPath(folder)}");
        while (true)
        {
            var ctx = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
        }
    }

    static void Serve(HttpListenerContext ctx)
    {
        int status = 200; string body, type = "application/json";
        try { (status, body, type) = Route(ctx.Request, ctx.Request.Url.AbsolutePath.TrimEnd('/'), ctx.Request.QueryString, type); }
        catch (Exception ex) { status = 400; body = new JObject { ["message"] = ex.Message }.ToString(); }
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    static (int, string, string) Route(HttpListenerRequest req, string path, System.Collections.Specialized.NameValueCollection q, string json)
    {
        string[] seg = Uri.UnescapeDataString(path).Split('/');
        string NotFound(string sym) => new JObject { ["message"] = "symbol not found: " + sym }.ToString();
        // Alpaca: data host (/v2/stocks/...) and paper-api host (/v2/clock, /v2/assets), keys required.
        if (path.StartsWith("/v2/"))
        {
            // Any pair of non-empty key headers passes here, unlike Alpaca, which answers 401 to
            // keys it did not issue.
            if (string.IsNullOrEmpty(req.Headers["APCA-API-KEY-ID"]) || string.IsNullOrEmpty(req.Headers["APCA-API-SECRET-KEY"]))
                return (401, "{\"message\":\"unauthorized.\"}", json);
            if (path == "/v2/clock") return (200, Clock().ToString(), json);
            if (path == "/v2/stocks/snapshots")
            {
                var snaps = new JObject();
                foreach (var sym in q["symbols"].Split(','))
                    if (LastBars(sym) is var (d, m) && d != null)
                        snaps[sym] = new JObject { ["latestTrade"] = new JObject { ["t"] = Iso(m?.T ?? d.T.AddHours(16)), ["p"] = m?.C ?? d.C }, ["dailyBar"] = AlpacaBar(d) };
                return (200, snaps.ToString(), json);
            }
            if (seg.Length == 4 && seg[2] == "assets")
                return Exists(seg[3]) ? (200, new JObject { ["symbol"] = seg[3], ["name"] = NameOf(seg[3]) }.ToString(), json) : (404, NotFound(seg[3]), json);
            if (seg.Length == 5 && seg[2] == "stocks" && seg[4] == "bars")
            {
                string sym = seg[3], tf = q["timeframe"];
                var bars = Load(sym, tf.EndsWith("Day") ? 0 : int.Parse(tf.Substring(0, tf.Length - (tf.EndsWith("Min") ? 3 : 4))) * (tf.EndsWith("Hour") ? 60 : 1));
                if (bars == null) return (404, NotFound(sym), json);
                DateTime start = Utc(q["start"]), end = Utc(q["end"]);
                var inRange = bars.Where(b => ToUtc(b.T) >= start && ToUtc(b.T) <= end).ToList();
                int offset = q["page_token"] == null ? 0 : int.Parse(q["page_token"]);
                int size = Math.Min(pageSize, int.Parse(q["limit"] ?? "1000"));
                var page = inRange.Skip(offset).Take(size).ToList();
                string next = offset + size < inRange.Count ? (offset + size).ToString() : null;
                return (200, new JObject { ["bars"] = new JArray(page.Select(AlpacaBar)), ["symbol"] = sym, ["next_page_token"] = next }.ToString(), json);
            }
        }
        // Schwab: OAuth token stand-in, then market data with a bearer token this server issued.
        if (path == "/v1/oauth/token")
        {
            var form = HttpUtility.ParseQueryString(new StreamReader(req.InputStream).ReadToEnd());
            string access = Guid.NewGuid().ToString("N");
            lock (tokens) tokens.Add(access);
            var tok = new JObject { ["access_token"] = access, ["expires_in"] = 1800, ["token_type"] = "Bearer", ["scope"] = "api" };
            if (form["grant_type"] == "authorization_code") tok["refresh_token"] = Guid.NewGuid().ToString("N");
            return (200, tok.ToString(), json);
        }
        if (path.StartsWith("/marketdata/v1/"))
        {
            string bearer = (req.Headers["Authorization"] ?? "").Replace("Bearer ", "");
            // Issued tokens stay valid for as long as the process runs, because expires_in is
            // reported as 1800 but never checked, whereas Schwab access tokens stop working once
            // they expire.
            lock (tokens) if (!tokens.Contains(bearer)) return (401, "{\"error\":\"invalid_token\"}", json);
            if (seg[3] == "quotes")
            {
                var quotes = new JObject();
                foreach (var sym in q["symbols"].Split(','))
                    if (LastBars(SchwabToFile(sym)) is var (d, m) && d != null)
                    {
                        var last = m ?? new Bar { T = d.T.AddHours(16), C = d.C };
                        long tt = ToUnixMs(last.T);
                        quotes[sym] = new JObject
                        {
                            ["quote"] = new JObject { ["lastPrice"] = last.C, ["openPrice"] = d.O, ["highPrice"] = d.H, ["lowPrice"] = d.L, ["totalVolume"] = d.V, ["tradeTime"] = tt },
                            ["regular"] = new JObject { ["regularMarketLastPrice"] = last.C, ["regularMarketTradeTime"] = tt },
                            ["reference"] = new JObject { ["description"] = NameOf(SchwabToFile(sym)) },
                        };
                    }
                return (200, quotes.ToString(), json);
            }
            if (seg[3] == "pricehistory")
            {
                string sym = q["symbol"];
                var bars = Load(SchwabToFile(sym), q["frequencyType"] == "daily" ? 0 : int.Parse(q["frequency"]));
                if (bars == null) return (404, NotFound(sym), json);
                long from = long.Parse(q["startDate"]), to = long.Parse(q["endDate"]);
                bool ext = q["needExtendedHoursData"] == "true" || q["frequencyType"] == "daily";
                var candles = bars.Where(b => ToUnixMs(b.T) >= from && ToUnixMs(b.T) <= to && (ext || Regular(b.T)))
                    .Select(b => new JObject { ["datetime"] = ToUnixMs(b.T), ["open"] = b.O, ["high"] = b.H, ["low"] = b.L, ["close"] = b.C, ["volume"] = b.V });
                var arr = new JArray(candles);
                return (200, new JObject { ["candles"] = arr, ["symbol"] = sym, ["empty"] = arr.Count == 0 }.ToString(), json);
            }
        }
        // Nasdaq Data Link: QUOTEMEDIA/PRICES datatable as CSV, newest first.
        if (path == "/api/v3/datatables/QUOTEMEDIA/PRICES.csv")
        {
            string sym = q["ticker"];
            var bars = Load(sym, 0);
            if (bars == null) return (404, NotFound(sym), json);
            DateTime gte = DateTime.Parse(q["date.gte"], Inv), lte = DateTime.Parse(q["date.lte"], Inv);
            // The requested qopts.columns text is only echoed as the header line, and every row
            // holds date, open, high, low, close and volume in that order whatever columns were
            // asked for, unlike Nasdaq Data Link, which returns the columns named.
            var csv = new StringBuilder(q["qopts.columns"] + "\n");
            foreach (var b in bars.Where(b => b.T >= gte && b.T <= lte).Reverse())
                csv.Append(string.Format(Inv, "{0:yyyy-MM-dd},{1},{2},{3},{4},{5}\n", b.T, b.O, b.H, b.L, b.C, b.V));
            return (200, csv.ToString(), "text/csv");
        }
        // Yahoo: v8 chart endpoint; daily bars stamped at the 09:30 open, intraday at bar start.
        if (seg.Length == 5 && seg[1] == "v8" && seg[3] == "chart")
        {
            string sym = seg[4], iv = q["interval"];
            int minutes = iv.EndsWith("d") ? 0 : int.Parse(iv.TrimEnd('m', 'h')) * (iv.EndsWith("h") ? 60 : 1);
            var bars = Load(sym, minutes);
            if (bars == null)
                return (404, new JObject { ["chart"] = new JObject { ["result"] = null, ["error"] = new JObject { ["code"] = "Not Found", ["description"] = "No data found, symbol may be delisted" } } }.ToString(), json);
            long p1 = long.Parse(q["period1"]), p2 = long.Parse(q["period2"]);
            bool ext = q["includePrePost"] == "true" || minutes == 0;
            var sel = bars.Where(b => Unix(b, minutes) >= p1 && Unix(b, minutes) < p2 && (ext || Regular(b.T))).ToList();
            var quote = new JObject
            {
                ["open"] = new JArray(sel.Select(b => b.O)), ["high"] = new JArray(sel.Select(b => b.H)), ["low"] = new JArray(sel.Select(b => b.L)),
                ["close"] = new JArray(sel.Select(b => b.C)), ["volume"] = new JArray(sel.Select(b => b.V)),
            };
            var result = new JObject
            {
                ["meta"] = new JObject { ["symbol"] = sym, ["longName"] = NameOf(sym), ["exchangeTimezoneName"] = "America/New_York", ["dataGranularity"] = iv },
                ["timestamp"] = new JArray(sel.Select(b => Unix(b, minutes))),
                ["indicators"] = new JObject { ["quote"] = new JArray(quote) },
            };
            return (200, new JObject { ["chart"] = new JObject { ["result"] = new JArray(result), ["error"] = null } }.ToString(), json);
        }
        return (404, "{\"message\":\"not found\"}", json);
    }

    /// <summary>Bars for a symbol: daily (minutes 0) or minute bars aggregated to n-minute buckets
    /// counted from the 09:30 open. Null when the folder has no file for the symbol.</summary>
    public static List<Bar> Load(string sym, int minutes)
    {
        string file = Path.Combine(folder, minutes == 0 ? "daily" : "minute", sym + ".csv");
        if (!File.Exists(file)) return null;
        var raw = new List<Bar>();
        foreach (var line in File.ReadAllLines(file))
        {
            var f = line.Split(',');
            if (f.Length < 6 || !DateTime.TryParse(f[0], Inv, DateTimeStyles.None, out var t)) continue;
            raw.Add(new Bar { T = t, O = ParseDouble(f[1]), H = ParseDouble(f[2]), L = ParseDouble(f[3]), C = ParseDouble(f[4]), V = ParseDouble(f[5]) });
        }
        raw.Sort((a, b) => a.T.CompareTo(b.T));
        if (minutes <= 1) return raw;
        var result = new List<Bar>();
        foreach (var b in raw)
        {
            var start = b.T.Date.AddMinutes(570 + minutes * Math.Floor((b.T.TimeOfDay.TotalMinutes - 570) / minutes));
            var cur = result.Count > 0 && result[^1].T == start ? result[^1] : null;
            if (cur == null) result.Add(new Bar { T = start, O = b.O, H = b.H, L = b.L, C = b.C, V = b.V });
            else { cur.H = Math.Max(cur.H, b.H); cur.L = Math.Min(cur.L, b.L); cur.C = b.C; cur.V += b.V; }
        }
        return result;
    }

    static (Bar, Bar) LastBars(string sym) => (Load(sym, 0)?.LastOrDefault(), Load(sym, 1)?.LastOrDefault());
    static bool Exists(string sym) => Load(sym, 0) != null || Load(sym, 1) != null;
    static string SchwabToFile(string sym) => sym.StartsWith("$") ? "^" + sym.Substring(1) : sym.Replace('/', '.');
    static bool Regular(DateTime et) => et.TimeOfDay >= new TimeSpan(9, 30, 0) && et.TimeOfDay < new TimeSpan(16, 0, 0);
    static double ParseDouble(string text) => double.Parse(text, Inv);
    static DateTime ToUtc(DateTime et) => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(et, DateTimeKind.Unspecified), Eastern);
    static DateTime Utc(string iso) => DateTime.Parse(iso, Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    static string Iso(DateTime et) => ToUtc(et).ToString("yyyy-MM-ddTHH:mm:ssZ", Inv);
    static long ToUnixMs(DateTime et) => new DateTimeOffset(ToUtc(et)).ToUnixTimeMilliseconds();
    static long Unix(Bar b, int minutes) => new DateTimeOffset(ToUtc(minutes == 0 ? b.T.Date.AddHours(9.5) : b.T)).ToUnixTimeSeconds();
    /// <summary>
    /// The trade count n is always 0, and vw is the typical price (high+low+close)/3 rather than
    /// the volume-weighted average trade price that Alpaca reports.
    /// </summary>
    static JObject AlpacaBar(Bar b) => new() { ["t"] = Iso(b.T), ["o"] = b.O, ["h"] = b.H, ["l"] = b.L, ["c"] = b.C, ["v"] = b.V, ["n"] = 0, ["vw"] = (b.H + b.L + b.C) / 3 };

    static string NameOf(string sym)
    {
        string file = Path.Combine(folder, "names.csv");
        var hit = File.Exists(file) ? File.ReadAllLines(file).Select(l => l.Split(new[] { ',' }, 2)).FirstOrDefault(f => f.Length == 2 && string.Equals(f[0], sym, StringComparison.OrdinalIgnoreCase)) : null;
        return hit?[1].Trim() ?? sym;
    }

    /// <summary>Session state from the machine's clock: weekdays 09:30-16:00 US Eastern, holidays not known.</summary>
    static JObject Clock()
    {
        var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Eastern);
        bool Weekday(DateTime d) => d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday;
        bool open = Weekday(now) && Regular(now);
        var nextOpen = now.Date.AddHours(9.5);
        while (nextOpen <= now || !Weekday(nextOpen)) nextOpen = nextOpen.AddDays(1);
        var nextClose = now.Date.AddHours(16);
        while (nextClose <= now || !Weekday(nextClose)) nextClose = nextClose.AddDays(1);
        string Off(DateTime et) => new DateTimeOffset(et, Eastern.GetUtcOffset(et)).ToString("yyyy-MM-ddTHH:mm:sszzz", Inv);
        return new JObject { ["timestamp"] = Off(now), ["is_open"] = open, ["next_open"] = Off(nextOpen), ["next_close"] = Off(nextClose) };
    }
}
