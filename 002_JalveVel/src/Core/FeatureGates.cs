using JalveVel.Licensing;

namespace JalveVel.Core
{
    /// <summary>Features switched by the licence in force.</summary>
    internal static class FeatureGates
    {
        /// <summary>True when the licence's update channel preference is "beta".</summary>
        internal static bool BetaChannel() => string.Equals(Licenser.UpdateChannelPreference, "beta", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>The bring-your-own intraday providers (Alpaca, Schwab) are exposed on the beta channel.</summary>
        internal static bool ByoIntradayProvidersExposed() => BetaChannel();
    }
}
