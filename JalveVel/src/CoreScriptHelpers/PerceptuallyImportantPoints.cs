/*
 * Picks perceptually important points from a series by greedy insertion. It starts from the first
 * and last points. Each round measures every point lying between two neighbouring chosen points
 * against the line joining them and inserts the farthest one. The index and price lists stay in
 * step and in ascending index order, and distMeasureType selects how distance is measured.
 */
using System;
using System.Collections.Generic;

namespace JalveVel.CoreScriptHelpers
{
  internal class PerceptuallyImportantPoints
  {
    public static (List<int> PipIndices, List<double> PipPrices)
              FindPips(double[] data, int nPips, int distMeasureType)
    {
      if (data == null || data.Length < 2)
      {
        throw new ArgumentException("Data array must contain at least two points.");
      }
      if (nPips < 2)
      {
        throw new ArgumentException("Number of PIPs must be at least two.");
      }
      if (distMeasureType < 1 || distMeasureType > 4)
      {
        throw new ArgumentException("Invalid distance measurement type.");
      }

      List<int> pips = new List<int> { 0, data.Length - 1 };
      List<double> pipPrices = new List<double> { data[0], data[data.Length - 1] };

      // Each pass adds at most one point; if no candidate has a distance above zero, nothing is
      // inserted and fewer than nPips come back, so data of length 3 never yields more than 3.
      for (int i = 2; i < nPips; i++)
      {
        double maxDist = 0;
        int maxDistIndex = -1;
        int insertIndex = -1;

        // With n PIPs there are n - 1 segments to search.
        for (int j = 0; j < pips.Count - 1; j++)
        {
          int startIndex = j;
          int endIndex = j + 1;
          int xCoordDiff = pips[endIndex] - pips[startIndex];
          // The slope and intercept describe the line through the two neighbouring points: points
          // at 0 and 10 with prices 100 and 110 give slope 1 and intercept 100.
          double slope = (pipPrices[endIndex] - pipPrices[startIndex]) / xCoordDiff;
          double intercept = pipPrices[startIndex] - pips[startIndex] * slope;

          for (int k = pips[startIndex] + 1; k < pips[endIndex]; k++)
          {
            double d = 0;
            double obsPrice = data[k];

            // Type 1 sums the Euclidean distances to both neighbours, type 2 is the perpendicular
            // distance to the line, type 3 the vertical gap and type 4 that gap divided by the
            // observed price; for the line above, a price of 108 at k = 4 gives 4 for type 3,
            // about 2.83 for type 2 and about 0.037 for type 4.
            switch (distMeasureType)
            {
              case 1:
                d = Math.Sqrt(Math.Pow(pips[startIndex] - k, 2) + Math.Pow(pipPrices[startIndex] - obsPrice, 2));
                d += Math.Sqrt(Math.Pow(pips[endIndex] - k, 2) + Math.Pow(pipPrices[endIndex] - obsPrice, 2));
                break;
              case 2:
                d = Math.Abs(slope * k + intercept - obsPrice) / Math.Sqrt(Math.Pow(slope, 2) + 1);
                break;
              case 3:
                d = Math.Abs(slope * k + intercept - obsPrice);
                break;
              case 4:
                d = Math.Abs(slope * k + intercept - obsPrice);
                d /= obsPrice;
                break;
              default:
                break;
            }

            // The comparison is strict, so the earliest point wins a tie.
            if (d > maxDist)
            {
              maxDist = d;
              maxDistIndex = k;
              insertIndex = endIndex;
            }
          }
        }

        if (maxDistIndex != -1)
        {
          // Inserting at the segment's end position places the new index between its two
          // neighbours, so both lists stay sorted.
          pips.Insert(insertIndex, maxDistIndex);
          pipPrices.Insert(insertIndex, data[maxDistIndex]);
        }
      }

      return (pips, pipPrices);
    }
  }
}
