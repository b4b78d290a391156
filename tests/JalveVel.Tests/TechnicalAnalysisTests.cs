using System;
using System.Linq;
using JalveVel.Edge;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.Edge.TechnicalAnalysis;
using Xunit;

namespace JalveVel.Tests
{
    public class TechnicalAnalysisTests
    {
        // Bars as the engine builds them: a provider's columns turned into a BarSeries.
        static BarSeries Bars(params (double o, double h, double l, double c)[] b)
        {
            var cdp = CommonDataProvider.Empty;
            cdp.LoadBinary(new[] { b.Select(x => x.o).ToArray(), b.Select(x => x.h).ToArray(), b.Select(x => x.l).ToArray(), b.Select(x => x.c).ToArray(),
                new double[b.Length], b.Select((x, i) => new DateTime(2024, 1, 1).AddDays(i).ToOADate()).ToArray() });
            return new BarSeries(cdp);
        }
        static BarSeries Closes(params double[] c) => Bars(c.Select(v => (v, v, v, v)).ToArray());
        // Quiet background candles (white body 0.5, range 1) with the given candles from index at on.
        static BarSeries Candles(int at, params (double o, double h, double l, double c)[] b) => Bars(Enumerable.Repeat((10.0, 10.75, 9.75, 10.5), at).Concat(b).ToArray());
        static DataSeries Run(Func<DataSeries, DataSeries, DataSeries, DataSeries, DataSeries> f, BarSeries b) => f(b.Open, b.High, b.Low, b.Close);
        static void Eq(double[] want, params double[] got) => Assert.Equal(want.Select(v => Math.Round(v, 9)), got.Select(v => Math.Round(v, 9)));
        static int[] Hits(DataSeries r, int n) => Enumerable.Range(0, n).Where(i => r[i] != 0 && !double.IsNaN(r[i])).ToArray();

        [Fact]
        public void Sma_and_Rsi_give_the_hand_computed_values()
        {
            var c = Closes(1, 2, 3, 2, 4).Close;
            var sma = Functions.Sma(c, 3);
            Eq(new[] { 2, 7 / 3.0, 3 }, sma[2], sma[3], sma[4]);
            // changes +1 +1 -1 +2; Wilder averages of gains/losses over 2: (1, 0), (0.5, 0.5), (1.25, 0.25)
            var rsi = Functions.Rsi(c, 2);
            Eq(new[] { 100, 50, 100 * 1.25 / 1.5 }, rsi[2], rsi[3], rsi[4]);
            // Sub and Correl on one first series give each second series its own result, also
            // after a collection has moved earlier operands.
            for (int k = 1; k <= 40; k++, GC.Collect())
                Assert.Equal(4 - k, Functions.Sub(c, Closes(k, k, k, k, k).Close)[4]);
            Eq(new[] { 1.0, -1.0 }, Functions.Correl(c, Closes(2, 4, 6, 4, 8).Close, 3)[4], Functions.Correl(c, Closes(-1, -2, -3, -2, -4).Close, 3)[4]);
        }

        [Fact]
        public void Results_start_at_the_lookback_follow_the_average_type_and_fail_on_a_bad_period()
        {
            var c = Closes(3, 3, 3, 5, 7, 11).Close;   // equal first values: the same seed in Metastock mode, which the engine's bootstrap sets
            var ema = Functions.Ema(c, 3);
            Assert.Equal(2, Functions.EmaLookback(3));
            Assert.True(double.IsNaN(ema[1]));
            Eq(new[] { 3, 4, 5.5, 8.25 }, ema[2], ema[3], ema[4], ema[5]);

            Assert.Equal(23 / 3.0, Functions.MovingAverage(c, 3, MovingAverageType.SMA)[5], 9);
            Assert.Equal(52 / 6.0, Functions.MovingAverage(c, 3, MovingAverageType.WMA)[5], 9);

            var bb = Functions.Bbands(c, 3, 2, 1, MovingAverageType.SMA);   // 5, 7, 11: mean 23/3, population variance 56/9
            double m = 23 / 3.0, sd = Math.Sqrt(56 / 9.0);
            Eq(new[] { m + 2 * sd, m, m - sd }, bb.UpperBand[5], bb.MiddleBand[5], bb.LowerBand[5]);

            Assert.True(Enumerable.Range(0, 6).All(i => double.IsNaN(Functions.Sma(c, 1)[i])));   // period below 2: no values
            Assert.Equal(11, Functions.MovingAverage(c, 1, MovingAverageType.SMA)[5]);
        }

        [Fact]
        public void Engulfing_is_found_on_its_bar_only()
        {
            // bar 10 opens at the previous close (10.6): its body does not strictly engulf bar 9's
            var b = Candles(6, (11, 11.1, 10.5, 10.6), (10.5, 11.3, 10.4, 11.2), (10, 10.75, 9.75, 10.5), (11, 11.1, 10.5, 10.6), (10.6, 11.2, 10.5, 11.1));
            var r = Run(CandleFunctions.Engulfing, b);
            Assert.Equal(new[] { 7 }, Hits(r, b.Count));
            Assert.Equal(100, r[7]);
            Assert.True(double.IsNaN(r[1]));   // TA-Lib's lookback is 2
        }

