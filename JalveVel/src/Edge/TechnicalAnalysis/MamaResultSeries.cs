using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.TechnicalAnalysis
{
	/// <summary>
	/// Wrapper object for the result of the function Mama
	/// </summary>
	public class MamaResultSeries : JalveVel.Edge.TechnicalAnalysis.ICacheableResult
	{
		public DataSeries MAMA;
		public DataSeries FAMA;


		/// <summary>
		/// MAMA and FAMA share syncSeries, beginIdx and numResultElems, so they stay aligned bar
		/// for bar.
		/// </summary>
		internal MamaResultSeries( TimeSeries syncSeries, int beginIdx, int numResultElems, double[] mAMA, double[] fAMA )
		{
			MAMA = new DataSeries( syncSeries, "mAMA", mAMA, numResultElems, beginIdx );
			FAMA = new DataSeries( syncSeries, "fAMA", fAMA, numResultElems, beginIdx );
		}
	}
}
