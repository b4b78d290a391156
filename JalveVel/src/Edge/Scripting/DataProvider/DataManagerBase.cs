using System;
using System.Collections.Generic;
using System.Threading;

namespace JalveVel.Edge.Scripting.DataProvider
{
    /// <summary>
    /// Base of every data manager: GetData loads a symbol's bars for the window StartTime..EndTime
    /// (the last Limit bars when Limit is positive); the indexer and GetBarSeries keep what they
    /// load per thread when the caching flags are on.
    /// </summary>
    public abstract class DataManagerBase : IDataManager
    {
        readonly ThreadLocal<Dictionary<string, IDataProvider>> dataProviders =
            new ThreadLocal<Dictionary<string, IDataProvider>>(() => new Dictionary<string, IDataProvider>(StringComparer.OrdinalIgnoreCase));
        readonly ThreadLocal<Dictionary<string, BarSeries>> barSeries =
            new ThreadLocal<Dictionary<string, BarSeries>>(() => new Dictionary<string, BarSeries>(StringComparer.OrdinalIgnoreCase));

        public DateTime StartTime { get; set; } = DateTime.MinValue;
        public DateTime EndTime { get; set; } = DateTime.MaxValue;
        public int Limit { get; set; }
        public int FutureBars { get; set; }
        public bool UseReplayMode { get; set; }
        public DateTime ReplayModeDate { get; set; }
        public bool IsBarSeriesCachingEnabled { get; set; }
        public bool IsDataProviderCachingEnabled { get; set; }

        public bool IsUsingReplayMode() => UseReplayMode;

        public virtual IDataProvider GetData(string Code) => CommonDataProvider.Empty;

        // Cached entries are only reused for the window they were loaded for.
        string CacheKey(string code) => $"{code}|{StartTime.Ticks}|{EndTime.Ticks}|{Limit}|{FutureBars}|{UseReplayMode}|{ReplayModeDate.Ticks}";

        public IDataProvider this[string Code]
        {
            get
            {
                if (!IsDataProviderCachingEnabled) return GetData(Code);
                string key = CacheKey(Code);
                if (!dataProviders.Value.TryGetValue(key, out IDataProvider provider))
                    dataProviders.Value[key] = provider = GetData(Code);
                return provider;
            }
        }

        /// <summary>The symbol's bars as a BarSeries, future bars left out.</summary>
        public BarSeries GetBarSeries(string symbol)
        {
            string key = CacheKey(symbol);
            if (IsBarSeriesCachingEnabled && barSeries.Value.TryGetValue(key, out BarSeries cached)) return cached;
            var cdp = this[symbol] as CommonDataProvider;
            int last = cdp == null ? -1 : cdp.Count - cdp.FutureBars - 1;
            if (cdp != null && cdp.FutureBars > 0) cdp = last < 0 ? null : cdp.CreateAsOfView(last, 0);
            var series = new BarSeries(cdp);
            if (IsBarSeriesCachingEnabled) barSeries.Value[key] = series;
            return series;
        }
    }
}
