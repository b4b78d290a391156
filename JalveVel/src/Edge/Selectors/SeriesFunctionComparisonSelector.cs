/*
 * Evaluates two configurable series functions on the same bar series. It passes when their values
 * at index 0 satisfy Condition, as judged by SelectorHelper.CheckDataCondition. Both sides start
 * as the close component, so a fresh selector compares close with close until it is reconfigured.
 */
using System;
using System.ComponentModel;
using JalveVel.Edge.TechnicalAnalysis;
using Math = System.Math;

namespace JalveVel.Edge.Selectors
{
    [DisplayName("Series Function Comparison")]
    [Browsable(false)]
    public class SeriesFunctionComparisonSelector : SeriesSelector
    {
        private SeriesFunction functionA;
        private DataCondition condition;
        private SeriesFunction functionB;

        public SeriesFunctionComparisonSelector()
        {
            functionA = new BarSeriesComponent { SeriesInput = { SeriesComponent = BarComponent.Close } };
            functionB = new BarSeriesComponent { SeriesInput = { SeriesComponent = BarComponent.Close } };
        }

        public SeriesFunction FunctionA
        {
            get { return functionA; }
            set { functionA = value; }
        }
                
        public DataCondition Condition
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
            return SelectorHelper.CheckDataCondition(dataA[0], condition, dataB[0]);
        }

        public override int Lookback
        {
            get
            {
                // A null function counts as needing no history. The larger of the two lookbacks
                // covers both inputs, since both run on the same series.
                int lbA = functionA != null ? functionA.Lookback() : 0;
                int lbB = functionB != null ? functionB.Lookback() : 0;
                return Math.Max(lbA, lbB); 
            }
        }
    }
}
