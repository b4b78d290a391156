/*
 * Finds local tops and bottoms with a rolling window that confirms an extreme order bars after it
 * occurs. RwTop and RwBottom each test the single bar at currIndex - order. RwExtremes calls both
 * for every index and records each confirmed extreme with its confirmation index and its own
 * index.
 */
using System;
using System.Collections.Generic;

namespace JalveVel.CoreScriptHelpers
{
  internal class RollingWindow
  {
    public class ExtremePoint
    {
      public int ConfirmationIndex { get; }
      public int Index { get; }
      public double Price { get; }

      public ExtremePoint(int confirmationIndex, int index, double price)
      {
        ConfirmationIndex = confirmationIndex;
        Index = index;
        Price = price;
      }
    }

    /// <summary>
    /// A top needs order bars on each side that are no higher than it; equal neighbours do not
    /// disqualify it, so a flat peak can report more than one top.
    /// </summary>
    public static bool RwTop(double[] data, int currIndex, int order)
    {
      // currIndex must be at least 2·order + 1; with order 3 the first test is at index 7, which
      // checks bar 4 against bars 1 to 7.
      if (currIndex < order * 2 + 1)
      {
        return false;
      }

      bool isTop = true;
      int k = currIndex - order;
      double v = data[k];
      for (int i = 1; i <= order; i++)
      {
        if (data[k + i] > v || data[k - i] > v)
        {
          isTop = false;
          break;
        }
      }

      return isTop;
    }

    /// <summary>
    /// Uses the same window as RwTop with the comparisons reversed, so equal neighbours also allow
    /// a flat bottom to repeat.
    /// </summary>
    public static bool RwBottom(double[] data, int currIndex, int order)
    {
      if (currIndex < order * 2 + 1)
      {
        return false;
      }

      bool isBottom = true;
      int k = currIndex - order;
      double v = data[k];
      for (int i = 1; i <= order; i++)
      {
        if (data[k + i] < v || data[k - i] < v)
        {
          isBottom = false;
          break;
        }
      }

      return isBottom;
    }

    public static (List<ExtremePoint> Tops, List<ExtremePoint> Bottoms)
          RwExtremes(double[] data, int order)
    {
      List<ExtremePoint> extremeTops = new List<ExtremePoint>();
      List<ExtremePoint> extremeBottoms = new List<ExtremePoint>();

      for (int i = 0; i < data.Length; i++)
      {
        if (RwTop(data, i, order))
        {
          // ConfirmationIndex is i, the bar at which the extreme became known, while Index is i -
          // order, so each extreme is reported order bars late.
          ExtremePoint extremePoint = new ExtremePoint(i, i - order, data[i - order]);
          extremeTops.Add(extremePoint);
        }

        if (RwBottom(data, i, order))
        {
          ExtremePoint extremePoint = new ExtremePoint(i, i - order, data[i - order]);
          extremeBottoms.Add(extremePoint);
        }
      }

      return (extremeTops, extremeBottoms);
    }
  }
}
