// Replaces TA-Lib's C# port (TicTacTec.TA.Library.Core) for this project: the indicator functions and
// their lookbacks, in TA-Lib's call shape (startIdx, endIdx, inputs, options, out begIdx, out nbElement, outputs).
namespace TicTacTec.TA.Library
{
    public partial class Core
    {
        // Math and price transforms (lookback 0)
        public static RetCode Acos(int s, int e, double[] x, out int b, out int n, double[] o) => RunMap(s, e, x, Math.Acos, out b, out n, o);
        public static RetCode Asin(int s, int e, double[] x, out int b, out int n, double[] o) => RunMap(s, e, x, Math.Asin, out b, out n, o);
        public static RetCode Atan(int s, int e, double[] x, out int b, out int n, double[] o) => RunMap(s, e, x, Math.Atan, out b, out n, o);
        public static RetCode Ceil(int s, int e, double[] x, out int b, out int n, double[] o) => RunMap(s, e, x, Math.Ceiling, out b, out n, o);
        public static RetCode Cos(int s, int e, double[] x, out int b, out int n, double[] o) => RunMap(s, e, x, Math.Cos, out b, out n, o);
        public static RetCode Cosh(int s, int e, double[] x, out int b, out int n, double[] o) => RunMap(s, e, x, Math.Cosh, out b, out n, o);
        public static RetCode Exp(int s, int e, double[] x, out int b, out int n, double[] o) => RunMap(s, e, x, Math.Exp, out b, out n, o);
        public static RetCode Floor(int s, int e, double[] x, out int b, out int n, double[] o) => RunMap(s, e, x, Math.Floor, out b, out n, o);
        public static RetCode Ln(int s, int e, double[] x, out int b, out int n, double[] o) => RunMap(s, e, x, Math.Log, out b, out n, o);
        public static RetCode Log10(int s, int e, double[] x, out int b, out int n, double[] o) => RunMap(s, e, x, Math.Log10, out b, out n, o);
        public static RetCode Sin(int s, int e, double[] x, out int b, out int n, double[] o) => RunMap(s, e, x, Math.Sin, out b, out n, o);
        public static RetCode Sinh(int s, int e, double[] x, out int b, out int n, double[] o) => RunMap(s, e, x, Math.Sinh, out b, out n, o);
        public static RetCode Sqrt(int s, int e, double[] x, out int b, out int n, double[] o) => RunMap(s, e, x, Math.Sqrt, out b, out n, o);
        public static RetCode Tan(int s, int e, double[] x, out int b, out int n, double[] o) => RunMap(s, e, x, Math.Tan, out b, out n, o);
        public static RetCode Tanh(int s, int e, double[] x, out int b, out int n, double[] o) => RunMap(s, e, x, Math.Tanh, out b, out n, o);
        public static RetCode Add(int s, int e, double[] x, double[] y, out int b, out int n, double[] o) => RunElementwise(s, e, 0, new[] { x, y }, (a, i) => a[0][i] + a[1][i], out b, out n, o);
        public static RetCode Sub(int s, int e, double[] x, double[] y, out int b, out int n, double[] o) => RunElementwise(s, e, 0, new[] { x, y }, (a, i) => a[0][i] - a[1][i], out b, out n, o);
        public static RetCode Mult(int s, int e, double[] x, double[] y, out int b, out int n, double[] o) => RunElementwise(s, e, 0, new[] { x, y }, (a, i) => a[0][i] * a[1][i], out b, out n, o);
        public static RetCode Div(int s, int e, double[] x, double[] y, out int b, out int n, double[] o) => RunElementwise(s, e, 0, new[] { x, y }, (a, i) => a[0][i] / a[1][i], out b, out n, o);
        public static RetCode AvgPrice(int s, int e, double[] op, double[] h, double[] l, double[] c, out int b, out int n, double[] o)
            => RunElementwise(s, e, 0, new[] { op, h, l, c }, (a, i) => (a[0][i] + a[1][i] + a[2][i] + a[3][i]) / 4, out b, out n, o);
        public static RetCode MedPrice(int s, int e, double[] h, double[] l, out int b, out int n, double[] o) => RunElementwise(s, e, 0, new[] { h, l }, (a, i) => (a[0][i] + a[1][i]) / 2, out b, out n, o);
        public static RetCode TypPrice(int s, int e, double[] h, double[] l, double[] c, out int b, out int n, double[] o)
            => RunElementwise(s, e, 0, new[] { h, l, c }, (a, i) => (a[0][i] + a[1][i] + a[2][i]) / 3, out b, out n, o);
        public static RetCode WclPrice(int s, int e, double[] h, double[] l, double[] c, out int b, out int n, double[] o)
            => RunElementwise(s, e, 0, new[] { h, l, c }, (a, i) => (a[0][i] + a[1][i] + 2 * a[2][i]) / 4, out b, out n, o);
        public static RetCode Bop(int s, int e, double[] op, double[] h, double[] l, double[] c, out int b, out int n, double[] o)
            => RunElementwise(s, e, 0, new[] { op, h, l, c }, (a, i) => a[1][i] - a[2][i] > 0 ? (a[3][i] - a[0][i]) / (a[1][i] - a[2][i]) : 0, out b, out n, o);
        public static int AcosLookback() => 0; public static int AsinLookback() => 0; public static int AtanLookback() => 0;
        public static int CeilLookback() => 0; public static int CosLookback() => 0; public static int CoshLookback() => 0;
        public static int ExpLookback() => 0; public static int FloorLookback() => 0; public static int LnLookback() => 0;
        public static int Log10Lookback() => 0; public static int SinLookback() => 0; public static int SinhLookback() => 0;
        public static int SqrtLookback() => 0; public static int TanLookback() => 0; public static int TanhLookback() => 0;
        public static int AddLookback() => 0; public static int SubLookback() => 0; public static int MultLookback() => 0; public static int DivLookback() => 0;
        public static int AvgPriceLookback() => 0; public static int MedPriceLookback() => 0; public static int TypPriceLookback() => 0;
        public static int WclPriceLookback() => 0; public static int BopLookback() => 0; public static int AdLookback() => 0; public static int ObvLookback() => 0;

