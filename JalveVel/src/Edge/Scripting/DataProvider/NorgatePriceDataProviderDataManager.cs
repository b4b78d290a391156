using JalveVel.Edge.DataProviders;

namespace JalveVel.Edge.Scripting.DataProvider
{
    /// <summary>The data manager of a Norgate provider (one per price adjustment).</summary>
    internal sealed class NorgatePriceDataProviderDataManager : PriceDataProviderDataManager
    {
        public NorgatePriceDataProviderDataManager(NorgatePriceDataProvider provider) : base(provider)
        {
        }
    }
}
