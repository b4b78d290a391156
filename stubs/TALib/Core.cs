// Replaces TA-Lib's C# port (TicTacTec.TA.Library.Core) for this project: the functions JalveVel calls,
// computed from TA-Lib's documented definitions. This file: return codes, settings, the shared runner
// (range checks, lookback, begIdx/nbElement) and the moving averages, rolling sums and Wilder smoothing.
namespace TicTacTec.TA.Library
{
    public partial class Core
    {
        public enum RetCode { Success, BadParam, OutOfRangeStartIndex, OutOfRangeEndIndex }
        public enum MAType { Sma, Ema, Wma, Dema, Tema, Trima, Kama, Mama, T3 }
        public enum Compatibility { Default, Metastock }

        static Compatibility compat;

        /// <summary>Metastock compatibility seeds exponential averages with the first value instead of a simple average.</summary>
        public static RetCode SetCompatibility(Compatibility value) { compat = value; return RetCode.Success; }

        static bool P(int p, int min = 2) => p >= min && p <= 100000;
        static int D(int p, int d) => p == int.MinValue ? d : p;
        static double D(double v, double d) => v <= -4e37 ? d : v;

        delegate double[][] Calc(double[][] a, int origin);

        // Checks the range, slices the inputs from (first output - lookback), computes, and writes the outputs
        // from slot 0: outBegIdx is the first input index with an output, outNBElement their count.
        static RetCode Run(int s, int e, int lb, double[][] ins, Calc f, out int b, out int n, params Array[] outs)
        {
            b = n = 0;
            if (s < 0) return RetCode.OutOfRangeStartIndex;
            if (e < 0 || e < s) return RetCode.OutOfRangeEndIndex;
            if (lb < 0 || ins.Any(a => a == null) || outs.Any(a => a == null)) return RetCode.BadParam;
            int from = Math.Max(s, lb), o = from - lb;
            if (from > e) return RetCode.Success;
            var r = f(ins.Select(a => a.Skip(o).Take(e - o + 1).ToArray()).ToArray(), o);
            b = from; n = e - from + 1;
            for (int k = 0; k < outs.Length; k++)
                for (int j = 0; j < n; j++)
                    if (outs[k] is int[] iv) iv[j] = (int)r[k][lb + j]; else ((double[])outs[k])[j] = r[k][lb + j];
            return RetCode.Success;
        }

        static RetCode R(int s, int e, double[] x, int lb, Func<double[], double[]> f, out int b, out int n, double[] o)
            => Run(s, e, lb, new[] { x }, (a, _) => new[] { f(a[0]) }, out b, out n, o);

        // Element-wise: g(inputs, i) for every i from the lookback on.
        static RetCode E(int s, int e, int lb, double[][] ins, Func<double[][], int, double> g, out int b, out int n, double[] o)
            => Run(s, e, lb, ins, (a, _) => new[] { Map(a[0].Length, lb, i => g(a, i)) }, out b, out n, o);

        static RetCode M(int s, int e, double[] x, Func<double, double> g, out int b, out int n, double[] o)
            => E(s, e, 0, new[] { x }, (a, i) => g(a[0][i]), out b, out n, o);

        static double[] Map(int n, int f, Func<int, double> g) { var r = new double[n]; for (int i = 0; i < n; i++) r[i] = i < f ? double.NaN : g(i); return r; }
        static double[] Z(double[] a, double[] b, Func<double, double, double> g) => a.Zip(b, g).ToArray();
        static double[] Win(double[] x, int f, int p, Func<int, int, double> g) => Map(x.Length, f + p - 1, i => g(i - p + 1, i));
        static int Arg(double[] x, int a, int z, int sign) { int m = a; for (int i = a; i <= z; i++) if (sign * (x[i] - x[m]) >= 0) m = i; return m; }
        static double Hi(double[] x, int a, int z) => x[Arg(x, a, z, 1)];
        static double Lo(double[] x, int a, int z) => x[Arg(x, a, z, -1)];

        // Rolling sum of p values, valid from f + p - 1.
        static double[] Roll(double[] x, int f, int p)
        {
            var r = Map(x.Length, x.Length, null); double s = 0;
            for (int i = f; i < x.Length; i++) { s += x[i]; if (i - p >= f) s -= x[i - p]; if (i >= f + p - 1) r[i] = s; }
            return r;
        }

        static double[] Var(double[] x, int f, int p)
        {
            var s1 = Roll(x, f, p); var s2 = Roll(x.Select(v => v * v).ToArray(), f, p);
            return Z(s1, s2, (a, q) => Math.Max(0, q / p - a / p * (a / p)));
        }

