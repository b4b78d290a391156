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
        static readonly (RangeType range, int period, double factor)[] candleSettings =
        {
            (RangeType.RealBody, 10, 1), (RangeType.RealBody, 10, 3), (RangeType.RealBody, 10, 1), (RangeType.HighLow, 10, 0.1),
            (RangeType.RealBody, 0, 1), (RangeType.RealBody, 0, 2), (RangeType.Shadows, 10, 1), (RangeType.HighLow, 10, 0.1),
            (RangeType.HighLow, 5, 0.2), (RangeType.HighLow, 5, 0.6), (RangeType.HighLow, 5, 0.05)
        };

        /// <summary>Process-wide: changes every later candlestick call.</summary>
        public static RetCode SetCandleSettings(CandleSettingType t, RangeType r, int avgPeriod, double factor)
        {
            // A new value replaces the default in the shared table for every later call. TA-Lib's
            // C# Core has RestoreCandleDefaultSettings to bring the defaults back; this stub does
            // not, so a default returns only by setting it again.
            if (t < 0 || t >= AllCandleSettings || avgPeriod < 0) return RetCode.BadParam;
            candleSettings[(int)t] = (r, avgPeriod, factor);
            return RetCode.Success;
        }

        sealed class Candles
        {
            public double[] O, H, L, C;
            public Candles(double[][] ohlc) { O = ohlc[0]; H = ohlc[1]; L = ohlc[2]; C = ohlc[3]; }
            public double RealBody(int i) => Math.Abs(C[i] - O[i]);
            public double Top(int i) => Math.Max(O[i], C[i]);
            public double Bottom(int i) => Math.Min(O[i], C[i]);
            public double UpperShadow(int i) => H[i] - Top(i);
            public double LowerShadow(int i) => Bottom(i) - L[i];
            public int Color(int i) => C[i] >= O[i] ? 1 : -1;
            public bool IsWhite(int i) => C[i] >= O[i];
            public bool IsBlack(int i) => C[i] < O[i];
            double Range(RangeType range, int i) => range == RangeType.RealBody ? RealBody(i) : range == RangeType.HighLow ? H[i] - L[i] : UpperShadow(i) + LowerShadow(i);
            // The setting's threshold at candle i: factor times the average range of the period candles before i.
            public double Threshold(CandleSettingType setting, int i)
            {
                var s = candleSettings[(int)setting]; double v = 0;
                if (s.period == 0) v = Range(s.range, i); else { for (int j = Math.Max(0, i - s.period); j < i; j++) v += Range(s.range, j); v /= s.period; }
                return s.factor * v / (s.range == RangeType.Shadows ? 2 : 1);
            }
            public bool IsLong(int i) => RealBody(i) > Threshold(BodyLong, i);
            public bool IsShort(int i) => RealBody(i) < Threshold(BodyShort, i);
            public bool IsDoji(int i) => RealBody(i) <= Threshold(BodyDoji, i);
            public bool IsMarubozu(int i) => IsLong(i) && UpperShadow(i) < Threshold(ShadowVeryShort, i) && LowerShadow(i) < Threshold(ShadowVeryShort, i);
            public bool Hammer(int i) => IsShort(i) && LowerShadow(i) > Threshold(ShadowLong, i) && UpperShadow(i) < Threshold(ShadowVeryShort, i);
            public bool Gap(int i, int j, int d) => d > 0 ? Bottom(i) > Top(j) : Top(i) < Bottom(j);     // real bodies
            public bool GapHL(int i, int j, int d) => d > 0 ? L[i] > H[j] : H[i] < L[j];          // whole candles
            public bool All(int first, int last, Func<int, bool> test) { for (int j = first; j <= last; j++) if (!test(j)) return false; return true; }
            public bool Opens(int i, int j) => O[i] > O[j] && O[i] <= C[j] + Threshold(Near, j);          // opens within or near white body j
        }

        sealed class Pattern
        {
            readonly int off; readonly CandleSettingType[] used; readonly Func<Candles, int, double, int> rule; public int Min;
            public Pattern(int off, Func<Candles, int, double, int> rule, params CandleSettingType[] used) { this.off = off; this.rule = rule; this.used = used; }
            public int Lookback => off + Math.Max(Min, used.Length == 0 ? 0 : used.Max(t => candleSettings[(int)t].period));
            public RetCode Run(int startIdx, int endIdx, double[] o, double[] h, double[] l, double[] c, double pen, out int outBegIdx, out int outNBElement, int[] outInteger)
                => Core.Run(startIdx, endIdx, pen < 0 ? -1 : Lookback, new[] { o, h, l, c }, (a, _) => { var k = new Candles(a); int lookback = Lookback; return new[] { Map(a[0].Length, lookback, i => rule(k, i, pen)) }; }, out outBegIdx, out outNBElement, outInteger);
        }

        static int Star(Candles k, int i, double pen, int d, bool doji) => k.Color(i - 2) == -d && k.IsLong(i - 2) && (doji ? k.IsDoji(i - 1) : k.RealBody(i - 1) <= k.Threshold(BodyShort, i - 1))
            && k.Gap(i - 1, i - 2, -d) && k.Color(i) == d && k.RealBody(i) > k.Threshold(BodyShort, i) && d * (k.C[i] - k.C[i - 2]) > k.RealBody(i - 2) * pen ? 100 * d : 0;

        // Hikkake: a pattern ending at j (sign from pat) gives +-100 there, and +-200 on the first close within
        // three bars that passes the high (bullish) or low (bearish) of bar j-1; a newer pattern replaces it.
        static int Hikkake(Candles k, int i, Func<int, int> pat)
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
        static int Breakout(Candles k, int j) => k.H[j] < k.H[j - 1] && k.L[j] < k.L[j - 1] ? 1 : k.H[j] > k.H[j - 1] && k.L[j] > k.L[j - 1] ? -1 : 0;
        static bool Inside(Candles k, int j) => k.H[j] < k.H[j - 1] && k.L[j] > k.L[j - 1];

        static readonly Pattern
            crows2 = new Pattern(2, (k, i, _) => k.IsWhite(i - 2) && k.IsLong(i - 2) && k.IsBlack(i - 1) && k.Gap(i - 1, i - 2, 1) && k.IsBlack(i) && k.O[i] < k.O[i - 1] && k.O[i] > k.C[i - 1]
                && k.C[i] > k.O[i - 2] && k.C[i] < k.C[i - 2] ? -100 : 0, BodyLong),
            blackCrows3 = new Pattern(3, (k, i, _) => k.IsWhite(i - 3) && k.All(i - 2, i, j => k.IsBlack(j) && k.LowerShadow(j) < k.Threshold(ShadowVeryShort, j)) && k.O[i - 1] < k.O[i - 2] && k.O[i - 1] > k.C[i - 2]
                && k.O[i] < k.O[i - 1] && k.O[i] > k.C[i - 1] && k.H[i - 3] > k.C[i - 2] && k.C[i - 2] > k.C[i - 1] && k.C[i - 1] > k.C[i] ? -100 : 0, ShadowVeryShort),
            inside3 = new Pattern(2, (k, i, _) => k.IsLong(i - 2) && k.IsShort(i - 1) && k.Top(i - 1) < k.Top(i - 2) && k.Bottom(i - 1) > k.Bottom(i - 2) && k.Color(i) == -k.Color(i - 2)
                && k.Color(i) * (k.C[i] - k.O[i - 2]) > 0 ? 100 * k.Color(i) : 0, BodyLong, BodyShort),
            lineStrike3 = new Pattern(3, (k, i, _) =>
            {
                int d = k.Color(i - 1); bool Near(int a, int j) => k.O[a] >= k.Bottom(j) - k.Threshold(CandleSettingType.Near, j) && k.O[a] <= k.Top(j) + k.Threshold(CandleSettingType.Near, j);
                return k.Color(i - 3) == d && k.Color(i - 2) == d && k.Color(i) == -d && Near(i - 2, i - 3) && Near(i - 1, i - 2) && d * (k.C[i - 1] - k.C[i - 2]) > 0 && d * (k.C[i - 2] - k.C[i - 3]) > 0
                    && d * (k.O[i] - k.C[i - 1]) > 0 && d * (k.C[i] - k.O[i - 3]) < 0 ? 100 * d : 0;
            }, Near),
            outside3 = new Pattern(2, (k, i, _) => k.Color(i - 2) == -k.Color(i - 1) && k.Top(i - 1) > k.Top(i - 2) && k.Bottom(i - 1) < k.Bottom(i - 2)
                && k.Color(i - 1) * (k.C[i] - k.C[i - 1]) > 0 ? 100 * k.Color(i - 1) : 0),
            starsInSouth3 = new Pattern(2, (k, i, _) => k.All(i - 2, i, k.IsBlack) && k.IsLong(i - 2) && k.LowerShadow(i - 2) > k.Threshold(ShadowLong, i - 2) && k.RealBody(i - 1) < k.RealBody(i - 2)
                && k.O[i - 1] > k.C[i - 2] && k.O[i - 1] <= k.H[i - 2] && k.L[i - 1] < k.C[i - 2] && k.L[i - 1] >= k.L[i - 2] && k.LowerShadow(i - 1) > k.Threshold(ShadowVeryShort, i - 1)
                && k.IsShort(i) && k.LowerShadow(i) < k.Threshold(ShadowVeryShort, i) && k.UpperShadow(i) < k.Threshold(ShadowVeryShort, i) && k.L[i] > k.L[i - 1] && k.H[i] < k.H[i - 1] ? 100 : 0,
                BodyLong, ShadowLong, ShadowVeryShort, BodyShort),
            whiteSoldiers3 = new Pattern(2, (k, i, _) => k.All(i - 2, i, j => k.IsWhite(j) && k.UpperShadow(j) < k.Threshold(ShadowVeryShort, j)) && k.C[i] > k.C[i - 1] && k.C[i - 1] > k.C[i - 2]
                && k.Opens(i - 1, i - 2) && k.Opens(i, i - 1) && k.RealBody(i - 1) > k.RealBody(i - 2) - k.Threshold(Far, i - 2) && k.RealBody(i) > k.RealBody(i - 1) - k.Threshold(Far, i - 1)
                && k.RealBody(i) > k.Threshold(BodyShort, i) ? 100 : 0, ShadowVeryShort, Near, Far, BodyShort),
            abandonedBaby = new Pattern(2, (k, i, pen) =>
            {
                int d = k.Color(i);
                return k.IsLong(i - 2) && k.IsDoji(i - 1) && k.RealBody(i) > k.Threshold(BodyShort, i) && k.Color(i - 2) == -d && k.GapHL(i - 1, i - 2, -d) && k.GapHL(i, i - 1, d)
                    && d * (k.C[i] - k.C[i - 2]) > k.RealBody(i - 2) * pen ? 100 * d : 0;
            }, BodyLong, BodyDoji, BodyShort),
            advanceBlock = new Pattern(2, (k, i, _) => k.All(i - 2, i, k.IsWhite) && k.C[i] > k.C[i - 1] && k.C[i - 1] > k.C[i - 2] && k.Opens(i - 1, i - 2) && k.Opens(i, i - 1)
                && k.IsLong(i - 2) && k.UpperShadow(i - 2) < k.Threshold(ShadowShort, i - 2)
                && (k.RealBody(i - 1) < k.RealBody(i - 2) - k.Threshold(Far, i - 2) && k.RealBody(i) < k.RealBody(i - 1) + k.Threshold(Near, i - 1) || k.RealBody(i) < k.RealBody(i - 1) - k.Threshold(Far, i - 1)
                    || k.RealBody(i) < k.RealBody(i - 1) && k.RealBody(i - 1) < k.RealBody(i - 2) && (k.UpperShadow(i) > k.Threshold(ShadowShort, i) || k.UpperShadow(i - 1) > k.Threshold(ShadowShort, i - 1))
                    || k.RealBody(i) < k.RealBody(i - 1) && k.UpperShadow(i) > k.Threshold(ShadowLong, i)) ? -100 : 0, Near, Far, BodyLong, ShadowShort, ShadowLong),
            beltHold = new Pattern(0, (k, i, _) => k.IsLong(i) && (k.IsWhite(i) ? k.LowerShadow(i) : k.UpperShadow(i)) < k.Threshold(ShadowVeryShort, i) ? 100 * k.Color(i) : 0, BodyLong, ShadowVeryShort),
            breakaway = new Pattern(4, (k, i, _) =>
            {
                int d = k.Color(i - 4);
                return k.IsLong(i - 4) && k.Color(i - 3) == d && k.Color(i - 1) == d && k.Color(i) == -d && k.Gap(i - 3, i - 4, d)
                    && d * (k.H[i - 2] - k.H[i - 3]) > 0 && d * (k.L[i - 2] - k.L[i - 3]) > 0 && d * (k.H[i - 1] - k.H[i - 2]) > 0 && d * (k.L[i - 1] - k.L[i - 2]) > 0
                    && d * (k.C[i] - k.O[i - 3]) < 0 && d * (k.C[i] - k.C[i - 4]) > 0 ? -100 * d : 0;
            }, BodyLong),
            closingMarubozu = new Pattern(0, (k, i, _) => k.IsLong(i) && (k.IsWhite(i) ? k.UpperShadow(i) : k.LowerShadow(i)) < k.Threshold(ShadowVeryShort, i) ? 100 * k.Color(i) : 0, BodyLong, ShadowVeryShort),
            concealBabysWall = new Pattern(3, (k, i, _) => k.All(i - 3, i, k.IsBlack) && k.All(i - 3, i - 2, j => k.UpperShadow(j) < k.Threshold(ShadowVeryShort, j) && k.LowerShadow(j) < k.Threshold(ShadowVeryShort, j))
                && k.Gap(i - 1, i - 2, -1) && k.UpperShadow(i - 1) > k.Threshold(ShadowVeryShort, i - 1) && k.H[i - 1] > k.C[i - 2] && k.H[i] > k.H[i - 1] && k.L[i] < k.L[i - 1] ? 100 : 0, ShadowVeryShort),
            counterAttack = new Pattern(1, (k, i, _) => k.Color(i - 1) == -k.Color(i) && k.IsLong(i - 1) && k.IsLong(i) && Math.Abs(k.C[i] - k.C[i - 1]) <= k.Threshold(Equal, i - 1) ? 100 * k.Color(i) : 0, Equal, BodyLong),
            darkCloudCover = new Pattern(1, (k, i, pen) => k.IsWhite(i - 1) && k.IsLong(i - 1) && k.IsBlack(i) && k.O[i] > k.H[i - 1] && k.C[i] > k.O[i - 1]
                && k.C[i] < k.C[i - 1] - k.RealBody(i - 1) * pen ? -100 : 0, BodyLong),
            doji = new Pattern(0, (k, i, _) => k.IsDoji(i) ? 100 : 0, BodyDoji),
            dojiStar = new Pattern(1, (k, i, _) => k.IsLong(i - 1) && k.IsDoji(i) && k.Gap(i, i - 1, k.Color(i - 1)) ? -100 * k.Color(i - 1) : 0, BodyLong, BodyDoji),
            dragonflyDoji = new Pattern(0, (k, i, _) => k.IsDoji(i) && k.UpperShadow(i) < k.Threshold(ShadowVeryShort, i) && k.LowerShadow(i) > k.Threshold(ShadowVeryShort, i) ? 100 : 0, BodyDoji, ShadowVeryShort),
            engulfing = new Pattern(2, (k, i, _) => k.Color(i) == -k.Color(i - 1) && k.Top(i) > k.Top(i - 1) && k.Bottom(i) < k.Bottom(i - 1)
                ? 100 * k.Color(i) : 0),
            eveningDojiStar = new Pattern(2, (k, i, pen) => Star(k, i, pen, -1, true), BodyLong, BodyDoji, BodyShort),
            eveningStar = new Pattern(2, (k, i, pen) => Star(k, i, pen, -1, false), BodyLong, BodyShort),
            morningDojiStar = new Pattern(2, (k, i, pen) => Star(k, i, pen, 1, true), BodyLong, BodyDoji, BodyShort),
            morningStar = new Pattern(2, (k, i, pen) => Star(k, i, pen, 1, false), BodyLong, BodyShort),
            gapSideSideWhite = new Pattern(2, (k, i, _) =>
            {
                int d = k.Gap(i - 1, i - 2, 1) && k.Gap(i, i - 2, 1) ? 1 : k.Gap(i - 1, i - 2, -1) && k.Gap(i, i - 2, -1) ? -1 : 0;
                return d != 0 && k.IsWhite(i - 1) && k.IsWhite(i) && Math.Abs(k.RealBody(i) - k.RealBody(i - 1)) < k.Threshold(Near, i - 1) && Math.Abs(k.O[i] - k.O[i - 1]) < k.Threshold(Equal, i - 1) ? 100 * d : 0;
            }, Near, Equal),
            gravestoneDoji = new Pattern(0, (k, i, _) => k.IsDoji(i) && k.LowerShadow(i) < k.Threshold(ShadowVeryShort, i) && k.UpperShadow(i) > k.Threshold(ShadowVeryShort, i) ? 100 : 0, BodyDoji, ShadowVeryShort),
            hammer = new Pattern(1, (k, i, _) => k.Hammer(i) && k.Bottom(i) <= k.L[i - 1] + k.Threshold(Near, i - 1) ? 100 : 0, BodyShort, ShadowLong, ShadowVeryShort, Near),
            hangingMan = new Pattern(1, (k, i, _) => k.Hammer(i) && k.Bottom(i) >= k.H[i - 1] - k.Threshold(Near, i - 1) ? -100 : 0, BodyShort, ShadowLong, ShadowVeryShort, Near),
            harami = new Pattern(1, (k, i, _) => k.IsLong(i - 1) && k.IsShort(i) && k.Top(i) < k.Top(i - 1) && k.Bottom(i) > k.Bottom(i - 1) ? -100 * k.Color(i - 1) : 0, BodyLong, BodyShort),
            haramiCross = new Pattern(1, (k, i, _) => k.IsLong(i - 1) && k.IsDoji(i) && k.Top(i) < k.Top(i - 1) && k.Bottom(i) > k.Bottom(i - 1) ? -100 * k.Color(i - 1) : 0, BodyLong, BodyDoji),
            hikkake = new Pattern(5, (k, i, _) => Hikkake(k, i, j => Inside(k, j - 1) ? Breakout(k, j) : 0)),
            hikkakeMod = new Pattern(5, (k, i, _) => Hikkake(k, i, j =>
            {
                int d = Inside(k, j - 2) && Inside(k, j - 1) ? Breakout(k, j) : 0;
                return d > 0 && k.C[j - 2] <= k.L[j - 2] + k.Threshold(Near, j - 2) || d < 0 && k.C[j - 2] >= k.H[j - 2] - k.Threshold(Near, j - 2) ? d : 0;
            }), Near) { Min = 1 },
            homingPigeon = new Pattern(1, (k, i, _) => k.IsBlack(i - 1) && k.IsBlack(i) && k.IsLong(i - 1) && k.IsShort(i) && k.O[i] < k.O[i - 1] && k.C[i] > k.C[i - 1] ? 100 : 0, BodyLong, BodyShort),
            identical3Crows = new Pattern(2, (k, i, _) => k.All(i - 2, i, j => k.IsBlack(j) && k.LowerShadow(j) < k.Threshold(ShadowVeryShort, j)) && k.C[i - 2] > k.C[i - 1] && k.C[i - 1] > k.C[i]
                && Math.Abs(k.O[i - 1] - k.C[i - 2]) <= k.Threshold(Equal, i - 2) && Math.Abs(k.O[i] - k.C[i - 1]) <= k.Threshold(Equal, i - 1) ? -100 : 0, ShadowVeryShort, Equal),
            inNeck = new Pattern(1, (k, i, _) => k.IsBlack(i - 1) && k.IsLong(i - 1) && k.IsWhite(i) && k.O[i] < k.L[i - 1] && k.C[i] >= k.C[i - 1] && k.C[i] <= k.C[i - 1] + k.Threshold(Equal, i - 1) ? -100 : 0, Equal, BodyLong),
            invertedHammer = new Pattern(1, (k, i, _) => k.IsShort(i) && k.UpperShadow(i) > k.Threshold(ShadowLong, i) && k.LowerShadow(i) < k.Threshold(ShadowVeryShort, i) && k.Gap(i, i - 1, -1) ? 100 : 0, BodyShort, ShadowLong, ShadowVeryShort),
            kicking = new Pattern(1, (k, i, _) => k.IsMarubozu(i - 1) && k.IsMarubozu(i) && k.Color(i) == -k.Color(i - 1) && k.GapHL(i, i - 1, k.Color(i)) ? 100 * k.Color(i) : 0, ShadowVeryShort, BodyLong),
            kickingByLength = new Pattern(1, (k, i, _) => k.IsMarubozu(i - 1) && k.IsMarubozu(i) && k.Color(i) == -k.Color(i - 1) && k.GapHL(i, i - 1, k.Color(i))
                ? 100 * k.Color(k.RealBody(i) > k.RealBody(i - 1) ? i : i - 1) : 0, ShadowVeryShort, BodyLong),
            ladderBottom = new Pattern(4, (k, i, _) => k.All(i - 4, i - 1, k.IsBlack) && k.O[i - 4] > k.O[i - 3] && k.O[i - 3] > k.O[i - 2] && k.C[i - 4] > k.C[i - 3] && k.C[i - 3] > k.C[i - 2]
                && k.UpperShadow(i - 1) > k.Threshold(ShadowVeryShort, i - 1) && k.IsWhite(i) && k.O[i] > k.O[i - 1] && k.C[i] > k.H[i - 1] ? 100 : 0, ShadowVeryShort),
            longLeggedDoji = new Pattern(0, (k, i, _) => k.IsDoji(i) && (k.LowerShadow(i) > k.Threshold(ShadowLong, i) || k.UpperShadow(i) > k.Threshold(ShadowLong, i)) ? 100 : 0, BodyDoji, ShadowLong),
            longLine = new Pattern(0, (k, i, _) => k.IsLong(i) && k.UpperShadow(i) < k.Threshold(ShadowShort, i) && k.LowerShadow(i) < k.Threshold(ShadowShort, i) ? 100 * k.Color(i) : 0, BodyLong, ShadowShort),
            marubozu = new Pattern(0, (k, i, _) => k.IsMarubozu(i) ? 100 * k.Color(i) : 0, BodyLong, ShadowVeryShort),
            matHold = new Pattern(4, (k, i, pen) => k.IsWhite(i - 4) && k.IsLong(i - 4) && k.All(i - 3, i - 1, k.IsShort) && k.IsBlack(i - 3) && k.Gap(i - 3, i - 4, 1)
                && k.Top(i - 2) < k.Top(i - 3) && k.Top(i - 1) < k.Top(i - 2) && k.All(i - 3, i - 1, j => k.Bottom(j) > k.C[i - 4] - k.RealBody(i - 4) * pen)
                && k.IsWhite(i) && k.O[i] > k.C[i - 1] && k.C[i] > Math.Max(k.H[i - 3], Math.Max(k.H[i - 2], k.H[i - 1])) ? 100 : 0, BodyShort, BodyLong),
            matchingLow = new Pattern(1, (k, i, _) => k.IsBlack(i - 1) && k.IsBlack(i) && Math.Abs(k.C[i] - k.C[i - 1]) <= k.Threshold(Equal, i - 1) ? 100 : 0, Equal),
            onNeck = new Pattern(1, (k, i, _) => k.IsBlack(i - 1) && k.IsLong(i - 1) && k.IsWhite(i) && k.O[i] < k.L[i - 1] && Math.Abs(k.C[i] - k.L[i - 1]) <= k.Threshold(Equal, i - 1) ? -100 : 0, Equal, BodyLong),
            piercing = new Pattern(1, (k, i, _) => k.IsBlack(i - 1) && k.IsLong(i - 1) && k.IsWhite(i) && k.IsLong(i) && k.O[i] < k.L[i - 1] && k.C[i] < k.O[i - 1]
                && k.C[i] > k.C[i - 1] + k.RealBody(i - 1) * 0.5 ? 100 : 0, BodyLong),
            rickshawMan = new Pattern(0, (k, i, _) =>
            {
                double mid = (k.H[i] + k.L[i]) / 2, nr = k.Threshold(Near, i);
                return k.IsDoji(i) && k.LowerShadow(i) > k.Threshold(ShadowLong, i) && k.UpperShadow(i) > k.Threshold(ShadowLong, i) && k.Bottom(i) <= mid + nr && k.Top(i) >= mid - nr ? 100 : 0;
            }, BodyDoji, ShadowLong, Near),
            riseFall3Methods = new Pattern(4, (k, i, _) =>
            {
                int d = k.Color(i - 4);
                return k.IsLong(i - 4) && k.IsLong(i) && k.Color(i) == d && k.All(i - 3, i - 1, j => k.IsShort(j) && k.Color(j) == -d && k.Top(j) < k.H[i - 4] && k.Bottom(j) > k.L[i - 4])
                    && d * (k.C[i - 2] - k.C[i - 3]) < 0 && d * (k.C[i - 1] - k.C[i - 2]) < 0 && d * (k.O[i] - k.C[i - 1]) > 0 && d * (k.C[i] - k.C[i - 4]) > 0 ? 100 * d : 0;
            }, BodyShort, BodyLong),
            separatingLines = new Pattern(1, (k, i, _) => k.Color(i - 1) == -k.Color(i) && Math.Abs(k.O[i] - k.O[i - 1]) <= k.Threshold(Equal, i - 1) && k.IsLong(i)
                && (k.IsWhite(i) ? k.LowerShadow(i) : k.UpperShadow(i)) < k.Threshold(ShadowVeryShort, i) ? 100 * k.Color(i) : 0, ShadowVeryShort, BodyLong, Equal),
            shootingStar = new Pattern(1, (k, i, _) => k.IsShort(i) && k.UpperShadow(i) > k.Threshold(ShadowLong, i) && k.LowerShadow(i) < k.Threshold(ShadowVeryShort, i) && k.Gap(i, i - 1, 1) ? -100 : 0, BodyShort, ShadowLong, ShadowVeryShort),
            shortLine = new Pattern(0, (k, i, _) => k.IsShort(i) && k.UpperShadow(i) < k.Threshold(ShadowShort, i) && k.LowerShadow(i) < k.Threshold(ShadowShort, i) ? 100 * k.Color(i) : 0, BodyShort, ShadowShort),
            spinningTop = new Pattern(0, (k, i, _) => k.IsShort(i) && k.UpperShadow(i) > k.RealBody(i) && k.LowerShadow(i) > k.RealBody(i) ? 100 * k.Color(i) : 0, BodyShort),
            stalledPattern = new Pattern(2, (k, i, _) => k.All(i - 2, i, k.IsWhite) && k.C[i] > k.C[i - 1] && k.C[i - 1] > k.C[i - 2] && k.IsLong(i - 2) && k.IsLong(i - 1)
                && k.UpperShadow(i - 1) < k.Threshold(ShadowVeryShort, i - 1) && k.Opens(i - 1, i - 2) && k.IsShort(i) && k.O[i] >= k.C[i - 1] - k.RealBody(i) - k.Threshold(Near, i - 1) ? -100 : 0,
                BodyLong, BodyShort, ShadowVeryShort, Near),
            stickSandwich = new Pattern(2, (k, i, _) => k.IsBlack(i - 2) && k.IsWhite(i - 1) && k.IsBlack(i) && k.L[i - 1] > k.C[i - 2] && Math.Abs(k.C[i] - k.C[i - 2]) <= k.Threshold(Equal, i - 2) ? 100 : 0, Equal),
            takuri = new Pattern(0, (k, i, _) => k.IsDoji(i) && k.UpperShadow(i) < k.Threshold(ShadowVeryShort, i) && k.LowerShadow(i) > k.Threshold(ShadowVeryLong, i) ? 100 : 0, BodyDoji, ShadowVeryShort, ShadowVeryLong),
            tasukiGap = new Pattern(2, (k, i, _) =>
            {
                int d = k.Color(i - 1);
                return k.Color(i - 2) == d && k.Color(i) == -d && k.Gap(i - 1, i - 2, d) && k.O[i] < k.Top(i - 1) && k.O[i] > k.Bottom(i - 1)
                    && (d > 0 ? k.C[i] < k.Bottom(i - 1) && k.C[i] > k.Top(i - 2) : k.C[i] > k.Top(i - 1) && k.C[i] < k.Bottom(i - 2))
                    && Math.Abs(k.RealBody(i - 1) - k.RealBody(i)) < k.Threshold(Near, i - 1) ? 100 * d : 0;
            }, Near),
            thrusting = new Pattern(1, (k, i, _) => k.IsBlack(i - 1) && k.IsLong(i - 1) && k.IsWhite(i) && k.O[i] < k.L[i - 1] && k.C[i] > k.C[i - 1] + k.Threshold(Equal, i - 1)
                && k.C[i] <= k.C[i - 1] + k.RealBody(i - 1) * 0.5 ? -100 : 0, Equal, BodyLong),
            tristar = new Pattern(2, (k, i, _) => !k.All(i - 2, i, k.IsDoji) ? 0 : k.Gap(i - 1, i - 2, 1) && k.Top(i) < k.Top(i - 1) ? -100
                : k.Gap(i - 1, i - 2, -1) && k.Bottom(i) > k.Bottom(i - 1) ? 100 : 0, BodyDoji),
            unique3River = new Pattern(2, (k, i, _) => k.IsLong(i - 2) && k.IsBlack(i - 2) && k.IsBlack(i - 1) && k.C[i - 1] > k.C[i - 2] && k.O[i - 1] <= k.O[i - 2] && k.L[i - 1] < k.L[i - 2]
                && k.IsShort(i) && k.IsWhite(i) && k.C[i] < k.C[i - 1] && k.O[i] > k.L[i - 1] ? 100 : 0, BodyLong, BodyShort),
            upsideGap2Crows = new Pattern(2, (k, i, _) => k.IsWhite(i - 2) && k.IsLong(i - 2) && k.IsBlack(i - 1) && k.IsShort(i - 1) && k.Gap(i - 1, i - 2, 1) && k.IsBlack(i)
                && k.O[i] > k.O[i - 1] && k.C[i] < k.C[i - 1] && k.C[i] > k.C[i - 2] ? -100 : 0, BodyLong, BodyShort),
            xSideGap3Methods = new Pattern(2, (k, i, _) =>
            {
                int d = k.Color(i - 2);
                return k.Color(i - 1) == d && k.Color(i) == -d && k.Gap(i - 1, i - 2, d) && k.O[i] < k.Top(i - 1) && k.O[i] > k.Bottom(i - 1)
                    && k.C[i] < k.Top(i - 2) && k.C[i] > k.Bottom(i - 2) ? 100 * d : 0;
            });

        public static int Cdl2CrowsLookback() => crows2.Lookback;
        /// <summary>
        /// Every pattern here takes only double[] prices. TA-Lib's C# Core also has float[]
        /// overloads of each function.
        /// </summary>
        public static RetCode Cdl2Crows(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => crows2.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int Cdl3BlackCrowsLookback() => blackCrows3.Lookback;
        public static RetCode Cdl3BlackCrows(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => blackCrows3.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int Cdl3InsideLookback() => inside3.Lookback;
        public static RetCode Cdl3Inside(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => inside3.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int Cdl3LineStrikeLookback() => lineStrike3.Lookback;
        public static RetCode Cdl3LineStrike(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => lineStrike3.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int Cdl3OutsideLookback() => outside3.Lookback;
        public static RetCode Cdl3Outside(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => outside3.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int Cdl3StarsInSouthLookback() => starsInSouth3.Lookback;
        public static RetCode Cdl3StarsInSouth(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => starsInSouth3.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int Cdl3WhiteSoldiersLookback() => whiteSoldiers3.Lookback;
        public static RetCode Cdl3WhiteSoldiers(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => whiteSoldiers3.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlAbandonedBabyLookback(double pen) => OrDefault(pen, 0.3) < 0 ? -1 : abandonedBaby.Lookback;
        public static RetCode CdlAbandonedBaby(int s, int e, double[] o, double[] h, double[] l, double[] c, double pen, out int b, out int n, int[] r) => abandonedBaby.Run(s, e, o, h, l, c, OrDefault(pen, 0.3), out b, out n, r);
        public static int CdlAdvanceBlockLookback() => advanceBlock.Lookback;
        public static RetCode CdlAdvanceBlock(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => advanceBlock.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlBeltHoldLookback() => beltHold.Lookback;
        public static RetCode CdlBeltHold(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => beltHold.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlBreakawayLookback() => breakaway.Lookback;
        public static RetCode CdlBreakaway(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => breakaway.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlClosingMarubozuLookback() => closingMarubozu.Lookback;
        public static RetCode CdlClosingMarubozu(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => closingMarubozu.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlConcealBabysWallLookback() => concealBabysWall.Lookback;
        public static RetCode CdlConcealBabysWall(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => concealBabysWall.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlCounterAttackLookback() => counterAttack.Lookback;
        public static RetCode CdlCounterAttack(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => counterAttack.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlDarkCloudCoverLookback(double pen) => OrDefault(pen, 0.5) < 0 ? -1 : darkCloudCover.Lookback;
        public static RetCode CdlDarkCloudCover(int s, int e, double[] o, double[] h, double[] l, double[] c, double pen, out int b, out int n, int[] r) => darkCloudCover.Run(s, e, o, h, l, c, OrDefault(pen, 0.5), out b, out n, r);
        public static int CdlDojiLookback() => doji.Lookback;
        public static RetCode CdlDoji(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => doji.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlDojiStarLookback() => dojiStar.Lookback;
        public static RetCode CdlDojiStar(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => dojiStar.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlDragonflyDojiLookback() => dragonflyDoji.Lookback;
        public static RetCode CdlDragonflyDoji(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => dragonflyDoji.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlEngulfingLookback() => engulfing.Lookback;
        public static RetCode CdlEngulfing(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => engulfing.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlEveningDojiStarLookback(double pen) => OrDefault(pen, 0.3) < 0 ? -1 : eveningDojiStar.Lookback;
        public static RetCode CdlEveningDojiStar(int s, int e, double[] o, double[] h, double[] l, double[] c, double pen, out int b, out int n, int[] r) => eveningDojiStar.Run(s, e, o, h, l, c, OrDefault(pen, 0.3), out b, out n, r);
        public static int CdlEveningStarLookback(double pen) => OrDefault(pen, 0.3) < 0 ? -1 : eveningStar.Lookback;
        public static RetCode CdlEveningStar(int s, int e, double[] o, double[] h, double[] l, double[] c, double pen, out int b, out int n, int[] r) => eveningStar.Run(s, e, o, h, l, c, OrDefault(pen, 0.3), out b, out n, r);
        public static int CdlGapSideSideWhiteLookback() => gapSideSideWhite.Lookback;
        public static RetCode CdlGapSideSideWhite(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => gapSideSideWhite.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlGravestoneDojiLookback() => gravestoneDoji.Lookback;
        public static RetCode CdlGravestoneDoji(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => gravestoneDoji.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlHammerLookback() => hammer.Lookback;
        public static RetCode CdlHammer(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => hammer.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlHangingManLookback() => hangingMan.Lookback;
        public static RetCode CdlHangingMan(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => hangingMan.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlHaramiLookback() => harami.Lookback;
        public static RetCode CdlHarami(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => harami.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlHaramiCrossLookback() => haramiCross.Lookback;
        public static RetCode CdlHaramiCross(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => haramiCross.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlHikkakeLookback() => hikkake.Lookback;
        public static RetCode CdlHikkake(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => hikkake.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlHikkakeModLookback() => hikkakeMod.Lookback;
        public static RetCode CdlHikkakeMod(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => hikkakeMod.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlHomingPigeonLookback() => homingPigeon.Lookback;
        public static RetCode CdlHomingPigeon(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => homingPigeon.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlIdentical3CrowsLookback() => identical3Crows.Lookback;
        public static RetCode CdlIdentical3Crows(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => identical3Crows.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlInNeckLookback() => inNeck.Lookback;
        public static RetCode CdlInNeck(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => inNeck.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlInvertedHammerLookback() => invertedHammer.Lookback;
        public static RetCode CdlInvertedHammer(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => invertedHammer.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlKickingLookback() => kicking.Lookback;
        public static RetCode CdlKicking(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => kicking.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlKickingByLengthLookback() => kickingByLength.Lookback;
        public static RetCode CdlKickingByLength(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => kickingByLength.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlLadderBottomLookback() => ladderBottom.Lookback;
        public static RetCode CdlLadderBottom(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => ladderBottom.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlLongLeggedDojiLookback() => longLeggedDoji.Lookback;
        public static RetCode CdlLongLeggedDoji(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => longLeggedDoji.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlLongLineLookback() => longLine.Lookback;
        public static RetCode CdlLongLine(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => longLine.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlMarubozuLookback() => marubozu.Lookback;
        public static RetCode CdlMarubozu(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => marubozu.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlMatHoldLookback(double pen) => OrDefault(pen, 0.5) < 0 ? -1 : matHold.Lookback;
        public static RetCode CdlMatHold(int s, int e, double[] o, double[] h, double[] l, double[] c, double pen, out int b, out int n, int[] r) => matHold.Run(s, e, o, h, l, c, OrDefault(pen, 0.5), out b, out n, r);
        public static int CdlMatchingLowLookback() => matchingLow.Lookback;
        public static RetCode CdlMatchingLow(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => matchingLow.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlMorningDojiStarLookback(double pen) => OrDefault(pen, 0.3) < 0 ? -1 : morningDojiStar.Lookback;
        public static RetCode CdlMorningDojiStar(int s, int e, double[] o, double[] h, double[] l, double[] c, double pen, out int b, out int n, int[] r) => morningDojiStar.Run(s, e, o, h, l, c, OrDefault(pen, 0.3), out b, out n, r);
        public static int CdlMorningStarLookback(double pen) => OrDefault(pen, 0.3) < 0 ? -1 : morningStar.Lookback;
        public static RetCode CdlMorningStar(int s, int e, double[] o, double[] h, double[] l, double[] c, double pen, out int b, out int n, int[] r) => morningStar.Run(s, e, o, h, l, c, OrDefault(pen, 0.3), out b, out n, r);
        public static int CdlOnNeckLookback() => onNeck.Lookback;
        public static RetCode CdlOnNeck(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => onNeck.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlPiercingLookback() => piercing.Lookback;
        public static RetCode CdlPiercing(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => piercing.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlRickshawManLookback() => rickshawMan.Lookback;
        public static RetCode CdlRickshawMan(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => rickshawMan.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlRiseFall3MethodsLookback() => riseFall3Methods.Lookback;
        public static RetCode CdlRiseFall3Methods(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => riseFall3Methods.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlSeperatingLinesLookback() => separatingLines.Lookback;
        public static RetCode CdlSeperatingLines(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => separatingLines.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlShootingStarLookback() => shootingStar.Lookback;
        public static RetCode CdlShootingStar(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => shootingStar.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlShortLineLookback() => shortLine.Lookback;
        public static RetCode CdlShortLine(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => shortLine.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlSpinningTopLookback() => spinningTop.Lookback;
        public static RetCode CdlSpinningTop(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => spinningTop.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlStalledPatternLookback() => stalledPattern.Lookback;
        public static RetCode CdlStalledPattern(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => stalledPattern.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlStickSandwhichLookback() => stickSandwich.Lookback;
        public static RetCode CdlStickSandwhich(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => stickSandwich.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlTakuriLookback() => takuri.Lookback;
        public static RetCode CdlTakuri(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => takuri.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlTasukiGapLookback() => tasukiGap.Lookback;
        public static RetCode CdlTasukiGap(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => tasukiGap.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlThrustingLookback() => thrusting.Lookback;
        public static RetCode CdlThrusting(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => thrusting.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlTristarLookback() => tristar.Lookback;
        public static RetCode CdlTristar(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => tristar.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlUnique3RiverLookback() => unique3River.Lookback;
        public static RetCode CdlUnique3River(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => unique3River.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlUpsideGap2CrowsLookback() => upsideGap2Crows.Lookback;
        public static RetCode CdlUpsideGap2Crows(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => upsideGap2Crows.Run(s, e, o, h, l, c, 0, out b, out n, r);
        public static int CdlXSideGap3MethodsLookback() => xSideGap3Methods.Lookback;
        public static RetCode CdlXSideGap3Methods(int s, int e, double[] o, double[] h, double[] l, double[] c, out int b, out int n, int[] r) => xSideGap3Methods.Run(s, e, o, h, l, c, 0, out b, out n, r);
    }
}