        // Moving averages
        static RetCode RunMa(int startIdx, int endIdx, double[] inReal, int period, MAType t, int lookback, out int outBegIdx, out int outNBElement, double[] outReal) => RunSingle(startIdx, endIdx, inReal, lookback, a => Ma(a, 0, period, t), out outBegIdx, out outNBElement, outReal);
        public static int SmaLookback(int p) => IsValidPeriod(p = OrDefault(p, 30)) ? p - 1 : -1;
        /// <summary>
        /// Unlike TA-Lib, whose EMA lookback adds the unstable period set for EMA, this stub
        /// returns p - 1 whatever that setting is. No lookback in this file adds an unstable
        /// period.
        /// </summary>
        public static int EmaLookback(int p) => IsValidPeriod(p = OrDefault(p, 30)) ? p - 1 : -1;
        public static int WmaLookback(int p) => IsValidPeriod(p = OrDefault(p, 30)) ? p - 1 : -1;
        public static int TrimaLookback(int p) => IsValidPeriod(p = OrDefault(p, 30)) ? p - 1 : -1;
        public static int DemaLookback(int p) => IsValidPeriod(p = OrDefault(p, 30)) ? 2 * (p - 1) : -1;
        public static int TemaLookback(int p) => IsValidPeriod(p = OrDefault(p, 30)) ? 3 * (p - 1) : -1;
        /// <summary>
        /// TA-Lib adds an unstable period to the KAMA lookback and to the T3 lookback below. Here
        /// they stay at p and 6 * (p - 1).
        /// </summary>
        public static int KamaLookback(int p) => IsValidPeriod(p = OrDefault(p, 30)) ? p : -1;
        public static int T3Lookback(int p, double v) => IsValidPeriod(p = OrDefault(p, 5)) && (v = OrDefault(v, 0.7)) >= 0 && v <= 1 ? 6 * (p - 1) : -1;
        public static int MovingAverageLookback(int p, MAType t) => IsValidPeriod(p = OrDefault(p, 30), 1) ? MaLookback(p, t) : -1;
        public static RetCode Sma(int s, int e, double[] x, int p, out int b, out int n, double[] o) => RunMa(s, e, x, p = OrDefault(p, 30), MAType.Sma, SmaLookback(p), out b, out n, o);
        public static RetCode Ema(int s, int e, double[] x, int p, out int b, out int n, double[] o) => RunMa(s, e, x, p = OrDefault(p, 30), MAType.Ema, EmaLookback(p), out b, out n, o);
        public static RetCode Wma(int s, int e, double[] x, int p, out int b, out int n, double[] o) => RunMa(s, e, x, p = OrDefault(p, 30), MAType.Wma, WmaLookback(p), out b, out n, o);
        public static RetCode Trima(int s, int e, double[] x, int p, out int b, out int n, double[] o) => RunMa(s, e, x, p = OrDefault(p, 30), MAType.Trima, TrimaLookback(p), out b, out n, o);
        public static RetCode Dema(int s, int e, double[] x, int p, out int b, out int n, double[] o) => RunMa(s, e, x, p = OrDefault(p, 30), MAType.Dema, DemaLookback(p), out b, out n, o);
        public static RetCode Tema(int s, int e, double[] x, int p, out int b, out int n, double[] o) => RunMa(s, e, x, p = OrDefault(p, 30), MAType.Tema, TemaLookback(p), out b, out n, o);
        public static RetCode Kama(int s, int e, double[] x, int p, out int b, out int n, double[] o) => RunMa(s, e, x, p = OrDefault(p, 30), MAType.Kama, KamaLookback(p), out b, out n, o);
        public static RetCode MovingAverage(int s, int e, double[] x, int p, MAType t, out int b, out int n, double[] o) => RunMa(s, e, x, p = OrDefault(p, 30), t, MovingAverageLookback(p, t), out b, out n, o);
        public static RetCode T3(int s, int e, double[] x, int p, double v, out int b, out int n, double[] o)
            => RunSingle(s, e, x, T3Lookback(p = OrDefault(p, 5), v = OrDefault(v, 0.7)), a => T3A(a, 0, p, v), out b, out n, o);

        // Bands, deviations, sums, regressions
        public static int BbandsLookback(int p, double up, double dn, MAType t) => IsValidPeriod(p = OrDefault(p, 5)) ? Math.Max(p - 1, MaLookback(p, t)) : -1;
        public static RetCode Bbands(int s, int e, double[] x, int p, double up, double dn, MAType t, out int b, out int n, double[] upper, double[] middle, double[] lower)
            => Run(s, e, BbandsLookback(p = OrDefault(p, 5), up = OrDefault(up, 2), dn = OrDefault(dn, 2), t), new[] { x }, (a, _) =>
            {
                var m = Ma(a[0], 0, p, t); var sd = Var(a[0], 0, p).Select(Math.Sqrt).ToArray();
                return new[] { ZipWith(m, sd, (u, d) => u + up * d), m, ZipWith(m, sd, (u, d) => u - dn * d) };
            }, out b, out n, upper, middle, lower);
        public static int StdDevLookback(int p, double nb) => IsValidPeriod(p = OrDefault(p, 5)) ? p - 1 : -1;
        public static RetCode StdDev(int s, int e, double[] x, int p, double nb, out int b, out int n, double[] o)
            => RunSingle(s, e, x, StdDevLookback(p = OrDefault(p, 5), nb = OrDefault(nb, 1)), a => Var(a, 0, p).Select(v => Math.Sqrt(v) * nb).ToArray(), out b, out n, o);
        public static int VarianceLookback(int p, double nb) => IsValidPeriod(p = OrDefault(p, 5), 1) ? p - 1 : -1;
        public static RetCode Variance(int s, int e, double[] x, int p, double nb, out int b, out int n, double[] o) => RunSingle(s, e, x, VarianceLookback(p = OrDefault(p, 5), nb), a => Var(a, 0, p), out b, out n, o);
        public static int SumLookback(int p) => IsValidPeriod(p = OrDefault(p, 30)) ? p - 1 : -1;
        public static RetCode Sum(int s, int e, double[] x, int p, out int b, out int n, double[] o) => RunSingle(s, e, x, SumLookback(p = OrDefault(p, 30)), a => Roll(a, 0, p), out b, out n, o);

