// Replaces TA-Lib's C# port (TicTacTec.TA.Library.Core) for this project: the candlestick patterns.
// Each pattern is a rule over one shared helper, the candle setting averages (BodyLong, Near, ...), and
// writes 100 (bullish) / -100 (bearish) / 0; Hikkake writes +-200 on its confirmation bar.
using static TicTacTec.TA.Library.Core.CandleSettingType;

namespace TicTacTec.TA.Library
{
    public partial class Core
    {
        public enum CandleSettingType { BodyLong, BodyVeryLong, BodyShort, BodyDoji, ShadowLong, ShadowVeryLong, ShadowShort, ShadowVeryShort, Near, Far, Equal, AllCandleSettings }
        public enum RangeType { RealBody, HighLow, Shadows }

        // Defaults: (range, number of prior candles averaged (0: the candle itself), factor).
        static readonly (RangeType r, int p, double f)[] cs =
        {
            (RangeType.RealBody, 10, 1), (RangeType.RealBody, 10, 3), (RangeType.RealBody, 10, 1), (RangeType.HighLow, 10, 0.1),
            (RangeType.RealBody, 0, 1), (RangeType.RealBody, 0, 2), (RangeType.Shadows, 10, 1), (RangeType.HighLow, 10, 0.1),
            (RangeType.HighLow, 5, 0.2), (RangeType.HighLow, 5, 0.6), (RangeType.HighLow, 5, 0.05)
        };

        /// <summary>Process-wide: changes every later candlestick call.</summary>
        public static RetCode SetCandleSettings(CandleSettingType t, RangeType r, int avgPeriod, double factor)
        {
            if (t < 0 || t >= AllCandleSettings || avgPeriod < 0) return RetCode.BadParam;
            cs[(int)t] = (r, avgPeriod, factor);
            return RetCode.Success;
        }

        sealed class K
        {
            public double[] O, H, L, C;
            public K(double[][] a) { O = a[0]; H = a[1]; L = a[2]; C = a[3]; }
            public double Rb(int i) => Math.Abs(C[i] - O[i]);
            public double Top(int i) => Math.Max(O[i], C[i]);
            public double Bot(int i) => Math.Min(O[i], C[i]);
            public double Us(int i) => H[i] - Top(i);
            public double Ls(int i) => Bot(i) - L[i];
            public int Col(int i) => C[i] >= O[i] ? 1 : -1;
            public bool W(int i) => C[i] >= O[i];
            public bool Bk(int i) => C[i] < O[i];
            double Range(RangeType r, int i) => r == RangeType.RealBody ? Rb(i) : r == RangeType.HighLow ? H[i] - L[i] : Us(i) + Ls(i);
            // The setting's threshold at candle i: factor times the average range of the p candles before i.
            public double A(CandleSettingType t, int i)
            {
                var s = cs[(int)t]; double v = 0;
                if (s.p == 0) v = Range(s.r, i); else { for (int j = Math.Max(0, i - s.p); j < i; j++) v += Range(s.r, j); v /= s.p; }
                return s.f * v / (s.r == RangeType.Shadows ? 2 : 1);
            }
            public bool Lg(int i) => Rb(i) > A(BodyLong, i);
            public bool Sh(int i) => Rb(i) < A(BodyShort, i);
            public bool Dj(int i) => Rb(i) <= A(BodyDoji, i);
            public bool Maru(int i) => Lg(i) && Us(i) < A(ShadowVeryShort, i) && Ls(i) < A(ShadowVeryShort, i);
            public bool Hammer(int i) => Sh(i) && Ls(i) > A(ShadowLong, i) && Us(i) < A(ShadowVeryShort, i);
            public bool Gap(int i, int j, int d) => d > 0 ? Bot(i) > Top(j) : Top(i) < Bot(j);     // real bodies
            public bool GapHL(int i, int j, int d) => d > 0 ? L[i] > H[j] : H[i] < L[j];          // whole candles
            public bool All(int a, int z, Func<int, bool> g) { for (int j = a; j <= z; j++) if (!g(j)) return false; return true; }
            public bool Opens(int i, int j) => O[i] > O[j] && O[i] <= C[j] + A(Near, j);          // opens within or near white body j
        }

        sealed class Pat
        {
            readonly int off; readonly CandleSettingType[] used; readonly Func<K, int, double, int> rule; public int Min;
            public Pat(int off, Func<K, int, double, int> rule, params CandleSettingType[] used) { this.off = off; this.rule = rule; this.used = used; }
            public int Lb => off + Math.Max(Min, used.Length == 0 ? 0 : used.Max(t => cs[(int)t].p));
            public RetCode Run(int s, int e, double[] o, double[] h, double[] l, double[] c, double pen, out int b, out int n, int[] r)
                => Core.Run(s, e, pen < 0 ? -1 : Lb, new[] { o, h, l, c }, (a, _) => { var k = new K(a); int lb = Lb; return new[] { Map(a[0].Length, lb, i => rule(k, i, pen)) }; }, out b, out n, r);
        }

