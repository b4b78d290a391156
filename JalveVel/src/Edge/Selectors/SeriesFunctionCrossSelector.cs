/*
 * Evaluates two configurable series functions on a bar series and hands both result series in full
 * to SelectorHelper.CheckCrossCondition with the chosen CrossCondition. The class has no access
 * modifier, so it is internal to its assembly. Both functions default to the close component.
 */
using System;
using System.ComponentModel;
using JalveVel.Edge.TechnicalAnalysis;
using Math = System.Math;

namespace JalveVel.Edge.Selectors
{
    [Browsable(false)]
    [DisplayName("Series Function Cross")]
    class SeriesFunctionCrossSelector : SeriesSelector
    {
        private SeriesFunction functionA;
        private CrossCondition condition;
        private SeriesFunction functionB;

        public SeriesFunctionCrossSelector() 
        {
            functionA = new BarSeriesComponent { SeriesInput = { SeriesComponent = BarComponent.Close } };
            functionB = new BarSeriesComponent { SeriesInput = { SeriesComponent = BarComponent.Close } };
        }

        public SeriesFunction FunctionA
        {
            get { return functionA; }
            set { functionA = value; }
        }
                
        public CrossCondition Condition
        {
            get { return condition; }
            set { condition = value; }
        }
                
        public SeriesFunction FunctionB
        {
            get { return functionB; }
            set { functionB = value; }
        }

        public override bool Execute(BarSeries series, SelectorContext context)
        {
            var dataA = functionA.Execute(series);
            var dataB = functionB.Execute(series);
            // Whole series are passed here, whereas the comparison selector passes only the values
            // at index 0.
            return SelectorHelper.CheckCrossCondition(dataA, condition, dataB);
        }

        public override int Lookback
        {
            get
            {
                int lbA = functionA.Lookback();
                int lbB = functionB.Lookback();
                // Floored at 1, so the reported lookback is never 0, even when both functions
                // report no warm-up.
                return Math.Max(Math.Max(lbA, lbB), 1); 
            }
        }
    }
}
