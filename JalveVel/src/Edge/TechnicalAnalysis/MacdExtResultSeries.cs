/*
 * Holds the MACD line, signal line and histogram produced by MacdExt. All three are built over the
 * same sync series, start index and element count, so one index reads the same bar in each.
 */
using JalveVel.Edge.TechnicalAnalysis;

namespace JalveVel.Edge.TechnicalAnalysis
{
	/// <summary>
	/// Wrapper object for the result of the function MacdExt
	/// </summary>
	public class MacdExtResultSeries : JalveVel.Edge.TechnicalAnalysis.ICacheableResult
	{
		public DataSeries MACD;
		public DataSeries MACDSignal;
		public DataSeries MACDHist;


		internal MacdExtResultSeries( TimeSeries syncSeries, int beginIdx, int numResultElems, double[] mACD, double[] mACDSignal, double[] mACDHist )
		{
			MACD = new DataSeries( syncSeries, "mACD", mACD, numResultElems, beginIdx );
			MACDSignal = new DataSeries( syncSeries, "mACDSignal", mACDSignal, numResultElems, beginIdx );
			MACDHist = new DataSeries( syncSeries, "mACDHist", mACDHist, numResultElems, beginIdx );
		}
	}
}
