/*
 * Adapts a PriceDataProvider to the scripts' data manager. GetData asks the provider for one
 * symbol's bars in the current window and packs them into a CommonDataProvider tagged with the
 * code and, when the provider supplies one, the name.
 */
using System;
using System.Linq;
using JalveVel.Edge.DataProviders;

namespace JalveVel.Edge.Scripting.DataProvider
{
    /// <summary>Serves a price data provider's bars to scripts, selectors and reports.</summary>
    internal class PriceDataProviderDataManager : DataManagerBase
    {
        readonly PriceDataProvider provider;

        public PriceDataProviderDataManager(PriceDataProvider provider)
        {
            this.provider = provider;
        }

        public string PriceDataProviderName => provider?.Name;

        /// <summary>
        /// The provider's bars from StartTime to EndTime (or ReplayModeDate in replay mode), the
        /// last Limit of them when Limit is positive.
        /// </summary>
        public override IDataProvider GetData(string Code)
        {
            // The provider is initialized on first use.
            if (!provider.IsInitialized) provider.Initialize();
            DateTime to = UseReplayMode && ReplayModeDate < EndTime ? ReplayModeDate : EndTime;
            // MaxValue is passed as default, which providers such as Yahoo treat as open-ended,
            // and a non-positive Limit is passed as -1, meaning no bound.
            var prices = provider.GetPrices(Code, StartTime, to == DateTime.MaxValue ? default : to, Limit > 0 ? Limit : -1) ?? new PriceDataCollection();
            // Filters and sorts again so that the window and the order hold for whatever the
            // provider returned, and a null result acts as an empty collection.
            var bars = prices.Where(p => p.Date >= StartTime && p.Date <= to).OrderBy(p => p.Date).ToList();
            if (Limit > 0 && bars.Count > Limit) bars = bars.Skip(bars.Count - Limit).ToList();
            // FutureBars carries over, so readers see empty bars projected past the last stored
            // one.
            var result = new CommonDataProvider(this) { FutureBars = FutureBars };
            result.SetStringData("Code", Code);
            if (!string.IsNullOrEmpty(prices.Name)) result.SetStringData("Name", prices.Name);
            // Only six columns are passed, so LoadBinary makes ADJCLOSE a copy of CLOSE.
            result.LoadBinary(new[]
            {
                bars.Select(p => p.Open).ToArray(), bars.Select(p => p.High).ToArray(), bars.Select(p => p.Low).ToArray(),
                bars.Select(p => p.Close).ToArray(), bars.Select(p => p.Vol).ToArray(), bars.Select(p => p.Date.ToOADate()).ToArray(),
            });
            return result;
        }
    }
}
