// Replaces TA-Lib's C# port (TicTacTec.TA.Library.Core) for this project: the functions JalveVel calls,
// computed from TA-Lib's documented definitions. This file: return codes, settings, the shared runner
// (range checks, lookback, begIdx/nbElement) and the moving averages, rolling sums and Wilder smoothing.
namespace TicTacTec.TA.Library
{
    public partial class Core
    {
        /// <summary>
        /// Only four codes exist in this stub, while TA-Lib's RetCode also has others such as
        /// AllocErr and InternalError, so no call here can return those.
        /// </summary>
        public enum RetCode { Success, BadParam, OutOfRangeStartIndex, OutOfRangeEndIndex }
        public enum MAType { Sma, Ema, Wma, Dema, Tema, Trima, Kama, Mama, T3 }
        public enum Compatibility { Default, Metastock }

        static Compatibility compat;

        /// <summary>Metastock compatibility seeds exponential averages with the first value instead of a simple average.</summary>
        public static RetCode SetCompatibility(Compatibility value) { compat = value; return RetCode.Success; }

        static bool IsValidPeriod(int period, int min = 2) => period >= min && period <= 100000;
        static int OrDefault(int value, int fallback) => value == int.MinValue ? fallback : value;
        static double OrDefault(double value, double fallback) => value <= -4e37 ? fallback : value;

        delegate double[][] Compute(double[][] inputs, int origin);

        // Checks the range, slices the inputs from (first output - lookback), computes, and writes the outputs
        // from slot 0: outBegIdx is the first input index with an output, outNBElement their count.
        static RetCode Run(int startIdx, int endIdx, int lookback, double[][] ins, Compute compute, out int outBegIdx, out int outNBElement, params Array[] outs)
        {
            outBegIdx = outNBElement = 0;
            if (startIdx < 0) return RetCode.OutOfRangeStartIndex;
            if (endIdx < 0 || endIdx < startIdx) return RetCode.OutOfRangeEndIndex;
            if (lookback < 0 || ins.Any(a => a == null) || outs.Any(a => a == null)) return RetCode.BadParam;
            int from = Math.Max(startIdx, lookback), o = from - lookback;
            if (from > endIdx) return RetCode.Success;
            var r = compute(ins.Select(a => a.Skip(o).Take(endIdx - o + 1).ToArray()).ToArray(), o);
            outBegIdx = from; outNBElement = endIdx - from + 1;
            for (int k = 0; k < outs.Length; k++)
                for (int j = 0; j < outNBElement; j++)
                    if (outs[k] is int[] iv) iv[j] = (int)r[k][lookback + j]; else ((double[])outs[k])[j] = r[k][lookback + j];
            return RetCode.Success;
        }

        static RetCode RunSingle(int startIdx, int endIdx, double[] inReal, int lookback, Func<double[], double[]> compute, out int outBegIdx, out int outNBElement, double[] outReal)
            => Run(startIdx, endIdx, lookback, new[] { inReal }, (a, _) => new[] { compute(a[0]) }, out outBegIdx, out outNBElement, outReal);

        // Element-wise: valueAt(inputs, i) for every i from the lookback on.
        static RetCode RunElementwise(int startIdx, int endIdx, int lookback, double[][] ins, Func<double[][], int, double> valueAt, out int outBegIdx, out int outNBElement, double[] outReal)
            => Run(startIdx, endIdx, lookback, ins, (a, _) => new[] { Map(a[0].Length, lookback, i => valueAt(a, i)) }, out outBegIdx, out outNBElement, outReal);

        static RetCode RunMap(int startIdx, int endIdx, double[] inReal, Func<double, double> transform, out int outBegIdx, out int outNBElement, double[] outReal)
            => RunElementwise(startIdx, endIdx, 0, new[] { inReal }, (a, i) => transform(a[0][i]), out outBegIdx, out outNBElement, outReal);

