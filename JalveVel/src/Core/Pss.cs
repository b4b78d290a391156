/*
 * Keeps four encoded strings, each exposed through a property that passes it through E.DW; TaskPS
 * joins pad with pbd as the key-derivation password and sad with sbd as its salt.
 */
namespace JalveVel.Core
{
    internal static class Pss
    {
        internal static string pad
        {
            get { return E.DW(pa); }
        }

        internal static string pbd
        {
            get { return E.DW(pb); }
        }

        internal static string sad
        {
            get { return E.DW(sa); }
        }

        internal static string sbd
        {
            get { return E.DW(sb); }
        }

        internal static string pa = "de9p5Jxsf3G9lgU0H/gR8A==";

        internal static string pb = "TC6N1F428q8uTWI2SBvx2A==";

        internal static string sa = "LJk5uMeU3A+ifAKqLr7xZg==";

        internal static string sb = "zPinJk9Mw334UACpElgdBw==";
    }
}
