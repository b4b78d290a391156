/*
 * Holds the FastK and FastD outputs of StochRsi, both built with the same sync series, beginIdx
 * and numResultElems, so one index reads the same bar.
 */
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.TechnicalAnalysis
{
	/// <summary>
	/// Wrapper object for the result of the function StochRsi
	/// </summary>
	public class StochRsiResultSeries : JalveVel.Edge.TechnicalAnalysis.ICacheableResult
	{
		public DataSeries FastK;
		public DataSeries FastD;


		internal StochRsiResultSeries( TimeSeries syncSeries, int beginIdx, int numResultElems, double[] fastK, double[] fastD )
		{
			FastK = new DataSeries( syncSeries, "fastK", fastK, numResultElems, beginIdx );
			FastD = new DataSeries( syncSeries, "fastD", fastD, numResultElems, beginIdx );
		}
	}
}