        static int Star(K k, int i, double pen, int d, bool doji) => k.Col(i - 2) == -d && k.Lg(i - 2) && (doji ? k.Dj(i - 1) : k.Rb(i - 1) <= k.A(BodyShort, i - 1))
            && k.Gap(i - 1, i - 2, -d) && k.Col(i) == d && k.Rb(i) > k.A(BodyShort, i) && d * (k.C[i] - k.C[i - 2]) > k.Rb(i - 2) * pen ? 100 * d : 0;

        // Hikkake: a pattern ending at j (sign from pat) gives +-100 there, and +-200 on the first close within
        // three bars that passes the high (bullish) or low (bearish) of bar j-1; a newer pattern replaces it.
        static int Hk(K k, int i, Func<int, int> pat)
        {
            int p = pat(i); if (p != 0) return 100 * p;
            for (int j = i - 1; j >= i - 3; j--)
                if ((p = pat(j)) != 0)
                {
                    int jj = j, pp = p; Func<int, bool> ok = m => pp > 0 ? k.C[m] > k.H[jj - 1] : k.C[m] < k.L[jj - 1];
                    return ok(i) && !Enumerable.Range(j + 1, i - j - 1).Any(ok) ? 200 * p : 0;
                }
            return 0;
        }
        static int Breakout(K k, int j) => k.H[j] < k.H[j - 1] && k.L[j] < k.L[j - 1] ? 1 : k.H[j] > k.H[j - 1] && k.L[j] > k.L[j - 1] ? -1 : 0;
        static bool Inside(K k, int j) => k.H[j] < k.H[j - 1] && k.L[j] > k.L[j - 1];

