/*
 * Converts the program's moving-average enum to the TA library's type, and turns a study name plus
 * its parameter values into an integer key using one of two different bit-mixing schemes.
 */
using TicTacTec.TA.Library;

namespace JalveVel.Edge.TechnicalAnalysis
{
	using Core = TicTacTec.TA.Library.Core;
	/// <summary>Base class for indicator functions.  Maps moving average types to the TA library and builds
	/// hash keys for studies.</summary>
	public class FunctionsBase
	{
		protected static Core.MAType ERToTA(MovingAverageType movingAverage)
		{
			// Any value not listed below falls back to Ema.
			Core.MAType result = Core.MAType.Ema;
			switch (movingAverage)
			{
				case MovingAverageType.SMA: result = Core.MAType.Sma; break;
				case MovingAverageType.EMA: result = Core.MAType.Ema; break;
				case MovingAverageType.WMA: result = Core.MAType.Wma; break;
				case MovingAverageType.DEMA: result = Core.MAType.Dema; break;
				case MovingAverageType.TEMA: result = Core.MAType.Tema; break;
				case MovingAverageType.TRIMA: result = Core.MAType.Trima; break;
				case MovingAverageType.KAMA: result = Core.MAType.Kama; break;
				case MovingAverageType.MAMA: result = Core.MAType.Mama; break;
				case MovingAverageType.T3: result = Core.MAType.T3; break;
			}
			return result;
		}

		protected static int getStudyHashKeyB(string studyName, params object[] args)
		{
			int result = studyName.GetHashCode();
			for (int i = 0; i < args.Length; ++i)
				result = (result << 5) ^ (result >> (32 - 5)) ^ args[i].GetHashCode();
			return result;
		}

		protected static int getStudyHashKeyA(string studyName, params object[] args)
		{
			int result = studyName.GetHashCode();
			for (int i = 0; i < args.Length; ++i)
			{
				// Adds each argument's hash, then mixes by shift-add and shift-XOR; overflow wraps
				// in the default unchecked context.
				result += args[i].GetHashCode();
				result += (result << 10);
				result ^= (result >> 6);
			}
			// Final mixing runs once after the loop, even with no arguments.
			result += (result << 3);
			result ^= (result >> 11);
			result += (result << 15);
			return result;
		}
	}
}
