/*
 * Holds the MinIdx and MaxIdx outputs of MinMaxIndex. Unlike the other result wrappers, it
 * receives int arrays, which it passes to the DataSeries constructor with the shared start index
 * and count.
 */
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.TechnicalAnalysis
{
	/// <summary>
	/// Wrapper object for the result of the function MinMaxIndex
	/// </summary>
	public class MinMaxIndexResultSeries : JalveVel.Edge.TechnicalAnalysis.ICacheableResult
	{
		public DataSeries MinIdx;
		public DataSeries MaxIdx;


		internal MinMaxIndexResultSeries( TimeSeries syncSeries, int beginIdx, int numResultElems, int[] minIdx, int[] maxIdx )
		{
			MinIdx = new DataSeries( syncSeries, "minIdx", minIdx, numResultElems, beginIdx );
			MaxIdx = new DataSeries( syncSeries, "maxIdx", maxIdx, numResultElems, beginIdx );
		}
	}
}
