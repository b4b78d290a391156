using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using JalveVel.Core;
using JalveVel.Edge.Scripting.DataProvider;
using Serilog;

namespace JalveVel.Edge.DataProviders
{
	/// <summary>
	/// Data provider backed by Alpaca markets.
	/// Docs: https://docs.alpaca.markets/reference
	///
	/// Uses Alpaca's historical bars REST API as the only provider for daily
	/// and intraday history. No fallback to other data providers — if Alpaca
	/// can't serve a symbol, the chart stays empty. Intraday cycles use Alpaca's
	/// native timeframes; hourly cycles are built locally from 30-minute bars.
	///
	/// Feed choice: history older than SIP's recency cutoff comes from the
	/// consolidated SIP feed. The recent tail comes from SIP when the key is
	/// entitled to real-time SIP, and from the IEX feed otherwise.
	///
	/// Time handling runs through the exchange clock: bars are stamped in
	/// US Eastern time, and the live session state comes from Alpaca's own
	/// /v2/clock.
	///
	/// Credentials: a process-level key pair set via <see cref="SetCredentials"/>,
	/// falling back to the APCA_API_KEY_ID / APCA_API_SECRET_KEY env vars.
	/// Works with both paper and live keys — market data is the same endpoint.
	/// </summary>
	public sealed class AlpacaPriceDataProvider : PriceDataProvider
	{
		public const string GlobalName = "Alpaca";
		public const string LiveBarSourceName = "Alpaca";

		// Bars are stamped in US Eastern exchange time.
		private static readonly TimeZoneInfo ExchangeTz = DateTimeHelpers.EasternTimeZone;
		private static readonly TimeSpan RthOpen = new(9, 30, 0);
		private static readonly TimeSpan RthClose = new(16, 0, 0);
		private static readonly TimeSpan ExtOpen = new(4, 0, 0);
		private static readonly TimeSpan ExtClose = new(20, 0, 0);

		// cycle → (native timeframe, max lookback days, aggregate to session hours on top of it).
		private static readonly Dictionary<string, (string Timeframe, int MaxDays, bool Resample)> IntradayIntervals =
			new(StringComparer.OrdinalIgnoreCase)
			{
				{ "MINUTE1",  ("1Min",   7,   false) },
				{ "MINUTE2",  ("2Min",   60,  false) },
				{ "MINUTE5",  ("5Min",   60,  false) },
				{ "MINUTE10", ("10Min",  60,  false) },
				{ "MINUTE15", ("15Min",  60,  false) },
				{ "MINUTE30", ("30Min",  60,  false) },
				{ "MINUTE60", ("30Min",  730, true)  },  // no native 60Min — built from 30Min bars
				{ "HOUR1",    ("30Min",  730, true)  },  // same
			};

		private sealed class CachedSeries
		{
			public PriceDataCollection Data;
			public DateTime FetchedAtUtc;
		}

		// Today's open-ended window for the live chart, keyed apart from the
		// bounded windows. Short TTL — it has to keep up with a live session.
		private sealed class LiveSeries
		{
			public PriceDataCollection Data;
			public DateTime RefreshedAtUtc;
			public DateTime WindowDayUtc;
		}

		// Per-symbol SIP bars already fetched, with the UTC range they cover.
		// SIP is only requested for windows ending before its recency cutoff.
		private sealed class SipSeries
		{
			public DateTime CoverFromUtc;
			public DateTime CoverEndUtc;
			public Dictionary<DateTime, AlpacaBar> Bars = new();
			public DateTime LastTouchedUtc;
		}

		private static readonly TimeSpan EodCacheExpiry     = TimeSpan.FromMinutes(5);
		private static readonly TimeSpan IntradayWindowExpiry = TimeSpan.FromSeconds(60);
		private static readonly TimeSpan LiveSeriesFreshFor = TimeSpan.FromSeconds(5);
		private static readonly TimeSpan RealtimeSipRecheck = TimeSpan.FromHours(12);
		private static readonly TimeSpan ClockFailureRetry  = TimeSpan.FromSeconds(60);

		// Alpaca refuses recent SIP bars without a real-time plan; windows end this far back.
		private static readonly TimeSpan SipRecencyBuffer = TimeSpan.FromMinutes(16);

		/// <summary>User path overrides win over the env vars.</summary>
		private static volatile string _keyId;
		private static volatile string _secretKey;

		/// <summary>Whether Alpaca returned consolidated SIP data for a recent
		/// window on the last probe. A 403 means the feed is unavailable; the
		/// result is remembered for <see cref="RealtimeSipRecheck"/> so a plan
		/// change takes effect without anyone pressing a button.</summary>
		private static bool? _realtimeSip;
		/// <summary>
		/// Read with _realtimeSip to decide when the verdict is stale.
		/// </summary>
		private static DateTime _realtimeSipProbedAtUtc;

		/// <summary>Last verdict from Alpaca's /v2/clock, with the instant past
		/// which it should be asked about again — the next session transition.
		/// Replaced as a whole object, so readers never see a session state
		/// paired with another deadline. A failed request gets a short deadline
		/// of its own, so a flaky period retries in about a minute.</summary>
		private sealed class ClockState
		{
			public bool? IsOpen;
			public DateTime ValidUntilUtc;
		}
		private static volatile ClockState _clock;
		/// <summary>
		/// A per-request sequence number that ties each request's log lines together.
		/// </summary>
		private static int _httpSeq;

