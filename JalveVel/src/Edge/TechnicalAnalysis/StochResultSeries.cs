/*
 * Holds the SlowK and SlowD outputs of Stoch as DataSeries over the same sync series, start index
 * and element count, so equal indices match bars.
 */
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.TechnicalAnalysis
{
	/// <summary>
	/// Wrapper object for the result of the function Stoch
	/// </summary>
	public class StochResultSeries : JalveVel.Edge.TechnicalAnalysis.ICacheableResult
	{
		public DataSeries SlowK;
		public DataSeries SlowD;


		internal StochResultSeries( TimeSeries syncSeries, int beginIdx, int numResultElems, double[] slowK, double[] slowD )
		{
			SlowK = new DataSeries( syncSeries, "slowK", slowK, numResultElems, beginIdx );
			SlowD = new DataSeries( syncSeries, "slowD", slowD, numResultElems, beginIdx );
		}
	}
}
