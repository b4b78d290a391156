/*
 * Holds the InPhase and Quadrature outputs of HtPhasor as two DataSeries that share one sync
 * series, start index and length, so equal indices refer to the same bar.
 */
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.TechnicalAnalysis
{
	/// <summary>
	/// Wrapper object for the result of the function HtPhasor
	/// </summary>
	public class HtPhasorResultSeries : JalveVel.Edge.TechnicalAnalysis.ICacheableResult
	{
		public DataSeries InPhase;
		public DataSeries Quadrature;


		internal HtPhasorResultSeries( TimeSeries syncSeries, int beginIdx, int numResultElems, double[] inPhase, double[] quadrature )
		{
			InPhase = new DataSeries( syncSeries, "inPhase", inPhase, numResultElems, beginIdx );
			Quadrature = new DataSeries( syncSeries, "quadrature", quadrature, numResultElems, beginIdx );
		}
	}
}