        static readonly Pat
            crows2 = new Pat(2, (k, i, _) => k.W(i - 2) && k.Lg(i - 2) && k.Bk(i - 1) && k.Gap(i - 1, i - 2, 1) && k.Bk(i) && k.O[i] < k.O[i - 1] && k.O[i] > k.C[i - 1]
                && k.C[i] > k.O[i - 2] && k.C[i] < k.C[i - 2] ? -100 : 0, BodyLong),
            blackCrows3 = new Pat(3, (k, i, _) => k.W(i - 3) && k.All(i - 2, i, j => k.Bk(j) && k.Ls(j) < k.A(ShadowVeryShort, j)) && k.O[i - 1] < k.O[i - 2] && k.O[i - 1] > k.C[i - 2]
                && k.O[i] < k.O[i - 1] && k.O[i] > k.C[i - 1] && k.H[i - 3] > k.C[i - 2] && k.C[i - 2] > k.C[i - 1] && k.C[i - 1] > k.C[i] ? -100 : 0, ShadowVeryShort),
            inside3 = new Pat(2, (k, i, _) => k.Lg(i - 2) && k.Sh(i - 1) && k.Top(i - 1) < k.Top(i - 2) && k.Bot(i - 1) > k.Bot(i - 2) && k.Col(i) == -k.Col(i - 2)
                && k.Col(i) * (k.C[i] - k.O[i - 2]) > 0 ? 100 * k.Col(i) : 0, BodyLong, BodyShort),
            lineStrike3 = new Pat(3, (k, i, _) =>
            {
                int d = k.Col(i - 1); bool Near(int a, int j) => k.O[a] >= k.Bot(j) - k.A(CandleSettingType.Near, j) && k.O[a] <= k.Top(j) + k.A(CandleSettingType.Near, j);
                return k.Col(i - 3) == d && k.Col(i - 2) == d && k.Col(i) == -d && Near(i - 2, i - 3) && Near(i - 1, i - 2) && d * (k.C[i - 1] - k.C[i - 2]) > 0 && d * (k.C[i - 2] - k.C[i - 3]) > 0
                    && d * (k.O[i] - k.C[i - 1]) > 0 && d * (k.C[i] - k.O[i - 3]) < 0 ? 100 * d : 0;
            }, Near),
            outside3 = new Pat(2, (k, i, _) => k.Col(i - 2) == -k.Col(i - 1) && k.Top(i - 1) > k.Top(i - 2) && k.Bot(i - 1) < k.Bot(i - 2)
                && k.Col(i - 1) * (k.C[i] - k.C[i - 1]) > 0 ? 100 * k.Col(i - 1) : 0),
            starsInSouth3 = new Pat(2, (k, i, _) => k.All(i - 2, i, k.Bk) && k.Lg(i - 2) && k.Ls(i - 2) > k.A(ShadowLong, i - 2) && k.Rb(i - 1) < k.Rb(i - 2)
                && k.O[i - 1] > k.C[i - 2] && k.O[i - 1] <= k.H[i - 2] && k.L[i - 1] < k.C[i - 2] && k.L[i - 1] >= k.L[i - 2] && k.Ls(i - 1) > k.A(ShadowVeryShort, i - 1)
                && k.Sh(i) && k.Ls(i) < k.A(ShadowVeryShort, i) && k.Us(i) < k.A(ShadowVeryShort, i) && k.L[i] > k.L[i - 1] && k.H[i] < k.H[i - 1] ? 100 : 0,
                BodyLong, ShadowLong, ShadowVeryShort, BodyShort),
            whiteSoldiers3 = new Pat(2, (k, i, _) => k.All(i - 2, i, j => k.W(j) && k.Us(j) < k.A(ShadowVeryShort, j)) && k.C[i] > k.C[i - 1] && k.C[i - 1] > k.C[i - 2]
                && k.Opens(i - 1, i - 2) && k.Opens(i, i - 1) && k.Rb(i - 1) > k.Rb(i - 2) - k.A(Far, i - 2) && k.Rb(i) > k.Rb(i - 1) - k.A(Far, i - 1)
                && k.Rb(i) > k.A(BodyShort, i) ? 100 : 0, ShadowVeryShort, Near, Far, BodyShort),
            abandonedBaby = new Pat(2, (k, i, pen) =>
            {
                int d = k.Col(i);
                return k.Lg(i - 2) && k.Dj(i - 1) && k.Rb(i) > k.A(BodyShort, i) && k.Col(i - 2) == -d && k.GapHL(i - 1, i - 2, -d) && k.GapHL(i, i - 1, d)
                    && d * (k.C[i] - k.C[i - 2]) > k.Rb(i - 2) * pen ? 100 * d : 0;
            }, BodyLong, BodyDoji, BodyShort),
            advanceBlock = new Pat(2, (k, i, _) => k.All(i - 2, i, k.W) && k.C[i] > k.C[i - 1] && k.C[i - 1] > k.C[i - 2] && k.Opens(i - 1, i - 2) && k.Opens(i, i - 1)
                && k.Lg(i - 2) && k.Us(i - 2) < k.A(ShadowShort, i - 2)
                && (k.Rb(i - 1) < k.Rb(i - 2) - k.A(Far, i - 2) && k.Rb(i) < k.Rb(i - 1) + k.A(Near, i - 1) || k.Rb(i) < k.Rb(i - 1) - k.A(Far, i - 1)
                    || k.Rb(i) < k.Rb(i - 1) && k.Rb(i - 1) < k.Rb(i - 2) && (k.Us(i) > k.A(ShadowShort, i) || k.Us(i - 1) > k.A(ShadowShort, i - 1))
                    || k.Rb(i) < k.Rb(i - 1) && k.Us(i) > k.A(ShadowLong, i)) ? -100 : 0, Near, Far, BodyLong, ShadowShort, ShadowLong),
            beltHold = new Pat(0, (k, i, _) => k.Lg(i) && (k.W(i) ? k.Ls(i) : k.Us(i)) < k.A(ShadowVeryShort, i) ? 100 * k.Col(i) : 0, BodyLong, ShadowVeryShort),
            breakaway = new Pat(4, (k, i, _) =>
            {
                int d = k.Col(i - 4);
                return k.Lg(i - 4) && k.Col(i - 3) == d && k.Col(i - 1) == d && k.Col(i) == -d && k.Gap(i - 3, i - 4, d)
                    && d * (k.H[i - 2] - k.H[i - 3]) > 0 && d * (k.L[i - 2] - k.L[i - 3]) > 0 && d * (k.H[i - 1] - k.H[i - 2]) > 0 && d * (k.L[i - 1] - k.L[i - 2]) > 0
                    && d * (k.C[i] - k.O[i - 3]) < 0 && d * (k.C[i] - k.C[i - 4]) > 0 ? -100 * d : 0;
            }, BodyLong),
            closingMarubozu = new Pat(0, (k, i, _) => k.Lg(i) && (k.W(i) ? k.Us(i) : k.Ls(i)) < k.A(ShadowVeryShort, i) ? 100 * k.Col(i) : 0, BodyLong, ShadowVeryShort),
            concealBabysWall = new Pat(3, (k, i, _) => k.All(i - 3, i, k.Bk) && k.All(i - 3, i - 2, j => k.Us(j) < k.A(ShadowVeryShort, j) && k.Ls(j) < k.A(ShadowVeryShort, j))
                && k.Gap(i - 1, i - 2, -1) && k.Us(i - 1) > k.A(ShadowVeryShort, i - 1) && k.H[i - 1] > k.C[i - 2] && k.H[i] > k.H[i - 1] && k.L[i] < k.L[i - 1] ? 100 : 0, ShadowVeryShort),
            counterAttack = new Pat(1, (k, i, _) => k.Col(i - 1) == -k.Col(i) && k.Lg(i - 1) && k.Lg(i) && Math.Abs(k.C[i] - k.C[i - 1]) <= k.A(Equal, i - 1) ? 100 * k.Col(i) : 0, Equal, BodyLong),
            darkCloudCover = new Pat(1, (k, i, pen) => k.W(i - 1) && k.Lg(i - 1) && k.Bk(i) && k.O[i] > k.H[i - 1] && k.C[i] > k.O[i - 1]
                && k.C[i] < k.C[i - 1] - k.Rb(i - 1) * pen ? -100 : 0, BodyLong),
            doji = new Pat(0, (k, i, _) => k.Dj(i) ? 100 : 0, BodyDoji),
            dojiStar = new Pat(1, (k, i, _) => k.Lg(i - 1) && k.Dj(i) && k.Gap(i, i - 1, k.Col(i - 1)) ? -100 * k.Col(i - 1) : 0, BodyLong, BodyDoji),
            dragonflyDoji = new Pat(0, (k, i, _) => k.Dj(i) && k.Us(i) < k.A(ShadowVeryShort, i) && k.Ls(i) > k.A(ShadowVeryShort, i) ? 100 : 0, BodyDoji, ShadowVeryShort),
            engulfing = new Pat(2, (k, i, _) => k.Col(i) == -k.Col(i - 1) && k.Top(i) > k.Top(i - 1) && k.Bot(i) < k.Bot(i - 1)
                ? 100 * k.Col(i) : 0),
            eveningDojiStar = new Pat(2, (k, i, pen) => Star(k, i, pen, -1, true), BodyLong, BodyDoji, BodyShort),
            eveningStar = new Pat(2, (k, i, pen) => Star(k, i, pen, -1, false), BodyLong, BodyShort),
            morningDojiStar = new Pat(2, (k, i, pen) => Star(k, i, pen, 1, true), BodyLong, BodyDoji, BodyShort),
            morningStar = new Pat(2, (k, i, pen) => Star(k, i, pen, 1, false), BodyLong, BodyShort),
            gapSideSideWhite = new Pat(2, (k, i, _) =>
            {
                int d = k.Gap(i - 1, i - 2, 1) && k.Gap(i, i - 2, 1) ? 1 : k.Gap(i - 1, i - 2, -1) && k.Gap(i, i - 2, -1) ? -1 : 0;
                return d != 0 && k.W(i - 1) && k.W(i) && Math.Abs(k.Rb(i) - k.Rb(i - 1)) < k.A(Near, i - 1) && Math.Abs(k.O[i] - k.O[i - 1]) < k.A(Equal, i - 1) ? 100 * d : 0;
            }, Near, Equal),
            gravestoneDoji = new Pat(0, (k, i, _) => k.Dj(i) && k.Ls(i) < k.A(ShadowVeryShort, i) && k.Us(i) > k.A(ShadowVeryShort, i) ? 100 : 0, BodyDoji, ShadowVeryShort),
            hammer = new Pat(1, (k, i, _) => k.Hammer(i) && k.Bot(i) <= k.L[i - 1] + k.A(Near, i - 1) ? 100 : 0, BodyShort, ShadowLong, ShadowVeryShort, Near),
            hangingMan = new Pat(1, (k, i, _) => k.Hammer(i) && k.Bot(i) >= k.H[i - 1] - k.A(Near, i - 1) ? -100 : 0, BodyShort, ShadowLong, ShadowVeryShort, Near),
            harami = new Pat(1, (k, i, _) => k.Lg(i - 1) && k.Sh(i) && k.Top(i) < k.Top(i - 1) && k.Bot(i) > k.Bot(i - 1) ? -100 * k.Col(i - 1) : 0, BodyLong, BodyShort),
            haramiCross = new Pat(1, (k, i, _) => k.Lg(i - 1) && k.Dj(i) && k.Top(i) < k.Top(i - 1) && k.Bot(i) > k.Bot(i - 1) ? -100 * k.Col(i - 1) : 0, BodyLong, BodyDoji),
            hikkake = new Pat(5, (k, i, _) => Hk(k, i, j => Inside(k, j - 1) ? Breakout(k, j) : 0)),
            hikkakeMod = new Pat(5, (k, i, _) => Hk(k, i, j =>
            {
                int d = Inside(k, j - 2) && Inside(k, j - 1) ? Breakout(k, j) : 0;
                return d > 0 && k.C[j - 2] <= k.L[j - 2] + k.A(Near, j - 2) || d < 0 && k.C[j - 2] >= k.H[j - 2] - k.A(Near, j - 2) ? d : 0;
            }), Near) { Min = 1 },
            homingPigeon = new Pat(1, (k, i, _) => k.Bk(i - 1) && k.Bk(i) && k.Lg(i - 1) && k.Sh(i) && k.O[i] < k.O[i - 1] && k.C[i] > k.C[i - 1] ? 100 : 0, BodyLong, BodyShort),
            identical3Crows = new Pat(2, (k, i, _) => k.All(i - 2, i, j => k.Bk(j) && k.Ls(j) < k.A(ShadowVeryShort, j)) && k.C[i - 2] > k.C[i - 1] && k.C[i - 1] > k.C[i]
                && Math.Abs(k.O[i - 1] - k.C[i - 2]) <= k.A(Equal, i - 2) && Math.Abs(k.O[i] - k.C[i - 1]) <= k.A(Equal, i - 1) ? -100 : 0, ShadowVeryShort, Equal),
            inNeck = new Pat(1, (k, i, _) => k.Bk(i - 1) && k.Lg(i - 1) && k.W(i) && k.O[i] < k.L[i - 1] && k.C[i] >= k.C[i - 1] && k.C[i] <= k.C[i - 1] + k.A(Equal, i - 1) ? -100 : 0, Equal, BodyLong),
            invertedHammer = new Pat(1, (k, i, _) => k.Sh(i) && k.Us(i) > k.A(ShadowLong, i) && k.Ls(i) < k.A(ShadowVeryShort, i) && k.Gap(i, i - 1, -1) ? 100 : 0, BodyShort, ShadowLong, ShadowVeryShort),
            kicking = new Pat(1, (k, i, _) => k.Maru(i - 1) && k.Maru(i) && k.Col(i) == -k.Col(i - 1) && k.GapHL(i, i - 1, k.Col(i)) ? 100 * k.Col(i) : 0, ShadowVeryShort, BodyLong),
            kickingByLength = new Pat(1, (k, i, _) => k.Maru(i - 1) && k.Maru(i) && k.Col(i) == -k.Col(i - 1) && k.GapHL(i, i - 1, k.Col(i))
                ? 100 * k.Col(k.Rb(i) > k.Rb(i - 1) ? i : i - 1) : 0, ShadowVeryShort, BodyLong),
            ladderBottom = new Pat(4, (k, i, _) => k.All(i - 4, i - 1, k.Bk) && k.O[i - 4] > k.O[i - 3] && k.O[i - 3] > k.O[i - 2] && k.C[i - 4] > k.C[i - 3] && k.C[i - 3] > k.C[i - 2]
                && k.Us(i - 1) > k.A(ShadowVeryShort, i - 1) && k.W(i) && k.O[i] > k.O[i - 1] && k.C[i] > k.H[i - 1] ? 100 : 0, ShadowVeryShort),
            longLeggedDoji = new Pat(0, (k, i, _) => k.Dj(i) && (k.Ls(i) > k.A(ShadowLong, i) || k.Us(i) > k.A(ShadowLong, i)) ? 100 : 0, BodyDoji, ShadowLong),
            longLine = new Pat(0, (k, i, _) => k.Lg(i) && k.Us(i) < k.A(ShadowShort, i) && k.Ls(i) < k.A(ShadowShort, i) ? 100 * k.Col(i) : 0, BodyLong, ShadowShort),
            marubozu = new Pat(0, (k, i, _) => k.Maru(i) ? 100 * k.Col(i) : 0, BodyLong, ShadowVeryShort),
            matHold = new Pat(4, (k, i, pen) => k.W(i - 4) && k.Lg(i - 4) && k.All(i - 3, i - 1, k.Sh) && k.Bk(i - 3) && k.Gap(i - 3, i - 4, 1)
                && k.Top(i - 2) < k.Top(i - 3) && k.Top(i - 1) < k.Top(i - 2) && k.All(i - 3, i - 1, j => k.Bot(j) > k.C[i - 4] - k.Rb(i - 4) * pen)
                && k.W(i) && k.O[i] > k.C[i - 1] && k.C[i] > Math.Max(k.H[i - 3], Math.Max(k.H[i - 2], k.H[i - 1])) ? 100 : 0, BodyShort, BodyLong),
            matchingLow = new Pat(1, (k, i, _) => k.Bk(i - 1) && k.Bk(i) && Math.Abs(k.C[i] - k.C[i - 1]) <= k.A(Equal, i - 1) ? 100 : 0, Equal),
            onNeck = new Pat(1, (k, i, _) => k.Bk(i - 1) && k.Lg(i - 1) && k.W(i) && k.O[i] < k.L[i - 1] && Math.Abs(k.C[i] - k.L[i - 1]) <= k.A(Equal, i - 1) ? -100 : 0, Equal, BodyLong),
            piercing = new Pat(1, (k, i, _) => k.Bk(i - 1) && k.Lg(i - 1) && k.W(i) && k.Lg(i) && k.O[i] < k.L[i - 1] && k.C[i] < k.O[i - 1]
                && k.C[i] > k.C[i - 1] + k.Rb(i - 1) * 0.5 ? 100 : 0, BodyLong),
            rickshawMan = new Pat(0, (k, i, _) =>
            {
                double mid = (k.H[i] + k.L[i]) / 2, nr = k.A(Near, i);
                return k.Dj(i) && k.Ls(i) > k.A(ShadowLong, i) && k.Us(i) > k.A(ShadowLong, i) && k.Bot(i) <= mid + nr && k.Top(i) >= mid - nr ? 100 : 0;
            }, BodyDoji, ShadowLong, Near),
            riseFall3Methods = new Pat(4, (k, i, _) =>
            {
                int d = k.Col(i - 4);
                return k.Lg(i - 4) && k.Lg(i) && k.Col(i) == d && k.All(i - 3, i - 1, j => k.Sh(j) && k.Col(j) == -d && k.Top(j) < k.H[i - 4] && k.Bot(j) > k.L[i - 4])
                    && d * (k.C[i - 2] - k.C[i - 3]) < 0 && d * (k.C[i - 1] - k.C[i - 2]) < 0 && d * (k.O[i] - k.C[i - 1]) > 0 && d * (k.C[i] - k.C[i - 4]) > 0 ? 100 * d : 0;
            }, BodyShort, BodyLong),
            separatingLines = new Pat(1, (k, i, _) => k.Col(i - 1) == -k.Col(i) && Math.Abs(k.O[i] - k.O[i - 1]) <= k.A(Equal, i - 1) && k.Lg(i)
                && (k.W(i) ? k.Ls(i) : k.Us(i)) < k.A(ShadowVeryShort, i) ? 100 * k.Col(i) : 0, ShadowVeryShort, BodyLong, Equal),
            shootingStar = new Pat(1, (k, i, _) => k.Sh(i) && k.Us(i) > k.A(ShadowLong, i) && k.Ls(i) < k.A(ShadowVeryShort, i) && k.Gap(i, i - 1, 1) ? -100 : 0, BodyShort, ShadowLong, ShadowVeryShort),
            shortLine = new Pat(0, (k, i, _) => k.Sh(i) && k.Us(i) < k.A(ShadowShort, i) && k.Ls(i) < k.A(ShadowShort, i) ? 100 * k.Col(i) : 0, BodyShort, ShadowShort),
            spinningTop = new Pat(0, (k, i, _) => k.Sh(i) && k.Us(i) > k.Rb(i) && k.Ls(i) > k.Rb(i) ? 100 * k.Col(i) : 0, BodyShort),
            stalledPattern = new Pat(2, (k, i, _) => k.All(i - 2, i, k.W) && k.C[i] > k.C[i - 1] && k.C[i - 1] > k.C[i - 2] && k.Lg(i - 2) && k.Lg(i - 1)
                && k.Us(i - 1) < k.A(ShadowVeryShort, i - 1) && k.Opens(i - 1, i - 2) && k.Sh(i) && k.O[i] >= k.C[i - 1] - k.Rb(i) - k.A(Near, i - 1) ? -100 : 0,
                BodyLong, BodyShort, ShadowVeryShort, Near),
            stickSandwich = new Pat(2, (k, i, _) => k.Bk(i - 2) && k.W(i - 1) && k.Bk(i) && k.L[i - 1] > k.C[i - 2] && Math.Abs(k.C[i] - k.C[i - 2]) <= k.A(Equal, i - 2) ? 100 : 0, Equal),
            takuri = new Pat(0, (k, i, _) => k.Dj(i) && k.Us(i) < k.A(ShadowVeryShort, i) && k.Ls(i) > k.A(ShadowVeryLong, i) ? 100 : 0, BodyDoji, ShadowVeryShort, ShadowVeryLong),
            tasukiGap = new Pat(2, (k, i, _) =>
            {
                int d = k.Col(i - 1);
                return k.Col(i - 2) == d && k.Col(i) == -d && k.Gap(i - 1, i - 2, d) && k.O[i] < k.Top(i - 1) && k.O[i] > k.Bot(i - 1)
                    && (d > 0 ? k.C[i] < k.Bot(i - 1) && k.C[i] > k.Top(i - 2) : k.C[i] > k.Top(i - 1) && k.C[i] < k.Bot(i - 2))
                    && Math.Abs(k.Rb(i - 1) - k.Rb(i)) < k.A(Near, i - 1) ? 100 * d : 0;
            }, Near),
            thrusting = new Pat(1, (k, i, _) => k.Bk(i - 1) && k.Lg(i - 1) && k.W(i) && k.O[i] < k.L[i - 1] && k.C[i] > k.C[i - 1] + k.A(Equal, i - 1)
                && k.C[i] <= k.C[i - 1] + k.Rb(i - 1) * 0.5 ? -100 : 0, Equal, BodyLong),
            tristar = new Pat(2, (k, i, _) => !k.All(i - 2, i, k.Dj) ? 0 : k.Gap(i - 1, i - 2, 1) && k.Top(i) < k.Top(i - 1) ? -100
                : k.Gap(i - 1, i - 2, -1) && k.Bot(i) > k.Bot(i - 1) ? 100 : 0, BodyDoji),
            unique3River = new Pat(2, (k, i, _) => k.Lg(i - 2) && k.Bk(i - 2) && k.Bk(i - 1) && k.C[i - 1] > k.C[i - 2] && k.O[i - 1] <= k.O[i - 2] && k.L[i - 1] < k.L[i - 2]
                && k.Sh(i) && k.W(i) && k.C[i] < k.C[i - 1] && k.O[i] > k.L[i - 1] ? 100 : 0, BodyLong, BodyShort),
            upsideGap2Crows = new Pat(2, (k, i, _) => k.W(i - 2) && k.Lg(i - 2) && k.Bk(i - 1) && k.Sh(i - 1) && k.Gap(i - 1, i - 2, 1) && k.Bk(i)
                && k.O[i] > k.O[i - 1] && k.C[i] < k.C[i - 1] && k.C[i] > k.C[i - 2] ? -100 : 0, BodyLong, BodyShort),
            xSideGap3Methods = new Pat(2, (k, i, _) =>
            {
                int d = k.Col(i - 2);
                return k.Col(i - 1) == d && k.Col(i) == -d && k.Gap(i - 1, i - 2, d) && k.O[i] < k.Top(i - 1) && k.O[i] > k.Bot(i - 1)
                    && k.C[i] < k.Top(i - 2) && k.C[i] > k.Bot(i - 2) ? 100 * d : 0;
            });

