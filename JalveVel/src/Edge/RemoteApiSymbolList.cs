/*
 * A symbol list whose symbols come from an ISymbolListProvider and whose prices come from the
 * provider registered under a global name. The list identifier doubles as the display name.
 */
using System.Collections.Generic;
using JalveVel.Edge.DataProviders;

namespace JalveVel.Edge
{
    /// <summary>A list served by a vendor API (such as a Norgate watchlist) through its list provider.</summary>
    internal class RemoteApiSymbolList : SymbolList
    {
        readonly ISymbolListProvider provider;
        readonly string priceDataProviderGlobalName;

        public RemoteApiSymbolList(ISymbolListProvider provider, string priceDataProviderGlobalName, string listIdentifier)
        {
            this.provider = provider;
            this.priceDataProviderGlobalName = priceDataProviderGlobalName;
            ListIdentifier = listIdentifier;
            DisplayName = listIdentifier;
        }

        protected override List<SymbolInfo> LoadSymbols() => provider.GetSymbolInfos(ListIdentifier);

        /// <summary>
        /// The price provider is looked up by name on every call rather than held, unlike the list
        /// provider.
        /// </summary>
        public override PriceDataProvider GetPriceDataProvider() => Providers.GetDataProviderByGlobalName(priceDataProviderGlobalName);
    }
}