        // Exponential average (k = 2/(p+1) unless given), seeded by the average of its first p values,
        // or by the first value (as first says; unset: in Metastock compatibility); valid from f + p - 1.
        static double[] Ema(double[] x, int f, int p, double k = 0, bool? first = null)
        {
            var r = Map(x.Length, x.Length, null); int v = f + p - 1, t = f; double m = 0;
            if (k == 0) k = 2.0 / (p + 1);
            if (v >= x.Length) return r;
            if (first ?? compat == Compatibility.Metastock) m = x[t++]; else { for (; t <= v; t++) m += x[t]; m /= p; }
            if (t > v) r[t - 1] = m;
            for (; t < x.Length; t++) { m += k * (x[t] - m); if (t >= v) r[t] = m; }
            return r;
        }

        // Wilder smoothing: the first value is the average of p values, then m = (m (p-1) + x) / p; valid from f + p - 1.
        static double[] Wilder(double[] x, int f, int p)
        {
            var r = Map(x.Length, x.Length, null); double m = 0;
            for (int i = f; i < x.Length; i++) { m = i < f + p ? m + x[i] / p : (m * (p - 1) + x[i]) / p; if (i >= f + p - 1) r[i] = m; }
            return r;
        }

        // Wilder's running sum: the sum of p-1 values, then s - s/p + x; valid from f + p - 2.
        static double[] WSum(double[] x, int f, int p)
        {
            var r = Map(x.Length, x.Length, null); double s = 0;
            for (int i = f; i < x.Length; i++) { s = i < f + p - 1 ? s + x[i] : s - s / p + x[i]; if (i >= f + p - 2) r[i] = s; }
            return r;
        }

        static double[] Wtd(double[] x, int f, IEnumerable<int> w)
        {
            var ws = w.Select(v => (double)v).ToArray(); double sw = ws.Sum();
            return Win(x, f, ws.Length, (a, z) => { double s = 0; for (int j = 0; j < ws.Length; j++) s += ws[j] * x[a + j]; return s / sw; });
        }

        static int MaLb(int p, MAType t) => p <= 1 ? 0 : t switch
        {
            MAType.Dema => 2 * (p - 1), MAType.Tema => 3 * (p - 1), MAType.Kama => p, MAType.Mama => 32, MAType.T3 => 6 * (p - 1), _ => p - 1
        };

        // Moving average of type t over x from index f; valid from f + MaLb(p, t). Period 1 copies.
        // at0: the first exponential average (EMA, DEMA, TEMA) starts at index 0 instead of f.
        static double[] Ma(double[] x, int f, int p, MAType t, bool at0 = false)
        {
            if (p <= 1) return Map(x.Length, f, i => x[i]);
            switch (t)
            {
                case MAType.Sma: return Roll(x, f, p).Select(v => v / p).ToArray();
                case MAType.Ema: return Ema(x, at0 ? 0 : f, p);
                case MAType.Wma: return Wtd(x, f, Enumerable.Range(1, p));
                case MAType.Trima: return Wtd(x, f, Enumerable.Range(0, p).Select(j => Math.Min(j + 1, p - j)));
                case MAType.Kama: return KamaA(x, f, p);
                case MAType.Mama: return Ht(x, f, 0.5, 0.05).Mama;
                case MAType.T3: return T3A(x, f, p, 0.7);
            }
            var e1 = Ema(x, at0 ? 0 : f, p); var e2 = Ema(e1, f + p - 1, p);
            if (t == MAType.Dema) return Z(e1, e2, (u, v) => 2 * u - v);
            var e3 = Ema(e2, f + 2 * (p - 1), p);
            return Map(x.Length, f, i => 3 * e1[i] - 3 * e2[i] + e3[i]);
        }

        // Kaufman: efficiency ratio over p changes scales the constant between 2/3 and 2/31.
        static double[] KamaA(double[] x, int f, int p)
        {
            var r = Map(x.Length, x.Length, null); if (f + p >= x.Length) return r;
            double m = x[f + p - 1], fast = 2.0 / 3, slow = 2.0 / 31;
            for (int i = f + p; i < x.Length; i++)
            {
                double vol = 0; for (int j = i - p + 1; j <= i; j++) vol += Math.Abs(x[j] - x[j - 1]);
                double er = vol == 0 ? 1 : Math.Abs(x[i] - x[i - p]) / vol, sc = er * (fast - slow) + slow;
                r[i] = m += sc * sc * (x[i] - m);
            }
            return r;
        }

