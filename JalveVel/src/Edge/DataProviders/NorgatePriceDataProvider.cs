/*
 * Exposes Norgate Data as a selectable price provider that also supplies symbol lists. Every data
 * call goes through a NorgateApiHelper that is built lazily, and only once EngineHost reports the
 * Norgate API available. Until then, or without the API, calls return empty collections or lists.
 * The adjustment and padding strings are also kept locally, so values assigned before the helper
 * exists are applied to it when it is created.
 */
namespace JalveVel.Edge.DataProviders
{
    using System;
    using System.Collections.Generic;
    using JalveVel.Edge.Scripting.DataProvider;
    using JalveVel.Edge.Scripting.SymbolLists;

    [Serializable]
    [DataProvider]
    public sealed class NorgatePriceDataProvider : PriceDataProvider
    {
        public const string GlobalName = "Norgate Data";

        /// <summary>
        /// Stays null until Helper first builds it.
        /// </summary>
        NorgateApiHelper _norgateApiHelper;
        string _adjustmentTypeString;
        string _paddingTypeString;

        // The stored settings win once the helper exists; until then the strings set here
        // are carried over at creation, so assignment order within the serialized form
        // cannot lose them.
        public string AdjustmentTypeString
        {
            get { return Helper?.AdjustmentSettingString ?? _adjustmentTypeString ?? "TotalReturn"; }
            set { _adjustmentTypeString = value; if (Helper != null) Helper.AdjustmentSettingString = value; }
        }

        public string PaddingTypeString
        {
            get { return Helper?.PaddingSettingString ?? _paddingTypeString ?? "None"; }
            set { _paddingTypeString = value; if (Helper != null) Helper.PaddingSettingString = value; }
        }

        // Created on first use, and only when the Norgate API is available.
        readonly object _helperLock = new object();

        /// <summary>
        /// Uses double-checked locking: the unlocked read serves the common path, and the lock
        /// makes sure only one helper is built and that it has its settings before it is published.
        /// While the API is unavailable, each access returns null and checks again.
        /// </summary>
        NorgateApiHelper Helper
        {
            get
            {
                if (_norgateApiHelper != null) return _norgateApiHelper;
                if (!JalveVel.Core.EngineHost.IsNorgateAPIAvailable) return null;
                lock (_helperLock)
                {
                    if (_norgateApiHelper == null)
                    {
                        var helper = new NorgateApiHelper();
                        if (_adjustmentTypeString != null) helper.AdjustmentSettingString = _adjustmentTypeString;
                        if (_paddingTypeString != null) helper.PaddingSettingString = _paddingTypeString;
                        _norgateApiHelper = helper;
                    }
                }
                return _norgateApiHelper;
            }
        }

        public NorgatePriceDataProvider()
        {
            Name = GlobalName;
            Description = "Gets EOD Price data from a local Norgate Data installation";
        }

        bool initialized = false;

        /// <summary>
        /// The flag makes repeated calls run base.Initialize only once. NorgateProviderPool depends
        /// on this, because it calls Initialize on every Get.
        /// </summary>
        public override void Initialize()
        {
            if (!initialized)
            {
                base.Initialize();
                initialized = true;
            }
        }

        /// <summary>
        /// Clearing the flag lets a disposed provider run base.Initialize again on its next
        /// Initialize.
        /// </summary>
        public override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                initialized = false;
            }
        }

        /// <summary>
        /// Always empty; symbols reach callers through watchlists instead.
        /// </summary>
        public override List<SymbolInfo> GetAllSymbols()
        {
            return new List<SymbolInfo>();
        }

        public override List<string> GetSymbolLists()
        {
            return Helper?.GetSymbolLists() ?? new List<string>();
        }

        internal override Edge.Scripting.DataProvider.DataManagerBase DataManager
        {
            get
            {
                // A new data manager is created on every access.
                return new NorgatePriceDataProviderDataManager(this);
            }
        }

        public override PriceDataCollection GetPrices(string symbol)
        {
            // Default DateTime values and a limit of -1 pass unchanged through the helper to the
            // Norgate API.
            return this.GetPrices(symbol, new DateTime(), new DateTime(), -1);
        }

        public override PriceDataCollection GetPrices(string symbol, DateTime from = new DateTime(), DateTime to = new DateTime(), int limit = -1)
        {
            return Helper?.GetPrices(symbol, from, to, limit) ?? new PriceDataCollection();
        }

        // Why the helper's most recent GetPrices for a symbol came back empty, so a
        // failure can be reported with its reason.
        public override string DescribeLastFailure(string symbol)
        {
            // Without a helper, the reason given is the missing updater. Otherwise it is the
            // helper's recorded reason, or null if the last fetch returned data or no fetch has
            // been made.
            if (Helper == null) return "Norgate Data needs the Norgate Data Updater (NDU) on this computer";
            return NorgateApiHelper.LastFailure(symbol);
        }

        public PriceDataCollection GetIndexConstituentTimeSeries(string symbol, string indexName, DateTime from = new DateTime(), DateTime to = new DateTime(), int limit = -1)
        {
            return Helper?.GetIndexConstituentTimeSeries(symbol, indexName, from, to, limit) ?? new PriceDataCollection();
        }

        public PriceDataCollection GetMajorExchangeListingTimeSeries(string symbol, DateTime from = new DateTime(), DateTime to = new DateTime(), int limit = -1)
        {
            return Helper?.GetMajorExchangeListingTimeSeries(symbol, from, to, limit) ?? new PriceDataCollection();
        }

        public override void PopulateCompanyNames(List<SymbolInfo> symbolInfos)
        {
            foreach(SymbolInfo symbolInfo in symbolInfos)
            {
                // Only blank names are filled. Without a helper they become null, and a failed
                // lookup leaves an empty string.
                if (string.IsNullOrEmpty(symbolInfo.Name))
                    symbolInfo.Name = Helper?.GetSecurityName(symbolInfo.Symbol);
            }
        }

        public override bool IsAvailable()
        {
            return true;
        }

        public override bool IsConfigurable()
        {
            return false;
        }

        public override bool IsSelectable()
        {
            return true;
        }

        public override bool IsRestricted()
        {
            return false;
        }

        public override bool ProvidesSymbolLists()
        {
            return true;
        }
    }
}
