/*
 * Holds the Sine and LeadSine outputs of HtSine as two DataSeries sharing one sync series, start
 * index and length, so they stay aligned bar for bar.
 */
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.TechnicalAnalysis
{
	/// <summary>
	/// Wrapper object for the result of the function HtSine
	/// </summary>
	public class HtSineResultSeries : JalveVel.Edge.TechnicalAnalysis.ICacheableResult
	{
		public DataSeries Sine;
		public DataSeries LeadSine;


		internal HtSineResultSeries( TimeSeries syncSeries, int beginIdx, int numResultElems, double[] sine, double[] leadSine )
		{
			Sine = new DataSeries( syncSeries, "sine", sine, numResultElems, beginIdx );
			LeadSine = new DataSeries( syncSeries, "leadSine", leadSine, numResultElems, beginIdx );
		}
	}
}
