/*
 * Keeps one NorgatePriceDataProvider per adjustment type, created on first request and then
 * reused, so callers that need differently adjusted prices get separate providers. Get copies the
 * registered provider's padding setting on every call, so a later padding change reaches pooled
 * providers the next time they are requested.
 */
namespace JalveVel.Edge.DataProviders
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Shared Norgate provider instances, one per price-adjustment type. The padding type
    /// is taken from the registered Norgate data provider's own padding setting. Instances
    /// live for the engine's lifetime.
    /// </summary>
    internal static class NorgateProviderPool
    {
        static readonly object _lock = new object();
        static readonly Dictionary<NorgateApiHelper.AdjustmentTypeAlias, NorgatePriceDataProvider> _byAdjustment
            = new Dictionary<NorgateApiHelper.AdjustmentTypeAlias, NorgatePriceDataProvider>();

        /// <summary>
        /// Parses case-insensitively and returns the canonical member name, so "totalreturn" gives
        /// "TotalReturn". Unknown names throw.
        /// </summary>
        public static string Normalize(string adjustment)
        {
            if (!Enum.TryParse(adjustment, true, out NorgateApiHelper.AdjustmentTypeAlias alias))
                throw new ArgumentException(
                    "Unknown price adjustment '" + adjustment + "'. Expected None, Capital, CapitalSpecial or TotalReturn.");
            return alias.ToString();
        }

        public static NorgatePriceDataProvider Get(string adjustment)
        {
            if (!Enum.TryParse(adjustment, true, out NorgateApiHelper.AdjustmentTypeAlias alias))
                throw new ArgumentException(
                    "Unknown price adjustment '" + adjustment + "'. Expected None, Capital, CapitalSpecial or TotalReturn.");
            // Looked up outside the lock. When no provider is registered, the pooled provider
            // keeps its current padding.
            NorgatePriceDataProvider reference = (NorgatePriceDataProvider)Providers.GetDataProviderByGlobalName(NorgatePriceDataProvider.GlobalName);
            NorgatePriceDataProvider provider;
            lock (_lock)
            {
                if (!_byAdjustment.TryGetValue(alias, out provider))
                {
                    provider = new NorgatePriceDataProvider { AdjustmentTypeString = alias.ToString() };
                    _byAdjustment[alias] = provider;
                }
            }
            if (reference != null) provider.PaddingTypeString = reference.PaddingTypeString;
            // Called on every Get; the provider's own flag keeps base initialization to a single
            // run.
            provider.Initialize();
            return provider;
        }
    }
}
