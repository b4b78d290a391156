/*
 * Wraps TA-Lib candlestick pattern recognizers so that each takes open, high, low and close
 * DataSeries and returns a DataSeries of per-bar integer results. A pattern method first looks for
 * a stored result on the open series, cast to ICacheableResultHost, under an int key. On a miss it
 * runs the library over bars 0 to Count - 1, wraps the output, count and first index in a new
 * DataSeries built with the open series as its first argument, and stores that under the same key.
 * Keys hash the library function's name, with the penetration's bits mixed in where a method takes
 * one. The Lookback methods forward to the library's lookback functions.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using TicTacTec.TA.Library;

namespace JalveVel.Edge.TechnicalAnalysis
{
    public class CandleFunctions : FunctionsBase
    {

        /// <summary>
        /// Returns the CdlInvertedHammer result for these bars. A later call with the same open
        /// series gets the stored result back without running the library again. High, low and
        /// close take no part in the key, so they are not compared on a hit.
        /// </summary>
        public static DataSeries InvertedHammer(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            // The cast throws InvalidCastException if the open series does not implement
            // ICacheableResultHost, and a null open series fails here with NullReferenceException
            // before any library call. On a hit, the as cast yields null rather than throwing when
            // the object stored under this key is not a DataSeries.
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlInvertedHammer".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            // Both are set by the library: beginIndex is the first input bar that has a result,
            // and count is how many results were written.
            int beginIndex, count;
            // The array is sized to the whole open series, so the library always has room. A new
            // int array starts as zeros and the library fills only the first count slots, so the
            // trailing slots stay 0. Example: 100 bars with a lookback of 2 give beginIndex 2 and
            // count 98, so output[0] belongs to bar 2, and output[98] and output[99] remain 0.
            int[] output = new int[openSeries.Count];

            // The range is the whole open series, 0 to Count - 1. High, low and close are read at
            // the same indexes, so each must hold at least Count bars or the library indexes past
            // their end. With an empty open series the end index becomes -1, below the start index
            // of 0.
            var retCode = TicTacTec.TA.Library.Core.CdlInvertedHammer(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            // Count and beginIndex go along with the array because output slot 0 belongs to input
            // bar beginIndex, not to bar 0.
            DataSeries tempResult = new DataSeries(openSeries, "CdlInvertedHammer", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlInvertedHammer".GetHashCode(), tempResult);
            // Returns the same instance that was just handed to the host for storage.
            return tempResult;
        }

        /// <summary>
        /// Runs CdlKicking over every bar of the open series. Its key is separate from the one
        /// KickingByLength uses, so the two lookups do not share an entry unless the two name
        /// hashes happen to collide.
        /// </summary>
        public static DataSeries Kicking(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlKicking".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlKicking(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlKicking", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlKicking".GetHashCode(), tempResult);
            return tempResult;
        }

        /// <summary>
        /// Runs CdlKickingByLength. There is no extra parameter, so the key is just the name hash
        /// and one result per open series is kept.
        /// </summary>
        public static DataSeries KickingByLength(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlKickingByLength".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            // Only the open series sets the end index, so a high, low or close series longer than
            // the open series has its extra bars ignored.
            var retCode = TicTacTec.TA.Library.Core.CdlKickingByLength(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlKickingByLength", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlKickingByLength".GetHashCode(), tempResult);
            return tempResult;
        }

        /// <summary>
        /// Runs CdlLadderBottom. On a miss, each of the four series is turned into an array before
        /// the call, so a miss costs work in proportion to the input lengths, while a hit touches
        /// none of the inputs.
        /// </summary>
        public static DataSeries LadderBottom(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlLadderBottom".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlLadderBottom(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlLadderBottom", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlLadderBottom".GetHashCode(), tempResult);
            return tempResult;
        }

        /// <summary>
        /// Runs CdlLongLeggedDoji. The key string and the label given to the new DataSeries are the
        /// same text. The lookup key must match the store key, or every call recomputes.
        /// </summary>
        public static DataSeries LongLeggedDoji(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlLongLeggedDoji".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlLongLeggedDoji(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlLongLeggedDoji", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlLongLeggedDoji".GetHashCode(), tempResult);
            return tempResult;
        }

        /// <summary>
        /// Runs CdlLongLine over the full range. Results begin only at the library's beginIndex,
        /// and LongLineLookback reports that offset in advance without needing any data.
        /// </summary>
        public static DataSeries LongLine(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlLongLine".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlLongLine(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlLongLine", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlLongLine".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlMarubozu. Its key differs from the one ClosingMarubozu uses, so the two results
        /// are looked up under separate keys on the same open series.
        /// </summary>
        public static DataSeries Marubozu(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlMarubozu".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlMarubozu(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlMarubozu", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlMarubozu".GetHashCode(), tempResult);
            return tempResult;
        }

        /// <summary>
        /// Runs CdlMatchingLow. The open series both supplies the bar count that sets the end index
        /// and hosts the cache, so the other three series are read only on a miss.
        /// </summary>
        public static DataSeries MatchingLow(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlMatchingLow".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlMatchingLow(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlMatchingLow", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlMatchingLow".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlMatHold with a caller-chosen penetration. Each distinct penetration bit pattern
        /// gets its own key on the open series, so calls with different penetrations do not share a
        /// stored result.
        /// </summary>
        public static DataSeries MatHold(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, double penetration)
        {
            // The unchecked block lets the (int) casts keep just the low 32 bits of a long. The
            // high-half cast always fits, because a long shifted right by 32 lies in int range.
            // The low-half cast of 0.5's bits exceeds int range, though, and would throw
            // OverflowException under checked arithmetic.
            unchecked
            {
                // The key starts from the hash of the library function's name, so MatHold keys
                // differ from those of other patterns given the same penetration.
                int hashCode = "CdlMatHold".GetHashCode();
                // The penetration's bit pattern is taken as a long, so fractional values stay
                // distinct. This step mixes the name hash and folds in the upper 32 bits of that
                // long. Example: penetrations 0.5 and 0.3 have different bit patterns, so they
                // give different keys.
                hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)((System.BitConverter.DoubleToInt64Bits(penetration)) >> 32));
                // This step folds in the low 32 bits of that bit pattern, and the final XOR adds
                // them to the mixed name hash.
                hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)(System.BitConverter.DoubleToInt64Bits(penetration)));
                // This lookup must use exactly the key built above. On a hit the method returns
                // before any arrays are made.
                if (((ICacheableResultHost)openSeries).TryGetStudyResult(hashCode, out ICacheableResult result) == true)
                    return result as DataSeries;
            }
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            // The end index comes from the open series alone, so high, low and close must each
            // hold at least Count bars. Penetration reaches the library as given; the cache key
            // uses its bit pattern.
            var retCode = TicTacTec.TA.Library.Core.CdlMatHold(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), penetration, out beginIndex, out count, output);
            // The label stays the bare name CdlMatHold, without the penetration, while the cache
            // key carries it.
            DataSeries tempResult = new DataSeries(openSeries, "CdlMatHold", output, count, beginIndex);
            // because this has parameters, it has to be hashed...
            {
                // The store key is rebuilt with the same three steps as the lookup key. If either
                // copy changes on its own, stores and lookups use different keys and the cache
                // never hits.
                unchecked
                {
                    int hashCode = "CdlMatHold".GetHashCode();
                    // Worked example with a name hash of 1 and penetration 0.5, whose bits are
                    // 0x3FE0000000000000. This step gives 32 ^ 0 ^ 0x3FE00000 = 0x3FE00020. The
                    // next step shifts that left to 0xFC000400, XORs in 7 from the right shift and
                    // then 0 from the low half, and ends at 0xFC000407, a negative int.
                    hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)((System.BitConverter.DoubleToInt64Bits(penetration)) >> 32));
                    hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)(System.BitConverter.DoubleToInt64Bits(penetration)));
                    ((ICacheableResultHost)openSeries).SetStudyResult(hashCode, tempResult);
                }
            }
            // A result computed with one penetration is returned here, and later found only by a
            // call that passes the same bit pattern.
            return tempResult;
        }
        /// <summary>
        /// Runs CdlMorningDojiStar with the given penetration and caches per penetration bit
        /// pattern. MorningStar uses a different name in its key, so equal penetrations do not make
        /// the two patterns share an entry.
        /// </summary>
        public static DataSeries MorningDojiStar(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, double penetration)
        {

            unchecked
            {
                int hashCode = "CdlMorningDojiStar".GetHashCode();
                // Because >> on a negative int is arithmetic, a negative name hash shifts in ones
                // from the left. The step is a bit mix, not a 5-bit rotation.
                hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)((System.BitConverter.DoubleToInt64Bits(penetration)) >> 32));
                // Positive and negative zero compare equal as doubles but have different bit
                // patterns. Penetrations 0.0 and -0.0 therefore produce different keys and are
                // computed and cached separately.
                hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)(System.BitConverter.DoubleToInt64Bits(penetration)));
                // hashCode and result live only inside this unchecked block, so the store step
                // below declares a fresh hashCode of its own.
                if (((ICacheableResultHost)openSeries).TryGetStudyResult(hashCode, out ICacheableResult result) == true)
                    return result as DataSeries;
            }
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            // The library receives the penetration as passed, and its result depends on that
            // value, which is why the key includes it.
            var retCode = TicTacTec.TA.Library.Core.CdlMorningDojiStar(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), penetration, out beginIndex, out count, output);
            // The label carries only the pattern name. Two results with different penetrations get
            // the same label and are told apart only by their keys.
            DataSeries tempResult = new DataSeries(openSeries, "CdlMorningDojiStar", output, count, beginIndex);
            // because this has parameters, it has to be hashed...
            {
                // The key is recomputed rather than reused, because the earlier variable went out
                // of scope with its block. Both computations give the same value for the same name
                // and penetration within one process, so they agree.
                unchecked
                {
                    int hashCode = "CdlMorningDojiStar".GetHashCode();
                    hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)((System.BitConverter.DoubleToInt64Bits(penetration)) >> 32));
                    hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)(System.BitConverter.DoubleToInt64Bits(penetration)));
                    ((ICacheableResultHost)openSeries).SetStudyResult(hashCode, tempResult);
                }
            }
            return tempResult;
        }
        /// <summary>
        /// Runs CdlMorningStar with the given penetration. Calls with penetrations 1.0 and 0.5 get
        /// different keys, because the high halves of their bits, 0x3FF00000 and 0x3FE00000,
        /// differ.
        /// </summary>
        public static DataSeries MorningStar(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, double penetration)
        {
            unchecked
            {
                int hashCode = "CdlMorningStar".GetHashCode();
                hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)((System.BitConverter.DoubleToInt64Bits(penetration)) >> 32));
                // The low half matters for values such as 0.1, whose bits fill both halves. Values
                // such as 0.5 and 1.0 have a zero low half, so for them this step adds only the
                // shift mixing.
                hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)(System.BitConverter.DoubleToInt64Bits(penetration)));
                if (((ICacheableResultHost)openSeries).TryGetStudyResult(hashCode, out ICacheableResult result) == true)
                    return result as DataSeries;
            }
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            // This point is reached only on a miss. The same penetration then goes to the library
            // and, below, into the stored key.
            var retCode = TicTacTec.TA.Library.Core.CdlMorningStar(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), penetration, out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlMorningStar", output, count, beginIndex);
            // because this has parameters, it has to be hashed...
            {
                unchecked
                {
                    // This copy of the key steps must stay in step with the lookup copy near the
                    // top of the method. Otherwise MorningStar results are stored where no lookup
                    // finds them.
                    int hashCode = "CdlMorningStar".GetHashCode();
                    hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)((System.BitConverter.DoubleToInt64Bits(penetration)) >> 32));
                    hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)(System.BitConverter.DoubleToInt64Bits(penetration)));
                    ((ICacheableResultHost)openSeries).SetStudyResult(hashCode, tempResult);
                }
            }
            return tempResult;
        }
        /// <summary>
        /// Runs CdlOnNeck. With fewer bars than its lookback needs, the library reports a count of
        /// 0, and that 0 is what the new DataSeries receives.
        /// </summary>
        public static DataSeries OnNeck(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlOnNeck".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlOnNeck(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlOnNeck", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlOnNeck".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlPiercing over bars 0 to Count - 1. The requested start index is 0, and the
        /// library moves the first result forward to beginIndex, past the bars its lookback needs.
        /// </summary>
        public static DataSeries Piercing(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlPiercing".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlPiercing(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlPiercing", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlPiercing".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlRickshawMan. The result is stored even when count is 0, so a later call with the
        /// same open series gets that empty result back without running the library again.
        /// </summary>
        public static DataSeries RickshawMan(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlRickshawMan".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlRickshawMan(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlRickshawMan", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlRickshawMan".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlRiseFall3Methods. The key and label use the library's spelling with the digit 3,
        /// not the method's name, so renaming the method must leave that string alone to keep
        /// finding stored entries.
        /// </summary>
        public static DataSeries RiseFallThreeMethods(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlRiseFall3Methods".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlRiseFall3Methods(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlRiseFall3Methods", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlRiseFall3Methods".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlSeperatingLines. The key string, the library method and this method share one
        /// spelling, and the string must keep it for lookups and stores to match.
        /// </summary>
        public static DataSeries SeperatingLines(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlSeperatingLines".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlSeperatingLines(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlSeperatingLines", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlSeperatingLines".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlShootingStar. As in every pattern method here, the cache lookup comes first, so
        /// no array work is done when a result is already stored.
        /// </summary>
        public static DataSeries ShootingStar(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlShootingStar".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlShootingStar(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlShootingStar", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlShootingStar".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlShortLine. The output has one slot per open bar, which is at least as many
        /// results as the library can write for the range 0 to Count - 1.
        /// </summary>
        public static DataSeries ShortLine(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlShortLine".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlShortLine(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlShortLine", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlShortLine".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlSpinningTop. A hit whose stored object is not a DataSeries comes back as null
        /// through the as cast, not as a fresh computation.
        /// </summary>
        public static DataSeries SpinningTop(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlSpinningTop".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlSpinningTop(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlSpinningTop", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlSpinningTop".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlStalledPattern. Lookup and store both go through the open series, and nothing in
        /// this class removes an entry.
        /// </summary>
        public static DataSeries StalledPattern(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlStalledPattern".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlStalledPattern(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlStalledPattern", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlStalledPattern".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlStickSandwhich, keyed by that exact string. The library method name and the key
        /// are spelled alike.
        /// </summary>
        public static DataSeries StickSandwhich(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlStickSandwhich".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlStickSandwhich(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlStickSandwhich", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlStickSandwhich".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlTakuri. Hammer, HangingMan and Takuri each use their own name key, so their
        /// stored results are kept apart even when computed from the same bars.
        /// </summary>
        public static DataSeries Takuri(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlTakuri".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlTakuri(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlTakuri", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlTakuri".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlTasukiGap. All four inputs are indexed together, so index i in open, high, low
        /// and close must describe the same bar.
        /// </summary>
        public static DataSeries TasukiGap(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlTasukiGap".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlTasukiGap(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlTasukiGap", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlTasukiGap".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlThrusting. The new DataSeries gets the open series as its first argument,
        /// whichever of the four inputs holds the most bars.
        /// </summary>
        public static DataSeries Thrusting(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlThrusting".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlThrusting(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            // The library has written results only into output[0] through output[count - 1]; the
            // rest of the array is still zero.
            DataSeries tempResult = new DataSeries(openSeries, "CdlThrusting", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlThrusting".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlTristar with no parameters, so one cached result per open series covers every
        /// call.
        /// </summary>
        public static DataSeries Tristar(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlTristar".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlTristar(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlTristar", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlTristar".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlUnique3River. The cache key uses the digit spelling of the library function, not
        /// the word Three from the method name.
        /// </summary>
        public static DataSeries UniqueThreeRiver(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlUnique3River".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlUnique3River(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlUnique3River", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlUnique3River".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlUpsideGap2Crows. The key follows the library's digit spelling, so
        /// UpsideGapTwoCrows and the string it hashes differ in text.
        /// </summary>
        public static DataSeries UpsideGapTwoCrows(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlUpsideGap2Crows".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlUpsideGap2Crows(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlUpsideGap2Crows", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlUpsideGap2Crows".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlXSideGap3Methods. The key string matches the library name, and a change to one
        /// of the three copies in this method would split lookups from stores or change the label.
        /// </summary>
        public static DataSeries XSideGapThreeMethods(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlXSideGap3Methods".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlXSideGap3Methods(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlXSideGap3Methods", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlXSideGap3Methods".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs Cdl3StarsInSouth. The key begins with Cdl3 rather than following the method name
        /// ThreeStarsInSouth.
        /// </summary>
        public static DataSeries ThreeStarsInSouth(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("Cdl3StarsInSouth".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.Cdl3StarsInSouth(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "Cdl3StarsInSouth", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("Cdl3StarsInSouth".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs Cdl3WhiteSoldiers. It is cached under that string's hash on the open series,
        /// separately from the crow patterns.
        /// </summary>
        public static DataSeries ThreeWhiteSoldiers(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("Cdl3WhiteSoldiers".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.Cdl3WhiteSoldiers(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "Cdl3WhiteSoldiers", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("Cdl3WhiteSoldiers".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlAbandonedBaby with the given penetration. The key mixes the name hash with both
        /// 32-bit halves of the penetration's bits, so every change in the double, even in its last
        /// bit, alters at least one half that enters the key.
        /// </summary>
        public static DataSeries AbandonedBaby(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, double penetration)
        {

            unchecked
            {
                int hashCode = "CdlAbandonedBaby".GetHashCode();
                hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)((System.BitConverter.DoubleToInt64Bits(penetration)) >> 32));
                hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)(System.BitConverter.DoubleToInt64Bits(penetration)));
                // A hit skips the library and the array conversion entirely, whatever lookback the
                // penetration would give.
                if (((ICacheableResultHost)openSeries).TryGetStudyResult(hashCode, out ICacheableResult result) == true)
                    return result as DataSeries;
            }
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            // The penetration is the argument placed between the four price arrays and the out
            // parameters, matching the order the library method expects.
            var retCode = TicTacTec.TA.Library.Core.CdlAbandonedBaby(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), penetration, out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlAbandonedBaby", output, count, beginIndex);
            // because this has parameters, it has to be hashed...
            {
                unchecked
                {
                    int hashCode = "CdlAbandonedBaby".GetHashCode();
                    hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)((System.BitConverter.DoubleToInt64Bits(penetration)) >> 32));
                    // This final mixing step must match the one above the lookup, or AbandonedBaby
                    // results computed here are never found again.
                    hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)(System.BitConverter.DoubleToInt64Bits(penetration)));
                    ((ICacheableResultHost)openSeries).SetStudyResult(hashCode, tempResult);
                }
            }
            return tempResult;
        }
        /// <summary>
        /// Runs CdlAdvanceBlock. The key is the name hash alone, so each open series holds at most
        /// one AdvanceBlock entry.
        /// </summary>
        public static DataSeries AdvanceBlock(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlAdvanceBlock".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlAdvanceBlock(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlAdvanceBlock", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlAdvanceBlock".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlBeltHold. The cache check happens before output is allocated, so a hit allocates
        /// nothing.
        /// </summary>
        public static DataSeries BeltHold(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlBeltHold".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlBeltHold(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlBeltHold", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlBeltHold".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlBreakaway over every bar. A short series still yields a stored DataSeries, with
        /// whatever count the library reports.
        /// </summary>
        public static DataSeries Breakaway(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlBreakaway".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlBreakaway(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlBreakaway", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlBreakaway".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlClosingMarubozu. It is keyed apart from Marubozu, so both may be requested for
        /// the same open series without one answering for the other.
        /// </summary>
        public static DataSeries ClosingMarubozu(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlClosingMarubozu".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlClosingMarubozu(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlClosingMarubozu", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlClosingMarubozu".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlConcealBabysWall. Its lookup, store and label all use the same string.
        /// </summary>
        public static DataSeries ConcealBabysWall(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlConcealBabysWall".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlConcealBabysWall(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlConcealBabysWall", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlConcealBabysWall".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlCounterAttack. Passing high, low or close series shorter than the open series
        /// makes the library read past their ends on a miss.
        /// </summary>
        public static DataSeries CounterAttack(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlCounterAttack".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlCounterAttack(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlCounterAttack", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlCounterAttack".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlDarkCloudCover with the given penetration. Results for each penetration bit
        /// pattern are stored separately on the open series, so a sweep over many penetrations
        /// leaves one entry per value.
        /// </summary>
        public static DataSeries DarkCloudCover(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, double penetration)
        {

            unchecked
            {
                int hashCode = "CdlDarkCloudCover".GetHashCode();
                // The first step folds in the high half: sign, exponent and top of the mantissa.
                // Penetrations differing only in magnitude range change it.
                hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)((System.BitConverter.DoubleToInt64Bits(penetration)) >> 32));
                // The second step folds in the low half, where nearby values such as 0.5 and its
                // next representable double differ.
                hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)(System.BitConverter.DoubleToInt64Bits(penetration)));
                if (((ICacheableResultHost)openSeries).TryGetStudyResult(hashCode, out ICacheableResult result) == true)
                    return result as DataSeries;
            }
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            // Reached only when no entry exists for this name and penetration on the open series.
            var retCode = TicTacTec.TA.Library.Core.CdlDarkCloudCover(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), penetration, out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlDarkCloudCover", output, count, beginIndex);
            // because this has parameters, it has to be hashed...
            {
                unchecked
                {
                    // This copy repeats the lookup key. The name string here must match the one
                    // above, or the store goes under a key that the lookup never uses.
                    int hashCode = "CdlDarkCloudCover".GetHashCode();
                    hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)((System.BitConverter.DoubleToInt64Bits(penetration)) >> 32));
                    hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)(System.BitConverter.DoubleToInt64Bits(penetration)));
                    ((ICacheableResultHost)openSeries).SetStudyResult(hashCode, tempResult);
                }
            }
            return tempResult;
        }
        /// <summary>
        /// Runs CdlDoji. Its key is distinct from the DojiStar, DragonflyDoji, GravestoneDoji and
        /// LongLeggedDoji keys.
        /// </summary>
        public static DataSeries Doji(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlDoji".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlDoji(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlDoji", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlDoji".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlDojiStar. It needs no parameter, so the key is fixed for the process.
        /// </summary>
        public static DataSeries DojiStar(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlDojiStar".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlDojiStar(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlDojiStar", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlDojiStar".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlDragonflyDoji. The lookup key and the stored label are the same string.
        /// </summary>
        public static DataSeries DragonflyDoji(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlDragonflyDoji".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlDragonflyDoji(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlDragonflyDoji", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlDragonflyDoji".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlEngulfing. The output slot for input bar beginIndex + k is output[k].
        /// </summary>
        public static DataSeries Engulfing(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlEngulfing".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlEngulfing(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlEngulfing", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlEngulfing".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlEveningDojiStar with the given penetration. It shares the key steps of
        /// EveningStar but starts from a different name hash.
        /// </summary>
        public static DataSeries EveningDojiStar(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, double penetration)
        {

            unchecked
            {
                // The name string must stay identical to the one used in the store block further
                // down.
                int hashCode = "CdlEveningDojiStar".GetHashCode();
                hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)((System.BitConverter.DoubleToInt64Bits(penetration)) >> 32));
                hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)(System.BitConverter.DoubleToInt64Bits(penetration)));
                // On a hit, this return comes before the beginIndex and count locals are ever
                // declared.
                if (((ICacheableResultHost)openSeries).TryGetStudyResult(hashCode, out ICacheableResult result) == true)
                    return result as DataSeries;
            }
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            // The end index again comes from the open series alone.
            var retCode = TicTacTec.TA.Library.Core.CdlEveningDojiStar(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), penetration, out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlEveningDojiStar", output, count, beginIndex);
            // because this has parameters, it has to be hashed...
            {
                unchecked
                {
                    // Must hash the same text as the lookup block above, or EveningDojiStar
                    // results are stored where no lookup looks.
                    int hashCode = "CdlEveningDojiStar".GetHashCode();
                    hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)((System.BitConverter.DoubleToInt64Bits(penetration)) >> 32));
                    hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)(System.BitConverter.DoubleToInt64Bits(penetration)));
                    ((ICacheableResultHost)openSeries).SetStudyResult(hashCode, tempResult);
                }
            }
            return tempResult;
        }
        /// <summary>
        /// Runs CdlEveningStar with the given penetration. A penetration of 0.5 and one of 0.3
        /// produce two entries on the same open series.
        /// </summary>
        public static DataSeries EveningStar(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries, double penetration)
        {
            unchecked
            {
                int hashCode = "CdlEveningStar".GetHashCode();
                hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)((System.BitConverter.DoubleToInt64Bits(penetration)) >> 32));
                // The XOR here makes the key sensitive to the penetration's low 32 bits as well as
                // its high 32.
                hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)(System.BitConverter.DoubleToInt64Bits(penetration)));
                if (((ICacheableResultHost)openSeries).TryGetStudyResult(hashCode, out ICacheableResult result) == true)
                    return result as DataSeries;
            }
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            // Penetration goes to the library exactly as received, not rounded or otherwise
            // changed here.
            var retCode = TicTacTec.TA.Library.Core.CdlEveningStar(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), penetration, out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlEveningStar", output, count, beginIndex);
            // because this has parameters, it has to be hashed...
            {
                unchecked
                {
                    // Rebuilds the key for the store, with the same name and the same two mixing
                    // steps as the lookup.
                    int hashCode = "CdlEveningStar".GetHashCode();
                    hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)((System.BitConverter.DoubleToInt64Bits(penetration)) >> 32));
                    hashCode = (hashCode << 5) ^ (hashCode >> 27) ^ ((int)(System.BitConverter.DoubleToInt64Bits(penetration)));
                    ((ICacheableResultHost)openSeries).SetStudyResult(hashCode, tempResult);
                }
            }
            return tempResult;
        }
        /// <summary>
        /// Runs CdlGapSideSideWhite. The result is stored on the open series under the hash of that
        /// name.
        /// </summary>
        public static DataSeries GapSideSideWhite(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlGapSideSideWhite".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlGapSideSideWhite(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlGapSideSideWhite", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlGapSideSideWhite".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlGravestoneDoji. Results are integers, so output is an int array rather than a
        /// double array.
        /// </summary>
        public static DataSeries GravestoneDoji(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlGravestoneDoji".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlGravestoneDoji(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlGravestoneDoji", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlGravestoneDoji".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlHammer. Its key is separate from InvertedHammer's, so each has its own entry.
        /// </summary>
        public static DataSeries Hammer(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlHammer".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlHammer(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlHammer", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlHammer".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlHangingMan. On a miss, the four inputs are converted to arrays in the order
        /// open, high, low, close, which is the order the library takes them.
        /// </summary>
        public static DataSeries HangingMan(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlHangingMan".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlHangingMan(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlHangingMan", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlHangingMan".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlHarami. Its key differs from HaramiCross's, so a stored Harami result is not
        /// returned for HaramiCross.
        /// </summary>
        public static DataSeries Harami(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlHarami".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlHarami(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlHarami", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlHarami".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlHaramiCross. Once stored, the same object is returned on later calls with this
        /// open series.
        /// </summary>
        public static DataSeries HaramiCross(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlHaramiCross".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlHaramiCross(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlHaramiCross", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlHaramiCross".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlHikkake. Whatever integers the library writes are passed on unchanged in the new
        /// DataSeries.
        /// </summary>
        public static DataSeries Hikkake(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlHikkake".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlHikkake(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlHikkake", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlHikkake".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlHikkakeMod, under a different key from Hikkake.
        /// </summary>
        public static DataSeries HikkakeMod(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlHikkakeMod".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlHikkakeMod(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlHikkakeMod", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlHikkakeMod".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlHomingPigeon. With an open series of Count bars, the library sees end index
        /// Count - 1.
        /// </summary>
        public static DataSeries HomingPigeon(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlHomingPigeon".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlHomingPigeon(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlHomingPigeon", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlHomingPigeon".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlIdentical3Crows. The key uses the digit spelling, not IdenticalThreeCrows.
        /// </summary>
        public static DataSeries IdenticalThreeCrows(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlIdentical3Crows".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlIdentical3Crows(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlIdentical3Crows", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlIdentical3Crows".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs CdlInNeck. Its key differs from OnNeck's, so each pattern is cached on its own.
        /// </summary>
        public static DataSeries InNeck(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("CdlInNeck".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.CdlInNeck(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "CdlInNeck", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("CdlInNeck".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs Cdl2Crows. The key is the library name with the digit, so it differs from the
        /// method name TwoCrows.
        /// </summary>
        public static DataSeries TwoCrows(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("Cdl2Crows".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.Cdl2Crows(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "Cdl2Crows", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("Cdl2Crows".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs Cdl3BlackCrows. It is kept apart from Cdl2Crows and CdlIdentical3Crows by its own
        /// key.
        /// </summary>
        public static DataSeries ThreeBlackCrows(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("Cdl3BlackCrows".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.Cdl3BlackCrows(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "Cdl3BlackCrows", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("Cdl3BlackCrows".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs Cdl3Inside. The cache key and label are that string.
        /// </summary>
        public static DataSeries ThreeInside(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("Cdl3Inside".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.Cdl3Inside(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "Cdl3Inside", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("Cdl3Inside".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs Cdl3LineStrike. On a miss the library scans from bar 0, and its first result lands
        /// at beginIndex.
        /// </summary>
        public static DataSeries ThreeLineStrike(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("Cdl3LineStrike".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.Cdl3LineStrike(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "Cdl3LineStrike", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("Cdl3LineStrike".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Runs Cdl3Outside. As with the other patterns, the stored DataSeries keeps the library's
        /// count and beginIndex, so trailing zeros in output are not read as results.
        /// </summary>
        public static DataSeries ThreeOutside(DataSeries openSeries, DataSeries highSeries, DataSeries lowSeries, DataSeries closeSeries)
        {
            if (((ICacheableResultHost)openSeries).TryGetStudyResult("Cdl3Outside".GetHashCode(), out ICacheableResult result) == true)
                return result as DataSeries;
            int beginIndex, count;
            int[] output = new int[openSeries.Count];

            var retCode = TicTacTec.TA.Library.Core.Cdl3Outside(0, openSeries.Count - 1, openSeries.ToArray(), highSeries.ToArray(), lowSeries.ToArray(), closeSeries.ToArray(), out beginIndex, out count, output);
            DataSeries tempResult = new DataSeries(openSeries, "Cdl3Outside", output, count, beginIndex);
            ((ICacheableResultHost)openSeries).SetStudyResult("Cdl3Outside".GetHashCode(), tempResult);
            return tempResult;
        }
        /// <summary>
        /// Returns how many leading bars CdlInvertedHammer skips before its first result. With a
        /// lookback of L, a series needs at least L + 1 bars for any result.
        /// </summary>
        public static int InvertedHammerLookback()
        {
            return TicTacTec.TA.Library.Core.CdlInvertedHammerLookback();
        }
        /// <summary>
        /// Forwards to the library and is not cached, unlike Kicking itself.
        /// </summary>
        public static int KickingLookback()
        {
            return TicTacTec.TA.Library.Core.CdlKickingLookback();
        }
        /// <summary>
        /// Takes no series, so it can be called before any data exists.
        /// </summary>
        public static int KickingByLengthLookback()
        {
            return TicTacTec.TA.Library.Core.CdlKickingByLengthLookback();
        }
        /// <summary>
        /// Example: if this returns 4, LadderBottom on a 4-bar series reports count 0, and a 5-bar
        /// series gives its first result at bar 4.
        /// </summary>
        public static int LadderBottomLookback()
        {
            return TicTacTec.TA.Library.Core.CdlLadderBottomLookback();
        }
        /// <summary>
        /// The value equals the beginIndex that LongLeggedDoji reports whenever the series is long
        /// enough to give at least one result.
        /// </summary>
        public static int LongLeggedDojiLookback()
        {
            return TicTacTec.TA.Library.Core.CdlLongLeggedDojiLookback();
        }
        /// <summary>
        /// Forwards to the library's lookback for CdlLongLine, unchanged.
        /// </summary>
        public static int LongLineLookback()
        {
            return TicTacTec.TA.Library.Core.CdlLongLineLookback();
        }
        /// <summary>
        /// Useful to check before calling Marubozu, because a series no longer than this value
        /// yields count 0.
        /// </summary>
        public static int MarubozuLookback()
        {
            return TicTacTec.TA.Library.Core.CdlMarubozuLookback();
        }
        /// <summary>
        /// Forwards to CdlMatchingLowLookback with no arguments.
        /// </summary>
        public static int MatchingLowLookback()
        {
            return TicTacTec.TA.Library.Core.CdlMatchingLowLookback();
        }
        /// <summary>
        /// Passes the penetration to the library's lookback, just as MatHold passes it to the
        /// pattern call.
        /// </summary>
        public static int MatHoldLookback(double penetration)
        {
            return TicTacTec.TA.Library.Core.CdlMatHoldLookback(penetration);
        }
        /// <summary>
        /// Takes the same penetration argument as MorningDojiStar and forwards it unchanged.
        /// </summary>
        public static int MorningDojiStarLookback(double penetration)
        {
            return TicTacTec.TA.Library.Core.CdlMorningDojiStarLookback(penetration);
        }
        /// <summary>
        /// Returns the library's lookback for CdlMorningStar at this penetration. Nothing is
        /// cached.
        /// </summary>
        public static int MorningStarLookback(double penetration)
        {
            return TicTacTec.TA.Library.Core.CdlMorningStarLookback(penetration);
        }
        /// <summary>
        /// Forwards to the library. The OnNeck result starts no earlier than the bar index this
        /// returns.
        /// </summary>
        public static int OnNeckLookback()
        {
            return TicTacTec.TA.Library.Core.CdlOnNeckLookback();
        }
        /// <summary>
        /// Forwards to CdlPiercingLookback.
        /// </summary>
        public static int PiercingLookback()
        {
            return TicTacTec.TA.Library.Core.CdlPiercingLookback();
        }
        /// <summary>
        /// A series must have more bars than this value for RickshawMan to report any results.
        /// </summary>
        public static int RickshawManLookback()
        {
            return TicTacTec.TA.Library.Core.CdlRickshawManLookback();
        }
        /// <summary>
        /// Uses the library's digit spelling, CdlRiseFall3MethodsLookback, behind the word-style
        /// method name.
        /// </summary>
        public static int RiseFallThreeMethodsLookback()
        {
            return TicTacTec.TA.Library.Core.CdlRiseFall3MethodsLookback();
        }
        /// <summary>
        /// Forwards to CdlSeperatingLinesLookback, keeping the library's spelling.
        /// </summary>
        public static int SeperatingLinesLookback()
        {
            return TicTacTec.TA.Library.Core.CdlSeperatingLinesLookback();
        }
        /// <summary>
        /// Returns the number of initial bars that ShootingStar leaves without a result.
        /// </summary>
        public static int ShootingStarLookback()
        {
            return TicTacTec.TA.Library.Core.CdlShootingStarLookback();
        }
        /// <summary>
        /// Forwards to the library. It is independent of any series, so the value does not change
        /// between calls with different data.
        /// </summary>
        public static int ShortLineLookback()
        {
            return TicTacTec.TA.Library.Core.CdlShortLineLookback();
        }
        /// <summary>
        /// Forwards to CdlSpinningTopLookback.
        /// </summary>
        public static int SpinningTopLookback()
        {
            return TicTacTec.TA.Library.Core.CdlSpinningTopLookback();
        }
        /// <summary>
        /// The StalledPattern beginIndex equals this value once enough bars exist.
        /// </summary>
        public static int StalledPatternLookback()
        {
            return TicTacTec.TA.Library.Core.CdlStalledPatternLookback();
        }
        /// <summary>
        /// Forwards to CdlStickSandwhichLookback, spelled as the library spells it.
        /// </summary>
        public static int StickSandwhichLookback()
        {
            return TicTacTec.TA.Library.Core.CdlStickSandwhichLookback();
        }
        /// <summary>
        /// Forwards to CdlTakuriLookback.
        /// </summary>
        public static int TakuriLookback()
        {
            return TicTacTec.TA.Library.Core.CdlTakuriLookback();
        }
        /// <summary>
        /// Forwards to the library's lookback for CdlTasukiGap.
        /// </summary>
        public static int TasukiGapLookback()
        {
            return TicTacTec.TA.Library.Core.CdlTasukiGapLookback();
        }
        /// <summary>
        /// Returns how many leading bars Thrusting skips.
        /// </summary>
        public static int ThrustingLookback()
        {
            return TicTacTec.TA.Library.Core.CdlThrustingLookback();
        }
        /// <summary>
        /// Forwards to CdlTristarLookback.
        /// </summary>
        public static int TristarLookback()
        {
            return TicTacTec.TA.Library.Core.CdlTristarLookback();
        }
        /// <summary>
        /// Calls the library's digit-spelled CdlUnique3RiverLookback.
        /// </summary>
        public static int UniqueThreeRiverLookback()
        {
            return TicTacTec.TA.Library.Core.CdlUnique3RiverLookback();
        }
        /// <summary>
        /// Calls CdlUpsideGap2CrowsLookback in the library.
        /// </summary>
        public static int UpsideGapTwoCrowsLookback()
        {
            return TicTacTec.TA.Library.Core.CdlUpsideGap2CrowsLookback();
        }
        /// <summary>
        /// Calls CdlXSideGap3MethodsLookback in the library.
        /// </summary>
        public static int XSideGapThreeMethodsLookback()
        {
            return TicTacTec.TA.Library.Core.CdlXSideGap3MethodsLookback();
        }
        /// <summary>
        /// Calls Cdl3StarsInSouthLookback in the library.
        /// </summary>
        public static int ThreeStarsInSouthLookback()
        {
            return TicTacTec.TA.Library.Core.Cdl3StarsInSouthLookback();
        }
        /// <summary>
        /// Calls Cdl3WhiteSoldiersLookback in the library.
        /// </summary>
        public static int ThreeWhiteSoldiersLookback()
        {
            return TicTacTec.TA.Library.Core.Cdl3WhiteSoldiersLookback();
        }
        /// <summary>
        /// Forwards the penetration to the library's AbandonedBaby lookback, matching the argument
        /// given to the pattern method.
        /// </summary>
        public static int AbandonedBabyLookback(double penetration)
        {
            return TicTacTec.TA.Library.Core.CdlAbandonedBabyLookback(penetration);
        }
        /// <summary>
        /// Forwards to CdlAdvanceBlockLookback.
        /// </summary>
        public static int AdvanceBlockLookback()
        {
            return TicTacTec.TA.Library.Core.CdlAdvanceBlockLookback();
        }
        /// <summary>
        /// Forwards to CdlBeltHoldLookback.
        /// </summary>
        public static int BeltHoldLookback()
        {
            return TicTacTec.TA.Library.Core.CdlBeltHoldLookback();
        }
        /// <summary>
        /// Forwards to CdlBreakawayLookback.
        /// </summary>
        public static int BreakawayLookback()
        {
            return TicTacTec.TA.Library.Core.CdlBreakawayLookback();
        }
        /// <summary>
        /// Forwards to CdlClosingMarubozuLookback.
        /// </summary>
        public static int ClosingMarubozuLookback()
        {
            return TicTacTec.TA.Library.Core.CdlClosingMarubozuLookback();
        }
        /// <summary>
        /// Forwards to CdlConcealBabysWallLookback.
        /// </summary>
        public static int ConcealBabysWallLookback()
        {
            return TicTacTec.TA.Library.Core.CdlConcealBabysWallLookback();
        }
        /// <summary>
        /// Forwards to CdlCounterAttackLookback.
        /// </summary>
        public static int CounterAttackLookback()
        {
            return TicTacTec.TA.Library.Core.CdlCounterAttackLookback();
        }
        /// <summary>
        /// Takes the same penetration as DarkCloudCover and passes it on unchanged.
        /// </summary>
        public static int DarkCloudCoverLookback(double penetration)
        {
            return TicTacTec.TA.Library.Core.CdlDarkCloudCoverLookback(penetration);
        }
        /// <summary>
        /// Forwards to CdlDojiLookback.
        /// </summary>
        public static int DojiLookback()
        {
            return TicTacTec.TA.Library.Core.CdlDojiLookback();
        }
        /// <summary>
        /// Forwards to CdlDojiStarLookback.
        /// </summary>
        public static int DojiStarLookback()
        {
            return TicTacTec.TA.Library.Core.CdlDojiStarLookback();
        }
        /// <summary>
        /// Forwards to CdlDragonflyDojiLookback.
        /// </summary>
        public static int DragonflyDojiLookback()
        {
            return TicTacTec.TA.Library.Core.CdlDragonflyDojiLookback();
        }
        /// <summary>
        /// Forwards to CdlEngulfingLookback.
        /// </summary>
        public static int EngulfingLookback()
        {
            return TicTacTec.TA.Library.Core.CdlEngulfingLookback();
        }
        /// <summary>
        /// Forwards the penetration to CdlEveningDojiStarLookback.
        /// </summary>
        public static int EveningDojiStarLookback(double penetration)
        {
            return TicTacTec.TA.Library.Core.CdlEveningDojiStarLookback(penetration);
        }
        /// <summary>
        /// Forwards the penetration to CdlEveningStarLookback.
        /// </summary>
        public static int EveningStarLookback(double penetration)
        {
            return TicTacTec.TA.Library.Core.CdlEveningStarLookback(penetration);
        }
        /// <summary>
        /// Forwards to CdlGapSideSideWhiteLookback.
        /// </summary>
        public static int GapSideSideWhiteLookback()
        {
            return TicTacTec.TA.Library.Core.CdlGapSideSideWhiteLookback();
        }
        /// <summary>
        /// Forwards to CdlGravestoneDojiLookback.
        /// </summary>
        public static int GravestoneDojiLookback()
        {
            return TicTacTec.TA.Library.Core.CdlGravestoneDojiLookback();
        }
        /// <summary>
        /// Forwards to CdlHammerLookback.
        /// </summary>
        public static int HammerLookback()
        {
            return TicTacTec.TA.Library.Core.CdlHammerLookback();
        }
        /// <summary>
        /// Forwards to CdlHangingManLookback.
        /// </summary>
        public static int HangingManLookback()
        {
            return TicTacTec.TA.Library.Core.CdlHangingManLookback();
        }
        /// <summary>
        /// Forwards to CdlHaramiLookback.
        /// </summary>
        public static int HaramiLookback()
        {
            return TicTacTec.TA.Library.Core.CdlHaramiLookback();
        }
        /// <summary>
        /// Forwards to CdlHaramiCrossLookback.
        /// </summary>
        public static int HaramiCrossLookback()
        {
            return TicTacTec.TA.Library.Core.CdlHaramiCrossLookback();
        }
        /// <summary>
        /// Forwards to CdlHikkakeLookback.
        /// </summary>
        public static int HikkakeLookback()
        {
            return TicTacTec.TA.Library.Core.CdlHikkakeLookback();
        }
        /// <summary>
        /// Forwards to CdlHikkakeModLookback.
        /// </summary>
        public static int HikkakeModLookback()
        {
            return TicTacTec.TA.Library.Core.CdlHikkakeModLookback();
        }
        /// <summary>
        /// Forwards to CdlHomingPigeonLookback.
        /// </summary>
        public static int HomingPigeonLookback()
        {
            return TicTacTec.TA.Library.Core.CdlHomingPigeonLookback();
        }
        /// <summary>
        /// Calls the digit-spelled CdlIdentical3CrowsLookback.
        /// </summary>
        public static int IdenticalThreeCrowsLookback()
        {
            return TicTacTec.TA.Library.Core.CdlIdentical3CrowsLookback();
        }
        /// <summary>
        /// Forwards to CdlInNeckLookback.
        /// </summary>
        public static int InNeckLookback()
        {
            return TicTacTec.TA.Library.Core.CdlInNeckLookback();
        }
        /// <summary>
        /// Calls Cdl2CrowsLookback.
        /// </summary>
        public static int TwoCrowsLookback()
        {
            return TicTacTec.TA.Library.Core.Cdl2CrowsLookback();
        }
        /// <summary>
        /// Calls Cdl3BlackCrowsLookback.
        /// </summary>
        public static int ThreeBlackCrowsLookback()
        {
            return TicTacTec.TA.Library.Core.Cdl3BlackCrowsLookback();
        }
        /// <summary>
        /// Calls Cdl3InsideLookback.
        /// </summary>
        public static int ThreeInsideLookback()
        {
            return TicTacTec.TA.Library.Core.Cdl3InsideLookback();
        }
        /// <summary>
        /// Calls Cdl3LineStrikeLookback.
        /// </summary>
        public static int ThreeLineStrikeLookback()
        {
            return TicTacTec.TA.Library.Core.Cdl3LineStrikeLookback();
        }
        /// <summary>
        /// Calls Cdl3OutsideLookback.
        /// </summary>
        public static int ThreeOutsideLookback()
        {
            return TicTacTec.TA.Library.Core.Cdl3OutsideLookback();
        }
    }
}
