/*
 * Fetches US daily, intraday and live quote bars from the Schwab market data API, authenticating
 * each request with a bearer token from SchwabAuth. Daily requests go through GetEodSeries and
 * intraday requests through a table of native frequencies; both reach FetchCandles, which calls
 * price history, and both sort the candles into exchange-time bars. Intraday bars may then be
 * merged into coarser buckets aligned to the session open. Results sit in three instance caches
 * (daily, bounded intraday windows, live series) guarded by one lock, while every HTTP call runs
 * outside that lock. Every HTTP path retries once after a 401, and reports failure through empty
 * results, null, or the static _lastAuthFailure message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using JalveVel.Edge.Scripting;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using static JalveVel.Core.DateTimeHelpers;

namespace JalveVel.Edge.DataProviders
{
    /// <summary>
    /// US intraday/EOD bars from a user's own Charles Schwab Trader API account.
    /// This provider is an authenticated consumer of <see cref="SchwabAuth.TryGetAccessToken"/>.
    ///
    /// API surface used:
    ///   GET https://api.schwabapi.com/marketdata/v1/pricehistory
    ///     ?symbol= &amp;periodType= &amp;frequencyType= &amp;frequency=
    ///      &amp;startDate=&amp;endDate=&amp;needExtendedHoursData=   (epoch-millisecond UTC)
    ///     -&gt; { "candles":[{"datetime":ms-epoch-UTC,"open","high","low","close","volume"}],
    ///          "symbol": "...", "empty": false }
    ///   GET https://api.schwabapi.com/marketdata/v1/quotes?symbols=
    ///     -&gt; { "SYM":{ "quote":{ "lastPrice","openPrice","highPrice","lowPrice",
    ///                            "totalVolume","tradeTime":ms-epoch-UTC} } }
    ///   Auth: Authorization: Bearer &lt;access_token&gt;.
    ///
    /// Bars are stamped in US/Eastern exchange time; requests are converted to UTC.
    /// Plain daily EOD uses the daily candle path (<see cref="GetEodSeries"/>).
    /// Extended hours are requested whenever <c>includePrePost</c> is set.
    ///
    /// A null token degrades to an empty series — never a throw. A 401 from the API
    /// invalidates the token and retries once.
    /// </summary>
    public sealed class SchwabPriceDataProvider : PriceDataProvider
    {
        /// <summary>
        /// The same name is used as the provider Name, the DisplayName and the Source stamped on
        /// every live bar.
        /// </summary>
        public const string GlobalName = "Schwab";

        // Live bar consumers route by provider name; keep the spellings in lockstep.
        public const string LiveBarSourceName = GlobalName;

        // Last authenticated-call failure message (null = no failure or last success).
        private static volatile string _lastAuthFailure;

        // Intraday bars are marked in US/Eastern exchange time; Schwab's API is UTC.
        private static readonly TimeZoneInfo ExchangeTz = EasternTimeZone;
        /// <summary>
        /// Anchors the aggregation grid when pre/post bars are excluded, so regular-session buckets
        /// start at 09:30 Eastern.
        /// </summary>
        private static readonly TimeSpan RthOpen = new TimeSpan(9, 30, 0);
        /// <summary>
        /// Extended bars are kept only from 04:00 inclusive; a bar stamped 03:59 Eastern is dropped
        /// in FetchIntradayWindow.
        /// </summary>
        private static readonly TimeSpan ExtOpen = new TimeSpan(4, 0, 0);   // pre-market start
        /// <summary>
        /// The upper bound is exclusive, so a bar stamped exactly 20:00 Eastern is dropped.
        /// </summary>
        private static readonly TimeSpan ExtClose = new TimeSpan(20, 0, 0); // post-market end

        // Each entry: {frequency, historyDays, aggregateTo}
        //   frequency    → the native minute frequency requested from Schwab
        //   historyDays  → how far back the fetcher is willing to go
        //   aggregateTo  → when larger than frequency, the native bars are re-bucketed
        //                  onto the session grid at that many minutes
        private static readonly System.Collections.Generic.Dictionary<string, (int frequency, int historyDays, int aggregateTo)> IntradayIntervals
            = new System.Collections.Generic.Dictionary<string, (int, int, int)>(System.StringComparer.OrdinalIgnoreCase)
            {
                // Lookup uses the cycle's ToString() without regard to case, and a cycle missing
                // here throws NotSupportedException. MINUTE2 requests 1-minute bars and pairs them
                // into 2-minute buckets. MINUTE60 and HOUR1 share one spec, so they build
                // identical cache keys and share cached data.
                ["MINUTE1"]  = (1, 7, 0),
                ["MINUTE2"]  = (1, 40, 2),
                ["MINUTE5"]  = (5, 60, 0),
                ["MINUTE10"] = (10, 60, 0),
                ["MINUTE15"] = (15, 60, 0),
                ["MINUTE30"] = (30, 60, 0),
                // d60 aggregated from 30-minute bars; history-limited.
                ["MINUTE60"] = (30, 200, 60),
                ["HOUR1"]    = (30, 200, 60),
            };

        // Bounded intraday windows are cached briefly; the live series is refreshed
        // at most every few seconds and otherwise fetches only a trailing tail.
        private static readonly TimeSpan IntradayWindowExpiry = TimeSpan.FromSeconds(60);
        /// <summary>
        /// A live series refreshed less than 5 seconds ago is handed out with no HTTP call at all.
        /// </summary>
        private static readonly TimeSpan LiveSeriesFreshFor = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Keyed by the caller's symbol, not the Schwab form. An entry counts as current only while
        /// its fetch time falls on today's Eastern calendar date.
        /// </summary>
        private readonly Dictionary<string, CachedSeries> _eodSeriesCache = new Dictionary<string, CachedSeries>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Expiry is checked only on read, so entries stay in the dictionary until ClearPriceCache.
        /// </summary>
        private readonly Dictionary<string, CachedSeries> _intradayWindowCache = new Dictionary<string, CachedSeries>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by symbol, native frequency, aggregation and session mode; the requested range is
        /// not part of the key.
        /// </summary>
        private readonly Dictionary<string, LiveSeries> _liveSeries = new Dictionary<string, LiveSeries>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards all four dictionaries. It is held only for lookups, stores and merges, never
        /// across an HTTP call.
        /// </summary>
        private readonly object _cacheLock = new object();

        // Security descriptions for the price-history "Security" column.
        private readonly Dictionary<string, string> _securityNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One client is shared by every instance. Requests go through the synchronous Send, so
        /// each call blocks its thread for up to the 30-second timeout.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        })
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        /// <summary>
        /// Bumped on every attempt, including 401 retries. It only tags log lines so the messages
        /// for one request can be matched up.
        /// </summary>
        private static int _httpSeq;

        public SchwabPriceDataProvider()
        {
            Name = GlobalName;
            DisplayName = GlobalName;
            Description = "US stocks & ETFs from your own Schwab account (Trader API, bring your own app)";
        }

        /// <summary>
        /// Each read of the property builds a new manager around this provider.
        /// </summary>
        internal override DataManagerBase DataManager => new PriceDataProviderDataManager(this);

        /// <summary>
        /// Availability follows SchwabAuth alone; no settings of this provider take part.
        /// </summary>
        public override bool IsAvailable() => SchwabAuth.IsUsable;

        // Not user-configurable here: availability follows the Schwab credentials
        // (IsAvailable() above).
        public override bool IsConfigurable() => false;

        public override bool IsRestricted() => false;

        public override bool ProvidesSymbolLists() => false;
        /// <summary>
        /// No symbol list is offered, and the parameterless GetPrices returns an empty collection,
        /// so bars come only through the ranged overloads.
        /// </summary>
        public override List<SymbolInfo> GetAllSymbols() => new List<SymbolInfo>();
        public override PriceDataCollection GetPrices(string symbol) => new PriceDataCollection();

        public override bool SupportsIntraday => true;

        /// <summary>
        /// The symbol argument is ignored. A dead session takes priority over the stored message,
        /// and because that message is static, it reflects the latest candle fetch for any symbol
        /// on any instance.
        /// </summary>
        public override string DescribeLastFailure(string symbol)
        {
            if (SchwabAuth.DeadReason != null) return "Schwab sign-in has expired";
            return _lastAuthFailure;
        }

        // ---- helpers ----

        // Schwab's ticker format: share-class separators are '/' (BRK.B -> BRK/B,
        // BF-B -> BF/B), index symbols carry a '$' prefix (^VIX -> $VIX), and futures
        // pass through untouched.
        private static string ToSchwabSymbol(string symbol)
        {
            // Null is the "nothing to request" signal: daily and intraday fetches return empty
            // collections and FetchLiveBars skips the name.
            if (string.IsNullOrWhiteSpace(symbol)) return null;
            symbol = symbol.Trim();
            if (symbol[0] == '^') return "$" + symbol.Substring(1);  // index: ^VIX -> $VIX
            if (symbol[0] == '/' || symbol[0] == '$') return symbol; // already Schwab-native
            // Both separators become '/', so "BRK.B" and "BRK-B" both map to "BRK/B".
            return symbol.Replace('.', '/').Replace('-', '/');
        }

        // Schwab timestamps are UTC epoch milliseconds.
        private static DateTime FromEpochMs(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
        /// <summary>
        /// SpecifyKind relabels Local or Unspecified values as UTC without shifting them, so
        /// callers must already pass UTC wall time.
        /// </summary>
        private static long ToEpochMs(DateTime utc) => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        /// <summary>
        /// Any non-UTC value, Local included, is read as an Eastern wall clock. For example, 09:30
        /// on a winter day (EST, UTC-5) becomes 14:30 UTC.
        /// </summary>
        private static DateTime ToUtc(DateTime exchangeWallClock) => exchangeWallClock.Kind == DateTimeKind.Utc
            ? exchangeWallClock
            : TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(exchangeWallClock, DateTimeKind.Unspecified), ExchangeTz);

        // Flush cached series so the next fetch re-reads from Schwab.
        // Does NOT touch the SchwabAuth credential store.
        public void ClearPriceCache()
        {
            // Security names in _securityNames survive a clear, so descriptions are not looked up
            // again.
            lock (_cacheLock)
            {
                _eodSeriesCache.Clear();
                _intradayWindowCache.Clear();
                _liveSeries.Clear();
            }
        }

        // Security description for the Price History "Security" column, taken from
        // the quotes API's reference.description. Resolved once per symbol and cached.
        private string SecurityNameFor(string symbol)
        {
            // A null name is cached too, so a failed lookup is not repeated, and the caller falls
            // back to the plain symbol.
            lock (_cacheLock)
            {
                if (_securityNames.TryGetValue(symbol, out var cached))
                    return cached ?? symbol;
            }
            // The lookup runs outside the lock, so two threads may both fetch the same name; the
            // later store wins.
            var name = FetchSecurityName(ToSchwabSymbol(symbol));
            lock (_cacheLock) _securityNames[symbol] = name;
            return name ?? symbol;
        }

        // ---- raw HTTP (token via SchwabAuth; null-safe — callers get empty/null) ----

        // Fires one authenticated GET, retrying once after a 401 by invalidating the
        // cached access token.
        private string FetchSecurityName(string schwabSymbol)
        {
            if (string.IsNullOrEmpty(schwabSymbol)) return null;
            var url = SchwabAuth.ApiHost + "/marketdata/v1/quotes?symbols="
                      + Uri.EscapeDataString(schwabSymbol) + "&fields=reference";
            // At most two attempts. A second 401 is not retried; it falls through to the
            // non-success branch and returns null.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                var token = SchwabAuth.TryGetAccessToken();
                if (token == null) return null;
                var seq = Interlocked.Increment(ref _httpSeq);
                try
                {
                    using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                        using (var resp = _http.Send(req))
                        {
                            // The body is read before the status checks, so even a failed response
                            // is drained before it is disposed.
                            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                            if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                            {
                                SchwabAuth.InvalidateAccessToken();
                                continue;
                            }
                            if (!resp.IsSuccessStatusCode)
                            {
                                Log.Debug("Schwab HTTP #{Seq}: name lookup {Status} for {Symbol}", seq, (int)resp.StatusCode, schwabSymbol);
                                return null;
                            }
                            // The quotes response is an object keyed by the Schwab symbol. A
                            // missing key or path yields null through the null-conditional chain,
                            // and malformed JSON throws into the catch below.
                            var desc = (string)JObject.Parse(body)[schwabSymbol]?["reference"]?["description"];
                            if (string.IsNullOrWhiteSpace(desc)) return null;
                            // Runs of whitespace inside the description collapse to single spaces.
                            var name = Regex.Replace(desc, @"\s+", " ").Trim();
                            Log.Debug("Schwab HTTP #{Seq}: {Symbol} security name — {Name}", seq, schwabSymbol, name);
                            return name;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug("Schwab HTTP #{Seq}: name lookup FAILED for {Symbol} ({Message})", seq, schwabSymbol, ex.Message);
                    return null;
                }
            }
            return null;
        }

        // ---- PriceDataProvider surface ----

        public override PriceDataCollection GetPrices(string symbol, DateTime from, DateTime to, int limit)
        {
            // A default end date becomes the largest date, meaning no upper bound; a negative
            // limit means no limit.
            if (to == default) to = DateTime.MaxValue.Date;
            if (limit < 0) limit = int.MaxValue;

            var eod = GetEodSeries(symbol);
            // Trimming happens on a new PriceDataCollection built from the cached series, not on
            // the cached series itself.
            var result = new PriceDataCollection(eod) { Name = eod.Name };
            // Only calendar dates are compared, and a default start date leaves no lower bound.
            result.RemoveAll(p => p.Date.Date > to.Date || (from != default && p.Date.Date < from.Date));
            // The limit keeps the newest bars: with 300 bars and a limit of 100, the first 200
            // (oldest) are removed. This relies on the ascending order that GetEodSeries builds.
            if (limit < int.MaxValue && result.Count > limit)
                result.RemoveRange(0, result.Count - limit);
            return result;
        }

        private PriceDataCollection GetEodSeries(string symbol)
        {
            // Cache validity is judged in Eastern dates, so a series fetched at 23:00 Eastern is
            // refetched on the first call after Eastern midnight.
            var today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, ExchangeTz).Date;

            lock (_cacheLock)
            {
                if (_eodSeriesCache.TryGetValue(symbol, out var entry) &&
                    TimeZoneInfo.ConvertTimeFromUtc(entry.FetchedAtUtc, ExchangeTz).Date == today)
                    return entry.Data;
            }

            // The name starts as the plain symbol and becomes the security description only when
            // bars were returned.
            var collection = new PriceDataCollection { Name = symbol };
            var s = ToSchwabSymbol(symbol);
            if (s != null)
            {
                // Bounded lookback from 1985-01-01; callers trim to the requested range.
                var candles = FetchCandles(s, "daily", 1, new DateTime(1985, 1, 1), DateTime.UtcNow, false);

                // A SortedDictionary keeps the output ascending by date whatever order the candles
                // arrive in.
                var byDate = new SortedDictionary<DateTime, PriceData>();
                foreach (var c in candles)
                {
                    // Each daily candle is keyed by its exchange-time session date.
                    var date = TimeZoneInfo.ConvertTimeFromUtc(FromEpochMs(c.datetime), ExchangeTz).Date;
                    // When two candles share a session date, the one with more volume wins. With
                    // existing volume 1000, a new candle of 1200 replaces it and one of 900 does
                    // not. Equal volume keeps the first, and a NaN volume on either side forces
                    // replacement.
                    if (!byDate.TryGetValue(date, out var existing) || !(existing.Vol >= c.volume))
                    {
                        byDate[date] = new PriceData
                        {
                            Date  = date,
                            Open  = c.open,
                            High  = c.high,
                            Low   = c.low,
                            Close = c.close,
                            Vol   = c.volume
                        };
                    }
                }
                foreach (var kv in byDate) collection.Add(kv.Value);

                if (collection.Count > 0)
                {
                    collection.Name = SecurityNameFor(symbol);
                    Log.Debug("Schwab: {Symbol} EOD history — {Bars} bars, {First:d} to {Last:d}",
                        symbol, collection.Count, collection[0].Date, collection[collection.Count - 1].Date);
                }
            }

            lock (_cacheLock)
            {
                // An empty fetch never overwrites a cached non-empty series; the old data is
                // returned and its timestamp is left alone, so a stale entry is fetched again on
                // the next call. With no prior entry, the empty result is cached and stays until
                // the Eastern date changes or the cache is cleared.
                if (collection.Count > 0 || !_eodSeriesCache.ContainsKey(symbol))
                    _eodSeriesCache[symbol] = new CachedSeries { Data = collection, FetchedAtUtc = DateTime.UtcNow };
                else
                    collection = _eodSeriesCache[symbol].Data;
            }

            return collection;
        }

        /// <summary>Most recent EOD date Schwab has (latest bar in a short recent window).</summary>
        public override DateTime? GetLastDate()
        {
            // Short lookback is intentional: this is a freshness probe against SPY and
            // must not touch the cached full-history EOD series.
            var candles = FetchCandles(ToSchwabSymbol("SPY"), "daily", 1,
                DateTime.UtcNow.AddDays(-10), DateTime.UtcNow, false);
            // Null covers no candles for any reason, including a missing token or a failed HTTP
            // call.
            if (candles.Count == 0) return null;
            // The date comes from the last candle, converted to its Eastern session date.
            return TimeZoneInfo.ConvertTimeFromUtc(FromEpochMs(candles[candles.Count - 1].datetime), ExchangeTz).Date;
        }

        /// <summary>
        /// Live bars for <paramref name="symbols"/> from one Schwab quotes call. The
        /// quote's tradeTime must fall on the current US/Eastern date, so quotes from
        /// earlier sessions are skipped. Returns null on credential/HTTP failure;
        /// symbols absent from the map had no fresh quote.
        /// </summary>
        public static Dictionary<string, LocalApiEngine.LiveBar> FetchLiveBars(IReadOnlyCollection<string> symbols)
        {
            var result = new Dictionary<string, LocalApiEngine.LiveBar>(StringComparer.OrdinalIgnoreCase);
            // No symbols gives an empty map, while failure later returns null, so callers can tell
            // the two cases apart.
            if (symbols == null || symbols.Count == 0) return result;

            // Requested name -> Schwab symbol.
            var schwabByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Every requested spelling keeps its own entry, so "BRK.B" and "BRK-B" each receive a
            // bar built from the same quote. The URL below lists each Schwab symbol only once.
            foreach (var name in symbols)
            {
                var ss = ToSchwabSymbol(name);
                if (ss != null) schwabByName[name] = ss;
            }
            if (schwabByName.Count == 0) return result;

            // The symbol list is escaped as a whole, so the commas are sent percent-encoded in a
            // single request.
            var url = SchwabAuth.ApiHost + "/marketdata/v1/quotes?symbols="
                      + Uri.EscapeDataString(string.Join(",", schwabByName.Values.Distinct(StringComparer.OrdinalIgnoreCase)))
                      + "&fields=quote,regular";
            // Today's Eastern date is fixed before the request; every quote and regular-session
            // price is compared against it.
            var tradeDate = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, ExchangeTz).Date;

            for (var attempt = 0; attempt < 2; attempt++)
            {
                var token = SchwabAuth.TryGetAccessToken();
                if (token == null) return null;

                var seq = Interlocked.Increment(ref _httpSeq);
                var stopwatch = Stopwatch.StartNew();
                try
                {
                    using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                        using (var resp = _http.Send(req))
                        {
                            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                            stopwatch.Stop();
                            if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                            {
                                SchwabAuth.InvalidateAccessToken();
                                continue;
                            }
                            if (!resp.IsSuccessStatusCode)
                            {
                                Log.Debug("Schwab HTTP #{Seq}: live bars {Status} for {Count} symbols ({Ms}ms)",
                                    seq, (int)resp.StatusCode, schwabByName.Count, stopwatch.ElapsedMilliseconds);
                                return null;
                            }

                            var json = JObject.Parse(body);
                            foreach (var kv in schwabByName)
                            {
                                var q = json[kv.Value]?["quote"];
                                if (q == null) continue;

                                // A missing or zero tradeTime becomes 0 and the symbol is skipped.
                                var tradeTs = (long?)q["tradeTime"] ?? 0;
                                if (tradeTs <= 0) continue;

                                // A bar is produced only when the last trade is from today.
                                var date = TimeZoneInfo.ConvertTimeFromUtc(FromEpochMs(tradeTs), ExchangeTz).Date;
                                if (date != tradeDate) continue;

                                var px = (double?)q["lastPrice"] ?? double.NaN;
                                // A missing, zero or negative last price yields no bar.
                                if (double.IsNaN(px) || px <= 0) continue;

                                // Prefer the regular-session last price when it is from today.
                                var reg = json[kv.Value]?["regular"];
                                // The regular-session price replaces lastPrice only if it is
                                // positive and its own trade time also falls on today's Eastern
                                // date.
                                var regPrice = (double?)reg?["regularMarketLastPrice"] ?? double.NaN;
                                var regTs = (long?)reg?["regularMarketTradeTime"] ?? 0;
                                if (!double.IsNaN(regPrice) && regPrice > 0 && regTs > 0 &&
                                    TimeZoneInfo.ConvertTimeFromUtc(FromEpochMs(regTs), ExchangeTz).Date == tradeDate)
                                    px = regPrice;

                                // Missing fields become NaN, and the fallbacks below keep the bar
                                // spanning its close. For example, with open 10, last 10.5 and no
                                // high or low, High is 10.5 and Low is 10. Because a NaN open
                                // fails the o > 0 test, it falls back to the price.
                                var o = (double?)q["openPrice"] ?? double.NaN;
                                var h = (double?)q["highPrice"] ?? double.NaN;
                                var l = (double?)q["lowPrice"] ?? double.NaN;
                                var v = (double?)q["totalVolume"] ?? double.NaN;
                                result[kv.Key] = new LocalApiEngine.LiveBar
                                {
                                    Date   = date,
                                    Open   = double.IsNaN(o) || o <= 0 ? px : o,
                                    High   = double.IsNaN(h) || h <= 0 ? Math.Max(px, o > 0 ? o : px) : Math.Max(h, px),
                                    Low    = double.IsNaN(l) || l <= 0 ? Math.Min(px, o > 0 ? o : px) : Math.Min(l, px),
                                    Close  = px,
                                    Volume = double.IsNaN(v) ? 0 : v,
                                    Source = GlobalName
                                };
                            }

                            Log.Debug("Schwab HTTP #{Seq}: live bars for {Count} symbols — {Found} found ({Ms}ms)",
                                seq, schwabByName.Count, result.Count, stopwatch.ElapsedMilliseconds);
                            // Symbols without a usable quote are simply absent from the returned
                            // map.
                            return result;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug("Schwab HTTP #{Seq}: live bars FAILED for {Count} symbols ({Message})", seq, schwabByName.Count, ex.Message);
                    return null;
                }
            }
            return null;
        }

        public override PriceDataCollection GetPrices(string symbol, DateTime from, DateTime to, int limit,
                                                      DataCycle fetchCycle, bool includePrePost = false)
        {
            // Copy on every cache hand-out so consumers never mutate the cached series.
            static PriceDataCollection CopyOf(PriceDataCollection data) => new PriceDataCollection(data) { Name = data.Name };
            // Trims in place, keeping the newest bars. It is called only on copies or on freshly
            // fetched collections, never on cached data. It reads limit after limit has been
            // normalised below.
            PriceDataCollection ApplyLimit(PriceDataCollection data)
            {
                if (limit < int.MaxValue && data.Count > limit)
                    data.RemoveRange(0, data.Count - limit);
                return data;
            }

            // A null or non-intraday cycle goes to the daily path, where includePrePost has no
            // effect.
            if (fetchCycle == null || !fetchCycle.IsIntraday)
                return GetPrices(symbol, from, to, limit);

            if (!IntradayIntervals.TryGetValue(fetchCycle.ToString(), out var spec))
                throw new NotSupportedException($"Schwab does not serve {fetchCycle} bars natively; fetch a native divisor cycle and resample.");

            // The start is clamped to the spec's history depth. For example, MINUTE5 with a start
            // 90 days back becomes now minus 60 days, and clamped is true. A default start is also
            // clamped.
            var earliest = DateTime.UtcNow.AddDays(-spec.historyDays);
            var clamped = from == default || from < earliest;
            if (clamped) from = earliest;
            if (to == default) to = DateTime.MaxValue.Date;
            if (limit < 0) limit = int.MaxValue;

            // True for a default end, since it was just replaced by the largest date.
            var unbounded = to.Date >= DateTime.MaxValue.Date;
            // Windows starting within the last five days are never served from or stored in the
            // window cache.
            var startsRecent = from > DateTime.UtcNow.AddDays(-5);
            // A bounded end carrying a time of day, such as 10:45, drops bars stamped after 10:45.
            // The fetch itself still runs through the end of that day.
            var minuteBound = to.Date < DateTime.MaxValue.Date && to.TimeOfDay != TimeSpan.Zero;
            PriceDataCollection ApplyMinuteBound(PriceDataCollection data)
            {
                if (minuteBound)
                    data.RemoveAll(p => p.Date > to);
                return data;
            }

            // The live key omits the range, so every full-history, open-ended request for the same
            // cycle and session mode shares one series.
            var liveKey = $"{symbol}|{spec.frequency}|{spec.aggregateTo}|{(includePrePost ? "ext" : "rth")}";
            // The series is tied to the UTC date, so a held series is dropped once the UTC day
            // rolls over, which happens in the Eastern evening.
            var sessionDay = DateTime.UtcNow.Date;

            // Live series: unbounded demand over the full history window. Held across
            // cycles; a stale series fetches only a trailing tail and merges it in.
            if (unbounded && clamped && !startsRecent)
            {
                LiveSeries hit;
                var tailFrom = default(DateTime);
                lock (_cacheLock)
                {
                    if (_liveSeries.TryGetValue(liveKey, out hit) && hit.WindowDayUtc == sessionDay && hit.Data.Count > 0)
                    {
                        if (DateTime.UtcNow - hit.RefreshedAtUtc < LiveSeriesFreshFor)
                            return ApplyLimit(CopyOf(hit.Data));
                        // The tail starts one day before the newest held bar, so it overlaps.
                        // MergeLiveTail then replaces everything from the tail's first bar onward.
                        // That bar date is an Eastern wall clock and is converted to UTC by
                        // FetchIntradayWindow.
                        tailFrom = hit.Data[hit.Data.Count - 1].Date.AddDays(-1);
                    }
                    else
                    {
                        hit = null;
                    }
                }
                // A non-null hit here means the series exists for today but is stale; a missing or
                // outdated series falls through to a full fetch below.
                if (hit != null)
                {
                    // Fetch outside the lock; merge under it.
                    var tail = FetchIntradayWindow(symbol, spec, includePrePost, tailFrom, DateTime.MaxValue.Date);
                    lock (_cacheLock)
                    {
                        MergeLiveTail(hit, tail);
                        return ApplyLimit(CopyOf(hit.Data));
                    }
                }
            }

            // A clamped start contributes only its date, so clamped requests made on the same day
            // share a key. The end contributes only its date because the minute bound is applied
            // on return.
            var windowKey = $"{symbol}|{spec.frequency}|{spec.aggregateTo}|{(clamped ? from.Date.Ticks : from.Ticks)}|{to.Date.Ticks}|{(includePrePost ? "ext" : "rth")}";
            // Only bounded windows that start more than five days back are served from this cache,
            // and only within the 60-second expiry.
            if (!startsRecent && !unbounded)
            {
                lock (_cacheLock)
                {
                    if (_intradayWindowCache.TryGetValue(windowKey, out var hit) &&
                        DateTime.UtcNow - hit.FetchedAtUtc < IntradayWindowExpiry)
                        return ApplyLimit(ApplyMinuteBound(CopyOf(hit.Data)));
                }
            }

            var collection = FetchIntradayWindow(symbol, spec, includePrePost, from, to);

            // An open-ended end never has a minute bound, so only the limit is applied on this
            // branch.
            if (unbounded)
            {
                lock (_cacheLock)
                {
                    // A full-history fetch replaces the held series only when it returned bars. A
                    // recent open-ended fetch is merged into today's series if one exists.
                    if (clamped && !startsRecent)
                    {
                        // An empty response (rate limit / token refresh) does not replace
                        // the held series.
                        if (collection.Count > 0)
                            _liveSeries[liveKey] = new LiveSeries { Data = CopyOf(collection), RefreshedAtUtc = DateTime.UtcNow, WindowDayUtc = sessionDay };
                    }
                    else if (_liveSeries.TryGetValue(liveKey, out var existing) && existing.WindowDayUtc == sessionDay)
                    {
                        MergeLiveTail(existing, collection);
                    }
                }
                // The fresh collection is returned, while the cache keeps its own copy, so
                // trimming here cannot change the held series.
                return ApplyLimit(collection);
            }

            // The window is cached whole; the minute bound and then the limit are applied on return.
            if (!startsRecent)
            {
                lock (_cacheLock)
                    _intradayWindowCache[windowKey] = new CachedSeries { Data = CopyOf(collection), FetchedAtUtc = DateTime.UtcNow };
            }

            // The minute bound runs before the limit, so the limit counts only bars at or before
            // the requested end.
            return ApplyLimit(ApplyMinuteBound(collection));
        }

        /// <summary>
        /// Merge a live tail fetch into the held series: tail bars at or after its
        /// first date replace the held ones, bars before are untouched.
        /// </summary>
        private static void MergeLiveTail(LiveSeries entry, PriceDataCollection tail)
        {
            // Assumes both series are ascending. With held bars through 15:55 and a tail starting
            // the previous day at 09:30, every held bar from that 09:30 onward is replaced by the
            // tail.
            if (tail != null && tail.Count > 0)
            {
                var first = tail[0].Date;
                entry.Data.RemoveAll(p => p.Date >= first);
                entry.Data.AddRange(tail);
            }
            // The refresh time moves even when the tail is empty, so a failed fetch is not retried
            // for another five seconds.
            entry.RefreshedAtUtc = DateTime.UtcNow;
        }

        /// <summary>Raw fetch + bar build + aggregation for a window; no caching.</summary>
        private PriceDataCollection FetchIntradayWindow(string symbol, (int frequency, int historyDays, int aggregateTo) spec,
                                                        bool includePrePost, DateTime from, DateTime to)
        {
            var collection = new PriceDataCollection { Name = symbol };
            var s = ToSchwabSymbol(symbol);
            if (s == null) return collection;

            // A UTC start passes through unchanged; any other start is read as Eastern time.
            var fromUtc = ToUtc(from);
            // A bounded end is taken as Eastern midnight after its date, and neither end may lie
            // in the future. If the start is not before the end, FetchCandles returns nothing.
            var toUtc = to.Date >= DateTime.MaxValue.Date ? DateTime.UtcNow : ToUtc(to.Date.AddDays(1));
            if (toUtc > DateTime.UtcNow) toUtc = DateTime.UtcNow;

            var candles = FetchCandles(s, "minute", spec.frequency, fromUtc, toUtc, includePrePost);

            var byEt = new SortedDictionary<DateTime, PriceData>();
            foreach (var c in candles)
            {
                var etStamp = TimeZoneInfo.ConvertTimeFromUtc(FromEpochMs(c.datetime), ExchangeTz);
                // Without pre/post no time filter is applied here; extended-hours data is simply
                // not requested in that case.
                if (includePrePost)
                {
                    var tod = etStamp.TimeOfDay;
                    if (tod < ExtOpen || tod >= ExtClose) continue;
                }
                // Duplicate timestamps keep the higher-volume candle, the same rule as the daily
                // path.
                if (!byEt.TryGetValue(etStamp, out var existing) || !(existing.Vol >= c.volume))
                {
                    byEt[etStamp] = new PriceData
                    {
                        Date  = etStamp,
                        Open  = c.open,
                        High  = c.high,
                        Low   = c.low,
                        Close = c.close,
                        Vol   = c.volume
                    };
                }
            }

            foreach (var kv in byEt) collection.Add(kv.Value);

            // Only MINUTE2, MINUTE60 and HOUR1 have an aggregation target larger than their native
            // frequency.
            if (spec.aggregateTo > spec.frequency) collection = AggregateToSessionGrid(collection, spec.aggregateTo, includePrePost);

            // Aggregated buckets can land past the requested date, so bars dated after it are
            // removed.
            if (to.Date < DateTime.MaxValue.Date) collection.RemoveAll(p => p.Date.Date > to.Date);
            if (collection.Count > 0) collection.Name = SecurityNameFor(symbol);
            return collection;
        }

        // Buckets are session-grid-aligned (anchored at 09:30, or 04:00 when pre/post
        // is included), not midnight-aligned. Bars before the anchor are dropped.
        // Bar dates are bucket starts.
        private static PriceDataCollection AggregateToSessionGrid(PriceDataCollection native, int bucketMinutes, bool includePrePost)
        {
            var open = includePrePost ? ExtOpen : RthOpen;
            var result = new PriceDataCollection { Name = native.Name };
            PriceData current = null;
            DateTime bucket = default;
            foreach (var p in native)
            {
                // Bucket position is counted from the session open. For 60-minute buckets in the
                // regular session, a 10:45 bar is 75 minutes in, floor(75/60) = 1, so it falls in
                // the 10:30 bucket. With pre/post included, a 09:30 bar is 330 minutes past 04:00
                // and lands in the 09:00 bucket.
                var minutesIn = (p.Date.TimeOfDay - open).TotalMinutes;
                if (minutesIn < 0) continue;
                var b = p.Date.Date + open + TimeSpan.FromMinutes(bucketMinutes * Math.Floor(minutesIn / bucketMinutes));
                // Input must be ascending. A new day always produces a different bucket because
                // the date is part of b.
                if (current == null || b != bucket)
                {
                    // The first bar sets Open, and later bars widen the range, overwrite Close and
                    // add to volume.
                    current = new PriceData { Date = b, Open = p.Open, High = p.High, Low = p.Low, Close = p.Close, Vol = p.Vol };
                    result.Add(current);
                    bucket = b;
                }
                else
                {
                    current.High = Math.Max(current.High, p.High);
                    current.Low = Math.Min(current.Low, p.Low);
                    current.Close = p.Close;
                    current.Vol += p.Vol;
                }
            }
            return result;
        }

        // Fetches price-history candles for a UTC window, retrying once after a 401.
        // Failures (auth, rate limit, HTTP, parse) return whatever was collected.
        private List<SchwabCandle> FetchCandles(string schwabSymbol, string frequencyType, int frequency,
                                                DateTime fromUtc, DateTime toUtc, bool extendedHours)
        {
            var result = new List<SchwabCandle>();
            // A window whose end is not after its start makes no request.
            if (string.IsNullOrEmpty(schwabSymbol) || toUtc <= fromUtc) return result;

            // periodType=year is sent only for daily candles; minute requests leave it out.
            var periodType = frequencyType == "daily" ? "&periodType=year" : "";
            var url = SchwabAuth.ApiHost + "/marketdata/v1/pricehistory?symbol=" + Uri.EscapeDataString(schwabSymbol)
                      + periodType
                      + $"&frequencyType={frequencyType}&frequency={frequency}"
                      + $"&startDate={ToEpochMs(fromUtc)}&endDate={ToEpochMs(toUtc)}"
                      + "&needExtendedHoursData=" + (extendedHours ? "true" : "false");

            for (var attempt = 0; attempt < 2; attempt++)
            {
                var token = SchwabAuth.TryGetAccessToken();
                // A missing token ends the fetch with an empty list and records the reason for
                // DescribeLastFailure.
                if (token == null)
                {
                    Log.Warning("Schwab: fetch attempted without a usable access token ({Reason})",
                        SchwabAuth.DeadReason ?? "no credentials or transient auth failure");
                    // DeadReason set = credentials gone or session dead (reconnect is
                    // the fix); unset = transient refresh failure (retry is the fix).
                    _lastAuthFailure = SchwabAuth.DeadReason != null
                        ? "Schwab sign-in has expired"
                        : "Schwab could not refresh its sign-in — try again in a moment";
                    return result;
                }

                var seq = Interlocked.Increment(ref _httpSeq);
                var stopwatch = Stopwatch.StartNew();
                try
                {
                    using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                        using (var resp = _http.Send(req))
                        {
                            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                            stopwatch.Stop();

                            if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                            {
                                Log.Debug("Schwab HTTP #{Seq}: 401 in {Ms:N0} ms — refreshing token and retrying", seq, stopwatch.Elapsed.TotalMilliseconds);
                                SchwabAuth.InvalidateAccessToken();
                                continue;
                            }

                            // The result list is still empty at this point, so a 429 gives the
                            // caller no candles.
                            if (resp.StatusCode == (HttpStatusCode)429)
                            {
                                Log.Warning("Schwab: rate limited (429) fetching {Symbol} {FrequencyType}{Frequency}; serving partial data",
                                    schwabSymbol, frequencyType, frequency);
                                return result;
                            }

                            // Other errors log the status and at most 200 characters of the body.
                            if (!resp.IsSuccessStatusCode)
                            {
                                Log.Debug("Schwab HTTP #{Seq}: {Status} in {Ms:N0} ms ({Body}) — {Url}",
                                    seq, (int)resp.StatusCode, stopwatch.Elapsed.TotalMilliseconds, Truncate(body, 200), url);
                                return result;
                            }

                            var response = JsonConvert.DeserializeObject<SchwabPriceHistoryResponse>(body);
                            // Any successful response clears the stored failure message, even when
                            // it carries no candles.
                            _lastAuthFailure = null;
                            Log.Debug("Schwab HTTP #{Seq}: {Bars} bars, {Bytes:N0} bytes in {Ms:N0} ms — {Url}",
                                seq, response?.candles?.Count ?? 0, body.Length, stopwatch.Elapsed.TotalMilliseconds, url);
                            if (response?.candles != null) result.AddRange(response.candles);
                            return result;
                        }
                    }
                }
                catch (Exception ex)
                {
                    stopwatch.Stop();
                    Log.Debug("Schwab HTTP #{Seq}: FAILED in {Ms:N0} ms ({Message}) — {Url}",
                        seq, stopwatch.Elapsed.TotalMilliseconds, ex.Message, url);
                    return result;
                }
            }
            return result;
        }

        /// <summary>
        /// Null or empty input is returned unchanged; longer strings are cut to their first max
        /// characters.
        /// </summary>
        private static string Truncate(string s, int max) => string.IsNullOrEmpty(s) || s.Length <= max ? s : s.Substring(0, max);

        // ---- JSON shapes ----

        public class SchwabCandle
        {
            /// <summary>
            /// UTC epoch milliseconds; property names match the JSON keys the deserializer reads.
            /// </summary>
            public long datetime { get; set; }
            public double open { get; set; }
            public double high { get; set; }
            public double low { get; set; }
            public double close { get; set; }
            public double volume { get; set; }
        }

        public class SchwabPriceHistoryResponse
        {
            /// <summary>
            /// May be null when the response carries no candles; callers check for this before
            /// using it.
            /// </summary>
            public List<SchwabCandle> candles { get; set; }
            public string symbol { get; set; }
            public bool empty { get; set; }
        }

        // ---- cache entries ----

        private sealed class CachedSeries
        {
            public PriceDataCollection Data;
            /// <summary>
            /// Stored in UTC; daily entries compare its Eastern date and window entries its age.
            /// </summary>
            public DateTime FetchedAtUtc;
        }

        // Held across live refresh cycles: stale series fetch only a trailing tail
        // and merge it in instead of refetching the whole window.
        private sealed class LiveSeries
        {
            public PriceDataCollection Data;
            public DateTime RefreshedAtUtc;
            /// <summary>
            /// The UTC date the series was built on; a series from an earlier UTC date is ignored
            /// and rebuilt.
            /// </summary>
            public DateTime WindowDayUtc;
        }
    }
}
