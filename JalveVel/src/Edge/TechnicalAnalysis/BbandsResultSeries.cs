/*
 * Packages the upper, middle and lower band arrays as DataSeries tied to one sync series; the
 * Bollinger cross selectors read UpperBand and LowerBand from it.
 */
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.TechnicalAnalysis
{
	/// <summary>
	/// Wrapper object for the result of the function Bbands
	/// </summary>
	public class BbandsResultSeries : JalveVel.Edge.TechnicalAnalysis.ICacheableResult
	{
		public DataSeries UpperBand;
		public DataSeries MiddleBand;
		public DataSeries LowerBand;


		/// <summary>
		/// All three bands share beginIdx and numResultElems, so one index names the same bar in
		/// each.
		/// </summary>
		internal BbandsResultSeries( TimeSeries syncSeries, int beginIdx, int numResultElems, double[] upperBand, double[] middleBand, double[] lowerBand )
		{
			UpperBand = new DataSeries( syncSeries, "upperBand", upperBand, numResultElems, beginIdx );
			MiddleBand = new DataSeries( syncSeries, "middleBand", middleBand, numResultElems, beginIdx );
			LowerBand = new DataSeries( syncSeries, "lowerBand", lowerBand, numResultElems, beginIdx );
		}
	}
}
