/*
 * Prints the expected results of a multi-period relative-strength ranking to the console and
 * computes weighted-return composites for three sample symbols. Nothing here asserts anything or
 * calls a ranking implementation, so the output has to be checked by eye. RunAllTests is the entry
 * point: it prints the two description blocks, then runs CalculateExample with a 30% six-month and
 * 70% three-month weighting.
 */
using System;

namespace JalveVel.Edge.Selectors.Tests
{
    /// <summary>
    /// Unit tests for RankByMultiPeriodRS ranking logic
    /// </summary>
    public class RankByMultiPeriodRS_Tests
    {
        /// <summary>
        /// Test the video example:
        /// 6mo weight: 30%, 3mo weight: 70%
        /// 
        /// With UseRanking=true: AAA=1.3, BBB=1.7, CCC=3.0 (rank-based)
        /// With UseRanking=false: BBB=14.9%, AAA=14.0%, CCC=5.3% (composite returns)
        /// </summary>
        public static void TestBillsVideoExample()
        {
            Console.WriteLine("Test: Dana's Video Example");
            Console.WriteLine("---------------------------");
            // Using the returns passed in RunAllTests, the six-month ranks are BBB 1, AAA 2, CCC 3
            // and the three-month ranks are AAA 1, BBB 2, CCC 3. The weighted ranks are then AAA
            // 0.3×2+0.7×1=1.3, BBB 0.3×1+0.7×2=1.7 and CCC 3.0, and the lowest comes first in the
            // printed order.
            Console.WriteLine("ETF Replay Mode (UseRanking=true):");
            Console.WriteLine("  Expected Order: AAA, BBB, CCC");
            Console.WriteLine("  AAA Composite: 1.3");
            Console.WriteLine("  BBB Composite: 1.7");
            Console.WriteLine("  CCC Composite: 3.0");
            Console.WriteLine();
            // These match what CalculateExample prints: BBB 0.3×0.24+0.7×0.11=0.149 and AAA
            // 0.3×0.07+0.7×0.17=0.140. This mode therefore swaps the top two compared with the
            // rank-based order.
            Console.WriteLine("BMR Mode (UseRanking=false):");
            Console.WriteLine("  Expected Order: BBB, AAA, CCC");
            Console.WriteLine("  BBB Composite: 14.9%");
            Console.WriteLine("  AAA Composite: 14.0%");
            Console.WriteLine("  CCC Composite: 5.3%");
        }

        /// <summary>
        /// Test edge cases
        /// </summary>
        public static void TestEdgeCases()
        {
            Console.WriteLine("\nTest: Edge Cases");
            Console.WriteLine("---------------------------");
            Console.WriteLine("1. Equal Returns Test:");
            Console.WriteLine("   If all symbols have same return, ranks should be equal");
            Console.WriteLine("   ETF Replay: All get same rank");
            Console.WriteLine("   BMR: All get same composite");
            Console.WriteLine();
            Console.WriteLine("2. Missing Data Test:");
            Console.WriteLine("   If symbol lacks data for a period:");
            Console.WriteLine("   - Should be excluded or penalized");
            Console.WriteLine("   - Composite should use available periods only");
            Console.WriteLine();
            Console.WriteLine("3. Weight Normalization Test:");
            Console.WriteLine("   Weights that don't sum to 1.0 should be normalized");
            Console.WriteLine("   Example: Period1=0.5, Period2=0.5 → normalized to 0.5, 0.5");
            // The normalization described divides each weight by their sum: 1.0 and 2.0 sum to
            // 3.0, giving about 0.33 and 0.67.
            Console.WriteLine("   Example: Period1=1.0, Period2=2.0 → normalized to 0.33, 0.67");
        }

        /// <summary>
        /// Manual calculation example
        /// </summary>
        public static void CalculateExample(string symbol, double return6mo, double return3mo, double weight6mo, double weight3mo)
        {
            Console.WriteLine($"\nSymbol: {symbol}");
            Console.WriteLine($"  6mo Return: {return6mo:P2}, Weight: {weight6mo:P0}");
            Console.WriteLine($"  3mo Return: {return3mo:P2}, Weight: {weight3mo:P0}");
            
            // A plain weighted sum with no normalization, so weights that do not add up to 1 scale
            // the result. CCC gives 0.3×0.06+0.7×0.05=0.053, which the P2 format prints as a
            // percentage, 5.30%.
            double composite = (weight6mo * return6mo) + (weight3mo * return3mo);
            Console.WriteLine($"  BMR Composite: {composite:P2}");
        }

        public static void RunAllTests()
        {
            Console.WriteLine("========================================");
            Console.WriteLine("RankByMultiPeriodRS Test Suite");
            Console.WriteLine("========================================\n");
            
            TestBillsVideoExample();
            TestEdgeCases();
            
            Console.WriteLine("\n========================================");
            Console.WriteLine("Manual Calculation Examples");
            Console.WriteLine("========================================");
            
            // The weights follow the 30/70 split used above, so the printed composites line up
            // with the expected return-mode values.
            CalculateExample("AAA", 0.07, 0.17, 0.30, 0.70);
            CalculateExample("BBB", 0.24, 0.11, 0.30, 0.70);
            CalculateExample("CCC", 0.06, 0.05, 0.30, 0.70);
            
            Console.WriteLine("\n========================================");
            Console.WriteLine("Tests Complete");
            Console.WriteLine("========================================\n");
        }
    }
}
