/*
 * Wraps a symbol list and a price provider handed in by the caller, and gives both back as given.
 */
using System.Collections.Generic;
using JalveVel.Edge.DataProviders;

namespace JalveVel.Edge
{
    /// <summary>A list of given symbols served by a given provider.</summary>
    internal class InMemorySymbolList : SymbolList
    {
        readonly List<SymbolInfo> symbolInfos;
        readonly PriceDataProvider provider;

        public InMemorySymbolList(List<SymbolInfo> symbolInfos, PriceDataProvider provider)
        {
            this.symbolInfos = symbolInfos;
            this.provider = provider;
        }

        /// <summary>
        /// Returns the very list passed to the constructor, so changes the caller makes to it later
        /// show up here.
        /// </summary>
        protected override List<SymbolInfo> LoadSymbols() => symbolInfos;

        public override PriceDataProvider GetPriceDataProvider() => provider;
    }
}
