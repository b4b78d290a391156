using System;
using Newtonsoft.Json.Linq;
using Serilog;
using System.Linq;

namespace JalveVel.CoreScriptHelpers
{
    /// <summary>
    /// Fits straight support and resistance lines to a price series by anchoring each line on a
    /// pivot bar and tuning only its slope. The intercept always follows from the pivot, so the
    /// line always passes through that bar's price.
    /// </summary>
    internal class TrendlineAutomation
    {
        /// <summary>
        /// Evaluate candidate support or resistance trend line
        /// </summary>
        /// <param name="isSupport"></param>
        /// <param name="pivot"></param>
        /// <param name="slope"></param>
        /// <param name="y"></param>
        /// <param name="useAvgError"></param>
        /// <returns></returns>
        public static double CheckTrendLine(bool isSupport, int pivot, double slope, double[] y, bool useAvgError)
        {
            //Find intercept using pivot point
            double intercept = -slope * pivot + y[pivot];

            //Calculate errors for candidate trendline
            double[] diffs = y.Select((value, index) => slope * index + intercept)
                              .Zip(y, (lineVal, yVal) => lineVal - yVal).ToArray();

            //Verify line is above or below all data points depending on support/resistance
            if (isSupport && diffs.Max() > 1e-5)
            {
                // A support line must lie on or below every point. A tolerance of 1e-5 absorbs
                // rounding at the pivot itself, where the difference should be zero. Returning -1
                // marks the slope as invalid, and callers read any negative result that way.
                return -1;
            }

            // A resistance line must lie on or above every point, with the same 1e-5 tolerance.
            if (!isSupport && diffs.Min() < -1e-5)
            {
                return -1;
            }

            //Evaluate mean squared error for candidate trendline
            double err = diffs.Select(diff => diff * diff).Sum();

            // Without averaging, the result is the plain sum of squared gaps, so it grows with
            // series length. For example, gaps of 1 and 3 give 10 summed, or 5 averaged.
            if (useAvgError)
            {
                err /= diffs.Length;
            }

            return err;
        }

        /// <summary>
        /// Gradient descent to optimize slope of trend line
        /// </summary>
        /// <param name="support"></param>
        /// <param name="pivot"></param>
        /// <param name="initSlope"></param>
        /// <param name="y"></param>
        /// <param name="useAvgError"></param>
        /// <returns></returns>
        public static (double slope, double intercept, double error) OptimizeSlope(bool support, int pivot, double initSlope, double[] y, bool useAvgError)
        {
            // The step unit scales with the price range per bar, so one step suits both cheap and
            // expensive series. For example, a max of 110, a min of 100 and 50 bars give 0.2 per
            // unit step.
            double dydx = (y.Max() - y.Min()) / y.Length;

            double dx = 1;
            double dyMin = 0.0001;
            double slopeChange = dx;
            double slope = initSlope;
            // The regression slope passed in by callers must already give a valid line through the
            // pivot. Otherwise there is no valid starting error to improve on.
            double error = CheckTrendLine(support, pivot, initSlope, y, useAvgError);

            if (error < 0.0)
            {
                throw new Exception("Initial slope resulted in invalid trend line.");
            }

            double testErr;
            bool getDerivative = true;
            double? derivative = null;

            // Each failed step halves the step size, so the loop ends once it reaches 0.0001. It
            // stops after about 14 halvings from 1, since 2^-14 is about 0.00006.
            while (slopeChange > dyMin)
            {
                // The derivative is recomputed only after an accepted step. While steps are being
                // rejected, the slope is unchanged, so the old direction still holds.
                if (getDerivative)
                {
                    //Numerical derivative
                    double slope2 = slope + dydx * dyMin;
                    testErr = CheckTrendLine(support, pivot, slope2, y, useAvgError);
                    derivative = testErr - error;

                    // A slope nudged upward can break the constraint. In that case, a backward
                    // difference is tried and its sign is flipped so both cases mean the same
                    // thing.
                    if (testErr < 0.0)
                    {
                        slope2 = slope - dydx * dyMin;
                        testErr = CheckTrendLine(support, pivot, slope2, y, useAvgError);
                        derivative = error - testErr;
                    }

                    // If the line is invalid both ways, the pivot cannot support a nearby slope,
                    // and no search direction exists.
                    if (testErr < 0.0)
                    {
    					throw new Exception("Derivative failed. Check your data.");
                    }

                    getDerivative = false;
                }

                // NaN arises from NaN input data. Every comparison with NaN is false, so the loop
                // is left here instead.
                if (derivative.HasValue && double.IsNaN(derivative.Value))
                {
                    break;
                }

                //Take step
                double newSlope = (derivative ?? 0.0) > 0.0 ? slope - dydx * slopeChange : slope + dydx * slopeChange;

                //Check trendline
                testErr = CheckTrendLine(support, pivot, newSlope, y, useAvgError);

                // A step is accepted only if it keeps the line valid and strictly lowers the
                // error. Requiring a strict drop stops the loop from cycling between equal slopes.
                if (testErr < 0.0 || testErr >= error)
                {
                    slopeChange *= 0.5;
                }
                else
                {
                    error = testErr;
                    slope = newSlope;
                    getDerivative = true;
                }
            }

            double slopeIntercept = -slope * pivot + y[pivot];

            // The error is divided by the length here even when the error was already averaged.
            // With useAvgError true, the returned value is therefore the sum divided by length
            // squared.
            return (slope, slopeIntercept, error/y.Length);
        }