        static double[] Map(int length, int start, Func<int, double> valueAt) { var r = new double[length]; for (int i = 0; i < length; i++) r[i] = i < start ? double.NaN : valueAt(i); return r; }
        static double[] ZipWith(double[] left, double[] right, Func<double, double, double> combine) => left.Zip(right, combine).ToArray();
        static double[] Window(double[] values, int start, int period, Func<int, int, double> ofWindow) => Map(values.Length, start + period - 1, i => ofWindow(i - period + 1, i));
        static int ArgExtreme(double[] values, int first, int last, int sign) { int m = first; for (int i = first; i <= last; i++) if (sign * (values[i] - values[m]) >= 0) m = i; return m; }
        static double Highest(double[] values, int first, int last) => values[ArgExtreme(values, first, last, 1)];
        static double Lowest(double[] values, int first, int last) => values[ArgExtreme(values, first, last, -1)];

        // Rolling sum of period values, valid from start + period - 1.
        static double[] Roll(double[] values, int start, int period)
        {
            var r = Map(values.Length, values.Length, null); double s = 0;
            for (int i = start; i < values.Length; i++) { s += values[i]; if (i - period >= start) s -= values[i - period]; if (i >= start + period - 1) r[i] = s; }
            return r;
        }

        static double[] Var(double[] values, int start, int period)
        {
            var s1 = Roll(values, start, period); var s2 = Roll(values.Select(v => v * v).ToArray(), start, period);
            return ZipWith(s1, s2, (a, q) => Math.Max(0, q / period - a / period * (a / period)));
        }

        // Exponential average (k = 2/(period+1) unless given), seeded by the average of its first period values,
        // or by the first value (as first says; unset: in Metastock compatibility); valid from start + period - 1.
        static double[] Ema(double[] values, int start, int period, double k = 0, bool? first = null)
        {
            var r = Map(values.Length, values.Length, null); int v = start + period - 1, t = start; double m = 0;
            if (k == 0) k = 2.0 / (period + 1);
            if (v >= values.Length) return r;
            if (first ?? compat == Compatibility.Metastock) m = values[t++]; else { for (; t <= v; t++) m += values[t]; m /= period; }
            if (t > v) r[t - 1] = m;
            for (; t < values.Length; t++) { m += k * (values[t] - m); if (t >= v) r[t] = m; }
            return r;
        }

        // Wilder smoothing: the first value is the average of period values, then m = (m (period-1) + value) / period; valid from start + period - 1.
        static double[] Wilder(double[] values, int start, int period)
        {
            var r = Map(values.Length, values.Length, null); double m = 0;
            for (int i = start; i < values.Length; i++) { m = i < start + period ? m + values[i] / period : (m * (period - 1) + values[i]) / period; if (i >= start + period - 1) r[i] = m; }
            return r;
        }

        // Wilder's running sum: the sum of period-1 values, then s - s/period + value; valid from start + period - 2.
        static double[] WSum(double[] values, int start, int period)
        {
            var r = Map(values.Length, values.Length, null); double s = 0;
            for (int i = start; i < values.Length; i++) { s = i < start + period - 1 ? s + values[i] : s - s / period + values[i]; if (i >= start + period - 2) r[i] = s; }
            return r;
        }

        static double[] Wtd(double[] values, int start, IEnumerable<int> weights)
        {
            var ws = weights.Select(v => (double)v).ToArray(); double sw = ws.Sum();
            return Window(values, start, ws.Length, (a, z) => { double s = 0; for (int j = 0; j < ws.Length; j++) s += ws[j] * values[a + j]; return s / sw; });
        }

        static int MaLookback(int period, MAType t) => period <= 1 ? 0 : t switch
        {
            MAType.Dema => 2 * (period - 1), MAType.Tema => 3 * (period - 1), MAType.Kama => period, MAType.Mama => 32, MAType.T3 => 6 * (period - 1), _ => period - 1
        };