        // Least squares line over the last period values (x = 0 oldest .. period-1 newest): pick(slope, intercept).
        static RetCode RunLinearReg(int startIdx, int endIdx, double[] inReal, int period, Func<double, double, double> pick, out int outBegIdx, out int outNBElement, double[] outReal)
            => RunElementwise(startIdx, endIdx, IsValidPeriod(period) ? period - 1 : -1, new[] { inReal }, (a, i) =>
            {
                double sx = period * (period - 1) / 2.0, sxx = (period - 1) * period * (2 * period - 1) / 6.0, sy = 0, sxy = 0;
                for (int j = 0; j < period; j++) { sy += a[0][i - period + 1 + j]; sxy += j * a[0][i - period + 1 + j]; }
                double m = (period * sxy - sx * sy) / (period * sxx - sx * sx);
                return pick(m, (sy - m * sx) / period);
            }, out outBegIdx, out outNBElement, outReal);
        public static int LinearRegLookback(int p) => IsValidPeriod(p = OrDefault(p, 14)) ? p - 1 : -1;
        public static int LinearRegAngleLookback(int p) => IsValidPeriod(p = OrDefault(p, 14)) ? p - 1 : -1;
        public static int LinearRegInterceptLookback(int p) => IsValidPeriod(p = OrDefault(p, 14)) ? p - 1 : -1;
        public static int LinearRegSlopeLookback(int p) => IsValidPeriod(p = OrDefault(p, 14)) ? p - 1 : -1;
        public static int TsfLookback(int p) => IsValidPeriod(p = OrDefault(p, 14)) ? p - 1 : -1;
        public static RetCode LinearReg(int s, int e, double[] x, int p, out int b, out int n, double[] o) => RunLinearReg(s, e, x, p = OrDefault(p, 14), (m, c) => c + m * (p - 1), out b, out n, o);
        public static RetCode LinearRegAngle(int s, int e, double[] x, int p, out int b, out int n, double[] o) => RunLinearReg(s, e, x, OrDefault(p, 14), (m, c) => Math.Atan(m) * 180 / Math.PI, out b, out n, o);
        public static RetCode LinearRegIntercept(int s, int e, double[] x, int p, out int b, out int n, double[] o) => RunLinearReg(s, e, x, OrDefault(p, 14), (m, c) => c, out b, out n, o);
        public static RetCode LinearRegSlope(int s, int e, double[] x, int p, out int b, out int n, double[] o) => RunLinearReg(s, e, x, OrDefault(p, 14), (m, c) => m, out b, out n, o);
        public static RetCode Tsf(int s, int e, double[] x, int p, out int b, out int n, double[] o) => RunLinearReg(s, e, x, p = OrDefault(p, 14), (m, c) => c + m * p, out b, out n, o);

        public static int CorrelLookback(int p) => IsValidPeriod(p = OrDefault(p, 30), 1) ? p - 1 : -1;
        public static RetCode Correl(int s, int e, double[] x, double[] y, int p, out int b, out int n, double[] o)
            => RunElementwise(s, e, CorrelLookback(p = OrDefault(p, 30)), new[] { x, y }, (a, i) =>
            {
                double sx = 0, sy = 0, sxx = 0, syy = 0, sxy = 0;
                for (int j = i - p + 1; j <= i; j++) { double u = a[0][j], v = a[1][j]; sx += u; sy += v; sxx += u * u; syy += v * v; sxy += u * v; }
                double d = (p * sxx - sx * sx) * (p * syy - sy * sy);
                return d > 0 ? (p * sxy - sx * sy) / Math.Sqrt(d) : 0;
            }, out b, out n, o);
        public static int BetaLookback(int p) => IsValidPeriod(p = OrDefault(p, 5), 1) ? p : -1;
        public static RetCode Beta(int s, int e, double[] x, double[] y, int p, out int b, out int n, double[] o)
            => RunElementwise(s, e, BetaLookback(p = OrDefault(p, 5)), new[] { x, y }, (a, i) =>
            {
                double sx = 0, sy = 0, sxx = 0, sxy = 0;
                for (int j = i - p + 1; j <= i; j++)
                {
                    double u = a[0][j - 1] != 0 ? a[0][j] / a[0][j - 1] - 1 : 0, v = a[1][j - 1] != 0 ? a[1][j] / a[1][j - 1] - 1 : 0;
                    sx += u; sy += v; sxx += u * u; sxy += u * v;
                }
                double d = p * sxx - sx * sx;
                return d != 0 ? (p * sxy - sx * sy) / d : 0;
            }, out b, out n, o);

        // Highest, lowest and their indexes over the last p values
        static int WindowLookback(int period) => IsValidPeriod(period) ? period - 1 : -1;
        public static int MaxLookback(int p) => WindowLookback(OrDefault(p, 30)); public static int MinLookback(int p) => WindowLookback(OrDefault(p, 30));
        public static int MaxIndexLookback(int p) => WindowLookback(OrDefault(p, 30)); public static int MinIndexLookback(int p) => WindowLookback(OrDefault(p, 30));
        public static int MinMaxLookback(int p) => WindowLookback(OrDefault(p, 30)); public static int MinMaxIndexLookback(int p) => WindowLookback(OrDefault(p, 30));
        public static int MidPointLookback(int p) => WindowLookback(OrDefault(p, 14)); public static int MidPriceLookback(int p) => WindowLookback(OrDefault(p, 14));
        public static RetCode Max(int s, int e, double[] x, int p, out int b, out int n, double[] o) => RunElementwise(s, e, WindowLookback(p = OrDefault(p, 30)), new[] { x }, (a, i) => Highest(a[0], i - p + 1, i), out b, out n, o);
        public static RetCode Min(int s, int e, double[] x, int p, out int b, out int n, double[] o) => RunElementwise(s, e, WindowLookback(p = OrDefault(p, 30)), new[] { x }, (a, i) => Lowest(a[0], i - p + 1, i), out b, out n, o);
        public static RetCode MidPoint(int s, int e, double[] x, int p, out int b, out int n, double[] o)
            => RunElementwise(s, e, WindowLookback(p = OrDefault(p, 14)), new[] { x }, (a, i) => (Highest(a[0], i - p + 1, i) + Lowest(a[0], i - p + 1, i)) / 2, out b, out n, o);
        public static RetCode MidPrice(int s, int e, double[] h, double[] l, int p, out int b, out int n, double[] o)
            => RunElementwise(s, e, WindowLookback(p = OrDefault(p, 14)), new[] { h, l }, (a, i) => (Highest(a[0], i - p + 1, i) + Lowest(a[1], i - p + 1, i)) / 2, out b, out n, o);
        public static RetCode MinMax(int s, int e, double[] x, int p, out int b, out int n, double[] min, double[] max)
            => Run(s, e, WindowLookback(p = OrDefault(p, 30)), new[] { x }, (a, _) => new[] { Window(a[0], 0, p, (z, i) => Lowest(a[0], z, i)), Window(a[0], 0, p, (z, i) => Highest(a[0], z, i)) }, out b, out n, min, max);
        public static RetCode MaxIndex(int s, int e, double[] x, int p, out int b, out int n, int[] o)
            => Run(s, e, WindowLookback(p = OrDefault(p, 30)), new[] { x }, (a, at) => new[] { Window(a[0], 0, p, (z, i) => ArgExtreme(a[0], z, i, 1) + at) }, out b, out n, o);
        public static RetCode MinIndex(int s, int e, double[] x, int p, out int b, out int n, int[] o)
            => Run(s, e, WindowLookback(p = OrDefault(p, 30)), new[] { x }, (a, at) => new[] { Window(a[0], 0, p, (z, i) => ArgExtreme(a[0], z, i, -1) + at) }, out b, out n, o);
        public static RetCode MinMaxIndex(int s, int e, double[] x, int p, out int b, out int n, int[] minIdx, int[] maxIdx)
            => Run(s, e, WindowLookback(p = OrDefault(p, 30)), new[] { x }, (a, at) => new[] { Window(a[0], 0, p, (z, i) => ArgExtreme(a[0], z, i, -1) + at), Window(a[0], 0, p, (z, i) => ArgExtreme(a[0], z, i, 1) + at) }, out b, out n, minIdx, maxIdx);

