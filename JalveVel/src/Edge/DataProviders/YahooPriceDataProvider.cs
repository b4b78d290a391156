using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using JalveVel.Edge.Scripting.DataProvider;
using Newtonsoft.Json.Linq;
using Serilog;
using static JalveVel.Core.DateTimeHelpers;

namespace JalveVel.Edge.DataProviders;

/// <summary>
/// Free US daily and intraday bars from Yahoo Finance's chart endpoint; no key needed, so it is the
/// default provider when no JalveVel data files are present.
///
///   GET https://query1.finance.yahoo.com/v8/finance/chart/{symbol}
///     ?period1=&amp;period2=   (epoch seconds UTC) &amp;interval=1d|1m|2m|5m|15m|30m|60m &amp;includePrePost=
///     -&gt; { "chart": { "result": [ { "meta": { "longName", "shortName" }, "timestamp": [s],
///            "indicators": { "quote": [ { "open":[], "high":[], "low":[], "close":[], "volume":[] } ] } } ],
///          "error": { "code", "description" } | null } }
///
/// YAHOO_HOST_URL (scheme and host) replaces https://query1.finance.yahoo.com. Bars are stamped in
/// US/Eastern exchange time; a null in the arrays is a bar Yahoo has no prices for and is skipped.
/// </summary>
public sealed class YahooPriceDataProvider : PriceDataProvider
{
    public const string GlobalName = "Yahoo";

    private static readonly TimeZoneInfo ExchangeTz = EasternTimeZone;

    // cycle -> (Yahoo interval, the furthest back Yahoo serves it in days).
    private static readonly Dictionary<string, (string Interval, int MaxDays)> IntradayIntervals =
        new(StringComparer.OrdinalIgnoreCase)
        {
            { "MINUTE1",  ("1m",  7) },
            { "MINUTE2",  ("2m",  60) },
            { "MINUTE5",  ("5m",  60) },
            { "MINUTE15", ("15m", 60) },
            { "MINUTE30", ("30m", 60) },
            { "MINUTE60", ("60m", 730) },
            { "HOUR1",    ("60m", 730) },
        };

    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static int _httpSeq;

    // Why the last fetch for a symbol returned nothing; removed when bars come back.
    private static readonly ConcurrentDictionary<string, string> _lastFailure = new(StringComparer.OrdinalIgnoreCase);

    public YahooPriceDataProvider()
    {
        Name = GlobalName;
        DisplayName = "Yahoo Finance";
        Description = "Free online data from Yahoo Finance (daily and intraday)";
    }

    internal override DataManagerBase DataManager => new PriceDataProviderDataManager(this);

    public override bool IsAvailable() => true;
    public override bool IsConfigurable() => false;
    public override bool IsRestricted() => false;
    public override bool ProvidesSymbolLists() => false;
    public override List<SymbolInfo> GetAllSymbols() => new();
    public override PriceDataCollection GetPrices(string symbol) => new();
    public override bool SupportsIntraday => true;

    public override string DescribeLastFailure(string symbol) =>
        symbol != null && _lastFailure.TryGetValue(symbol, out string why) ? why : null;

    /// <summary>Yahoo writes share classes with '-' (BRK.B and BRK/B are BRK-B); indices keep their '^'.</summary>
    private static string ToYahooSymbol(string symbol) =>
        string.IsNullOrWhiteSpace(symbol) ? null : symbol.Trim().Replace('.', '-').Replace('/', '-');

