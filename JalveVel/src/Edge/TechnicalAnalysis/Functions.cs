using System;
using TicTacTec.TA.Library;

namespace JalveVel.Edge.TechnicalAnalysis
{
	using Core = TicTacTec.TA.Library.Core;
	/// <summary>
	/// Represents a technical analysis function.
	/// </summary>
	public class Functions : FunctionsBase
	{		
		/// <summary>
		/// Calculates the Force index for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Force index for.
		/// </param>
		/// <param name="volumeSeries">
		/// The volume <see cref="DataSeries"/>.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Force index.
		/// </returns>
		public static DataSeries ForceIndex(DataSeries dataSeries, DataSeries volumeSeries)
		{
			// The result is cached on this series, so repeated calls with the same series return
			// the same instance instead of recomputing.
			ICacheableResultHost host = dataSeries;
			// String.GetHashCode is randomized per process in .NET, so these keys are only stable
			// within one run and must never be persisted or shared across processes.
			int hash = "ForceIndex".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;

				// There is one output per pair of consecutive inputs, so the buffer holds Count -
				// 1 values. A series with Count 0 asks for a negative length and throws before
				// anything is cached.
				double[] currentArray = new double[dataSeries.Count - 1];
				double[] volumeArray = volumeSeries.ToArray();
				double[] dataArray = dataSeries.ToArray();

				DataSeries result;
				// The loop starts at 1 because each value needs the previous price. A
				// single-element series leaves the loop empty and yields an empty result.
				for (int i = 1; i < dataSeries.Count; i++)
				{
					// Slot i - 1 holds the value for input bar i. For example, prices 10 then 12
					// with volume 500 on the second bar give 500 * (12 - 10) = 1000.
					currentArray[i - 1] = volumeArray[i] * (dataArray[i] - dataArray[i - 1]);
				}

				numResults = dataSeries.Count - 1;
				// The first output belongs to input bar 1, which matches the lookback of 1
				// reported by ForceIndexLookback.
				beginIndex = 1;
				result = new DataSeries(dataSeries, "ForceIndex", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}

			// The cast yields null if another result type was stored under the same key on this
			// host.
			return cacheableResult as DataSeries;
		}

		/// <summary>
		/// Returns the lookback period for the Force index for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int ForceIndexLookback()
		{
			// This must stay in step with beginIndex in ForceIndex, because the first bar has no
			// predecessor to take a change from.
			return 1;
		}
		