        // Momentum and rates of change over p bars
        static int MomentumLookback(int period) => IsValidPeriod(period, 1) ? period : -1;
        static RetCode Chg(int startIdx, int endIdx, double[] inReal, int period, Func<double, double, double> change, out int outBegIdx, out int outNBElement, double[] outReal) => RunElementwise(startIdx, endIdx, MomentumLookback(period), new[] { inReal }, (a, i) => change(a[0][i], a[0][i - period]), out outBegIdx, out outNBElement, outReal);
        public static int MomLookback(int p) => MomentumLookback(OrDefault(p, 10)); public static int RocLookback(int p) => MomentumLookback(OrDefault(p, 10)); public static int RocPLookback(int p) => MomentumLookback(OrDefault(p, 10));
        public static int RocRLookback(int p) => MomentumLookback(OrDefault(p, 10)); public static int RocR100Lookback(int p) => MomentumLookback(OrDefault(p, 10));
        public static RetCode Mom(int s, int e, double[] x, int p, out int b, out int n, double[] o) => Chg(s, e, x, OrDefault(p, 10), (v, w) => v - w, out b, out n, o);
        public static RetCode Roc(int s, int e, double[] x, int p, out int b, out int n, double[] o) => Chg(s, e, x, OrDefault(p, 10), (v, w) => w != 0 ? (v / w - 1) * 100 : 0, out b, out n, o);
        public static RetCode RocP(int s, int e, double[] x, int p, out int b, out int n, double[] o) => Chg(s, e, x, OrDefault(p, 10), (v, w) => w != 0 ? (v - w) / w : 0, out b, out n, o);
        public static RetCode RocR(int s, int e, double[] x, int p, out int b, out int n, double[] o) => Chg(s, e, x, OrDefault(p, 10), (v, w) => w != 0 ? v / w : 0, out b, out n, o);
        public static RetCode RocR100(int s, int e, double[] x, int p, out int b, out int n, double[] o) => Chg(s, e, x, OrDefault(p, 10), (v, w) => w != 0 ? v / w * 100 : 0, out b, out n, o);

        // Wilder's gains and losses: RSI, CMO. Metastock compatibility adds a first value on bar p-1 from the p-1 changes before it.
        static double[][] GainsLosses(double[] values, int period) => new[] { 1, -1 }.Select(d =>
        {
            var g = Map(values.Length, 1, i => Math.Max(d * (values[i] - values[i - 1]), 0)); var w = Wilder(g, 1, period);
            if (compat == Compatibility.Metastock) w[period - 1] = Roll(g, 1, period - 1)[period - 1] / period;
            return w;
        }).ToArray();
        static double[] RsiA(double[] values, int period) { var w = GainsLosses(values, period); return ZipWith(w[0], w[1], (u, v) => u + v == 0 ? 0 : 100 * u / (u + v)); }
        /// <summary>
        /// In TA-Lib the RSI and CMO lookbacks add the unstable period set for each function. This
        /// one gives only p, or p - 1 under Metastock compatibility.
        /// </summary>
        public static int RsiLookback(int p) => IsValidPeriod(p = OrDefault(p, 14)) ? p - (compat == Compatibility.Metastock ? 1 : 0) : -1;
        public static int CmoLookback(int p) => RsiLookback(p);
        public static RetCode Rsi(int s, int e, double[] x, int p, out int b, out int n, double[] o) => RunSingle(s, e, x, RsiLookback(p = OrDefault(p, 14)), a => RsiA(a, p), out b, out n, o);
        public static RetCode Cmo(int s, int e, double[] x, int p, out int b, out int n, double[] o)
            => RunSingle(s, e, x, CmoLookback(p = OrDefault(p, 14)), a => { var w = GainsLosses(a, p); return ZipWith(w[0], w[1], (u, v) => u + v == 0 ? 0 : 100 * (u - v) / (u + v)); }, out b, out n, o);