        // Moving average of type t over values from index start; valid from start + MaLookback(period, t). Period 1 copies.
        // at0: the first exponential average (EMA, DEMA, TEMA) starts at index 0 instead of start.
        static double[] Ma(double[] values, int start, int period, MAType t, bool at0 = false)
        {
            if (period <= 1) return Map(values.Length, start, i => values[i]);
            switch (t)
            {
                case MAType.Sma: return Roll(values, start, period).Select(v => v / period).ToArray();
                case MAType.Ema: return Ema(values, at0 ? 0 : start, period);
                case MAType.Wma: return Wtd(values, start, Enumerable.Range(1, period));
                case MAType.Trima: return Wtd(values, start, Enumerable.Range(0, period).Select(j => Math.Min(j + 1, period - j)));
                case MAType.Kama: return KamaA(values, start, period);
                case MAType.Mama: return Ht(values, start, 0.5, 0.05).Mama;
                case MAType.T3: return T3A(values, start, period, 0.7);
            }
            var e1 = Ema(values, at0 ? 0 : start, period); var e2 = Ema(e1, start + period - 1, period);
            if (t == MAType.Dema) return ZipWith(e1, e2, (u, v) => 2 * u - v);
            var e3 = Ema(e2, start + 2 * (period - 1), period);
            return Map(values.Length, start, i => 3 * e1[i] - 3 * e2[i] + e3[i]);
        }

        // Kaufman: efficiency ratio over period changes scales the constant between 2/3 and 2/31.
        static double[] KamaA(double[] values, int start, int period)
        {
            var r = Map(values.Length, values.Length, null); if (start + period >= values.Length) return r;
            double m = values[start + period - 1], fast = 2.0 / 3, slow = 2.0 / 31;
            for (int i = start + period; i < values.Length; i++)
            {
                double vol = 0; for (int j = i - period + 1; j <= i; j++) vol += Math.Abs(values[j] - values[j - 1]);
                double er = vol == 0 ? 1 : Math.Abs(values[i] - values[i - period]) / vol, sc = er * (fast - slow) + slow;
                r[i] = m += sc * sc * (values[i] - m);
            }
            return r;
        }

        // Tillson T3: six chained exponential averages combined with the volume factor v; TA-Lib seeds them
        // with simple averages in every compatibility mode.
        static double[] T3A(double[] values, int start, int period, double v)
        {
            var e = new double[7][]; e[0] = values;
            for (int k = 1; k <= 6; k++) e[k] = Ema(e[k - 1], start + (k - 1) * (period - 1), period, 0, false);
            double v2 = v * v, v3 = v2 * v, c1 = -v3, c2 = 3 * v2 + 3 * v3, c3 = -6 * v2 - 3 * v - 3 * v3, c4 = 1 + 3 * v + v3 + 3 * v2;
            return Map(values.Length, start, i => c1 * e[6][i] + c2 * e[5][i] + c3 * e[4][i] + c4 * e[3][i]);
        }

        sealed class HtOut { public double[] Period, Phase, InPhase, Quad, Sine, Lead, Line, Mode, Mama, Fama; }

