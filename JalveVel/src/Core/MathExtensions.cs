/*
 * Picks the higher of two versions, and names the long trade side.
 */
using System;

namespace JalveVel.Core
{
    internal static class MathExtensions
    {
        internal static Version Max(Version a, Version b) => a >= b ? a : b;
    }

    internal static class TradeDirection
    {
        internal const Edge.Side Long = Edge.Side.Long;
    }
}