        // True range, directional movement (Wilder)
        static double[] Tr(double[][] a) => Map(a[0].Length, 1, i => Math.Max(a[0][i], a[2][i - 1]) - Math.Min(a[1][i], a[2][i - 1]));
        static double[][] Dm(double[][] a) => new[] { 1, -1 }.Select(d => Map(a[0].Length, 1, i =>
        {
            double up = a[0][i] - a[0][i - 1], dn = a[1][i - 1] - a[1][i], m = d > 0 ? up : dn;
            return m > 0 && m > (d > 0 ? dn : up) ? m : 0;
        })).ToArray();
        static double[][] Di(double[][] a, int period) { var tr = WSum(Tr(a), 1, period); return Dm(a).Select(v => ZipWith(WSum(v, 1, period), tr, (u, t) => t == 0 ? 0 : 100 * u / t)).ToArray(); }
        static double[] DxA(double[][] a, int period) { var d = Di(a, period); return ZipWith(d[0], d[1], (u, v) => u + v == 0 ? 0 : 100 * Math.Abs(u - v) / (u + v)); }
        public static int TrueRangeLookback() => 1;
        /// <summary>
        /// TA-Lib adds the unstable period set for ATR, NATR, PLUS_DM, MINUS_DM, PLUS_DI, MINUS_DI,
        /// DX, ADX and ADXR to their lookbacks. The lookbacks here leave it out.
        /// </summary>
        public static int AtrLookback(int p) => IsValidPeriod(p = OrDefault(p, 14), 1) ? p : -1;
        public static int NatrLookback(int p) => IsValidPeriod(p = OrDefault(p, 14), 1) ? p : -1;
        public static int PlusDMLookback(int p) => IsValidPeriod(p = OrDefault(p, 14), 1) ? Math.Max(p - 1, 1) : -1;
        public static int MinusDMLookback(int p) => PlusDMLookback(p);
        public static int PlusDILookback(int p) => IsValidPeriod(p = OrDefault(p, 14), 1) ? p : -1;
        public static int MinusDILookback(int p) => PlusDILookback(p);
        public static int DxLookback(int p) => IsValidPeriod(p = OrDefault(p, 14)) ? p : -1;
        public static int AdxLookback(int p) => IsValidPeriod(p = OrDefault(p, 14)) ? 2 * p - 1 : -1;
        public static int AdxrLookback(int p) => IsValidPeriod(p = OrDefault(p, 14)) ? 3 * p - 2 : -1;
        public static RetCode TrueRange(int s, int e, double[] h, double[] l, double[] c, out int b, out int n, double[] o) => Run(s, e, 1, new[] { h, l, c }, (a, _) => new[] { Tr(a) }, out b, out n, o);
        public static RetCode Atr(int s, int e, double[] h, double[] l, double[] c, int p, out int b, out int n, double[] o)
            => Run(s, e, AtrLookback(p = OrDefault(p, 14)), new[] { h, l, c }, (a, _) => new[] { Wilder(Tr(a), 1, p) }, out b, out n, o);
        public static RetCode Natr(int s, int e, double[] h, double[] l, double[] c, int p, out int b, out int n, double[] o)
            => Run(s, e, NatrLookback(p = OrDefault(p, 14)), new[] { h, l, c }, (a, _) => new[] { ZipWith(Wilder(Tr(a), 1, p), a[2], (t, v) => v != 0 ? t / v * 100 : 0) }, out b, out n, o);
        public static RetCode PlusDM(int s, int e, double[] h, double[] l, int p, out int b, out int n, double[] o)
            => Run(s, e, PlusDMLookback(p = OrDefault(p, 14)), new[] { h, l }, (a, _) => new[] { WSum(Dm(a)[0], 1, p) }, out b, out n, o);
        public static RetCode MinusDM(int s, int e, double[] h, double[] l, int p, out int b, out int n, double[] o)
            => Run(s, e, MinusDMLookback(p = OrDefault(p, 14)), new[] { h, l }, (a, _) => new[] { WSum(Dm(a)[1], 1, p) }, out b, out n, o);
        public static RetCode PlusDI(int s, int e, double[] h, double[] l, double[] c, int p, out int b, out int n, double[] o)
            => Run(s, e, PlusDILookback(p = OrDefault(p, 14)), new[] { h, l, c }, (a, _) => new[] { Di(a, p)[0] }, out b, out n, o);
        public static RetCode MinusDI(int s, int e, double[] h, double[] l, double[] c, int p, out int b, out int n, double[] o)
            => Run(s, e, MinusDILookback(p = OrDefault(p, 14)), new[] { h, l, c }, (a, _) => new[] { Di(a, p)[1] }, out b, out n, o);
        public static RetCode Dx(int s, int e, double[] h, double[] l, double[] c, int p, out int b, out int n, double[] o)
            => Run(s, e, DxLookback(p = OrDefault(p, 14)), new[] { h, l, c }, (a, _) => new[] { DxA(a, p) }, out b, out n, o);
        public static RetCode Adx(int s, int e, double[] h, double[] l, double[] c, int p, out int b, out int n, double[] o)
            => Run(s, e, AdxLookback(p = OrDefault(p, 14)), new[] { h, l, c }, (a, _) => new[] { Wilder(DxA(a, p), p, p) }, out b, out n, o);
        public static RetCode Adxr(int s, int e, double[] h, double[] l, double[] c, int p, out int b, out int n, double[] o)
            => Run(s, e, AdxrLookback(p = OrDefault(p, 14)), new[] { h, l, c }, (a, _) => { var x = Wilder(DxA(a, p), p, p); return new[] { Map(x.Length, 3 * p - 2, i => (x[i] + x[i - p + 1]) / 2) }; }, out b, out n, o);

