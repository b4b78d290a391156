/*
 * Wraps the NorgateData.DataAccess API for the data provider. NorgateApiHelper turns its stored
 * adjustment and padding strings into Norgate enums, fetches price bars, index-constituent and
 * exchange-listing series, watchlists and security names, and converts the results into
 * PriceDataCollection and SymbolInfo lists, returning empty results when a call fails. Static
 * state shared by every instance holds memoised fundamentals (wiped when Norgate's database stamp
 * moves), each symbol's last empty-data reason, once-only warning guards and canonical watchlist
 * names. Once LoadUnresolvedAssemblies hooks AppDomain.AssemblyResolve, NorgateApiAssemblyResolve
 * answers the runtime's failed loads of the four NorgateData assemblies from the updater's bin
 * folder, which it finds through per-user registry values.
 */
namespace JalveVel.Edge.DataProviders
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using JalveVel.Edge.Enums;
    using JalveVel.Edge.Scripting.SymbolLists;
    using NorgateData.DataAccess;
    using Serilog;

    /// <summary>
    /// Instance state is only the two settings. Everything else is static and shared by every
    /// helper, so providers with different adjustment types share the failure map, the fundamental
    /// cache and the warning guards.
    /// </summary>
    internal class NorgateApiHelper
    {
        /// <summary>
        /// Lets the adjustment be held and parsed as a plain name; MapToNorgateAdjustmentType
        /// converts it to the Norgate enum at call time.
        /// </summary>
        public enum AdjustmentTypeAlias
        {
            None = 0,
            Capital,
            CapitalSpecial,
            TotalReturn
        }

        /// <summary>
        /// Exposes the adjustment as its member name for string-based settings. The setter parses
        /// case-sensitively, and an unrecognised string leaves the current value unchanged instead
        /// of throwing. A numeric string such as "2" also parses, giving CapitalSpecial.
        /// </summary>
        public string AdjustmentSettingString
        {
            get
            {
                return adjustmentSetting.ToString();
            }
            set
            {
                if (System.Enum.TryParse(value, out AdjustmentTypeAlias paddingTypeAlias))
                {
                    adjustmentSetting = (AdjustmentTypeAlias)paddingTypeAlias;
                }
            }
        }

        /// <summary>
        /// Defaults to TotalReturn, the same fallback NorgatePriceDataProvider reports before a
        /// helper exists.
        /// </summary>
        private AdjustmentTypeAlias adjustmentSetting = AdjustmentTypeAlias.TotalReturn;

        /// <summary>
        /// Maps name for name. Any value outside the declared members, such as an integer cast to
        /// the enum, throws ArgumentOutOfRangeException, and that exception surfaces from
        /// GetPrices.
        /// </summary>
        private NorgateData.DataAccess.AdjustmentType MapToNorgateAdjustmentType(AdjustmentTypeAlias type) => type switch
        {
            AdjustmentTypeAlias.None => NorgateData.DataAccess.AdjustmentType.None,
            AdjustmentTypeAlias.Capital => NorgateData.DataAccess.AdjustmentType.Capital,
            AdjustmentTypeAlias.CapitalSpecial => NorgateData.DataAccess.AdjustmentType.CapitalSpecial,
            AdjustmentTypeAlias.TotalReturn => NorgateData.DataAccess.AdjustmentType.TotalReturn,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Invalid AdjustmentTypeAlias")
        };

        /// <summary>
        /// Lets the padding be parsed from a settings string; MapToNorgatePaddingType converts it
        /// at call time.
        /// </summary>
        public enum PaddingTypeAlias
        {
            None = 0,
            Reserved1,
            Reserved2,
            AllMarketDays,
            AllWeekDays,
            AllCalendarDays
        }

        /// <summary>
        /// There is no initializer, so padding starts at None (0).
        /// </summary>
        private PaddingTypeAlias paddingSetting;

        /// <summary>
        /// GetPrices and both time-series methods map through this, so all three use the same
        /// padding setting.
        /// </summary>
        private NorgateData.DataAccess.PaddingType MapToNorgatePaddingType(PaddingTypeAlias type) => type switch
        {
            PaddingTypeAlias.None => NorgateData.DataAccess.PaddingType.None,
            PaddingTypeAlias.Reserved1 => NorgateData.DataAccess.PaddingType.Reserved1,
            PaddingTypeAlias.Reserved2 => NorgateData.DataAccess.PaddingType.Reserved2,
            PaddingTypeAlias.AllMarketDays => NorgateData.DataAccess.PaddingType.AllMarketDays,
            PaddingTypeAlias.AllWeekDays => NorgateData.DataAccess.PaddingType.AllWeekDays,
            PaddingTypeAlias.AllCalendarDays => NorgateData.DataAccess.PaddingType.AllCalendarDays,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Invalid PaddingTypeAlias")
        };

        /// <summary>
        /// Follows the same parsing rules as AdjustmentSettingString: parsing is case-sensitive and
        /// invalid strings are ignored.
        /// </summary>
        public string PaddingSettingString
        {
            get
            {
                return paddingSetting.ToString();
            }
            set
            {
                if (System.Enum.TryParse(value, out PaddingTypeAlias paddingTypeAlias))
                {
                    paddingSetting = (PaddingTypeAlias)paddingTypeAlias;
                }
            }
        }

        /// <summary>
        /// Returns only the watchlist names. On a failed call the list is empty, so callers cannot
        /// tell a failure from having no watchlists.
        /// </summary>
        public List<string> GetSymbolLists()
        {
            Log.Debug("Norgate: GetSymbolLists called");
            List<string> lists = new List<string>();
            (OperationResult result, var watchlists) = NorgateData.DataAccess.Api.GetAllWatchlists();
            if (result == OperationResult.Success)
            {
                foreach (var watchlist in watchlists)
                {
                    lists.Add(watchlist.Name);
                }
            }
            return lists;
        }

        /// <summary>
        /// Maps the current settings on each call, so a setting change applies to the next fetch.
        /// On success every record becomes a PriceData, prices are rounded only when the adjustment
        /// is None, and the collection's Name is filled in. Otherwise the collection comes back
        /// empty and the reason is stored for LastFailure.
        /// </summary>
        public PriceDataCollection GetPrices(string symbol, DateTime from, DateTime to, int limit)
        {
            Log.Debug("Norgate: GetPrices called");
            var adjustmentType = MapToNorgateAdjustmentType(adjustmentSetting);
            var paddingType = MapToNorgatePaddingType(paddingSetting);
            (OperationResult result, var recs) = NorgateData.DataAccess.Api.GetData(symbol, from, to, paddingType, adjustmentType, limit, "D", true, false);
            PriceDataCollection prices = new PriceDataCollection();
            // A failed call and a success with null or zero records are both treated as no data.
            if (result != OperationResult.Success || recs == null || recs.Count == 0)
            {
                // The reason is logged as a warning once per distinct reason rather than
                // once per call; repeats go to the debug log.
                string why = result == OperationResult.Success ? "success, 0 records" : DescribeResult(result);
                // Remembered per symbol (cleared when data is returned again) so callers can
                // report why a symbol came back empty. Unconditional, unlike the
                // once-per-reason log below.
                _lastFailure[symbol] = result == OperationResult.Success
                    ? "Norgate Data has no bars for " + symbol + " in the requested range"
                    : "Norgate Data: " + why;
                // HashSet is not thread-safe, so Add runs under its own lock. Add returns true
                // only the first time a reason string is seen. For example, two symbols failing
                // with the same error message produce one warning and one debug line.
                bool firstTime;
                lock (_loggedGetDataReasons) { firstTime = _loggedGetDataReasons.Add(why); }
                if (firstTime)
                    Log.Warning("Norgate: GetData returned no data for {Symbol} - {Reason} (from={From:yyyy-MM-dd}, to={To:yyyy-MM-dd}, limit={Limit}, adjustment={Adjustment}, padding={Padding})",
                        symbol, why, from, to, limit, adjustmentType, paddingType);
                else
                    Log.Debug("Norgate: GetData returned no data for {Symbol} - {Reason}", symbol, why);
            }
            // Only a success that carries records clears the stored reason. A later empty success
            // replaces the reason with the no-bars text.
            if (result == OperationResult.Success && recs != null && recs.Count > 0)
                _lastFailure.TryRemove(symbol, out _);

            // Runs for any success, including one with zero records. In that case no bars are
            // added, but Name is still looked up.
            if (result == OperationResult.Success)
            {
                // Unadjusted prices are rounded to 2dp; adjusted modes are passed through as is.
                bool keepRawPrices = adjustmentType == NorgateData.DataAccess.AdjustmentType.None;
                foreach (var rec in recs)
                {
                    // For example, a raw close of 12.3456 becomes 12.35 and a volume of 1500.6
                    // becomes 1501. Adjusted values keep full precision.
                    if (keepRawPrices)
                    {
                        prices.Add(
                            new PriceData
                            {
                                Date = rec.Date,
                                Open = Math.Round(Convert.ToDouble(rec.Open), 2),
                                High = Math.Round(Convert.ToDouble(rec.High), 2),
                                Low = Math.Round(Convert.ToDouble(rec.Low), 2),
                                Close = Math.Round(Convert.ToDouble(rec.Close), 2),
                                Vol = Math.Round(Convert.ToDouble(rec.Volume), 0)
                            }
                            );
                    }
                    else
                    {
                        prices.Add(
                            new PriceData
                            {
                                Date = rec.Date,
                                Open = Convert.ToDouble(rec.Open),
                                High = Convert.ToDouble(rec.High),
                                Low = Convert.ToDouble(rec.Low),
                                Close = Convert.ToDouble(rec.Close),
                                Vol = Convert.ToDouble(rec.Volume)
                            }
                            );
                    }
                }
                // Costs one extra API call per successful fetch. Name becomes an empty string if
                // the lookup fails.
                prices.Name = GetSecurityName(symbol);
            }
            return prices;
        }

        // Norgate's database refresh stamp.
        public static DateTime GetLastDatabaseUpdateTime()
        {
            // Read directly from the API on every call, with no caching and no exception handling
            // here.
            return NorgateData.DataAccess.Api.LastDatabaseUpdateTime;
        }

        // Fundamentals only change on a Norgate database refresh, so results are memoised
        // per symbol+field and the memo is wiped whenever LastDatabaseUpdateTime moves.
        static readonly ConcurrentDictionary<string, (double Value, DateTime EventDate)> _fundamentalCache
            = new ConcurrentDictionary<string, (double Value, DateTime EventDate)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards the two stamp fields below, so only one thread checks and updates them at a time.
        /// </summary>
        static readonly object _fundamentalStampLock = new object();
        /// <summary>
        /// Holds the fields already warned about. It is cleared together with the cache, so a
        /// missing field warns again after a database refresh.
        /// </summary>
        static readonly HashSet<string> _fundamentalFieldsWarned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Once-per-distinct-reason guard for GetData diagnostics (see GetPrices).
        static readonly HashSet<string> _loggedGetDataReasons = new HashSet<string>();

        // Why a symbol's most recent GetPrices came back without data — Success is never
        // stored; the entry is removed when the provider returns data again.
        static readonly ConcurrentDictionary<string, string> _lastFailure
            = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns false and NaN when either argument is blank. Lookups are memoised under
        /// "symbol|field", with both parts trimmed and compared case-insensitively, so " ABC " and
        /// "abc" with the same field share one entry. Failures are cached too, as NaN, so a bad
        /// field name costs one API call per database refresh rather than one per lookup.
        /// </summary>
        public static bool TryGetFundamental(string symbol, string field, out double value, out DateTime date)
        {
            value = double.NaN;
            date = default(DateTime);
            if (string.IsNullOrWhiteSpace(symbol) || string.IsNullOrWhiteSpace(field))
            {
                return false;
            }

            // Drops entries made before a database refresh before the lookup happens, subject to
            // the 30-second throttle on the stamp check.
            InvalidateFundamentalCacheIfDatabaseUpdated();

            string key = symbol.Trim() + "|" + field.Trim();
            // A cached NaN reports false without calling the API again.
            if (_fundamentalCache.TryGetValue(key, out var cached))
            {
                value = cached.Value;
                date = cached.EventDate;
                return !double.IsNaN(value);
            }

            (OperationResult result, double? resultValue, DateTime? resultDate) = NorgateData.DataAccess.Api.GetFundamentals(symbol.Trim(), field.Trim());
            // A success that carries no value takes the failure branch, where DescribeResult
            // reports "success, no value".
            if (result.IsSuccess() && resultValue.HasValue)
            {
                value = resultValue.Value;
                // A missing event date becomes default(DateTime).
                date = resultDate ?? default(DateTime);
            }
            else
            {
                // Warn once per field; repeats go to the debug log.
                bool firstTime;
                // Keyed on the trimmed field name only, so one warning covers that field across
                // all symbols.
                lock (_fundamentalFieldsWarned) { firstTime = _fundamentalFieldsWarned.Add(field.Trim()); }
                if (firstTime)
                    Log.Warning("Norgate: no fundamental value for {Symbol} field '{Field}' ({Result}) — check the field name against Norgate's data-content tables and that the subscription is Gold level or above", symbol, field, DescribeResult(result));
                else
                    Log.Debug("Norgate: no fundamental value for {Symbol} field '{Field}' ({Result})", symbol, field, DescribeResult(result));
            }

            // Stores success and failure alike. On failure the value is still the NaN set at the
            // top of the method.
            _fundamentalCache[key] = (value, date);
            return !double.IsNaN(value);
        }

        // Why a symbol's most recent GetPrices came back without data — null once it has
        // returned data again.
        public static string LastFailure(string symbol)
        {
            // Returns null for a null symbol, when the last fetch for that symbol returned data,
            // or when no fetch has been made. The lookup ignores case.
            return symbol != null && _lastFailure.TryGetValue(symbol, out var why) ? why : null;
        }

        /// <summary>
        /// Turns an OperationResult into readable text for the logs and the failure map. A success
        /// here means the call worked but produced nothing usable.
        /// </summary>
        static string DescribeResult(OperationResult r)
        {
            if (r == null) return "no result";
            if (r.IsSuccess()) return "success, no value";
            var message = r.ErrorMessage;
            return string.IsNullOrWhiteSpace(message) ? "failed, no error message" : message;
        }

        /// <summary>
        /// Reads the stamp at most once per 30 seconds across all threads. For example, calls at 0s
        /// and 10s read the stamp once; a call at 31s reads it again and clears the cache if the
        /// stamp differs from the remembered one. A read that throws returns without clearing, but
        /// the 30-second window has already restarted. The first read of a non-default stamp always
        /// differs from the initial value, so it clears the cache, which is still empty at that
        /// point.
        /// </summary>
        static void InvalidateFundamentalCacheIfDatabaseUpdated()
        {
            DateTime now = DateTime.UtcNow;
            lock (_fundamentalStampLock)
            {
                // The stamp is checked at most once per 30s
                if ((now - _fundamentalStampCheckedUtc).TotalSeconds < 30) return;
                _fundamentalStampCheckedUtc = now;

                DateTime stamp;
                try { stamp = NorgateData.DataAccess.Api.LastDatabaseUpdateTime; }
                catch { return; }
                if (stamp == _fundamentalCacheStamp) return;
                _fundamentalCacheStamp = stamp;
            }

            // Both clears run after the stamp lock is released. The dictionary is concurrent, and
            // the warned set takes its own lock.
            _fundamentalCache.Clear();
            lock (_fundamentalFieldsWarned) { _fundamentalFieldsWarned.Clear(); }
        }
        /// <summary>
        /// The stamp the current cache contents belong to; it stays default until the first
        /// successful read.
        /// </summary>
        static DateTime _fundamentalCacheStamp = default;
        /// <summary>
        /// The start of the current throttle window. Its default value makes the first call read
        /// the stamp.
        /// </summary>
        static DateTime _fundamentalStampCheckedUtc = default;

        /// <summary>
        /// Returns an empty string, not null, when the lookup fails.
        /// </summary>
        public string GetSecurityName(string symbol)
        {
            string secName = string.Empty;
            (OperationResult result, string resempty) = NorgateData.DataAccess.Api.GetSecurityName(symbol);
            if (result == OperationResult.Success)
            {
                secName = resempty;
            }
            return secName;
        }

        /// <summary>
        /// Produces one PriceData per record with only Date and Close set; Close holds the record's
        /// value, and Open, High, Low and Vol stay 0. The padding setting is applied, but the
        /// adjustment setting is not. The result is empty on failure.
        /// </summary>
        public PriceDataCollection GetIndexConstituentTimeSeries(string symbol, string indexName, DateTime from, DateTime to, int limit)
        {
            var paddingType = MapToNorgatePaddingType(paddingSetting);
            (OperationResult result, var recs) = NorgateData.DataAccess.Api.GetIndexConstituentTimeSeries(symbol, indexName, from, to, paddingType, limit);

            PriceDataCollection prices = new PriceDataCollection();
            if (result.IsSuccess())
            {
                foreach (var rec in recs)
                {
                    prices.Add(
                        new PriceData
                        {
                            Date = rec.Date,
                            Close = Convert.ToDouble(rec.Value)
                        }
                        );
                }
            }
            return prices;
        }

        /// <summary>
        /// Has the same shape as GetIndexConstituentTimeSeries: the listing value goes into Close,
        /// the other price fields stay 0, and the result is empty on failure.
        /// </summary>
        public PriceDataCollection GetMajorExchangeListingTimeSeries(string symbol, DateTime from, DateTime to, int limit)
        {
            var paddingType = MapToNorgatePaddingType(paddingSetting);
            (OperationResult result, var recs) = NorgateData.DataAccess.Api.GetMajorExchangeListedTimeSeries(symbol, from, to, paddingType, limit);

            PriceDataCollection prices = new PriceDataCollection();
            if (result.IsSuccess())
            {
                foreach (var rec in recs)
                {
                    prices.Add(
                        new PriceData
                        {
                            Date = rec.Date,
                            Close = Convert.ToDouble(rec.Value)
                        }
                        );
                }
            }
            return prices;
        }

        /// <summary>
        /// Static, so it needs no helper instance. On success it returns the list the API gave;
        /// otherwise it returns a new empty list.
        /// </summary>
        public static List<string> GetIndexConstituentIndexNames()
        {
            List<string> names = new List<string>();
            (OperationResult result, var namesEmpty) = NorgateData.DataAccess.Api.GetAvailableIndexConstituentNames();
            if (result.IsSuccess())
            {
                names = namesEmpty;
            }
            return names;
        }

        /// <summary>
        /// Resolves a watchlist by identifier and returns its securities as symbol and name pairs.
        /// The result is empty when the watchlist cannot be fetched.
        /// </summary>
        public List<SymbolInfo> GetSymbolInfos(string listIdentifier)
        {
            Log.Debug("Norgate: GetSymbolInfos called");
            List<SymbolInfo> symbols = new List<SymbolInfo>();
            (OperationResult result, var list) = NorgateData.DataAccess.Api.GetWatchlist(listIdentifier);
            if (result == OperationResult.Success)
            {
                 list.GetSecurityList(out SecurityList tickers);
                foreach (var ticker in tickers)
                {
                    symbols.Add(new SymbolInfo(ticker.Symbol, ticker.Name));
                }
            }
            return symbols;
        }

        /// <summary>
        /// Returns -1 when the watchlist cannot be fetched, which keeps a failed lookup distinct
        /// from an empty list (0).
        /// </summary>
        public int GetConstituentCount(string listIdentifier)
        {
            Log.Verbose("Norgate: GetConstituentCount called for {ListIdentifier}", listIdentifier);
            int count = -1;
            (OperationResult result, var list) = NorgateData.DataAccess.Api.GetWatchlist(listIdentifier);
            if (result == OperationResult.Success)
            {
                count = list.ConstituentCount;
            }
            return count;
        }

        // Canonical watchlist names, recorded by GetNorgateSymbolLists and looked up
        // case-insensitively; ExactWatchlistName resolves a wrong-case variant to the
        // canonical name.
        static readonly ConcurrentDictionary<string, string> _watchlistNameCase
            = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the name unchanged, including null, when it was never recorded, so it only
        /// resolves names after GetNorgateSymbolLists has run. For example, once a watchlist
        /// "MyList" has been listed, "mylist" maps back to "MyList".
        /// </summary>
        public static string ExactWatchlistName(string name)
        {
            return name != null && _watchlistNameCase.TryGetValue(name, out var canonical) ? canonical : name;
        }

        /// <summary>
        /// The category label that MakeNorgateSymbolList gives every Norgate list.
        /// </summary>
        public const string WatchlistsCategory = "Norgate Data Watchlists";

        /// <summary>
        /// The watchlist categories for the symbol list picker, built from NDU's own watchlists.
        /// </summary>
        public static List<SymbolList> GetNorgateSymbolLists(HashSet<string> favoriteKeys)
        {
            Log.Debug("Norgate: GetNorgateSymbolLists called");
            var lists = new List<SymbolList>();
            (OperationResult result, var watchlists) = NorgateData.DataAccess.Api.GetAllWatchlists();
            // Each watchlist name is recorded for ExactWatchlistName as it is listed. A failed
            // call records nothing and returns an empty list.
            if (result.IsSuccess())
            {
                foreach (var watchlist in watchlists)
                {
                    _watchlistNameCase[watchlist.Name] = watchlist.Name;
                    var list = MakeNorgateSymbolList(watchlist.Name, favoriteKeys);
                    lists.Add(list);
                }
            }
            return lists;
        }

        /// <summary>
        /// One concrete Norgate watchlist as a RemoteApiSymbolList.
        /// </summary>
        public static SymbolList MakeNorgateSymbolList(string watchlistName, HashSet<string> favoriteKeys)
        {
            // Each list gets its own NorgateSymbolListProvider and is identified by the provider's
            // global name plus the watchlist name.
            var list = new RemoteApiSymbolList(new NorgateSymbolListProvider(), NorgatePriceDataProvider.GlobalName, watchlistName);
            list.CategoryName = WatchlistsCategory;
            // favoriteKeys must not be null. Membership is checked against the list's normalized
            // composite key, so stored favourites must use that same normalized form.
            list.IsFavorite = favoriteKeys.Contains(list.NormalizedCompositeKey);
            list.SymbolListSourceDisplayName = NorgatePriceDataProvider.GlobalName;
            return list;
        }
    }

    /// <summary>
    /// Finds the NorgateData assemblies through the updater's per-user registry values. Only a
    /// positive availability result is cached, so every other check re-reads the registry and file
    /// system.
    /// </summary>
    internal static class NorgateApiAssemblyResolve
    {
        /// <summary>
        /// Set only to true, and once true it stays true for the life of the process.
        /// </summary>
        private static bool _IsNorgateDataApiAvailable;

        /// <summary>
        /// Keeps the resolve handler from being attached more than once.
        /// </summary>
        static bool _assemblyresolveadded = false;

        public static void LoadUnresolvedAssemblies()
        {
            if (!_assemblyresolveadded)
            {
                AppDomain.CurrentDomain.AssemblyResolve += LoadNorgateDataAssembly;
                _assemblyresolveadded = true;
            }
        }

        /// <summary>
        /// Loads the NorgateData assemblies from the updater's bin folder.
        /// </summary>
        private static System.Reflection.Assembly LoadNorgateDataAssembly(object sender, ResolveEventArgs args)
        {
            // Parsing the display name leaves only the simple name for comparison, so any version
            // or culture of these assemblies matches.
            var assemblyName = new System.Reflection.AssemblyName(args.Name);
            System.Reflection.Assembly _ass = null;

            // Only the NorgateData assemblies are loaded from the bin folder
            if (assemblyName.Name == "NorgateData.DataAccess.API" || assemblyName.Name == "NorgateData.Storage" ||
                assemblyName.Name == "NorgateData.Storage.IO" || assemblyName.Name == "NorgateData.DataAccess.Core")
            {
                // When the updater is not marked as installed, the handler returns null and the
                // runtime reports the load failure as it normally would.
                if (IsNorgateDataUpdaterInstalled)
                {
                    string path = NorgateDataApiFolder + assemblyName.Name + ".dll";
                    _ass = System.Reflection.Assembly.LoadFrom(path);
                }
            }

            // A null return means this handler does not supply the requested assembly.
            return _ass;
        }

        /// <summary>
        /// Reads the updater's install path from its per-user registry key; false when NDU
        /// was never installed for this user (or the key can't be read at all).
        /// </summary>
        private static bool GetNorgateDataApiPath(out string binPath)
        {
            bool success = false;
            binPath = "";
            try
            {
                // Any exception while reading the key or its value yields false.
                var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\NDU\norgate");

                if (key != null)
                {
                    var value = key.GetValue("installPath");
                    if (value != null)
                    {
                        // The install path is joined to "bin\" with no separator added, so the
                        // stored value is expected to end in one. For example, "D:\Tools\NDU\"
                        // gives "D:\Tools\NDU\bin\". A non-string value makes the cast throw,
                        // which the catch turns into false.
                        string path = (string)value;
                        path = @path + "bin\\";
                        // The path is handed back only when the bin folder exists.
                        if (System.IO.Directory.Exists(path))
                        {
                            binPath = path;
                            success = true;
                        }
                    }
                }
            }
            catch
            {
                success = false;
            }
            return success;
        }

        /// <summary>
        /// True only when the updater has set nduInstalled=1.
        /// </summary>
        private static bool CheckNorgateDataUpdaterRegistryKey()
        {
            bool success = false;
            try
            {
                var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\NDU\norgate");

                if (key != null)
                {
                    var value = key.GetValue("nduInstalled");
                    if (value != null)
                    {
                        // A value that is not an integer makes this cast throw, and the catch
                        // turns that into false.
                        int tmp = (int)value;
                        if (tmp != 1)
                        {
                            success = false;
                        }
                        else
                        {
                            success = true;
                        }
                    }
                }
            }
            catch
            {
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Reads the registry on every access.
        /// </summary>
        private static bool IsNorgateDataUpdaterInstalled => CheckNorgateDataUpdaterRegistryKey();

        /// <summary>
        /// Returns an empty string when the updater is not installed or its bin folder cannot be
        /// found. LoadNorgateDataAssembly puts this folder in front of each assembly file name.
        /// </summary>
        private static string NorgateDataApiFolder
        {
            get
            {
                string path = "";
                if (IsNorgateDataUpdaterInstalled && GetNorgateDataApiPath(out path))
                {
                    if (System.IO.Directory.Exists(path))
                    {
                        return path;
                    }
                    else
                    {
                        return "";
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// Returns the full path of the API assembly, or an empty string when the updater, its path
        /// or the file is missing.
        /// </summary>
        private static string NorgateDataApiLocation
        {
            get
            {
                var location = "";
                if (IsNorgateDataUpdaterInstalled)
                {
                    string path = "";
                    if (GetNorgateDataApiPath(out path))
                    {
                        if (System.IO.File.Exists(path + "NorgateData.DataAccess.API.dll"))
                        {
                            location = path + "NorgateData.DataAccess.API.dll";
                        }
                    }
                }
                return location;
            }
        }

        /// <summary>
        /// Checks the file on each access until it is found, then answers true with no further
        /// checks. An empty location makes File.Exists return false.
        /// </summary>
        public static bool IsNorgateDataApiAvailable
        {
            get
            {
                if (_IsNorgateDataApiAvailable)
                {
                    return true;
                }
                else
                {
                    var apiPath = NorgateDataApiLocation;
                    _IsNorgateDataApiAvailable = System.IO.File.Exists(apiPath);
                    return _IsNorgateDataApiAvailable;
                }
            }
        }
    }
}