		private readonly Dictionary<string, CachedSeries> _eodSeriesCache = new(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, CachedSeries> _intradayWindowCache = new(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, LiveSeries> _liveSeries = new(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, SipSeries> _sipSeries = new(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// One lock guards all the per-instance caches, including the security names.
		/// </summary>
		private readonly object _cacheLock = new();
		private readonly Dictionary<string, string> _securityNames = new(StringComparer.OrdinalIgnoreCase);

		// One HttpClient for the whole app lifetime, shared by every fetch on
		// every thread and never disposed, so connections are pooled.
		private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

		public AlpacaPriceDataProvider() : base()
		{
			Name = GlobalName;
			DisplayName = "Alpaca";
			Description = "US stocks & ETFs from your own Alpaca account (bring your own API key)";
		}

		internal override DataManagerBase DataManager => new PriceDataProviderDataManager(this);

		/// <summary>
		/// Sets the in-process key pair, kept current for synchronous callers
		/// like IsAvailable(). A different key means a different feed
		/// entitlement, so the cached probe is voided.
		/// </summary>
		public static void SetCredentials(string keyId, string secretKey)
		{
			string newKeyId = (string.IsNullOrWhiteSpace(keyId) ? null : keyId.Trim());
			_keyId = newKeyId;
			string newSecret = (string.IsNullOrWhiteSpace(secretKey) ? null : secretKey.Trim());
			_secretKey = newSecret;
			// Clearing the verdict forces RealtimeSipEntitled to probe again, whatever the last
			// probe time. Until then, live bars use IEX.
			_realtimeSip = null;
			Log.Information("Alpaca: credentials {State}", HasCredentials ? "set" : "cleared");
		}

		// APCA_HOST_URL (scheme and host, e.g. http://127.0.0.1:5000) replaces both Alpaca hosts.
		private static string Host(string host) => Environment.GetEnvironmentVariable("APCA_HOST_URL") ?? host;
		private static string ResolvedKeyId => _keyId ?? Environment.GetEnvironmentVariable("APCA_API_KEY_ID");
		private static string ResolvedSecret => _secretKey ?? Environment.GetEnvironmentVariable("APCA_API_SECRET_KEY");

		/// <summary>True when an API key and secret are configured — set through
		/// <see cref="SetCredentials"/>, or as the APCA_API_KEY_ID and
		/// APCA_API_SECRET_KEY environment variables.</summary>
		public static bool HasCredentials =>
			!string.IsNullOrEmpty(ResolvedKeyId) && !string.IsNullOrEmpty(ResolvedSecret);

		public override bool IsAvailable() => HasCredentials;
		public override bool IsConfigurable() => false;
		public override bool IsRestricted() => false;
		public override bool ProvidesSymbolLists() => false;
		public override List<SymbolInfo> GetAllSymbols() => new();

		public override PriceDataCollection GetPrices(string symbol) => new();

		public override bool SupportsIntraday => true;

		/// <summary>
		/// Maps a symbol to Alpaca's form. Index symbols (leading ^) have none;
		/// '/' and '-' class separators become '.' — BRK-B is BRK.B.
		/// </summary>
		private static string ToAlpacaSymbol(string symbol)
		{
			if (string.IsNullOrWhiteSpace(symbol) || symbol[0] == '^')
			{
				return null;
			}

			// "BRK/B" and "BRK-B" both become "BRK.B".
			return symbol.Trim().Replace('/', '.').Replace('-', '.');
		}

		/// <summary>True when exchange time t sits inside the session: 09:30–16:00
		/// for regular hours, 04:00–20:00 with extended hours. The open is
		/// inclusive, the close exclusive.</summary>
		private static bool InSession(DateTime exchangeStamp, bool includePrePost)
		{
			// Both bounds are checked on time of day only. With regular hours, 09:30 is inside and
			// 16:00 is outside.
			TimeSpan t = exchangeStamp.TimeOfDay;
			return includePrePost
				? t >= ExtOpen && t < ExtClose
				: t >= RthOpen && t < RthClose;
		}

		/// <summary>
		/// Today's bar per symbol from Alpaca's snapshots endpoint: the latest
		/// trade folded into the session's daily bar. Symbols whose latest trade
		/// is not from today's session are left out. Uses SIP when the key is
		/// known to be entitled, IEX otherwise; a SIP refusal demotes to IEX and
		/// retries once. Null when the request fails.
		/// </summary>
		public static Dictionary<string, JalveVel.Tasks.LocalApiEngine.LiveBar> FetchLiveBars(IReadOnlyCollection<string> symbols)
		{
			var result = new Dictionary<string, JalveVel.Tasks.LocalApiEngine.LiveBar>(StringComparer.OrdinalIgnoreCase);
			if (!HasCredentials || symbols == null || symbols.Count == 0)
			{
				return result;
			}

			var alpacaSymbols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (string symbol in symbols)
			{
				string alpacaSymbol = ToAlpacaSymbol(symbol);
				if (alpacaSymbol != null)
				{
					alpacaSymbols[symbol] = alpacaSymbol;
				}
			}

			if (alpacaSymbols.Count == 0)
			{
				return result;
			}

			// Distinct is needed because different caller symbols can map to one Alpaca symbol,
			// such as BRK-B and BRK/B both becoming BRK.B.
			string joined = string.Join(",", alpacaSymbols.Values.Distinct(StringComparer.OrdinalIgnoreCase));
			DateTime nowExchange = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, ExchangeTz);
			DateTime today = nowExchange.Date;
			bool afterClose = nowExchange.TimeOfDay >= RthClose;
			// An unknown verdict reads as IEX. No probe is made here.
			string feed = _realtimeSip.GetValueOrDefault() ? "sip" : "iex";

			for (int attempt = 0; attempt < 2; attempt++)
			{
				string url = Host("https://data.alpaca.markets") + "/v2/stocks/snapshots?symbols=" + Uri.EscapeDataString(joined) + "&feed=" + feed;
				int seq = Interlocked.Increment(ref _httpSeq);
				Stopwatch sw = Stopwatch.StartNew();
				try
				{
					using var request = new HttpRequestMessage(HttpMethod.Get, url);
					request.Headers.Add("APCA-API-KEY-ID", ResolvedKeyId);
					request.Headers.Add("APCA-API-SECRET-KEY", ResolvedSecret);
					using HttpResponseMessage response = _http.Send(request);
					string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
					sw.Stop();

					// Only the first attempt on SIP can fall back, so the loop runs at most twice.
					// The second pass uses IEX.
					if (response.StatusCode == HttpStatusCode.Forbidden && feed == "sip" && attempt == 0)
					{
						UpdateRealtimeSip(false);
						feed = "iex";
						continue;
					}

					if (!response.IsSuccessStatusCode)
					{
						Log.Debug("Alpaca HTTP #{Seq}: live bars {Status} for {Count} symbols ({Ms}ms)",
							seq, (int)response.StatusCode, alpacaSymbols.Count, sw.ElapsedMilliseconds);
						return null;
					}

					JObject snapshots = JObject.Parse(body);
					foreach (KeyValuePair<string, string> pair in alpacaSymbols)
					{
						// Snapshots are keyed by Alpaca's symbol, but results are keyed by the
						// caller's own spelling.
						JToken snapshot = snapshots[pair.Value];
						JToken trade = snapshot?["latestTrade"];
						if (trade == null)
						{
							continue;
						}

						DateTime? tradeTime = ParseIsoUtc(trade["t"]);
						double tradePrice = ((double?)trade["p"]).GetValueOrDefault(double.NaN);
						if (!tradeTime.HasValue || double.IsNaN(tradePrice) || tradePrice <= 0)
						{
							continue;
						}

						// The trade's day is taken on the exchange calendar. A symbol whose last
						// trade was in an earlier session is left out.
						DateTime tradeDay = TimeZoneInfo.ConvertTimeFromUtc(tradeTime.Value.ToUniversalTime(), ExchangeTz).Date;
						if (tradeDay != today)
						{
							continue;
						}

						JToken daily = snapshot["dailyBar"];
						DateTime? dailyTime = ParseIsoUtc(daily?["t"]);
						// A daily bar from an earlier session gives no open, high, low or close.
						// The bar is then built from the latest trade alone.
						bool dailyIsToday = dailyTime.HasValue
							&& TimeZoneInfo.ConvertTimeFromUtc(dailyTime.Value.ToUniversalTime(), ExchangeTz).Date == today;

						double open = dailyIsToday ? ((double?)daily["o"]).GetValueOrDefault(double.NaN) : double.NaN;
						double high = dailyIsToday ? ((double?)daily["h"]).GetValueOrDefault(double.NaN) : double.NaN;
						double low = dailyIsToday ? ((double?)daily["l"]).GetValueOrDefault(double.NaN) : double.NaN;
						double close = dailyIsToday ? ((double?)daily["c"]).GetValueOrDefault(double.NaN) : double.NaN;
						// IEX volume is a single venue's, so only SIP volume is reported.
						double volume = dailyIsToday && feed == "sip" ? ((double?)daily["v"]).GetValueOrDefault(double.NaN) : double.NaN;

						// After the close the daily bar's close is the session's settled price.
						double last = afterClose && !double.IsNaN(close) && close > 0 ? close : tradePrice;

						result[pair.Key] = new JalveVel.Tasks.LocalApiEngine.LiveBar
						{
							Date = tradeDay,
							Open = double.IsNaN(open) || open <= 0 ? last : open,
							High = double.IsNaN(high) || high <= 0 ? Math.Max(last, open > 0 ? open : last) : Math.Max(high, last),
							Low = double.IsNaN(low) || low <= 0 ? Math.Min(last, open > 0 ? open : last) : Math.Min(low, last),
							Close = last,
							Volume = volume,
							Source = LiveBarSourceName,
						};
					}

					Log.Debug("Alpaca HTTP #{Seq}: live bars ({Feed}) for {Count} symbols — {Found} found ({Ms}ms)",
						seq, feed, alpacaSymbols.Count, result.Count, sw.ElapsedMilliseconds);
					return result;
				}
				catch (Exception ex)
				{
					Log.Debug("Alpaca HTTP #{Seq}: live bars FAILED for {Count} symbols ({Message})",
						seq, alpacaSymbols.Count, ex.Message);
					return null;
				}
			}

			return null;
		}

		/// <summary>
		/// Parses an Alpaca timestamp as UTC. Alpaca stamps carry nanoseconds,
		/// so fractional digits past the seventh are dropped before parsing.
		/// </summary>
		private static DateTime? ParseIsoUtc(JToken token)
		{
			if (token == null)
			{
				return null;
			}

			if (token.Type == JTokenType.Date)
			{
				// Newtonsoft may already have parsed the value as a date, so it doesn't arrive as
				// a string.
				return ((DateTime)token).ToUniversalTime();
			}

			string text = token.ToString();
			if (string.IsNullOrEmpty(text))
			{
				return null;
			}

			// DateTime holds 100-nanosecond ticks, so at most seven fractional digits can be kept.
			// "12:00:00.123456789Z" becomes "12:00:00.1234567Z".
			text = Regex.Replace(text, @"(\.\d{7})\d+", "$1");
			if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
				DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed))
			{
				return null;
			}

			return parsed.UtcDateTime;
		}

		public void ClearPriceCache()
		{
			lock (_cacheLock)
			{
				_eodSeriesCache.Clear();
				_intradayWindowCache.Clear();
				_liveSeries.Clear();
				_sipSeries.Clear();
			}
		}

		/// <summary>
		/// Issuer name for a symbol, looked up once per symbol from Alpaca's
		/// asset resource and cached; the symbol itself when none is known.
		/// </summary>
		private string SecurityNameFor(string symbol)
		{
			lock (_cacheLock)
			{
				// A cached null means an earlier lookup failed or found no name. That failure is
				// reused, so the lookup is not tried again.
				if (_securityNames.TryGetValue(symbol, out string known))
				{
					return known ?? symbol;
				}
			}

			// The HTTP lookup runs outside the lock, so a slow request doesn't block other cache
			// users. Two threads may both fetch the same name, and the last write wins.
			string name = FetchSecurityName(ToAlpacaSymbol(symbol));
			lock (_cacheLock)
			{
				_securityNames[symbol] = name;
			}

			return name ?? symbol;
		}

		private static string FetchSecurityName(string alpacaSymbol)
		{
			if (string.IsNullOrEmpty(alpacaSymbol) || !HasCredentials)
			{
				return null;
			}

			int seq = Interlocked.Increment(ref _httpSeq);
			try
			{
				using HttpRequestMessage request = new(HttpMethod.Get,
					Host("https://paper-api.alpaca.markets") + "/v2/assets/" + HttpUtility.UrlEncode(alpacaSymbol));
				request.Headers.Add("APCA-API-KEY-ID", ResolvedKeyId);
				request.Headers.Add("APCA-API-SECRET-KEY", ResolvedSecret);
				using HttpResponseMessage response = _http.Send(request);
				string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
				if (!response.IsSuccessStatusCode)
				{
					Log.Debug("Alpaca HTTP #{Seq}: name lookup {Status} for {Symbol}",
						seq, (int)response.StatusCode, alpacaSymbol);
					return null;
				}

				AlpacaAssetResponse asset = JsonConvert.DeserializeObject<AlpacaAssetResponse>(body);
				if (string.IsNullOrWhiteSpace(asset?.name))
				{
					return null;
				}

				string name = asset.name.Trim();
				Log.Debug("Alpaca HTTP #{Seq}: {Symbol} security name — {Name}", seq, alpacaSymbol, name);
				return name;
			}
			catch (Exception ex)
			{
				Log.Debug("Alpaca HTTP #{Seq}: name lookup FAILED for {Symbol} ({Message})", seq, alpacaSymbol, ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Latest session state, from Alpaca's own market clock — day-of-week,
		/// DST and holidays resolved for real. Null when unknown, so the caller
		/// falls back. The state is held until the next session opens or closes,
		/// so concurrent callers share one response.
		/// </summary>
		public static bool? TryGetMarketOpen()
		{
			// Pinned to the paper host: the clock is exchange-level and the
			// paper host answers without depending on the account's data plan.
			if (!HasCredentials)
			{
				return null;
			}

			ClockState cached = _clock;
			if (cached != null && DateTime.UtcNow < cached.ValidUntilUtc)
			{
				return cached.IsOpen;
			}

			int seq = Interlocked.Increment(ref _httpSeq);
			try
			{
				using HttpRequestMessage request = new(HttpMethod.Get, Host("https://paper-api.alpaca.markets") + "/v2/clock");
				request.Headers.Add("APCA-API-KEY-ID", ResolvedKeyId);
				request.Headers.Add("APCA-API-SECRET-KEY", ResolvedSecret);
				using HttpResponseMessage response = _http.Send(request);
				string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
				if (!response.IsSuccessStatusCode)
				{
					Log.Debug("Alpaca HTTP #{Seq}: clock {Status} ({Body})",
						seq, (int)response.StatusCode, Truncate(body, 200));
					// Failures are cached too, so callers during a flaky period get null without
					// each one sending a request.
					_clock = new ClockState { IsOpen = null, ValidUntilUtc = DateTime.UtcNow + ClockFailureRetry };
					return null;
				}
				AlpacaClockResponse clock = JsonConvert.DeserializeObject<AlpacaClockResponse>(body);
				if (clock == null)
				{
					_clock = new ClockState { IsOpen = null, ValidUntilUtc = DateTime.UtcNow + ClockFailureRetry };
					return null;
				}

				// Roll over at the next transition. A deadline already past falls
				// back to a short retry.
				DateTimeOffset deadline = clock.is_open ? clock.next_close : clock.next_open;
				DateTime validUntil = deadline.UtcDateTime;
				// A deadline already past, for example from a clock response that lags the
				// exchange, would leave the cache always stale. It gets the short retry instead.
				if (validUntil <= DateTime.UtcNow)
				{
					validUntil = DateTime.UtcNow + ClockFailureRetry;
				}
				// A machine drifting off the exchange clock has to show up in the log.
				TimeSpan skew = clock.timestamp - DateTimeOffset.UtcNow;
				if (Math.Abs(skew.TotalSeconds) > 30)
				{
					Log.Warning("Alpaca: system clock is {Skew:N0}s off the exchange clock — check the machine's time sync",
						-skew.TotalSeconds);
				}
				Log.Debug("Alpaca HTTP #{Seq}: clock is_open={IsOpen}, state valid until {Until:o}",
					seq, clock.is_open, validUntil);
				_clock = new ClockState { IsOpen = clock.is_open, ValidUntilUtc = validUntil };
				return clock.is_open;
			}
			catch (Exception ex)
			{
				Log.Debug("Alpaca HTTP #{Seq}: clock FAILED ({Message})", seq, ex.Message);
				_clock = new ClockState { IsOpen = null, ValidUntilUtc = DateTime.UtcNow + ClockFailureRetry };
				return null;
			}
		}

		/// <summary>
		/// Latest complete US market session on record — the date of SPY's most
		/// recent daily bar. Null when it can't be determined, which leaves the
		/// caller to its own fallback dates.
		/// </summary>
		public override DateTime? GetLastDate()
		{
			string symbol = ToAlpacaSymbol("SPY");

			DateTime to = DateTime.UtcNow;
			// Ten days back still holds several sessions across weekends and holiday closures.
			DateTime from = to.AddDays(-10);

			// The window ends outside the SIP cutoff, so no real-time entitlement is needed. A
			// refusal returns null here.
			List<AlpacaBar> bars = FetchBarsPaged(symbol, "1Day", "sip", from, to - SipRecencyBuffer);
			if (bars == null || bars.Count == 0)
			{
				return null;
			}

			// Alpaca stamps each day bar at its market-local midnight; the bar's
			// date is the market date, so convert and take the date part.
			return TimeZoneInfo.ConvertTimeFromUtc(bars[^1].t, ExchangeTz).Date;
		}

		/// <summary>
		/// Daily bars within [from, to], keeping the last <paramref name="limit"/>
		/// rows. A default to and a negative limit mean no bound.
		/// </summary>
		public override PriceDataCollection GetPrices(
			string symbol, DateTime from, DateTime to, int limit)
		{
			// DateTime.MaxValue.Date is the "no end" marker here and in the intraday path.
			if (to == default) to = DateTime.MaxValue.Date;
			if (limit < 0) limit = int.MaxValue;

			PriceDataCollection all = GetEodSeries(symbol);
			// Trimming works on a new collection built from the cached series.
			var trimmed = new PriceDataCollection(all) { Name = all.Name };
			trimmed.RemoveAll(p =>
				p.Date.Date > to.Date || (from != default && p.Date.Date < from.Date));
			if (limit < int.MaxValue && trimmed.Count > limit)
			{
				// Bars are kept from the end, so the limit keeps the most recent rows.
				trimmed.RemoveRange(0, trimmed.Count - limit);
			}
			return trimmed;
		}

		private PriceDataCollection GetEodSeries(string symbol)
		{
			lock (_cacheLock)
			{
				if (_eodSeriesCache.TryGetValue(symbol, out CachedSeries cached)
					&& (DateTime.UtcNow - cached.FetchedAtUtc) < EodCacheExpiry)
				{
					return cached.Data;
				}
			}

			var data = new PriceDataCollection { Name = symbol };
			string alpacaSymbol = ToAlpacaSymbol(symbol);
			if (alpacaSymbol != null)
			{
				// SIP, split- and dividend-adjusted. The window ends outside SIP's
				// recency cutoff unless the account is entitled to real-time SIP.
				DateTime eodEnd = DateTime.UtcNow - (RealtimeSipEntitled() ? TimeSpan.Zero : SipRecencyBuffer);
				List<AlpacaBar> bars = FetchBarsPaged(
					alpacaSymbol, "1Day", "sip",
					new DateTime(2016, 1, 1), eodEnd, adjustment: "all");
				// Null means only the recency refusal. The retry ends outside the cutoff, and a
				// second refusal becomes an empty list.
				if (bars == null)
				{
					// SIP refused the recent window, so this key has no real-time SIP.
					UpdateRealtimeSip(false);
					bars = FetchBarsPaged(
					alpacaSymbol, "1Day", "sip",
					new DateTime(2016, 1, 1), DateTime.UtcNow - SipRecencyBuffer, adjustment: "all")
						?? new List<AlpacaBar>();
				}

				foreach (AlpacaBar bar in bars)
				{
					// Clamp stray bad prints in the daily high/low to the candle body;
					// keep the volume.
					double low = bar.l;
					double high = bar.h;
					double bodyLow = Math.Min(bar.o, bar.c);
					double bodyHigh = Math.Max(bar.o, bar.c);
					// A daily low below half the lower body edge is raised to that edge. With open
					// 100 and close 102, a low of 40 is under 50 and becomes 100. A zero body is
					// left alone.
					if (bodyLow > 0 && low < bodyLow / 2)
					{
						Log.Debug("Alpaca: {Symbol} {Date:d} daily low {Low} is a bad print; clamped to {Clamped}",
							symbol, bar.t.Date, low, bodyLow);
						low = bodyLow;
					}
					// A daily high above twice the upper body edge is lowered to it. With open 100
					// and close 102, a high of 210 is over 204 and becomes 102.
					if (high > bodyHigh * 2)
					{
						Log.Debug("Alpaca: {Symbol} {Date:d} daily high {High} is a bad print; clamped to {Clamped}",
							symbol, bar.t.Date, high, bodyHigh);
						high = bodyHigh;
					}
					data.Add(new PriceData
					{
						Date = TimeZoneInfo.ConvertTimeFromUtc(bar.t, ExchangeTz).Date,
						Open = bar.o,
						High = high,
						Low = low,
						Close = bar.c,
						Vol = bar.v,
					});
				}

				if (data.Count > 0)
				{
					// Alpaca's daily bars carry no issuer name, so it is looked up
					// separately — one cached call per symbol.
					data.Name = SecurityNameFor(symbol);

					Log.Debug("Alpaca: {Symbol} EOD history — {Bars} bars, {First:d} to {Last:d}",
						symbol, data.Count, data[0].Date, data[^1].Date);
				}
			}

			lock (_cacheLock)
			{
				// Never let an empty fetch replace a cached series; keep serving
				// the previous one and retry on the next request.
				bool dataReady = data.Count > 0 ||
								!_eodSeriesCache.ContainsKey(symbol);
				if (dataReady)
				{
					_eodSeriesCache[symbol] = new CachedSeries
					{
						Data = data,
						FetchedAtUtc = DateTime.UtcNow,
					};
				}
				else if (_eodSeriesCache.TryGetValue(symbol, out CachedSeries previous))
				{
					data = previous.Data;
				}
			}

			return data;
		}

		/// <summary>
		/// Whether the configured credentials return consolidated SIP data for
		/// the last 30 minutes — a probe on SPY's one-minute bars. Null when no
		/// credentials are configured.
		/// </summary>
		public bool? HasRealtimeSip()
		{
			if (!HasCredentials)
			{
				return null;
			}

			DateTime now = DateTime.UtcNow;
			List<AlpacaBar> windowBars = FetchBarsPaged(
				ToAlpacaSymbol("SPY"), "1Min", "sip",
				now.AddMinutes(-30), now, adjustment: "raw");
			// FetchBarsPaged returns null only for the SIP recency 403. Any other outcome,
			// including an empty list, is recorded here as entitled.
			UpdateRealtimeSip(windowBars != null);
			return windowBars != null;
		}

		/// <summary>
		/// Record the verdict and log, once per change, which plan the key
		/// turned out to have.
		/// </summary>
		private static void UpdateRealtimeSip(bool paid)
		{
			bool planChanged = _realtimeSip != paid;
			_realtimeSip = paid;
			_realtimeSipProbedAtUtc = DateTime.UtcNow;
			if (planChanged)
			{
				Log.Information("Alpaca: data plan = {Plan}",
					paid ? "paid (real-time consolidated SIP end-to-end)"
						 : "free (IEX live tail, consolidated history)");
			}
		}

		/// <summary>The real-time-SIP verdict, re-probed once the recorded answer
		/// is older than <see cref="RealtimeSipRecheck"/> or missing.</summary>
		private bool RealtimeSipEntitled()
		{
			bool? probed = _realtimeSip;
			if (probed.HasValue && (DateTime.UtcNow - _realtimeSipProbedAtUtc) < RealtimeSipRecheck)
			{
				return probed.Value;
			}

			return HasRealtimeSip() == true;
		}

		/// <summary>
		/// Intraday bars for the requested cycle, bounded by the cycle's lookback
		/// (see <see cref="IntradayIntervals"/>). The open-ended live window is
		/// cached per day and topped up with a tail fetch; bounded windows are
		/// cached for 60s.
		/// </summary>
		public override PriceDataCollection GetPrices(
			string symbol, DateTime from, DateTime to, int limit, DataCycle fetchCycle,
			bool includePrePost = false)
		{
			static PriceDataCollection CopyOf(PriceDataCollection data) =>
				new(data) { Name = data.Name };

			// Daily cycle — defer to the EOD path.
			if (fetchCycle == null || !fetchCycle.IsIntraday)
			{
				return GetPrices(symbol, from, to, limit);
			}

			if (!IntradayIntervals.TryGetValue(fetchCycle.ToString(), out var alpacaSpec))
			{
				throw new NotSupportedException(
					$"Alpaca does not serve {fetchCycle} bars natively; fetch a native divisor cycle and resample.");
			}

			// Clamp to the cycle's max lookback to align cache windows.
			DateTime maxStart = DateTime.UtcNow.AddDays(-alpacaSpec.MaxDays);
			bool clampedStart = from == default || from < maxStart;
			if (clampedStart) from = maxStart;

			if (to == default) to = DateTime.MaxValue.Date;
			if (limit < 0) limit = int.MaxValue;

			bool openEnded = to.Date >= DateTime.MaxValue.Date;
			// A start within the last five days marks a live request. Such requests skip the
			// bounded-window cache both ways.
			bool liveRequest = from > DateTime.UtcNow.AddDays(-5);

			// A bounded request that carries a time of day drops bars after that moment.
			bool minuteBound = to.Date < DateTime.MaxValue.Date && to.TimeOfDay != TimeSpan.Zero;

			// Cached open-ended window for the live chart — the hot path.
			string liveKey = $"{symbol}|{alpacaSpec.Timeframe}|{(includePrePost ? "ext" : "rth")}";
			DateTime todayUtc = DateTime.UtcNow.Date;
			// Only open-ended requests that were clamped to the full lookback use the live window.
			// Other open-ended requests fetch fresh and top it up.
			if (openEnded && clampedStart && !liveRequest)
			{
				LiveSeries live = null;
				DateTime cachedThrough = default;
				lock (_cacheLock)
				{
					if (_liveSeries.TryGetValue(liveKey, out LiveSeries cached)
						&& cached.WindowDayUtc == todayUtc
						&& cached.Data.Count > 0)
					{
						if ((DateTime.UtcNow - cached.RefreshedAtUtc) < LiveSeriesFreshFor)
						{
							return TrimToLimit(CopyOf(cached.Data));
						}

						live = cached;
						// The tail is refetched from one day before the last cached bar, keeping
						// its time of day. A last bar at 15:55 means the tail starts at 15:55 the
						// previous day. MergeLiveTail then replaces everything from the tail's
						// first bar on.
						cachedThrough = cached.Data[cached.Data.Count - 1].Date.AddDays(-1);
					}
				}

				if (live != null)
				{
					// Fetch only from a day before the cache's last bar; everything
					// before it is already what this window holds.
					PriceDataCollection tail = FetchIntradayHybrid(
						symbol, alpacaSpec, fetchCycle, includePrePost, cachedThrough, DateTime.MaxValue.Date);
					lock (_cacheLock)
					{
						// The merge runs under the lock because other threads may be merging into
						// the same entry.
						MergeLiveTail(live, tail);
						return TrimToLimit(CopyOf(live.Data));
					}
				}
			}

			// A clamped start is keyed by its date alone. The clamp moves with the clock, so
			// keying on the exact time would give every call its own key. to is keyed by its date
			// too, so requests with different end times on the same day share an entry. Each
			// request is clipped to its own time on the way out.
			string windowKey = $"{symbol}|{alpacaSpec.Timeframe}|{(clampedStart ? from.Date.Ticks : from.Ticks)}|{to.Date.Ticks}|{(includePrePost ? "ext" : "rth")}";
			if (!liveRequest && !openEnded)
			{
				lock (_cacheLock)
				{
					if (_intradayWindowCache.TryGetValue(windowKey, out CachedSeries cached)
						&& (DateTime.UtcNow - cached.FetchedAtUtc) < IntradayWindowExpiry)
					{
						return TrimToLimit(ClipToBound(CopyOf(cached.Data)));
					}
				}
			}

			PriceDataCollection data = FetchIntradayHybrid(symbol, alpacaSpec, fetchCycle, includePrePost, from, to);

			if (openEnded)
			{
				// A full-lookback fetch seeds the live window; other open-ended
				// fetches top up today's window if one exists.
				lock (_cacheLock)
				{
					// An empty full-lookback fetch doesn't seed the live window, so the next call
					// fetches in full again.
					if (clampedStart && !liveRequest)
					{
						if (data.Count > 0)
						{
							_liveSeries[liveKey] = new LiveSeries
							{
								Data = CopyOf(data),
								RefreshedAtUtc = DateTime.UtcNow,
								WindowDayUtc = todayUtc
							};
						}
					}
					else if (_liveSeries.TryGetValue(liveKey, out LiveSeries cached)
						 && cached.WindowDayUtc == todayUtc)
					{
						MergeLiveTail(cached, data);
					}
				}

				return TrimToLimit(data);
			}

			// Live requests are not cached; their last bar moves with every fetch.
			if (!liveRequest)
			{
				lock (_cacheLock)
				{
					_intradayWindowCache[windowKey] = new CachedSeries
					{
						Data = CopyOf(data),
						FetchedAtUtc = DateTime.UtcNow,
					};
				}
			}

			// Clipping happens after the window is cached, so the cached entry still holds bars
			// past this request's time of day.
			return TrimToLimit(ClipToBound(data));

			PriceDataCollection TrimToLimit(PriceDataCollection bars)
			{
				if (limit < int.MaxValue && bars.Count > limit)
				{
					bars.RemoveRange(0, bars.Count - limit);
				}
				return bars;
			}

			PriceDataCollection ClipToBound(PriceDataCollection bars)
			{
				if (minuteBound)
				{
					bars.RemoveAll(p => p.Date > to);
				}
				return bars;
			}
		}

		/// <summary>
		/// The tail replaces the cached bars from its first bar on: the
		/// overlap, the forming bar, and any bars past the cached edge.
		/// </summary>
		private static void MergeLiveTail(LiveSeries entry, PriceDataCollection tail)
		{
			if (tail != null && tail.Count > 0)
			{
				DateTime first = tail[0].Date;
				// Cached bars at or after the tail's first stamp are replaced. A tail starting at
				// 09:30 replaces the 09:30 bar and every later one, including a bar still forming.
				entry.Data.RemoveAll(p => p.Date >= first);
				entry.Data.AddRange(tail);
			}

			// The refresh time advances even when the tail is empty. A failed top-up therefore
			// waits out LiveSeriesFreshFor like a successful one.
			entry.RefreshedAtUtc = DateTime.UtcNow;
		}

		/// <summary>
		/// Intraday bars from two feeds: SIP for the part of the window older
		/// than SIP's recency cutoff (kept per symbol and timeframe, so repeat
		/// requests reuse it), and the recent tail from SIP when the key has
		/// real-time SIP, IEX otherwise. Where both feeds carry a bar, the cached
		/// SIP bar wins over IEX. Hourly cycles are aggregated from 30-minute bars.
		/// </summary>
		private PriceDataCollection FetchIntradayHybrid(
			string symbol, (string Timeframe, int MaxDays, bool Resample) spec,
			DataCycle fetchCycle, bool includePrePost, DateTime from, DateTime to)
		{
			var result = new PriceDataCollection { Name = symbol };

			string alpacaSymbol = ToAlpacaSymbol(symbol);
			if (alpacaSymbol == null)
			{
				return result;
			}

			DateTime fromUtc = ToUtc(from);
			// A bounded window ends at the exchange midnight after to's date. An open-ended window
			// ends now, and no end ever lies in the future.
			DateTime toUtc = to.Date < DateTime.MaxValue.Date
				? ToUtc(to.Date.AddDays(1))
				: DateTime.UtcNow;
			if (toUtc > DateTime.UtcNow)
			{
				toUtc = DateTime.UtcNow;
			}

			DateTime anchor = new DateTime(2000, 1, 3);
			// The cycle's length is measured by adding it to a fixed date and taking the
			// difference. For MINUTE5 this gives 5 minutes. For HOUR1 it gives 60 minutes, even
			// though the fetched timeframe is 30Min.
			TimeSpan barLength = anchor + fetchCycle - anchor;
			DateTime sipCutoff = DateTime.UtcNow - SipRecencyBuffer;

			var stitched = new SortedDictionary<DateTime, AlpacaBar>();

			if (fromUtc < sipCutoff)
			{
				DateTime sipEnd = toUtc < sipCutoff ? toUtc : sipCutoff;
				string coverageKey = $"{alpacaSymbol}|{spec.Timeframe}";
				SipSeries cover;
				bool covered;
				lock (_cacheLock)
				{
					_sipSeries.TryGetValue(coverageKey, out cover);
					// Coverage counts as complete when the cached range starts no later than this
					// window and ends less than one bar short of it. With 5-minute bars, a cached
					// end of 10:00 still covers a SIP end of 10:03, so the cutoff creeping forward
					// doesn't trigger a refetch on every call.
					covered = cover != null
						&& cover.CoverFromUtc <= fromUtc
						&& sipEnd - cover.CoverEndUtc < barLength;
				}

				if (!covered)
				{
					List<AlpacaBar> sipRaw = FetchBarsPaged(alpacaSymbol, spec.Timeframe, "sip", fromUtc, sipEnd, "split", out bool sipComplete);
					if (sipRaw == null)
					{
						Log.Warning("Alpaca: SIP refused a window ending {End:o}; serving it from IEX", sipEnd);
					}
					else if (!sipComplete)
					{
						// A fetch that failed or was cut short serves this request only; the window
						// is not counted as covered, so the next request fetches it again.
						foreach (AlpacaBar bar in sipRaw)
						{
							stitched[bar.t] = bar;
						}
					}
					else
					{
						lock (_cacheLock)
						{
							// A fetched range that doesn't touch the cached one starts a new series.
							bool overlaps = cover != null
								&& fromUtc <= cover.CoverEndUtc
								&& sipEnd >= cover.CoverFromUtc;
							if (!overlaps)
							{
								cover = new SipSeries
								{
									CoverFromUtc = fromUtc,
									CoverEndUtc = sipEnd,
								};
								// Prune the least recently touched series rather
								// than letting the map grow without bound.
								if (_sipSeries.Count >= 60 && !_sipSeries.ContainsKey(coverageKey))
								{
									// Reaching 60 series drops the 20 least recently touched ones
									// before a new key is added.
									foreach (string stale in _sipSeries.OrderBy(kv => kv.Value.LastTouchedUtc).Take(20).Select(kv => kv.Key).ToList())
									{
										_sipSeries.Remove(stale);
									}
								}

								_sipSeries[coverageKey] = cover;
							}

							foreach (AlpacaBar bar in sipRaw)
							{
								// Keyed by bar start time, so overlapping fetches
								// never double a bar already present.
								cover.Bars[bar.t] = bar;
							}

							if (fromUtc < cover.CoverFromUtc) cover.CoverFromUtc = fromUtc;
							if (sipEnd > cover.CoverEndUtc) cover.CoverEndUtc = sipEnd;
						}
					}
				}

				if (cover != null)
				{
					lock (_cacheLock)
					{
						cover.LastTouchedUtc = DateTime.UtcNow;
						foreach (var bar in cover.Bars)
						{
							if (bar.Key >= fromUtc && bar.Key <= sipEnd)
							{
								stitched[bar.Key] = bar.Value;
							}
						}
					}
				}
			}

			// The recent tail, starting one bar before the SIP cutoff — or at the
			// window start when SIP delivered nothing.
			if (toUtc > sipCutoff - barLength)
			{
				bool useSip = RealtimeSipEntitled();
				// The tail starts one bar before the cutoff, so the bar spanning the cutoff is
				// requested again. With 5-minute bars and a 10:44 cutoff, the tail starts at
				// 10:39.
				DateTime tailFrom = sipCutoff - barLength;
				if (tailFrom < fromUtc)
				{
					tailFrom = fromUtc;
				}
				// An empty stitch means SIP was refused or returned nothing, so the tail has to
				// cover the whole window.
				if (stitched.Count == 0)
				{
					tailFrom = fromUtc;
				}

				List<AlpacaBar> tailRaw = FetchBarsPaged(alpacaSymbol, spec.Timeframe, useSip ? "sip" : "iex",
					tailFrom, toUtc, "split");
				if (tailRaw == null)
				{
					UpdateRealtimeSip(false);
					useSip = false;
					// A second failure on IEX leaves the tail empty, not null.
					tailRaw = FetchBarsPaged(alpacaSymbol, spec.Timeframe, "iex", tailFrom, toUtc, "split")
						?? new List<AlpacaBar>();
				}

				foreach (AlpacaBar bar in tailRaw)
				{
					// A real-time SIP tail overwrites the cached SIP bars. An IEX tail only fills
					// start times that SIP left empty.
					if (useSip || !stitched.ContainsKey(bar.t))
					{
						stitched[bar.t] = bar;
					}
				}
			}

			foreach (AlpacaBar bar in stitched.Values)
			{
				DateTime stamp = TimeZoneInfo.ConvertTimeFromUtc(bar.t, ExchangeTz);
				// Outside-session bars drop out entirely.
				if (InSession(stamp, includePrePost))
				{
					result.Add(new PriceData
					{
						Date = stamp,
						Open = bar.o,
						High = bar.h,
						Low = bar.l,
						Close = bar.c,
						Vol = bar.v,
					});
				}
			}

			// Aggregation runs after the session filter, so hour bars are built only from
			// in-session half-hours.
			if (spec.Resample)
			{
				result = AggregateToSessionHour(result, includePrePost);
			}

			// Bars are kept only through the end of to's exchange date. The request itself runs to
			// the following exchange midnight, or to now if that is earlier.
			if (to.Date < DateTime.MaxValue.Date)
			{
				result.RemoveAll(p => p.Date.Date > to.Date);
			}

			if (result.Count > 0)
			{
				result.Name = SecurityNameFor(symbol);
			}

			return result;
		}

		/// <summary>
		/// Folds 30-minute bars into hour bars counted from the session open
		/// (09:30 for regular hours, 04:00 with extended hours). Bars before the
		/// open are dropped.
		/// </summary>
		private static PriceDataCollection AggregateToSessionHour(PriceDataCollection halfHours, bool includePrePost)
		{
			TimeSpan sessionOpen = includePrePost ? ExtOpen : RthOpen;
			var hours = new PriceDataCollection { Name = halfHours.Name };
			PriceData current = null;
			DateTime currentStart = default;

			foreach (PriceData bar in halfHours)
			{
				double minutesIn = (bar.Date.TimeOfDay - sessionOpen).TotalMinutes;
				if (minutesIn < 0)
				{
					continue;
				}

				// Buckets are whole hours counted from the session open. With regular hours,
				// 30-minute bars at 10:30 (60 minutes in) and 11:00 (90 minutes in) both land in
				// the 10:30 hour.
				DateTime hourStart = bar.Date.Date + sessionOpen + TimeSpan.FromMinutes(60 * Math.Floor(minutesIn / 60));
				if (current == null || hourStart != currentStart)
				{
					current = new PriceData
					{
						Date = hourStart,
						Open = bar.Open,
						High = bar.High,
						Low = bar.Low,
						Close = bar.Close,
						Vol = bar.Vol,
					};
					hours.Add(current);
					currentStart = hourStart;
				}
				else
				{
					// Merging assumes the half-hour bars arrive in time order. The first bar of a
					// bucket supplies the open, and the last one supplies the close.
					current.High = Math.Max(current.High, bar.High);
					current.Low = Math.Min(current.Low, bar.Low);
					current.Close = bar.Close;
					current.Vol += bar.Vol;
				}
			}

			return hours;
		}

		/// <summary>
		/// Only UTC-kind values pass through unchanged. Local and unspecified values are both read
		/// as Eastern wall-clock time.
		/// </summary>
		private static DateTime ToUtc(DateTime exchangeWallClock)
		{
			if (exchangeWallClock.Kind == DateTimeKind.Utc)
			{
				return exchangeWallClock;
			}

			return TimeZoneInfo.ConvertTimeToUtc(
				DateTime.SpecifyKind(exchangeWallClock, DateTimeKind.Unspecified), ExchangeTz);
		}

		/// <summary>
		/// Pull all pages of an Alpaca historical bars query and return the bars in
		/// ascending time order (the "asc" sort keeps paging deterministic). Returns
		/// null when SIP refuses the window as too recent; on other failures,
		/// whatever pages arrived so far.
		/// </summary>
		private List<AlpacaBar> FetchBarsPaged(
			string alpacaSymbol, string timeframe, string feed, DateTime fromUtc, DateTime toUtc,
			string adjustment = "raw")
			=> FetchBarsPaged(alpacaSymbol, timeframe, feed, fromUtc, toUtc, adjustment, out _);

		/// <summary>As above; <paramref name="complete"/> is set only when every page of the window arrived.</summary>
		private List<AlpacaBar> FetchBarsPaged(
			string alpacaSymbol, string timeframe, string feed, DateTime fromUtc, DateTime toUtc,
			string adjustment, out bool complete)
		{
			var results = new List<AlpacaBar>();
			complete = true;
			// An empty symbol or a window with no length returns an empty list, never null, so
			// callers don't read it as a SIP refusal.
			if (String.IsNullOrEmpty(alpacaSymbol) || toUtc <= fromUtc) return results;
			complete = false;
			if (!HasCredentials)
			{
				Log.Warning("Alpaca: fetch attempted with no credentials configured");
				return results;
			}

			string url = Host("https://data.alpaca.markets") + $"/v2/stocks/{HttpUtility.UrlEncode(alpacaSymbol)}/bars" +
						$"?timeframe={timeframe}&feed={feed}&adjustment={adjustment}&sort=asc&limit=10000" +
						$"&start={Uri.EscapeDataString(fromUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))}" +
						$"&end={Uri.EscapeDataString(toUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))}";

			// Alpaca caps each response and signals the rest with next_page_token.
			// Page through until the token runs out.
			string pageToken = null;
			// At 10,000 bars per page, 80 pages allow up to 800,000 bars per query.
			const int maxPages = 80;
			for (int page = 0; page < maxPages; page++)
			{
				string pageUrl = pageToken == null
					? url
					: url + "&page_token=" + Uri.EscapeDataString(pageToken);

				int seq = Interlocked.Increment(ref _httpSeq);
				Stopwatch sw = Stopwatch.StartNew();
				try
				{
					using var request = new HttpRequestMessage(HttpMethod.Get, pageUrl);
					request.Headers.Add("APCA-API-KEY-ID", ResolvedKeyId);
					request.Headers.Add("APCA-API-SECRET-KEY", ResolvedSecret);
					// Synchronous send on the shared client.
					using HttpResponseMessage response = _http.Send(request);
					string rawContent = response.Content.ReadAsStringAsync()
						.GetAwaiter().GetResult();
					sw.Stop();

					// Only a 403 on the SIP feed whose body mentions recent SIP data counts as a
					// refusal. Any other 403 goes on to the generic failure path and returns the
					// pages gathered so far.
					if (response.StatusCode == HttpStatusCode.Forbidden &&
						feed == "sip" && rawContent.Contains("recent SIP data", StringComparison.OrdinalIgnoreCase))
					{
						// Expected, not a feed failure: SIP refusing data still too recent
						// for this key. Callers treat null as "SIP not available here".
						Log.Debug("Alpaca HTTP #{Seq}: SIP recency 403 in {Ms:N0} ms — {Url}",
							seq, sw.Elapsed.TotalMilliseconds, pageUrl);
						return null;
					}

					// A rate-limited page ends paging. The caller gets the earlier pages as a
					// partial result.
					if (response.StatusCode == (HttpStatusCode)429)
					{
						// Rate-limited. Whatever pages arrived before this one are a
						// valid partial result.
						Log.Warning("Alpaca: rate limited (429) fetching {Symbol} {Timeframe}; serving partial data",
							alpacaSymbol, timeframe);
						return results;
					}

					if (!response.IsSuccessStatusCode)
					{
						Log.Debug("Alpaca HTTP #{Seq}: {Status} in {Ms:N0} ms ({Body}) — {Url}",
							seq, (int)response.StatusCode, sw.Elapsed.TotalMilliseconds,
							Truncate(rawContent, 200), pageUrl);
						return results;
					}

					AlpacaBarsResponse body = JsonConvert.DeserializeObject<AlpacaBarsResponse>(rawContent);
					int barCount = body?.bars?.Count ?? 0;
					Log.Debug("Alpaca HTTP #{Seq}: {Bars} bars ({Feed}), {Bytes:N0} bytes in {Ms:N0} ms — {Url}",
						seq, barCount, feed, rawContent.Length, sw.Elapsed.TotalMilliseconds, pageUrl);

					if (body?.bars != null)
					{
						results.AddRange(body.bars);
					}

					// Paging stops on the first page without a token. A page that has a token but
					// no bars is still followed.
					pageToken = body?.next_page_token;
					complete = String.IsNullOrEmpty(pageToken);
					if (complete) return results;
				}
				catch (Exception ex)
				{
					sw.Stop();
					Log.Debug("Alpaca HTTP #{Seq}: FAILED in {Ms:N0} ms ({Message}) — {Url}",
						seq, sw.Elapsed.TotalMilliseconds, ex.Message, pageUrl);
					return results;
				}
			}

			Log.Warning("Alpaca: {Symbol} {Timeframe} query exceeded {Pages} pages; returning what was gathered",
				alpacaSymbol, timeframe, maxPages);
			return results;
		}

		private static string Truncate(string s, int max) =>
			(!String.IsNullOrEmpty(s) && s.Length > max) ? s.Substring(0, max) : s;

		public class AlpacaBar
		{
			public DateTime t { get; set; }
			public double o { get; set; }
			public double h { get; set; }
			public double l { get; set; }
			public double c { get; set; }
			public double v { get; set; }
			public long n { get; set; }
			public double vw { get; set; }
		}

		public class AlpacaBarsResponse
		{
			public List<AlpacaBar> bars { get; set; }
			public string next_page_token { get; set; }
			public string symbol { get; set; }
		}

		public class AlpacaClockResponse
		{
			public bool is_open { get; set; }
			public DateTimeOffset timestamp { get; set; }
			public DateTimeOffset next_open { get; set; }
			public DateTimeOffset next_close { get; set; }
		}

		public class AlpacaAssetResponse
		{
			public string name { get; set; }
		}
	}
}