        // Oscillators over highs, lows and closes
        public static int AroonLookback(int p) => IsValidPeriod(p = OrDefault(p, 14)) ? p : -1;
        public static int AroonOscLookback(int p) => AroonLookback(p);
        static double[][] AroonA(double[][] a, int period) => new[] { -1, 1 }.Select(d => Map(a[0].Length, period, i => 100.0 * (period - i + ArgExtreme(a[d > 0 ? 0 : 1], i - period, i, d)) / period)).ToArray();
        public static RetCode Aroon(int s, int e, double[] h, double[] l, int p, out int b, out int n, double[] down, double[] up)
            => Run(s, e, AroonLookback(p = OrDefault(p, 14)), new[] { h, l }, (a, _) => AroonA(a, p), out b, out n, down, up);
        public static RetCode AroonOsc(int s, int e, double[] h, double[] l, int p, out int b, out int n, double[] o)
            => Run(s, e, AroonOscLookback(p = OrDefault(p, 14)), new[] { h, l }, (a, _) => { var r = AroonA(a, p); return new[] { ZipWith(r[1], r[0], (u, d) => u - d) }; }, out b, out n, o);
        public static int CciLookback(int p) => IsValidPeriod(p = OrDefault(p, 14)) ? p - 1 : -1;
        public static RetCode Cci(int s, int e, double[] h, double[] l, double[] c, int p, out int b, out int n, double[] o)
            => Run(s, e, CciLookback(p = OrDefault(p, 14)), new[] { h, l, c }, (a, _) =>
            {
                var tp = Map(a[0].Length, 0, i => (a[0][i] + a[1][i] + a[2][i]) / 3);
                return new[] { Window(tp, 0, p, (z, i) =>
                {
                    double m = 0, md = 0; for (int j = z; j <= i; j++) m += tp[j] / p;
                    for (int j = z; j <= i; j++) md += Math.Abs(tp[j] - m) / p;
                    return md == 0 ? 0 : (tp[i] - m) / (0.015 * md);
                }) };
            }, out b, out n, o);
        /// <summary>
        /// TA-Lib also adds the MFI unstable period to this lookback. This stub returns p alone.
        /// </summary>
        public static int MfiLookback(int p) => IsValidPeriod(p = OrDefault(p, 14)) ? p : -1;
        public static RetCode Mfi(int s, int e, double[] h, double[] l, double[] c, double[] v, int p, out int b, out int n, double[] o)
            => RunElementwise(s, e, MfiLookback(p = OrDefault(p, 14)), new[] { h, l, c, v }, (a, i) =>
            {
                double Tp(int j) => (a[0][j] + a[1][j] + a[2][j]) / 3;
                double up = 0, dn = 0;
                for (int j = i - p + 1; j <= i; j++) { double t = Tp(j), q = Tp(j - 1); if (t > q) up += t * a[3][j]; else if (t < q) dn += t * a[3][j]; }
                return up + dn == 0 ? 0 : 100 * up / (up + dn);
            }, out b, out n, o);
        public static int WillRLookback(int p) => IsValidPeriod(p = OrDefault(p, 14)) ? p - 1 : -1;
        public static RetCode WillR(int s, int e, double[] h, double[] l, double[] c, int p, out int b, out int n, double[] o)
            => RunElementwise(s, e, WillRLookback(p = OrDefault(p, 14)), new[] { h, l, c }, (a, i) =>
            {
                double hh = Highest(a[0], i - p + 1, i), ll = Lowest(a[1], i - p + 1, i);
                return hh - ll == 0 ? 0 : -100 * (hh - a[2][i]) / (hh - ll);
            }, out b, out n, o);
        public static int UltOscLookback(int p1, int p2, int p3) => IsValidPeriod(p1 = OrDefault(p1, 7), 1) && IsValidPeriod(p2 = OrDefault(p2, 14), 1) && IsValidPeriod(p3 = OrDefault(p3, 28), 1) ? Math.Max(p1, Math.Max(p2, p3)) : -1;
        public static RetCode UltOsc(int s, int e, double[] h, double[] l, double[] c, int p1, int p2, int p3, out int b, out int n, double[] o)
            => Run(s, e, UltOscLookback(p1 = OrDefault(p1, 7), p2 = OrDefault(p2, 14), p3 = OrDefault(p3, 28)), new[] { h, l, c }, (a, _) =>
            {
                var bp = Map(a[0].Length, 1, i => a[2][i] - Math.Min(a[1][i], a[2][i - 1])); var tr = Tr(a);
                var av = new[] { p1, p2, p3 }.OrderBy(q => q).Select(q => ZipWith(Roll(bp, 1, q), Roll(tr, 1, q), (u, t) => t == 0 ? 0 : u / t)).ToArray();
                return new[] { Map(bp.Length, 0, i => 100 * (4 * av[0][i] + 2 * av[1][i] + av[2][i]) / 7) };
            }, out b, out n, o);

        // Stochastics: raw %K over period bars from index start, then averaged
        static double[] FastK(double[][] a, int start, int period) => Window(a[0], start, period, (z, i) =>
        {
            double hh = Highest(a[0], z, i), ll = Lowest(a[1], z, i);
            return hh - ll == 0 ? 0 : 100 * (a[2][i] - ll) / (hh - ll);
        });
        public static int StochLookback(int fk, int sk, MAType skt, int sd, MAType sdt)
            => IsValidPeriod(fk = OrDefault(fk, 5), 1) && IsValidPeriod(sk = OrDefault(sk, 3), 1) && IsValidPeriod(sd = OrDefault(sd, 3), 1) ? fk - 1 + MaLookback(sk, skt) + MaLookback(sd, sdt) : -1;
        public static RetCode Stoch(int s, int e, double[] h, double[] l, double[] c, int fk, int sk, MAType skt, int sd, MAType sdt, out int b, out int n, double[] slowK, double[] slowD)
            => Run(s, e, StochLookback(fk = OrDefault(fk, 5), sk = OrDefault(sk, 3), skt, sd = OrDefault(sd, 3), sdt), new[] { h, l, c }, (a, _) =>
            {
                var k = Ma(FastK(a, 0, fk), fk - 1, sk, skt);
                return new[] { k, Ma(k, fk - 1 + MaLookback(sk, skt), sd, sdt) };
            }, out b, out n, slowK, slowD);
        public static int StochFLookback(int fk, int fd, MAType t) => IsValidPeriod(fk = OrDefault(fk, 5), 1) && IsValidPeriod(fd = OrDefault(fd, 3), 1) ? fk - 1 + MaLookback(fd, t) : -1;
        public static RetCode StochF(int s, int e, double[] h, double[] l, double[] c, int fk, int fd, MAType t, out int b, out int n, double[] fastK, double[] fastD)
            => Run(s, e, StochFLookback(fk = OrDefault(fk, 5), fd = OrDefault(fd, 3), t), new[] { h, l, c }, (a, _) =>
            {
                var k = FastK(a, 0, fk);
                return new[] { k, Ma(k, fk - 1, fd, t) };
            }, out b, out n, fastK, fastD);
        public static int StochRsiLookback(int p, int fk, int fd, MAType t) => RsiLookback(p) is int r && r >= 0 && StochFLookback(fk, fd, t) is int f && f >= 0 ? r + f : -1;
        public static RetCode StochRsi(int s, int e, double[] x, int p, int fk, int fd, MAType t, out int b, out int n, double[] fastK, double[] fastD)
            => Run(s, e, StochRsiLookback(p = OrDefault(p, 14), fk = OrDefault(fk, 5), fd = OrDefault(fd, 3), t), new[] { x }, (a, _) =>
            {
                var r = RsiA(a[0], p); int f = RsiLookback(p); var k = FastK(new[] { r, r, r }, f, fk);
                return new[] { k, Ma(k, f + fk - 1, fd, t) };
            }, out b, out n, fastK, fastD);

