/*
 * Holds the two Aroon outputs as DataSeries built over one sync series, start index and element
 * count, so AroonDown and AroonUp line up bar for bar.
 */
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.TechnicalAnalysis
{
	/// <summary>
	/// Wrapper object for the result of the function Aroon
	/// </summary>
	public class AroonResultSeries : JalveVel.Edge.TechnicalAnalysis.ICacheableResult
	{
		public DataSeries AroonDown;
		public DataSeries AroonUp;


		internal AroonResultSeries( TimeSeries syncSeries, int beginIdx, int numResultElems, double[] aroonDown, double[] aroonUp )
		{
			AroonDown = new DataSeries( syncSeries, "aroonDown", aroonDown, numResultElems, beginIdx );
			AroonUp = new DataSeries( syncSeries, "aroonUp", aroonUp, numResultElems, beginIdx );
		}
	}
}
