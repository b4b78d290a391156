/*
 * A series function that returns one price component of bars by delegating to a DataSeriesInput.
 * The constructor sets that component to Close, and the source is the context series or a fixed
 * symbol. It needs no earlier bars, so Lookback is zero.
 */
using System.ComponentModel;
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.TechnicalAnalysis
{
	[DisplayName("BarSeries Component")]
	public class BarSeriesComponent : SeriesFunction
	{
		public BarSeriesComponent() : base()
		{
			this.seriesInput = new DataSeriesInput();
			this.seriesInput.SeriesComponent = BarComponent.Close;
		}

		private static string name = "BarSeries";
		public override string Name
		{
			get
			{
				return name;
			}
		}

		private DataSeriesInput seriesInput;
		public DataSeriesInput SeriesInput
		{
			get
			{
				return seriesInput;
			}
			set
			{
				seriesInput = value;
			}
		}

		#region Methods

		public override DataSeries Execute(BarSeries contextSeries)
		{
			return seriesInput.GetDataSeries(contextSeries);
		}

		#endregion

		public override int Lookback()
		{
			return 0;
		}
		public override string ToString()
		{
			// For example, Close with fixed symbol XYZ gives BarSeries(Close("XYZ")), and Close
			// without a symbol gives BarSeries(Close).
			string dataseriesinput = seriesInput.GetDataSeriesString();

			return string.Format("{0}({1})", Name, dataseriesinput);
		}
	}
}