        // Tillson T3: six chained exponential averages combined with the volume factor v; TA-Lib seeds them
        // with simple averages in every compatibility mode.
        static double[] T3A(double[] x, int f, int p, double v)
        {
            var e = new double[7][]; e[0] = x;
            for (int k = 1; k <= 6; k++) e[k] = Ema(e[k - 1], f + (k - 1) * (p - 1), p, 0, false);
            double v2 = v * v, v3 = v2 * v, c1 = -v3, c2 = 3 * v2 + 3 * v3, c3 = -6 * v2 - 3 * v - 3 * v3, c4 = 1 + 3 * v + v3 + 3 * v2;
            return Map(x.Length, f, i => c1 * e[6][i] + c2 * e[5][i] + c3 * e[4][i] + c4 * e[3][i]);
        }

        sealed class HtOut { public double[] Period, Phase, InPhase, Quad, Sine, Lead, Line, Mode, Mama, Fama; }

        // Ehlers' Hilbert transform: smoothed price, detrender, in-phase/quadrature, homodyne period,
        // dominant cycle phase, sine/lead sine, instantaneous trendline, trend mode and MAMA/FAMA.
        static HtOut Ht(double[] x, int f, double fastL, double slowL)
        {
            int n = x.Length; const double Deg = 180 / Math.PI;
            var h = new HtOut();
            foreach (var fi in typeof(HtOut).GetFields()) fi.SetValue(h, Map(n, n, null));
            double[] sm = new double[n], det = new double[n], q1 = new double[n], i1 = new double[n], ji = new double[n], jq = new double[n],
                i2 = new double[n], q2 = new double[n], re = new double[n], im = new double[n], per = new double[n], sp = new double[n], it = new double[n];
            double mama = 0, fama = 0, prevPh = 0, prevDc = 0, prevSine = 0, prevLead = 0; int days = 0;
            for (int i = f; i < n; i++)
            {
                double G(double[] a, int k) => i - k >= f ? a[i - k] : 0;
                double X(int k) => x[Math.Max(f, i - k)];
                double adj = 0.075 * G(per, 1) + 0.54;
                double Hb(double[] a) => (0.0962 * a[i] + 0.5769 * G(a, 2) - 0.5769 * G(a, 4) - 0.0962 * G(a, 6)) * adj;
                sm[i] = (4 * X(0) + 3 * X(1) + 2 * X(2) + X(3)) / 10;
                det[i] = Hb(sm); q1[i] = Hb(det); i1[i] = G(det, 3);
                ji[i] = Hb(i1); jq[i] = Hb(q1);
                i2[i] = 0.2 * (i1[i] - jq[i]) + 0.8 * G(i2, 1); q2[i] = 0.2 * (q1[i] + ji[i]) + 0.8 * G(q2, 1);
                re[i] = 0.2 * (i2[i] * G(i2, 1) + q2[i] * G(q2, 1)) + 0.8 * G(re, 1);
                im[i] = 0.2 * (i2[i] * G(q2, 1) - q2[i] * G(i2, 1)) + 0.8 * G(im, 1);
                double pp = G(per, 1), p = pp;
                if (im[i] != 0 && re[i] != 0) p = 360 / (Math.Atan(im[i] / re[i]) * Deg);
                p = Math.Max(6, Math.Min(50, Math.Max(0.67 * pp, Math.Min(1.5 * pp, p))));
                per[i] = 0.2 * p + 0.8 * pp; sp[i] = 0.33 * per[i] + 0.67 * G(sp, 1);
                double ph = i1[i] != 0 ? Math.Atan(q1[i] / i1[i]) * Deg : 0, alpha = Math.Max(slowL, Math.Min(fastL, fastL / Math.Max(1, prevPh - ph)));
                prevPh = ph;
                mama = i == f ? x[i] : alpha * x[i] + (1 - alpha) * mama; fama = i == f ? x[i] : 0.5 * alpha * mama + (1 - 0.5 * alpha) * fama;
                int dc = (int)(sp[i] + 0.5); double rp = 0, ip = 0, sum = 0;
                for (int k = 0; k < dc; k++) { rp += Math.Sin(2 * Math.PI * k / dc) * G(sm, k); ip += Math.Cos(2 * Math.PI * k / dc) * G(sm, k); sum += X(k); }
                double dcp = Math.Abs(ip) > 0.001 ? Math.Atan(rp / ip) * Deg : 90 * Math.Sign(rp);
                dcp += 90 + (sp[i] > 0 ? 360 / sp[i] : 0); if (ip < 0) dcp += 180; if (dcp > 315) dcp -= 360;
                it[i] = dc > 0 ? sum / dc : x[i];
                double line = (4 * it[i] + 3 * G(it, 1) + 2 * G(it, 2) + G(it, 3)) / 10, sine = Math.Sin(dcp / Deg), lead = Math.Sin((dcp + 45) / Deg);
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
