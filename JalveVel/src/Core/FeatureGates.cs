using System;
using JalveVel.Licensing;

namespace JalveVel.Core;

/// <summary>Features switched on per user: by the update channel the account chose, or by a licence feature.</summary>
public static class FeatureGates
{
    internal const string ByoIntradayFeature = "byo_intraday";

    /// <summary>The account follows the beta update channel.</summary>
    public static bool BetaChannel() =>
        string.Equals(Licenser.UpdateChannelPreference, "beta", StringComparison.OrdinalIgnoreCase);

    /// <summary>The bring-your-own intraday providers (Alpaca, Schwab) are offered: on the beta channel, or
    /// when the licence carries the feature.</summary>
    public static bool ByoIntradayProvidersExposed() => BetaChannel() || Licenser.HasFeature(ByoIntradayFeature);
}
