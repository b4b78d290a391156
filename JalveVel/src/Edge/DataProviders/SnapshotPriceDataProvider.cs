/*
 * Serves price bars for one symbol from a snapshot file named by SnapshotFilename, opened lazily
 * through a proxy on first use. GetPrices turns unset dates and negative limits into open bounds,
 * asks the proxy for bars, keeps those inside the date range and copies them into PriceData
 * entries. An unknown symbol or any caught exception yields null. The provider reports itself
 * unselectable, unavailable and unconfigurable, and lists no symbols.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalveVel.Edge.DataProviders
{
    public sealed class SnapshotPriceDataProvider : PriceDataProvider
    {
        public const string GlobalName = "Snapshot";

        public SnapshotPriceDataProvider()
        {
            Name = GlobalName;
            DisplayName = "JalveVel Data Snapshot";
            Description = "Gets prices from an JalveVel data snapshot";
        }

        public string SnapshotFilename { get; set; }

        internal override Edge.Scripting.DataProvider.DataManagerBase DataManager
        {
            get
            {
                // A new data manager wrapping this provider is built on every read of the
                // property.
                return new Edge.Scripting.DataProvider.PriceDataProviderDataManager(this);
            }
        }

        public override List<SymbolInfo> GetAllSymbols()
        {
            // Always empty, so callers cannot discover symbols through this provider.
            return new List<SymbolInfo>();
        }

        public override PriceDataCollection GetPrices(string symbol)
        {
            // These values are already open bounds; -1 becomes int.MaxValue in the overload.
            return GetPrices(symbol, DateTime.MinValue, DateTime.MaxValue, -1);
        }

        public override PriceDataCollection GetPrices(string symbol, DateTime from, DateTime to, int limit)
        {
            PriceDataCollection result = null;

            // default(DateTime) equals DateTime.MinValue, so this leaves from unchanged; only the
            // check on to alters an unset value.
            if (from == default(DateTime))
            {
                from = DateTime.MinValue;
            }

            if (to == default(DateTime))
            {
                to = DateTime.MaxValue;
            }

            // For example, a limit of -1 becomes int.MaxValue, so no cap applies.
            if (limit < 0)
            {
                limit = int.MaxValue;
            }

            try
            {
                if (Snapshot.ContainsSymbol(symbol) == true)
                {
                    result = new PriceDataCollection();
                    var bars = Snapshot.GetBars(symbol, from, to, limit);
                    result.Name = Snapshot.GetName(symbol);
                    foreach (var bar in bars)
                    {
                        // Bars are checked against the inclusive range again after being requested
                        // with it.
                        if (bar.Date >= from && bar.Date <= to)
                        {
                            PriceData data = new PriceData { Open = bar.Open, High = bar.High, Low = bar.Low, Close = bar.Close, Vol = bar.Volume, Date = bar.Date };
                            result.Add(data);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // If an exception occurs partway through the loop, the bars added so far are still
                // returned.
                Serilog.Log.Debug("Exception caught while fetching symbol: {0}, from {1}, to {2}", symbol, from.ToShortDateString(), to.ToShortDateString());
                Serilog.Log.Debug(ex, "Exception");
            }
            return result;
        }


        /// <summary>
        /// Cached proxy, created once and kept even if SnapshotFilename later changes.
        /// </summary>
        JalveVel.Business.SnapshotInfoProxy snapshot = null;

        private JalveVel.Business.SnapshotInfoProxy Snapshot
        {
            get
            {
                // With no filename this stays null, and the ContainsSymbol call in GetPrices then
                // throws and is caught.
                if (snapshot == null && string.IsNullOrEmpty(SnapshotFilename) == false)
                {
                    snapshot = new JalveVel.Business.SnapshotInfoProxy(SnapshotFilename);
                }
                return snapshot;
            }
        }

        public override bool IsSelectable()
        {
            return false;
        }

        public override bool IsAvailable()
        {
            return false;
        }

        public override bool IsRestricted()
        {
            return false;
        }

        public override bool IsConfigurable()
        {
            return false;
        }

        public override bool ProvidesSymbolLists()
        {
            return false;
        }
    }
}
