using System;
using System.ComponentModel;
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.TechnicalAnalysis
{
	/// <summary>
	/// This function creats a time series for the trading system to use when a constant
	/// value is needed. You might use this, for example, if you wanted to set a benchmark
	/// such as RoC > 0, so that a value, such as zero, could be used if the user chose not
	/// to use an indicator value to make comparisons.
	/// </summary>
	[Serializable]
	[DisplayName("Constant Value")]
	public class ConstantValue : SeriesFunction
	{
		public ConstantValue()
			: base()
		{
			// The series computes each point lazily through CalculateDataPoint, giving the same
			// value for every bar.
			this.calculatedDataSeries = new CalculatedDataSeries(this.CalculateDataPoint, name);
		}

		private static string name = "ConstantValue";
		public override string Name
		{
			get
			{
				return name;
			}
		}

		private int value = 1;
		/// <summary>
		/// Get or set the constant value to be created.
		/// </summary>
		public int Value
		{
			get
			{
				return value;
			}
			set
			{
				this.value = value;
			}
		}

		#region Methods

		private CalculatedDataSeries calculatedDataSeries;
		public override DataSeries Execute(BarSeries contextSeries)
		{
			// The same series instance is reused and retargeted on each call, so results from an
			// earlier call point at the latest context.
			this.calculatedDataSeries.ContextBarSeries = contextSeries;
			return this.calculatedDataSeries;
		}
		public double CalculateDataPoint(BarSeries contextSeries)
		{
			// The value is an int, so only whole-number constants such as 0 for RoC > 0 can be
			// expressed.
			return this.value;
		}
		#endregion

		public override int Lookback()
		{
			return 0;
		}

		public override string ToString()
		{
			return string.Format("{0}({1})", Name, value.ToString());
		}
	}
}