        /// <summary>
        /// Fit support and resistance trend line to single price series
        /// </summary>
        /// <param name="data"></param>
        /// <param name="useAvgError"></param>
        /// <returns></returns>
        public static ((double slope, double intercept, double error) support, (double slope, double intercept, double error) resistance) FitTrendlinesSingle(double[] data, bool useAvgError)
        {
            //Convert bars to 'double'
            double[] bars = Enumerable.Range(0, data.Length).Select(i => (double)i).ToArray();

            //Calculate initial slope for regression line
            double[] coefs = FitLine(bars, data);

            //Calculate regression line
            double[] regLine = bars.Select(val => coefs[0] * val + coefs[1]).ToArray();

            //Find resistance pivot as maximum distance above regression line
            int resistancePivot = data.Zip(regLine, (d, l) => d - l).ToList().IndexOf(data.Zip(regLine, (d, l) => d - l).Max());

            //Find support pivot as maximum distance below regression line
            int supportPivot = data.Zip(regLine, (d, l) => d - l).ToList().IndexOf(data.Zip(regLine, (d, l) => d - l).Min());

            //Fit slope of support and resistance line
            var supports = OptimizeSlope(true, supportPivot, coefs[0], data, useAvgError);
            // Both lines start from the regression slope. Each is anchored at the bar farthest
            // from the regression line on its own side, which makes that starting slope valid.
            var resistances = OptimizeSlope(false, resistancePivot, coefs[0], data, useAvgError);

            return (supports, resistances);
        }

        /// <summary>
        /// Fit support and resistance trend line to high, low, and close prices
        /// </summary>
        /// <param name="high"></param>
        /// <param name="low"></param>
        /// <param name="close"></param>
        /// <param name="useAvgError"></param>
        /// <returns></returns>
        public static ((double slope, double intercept, double error) support, (double slope, double intercept, double error) resistance) FitTrendlinesHighLow(double[] high, double[] low, double[] close, bool useAvgError)
        {
            //Convert bars to 'double'
            double[] bars = Enumerable.Range(0, close.Length).Select(i => (double)i).ToArray();

            //Fit regression (closing) To initialize slope
            double[] coefs = FitLine(bars, close);

            //Calculate regression (closing) line
            double[] regLine = bars.Select(val => coefs[0] * val + coefs[1]).ToArray();

            //Find resistance pivot as maximum distance of high above regression line, support pivot as maximum distance of low below it
            int resistancePivot = high.Zip(regLine, (h, l) => h - l).ToList().IndexOf(high.Zip(regLine, (h, l) => h - l).Max());
            // The high, low and close arrays must all have the same length. The pivots index bars
            // of close, then are used as indexes into high and low.
            int supportPivot = low.Zip(regLine, (l, l2) => l - l2).ToList().IndexOf(low.Zip(regLine, (l, l2) => l - l2).Min());

            //Fit slope of support and resistance line
            var supports = OptimizeSlope(true, supportPivot, coefs[0], low, useAvgError);
            var resistances = OptimizeSlope(false, resistancePivot, coefs[0], high, useAvgError);

            return (supports, resistances);
        }

        /// <summary>
        /// Find slope of regression line
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        private static double[] FitLine(double[] x, double[] y)
        {
            //Find average values
            double xMean = x.Average();
            // An empty series makes both averages throw. A single point gives denSum of 0 and a
            // NaN slope.
            double yMean = y.Average();

            //Calculate numerator and denominator for slope equation
            double numSum = x.Zip(y, (xi, yi) => (xi - xMean) * (yi - yMean)).Sum();
            // The sum of squared deviations of x is zero only when all the x values are equal.
            double denSum = x.Select(xi => Math.Pow(xi - xMean, 2)).Sum();

            //Find slope
            double slope = numSum / denSum;

            //Find y-intercept
            double yInt = yMean - slope * xMean;

            return [slope, yInt];
        }
    }
}
