/*
 * Holds a statistics chart's settings: what a bar represents, the calculation baseline, and the
 * number of aggregation bars and periods. They are plain read-write properties with no validation.
 */
using System;
using JalveVel.Edge;

namespace JalveVel.Business
{
  /// <summary>
  /// Support data structure for the statistics chart settings.
  /// </summary>
  sealed class StatisticsChartSettings
  {
    private BarRepresentation barRepresentation;
    private CalculationBaseline calculationBaseline;

    internal BarRepresentation BarRepresents
    {
      get
      {
        return barRepresentation;
      }
      set
      {
        barRepresentation = value;
      }
    }

    internal CalculationBaseline CalculationBaseline
    {
      get
      {
        return calculationBaseline;
      }
      set
      {
        calculationBaseline = value;
      }
    }

    internal Int32 NumAggregationBars
    {
      get
      {
        return numAggregationBars;
      }
      set
      {
        numAggregationBars = value;
      }
    }

    internal Int32 NumAggregationPeriods
    {
      get
      {
        return numAggregationPeriods;
      }
      set
      {
        numAggregationPeriods = value;
      }
    }

    /// <summary>
    /// Both counts start at 1 rather than 0 when they are never set.
    /// </summary>
    private Int32 numAggregationBars = 1;
    private Int32 numAggregationPeriods = 1;
  }
}
