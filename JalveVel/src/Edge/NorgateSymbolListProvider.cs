/*
 * Exposes Norgate Data watchlists as symbol lists under the Norgate provider's name. Each call
 * reads symbols or counts through a new NorgateApiHelper. Saving always throws, so these lists are
 * read-only here.
 */
using System;
using System.Collections.Generic;
using JalveVel.Edge.DataProviders;

namespace JalveVel.Edge
{
    /// <summary>Norgate Data watchlists, read through the Norgate API; they cannot be saved.</summary>
    internal class NorgateSymbolListProvider : ISymbolListProvider
    {
        public string Name => NorgatePriceDataProvider.GlobalName;

        public List<SymbolInfo> GetSymbolInfos(string listIdentifier) => new NorgateApiHelper().GetSymbolInfos(listIdentifier);

        public int GetConstituentCount(string listIdentifier) => new NorgateApiHelper().GetConstituentCount(listIdentifier);

        public void Save(List<SymbolInfo> symbolInfos, string listIdentifier) =>
            throw new NotSupportedException("Norgate Data watchlists are maintained in the Norgate Data Updater.");
    }
}