        // MACD family and price oscillators: the fast average starts so that both first values fall on the same bar.
        // In Metastock compatibility TA-Lib seeds their (first) exponential averages with the input's value on bar 0.
        static double[][] MacdA(double[] values, int fp, MAType ft, int sp, MAType st, int gp, MAType gt, double kf = 0, double ks = 0)
        {
            if (sp < fp) { (fp, sp) = (sp, fp); (ft, st) = (st, ft); }
            int lf = MaLookback(fp, ft), ls = MaLookback(sp, st), m0 = Math.Max(lf, ls); bool z = compat == Compatibility.Metastock;
            var fast = kf != 0 ? Ema(values, z ? 0 : m0 - lf, fp, kf) : Ma(values, m0 - lf, fp, ft, z);
            var slow = ks != 0 ? Ema(values, z ? 0 : m0 - ls, sp, ks) : Ma(values, m0 - ls, sp, st, z);
            var m = ZipWith(fast, slow, (u, v) => u - v); var g = Ma(m, m0, gp, gt);
            return new[] { m, g, ZipWith(m, g, (u, v) => u - v) };
        }
        public static int MacdLookback(int fp, int sp, int gp) => IsValidPeriod(fp = OrDefault(fp, 12)) && IsValidPeriod(sp = OrDefault(sp, 26)) && IsValidPeriod(gp = OrDefault(gp, 9), 1) ? Math.Max(fp, sp) - 1 + gp - 1 : -1;
        public static RetCode Macd(int s, int e, double[] x, int fp, int sp, int gp, out int b, out int n, double[] macd, double[] signal, double[] hist)
            => Run(s, e, MacdLookback(fp = OrDefault(fp, 12), sp = OrDefault(sp, 26), gp = OrDefault(gp, 9)), new[] { x }, (a, _) => MacdA(a[0], fp, MAType.Ema, sp, MAType.Ema, gp, MAType.Ema), out b, out n, macd, signal, hist);
        public static int MacdExtLookback(int fp, MAType ft, int sp, MAType st, int gp, MAType gt)
            => IsValidPeriod(fp = OrDefault(fp, 12)) && IsValidPeriod(sp = OrDefault(sp, 26)) && IsValidPeriod(gp = OrDefault(gp, 9), 1) ? Math.Max(MaLookback(fp, ft), MaLookback(sp, st)) + MaLookback(gp, gt) : -1;
        public static RetCode MacdExt(int s, int e, double[] x, int fp, MAType ft, int sp, MAType st, int gp, MAType gt, out int b, out int n, double[] macd, double[] signal, double[] hist)
            => Run(s, e, MacdExtLookback(fp = OrDefault(fp, 12), ft, sp = OrDefault(sp, 26), st, gp = OrDefault(gp, 9), gt), new[] { x }, (a, _) => MacdA(a[0], fp, ft, sp, st, gp, gt), out b, out n, macd, signal, hist);
        public static int MacdFixLookback(int gp) => MacdLookback(12, 26, gp);
        public static RetCode MacdFix(int s, int e, double[] x, int gp, out int b, out int n, double[] macd, double[] signal, double[] hist)
            => Run(s, e, MacdFixLookback(gp = OrDefault(gp, 9)), new[] { x }, (a, _) => MacdA(a[0], 12, MAType.Ema, 26, MAType.Ema, gp, MAType.Ema, 0.15, 0.075), out b, out n, macd, signal, hist);
        public static int ApoLookback(int fp, int sp, MAType t) => IsValidPeriod(fp = OrDefault(fp, 12)) && IsValidPeriod(sp = OrDefault(sp, 26)) ? MaLookback(Math.Max(fp, sp), t) : -1;
        public static int PpoLookback(int fp, int sp, MAType t) => ApoLookback(fp, sp, t);
        public static RetCode Apo(int s, int e, double[] x, int fp, int sp, MAType t, out int b, out int n, double[] o)
            => RunSingle(s, e, x, ApoLookback(fp = OrDefault(fp, 12), sp = OrDefault(sp, 26), t), a => MacdA(a, fp, t, sp, t, 1, t)[0], out b, out n, o);
        public static RetCode Ppo(int s, int e, double[] x, int fp, int sp, MAType t, out int b, out int n, double[] o)
            => RunSingle(s, e, x, PpoLookback(fp = OrDefault(fp, 12), sp = OrDefault(sp, 26), t), a =>
            {
                var m = MacdA(a, fp, t, sp, t, 1, t)[0]; var slow = Ma(a, MaLookback(Math.Max(fp, sp), t) - MaLookback(Math.Max(fp, sp), t), Math.Max(fp, sp), t);
                return ZipWith(m, slow, (u, v) => v != 0 ? u / v * 100 : 0);
            }, out b, out n, o);
        public static int TrixLookback(int p) => IsValidPeriod(p = OrDefault(p, 30), 1) ? 3 * (p - 1) + 1 : -1;
        public static RetCode Trix(int s, int e, double[] x, int p, out int b, out int n, double[] o)
            => RunSingle(s, e, x, TrixLookback(p = OrDefault(p, 30)), a =>
            {
                var t = Ema(Ema(Ema(a, 0, p), p - 1, p), 2 * (p - 1), p);
                return Map(t.Length, 3 * (p - 1) + 1, i => t[i - 1] != 0 ? (t[i] / t[i - 1] - 1) * 100 : 0);
            }, out b, out n, o);

        // Volume
        static double[] AdA(double[][] a)
        {
            double ad = 0;
            return Map(a[0].Length, 0, i => ad += a[0][i] - a[1][i] > 0 ? (2 * a[2][i] - a[1][i] - a[0][i]) / (a[0][i] - a[1][i]) * a[3][i] : 0);
        }
        public static RetCode Ad(int s, int e, double[] h, double[] l, double[] c, double[] v, out int b, out int n, double[] o) => Run(s, e, 0, new[] { h, l, c, v }, (a, _) => new[] { AdA(a) }, out b, out n, o);
        public static int AdOscLookback(int fp, int sp) => IsValidPeriod(fp = OrDefault(fp, 3)) && IsValidPeriod(sp = OrDefault(sp, 10)) ? Math.Max(fp, sp) - 1 : -1;
        public static RetCode AdOsc(int s, int e, double[] h, double[] l, double[] c, double[] v, int fp, int sp, out int b, out int n, double[] o)
            => Run(s, e, AdOscLookback(fp = OrDefault(fp, 3), sp = OrDefault(sp, 10)), new[] { h, l, c, v }, (a, _) =>
            {
                var ad = AdA(a);
                return new[] { ZipWith(Ema(ad, 0, fp, 0, true), Ema(ad, 0, sp, 0, true), (u, w) => u - w) };
            }, out b, out n, o);
        public static RetCode Obv(int s, int e, double[] x, double[] v, out int b, out int n, double[] o)
            => Run(s, e, 0, new[] { x, v }, (a, _) =>
            {
                double obv = 0;
                return new[] { Map(a[0].Length, 0, i => obv += i == 0 ? a[1][0] : Math.Sign(a[0][i] - a[0][i - 1]) * a[1][i]) };
            }, out b, out n, o);