    private static long ToEpoch(DateTime exchangeWallClock) =>
        new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(exchangeWallClock, DateTimeKind.Unspecified), ExchangeTz)).ToUnixTimeSeconds();

    /// <summary>Daily bars within [from, to] by date, keeping the last <paramref name="limit"/>; default dates and a negative limit mean no bound.</summary>
    public override PriceDataCollection GetPrices(string symbol, DateTime from, DateTime to, int limit)
    {
        long period1 = from == default ? 0 : ToEpoch(from.Date);
        long period2 = to == default || to.Date >= DateTime.MaxValue.Date ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() : ToEpoch(to.Date.AddDays(1));
        return TrimToLimit(Fetch(symbol, "1d", period1, period2, false, daily: true), limit);
    }

    /// <summary>Intraday bars in Yahoo's native intervals, the start clamped to how far back Yahoo serves the interval.</summary>
    public override PriceDataCollection GetPrices(string symbol, DateTime from, DateTime to, int limit, DataCycle fetchCycle,
        bool includePrePost = false)
    {
        if (fetchCycle == null || !fetchCycle.IsIntraday)
        {
            return GetPrices(symbol, from, to, limit);
        }

        if (!IntradayIntervals.TryGetValue(fetchCycle.ToString(), out var spec))
        {
            throw new NotSupportedException($"Yahoo does not serve {fetchCycle} bars natively; fetch a native divisor cycle and resample.");
        }

        long earliest = DateTimeOffset.UtcNow.AddDays(-spec.MaxDays).ToUnixTimeSeconds();
        long period1 = from == default ? earliest : Math.Max(earliest, ToEpoch(from));
        bool openEnded = to == default || to.Date >= DateTime.MaxValue.Date;
        long period2 = openEnded ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() : ToEpoch(to.TimeOfDay == TimeSpan.Zero ? to.Date.AddDays(1) : to);
        return TrimToLimit(Fetch(symbol, spec.Interval, period1, period2, includePrePost, daily: false), limit);
    }

    private static PriceDataCollection TrimToLimit(PriceDataCollection bars, int limit)
    {
        if (limit >= 0 && bars.Count > limit)
        {
            bars.RemoveRange(0, bars.Count - limit);
        }

        return bars;
    }

    private static PriceDataCollection Fetch(string symbol, string interval, long period1, long period2, bool includePrePost, bool daily)
    {
        var result = new PriceDataCollection { Name = symbol };
        string yahooSymbol = ToYahooSymbol(symbol);
        if (yahooSymbol == null || period2 <= period1)
        {
            return result;
        }

        string host = Environment.GetEnvironmentVariable("YAHOO_HOST_URL") ?? "https://query1.finance.yahoo.com";
        string url = $"{host}/v8/finance/chart/{Uri.EscapeDataString(yahooSymbol)}?period1={period1}&period2={period2}" +
                     $"&interval={interval}&includePrePost={(includePrePost ? "true" : "false")}";
        int seq = Interlocked.Increment(ref _httpSeq);
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Yahoo refuses requests that carry no browser-like user agent.
            request.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0");
            using HttpResponseMessage response = _http.Send(request);
            string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            JToken chart = JObject.Parse(body)["chart"];
            JToken data = chart?["result"]?.Type == JTokenType.Array ? chart["result"][0] : null;
            if (!response.IsSuccessStatusCode || data == null)
            {
                string why = (string)chart?["error"]?["description"] ?? $"HTTP {(int)response.StatusCode}";
                _lastFailure[symbol] = $"Yahoo has no {interval} bars for {symbol}: {why}";
                Log.Debug("Yahoo HTTP #{Seq}: {Status} in {Ms:N0} ms ({Why}) — {Url}", seq, (int)response.StatusCode, sw.Elapsed.TotalMilliseconds, why, url);
                return result;
            }

            JArray stamps = data["timestamp"] as JArray ?? new JArray();
            JToken quote = data["indicators"]?["quote"]?[0];
            for (int i = 0; i < stamps.Count; i++)
            {
                double? open = (double?)quote?["open"]?[i], high = (double?)quote?["high"]?[i], low = (double?)quote?["low"]?[i], close = (double?)quote?["close"]?[i];
                if (open == null || high == null || low == null || close == null)
                {
                    continue;
                }

                DateTime stamp = TimeZoneInfo.ConvertTimeFromUtc(DateTimeOffset.FromUnixTimeSeconds((long)stamps[i]).UtcDateTime, ExchangeTz);
                result.Add(new PriceData
                {
                    Date = daily ? stamp.Date : stamp,
                    Open = open.Value,
                    High = high.Value,
                    Low = low.Value,
                    Close = close.Value,
                    Vol = (double?)quote["volume"]?[i] ?? 0,
                });
            }

            result.SortByDate();
            result.Name = (string)data["meta"]?["longName"] ?? (string)data["meta"]?["shortName"] ?? symbol;
            _lastFailure.TryRemove(symbol, out _);
            Log.Debug("Yahoo HTTP #{Seq}: {Bars} {Interval} bars in {Ms:N0} ms — {Url}", seq, result.Count, interval, sw.Elapsed.TotalMilliseconds, url);
        }
        catch (Exception ex)
        {
            _lastFailure[symbol] = $"Yahoo could not be reached ({ex.Message})";
            Log.Debug("Yahoo HTTP #{Seq}: FAILED in {Ms:N0} ms ({Message}) — {Url}", seq, sw.Elapsed.TotalMilliseconds, ex.Message, url);
        }

        return result;
    }
}