        public static int Cdl2CrowsLookback() => crows2.Lb;
        public static RetCode Cdl2Crows(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => crows2.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int Cdl3BlackCrowsLookback() => blackCrows3.Lb;
        public static RetCode Cdl3BlackCrows(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => blackCrows3.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int Cdl3InsideLookback() => inside3.Lb;
        public static RetCode Cdl3Inside(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => inside3.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int Cdl3LineStrikeLookback() => lineStrike3.Lb;
        public static RetCode Cdl3LineStrike(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => lineStrike3.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int Cdl3OutsideLookback() => outside3.Lb;
        public static RetCode Cdl3Outside(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => outside3.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int Cdl3StarsInSouthLookback() => starsInSouth3.Lb;
        public static RetCode Cdl3StarsInSouth(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => starsInSouth3.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int Cdl3WhiteSoldiersLookback() => whiteSoldiers3.Lb;
        public static RetCode Cdl3WhiteSoldiers(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => whiteSoldiers3.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlAbandonedBabyLookback(double pen) => D(pen, 0.3) < 0 ? -1 : abandonedBaby.Lb;
        public static RetCode CdlAbandonedBaby(int s, int e, double[] o, double[] h, double[] l, double[] c, double pen, out int b, out int n, int[] r) => abandonedBaby.Run(s, e, o, h, l, c, D(pen, 0.3), out b, out n, r);
        public static int CdlAdvanceBlockLookback() => advanceBlock.Lb;
        public static RetCode CdlAdvanceBlock(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => advanceBlock.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlBeltHoldLookback() => beltHold.Lb;
        public static RetCode CdlBeltHold(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => beltHold.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlBreakawayLookback() => breakaway.Lb;
        public static RetCode CdlBreakaway(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => breakaway.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlClosingMarubozuLookback() => closingMarubozu.Lb;
        public static RetCode CdlClosingMarubozu(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => closingMarubozu.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlConcealBabysWallLookback() => concealBabysWall.Lb;
        public static RetCode CdlConcealBabysWall(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => concealBabysWall.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlCounterAttackLookback() => counterAttack.Lb;
        public static RetCode CdlCounterAttack(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => counterAttack.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlDarkCloudCoverLookback(double pen) => D(pen, 0.5) < 0 ? -1 : darkCloudCover.Lb;
        public static RetCode CdlDarkCloudCover(int s, int e, double[] o, double[] h, double[] l, double[] c, double pen, out int b, out int n, int[] r) => darkCloudCover.Run(s, e, o, h, l, c, D(pen, 0.5), out b, out n, r);
        public static int CdlDojiLookback() => doji.Lb;
        public static RetCode CdlDoji(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => doji.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlDojiStarLookback() => dojiStar.Lb;
        public static RetCode CdlDojiStar(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => dojiStar.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlDragonflyDojiLookback() => dragonflyDoji.Lb;
        public static RetCode CdlDragonflyDoji(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => dragonflyDoji.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlEngulfingLookback() => engulfing.Lb;
        public static RetCode CdlEngulfing(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => engulfing.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlEveningDojiStarLookback(double pen) => D(pen, 0.3) < 0 ? -1 : eveningDojiStar.Lb;
        public static RetCode CdlEveningDojiStar(int s, int e, double[] o, double[] h, double[] l, double[] c, double pen, out int b, out int n, int[] r) => eveningDojiStar.Run(s, e, o, h, l, c, D(pen, 0.3), out b, out n, r);
        public static int CdlEveningStarLookback(double pen) => D(pen, 0.3) < 0 ? -1 : eveningStar.Lb;
        public static RetCode CdlEveningStar(int s, int e, double[] o, double[] h, double[] l, double[] c, double pen, out int b, out int n, int[] r) => eveningStar.Run(s, e, o, h, l, c, D(pen, 0.3), out b, out n, r);
        public static int CdlGapSideSideWhiteLookback() => gapSideSideWhite.Lb;
        public static RetCode CdlGapSideSideWhite(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => gapSideSideWhite.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlGravestoneDojiLookback() => gravestoneDoji.Lb;
        public static RetCode CdlGravestoneDoji(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => gravestoneDoji.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlHammerLookback() => hammer.Lb;
        public static RetCode CdlHammer(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => hammer.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlHangingManLookback() => hangingMan.Lb;
        public static RetCode CdlHangingMan(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => hangingMan.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlHaramiLookback() => harami.Lb;
        public static RetCode CdlHarami(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => harami.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlHaramiCrossLookback() => haramiCross.Lb;
        public static RetCode CdlHaramiCross(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => haramiCross.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlHikkakeLookback() => hikkake.Lb;
        public static RetCode CdlHikkake(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => hikkake.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlHikkakeModLookback() => hikkakeMod.Lb;
        public static RetCode CdlHikkakeMod(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => hikkakeMod.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlHomingPigeonLookback() => homingPigeon.Lb;
        public static RetCode CdlHomingPigeon(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => homingPigeon.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlIdentical3CrowsLookback() => identical3Crows.Lb;
        public static RetCode CdlIdentical3Crows(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => identical3Crows.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlInNeckLookback() => inNeck.Lb;
        public static RetCode CdlInNeck(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => inNeck.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlInvertedHammerLookback() => invertedHammer.Lb;
        public static RetCode CdlInvertedHammer(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => invertedHammer.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlKickingLookback() => kicking.Lb;
        public static RetCode CdlKicking(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => kicking.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlKickingByLengthLookback() => kickingByLength.Lb;
        public static RetCode CdlKickingByLength(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => kickingByLength.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlLadderBottomLookback() => ladderBottom.Lb;
        public static RetCode CdlLadderBottom(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => ladderBottom.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlLongLeggedDojiLookback() => longLeggedDoji.Lb;
        public static RetCode CdlLongLeggedDoji(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => longLeggedDoji.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlLongLineLookback() => longLine.Lb;
        public static RetCode CdlLongLine(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => longLine.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlMarubozuLookback() => marubozu.Lb;
        public static RetCode CdlMarubozu(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => marubozu.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlMatHoldLookback(double pen) => D(pen, 0.5) < 0 ? -1 : matHold.Lb;
        public static RetCode CdlMatHold(int s, int e, double[] o, double[] h, double[] l, double[] c, double pen, out int b, out int n, int[] r) => matHold.Run(s, e, o, h, l, c, D(pen, 0.5), out b, out n, r);
        public static int CdlMatchingLowLookback() => matchingLow.Lb;
        public static RetCode CdlMatchingLow(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => matchingLow.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlMorningDojiStarLookback(double pen) => D(pen, 0.3) < 0 ? -1 : morningDojiStar.Lb;
        public static RetCode CdlMorningDojiStar(int s, int e, double[] o, double[] h, double[] l, double[] c, double pen, out int b, out int n, int[] r) => morningDojiStar.Run(s, e, o, h, l, c, D(pen, 0.3), out b, out n, r);
        public static int CdlMorningStarLookback(double pen) => D(pen, 0.3) < 0 ? -1 : morningStar.Lb;
        public static RetCode CdlMorningStar(int s, int e, double[] o, double[] h, double[] l, double[] c, double pen, out int b, out int n, int[] r) => morningStar.Run(s, e, o, h, l, c, D(pen, 0.3), out b, out n, r);
        public static int CdlOnNeckLookback() => onNeck.Lb;
        public static RetCode CdlOnNeck(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => onNeck.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlPiercingLookback() => piercing.Lb;
        public static RetCode CdlPiercing(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => piercing.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlRickshawManLookback() => rickshawMan.Lb;
        public static RetCode CdlRickshawMan(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => rickshawMan.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlRiseFall3MethodsLookback() => riseFall3Methods.Lb;
        public static RetCode CdlRiseFall3Methods(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => riseFall3Methods.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlSeperatingLinesLookback() => separatingLines.Lb;
        public static RetCode CdlSeperatingLines(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => separatingLines.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlShootingStarLookback() => shootingStar.Lb;
        public static RetCode CdlShootingStar(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => shootingStar.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlShortLineLookback() => shortLine.Lb;
        public static RetCode CdlShortLine(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => shortLine.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlSpinningTopLookback() => spinningTop.Lb;
        public static RetCode CdlSpinningTop(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => spinningTop.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlStalledPatternLookback() => stalledPattern.Lb;
        public static RetCode CdlStalledPattern(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => stalledPattern.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlStickSandwhichLookback() => stickSandwich.Lb;
        public static RetCode CdlStickSandwhich(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => stickSandwich.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlTakuriLookback() => takuri.Lb;
        public static RetCode CdlTakuri(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => takuri.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlTasukiGapLookback() => tasukiGap.Lb;
        public static RetCode CdlTasukiGap(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => tasukiGap.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlThrustingLookback() => thrusting.Lb;
        public static RetCode CdlThrusting(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => thrusting.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlTristarLookback() => tristar.Lb;
        public static RetCode CdlTristar(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => tristar.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlUnique3RiverLookback() => unique3River.Lb;
        public static RetCode CdlUnique3River(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => unique3River.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlUpsideGap2CrowsLookback() => upsideGap2Crows.Lb;
        public static RetCode CdlUpsideGap2Crows(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => upsideGap2Crows.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlXSideGap3MethodsLookback() => xSideGap3Methods.Lb;
        public static RetCode CdlXSideGap3Methods(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => xSideGap3Methods.Run(s, e, o, h, l, c, 0, out b, out n, r);
    }
}