        [Fact]
        public void Metastock_mode_seeds_the_macd_family_on_bar_0_keeps_T3_on_simple_seeds_and_starts_Rsi_and_Cmo_a_bar_earlier()
        {
            var c = Closes(10, 12, 11, 13, 12, 14, 16, 15).Close;
            TicTacTec.TA.Library.Core.SetCompatibility(TicTacTec.TA.Library.Core.Compatibility.Metastock);
            try
            {
                // EMA2 (k 2/3) and EMA3 (k 1/2) both seeded with 10 on bar 0: fast 10, 34/3, 100/9, 334/27; slow 10, 11, 11, 12.
                // MACD bar 2: 1/9, bar 3: 10/27; signal EMA2 seeded with 1/9 on bar 2: 1/9 + 2/3 (10/27 - 1/9) = 23/81.
                var macd = Functions.Macd(c, 2, 3, 2);
                Assert.True(double.IsNaN(macd.MACD[2]));
                Eq(new[] { 10 / 27.0, 23 / 81.0, 7 / 81.0 }, macd.MACD[3], macd.MACDSignal[3], macd.MACDHist[3]);
                // APO(2, 3, DEMA), lookback 4. Fast: EMA2 from bar 0 gives 334/27, 982/81 on bars 3-4; its EMA seeded on bar 3
                // (4 - 1): 334/27, then 2966/243; DEMA 2 * 982/81 - 2966/243 = 2926/243. Slow: EMA3 from bar 0 gives 11, 12, 12
                // on bars 2-4; its EMA seeded on bar 2: 11, 11.5, 11.75; DEMA 24 - 11.75 = 12.25. APO 2926/243 - 49/4 = -203/972.
                var apo = Functions.Apo(c, 2, 3, MovingAverageType.DEMA);
                Assert.True(double.IsNaN(apo[3]));
                Eq(new[] { -203 / 972.0 }, apo[4]);
                // T3(2, 0.5): c1..c4 = -1/8, 9/8, -27/8, 27/8; six EMA2 each seeded by the mean of its input's first two values:
                // e1 11 (bar 1); e2 (11 + 11)/2 (bar 2); e3 (11 + 107/9)/2 (bar 3) ... On bar 6: e3 3349/243, e4 29029/2187,
                // e5 84191/6561, e6 (8711/729 + 84191/6561)/2 = 81295/6561; T3 (27 e3 - 27 e4 + 9 e5 - e6)/8 = 95812/6561.
                var t3 = Functions.T3(c, 2, 0.5);
                Assert.True(double.IsNaN(t3[5]));
                Eq(new[] { 95812 / 6561.0 }, t3[6]);
                // RSI/CMO(3), lookback 2: changes +2 -1 on bars 1-2: 100 * 2/3, 100 * (2 - 1)/3; bar 3 as in default mode
                // (Wilder seed over +2 -1 +2): 100 * (4/3) / (5/3) = 80, 100 * (3/3) / (5/3) = 60.
                var rsi = Functions.Rsi(c, 3); var cmo = Functions.Cmo(c, 3);
                Assert.True(double.IsNaN(rsi[1]) && double.IsNaN(cmo[1]));
                Eq(new[] { 200 / 3.0, 80, 100 / 3.0, 60 }, rsi[2], rsi[3], cmo[2], cmo[3]);
            }
            finally { TicTacTec.TA.Library.Core.SetCompatibility(TicTacTec.TA.Library.Core.Compatibility.Default); }
        }

        [Fact]
        public void Doji_and_morning_star_follow_the_candle_settings()
        {
            // bar 11 doji; bars 12-14: long black, short body gapping down, long white closing well into the first
            var b = Candles(11, (10.2, 10.75, 9.75, 10.25), (11, 11.1, 9.4, 9.5), (9.15, 9.4, 9.1, 9.35), (9.6, 10.9, 9.5, 10.8));
            Assert.Equal(new[] { 11 }, Hits(Run(CandleFunctions.Doji, b), b.Count));
            Assert.Equal(new[] { 14 }, Hits(CandleFunctions.MorningStar(b.Open, b.High, b.Low, b.Close, 0.3), b.Count));
            Assert.Empty(Hits(CandleFunctions.MorningStar(b.Open, b.High, b.Low, b.Close, 0.9), b.Count));   // 10.8 - 9.5 is below 0.9 of the 1.5 body
            try
            {
                new CandlePatternOptions { BodyDojiOption = new CandlePatternOption(CandlePatternOption.RangeType.HighLow, 10, 0.01) }.toTALib();
                var fresh = Candles(11, (10.2, 10.75, 9.75, 10.25));
                Assert.Empty(Hits(Run(CandleFunctions.Doji, fresh), fresh.Count));
            }
            finally { new CandlePatternOptions().toTALib(); }
        }
    }
}