		/// <summary>
		/// Calculates the SINH for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the SINH for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the SINH.
		/// </returns>
		public static DataSeries Sinh(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// A function with no parameters uses just its name as the key, so there is at most one
			// cached Sinh per series.
			int hash = "Sinh".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The library writes outputs from index 0, and beginIndex tells which input bar
				// the first one belongs to. A buffer the size of the input is always large enough.
				double[] currentArray = new double[dataSeries.Count];
				
				// The range 0..Count-1 asks for the whole series. The library compacts results to
				// the front of currentArray and reports how many it wrote in numResults.
				Core.RetCode retCode =
					Core.Sinh(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				// numResults and beginIndex go with the buffer so the result series can align slot
				// 0 with input bar beginIndex rather than bar 0.
				DataSeries result = new DataSeries(dataSeries, "Sinh", currentArray, numResults, beginIndex);
				// Storing the result before returning means a later call with the same key skips
				// the library call entirely.
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the SINH for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int SinhLookback()
		{
			// The value is the number of leading input bars that produce no output, which equals
			// beginIndex when the whole series is processed.
			return Core.SinhLookback();
		}
		
		/// <summary>
		/// Calculates the Sma for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Sma for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Sma.
		/// </returns>
		public static DataSeries Sma(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// Every parameter that changes the output is folded into the key. Leaving one out
			// would let results computed with different settings share a cache slot.
			int hash = "Sma".GetHashCode();
			// Shifting and XOR can overflow int, so unchecked keeps this from throwing in a
			// checked build.
			unchecked
			{
				// The rotate-like mix (h << 5) ^ (h >> 27) spreads earlier bits before the next
				// value is XORed in. Because >> on int is arithmetic, negative keys shift in ones
				// at the top.
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// A period longer than the series gives numResults 0, leaving an empty result
				// aligned at the reported beginIndex.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Sma(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				// The name given here only labels the series. The cache key comes from the hash
				// above.
				DataSeries result = new DataSeries(dataSeries, "Sma", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Sma for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int SmaLookback(int timePeriod)
		{
			// For a simple average this is the period minus one; for example, a period of 20
			// leaves the first 19 bars without output.
			return Core.SmaLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the SQRT for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the SQRT for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the SQRT.
		/// </returns>
		public static DataSeries Sqrt(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// Sqrt has no parameters, so the key is the name alone.
			int hash = "Sqrt".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Sqrt(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Sqrt", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the SQRT for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int SqrtLookback()
		{
			return Core.SqrtLookback();
		}
		
		/// <summary>
		/// Calculates the StdDev for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the StdDev for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <param name="nbDev">
		/// The number of deviations.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the StdDev.
		/// </returns>
		public static DataSeries StdDev(DataSeries dataSeries, int timePeriod, double nbDev)
		{
			ICacheableResultHost host = dataSeries;
			// The key mixes the period and both halves of nbDev, so changing either one gives a
			// separate cached result.
			int hash = "StdDev".GetHashCode();
			unchecked
			{
				// The period goes in first. Order matters, because the mixing step is not
				// commutative and swapping values would change the key.
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
				// The upper 32 bits of the IEEE 754 pattern hold the sign, exponent and high
				// mantissa. For example, 2.0 is 0x4000000000000000, so this half is 0x40000000.
				hash = (hash << 5) ^ (hash >> 27) ^ (int)(BitConverter.DoubleToInt64Bits(nbDev) >> 32);
				// The lower 32 bits are mixed separately so values that differ only in low
				// mantissa bits still give different keys. For 2.0 this half is 0.
				hash = (hash << 5) ^ (hash >> 27) ^ (int)BitConverter.DoubleToInt64Bits(nbDev);
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The output buffer is sized from the full input, since the library never writes
				// more than Count values.
				double[] currentArray = new double[dataSeries.Count];
				
				// nbDev is passed through unchanged, and the library scales the deviation by it.
				Core.RetCode retCode =
					Core.StdDev(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						nbDev,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "StdDev", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the StdDev for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <param name="nbDev">
		/// The number of deviations.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int StdDevLookback(int timePeriod, double nbDev)
		{
			// The lookback depends only on the period, but nbDev is passed through because the
			// library signature takes it.
			return Core.StdDevLookback(timePeriod, nbDev);
		}
		
		/// <summary>
		/// Calculates the Stoch for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the Stoch for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="closeSeries">
		/// The close <see cref="DataSeries"/>.
		/// </param>
		/// <param name="fastK_Period">
		/// The time period.
		/// </param>
		/// <param name="slowK_Period">
		/// The K 2 time period.
		/// </param>
		/// <param name="slowK_MAType">
		/// The K 2 MA type.
		/// </param>
		/// <param name="slowD_Period">
		/// The D 2 time period.
		/// </param>
		/// <param name="slowD_MAType">
		/// The D 2 MA type.
		/// </param>
		/// <returns>
		/// An <see cref="StochResultSeries"/> representing the Stoch series.
		/// </returns>
		public static StochResultSeries Stoch(DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, int fastK_Period, int slowK_Period, MovingAverageType slowK_MAType, int slowD_Period, MovingAverageType slowD_MAType)
		{
			// The high series hosts the cache, so the result is stored on the high series.
			ICacheableResultHost host = highSeries;
			int hash = "Stoch".GetHashCode();
			unchecked
			{
				// The five settings are mixed in declaration order. Each moving-average type
				// enters as its integer enum value.
				hash = (hash << 5) ^ (hash >> 27) ^ fastK_Period;
				hash = (hash << 5) ^ (hash >> 27) ^ slowK_Period;
				// The enum is hashed as this project's MovingAverageType, before any conversion
				// for the library.
				hash = (hash << 5) ^ (hash >> 27) ^ (int)slowK_MAType;
				hash = (hash << 5) ^ (hash >> 27) ^ slowD_Period;
				hash = (hash << 5) ^ (hash >> 27) ^ (int)slowD_MAType;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Both slow lines share one beginIndex and numResults, so equal-length buffers are
				// needed.
				double[] slowK = new double[highSeries.Count];
				double[] slowD = new double[highSeries.Count];
				
				// The high series length sets the range, so the low and close series must have at
				// least as many values.
				Core.RetCode retCode =
					Core.Stoch(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						closeSeries.ToArray(),
						fastK_Period,
						slowK_Period,
						ERToTA(slowK_MAType),
						slowD_Period,
						ERToTA(slowD_MAType),
						out beginIndex,
						out numResults,
						slowK,
						slowD);
				
				// The composite series keeps both output arrays with the shared alignment values.
				StochResultSeries result = new StochResultSeries(highSeries, beginIndex, numResults, slowK, slowD);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			// This returns null if a different result type was cached under the same key.
			return cacheableResult as StochResultSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Stoch for a supplied data series.
		/// </summary>
		/// <param name="fastK_Period">
		/// The time period.
		/// </param>
		/// <param name="slowK_Period">
		/// The K 2 time period.
		/// </param>
		/// <param name="slowK_MAType">
		/// The K 2 MA type.
		/// </param>
		/// <param name="slowD_Period">
		/// The D 2 time period.
		/// </param>
		/// <param name="slowD_MAType">
		/// The D 2 MA type.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int StochLookback(int fastK_Period, int slowK_Period, MovingAverageType slowK_MAType, int slowD_Period, MovingAverageType slowD_MAType)
		{
			// The same conversion as the calculation is applied, so the lookback matches the
			// beginIndex that Stoch reports.
			return Core.StochLookback(fastK_Period, slowK_Period, ERToTA(slowK_MAType), slowD_Period, ERToTA(slowD_MAType));
		}
		
		/// <summary>
		/// Calculates the StochF for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the StochF for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="closeSeries">
		/// The close <see cref="DataSeries"/>.
		/// </param>
		/// <param name="fastK_Period">
		/// The time period.
		/// </param>
		/// <param name="fastD_Period">
		/// The D time period.
		/// </param>
		/// <param name="fastD_MAType">
		/// The D MA type.
		/// </param>
		/// <returns>
		/// An <see cref="StochFResultSeries"/> representing the StochF series.
		/// </returns>
		public static StochFResultSeries StochF(DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, int fastK_Period, int fastD_Period, MovingAverageType fastD_MAType)
		{
			// Fast stochastic results are keyed separately from Stoch because the name string
			// differs.
			ICacheableResultHost host = highSeries;
			int hash = "StochF".GetHashCode();
			unchecked
			{
				// The three settings are mixed in declaration order, with the moving-average type
				// as its enum integer.
				hash = (hash << 5) ^ (hash >> 27) ^ fastK_Period;
				hash = (hash << 5) ^ (hash >> 27) ^ fastD_Period;
				hash = (hash << 5) ^ (hash >> 27) ^ (int)fastD_MAType;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The fast %K and %D outputs share one alignment and so get equal-length buffers.
				double[] fastK = new double[highSeries.Count];
				double[] fastD = new double[highSeries.Count];
				
				// The range covers the full high series, and the low and close series are read
				// over the same indexes.
				Core.RetCode retCode =
					Core.StochF(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						closeSeries.ToArray(),
						fastK_Period,
						fastD_Period,
						ERToTA(fastD_MAType),
						out beginIndex,
						out numResults,
						fastK,
						fastD);
				
				StochFResultSeries result = new StochFResultSeries(highSeries, beginIndex, numResults, fastK, fastD);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as StochFResultSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the StochF for a supplied data series.
		/// </summary>
		/// <param name="fastK_Period">
		/// The time period.
		/// </param>
		/// <param name="fastD_Period">
		/// The D time period.
		/// </param>
		/// <param name="fastD_MAType">
		/// The D MA type.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int StochFLookback(int fastK_Period, int fastD_Period, MovingAverageType fastD_MAType)
		{
			// This converts the moving-average type the same way as StochF, so the lookback agrees
			// with its beginIndex.
			return Core.StochFLookback(fastK_Period, fastD_Period, ERToTA(fastD_MAType));
		}
		
		/// <summary>
		/// Calculates the StochRsi for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the StochRsi for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <param name="fastK_Period">
		/// The K time period.
		/// </param>
		/// <param name="fastD_Period">
		/// The F D time period.
		/// </param>
		/// <param name="fastD_MAType">
		/// The F D MA type.
		/// </param>
		/// <returns>
		/// An <see cref="StochRsiResultSeries"/> representing the StochRsi series.
		/// </returns>
		public static StochRsiResultSeries StochRsi(DataSeries dataSeries, int timePeriod, int fastK_Period, int fastD_Period, MovingAverageType fastD_MAType)
		{
			ICacheableResultHost host = dataSeries;
			// The RSI period and the stochastic settings all enter the key, so changing any of
			// them gives a separate result.
			int hash = "StochRsi".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
				hash = (hash << 5) ^ (hash >> 27) ^ fastK_Period;
				hash = (hash << 5) ^ (hash >> 27) ^ fastD_Period;
				hash = (hash << 5) ^ (hash >> 27) ^ (int)fastD_MAType;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Both output lines are aligned by the single beginIndex returned from the
				// library.
				double[] fastK = new double[dataSeries.Count];
				double[] fastD = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.StochRsi(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						fastK_Period,
						fastD_Period,
						ERToTA(fastD_MAType),
						out beginIndex,
						out numResults,
						fastK,
						fastD);
				
				// The result wraps both arrays and is anchored to the input series for time
				// alignment.
				StochRsiResultSeries result = new StochRsiResultSeries(dataSeries, beginIndex, numResults, fastK, fastD);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as StochRsiResultSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the StochRsi for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <param name="fastK_Period">
		/// The K time period.
		/// </param>
		/// <param name="fastD_Period">
		/// The F D time period.
		/// </param>
		/// <param name="fastD_MAType">
		/// The F D MA type.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int StochRsiLookback(int timePeriod, int fastK_Period, int fastD_Period, MovingAverageType fastD_MAType)
		{
			// The RSI period and the stochastic periods all add to the lookback, so it grows with
			// each of them.
			return Core.StochRsiLookback(timePeriod, fastK_Period, fastD_Period, ERToTA(fastD_MAType));
		}
		
		/// <summary>
		/// The study results of one first series with each second series it was paired with.
		/// Series have no Equals override, so they are compared by reference.
		/// </summary>
		class ResultsBySeries : System.Collections.Generic.Dictionary<DataSeries, ICacheableResult>, ICacheableResult
		{
			/// <summary>The entry that <paramref name="host"/> holds under <paramref name="hash"/>, stored there first when missing.</summary>
			internal static ResultsBySeries On(ICacheableResultHost host, int hash)
			{
				if (!host.TryGetStudyResult(hash, out ICacheableResult entry))
					host.SetStudyResult(hash, entry = new ResultsBySeries());
				return (ResultsBySeries)entry;
			}
		}
		
		/// <summary>
		/// Calculates the Subtract for two supplied data series.
		/// </summary>
		/// <param name="dataSeries0">
		/// The first <see cref="DataSeries"/> to calculate the Subtract for.
		/// </param>
		/// <param name="dataSeries1">
		/// The second <see cref="DataSeries"/> to calculate the Subtract for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Subtract.
		/// </returns>
		public static DataSeries Sub(DataSeries dataSeries0, DataSeries dataSeries1)
		{
			// The first operand hosts the cache under the name alone, and that entry keeps one
			// result per second operand, told apart by reference.
			ICacheableResultHost host = dataSeries0;
			int hash = "Sub".GetHashCode();
			ICacheableResult cacheableResult;
			ResultsBySeries results = ResultsBySeries.On(host, hash);
			if (!results.TryGetValue(dataSeries1, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The buffer is sized from the first operand, which also sets the processed range.
				double[] currentArray = new double[dataSeries0.Count];
				
				// Element i of the second array is read for each i in the first array's range, so
				// the second series must be at least as long.
				Core.RetCode retCode =
					Core.Sub(
						0,
						dataSeries0.Count - 1,
						dataSeries0.ToArray(),
						dataSeries1.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				// The result takes its time axis from the first operand.
				DataSeries result = new DataSeries(dataSeries0, "Sub", currentArray, numResults, beginIndex);
				results.Add(dataSeries1, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Subtract for two supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int SubLookback()
		{
			return Core.SubLookback();
		}
		
		/// <summary>
		/// Calculates the Sum for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Sum for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Sum.
		/// </returns>
		public static DataSeries Sum(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The summation window is the only parameter, so it is the only value mixed into the
			// key.
			int hash = "Sum".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Window sums start after period - 1 bars, so at most Count - period + 1 values
				// are written.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Sum(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Sum", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Sum for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int SumLookback(int timePeriod)
		{
			// The result equals the number of bars before the first full window.
			return Core.SumLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the T3 for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the T3 for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <param name="vFactor">
		/// The v factor.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the T3.
		/// </returns>
		public static DataSeries T3(DataSeries dataSeries, int timePeriod, double vFactor)
		{
			ICacheableResultHost host = dataSeries;
			// The key combines the period with both 32-bit halves of vFactor.
			int hash = "T3".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
				// The high half of vFactor's bit pattern is mixed here.
				hash = (hash << 5) ^ (hash >> 27) ^ (int)(BitConverter.DoubleToInt64Bits(vFactor) >> 32);
				// The low half is mixed separately so small changes to vFactor still change the
				// key.
				hash = (hash << 5) ^ (hash >> 27) ^ (int)BitConverter.DoubleToInt64Bits(vFactor);
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// A long period can leave numResults at 0 on a short series, because T3 stacks
				// several smoothing passes.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.T3(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						vFactor,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "T3", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the T3 for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <param name="vFactor">
		/// The v factor.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int T3Lookback(int timePeriod, double vFactor)
		{
			// vFactor is passed through although only the period sets the lookback length.
			return Core.T3Lookback(timePeriod, vFactor);
		}
		
		/// <summary>
		/// Calculates the Tan for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Tan for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Tan.
		/// </returns>
		public static DataSeries Tan(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// Tan has no parameters, so there is one cached result per series.
			int hash = "Tan".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Tan(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Tan", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Tan for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int TanLookback()
		{
			return Core.TanLookback();
		}
		
		/// <summary>
		/// Calculates the Tanh for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Tanh for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Tanh.
		/// </returns>
		public static DataSeries Tanh(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// The key is the name alone, as for the other one-input math transforms.
			int hash = "Tanh".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Tanh(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Tanh", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Tanh for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int TanhLookback()
		{
			return Core.TanhLookback();
		}
		
		/// <summary>
		/// Calculates the Tema for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Tema for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Tema.
		/// </returns>
		public static DataSeries Tema(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			int hash = "Tema".GetHashCode();
			unchecked
			{
				// The period is the only setting mixed into the key.
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Triple smoothing makes the lookback about three times the single-average
				// lookback, so fewer outputs than inputs are written.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Tema(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Tema", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Tema for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int TemaLookback(int timePeriod)
		{
			// Use this to check that a series is long enough before calling Tema.
			return Core.TemaLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the TrueRange for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the TrueRange for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="closeSeries">
		/// The close <see cref="DataSeries"/>.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the TrueRange.
		/// </returns>
		public static DataSeries TrueRange(DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
		{
			// The high series hosts the cache, and the name alone keys the result because there
			// are no parameters.
			ICacheableResultHost host = highSeries;
			int hash = "TrueRange".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// True range needs the previous close, so the first input bar has no output and
				// beginIndex is at least 1.
				double[] currentArray = new double[highSeries.Count];
				
				// All three arrays are read over the high series' index range.
				Core.RetCode retCode =
					Core.TrueRange(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						closeSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "TrueRange", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the TrueRange for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int TrueRangeLookback()
		{
			// The library reports one leading bar for this, because of the previous-close term.
			return Core.TrueRangeLookback();
		}
		
		/// <summary>
		/// Calculates the Trima for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Trima for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Trima.
		/// </returns>
		public static DataSeries Trima(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The window length is the only parameter in the key.
			int hash = "Trima".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The buffer has the input's length, and only numResults leading slots carry
				// values.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Trima(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Trima", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Trima for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int TrimaLookback(int timePeriod)
		{
			return Core.TrimaLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the Trix for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Trix for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Trix.
		/// </returns>
		public static DataSeries Trix(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The period is mixed into the key; nothing else changes the output.
			int hash = "Trix".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The rate of change of a triple-smoothed series needs one bar beyond the
				// smoothing lookback before output starts.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Trix(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Trix", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Trix for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int TrixLookback(int timePeriod)
		{
			return Core.TrixLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the Tsf for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Tsf for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Tsf.
		/// </returns>
		public static DataSeries Tsf(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The regression window is the only parameter and the only value in the key.
			int hash = "Tsf".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Outputs start once a full regression window is available.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Tsf(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Tsf", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Tsf for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int TsfLookback(int timePeriod)
		{
			return Core.TsfLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the TypPrice for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the TypPrice for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="closeSeries">
		/// The close <see cref="DataSeries"/>.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the TypPrice.
		/// </returns>
		public static DataSeries TypPrice(DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
		{
			ICacheableResultHost host = highSeries;
			// TypPrice has no parameters, so its key is the name alone, on the high series.
			int hash = "TypPrice".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Each output uses only the same bar's high, low and close, so beginIndex is 0 and
				// output covers every input bar.
				double[] currentArray = new double[highSeries.Count];
				
				Core.RetCode retCode =
					Core.TypPrice(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						closeSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "TypPrice", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the TypPrice for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int TypPriceLookback()
		{
			// This is a per-bar transform, so no leading bars are consumed.
			return Core.TypPriceLookback();
		}
		
		/// <summary>
		/// Calculates the UltOsc for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the UltOsc for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="closeSeries">
		/// The close <see cref="DataSeries"/>.
		/// </param>
		/// <param name="timePeriod1">
		/// The 1 time period.
		/// </param>
		/// <param name="timePeriod2">
		/// The 2 time period.
		/// </param>
		/// <param name="timePeriod3">
		/// The 3 time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the UltOsc.
		/// </returns>
		public static DataSeries UltOsc(DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, int timePeriod1, int timePeriod2, int timePeriod3)
		{
			ICacheableResultHost host = highSeries;
			// The three periods are mixed in order. Swapping two of them gives a different key,
			// since the mixing is order-sensitive.
			int hash = "UltOsc".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod1;
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod2;
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod3;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The output starts after the longest of the three periods plus a bar for the
				// previous close.
				double[] currentArray = new double[highSeries.Count];
				
				// The high, low and close arrays are all read over the high series' range.
				Core.RetCode retCode =
					Core.UltOsc(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						closeSeries.ToArray(),
						timePeriod1,
						timePeriod2,
						timePeriod3,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "UltOsc", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the UltOsc for a supplied data series.
		/// </summary>
		/// <param name="timePeriod1">
		/// The 1 time period.
		/// </param>
		/// <param name="timePeriod2">
		/// The 2 time period.
		/// </param>
		/// <param name="timePeriod3">
		/// The 3 time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int UltOscLookback(int timePeriod1, int timePeriod2, int timePeriod3)
		{
			// The lookback follows the largest period; the other two do not lengthen it.
			return Core.UltOscLookback(timePeriod1, timePeriod2, timePeriod3);
		}
		
		/// <summary>
		/// Calculates the Variance for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Variance for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <param name="nbDev">
		/// The number of deviations.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Variance.
		/// </returns>
		public static DataSeries Variance(DataSeries dataSeries, int timePeriod, double nbDev)
		{
			ICacheableResultHost host = dataSeries;
			// The key mixes the period with both halves of nbDev, the same scheme StdDev uses.
			int hash = "Variance".GetHashCode();
			unchecked
			{
				// The period goes in first, then the high and low words of nbDev.
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
				// This is the upper word of the nbDev bit pattern.
				hash = (hash << 5) ^ (hash >> 27) ^ (int)(BitConverter.DoubleToInt64Bits(nbDev) >> 32);
				// This is the lower word, so values differing only in low mantissa bits give
				// different keys.
				hash = (hash << 5) ^ (hash >> 27) ^ (int)BitConverter.DoubleToInt64Bits(nbDev);
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Outputs begin after period - 1 bars, once a full window exists.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Variance(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						nbDev,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Variance", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Variance for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <param name="nbDev">
		/// The number of deviations.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int VarianceLookback(int timePeriod, double nbDev)
		{
			// Only the period determines the lookback; nbDev is carried for the library signature.
			return Core.VarianceLookback(timePeriod, nbDev);
		}
		
		/// <summary>
		/// Calculates the WclPrice for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the WclPrice for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="closeSeries">
		/// The close <see cref="DataSeries"/>.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the WclPrice.
		/// </returns>
		public static DataSeries WclPrice(DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
		{
			ICacheableResultHost host = highSeries;
			// The weighted close has no parameters, so the key is the name alone.
			int hash = "WclPrice".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// This is a per-bar transform, so outputs align with input bar 0.
				double[] currentArray = new double[highSeries.Count];
				
				Core.RetCode retCode =
					Core.WclPrice(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						closeSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "WclPrice", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the WclPrice for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int WclPriceLookback()
		{
			return Core.WclPriceLookback();
		}
		
		/// <summary>
		/// Calculates the WillR for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the WillR for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="closeSeries">
		/// The close <see cref="DataSeries"/>.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the WillR.
		/// </returns>
		public static DataSeries WillR(DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, int timePeriod)
		{
			ICacheableResultHost host = highSeries;
			// The window length is the one value mixed into the key.
			int hash = "WillR".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// An output needs a full window of highs and lows, so the first period - 1 bars
				// have none.
				double[] currentArray = new double[highSeries.Count];
				
				// The close array is read over the same range as the high array.
				Core.RetCode retCode =
					Core.WillR(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						closeSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "WillR", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the WillR for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int WillRLookback(int timePeriod)
		{
			return Core.WillRLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the Wma for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Wma for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Wma.
		/// </returns>
		public static DataSeries Wma(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The weighting window is the only parameter.
			int hash = "Wma".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Weights cover a full window, so output starts at bar period - 1.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Wma(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Wma", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Wma for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int WmaLookback(int timePeriod)
		{
			return Core.WmaLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the Max for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Max for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Max.
		/// </returns>
		public static DataSeries Max(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The window length is the only key parameter.
			int hash = "Max".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Each output is the largest value in the window ending at that bar.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Max(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Max", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Max for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int MaxLookback(int timePeriod)
		{
			return Core.MaxLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the MaxIndex for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the MaxIndex for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the MaxIndex.
		/// </returns>
		public static DataSeries MaxIndex(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// This result is keyed apart from Max by its name.
			int hash = "MaxIndex".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The library reports bar positions here, so the buffer is int rather than double.
				int[] currentArray = new int[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.MaxIndex(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				// This DataSeries constructor takes an int array, so the positions are stored as
				// the indicator values.
				DataSeries result = new DataSeries(dataSeries, "MaxIndex", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the MaxIndex for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int MaxIndexLookback(int timePeriod)
		{
			return Core.MaxIndexLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the MedPrice for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the MedPrice for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the MedPrice.
		/// </returns>
		public static DataSeries MedPrice(DataSeries highSeries, DataSeries lowSeries)
		{
			ICacheableResultHost host = highSeries;
			// The mid price has no parameters, so the key is the name alone.
			int hash = "MedPrice".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Each output uses only that bar's high and low, so no leading bars are lost.
				double[] currentArray = new double[highSeries.Count];
				
				Core.RetCode retCode =
					Core.MedPrice(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "MedPrice", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the MedPrice for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int MedPriceLookback()
		{
			return Core.MedPriceLookback();
		}
		
		/// <summary>
		/// Calculates the Mfi for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the Mfi for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="closeSeries">
		/// The close <see cref="DataSeries"/>.
		/// </param>
		/// <param name="volumeSeries">
		/// The volume <see cref="DataSeries"/>.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Mfi.
		/// </returns>
		public static DataSeries Mfi(DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, DataSeries volumeSeries, int timePeriod)
		{
			ICacheableResultHost host = highSeries;
			// Only timePeriod enters the key.
			int hash = "Mfi".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The money flow compares each bar's typical price with the previous one, so
				// output starts at bar timePeriod.
				double[] currentArray = new double[highSeries.Count];
				
				// Four arrays are read over the high series' range, with volume in fourth position
				// as the library expects.
				Core.RetCode retCode =
					Core.Mfi(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						closeSeries.ToArray(),
						volumeSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "Mfi", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Mfi for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int MfiLookback(int timePeriod)
		{
			return Core.MfiLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the MidPoint for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the MidPoint for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the MidPoint.
		/// </returns>
		public static DataSeries MidPoint(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The window length is the one parameter in the key.
			int hash = "MidPoint".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Each output is the midpoint of the window's highest and lowest values.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.MidPoint(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "MidPoint", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the MidPoint for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int MidPointLookback(int timePeriod)
		{
			return Core.MidPointLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the MidPrice for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the MidPrice for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the MidPrice.
		/// </returns>
		public static DataSeries MidPrice(DataSeries highSeries, DataSeries lowSeries, int timePeriod)
		{
			ICacheableResultHost host = highSeries;
			// The key is the period alone, on the high series.
			int hash = "MidPrice".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Windowed extremes of high and low need a full window before the first output.
				double[] currentArray = new double[highSeries.Count];
				
				Core.RetCode retCode =
					Core.MidPrice(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "MidPrice", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the MidPrice for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int MidPriceLookback(int timePeriod)
		{
			return Core.MidPriceLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the Min for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Min for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Min.
		/// </returns>
		public static DataSeries Min(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The window length is the only parameter.
			int hash = "Min".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Each output is the smallest value in the trailing window.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Min(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Min", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Min for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int MinLookback(int timePeriod)
		{
			return Core.MinLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the MinIndex for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the MinIndex for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the MinIndex.
		/// </returns>
		public static DataSeries MinIndex(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// This result is keyed apart from Min by its name.
			int hash = "MinIndex".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The library reports positions, so the output buffer is int.
				int[] currentArray = new int[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.MinIndex(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				// The positions are stored through the int-array constructor, like MaxIndex.
				DataSeries result = new DataSeries(dataSeries, "MinIndex", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the MinIndex for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int MinIndexLookback(int timePeriod)
		{
			return Core.MinIndexLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the MinMax for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the MinMax for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="MinMaxResultSeries"/> representing the MinMax series.
		/// </returns>
		public static MinMaxResultSeries MinMax(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The period is the only parameter.
			int hash = "MinMax".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Min and max share one alignment, so both buffers get the full input length.
				double[] min = new double[dataSeries.Count];
				double[] max = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.MinMax(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						min,
						max);
				
				// The composite result keeps both arrays under one beginIndex and numResults.
				MinMaxResultSeries result = new MinMaxResultSeries(dataSeries, beginIndex, numResults, min, max);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as MinMaxResultSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the MinMax for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int MinMaxLookback(int timePeriod)
		{
			return Core.MinMaxLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the MinMaxIndex for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the MinMaxIndex for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="MinMaxIndexResultSeries"/> representing the MinMaxIndex series.
		/// </returns>
		public static MinMaxIndexResultSeries MinMaxIndex(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The period is the only parameter.
			int hash = "MinMaxIndex".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Both outputs are positions, hence the int arrays.
				int[] minIdx = new int[dataSeries.Count];
				int[] maxIdx = new int[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.MinMaxIndex(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						minIdx,
						maxIdx);
				
				// The composite result holds the min and max positions with shared alignment.
				MinMaxIndexResultSeries result = new MinMaxIndexResultSeries(dataSeries, beginIndex, numResults, minIdx, maxIdx);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as MinMaxIndexResultSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the MinMaxIndex for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int MinMaxIndexLookback(int timePeriod)
		{
			return Core.MinMaxIndexLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the MinusDI for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the MinusDI for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="closeSeries">
		/// The close <see cref="DataSeries"/>.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the MinusDI.
		/// </returns>
		public static DataSeries MinusDI(DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, int timePeriod)
		{
			ICacheableResultHost host = highSeries;
			// Only timePeriod is mixed into the key.
			int hash = "MinusDI".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Smoothing of the directional movement means output starts at bar timePeriod for
				// periods above 1.
				double[] currentArray = new double[highSeries.Count];
				
				Core.RetCode retCode =
					Core.MinusDI(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						closeSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "MinusDI", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the MinusDI for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int MinusDILookback(int timePeriod)
		{
			return Core.MinusDILookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the MinusDM for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the MinusDM for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the MinusDM.
		/// </returns>
		public static DataSeries MinusDM(DataSeries highSeries, DataSeries lowSeries, int timePeriod)
		{
			ICacheableResultHost host = highSeries;
			// The period is the only key parameter, and the high series hosts the cache.
			int hash = "MinusDM".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Directional movement needs the prior bar, so at least one leading bar has no
				// output.
				double[] currentArray = new double[highSeries.Count];
				
				Core.RetCode retCode =
					Core.MinusDM(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "MinusDM", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the MinusDM for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int MinusDMLookback(int timePeriod)
		{
			return Core.MinusDMLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the Mom for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Mom for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Mom.
		/// </returns>
		public static DataSeries Mom(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The distance in bars is the only parameter.
			int hash = "Mom".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Each output is the difference from the value timePeriod bars earlier, so output
				// starts at bar timePeriod.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Mom(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Mom", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Mom for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int MomLookback(int timePeriod)
		{
			// This equals the period, the number of earlier bars needed for the first difference.
			return Core.MomLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the Mult for two supplied data series.
		/// </summary>
		/// <param name="dataSeries0">
		/// The first <see cref="DataSeries"/> to calculate the Mult for.
		/// </param>
		/// <param name="dataSeries1">
		/// The second <see cref="DataSeries"/> to calculate the Mult for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Mult.
		/// </returns>
		public static DataSeries Mult(DataSeries dataSeries0, DataSeries dataSeries1)
		{
			ICacheableResultHost host = dataSeries0;
			// The first operand hosts the cache, and there are no parameters to mix in; that entry
			// keeps one result per second operand, told apart by reference.
			int hash = "Mult".GetHashCode();
			ICacheableResult cacheableResult;
			ResultsBySeries results = ResultsBySeries.On(host, hash);
			if (!results.TryGetValue(dataSeries1, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The first operand's length sets both the buffer and the range read from the
				// second.
				double[] currentArray = new double[dataSeries0.Count];
				
				Core.RetCode retCode =
					Core.Mult(
						0,
						dataSeries0.Count - 1,
						dataSeries0.ToArray(),
						dataSeries1.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries0, "Mult", currentArray, numResults, beginIndex);
				results.Add(dataSeries1, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Mult for two supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int MultLookback()
		{
			return Core.MultLookback();
		}
		
		/// <summary>
		/// Calculates the Natr for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the Natr for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="closeSeries">
		/// The close <see cref="DataSeries"/>.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Natr.
		/// </returns>
		public static DataSeries Natr(DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, int timePeriod)
		{
			ICacheableResultHost host = highSeries;
			// Only timePeriod enters the key.
			int hash = "Natr".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The normalized ATR inherits the ATR lookback, including a leading bar for the
				// previous close.
				double[] currentArray = new double[highSeries.Count];
				
				Core.RetCode retCode =
					Core.Natr(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						closeSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "Natr", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Natr for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int NatrLookback(int timePeriod)
		{
			return Core.NatrLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the Obv for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Obv for.
		/// </param>
		/// <param name="volumeSeries">
		/// The volume <see cref="DataSeries"/>.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Obv.
		/// </returns>
		public static DataSeries Obv(DataSeries dataSeries, DataSeries volumeSeries)
		{
			ICacheableResultHost host = dataSeries;
			// OBV has no parameters, so the key is the name alone.
			int hash = "Obv".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The running total begins at bar 0, so output covers every input bar.
				double[] currentArray = new double[dataSeries.Count];
				
				// The price and volume arrays are read over the same index range.
				Core.RetCode retCode =
					Core.Obv(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						volumeSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Obv", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Obv for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int ObvLookback()
		{
			return Core.ObvLookback();
		}
		
		/// <summary>
		/// Calculates the PlusDI for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the PlusDI for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="closeSeries">
		/// The close <see cref="DataSeries"/>.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the PlusDI.
		/// </returns>
		public static DataSeries PlusDI(DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, int timePeriod)
		{
			ICacheableResultHost host = highSeries;
			// Only timePeriod enters the key.
			int hash = "PlusDI".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Output starts after the smoothing lookback for the given period.
				double[] currentArray = new double[highSeries.Count];
				
				Core.RetCode retCode =
					Core.PlusDI(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						closeSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "PlusDI", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the PlusDI for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int PlusDILookback(int timePeriod)
		{
			return Core.PlusDILookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the PlusDM for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the PlusDM for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the PlusDM.
		/// </returns>
		public static DataSeries PlusDM(DataSeries highSeries, DataSeries lowSeries, int timePeriod)
		{
			ICacheableResultHost host = highSeries;
			// The period is the only key parameter.
			int hash = "PlusDM".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The prior-bar comparison costs at least one leading bar.
				double[] currentArray = new double[highSeries.Count];
				
				Core.RetCode retCode =
					Core.PlusDM(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "PlusDM", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the PlusDM for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int PlusDMLookback(int timePeriod)
		{
			return Core.PlusDMLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the Ppo for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Ppo for.
		/// </param>
		/// <param name="fastPeriod">
		/// The fast period.
		/// </param>
		/// <param name="slowPeriod">
		/// The slow period.
		/// </param>
		/// <param name="mAType">
		/// The M A type.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Ppo.
		/// </returns>
		public static DataSeries Ppo(DataSeries dataSeries, int fastPeriod, int slowPeriod, MovingAverageType mAType)
		{
			ICacheableResultHost host = dataSeries;
			// The fast and slow periods and the moving-average type are mixed in that order.
			int hash = "Ppo".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ fastPeriod;
				hash = (hash << 5) ^ (hash >> 27) ^ slowPeriod;
				// The type enters the key as its enum integer value.
				hash = (hash << 5) ^ (hash >> 27) ^ (int)mAType;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The lookback follows the slower of the two averages.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Ppo(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						fastPeriod,
						slowPeriod,
						ERToTA(mAType),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Ppo", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Ppo for a supplied data series.
		/// </summary>
		/// <param name="fastPeriod">
		/// The fast period.
		/// </param>
		/// <param name="slowPeriod">
		/// The slow period.
		/// </param>
		/// <param name="mAType">
		/// The M A type.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int PpoLookback(int fastPeriod, int slowPeriod, MovingAverageType mAType)
		{
			// This uses the same conversion as Ppo, so both agree on where output starts.
			return Core.PpoLookback(fastPeriod, slowPeriod, ERToTA(mAType));
		}
		
		/// <summary>
		/// Calculates the Roc for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Roc for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Roc.
		/// </returns>
		public static DataSeries Roc(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The look-back distance is the only parameter.
			int hash = "Roc".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Each output compares the bar with the one timePeriod bars back, so the first
				// timePeriod bars have none.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Roc(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Roc", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Roc for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int RocLookback(int timePeriod)
		{
			return Core.RocLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the RocP for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the RocP for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the RocP.
		/// </returns>
		public static DataSeries RocP(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The rate-of-change variants get separate cache slots because each has its own name
			// string.
			int hash = "RocP".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Output starts at bar timePeriod, as for Roc.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.RocP(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "RocP", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the RocP for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int RocPLookback(int timePeriod)
		{
			return Core.RocPLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the RocR for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the RocR for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the RocR.
		/// </returns>
		public static DataSeries RocR(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The ratio form is keyed separately from Roc and RocP by name.
			int hash = "RocR".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The alignment is the same as the other rate-of-change forms.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.RocR(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "RocR", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the RocR for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int RocRLookback(int timePeriod)
		{
			return Core.RocRLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the RocR 100 for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the RocR 100 for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the RocR 100.
		/// </returns>
		public static DataSeries RocR100(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The key name includes the 100 suffix so it differs from RocR.
			int hash = "RocR100".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The alignment is the same as RocR; only the scale of the output differs.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.RocR100(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "RocR100", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the RocR 100 for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int RocR100Lookback(int timePeriod)
		{
			return Core.RocR100Lookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the Rsi for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Rsi for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Rsi.
		/// </returns>
		public static DataSeries Rsi(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The period is the only parameter.
			int hash = "Rsi".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Output starts at bar timePeriod, because the first gain or loss needs a previous
				// bar.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Rsi(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Rsi", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Rsi for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int RsiLookback(int timePeriod)
		{
			return Core.RsiLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the SAR for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the SAR for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="acceleration">
		/// The acceleration.
		/// </param>
		/// <param name="maximum">
		/// The maximum.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the SAR.
		/// </returns>
		public static DataSeries Sar(DataSeries highSeries, DataSeries lowSeries, double acceleration, double maximum)
		{
			ICacheableResultHost host = highSeries;
			// Sar has only floating-point settings, so the key mixes both 32-bit halves of each.
			int hash = "Sar".GetHashCode();
			unchecked
			{
				// The high word of acceleration is mixed first, then its low word.
				hash = (hash << 5) ^ (hash >> 27) ^ (int)(BitConverter.DoubleToInt64Bits(acceleration) >> 32);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)BitConverter.DoubleToInt64Bits(acceleration);
				// The same split is applied to maximum, after acceleration.
				hash = (hash << 5) ^ (hash >> 27) ^ (int)(BitConverter.DoubleToInt64Bits(maximum) >> 32);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)BitConverter.DoubleToInt64Bits(maximum);
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The first output depends on the second bar, so beginIndex is at least 1.
				double[] currentArray = new double[highSeries.Count];
				
				Core.RetCode retCode =
					Core.Sar(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						acceleration,
						maximum,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "Sar", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the SAR for a supplied data series.
		/// </summary>
		/// <param name="acceleration">
		/// The acceleration.
		/// </param>
		/// <param name="maximum">
		/// The maximum.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int SarLookback(double acceleration, double maximum)
		{
			// The lookback does not vary with the settings, but they are passed because the
			// library signature takes them.
			return Core.SarLookback(acceleration, maximum);
		}
		
		/// <summary>
		/// Calculates the SAR extended for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the SAR extended for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="startValue">
		/// The start value.
		/// </param>
		/// <param name="offsetOnReverse">
		/// The offset on reverse.
		/// </param>
		/// <param name="accelerationInitLong">
		/// The acceleration init long.
		/// </param>
		/// <param name="accelerationLong">
		/// The acceleration long.
		/// </param>
		/// <param name="accelerationMaxLong">
		/// The acceleration maximum long.
		/// </param>
		/// <param name="accelerationInitShort">
		/// The acceleration init short.
		/// </param>
		/// <param name="accelerationShort">
		/// The acceleration short.
		/// </param>
		/// <param name="accelerationMaxShort">
		/// The acceleration maximum short.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the SAR extended.
		/// </returns>
		public static DataSeries SarExt(DataSeries highSeries, DataSeries lowSeries, double startValue, double offsetOnReverse, double accelerationInitLong, double accelerationLong, double accelerationMaxLong, double accelerationInitShort, double accelerationShort, double accelerationMaxShort)
		{
			ICacheableResultHost host = highSeries;
			// All eight settings are doubles, and each enters the key as two 32-bit halves.
			int hash = "SarExt".GetHashCode();
			unchecked
			{
				// The settings are mixed in parameter order, 16 words in all. Reordering these
				// lines would change every key.
				hash = (hash << 5) ^ (hash >> 27) ^ (int)(BitConverter.DoubleToInt64Bits(startValue) >> 32);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)BitConverter.DoubleToInt64Bits(startValue);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)(BitConverter.DoubleToInt64Bits(offsetOnReverse) >> 32);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)BitConverter.DoubleToInt64Bits(offsetOnReverse);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)(BitConverter.DoubleToInt64Bits(accelerationInitLong) >> 32);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)BitConverter.DoubleToInt64Bits(accelerationInitLong);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)(BitConverter.DoubleToInt64Bits(accelerationLong) >> 32);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)BitConverter.DoubleToInt64Bits(accelerationLong);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)(BitConverter.DoubleToInt64Bits(accelerationMaxLong) >> 32);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)BitConverter.DoubleToInt64Bits(accelerationMaxLong);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)(BitConverter.DoubleToInt64Bits(accelerationInitShort) >> 32);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)BitConverter.DoubleToInt64Bits(accelerationInitShort);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)(BitConverter.DoubleToInt64Bits(accelerationShort) >> 32);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)BitConverter.DoubleToInt64Bits(accelerationShort);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)(BitConverter.DoubleToInt64Bits(accelerationMaxShort) >> 32);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)BitConverter.DoubleToInt64Bits(accelerationMaxShort);
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The first output comes after the first bar, as with Sar.
				double[] currentArray = new double[highSeries.Count];
				
				// The settings are passed in the library's order: start value and reverse offset
				// first, then the long triple, then the short triple.
				Core.RetCode retCode =
					Core.SarExt(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						startValue,
						offsetOnReverse,
						accelerationInitLong,
						accelerationLong,
						accelerationMaxLong,
						accelerationInitShort,
						accelerationShort,
						accelerationMaxShort,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "SarExt", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the SAR extended for a supplied data series.
		/// </summary>
		/// <param name="startValue">
		/// The start value.
		/// </param>
		/// <param name="offsetOnReverse">
		/// The offset on reverse.
		/// </param>
		/// <param name="accelerationInitLong">
		/// The acceleration init long.
		/// </param>
		/// <param name="accelerationLong">
		/// The acceleration long.
		/// </param>
		/// <param name="accelerationMaxLong">
		/// The acceleration maximum long.
		/// </param>
		/// <param name="accelerationInitShort">
		/// The acceleration init short.
		/// </param>
		/// <param name="accelerationShort">
		/// The acceleration short.
		/// </param>
		/// <param name="accelerationMaxShort">
		/// The acceleration maximum short.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int SarExtLookback(double startValue, double offsetOnReverse, double accelerationInitLong, double accelerationLong, double accelerationMaxLong, double accelerationInitShort, double accelerationShort, double accelerationMaxShort)
		{
			// The result is fixed by the library and does not change with these settings.
			return Core.SarExtLookback(startValue, offsetOnReverse, accelerationInitLong, accelerationLong, accelerationMaxLong, accelerationInitShort, accelerationShort, accelerationMaxShort);
		}
		
		/// <summary>
		/// Calculates the Sin for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Sin for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Sin.
		/// </returns>
		public static DataSeries Sin(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// The key is the name alone, so there is one cached Sin per series.
			int hash = "Sin".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Sin(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Sin", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Sin for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int SinLookback()
		{
			return Core.SinLookback();
		}
		
		/// <summary>
		/// Calculates the Ceil for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Ceil for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Ceil.
		/// </returns>
		public static DataSeries Ceil(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// The key is the name alone.
			int hash = "Ceil".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// This is a per-bar transform, so every input bar has an output.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Ceil(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Ceil", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Ceil for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int CeilLookback()
		{
			return Core.CeilLookback();
		}
		
		/// <summary>
		/// Calculates the Cmo for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Cmo for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Cmo.
		/// </returns>
		public static DataSeries Cmo(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The period is the only parameter.
			int hash = "Cmo".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Output starts at bar timePeriod, because changes between bars need a previous
				// value.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Cmo(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Cmo", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Cmo for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int CmoLookback(int timePeriod)
		{
			return Core.CmoLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the Correl for two data series.
		/// </summary>
		/// <param name="dataSeries0">
		/// The first <see cref="DataSeries"/> to calculate the Correl for.
		/// </param>
		/// <param name="dataSeries1">
		/// The second <see cref="DataSeries"/> to calculate the Correl for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Correl.
		/// </returns>
		public static DataSeries Correl(DataSeries dataSeries0, DataSeries dataSeries1, int timePeriod)
		{
			ICacheableResultHost host = dataSeries0;
			// The first series hosts the cache, with only timePeriod mixed into the key, and that
			// entry keeps one result per second series, told apart by reference.
			int hash = "Correl".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			ResultsBySeries results = ResultsBySeries.On(host, hash);
			if (!results.TryGetValue(dataSeries1, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// A full window of both series is needed before the first correlation value.
				double[] currentArray = new double[dataSeries0.Count];
				
				// The second array is read over the first series' range.
				Core.RetCode retCode =
					Core.Correl(
						0,
						dataSeries0.Count - 1,
						dataSeries0.ToArray(),
						dataSeries1.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries0, "Correl", currentArray, numResults, beginIndex);
				results.Add(dataSeries1, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Correl for two data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int CorrelLookback(int timePeriod)
		{
			return Core.CorrelLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the Cos for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Cos for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Cos.
		/// </returns>
		public static DataSeries Cos(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// The key is the name alone.
			int hash = "Cos".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Cos(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Cos", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Cos for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int CosLookback()
		{
			return Core.CosLookback();
		}
		
		/// <summary>
		/// Calculates the Cosh for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Cosh for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Cosh.
		/// </returns>
		public static DataSeries Cosh(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// The key is the name alone.
			int hash = "Cosh".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Cosh(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Cosh", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Cosh for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int CoshLookback()
		{
			return Core.CoshLookback();
		}
		
		/// <summary>
		/// Calculates the Dema for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Dema for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Dema.
		/// </returns>
		public static DataSeries Dema(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The period is the only parameter.
			int hash = "Dema".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Double smoothing roughly doubles the single-average lookback.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Dema(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Dema", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Dema for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int DemaLookback(int timePeriod)
		{
			return Core.DemaLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the Divide for two supplied data series.
		/// </summary>
		/// <param name="dataSeries0">
		/// The first <see cref="DataSeries"/> to calculate the Divide for.
		/// </param>
		/// <param name="dataSeries1">
		/// The second <see cref="DataSeries"/> to calculate the Divide for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Divide.
		/// </returns>
		public static DataSeries Div(DataSeries dataSeries0, DataSeries dataSeries1)
		{
			ICacheableResultHost host = dataSeries0;
			// The first operand hosts the cache under the name alone, and that entry keeps one
			// result per second operand, told apart by reference.
			int hash = "Div".GetHashCode();
			ICacheableResult cacheableResult;
			ResultsBySeries results = ResultsBySeries.On(host, hash);
			if (!results.TryGetValue(dataSeries1, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The first operand sets the buffer length and the processed range.
				double[] currentArray = new double[dataSeries0.Count];
				
				// Elements of the first array are divided by the matching elements of the second.
				Core.RetCode retCode =
					Core.Div(
						0,
						dataSeries0.Count - 1,
						dataSeries0.ToArray(),
						dataSeries1.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries0, "Div", currentArray, numResults, beginIndex);
				results.Add(dataSeries1, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Divide for two supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int DivLookback()
		{
			return Core.DivLookback();
		}
		
		/// <summary>
		/// Calculates the Dx for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the Dx for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="closeSeries">
		/// The close <see cref="DataSeries"/>.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Dx.
		/// </returns>
		public static DataSeries Dx(DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, int timePeriod)
		{
			ICacheableResultHost host = highSeries;
			// Only timePeriod enters the key.
			int hash = "Dx".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Output starts after the directional-movement smoothing lookback.
				double[] currentArray = new double[highSeries.Count];
				
				Core.RetCode retCode =
					Core.Dx(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						closeSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "Dx", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Dx for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int DxLookback(int timePeriod)
		{
			return Core.DxLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the Ema for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Ema for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Ema.
		/// </returns>
		public static DataSeries Ema(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The period is the only parameter.
			int hash = "Ema".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Output starts at bar period - 1, where the library seeds the average.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Ema(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Ema", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Ema for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int EmaLookback(int timePeriod)
		{
			return Core.EmaLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the Exp for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Exp for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Exp.
		/// </returns>
		public static DataSeries Exp(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// The key is the name alone.
			int hash = "Exp".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Exp(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Exp", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Exp for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int ExpLookback()
		{
			return Core.ExpLookback();
		}
		
		/// <summary>
		/// Calculates the Floor for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Floor for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Floor.
		/// </returns>
		public static DataSeries Floor(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// The key is the name alone.
			int hash = "Floor".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Floor(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Floor", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Floor for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int FloorLookback()
		{
			return Core.FloorLookback();
		}
		
		/// <summary>
		/// Calculates the HtDcPeriod for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the HtDcPeriod for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the HtDcPeriod.
		/// </returns>
		public static DataSeries HtDcPeriod(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// The Hilbert transform functions have no parameters, so each name is its own key.
			int hash = "HtDcPeriod".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The library's fixed lookback for this function leaves a long run of leading bars
				// without output.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.HtDcPeriod(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "HtDcPeriod", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the HtDcPeriod for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int HtDcPeriodLookback()
		{
			return Core.HtDcPeriodLookback();
		}
		
		/// <summary>
		/// Calculates the HtDcPhase for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the HtDcPhase for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the HtDcPhase.
		/// </returns>
		public static DataSeries HtDcPhase(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// The key is the name alone, separate from HtDcPeriod.
			int hash = "HtDcPhase".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.HtDcPhase(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "HtDcPhase", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the HtDcPhase for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int HtDcPhaseLookback()
		{
			return Core.HtDcPhaseLookback();
		}
		
		/// <summary>
		/// Calculates the HtPhasor for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the HtPhasor for.
		/// </param>
		/// <returns>
		/// An <see cref="HtPhasorResultSeries"/> representing the HtPhasor series.
		/// </returns>
		public static HtPhasorResultSeries HtPhasor(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// The key is the name alone.
			int hash = "HtPhasor".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The in-phase and quadrature outputs share one alignment.
				double[] inPhase = new double[dataSeries.Count];
				double[] quadrature = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.HtPhasor(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						inPhase,
						quadrature);
				
				// The composite result keeps both arrays with a single beginIndex and numResults.
				HtPhasorResultSeries result = new HtPhasorResultSeries(dataSeries, beginIndex, numResults, inPhase, quadrature);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as HtPhasorResultSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the HtPhasor for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int HtPhasorLookback()
		{
			return Core.HtPhasorLookback();
		}
		
		/// <summary>
		/// Calculates the HtSine for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the HtSine for.
		/// </param>
		/// <returns>
		/// An <see cref="HtSineResultSeries"/> representing the HtSine series.
		/// </returns>
		public static HtSineResultSeries HtSine(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// The key is the name alone.
			int hash = "HtSine".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The sine and lead-sine outputs share one alignment.
				double[] sine = new double[dataSeries.Count];
				double[] leadSine = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.HtSine(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						sine,
						leadSine);
				
				HtSineResultSeries result = new HtSineResultSeries(dataSeries, beginIndex, numResults, sine, leadSine);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as HtSineResultSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the HtSine for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int HtSineLookback()
		{
			return Core.HtSineLookback();
		}
		
		/// <summary>
		/// Calculates the HtTrendline for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the HtTrendline for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the HtTrendline.
		/// </returns>
		public static DataSeries HtTrendline(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// The key is the name alone.
			int hash = "HtTrendline".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.HtTrendline(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "HtTrendline", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the HtTrendline for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int HtTrendlineLookback()
		{
			return Core.HtTrendlineLookback();
		}
		
		/// <summary>
		/// Calculates the HtTrendMode for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the HtTrendMode for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the HtTrendMode.
		/// </returns>
		public static DataSeries HtTrendMode(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// The key is the name alone.
			int hash = "HtTrendMode".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The trend mode comes back as integers, so the buffer is int.
				int[] currentArray = new int[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.HtTrendMode(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				// The int-array constructor stores the mode values as the indicator values.
				DataSeries result = new DataSeries(dataSeries, "HtTrendMode", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the HtTrendMode for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int HtTrendModeLookback()
		{
			return Core.HtTrendModeLookback();
		}
		
		/// <summary>
		/// Calculates the Kama for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Kama for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Kama.
		/// </returns>
		public static DataSeries Kama(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The efficiency window is the only parameter.
			int hash = "Kama".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Output starts after the window plus the library's fixed extra offset for this
				// function.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Kama(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Kama", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Kama for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int KamaLookback(int timePeriod)
		{
			return Core.KamaLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the LinearReg for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the LinearReg for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the LinearReg.
		/// </returns>
		public static DataSeries LinearReg(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The regression variants share the same inputs but are keyed apart by name.
			int hash = "LinearReg".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Output starts at bar timePeriod - 1, once a full regression window exists.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.LinearReg(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "LinearReg", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the LinearReg for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int LinearRegLookback(int timePeriod)
		{
			return Core.LinearRegLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the LinearRegAngle for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the LinearRegAngle for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the LinearRegAngle.
		/// </returns>
		public static DataSeries LinearRegAngle(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The name distinguishes this result from the other regression outputs on the same
			// series.
			int hash = "LinearRegAngle".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.LinearRegAngle(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "LinearRegAngle", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the LinearRegAngle for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int LinearRegAngleLookback(int timePeriod)
		{
			return Core.LinearRegAngleLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the LinearRegIntercept for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the LinearRegIntercept for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the LinearRegIntercept.
		/// </returns>
		public static DataSeries LinearRegIntercept(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The name separates the intercept from the slope and angle results.
			int hash = "LinearRegIntercept".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.LinearRegIntercept(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "LinearRegIntercept", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the LinearRegIntercept for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int LinearRegInterceptLookback(int timePeriod)
		{
			return Core.LinearRegInterceptLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the LinearRegSlope for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the LinearRegSlope for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the LinearRegSlope.
		/// </returns>
		public static DataSeries LinearRegSlope(DataSeries dataSeries, int timePeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The period is the only parameter.
			int hash = "LinearRegSlope".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.LinearRegSlope(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "LinearRegSlope", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the LinearRegSlope for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int LinearRegSlopeLookback(int timePeriod)
		{
			return Core.LinearRegSlopeLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the Ln for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Ln for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Ln.
		/// </returns>
		public static DataSeries Ln(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// The key is the name alone.
			int hash = "Ln".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Ln(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Ln", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Ln for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int LnLookback()
		{
			return Core.LnLookback();
		}
		
		/// <summary>
		/// Calculates the Log10 for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Log10 for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Log10.
		/// </returns>
		public static DataSeries Log10(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// The key is the name alone.
			int hash = "Log10".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Log10(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Log10", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Log10 for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int Log10Lookback()
		{
			return Core.Log10Lookback();
		}
		
		/// <summary>
		/// Calculates the MovingAverage for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the MovingAverage for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <param name="mAType">
		/// The M A type.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the MovingAverage.
		/// </returns>
		public static DataSeries MovingAverage(DataSeries dataSeries, int timePeriod, MovingAverageType mAType)
		{
			ICacheableResultHost host = dataSeries;
			// The period and the type both enter the key, so two kinds of average over the same
			// period are cached separately.
			int hash = "MovingAverage".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
				// The type is hashed as this project's enum value, before conversion.
				hash = (hash << 5) ^ (hash >> 27) ^ (int)mAType;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				double[] currentArray = new double[dataSeries.Count];
				
				// The library chooses the averaging method from the converted type.
				Core.RetCode retCode =
					Core.MovingAverage(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						ERToTA(mAType),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "MovingAverage", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the MovingAverage for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <param name="mAType">
		/// The M A type.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int MovingAverageLookback(int timePeriod, MovingAverageType mAType)
		{
			// This must use the same conversion as MovingAverage so the lookback matches its
			// beginIndex.
			return Core.MovingAverageLookback(timePeriod, ERToTA(mAType));
		}
		
		/// <summary>
		/// Calculates the Macd for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Macd for.
		/// </param>
		/// <param name="fastPeriod">
		/// The fast period.
		/// </param>
		/// <param name="slowPeriod">
		/// The slow period.
		/// </param>
		/// <param name="signalPeriod">
		/// The signal period.
		/// </param>
		/// <returns>
		/// An <see cref="MacdResultSeries"/> representing the Macd series.
		/// </returns>
		public static MacdResultSeries Macd(DataSeries dataSeries, int fastPeriod, int slowPeriod, int signalPeriod)
		{
			ICacheableResultHost host = dataSeries;
			// The three periods are mixed in order, and swapping fast and slow gives a different
			// key.
			int hash = "Macd".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ fastPeriod;
				hash = (hash << 5) ^ (hash >> 27) ^ slowPeriod;
				hash = (hash << 5) ^ (hash >> 27) ^ signalPeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The MACD line, signal and histogram share one alignment, so all three buffers
				// have the input's length.
				double[] macd = new double[dataSeries.Count];
				double[] signal = new double[dataSeries.Count];
				double[] macHist = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Macd(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						fastPeriod,
						slowPeriod,
						signalPeriod,
						out beginIndex,
						out numResults,
						macd,
						signal,
						macHist);
				
				// The composite result holds the three arrays with a single beginIndex and
				// numResults.
				MacdResultSeries result = new MacdResultSeries(dataSeries, beginIndex, numResults, macd, signal, macHist);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as MacdResultSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Macd for a supplied data series.
		/// </summary>
		/// <param name="fastPeriod">
		/// The fast period.
		/// </param>
		/// <param name="slowPeriod">
		/// The slow period.
		/// </param>
		/// <param name="signalPeriod">
		/// The signal period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int MacdLookback(int fastPeriod, int slowPeriod, int signalPeriod)
		{
			return Core.MacdLookback(fastPeriod, slowPeriod, signalPeriod);
		}
		
		/// <summary>
		/// Calculates the MacdExt for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the MacdExt for.
		/// </param>
		/// <param name="fastPeriod">
		/// The fast period.
		/// </param>
		/// <param name="fastMAType">
		/// The fast M A type.
		/// </param>
		/// <param name="slowPeriod">
		/// The slow period.
		/// </param>
		/// <param name="slowMAType">
		/// The slow M A type.
		/// </param>
		/// <param name="signalPeriod">
		/// The signal period.
		/// </param>
		/// <param name="signalMAType">
		/// The signal M A type.
		/// </param>
		/// <returns>
		/// An <see cref="MacdExtResultSeries"/> representing the MacdExt series.
		/// </returns>
		public static MacdExtResultSeries MacdExt(DataSeries dataSeries, int fastPeriod, MovingAverageType fastMAType, int slowPeriod, MovingAverageType slowMAType, int signalPeriod, MovingAverageType signalMAType)
		{
			ICacheableResultHost host = dataSeries;
			// Each period is followed by its moving-average type, giving six mixed values in
			// parameter order.
			int hash = "MacdExt".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ fastPeriod;
				hash = (hash << 5) ^ (hash >> 27) ^ (int)fastMAType;
				hash = (hash << 5) ^ (hash >> 27) ^ slowPeriod;
				hash = (hash << 5) ^ (hash >> 27) ^ (int)slowMAType;
				hash = (hash << 5) ^ (hash >> 27) ^ signalPeriod;
				hash = (hash << 5) ^ (hash >> 27) ^ (int)signalMAType;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// These three outputs share one alignment.
				double[] macd = new double[dataSeries.Count];
				double[] signal = new double[dataSeries.Count];
				double[] macHist = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.MacdExt(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						fastPeriod,
						ERToTA(fastMAType),
						slowPeriod,
						ERToTA(slowMAType),
						signalPeriod,
						ERToTA(signalMAType),
						out beginIndex,
						out numResults,
						macd,
						signal,
						macHist);
				
				MacdExtResultSeries result = new MacdExtResultSeries(dataSeries, beginIndex, numResults, macd, signal, macHist);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as MacdExtResultSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the MacdExt for a supplied data series.
		/// </summary>
		/// <param name="fastPeriod">
		/// The fast period.
		/// </param>
		/// <param name="fastMAType">
		/// The fast M A type.
		/// </param>
		/// <param name="slowPeriod">
		/// The slow period.
		/// </param>
		/// <param name="slowMAType">
		/// The slow M A type.
		/// </param>
		/// <param name="signalPeriod">
		/// The signal period.
		/// </param>
		/// <param name="signalMAType">
		/// The signal M A type.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int MacdExtLookback(int fastPeriod, MovingAverageType fastMAType, int slowPeriod, MovingAverageType slowMAType, int signalPeriod, MovingAverageType signalMAType)
		{
			return Core.MacdExtLookback(fastPeriod, ERToTA(fastMAType), slowPeriod, ERToTA(slowMAType), signalPeriod, ERToTA(signalMAType));
		}
		
		/// <summary>
		/// Calculates the MacdFix for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the MacdFix for.
		/// </param>
		/// <param name="signalPeriod">
		/// The signal period.
		/// </param>
		/// <returns>
		/// An <see cref="MacdFixResultSeries"/> representing the MacdFix series.
		/// </returns>
		public static MacdFixResultSeries MacdFix(DataSeries dataSeries, int signalPeriod)
		{
			ICacheableResultHost host = dataSeries;
			// Only the signal period is a parameter; the library fixes the fast and slow periods
			// for this function.
			int hash = "MacdFix".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ signalPeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// These three outputs share one alignment.
				double[] macd = new double[dataSeries.Count];
				double[] signal = new double[dataSeries.Count];
				double[] macHist = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.MacdFix(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						signalPeriod,
						out beginIndex,
						out numResults,
						macd,
						signal,
						macHist);
				
				MacdFixResultSeries result = new MacdFixResultSeries(dataSeries, beginIndex, numResults, macd, signal, macHist);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as MacdFixResultSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the MacdFix for a supplied data series.
		/// </summary>
		/// <param name="signalPeriod">
		/// The signal period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int MacdFixLookback(int signalPeriod)
		{
			return Core.MacdFixLookback(signalPeriod);
		}
		
		/// <summary>
		/// Calculates the Mama for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Mama for.
		/// </param>
		/// <param name="fastLimit">
		/// The fast limit.
		/// </param>
		/// <param name="slowLimit">
		/// The slow limit.
		/// </param>
		/// <returns>
		/// An <see cref="MamaResultSeries"/> representing the Mama series.
		/// </returns>
		public static MamaResultSeries Mama(DataSeries dataSeries, double fastLimit, double slowLimit)
		{
			ICacheableResultHost host = dataSeries;
			// Both limits are doubles and enter the key as two 32-bit halves each.
			int hash = "Mama".GetHashCode();
			unchecked
			{
				// The high and low words of fastLimit are mixed before those of slowLimit.
				hash = (hash << 5) ^ (hash >> 27) ^ (int)(BitConverter.DoubleToInt64Bits(fastLimit) >> 32);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)BitConverter.DoubleToInt64Bits(fastLimit);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)(BitConverter.DoubleToInt64Bits(slowLimit) >> 32);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)BitConverter.DoubleToInt64Bits(slowLimit);
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The MAMA and FAMA lines share one alignment.
				double[] mama = new double[dataSeries.Count];
				double[] fama = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Mama(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						fastLimit,
						slowLimit,
						out beginIndex,
						out numResults,
						mama,
						fama);
				
				MamaResultSeries result = new MamaResultSeries(dataSeries, beginIndex, numResults, mama, fama);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as MamaResultSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Mama for a supplied data series.
		/// </summary>
		/// <param name="fastLimit">
		/// The fast limit.
		/// </param>
		/// <param name="slowLimit">
		/// The slow limit.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int MamaLookback(double fastLimit, double slowLimit)
		{
			return Core.MamaLookback(fastLimit, slowLimit);
		}
		
		/// <summary>
		/// Calculates the Acos for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Acos for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Acos.
		/// </returns>
		public static DataSeries Acos(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// The key is the name alone.
			int hash = "Acos".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Acos(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Acos", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Acos for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int AcosLookback()
		{
			return Core.AcosLookback();
		}
		
		/// <summary>
		/// Calculates the Ad for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the Ad for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="closeSeries">
		/// The close <see cref="DataSeries"/>.
		/// </param>
		/// <param name="volumeSeries">
		/// The volume <see cref="DataSeries"/>.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Ad.
		/// </returns>
		public static DataSeries Ad(DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, DataSeries volumeSeries)
		{
			ICacheableResultHost host = highSeries;
			// The accumulation line has no parameters, so the key is the name alone on the high
			// series.
			int hash = "Ad".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The running total starts at bar 0, so output covers every input bar.
				double[] currentArray = new double[highSeries.Count];
				
				// Four arrays are read over the high series' range, in high, low, close, volume
				// order.
				Core.RetCode retCode =
					Core.Ad(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						closeSeries.ToArray(),
						volumeSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "Ad", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Ad for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int AdLookback()
		{
			return Core.AdLookback();
		}
		
		/// <summary>
		/// Calculates the Add for two supplied data series.
		/// </summary>
		/// <param name="dataSeries0">
		/// The first <see cref="DataSeries"/> to calculate the Add for.
		/// </param>
		/// <param name="dataSeries1">
		/// The second <see cref="DataSeries"/> to calculate the Add for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Add.
		/// </returns>
		public static DataSeries Add(DataSeries dataSeries0, DataSeries dataSeries1)
		{
			ICacheableResultHost host = dataSeries0;
			// The first operand hosts the cache under the name alone, and that entry keeps one
			// result per second operand, told apart by reference.
			int hash = "Add".GetHashCode();
			ICacheableResult cacheableResult;
			ResultsBySeries results = ResultsBySeries.On(host, hash);
			if (!results.TryGetValue(dataSeries1, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				double[] currentArray = new double[dataSeries0.Count];
				
				Core.RetCode retCode =
					Core.Add(
						0,
						dataSeries0.Count - 1,
						dataSeries0.ToArray(),
						dataSeries1.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries0, "Add", currentArray, numResults, beginIndex);
				results.Add(dataSeries1, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Add for two supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int AddLookback()
		{
			return Core.AddLookback();
		}
		
		/// <summary>
		/// Calculates the AdOsc for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the AdOsc for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="closeSeries">
		/// The close <see cref="DataSeries"/>.
		/// </param>
		/// <param name="volumeSeries">
		/// The volume <see cref="DataSeries"/>.
		/// </param>
		/// <param name="fastPeriod">
		/// The fast period.
		/// </param>
		/// <param name="slowPeriod">
		/// The slow period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the AdOsc.
		/// </returns>
		public static DataSeries AdOsc(DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, DataSeries volumeSeries, int fastPeriod, int slowPeriod)
		{
			ICacheableResultHost host = highSeries;
			// The fast and slow periods are mixed in that order.
			int hash = "AdOsc".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ fastPeriod;
				hash = (hash << 5) ^ (hash >> 27) ^ slowPeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The lookback follows the slower average of the accumulation line.
				double[] currentArray = new double[highSeries.Count];
				
				Core.RetCode retCode =
					Core.AdOsc(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						closeSeries.ToArray(),
						volumeSeries.ToArray(),
						fastPeriod,
						slowPeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "AdOsc", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the AdOsc for a supplied data series.
		/// </summary>
		/// <param name="fastPeriod">
		/// The fast period.
		/// </param>
		/// <param name="slowPeriod">
		/// The slow period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int AdOscLookback(int fastPeriod, int slowPeriod)
		{
			return Core.AdOscLookback(fastPeriod, slowPeriod);
		}
		
		/// <summary>
		/// Calculates the Adx for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the Adx for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="closeSeries">
		/// The close <see cref="DataSeries"/>.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Adx.
		/// </returns>
		public static DataSeries Adx(DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, int timePeriod)
		{
			ICacheableResultHost host = highSeries;
			// Only timePeriod enters the key.
			int hash = "Adx".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// ADX smooths DX again, so its lookback is roughly twice the period.
				double[] currentArray = new double[highSeries.Count];
				
				Core.RetCode retCode =
					Core.Adx(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						closeSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "Adx", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Adx for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int AdxLookback(int timePeriod)
		{
			return Core.AdxLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the Adxr for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the Adxr for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="closeSeries">
		/// The close <see cref="DataSeries"/>.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Adxr.
		/// </returns>
		public static DataSeries Adxr(DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, int timePeriod)
		{
			ICacheableResultHost host = highSeries;
			// Only timePeriod enters the key.
			int hash = "Adxr".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Output starts later than Adx, because ADXR averages the ADX with an earlier ADX
				// value.
				double[] currentArray = new double[highSeries.Count];
				
				Core.RetCode retCode =
					Core.Adxr(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						closeSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "Adxr", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Adxr for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int AdxrLookback(int timePeriod)
		{
			return Core.AdxrLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the Apo for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Apo for.
		/// </param>
		/// <param name="fastPeriod">
		/// The fast period.
		/// </param>
		/// <param name="slowPeriod">
		/// The slow period.
		/// </param>
		/// <param name="mAType">
		/// The M A type.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Apo.
		/// </returns>
		public static DataSeries Apo(DataSeries dataSeries, int fastPeriod, int slowPeriod, MovingAverageType mAType)
		{
			ICacheableResultHost host = dataSeries;
			// The fast and slow periods and the type are mixed in that order.
			int hash = "Apo".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ fastPeriod;
				hash = (hash << 5) ^ (hash >> 27) ^ slowPeriod;
				hash = (hash << 5) ^ (hash >> 27) ^ (int)mAType;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The lookback follows the slower average.
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Apo(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						fastPeriod,
						slowPeriod,
						ERToTA(mAType),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Apo", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Apo for a supplied data series.
		/// </summary>
		/// <param name="fastPeriod">
		/// The fast period.
		/// </param>
		/// <param name="slowPeriod">
		/// The slow period.
		/// </param>
		/// <param name="mAType">
		/// The M A type.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int ApoLookback(int fastPeriod, int slowPeriod, MovingAverageType mAType)
		{
			return Core.ApoLookback(fastPeriod, slowPeriod, ERToTA(mAType));
		}
		
		/// <summary>
		/// Calculates the Aroon for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the Aroon for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="AroonResultSeries"/> representing the Aroon series.
		/// </returns>
		public static AroonResultSeries Aroon(DataSeries highSeries, DataSeries lowSeries, int timePeriod)
		{
			ICacheableResultHost host = highSeries;
			// The period is the only parameter.
			int hash = "Aroon".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The down line comes first, in the order the library writes its outputs.
				double[] aroonDown = new double[highSeries.Count];
				double[] aroonUp = new double[highSeries.Count];
				
				Core.RetCode retCode =
					Core.Aroon(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						aroonDown,
						aroonUp);
				
				// The down and up lines are passed in the same order the library filled them.
				AroonResultSeries result = new AroonResultSeries(highSeries, beginIndex, numResults, aroonDown, aroonUp);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as AroonResultSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Aroon for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int AroonLookback(int timePeriod)
		{
			return Core.AroonLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the AroonOsc for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the AroonOsc for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the AroonOsc.
		/// </returns>
		public static DataSeries AroonOsc(DataSeries highSeries, DataSeries lowSeries, int timePeriod)
		{
			ICacheableResultHost host = highSeries;
			// The period is the only parameter.
			int hash = "AroonOsc".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Output starts at bar timePeriod, because a window of timePeriod + 1 bars is
				// examined.
				double[] currentArray = new double[highSeries.Count];
				
				Core.RetCode retCode =
					Core.AroonOsc(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "AroonOsc", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the AroonOsc for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int AroonOscLookback(int timePeriod)
		{
			return Core.AroonOscLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the Asin for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Asin for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Asin.
		/// </returns>
		public static DataSeries Asin(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// The key is the name alone.
			int hash = "Asin".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Asin(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Asin", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Asin for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int AsinLookback()
		{
			return Core.AsinLookback();
		}
		
		/// <summary>
		/// Calculates the Atan for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Atan for.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Atan.
		/// </returns>
		public static DataSeries Atan(DataSeries dataSeries)
		{
			ICacheableResultHost host = dataSeries;
			// The key is the name alone.
			int hash = "Atan".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				double[] currentArray = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Atan(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries, "Atan", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Atan for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int AtanLookback()
		{
			return Core.AtanLookback();
		}
		
		/// <summary>
		/// Calculates the Atr for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the Atr for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="closeSeries">
		/// The close <see cref="DataSeries"/>.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Atr.
		/// </returns>
		public static DataSeries Atr(DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, int timePeriod)
		{
			ICacheableResultHost host = highSeries;
			// Only timePeriod enters the key.
			int hash = "Atr".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Output starts at bar timePeriod, because true range needs the previous close
				// before smoothing.
				double[] currentArray = new double[highSeries.Count];
				
				Core.RetCode retCode =
					Core.Atr(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						closeSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "Atr", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Atr for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int AtrLookback(int timePeriod)
		{
			return Core.AtrLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the AvgPrice for a supplied data series.
		/// </summary>
		/// <param name="openSeries">
		/// The open <see cref="DataSeries"/> to calculate the AvgPrice for.
		/// </param>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/>.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="closeSeries">
		/// The close <see cref="DataSeries"/>.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the AvgPrice.
		/// </returns>
		public static DataSeries AvgPrice(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
		{
			// The open series hosts the cache here, not the high series, because open is the first
			// argument.
			ICacheableResultHost host = openSeries;
			int hash = "AvgPrice".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// This is a per-bar average of four prices, so no leading bars are lost.
				double[] currentArray = new double[openSeries.Count];
				
				// All four arrays are read over the open series' range.
				Core.RetCode retCode =
					Core.AvgPrice(
						0,
						openSeries.Count - 1,
						openSeries.ToArray(),
						highSeries.ToArray(),
						lowSeries.ToArray(),
						closeSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(openSeries, "AvgPrice", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the AvgPrice for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int AvgPriceLookback()
		{
			return Core.AvgPriceLookback();
		}
		
		/// <summary>
		/// Calculates the Bbands for a supplied data series.
		/// </summary>
		/// <param name="dataSeries">
		/// The <see cref="DataSeries"/> to calculate the Bbands for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <param name="nbDevUp">
		/// The N Dev up.
		/// </param>
		/// <param name="nbDevDn">
		/// The N Dev dn.
		/// </param>
		/// <param name="mAType">
		/// The M A type.
		/// </param>
		/// <returns>
		/// An <see cref="BbandsResultSeries"/> representing the Bbands series.
		/// </returns>
		public static BbandsResultSeries Bbands(DataSeries dataSeries, int timePeriod, double nbDevUp, double nbDevDn, MovingAverageType mAType)
		{
			ICacheableResultHost host = dataSeries;
			// The key mixes the period, both halves of each deviation multiplier, and the type, in
			// that order.
			int hash = "Bbands".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
				// The upper multiplier's high and low words go in before the lower multiplier's.
				hash = (hash << 5) ^ (hash >> 27) ^ (int)(BitConverter.DoubleToInt64Bits(nbDevUp) >> 32);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)BitConverter.DoubleToInt64Bits(nbDevUp);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)(BitConverter.DoubleToInt64Bits(nbDevDn) >> 32);
				hash = (hash << 5) ^ (hash >> 27) ^ (int)BitConverter.DoubleToInt64Bits(nbDevDn);
				// The type goes in last, as its enum integer value.
				hash = (hash << 5) ^ (hash >> 27) ^ (int)mAType;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// The upper, middle and lower bands share one alignment.
				double[] upperBand = new double[dataSeries.Count];
				double[] middleBand = new double[dataSeries.Count];
				double[] lowerBand = new double[dataSeries.Count];
				
				Core.RetCode retCode =
					Core.Bbands(
						0,
						dataSeries.Count - 1,
						dataSeries.ToArray(),
						timePeriod,
						nbDevUp,
						nbDevDn,
						ERToTA(mAType),
						out beginIndex,
						out numResults,
						upperBand,
						middleBand,
						lowerBand);
				
				// The bands are passed in the order the library filled them.
				BbandsResultSeries result = new BbandsResultSeries(dataSeries, beginIndex, numResults, upperBand, middleBand, lowerBand);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as BbandsResultSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Bbands for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <param name="nbDevUp">
		/// The N Dev up.
		/// </param>
		/// <param name="nbDevDn">
		/// The N Dev dn.
		/// </param>
		/// <param name="mAType">
		/// The M A type.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int BbandsLookback(int timePeriod, double nbDevUp, double nbDevDn, MovingAverageType mAType)
		{
			return Core.BbandsLookback(timePeriod, nbDevUp, nbDevDn, ERToTA(mAType));
		}
		
		/// <summary>
		/// Calculates the Beta for two data series.
		/// </summary>
		/// <param name="dataSeries0">
		/// The first <see cref="DataSeries"/> to calculate the Beta for.
		/// </param>
		/// <param name="dataSeries1">
		/// The second <see cref="DataSeries"/> to calculate the Beta for.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Beta.
		/// </returns>
		public static DataSeries Beta(DataSeries dataSeries0, DataSeries dataSeries1, int timePeriod)
		{
			ICacheableResultHost host = dataSeries0;
			// The first series hosts the cache, with only timePeriod in the key, and that entry
			// keeps one result per second series, told apart by reference.
			int hash = "Beta".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			ResultsBySeries results = ResultsBySeries.On(host, hash);
			if (!results.TryGetValue(dataSeries1, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Beta works on bar-to-bar changes, so its lookback equals timePeriod.
				double[] currentArray = new double[dataSeries0.Count];
				
				Core.RetCode retCode =
					Core.Beta(
						0,
						dataSeries0.Count - 1,
						dataSeries0.ToArray(),
						dataSeries1.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(dataSeries0, "Beta", currentArray, numResults, beginIndex);
				results.Add(dataSeries1, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Beta for two data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int BetaLookback(int timePeriod)
		{
			return Core.BetaLookback(timePeriod);
		}
		
		/// <summary>
		/// Calculates the Bop for a supplied data series.
		/// </summary>
		/// <param name="openSeries">
		/// The open <see cref="DataSeries"/> to calculate the Bop for.
		/// </param>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/>.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="closeSeries">
		/// The close <see cref="DataSeries"/>.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Bop.
		/// </returns>
		public static DataSeries Bop(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
		{
			ICacheableResultHost host = openSeries;
			// The open series hosts the cache, and the key is the name alone.
			int hash = "Bop".GetHashCode();
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// This is a per-bar ratio, so every input bar has an output.
				double[] currentArray = new double[openSeries.Count];
				
				Core.RetCode retCode =
					Core.Bop(
						0,
						openSeries.Count - 1,
						openSeries.ToArray(),
						highSeries.ToArray(),
						lowSeries.ToArray(),
						closeSeries.ToArray(),
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(openSeries, "Bop", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Bop for a supplied data series.
		/// </summary>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int BopLookback()
		{
			return Core.BopLookback();
		}
		
		/// <summary>
		/// Calculates the Cci for a supplied data series.
		/// </summary>
		/// <param name="highSeries">
		/// The high <see cref="DataSeries"/> to calculate the Cci for.
		/// </param>
		/// <param name="lowSeries">
		/// The low <see cref="DataSeries"/>.
		/// </param>
		/// <param name="closeSeries">
		/// The close <see cref="DataSeries"/>.
		/// </param>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// A new <see cref="DataSeries"/> representing the Cci.
		/// </returns>
		public static DataSeries Cci(DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, int timePeriod)
		{
			ICacheableResultHost host = highSeries;
			// Only timePeriod enters the key.
			int hash = "Cci".GetHashCode();
			unchecked
			{
				hash = (hash << 5) ^ (hash >> 27) ^ timePeriod;
			}
			ICacheableResult cacheableResult;
			if (!host.TryGetStudyResult(hash, out cacheableResult))
			{
				int beginIndex;
				int numResults;
				
				// Output starts at bar timePeriod - 1, once a full typical-price window exists.
				double[] currentArray = new double[highSeries.Count];
				
				Core.RetCode retCode =
					Core.Cci(
						0,
						highSeries.Count - 1,
						highSeries.ToArray(),
						lowSeries.ToArray(),
						closeSeries.ToArray(),
						timePeriod,
						out beginIndex,
						out numResults,
						currentArray);
				
				DataSeries result = new DataSeries(highSeries, "Cci", currentArray, numResults, beginIndex);
				host.SetStudyResult(hash, result);
				cacheableResult = result;
			}
			return cacheableResult as DataSeries;
		}
		
		/// <summary>
		/// Returns the lookback period for the Cci for a supplied data series.
		/// </summary>
		/// <param name="timePeriod">
		/// The time period.
		/// </param>
		/// <returns>
		/// An <see cref="int"/> representing the lookback period.
		/// </returns>
		public static int CciLookback(int timePeriod)
		{
			return Core.CciLookback(timePeriod);
		}    }
}