        // Parabolic SAR (Wilder); the extended form adds a start value, an offset on reverse, separate
        // long/short accelerations, and reports short positions as negative values.
        static double[] SarA(double[] h, double[] l, double start, double off, double aiL, double aL, double amL, double aiS, double aS, double amS, bool signed)
        {
            var r = Map(h.Length, h.Length, null); if (h.Length < 2) return r;
            double dn = l[0] - l[1];
            bool up = start == 0 ? !(dn > 0 && dn > h[1] - h[0]) : start > 0;
            double af = up ? aiL : aiS, ep = up ? h[1] : l[1], sar = start == 0 ? (up ? l[0] : h[0]) : Math.Abs(start);
            for (int i = 1; i < h.Length; i++)
            {
                if (up ? l[i] <= sar : h[i] >= sar)
                {
                    up = !up; af = up ? aiL : aiS;
                    sar = up ? Math.Min(ep, Math.Min(l[i - 1], l[i])) * (1 - off) : Math.Max(ep, Math.Max(h[i - 1], h[i])) * (1 + off);
                    ep = up ? h[i] : l[i];
                }
                else if (up ? h[i] > ep : l[i] < ep) { ep = up ? h[i] : l[i]; af = Math.Min(af + (up ? aL : aS), up ? amL : amS); }
                r[i] = signed && !up ? -sar : sar;
                sar += af * (ep - sar);
                sar = up ? Math.Min(sar, Math.Min(l[i - 1], l[i])) : Math.Max(sar, Math.Max(h[i - 1], h[i]));
            }
            return r;
        }
        public static int SarLookback(double acc, double max) => OrDefault(acc, 0.02) >= 0 && OrDefault(max, 0.2) >= 0 ? 1 : -1;
        public static RetCode Sar(int s, int e, double[] h, double[] l, double acc, double max, out int b, out int n, double[] o)
            => Run(s, e, SarLookback(acc = OrDefault(acc, 0.02), max = OrDefault(max, 0.2)), new[] { h, l }, (a, _) => new[] { SarA(a[0], a[1], 0, 0, acc, acc, max, acc, acc, max, false) }, out b, out n, o);
        public static int SarExtLookback(double start, double off, double aiL, double aL, double amL, double aiS, double aS, double amS)
            => new[] { OrDefault(off, 0), OrDefault(aiL, 0.02), OrDefault(aL, 0.02), OrDefault(amL, 0.2), OrDefault(aiS, 0.02), OrDefault(aS, 0.02), OrDefault(amS, 0.2) }.All(v => v >= 0) ? 1 : -1;
        public static RetCode SarExt(int s, int e, double[] h, double[] l, double start, double off, double aiL, double aL, double amL, double aiS, double aS, double amS, out int b, out int n, double[] o)
            => Run(s, e, SarExtLookback(start, off, aiL, aL, amL, aiS, aS, amS), new[] { h, l }, (a, _) => new[]
            {
                SarA(a[0], a[1], OrDefault(start, 0), OrDefault(off, 0), OrDefault(aiL, 0.02), OrDefault(aL, 0.02), OrDefault(amL, 0.2), OrDefault(aiS, 0.02), OrDefault(aS, 0.02), OrDefault(amS, 0.2), true)
            }, out b, out n, o);

        // Hilbert transform family (Ehlers)
        static RetCode Hts(int startIdx, int endIdx, double[] inReal, int lookback, Func<HtOut, double[][]> pick, out int outBegIdx, out int outNBElement, params Array[] outs)
            => Run(startIdx, endIdx, lookback, new[] { inReal }, (a, _) => pick(Ht(a[0], 0, 0.5, 0.05)), out outBegIdx, out outNBElement, outs);
        /// <summary>
        /// TA-Lib adds each Hilbert transform function's unstable period to 32 or 63. These return
        /// the fixed numbers alone.
        /// </summary>
        public static int HtDcPeriodLookback() => 32; public static int HtPhasorLookback() => 32; public static int HtDcPhaseLookback() => 63;
        public static int HtSineLookback() => 63; public static int HtTrendlineLookback() => 63; public static int HtTrendModeLookback() => 63;
        public static RetCode HtDcPeriod(int s, int e, double[] x, out int b, out int n, double[] o) => Hts(s, e, x, 32, h => new[] { h.Period }, out b, out n, o);
        public static RetCode HtDcPhase(int s, int e, double[] x, out int b, out int n, double[] o) => Hts(s, e, x, 63, h => new[] { h.Phase }, out b, out n, o);
        public static RetCode HtPhasor(int s, int e, double[] x, out int b, out int n, double[] inPhase, double[] quadrature) => Hts(s, e, x, 32, h => new[] { h.InPhase, h.Quad }, out b, out n, inPhase, quadrature);
        public static RetCode HtSine(int s, int e, double[] x, out int b, out int n, double[] sine, double[] leadSine) => Hts(s, e, x, 63, h => new[] { h.Sine, h.Lead }, out b, out n, sine, leadSine);
        public static RetCode HtTrendline(int s, int e, double[] x, out int b, out int n, double[] o) => Hts(s, e, x, 63, h => new[] { h.Line }, out b, out n, o);
        public static RetCode HtTrendMode(int s, int e, double[] x, out int b, out int n, int[] o) => Hts(s, e, x, 63, h => new[] { h.Mode }, out b, out n, o);
        /// <summary>
        /// TA-Lib gives 32 plus the MAMA unstable period. This stub returns a fixed 32 when both
        /// limits are in range.
        /// </summary>
        public static int MamaLookback(double fast, double slow) => (fast = OrDefault(fast, 0.5)) >= 0.01 && fast <= 0.99 && (slow = OrDefault(slow, 0.05)) >= 0.01 && slow <= 0.99 ? 32 : -1;
        public static RetCode Mama(int s, int e, double[] x, double fast, double slow, out int b, out int n, double[] mama, double[] fama)
            => Run(s, e, MamaLookback(fast = OrDefault(fast, 0.5), slow = OrDefault(slow, 0.05)), new[] { x }, (a, _) => { var h = Ht(a[0], 0, fast, slow); return new[] { h.Mama, h.Fama }; }, out b, out n, mama, fama);
    }
}