        // Ehlers' Hilbert transform: smoothed price, detrender, in-phase/quadrature, homodyne period,
        // dominant cycle phase, sine/lead sine, instantaneous trendline, trend mode and MAMA/FAMA.
        static HtOut Ht(double[] values, int start, double fastL, double slowL)
        {
            int n = values.Length; const double Deg = 180 / Math.PI;
            var h = new HtOut();
            foreach (var fi in typeof(HtOut).GetFields()) fi.SetValue(h, Map(n, n, null));
            double[] sm = new double[n], det = new double[n], q1 = new double[n], i1 = new double[n], ji = new double[n], jq = new double[n],
                i2 = new double[n], q2 = new double[n], re = new double[n], im = new double[n], per = new double[n], sp = new double[n], it = new double[n];
            double mama = 0, fama = 0, prevPh = 0, prevDc = 0, prevSine = 0, prevLead = 0; int days = 0;
            for (int i = start; i < n; i++)
            {
                double Lag(double[] a, int k) => i - k >= start ? a[i - k] : 0;
                double PriceLag(int k) => values[Math.Max(start, i - k)];
                double adj = 0.075 * Lag(per, 1) + 0.54;
                double Hilbert(double[] a) => (0.0962 * a[i] + 0.5769 * Lag(a, 2) - 0.5769 * Lag(a, 4) - 0.0962 * Lag(a, 6)) * adj;
                sm[i] = (4 * PriceLag(0) + 3 * PriceLag(1) + 2 * PriceLag(2) + PriceLag(3)) / 10;
                det[i] = Hilbert(sm); q1[i] = Hilbert(det); i1[i] = Lag(det, 3);
                ji[i] = Hilbert(i1); jq[i] = Hilbert(q1);
                i2[i] = 0.2 * (i1[i] - jq[i]) + 0.8 * Lag(i2, 1); q2[i] = 0.2 * (q1[i] + ji[i]) + 0.8 * Lag(q2, 1);
                re[i] = 0.2 * (i2[i] * Lag(i2, 1) + q2[i] * Lag(q2, 1)) + 0.8 * Lag(re, 1);
                im[i] = 0.2 * (i2[i] * Lag(q2, 1) - q2[i] * Lag(i2, 1)) + 0.8 * Lag(im, 1);
                double pp = Lag(per, 1), p = pp;
                if (im[i] != 0 && re[i] != 0) p = 360 / (Math.Atan(im[i] / re[i]) * Deg);
                p = Math.Max(6, Math.Min(50, Math.Max(0.67 * pp, Math.Min(1.5 * pp, p))));
                per[i] = 0.2 * p + 0.8 * pp; sp[i] = 0.33 * per[i] + 0.67 * Lag(sp, 1);
                double ph = i1[i] != 0 ? Math.Atan(q1[i] / i1[i]) * Deg : 0, alpha = Math.Max(slowL, Math.Min(fastL, fastL / Math.Max(1, prevPh - ph)));
                prevPh = ph;
                mama = i == start ? values[i] : alpha * values[i] + (1 - alpha) * mama; fama = i == start ? values[i] : 0.5 * alpha * mama + (1 - 0.5 * alpha) * fama;
                int dc = (int)(sp[i] + 0.5); double rp = 0, ip = 0, sum = 0;
                for (int k = 0; k < dc; k++) { rp += Math.Sin(2 * Math.PI * k / dc) * Lag(sm, k); ip += Math.Cos(2 * Math.PI * k / dc) * Lag(sm, k); sum += PriceLag(k); }
                double dcp = Math.Abs(ip) > 0.001 ? Math.Atan(rp / ip) * Deg : 90 * Math.Sign(rp);
                dcp += 90 + (sp[i] > 0 ? 360 / sp[i] : 0); if (ip < 0) dcp += 180; if (dcp > 315) dcp -= 360;
                it[i] = dc > 0 ? sum / dc : values[i];
                double line = (4 * it[i] + 3 * Lag(it, 1) + 2 * Lag(it, 2) + Lag(it, 3)) / 10, sine = Math.Sin(dcp / Deg), lead = Math.Sin((dcp + 45) / Deg);
                int mode = 1;
                if ((sine > lead) != (prevSine > prevLead)) { days = 0; mode = 0; }
                if (++days < 0.5 * sp[i]) mode = 0;
                double dd = dcp - prevDc;
                if (sp[i] > 0 && dd > 0.67 * 360 / sp[i] && dd < 1.5 * 360 / sp[i]) mode = 0;
                if (line != 0 && Math.Abs((sm[i] - line) / line) >= 0.015) mode = 1;
                prevDc = dcp; prevSine = sine; prevLead = lead;
                h.Period[i] = sp[i]; h.Phase[i] = dcp; h.InPhase[i] = i1[i]; h.Quad[i] = q1[i]; h.Sine[i] = sine; h.Lead[i] = lead;
                h.Line[i] = line; h.Mode[i] = mode; h.Mama[i] = mama; h.Fama[i] = fama;
            }
            return h;
        }
    }
}
