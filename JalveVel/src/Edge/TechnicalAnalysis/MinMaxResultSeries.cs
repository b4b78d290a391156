using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.TechnicalAnalysis
{
	/// <summary>
	/// Wrapper object for the result of the function MinMax
	/// </summary>
	public class MinMaxResultSeries : JalveVel.Edge.TechnicalAnalysis.ICacheableResult
	{
		public DataSeries Min;
		public DataSeries Max;


		/// <summary>
		/// Min and Max share syncSeries, beginIdx and numResultElems, so index i refers to the same
		/// bar in both.
		/// </summary>
		internal MinMaxResultSeries( TimeSeries syncSeries, int beginIdx, int numResultElems, double[] min, double[] max )
		{
			Min = new DataSeries( syncSeries, "min", min, numResultElems, beginIdx );
			Max = new DataSeries( syncSeries, "max", max, numResultElems, beginIdx );
		}
	}
}
