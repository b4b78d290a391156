/*
 * Computes, for each data point, the percentage of the latest Input1 value relative to the Input2
 * value TimePeriod bars back, minus 100. Execute only binds the bar series to a
 * CalculatedDataSeries that holds CalculateDataPoint as its delegate, and returns that same series
 * object each time. Lookback equals TimePeriod.
 */
using System;
using System.ComponentModel;

namespace JalveVel.Edge.TechnicalAnalysis.FunctionObjects
{
	/// <summary>
	/// Calculates a percentage
	/// </summary>
	[Serializable]
	[DisplayName("% Gain/Loss")]
	public class PercentageGainLoss : SeriesFunction
	{
		static string name = "%GainLoss";

		CalculatedDataSeries calculatedDataSeries;
	
		DataSeriesInput input1;
		DataSeriesInput input2;
		int timePeriod = 1;

		public PercentageGainLoss() 
			: base()
		{
			calculatedDataSeries = new CalculatedDataSeries( new CalculateDelegate( CalculateDataPoint ), name );
			input1 = new DataSeriesInput();
			input2 = new DataSeriesInput();
		}

		public override string Name
		{
			get
			{
				return name;
			}
		}

		public int TimePeriod
		{
			get
			{
				return timePeriod;
			}
			set
			{
				timePeriod = value;
			}
		}

		public DataSeriesInput Input1
		{
			get
			{
				return input1;
			}
			set
			{
				input1 = value;
			}
		}

		public DataSeriesInput Input2
		{
			get
			{
				return input2;
			}
			set
			{
				input2 = value;
			}
		}


		public override DataSeries Execute( BarSeries contextSeries )
		{
			calculatedDataSeries.ContextBarSeries = contextSeries;
			return calculatedDataSeries;
		}


		public double CalculateDataPoint( BarSeries contextSeries )
		{
			// get the two data series
			DataSeries ds1 = input1.GetDataSeries( contextSeries );
			DataSeries ds2 = input2.GetDataSeries( contextSeries );

			// With TimePeriod 1, a latest Input1 value of 110 and an Input2 value of 100 one bar
			// back give 100 * 110 / 100 - 100 = 10.
			return ( 100 * ds1[0] / ds2[timePeriod] ) - 100;
		}

		public override int Lookback()
		{
			return timePeriod;
		}

		public override string ToString()
		{
			string input1String = input1.GetDataSeriesString();
			string input2String = input2.GetDataSeriesString();

			// The result reads as Name followed by both input descriptions and the period in
			// parentheses, separated by commas.
			return string.Format( "{0}({1},{2},{3})", Name, input1String, input2String, timePeriod.ToString() );
		}

	}
}
