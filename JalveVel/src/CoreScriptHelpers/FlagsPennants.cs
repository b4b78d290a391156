/*
 * Detects bull and bear flags and pennants in a series by scanning it bar by bar. Each Find method
 * keeps at most one pending bull and one pending bear FlagPattern. A top or bottom reported by
 * RwTop or RwBottom starts a candidate, and on each later bar the matching Check method tests it.
 * When a check passes, the method fills in the candidate's tip, confirmation, size and line
 * fields, and the finder files it as a flag or a pennant and clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using FlagPattern = JalveVel.CoreScriptHelpers.FlagPattern;

namespace JalveVel.CoreScriptHelpers
{
  internal class FlagsPennants
  {
    /// <summary>
    /// Tests the bars from the pending base up to i as a bear pattern: the lowest value since the
    /// base becomes the pole tip and the bars after it form the flag, which must pass width, height
    /// and line-break checks; pending's size fields are written only on success.
    /// </summary>
    public static bool CheckBearPatternPips(FlagPattern pending, float[] data, int i, int order)
    {
      float[] dataArray = data.Skip(pending.BaseX).Take(i + 1 - pending.BaseX).ToArray();
      // IndexOf returns the first match, so a repeated minimum makes the earliest one the tip;
      // adding BaseX turns the slice position back into an index into data.
      int tipIndex = Array.IndexOf(dataArray, dataArray.Min()) + pending.BaseX;

      // The flag needs at least max(5, order / 2) bars after the tip: order 14 requires 7 bars,
      // and order 6 requires 5.
      if (i - tipIndex < Math.Max(5, order * 0.5))
      {
        return false;
      }

      int poleWidth = tipIndex - pending.BaseX;
      int flagWidth = i - tipIndex;

      // The flag may be at most half as wide as the pole, so a 20-bar pole allows up to 10 flag
      // bars and rejects 11.
      if (flagWidth > poleWidth * 0.5)
      {
        return false;
      }

      // Pole height is the drop from base to tip, and flag height is how far the flag climbed back
      // above the tip; it may be at most half the pole, so a 10-point drop allows a 5-point
      // retrace.
      float poleHeight = pending.BaseY - data[tipIndex];
      float flagHeight = data.Skip(tipIndex).Take(i + 1 - tipIndex).ToArray().Max() - data[tipIndex];

      if (flagHeight > poleHeight * 0.5)
      {
        return false;
      }

      var (pipTime, pipPrice) = FindPips(data.Skip(tipIndex).Take(i + 1 - tipIndex).ToArray(), 5, 3);

      if (!(pipPrice[2] < pipPrice[1] && pipPrice[2] < pipPrice[3]))
      {
        return false;
      }

      // Support runs through pivots 0 and 2 and resistance through pivots 1 and 3; each intercept
      // is that line's value at pipTime[0], and breakX solves supportIntercept + supportSlope·x =
      // resistIntercept + resistSlope·x for where the lines cross.
      float supportSlope = (float)(pipPrice[2] - pipPrice[0]) / (pipTime[2] - pipTime[0]);
      float supportIntercept = (float)pipPrice[0];
      float resistSlope = (float)(pipPrice[3] - pipPrice[1]) / (pipTime[3] - pipTime[1]);
      float resistIntercept = (float)(pipPrice[1] + (pipTime[0] - pipTime[1]) * resistSlope);
      float breakX;

      if (resistSlope != supportSlope)
      {
        breakX = (supportIntercept - resistIntercept) / (resistSlope - supportSlope);
      }
      else
      {
        // Parallel lines never cross, so breakX is set to minus 100 flag widths (-800 for an 8-bar
        // flag), which falls outside both rejection ranges below.
        breakX = -flagWidth * 100;
      }

      // Lines that cross between the origin and the last pivot are rejected.
      if (breakX <= pipTime[4] && breakX >= 0)
      {
        return false;
      }

      // breakY is the support line evaluated at the last pivot's x; a bear pattern needs that
      // pivot at or below it.
      float breakY = (float)(pipPrice[0] + supportSlope * pipTime[4]);

      if (pipPrice[4] > breakY)
      {
        return false;
      }

      // A falling resistance line classes the pattern as a pennant; this is set before the next
      // check, so a candidate rejected there can keep the changed value.
      pending.Pennant = resistSlope < 0;

      // A crossing less than one flag width before the origin is also rejected; with an 8-bar
      // flag, any breakX in (-8, 0) fails.
      if (breakX < 0 && breakX > -flagWidth)
      {
        return false;
      }

      pending.TipX = tipIndex;
      pending.TipY = data[tipIndex];
      pending.ConfX = i;
      pending.ConfY = data[i];
      pending.FlagWidth = flagWidth;
      pending.FlagHeight = flagHeight;
      pending.PoleWidth = poleWidth;
      pending.PoleHeight = poleHeight;
      pending.SupportSlope = supportSlope;
      pending.SupportIntercept = supportIntercept;
      pending.ResistSlope = resistSlope;
      pending.ResistIntercept = resistIntercept;

      return true;
    }

    /// <summary>
    /// Mirror of CheckBearPatternPips for a rise: the highest value since the base is the tip, the
    /// flag may retrace at most half the pole, and the last pivot must be at or above the support
    /// line.
    /// </summary>
    public static bool CheckBullPatternPips(FlagPattern pending, float[] data, int i, int order)
    {
      float[] dataArray = data.Skip(pending.BaseX).Take(i + 1 - pending.BaseX).ToArray();
      int tipIndex = Array.IndexOf(dataArray, dataArray.Max()) + pending.BaseX;
      int poleWidth = tipIndex - pending.BaseX;

      if (i - tipIndex < Math.Max(5, order * 0.5))
      {
        return false;
      }

      int flagWidth = i - tipIndex;

      if (flagWidth > poleWidth * 0.5)
      {
        return false;
      }

      float poleHeight = data[tipIndex] - pending.BaseY;
      float flagHeight = data[tipIndex] - data.Skip(tipIndex).Take(i + 1 - tipIndex).Min();

      if (flagHeight > poleHeight * 0.5)
      {
        return false;
      }

      var (pipTime, pipPrice) = FindPips(data.Skip(tipIndex).Take(i + 1 - tipIndex).ToArray(), 5, 3);

      if (!(pipPrice[2] > pipPrice[1] && pipPrice[2] > pipPrice[3]))
      {
        return false;
      }

      float supportSlope = (float)(pipPrice[2] - pipPrice[0]) / (pipTime[2] - pipTime[0]);
      float supportIntercept = (float)pipPrice[0];
      float resistSlope = (float)(pipPrice[3] - pipPrice[1]) / (pipTime[3] - pipTime[1]);
      float resistIntercept = (float)(pipPrice[1] + (pipTime[0] - pipTime[1]) * resistSlope);
      float breakX;

      if (supportSlope != resistSlope)
      {
        breakX = (resistIntercept - supportIntercept) / (supportSlope - resistSlope);
      }
      else
      {
        breakX = -flagWidth * 100;
      }

      if (breakX <= pipTime[4] && breakX >= 0)
      {
        return false;
      }

      if (breakX < 0 && breakX > -1 * flagWidth)
      {
        return false;
      }

      float breakY = (float)(pipPrice[0] + supportSlope * pipTime[4]);

      if (pipPrice[4] < breakY)
      {
        return false;
      }

      // A rising resistance line classes the bull pattern as a pennant; unlike the bear check, it
      // is set only after every check has passed.
      pending.Pennant = resistSlope > 0;
      pending.TipX = tipIndex;
      pending.TipY = data[tipIndex];
      pending.ConfX = i;
      pending.ConfY = data[i];
      pending.FlagWidth = flagWidth;
      pending.FlagHeight = flagHeight;
      pending.PoleWidth = poleWidth;
      pending.PoleHeight = poleHeight;
      pending.SupportSlope = resistSlope;
      pending.SupportIntercept = resistIntercept;
      pending.ResistSlope = supportSlope;
      pending.ResistIntercept = supportIntercept;

      return true;
    }

    /// <summary>
    /// Walks every bar once with one pending candidate per direction; an extreme confirmed at i
    /// refers to bar i - order, which becomes the new candidate's base and replaces any candidate
    /// still pending.
    /// </summary>
    public static (List<FlagPattern> BullFlags, List<FlagPattern>
              BearFlags, List<FlagPattern> BullPennants, List<FlagPattern> BearPennants)
    FindFlagsPennantsPips(float[] data, int order)
    {
      if (order < 3)
      {
        throw new ArgumentException("Order must be at least 3.");
      }

      FlagPattern bullHunting = null;
      FlagPattern bearHunting = null;
      List<FlagPattern> bullPennants = new List<FlagPattern>();
      List<FlagPattern> bearPennants = new List<FlagPattern>();
      List<FlagPattern> bullFlags = new List<FlagPattern>();
      List<FlagPattern> bearFlags = new List<FlagPattern>();

      for (int i = 0; i < data.Length; i++)
      {
        if (RwTop(data, i, order))
        {
          // A top starts a bear candidate because its pole falls away from that top; a bottom
          // likewise starts a bull candidate.
          bearHunting = new FlagPattern { BaseX = i - order, BaseY = data[i - order] };
        }

        if (RwBottom(data, i, order))
        {
          bullHunting = new FlagPattern { BaseX = i - order, BaseY = data[i - order] };
        }

        // A candidate is checked on the bar that creates it and on every later bar until it passes
        // or is replaced; on success it is filed by its Pennant value and cleared, so the next one
        // needs a new extreme.
        if (bearHunting != null && CheckBearPatternPips(bearHunting, data, i, order))
        {
          if (bearHunting.Pennant)
          {
            bearPennants.Add(bearHunting);
          }
          else
          {
            bearFlags.Add(bearHunting);
          }
          bearHunting = null;
        }

        if (bullHunting != null && CheckBullPatternPips(bullHunting, data, i, order))
        {
          if (bullHunting.Pennant)
          {
            bullPennants.Add(bullHunting);
          }
          else
          {
            bullFlags.Add(bullHunting);
          }
          bullHunting = null;
        }
      }

      return (bullFlags, bearFlags, bullPennants, bearPennants);
    }

    /// <summary>
    /// Tests a bull candidate whose base and tip the finder has already set: nothing after the tip
    /// may exceed it, the flag may be at most half the pole's width and retrace at most 75% of its
    /// height, and bar i must close above the fitted resistance line.
    /// </summary>
    public static bool CheckBullPatternTrendline(FlagPattern pending, float[] data, int i, int order)
    {
      // The slice covers indices TipX + 1 through i - 1, so bar i itself may exceed the tip.
      if (data.Skip(pending.TipX + 1).Take(i - (pending.TipX + 1)).Max() > pending.TipY)
      {
        return false;
      }

      float postTipLow = data.Skip(pending.TipX).Take(i - pending.TipX).Min();
      float poleHeight = pending.TipY - pending.BaseY;
      int poleWidth = pending.TipX - pending.BaseX;
      float flagHeight = pending.TipY - postTipLow;
      int flagWidth = i - pending.TipX;

      if (flagWidth > poleWidth * 0.5)
      {
        return false;
      }

      // The retrace limit here is 0.75 of the pole, looser than the 0.5 in the Pips checks; a
      // 20-point pole allows up to 15 points.
      if (flagHeight > poleHeight * 0.75)
      {
        return false;
      }

      // Lines are fitted to bars TipX through i - 1, a slice of flagWidth entries, and each
      // returned array is read as slope at [0] and intercept at [1].
      var (supportTrendline, resistTrendline) = FitTrendlinesSingle(data.Skip(pending.TipX).Take(i - pending.TipX).ToArray());
      float supportSlope = supportTrendline[0];
      float supportIntercept = supportTrendline[1];
      float resistSlope = resistTrendline[0];
      float resistIntercept = resistTrendline[1];
      // The resistance line is projected to slice position flagWidth + 1, and confirmation needs
      // bar i strictly above that value.
      float temp = resistIntercept + resistSlope * (flagWidth + 1);

      if (data[i] <= temp)
      {
        return false;
      }

      // A rising support line classes the bull pattern as a pennant.
      pending.Pennant = supportSlope > 0;

      pending.ConfX = i;
      pending.ConfY = data[i];
      pending.FlagWidth = flagWidth;
      pending.FlagHeight = flagHeight;
      pending.PoleWidth = poleWidth;
      pending.PoleHeight = poleHeight;
      pending.SupportSlope = supportSlope;
      pending.SupportIntercept = supportIntercept;
      pending.ResistSlope = resistSlope;
      pending.ResistIntercept = resistIntercept;

      return true;
    }

    /// <summary>
    /// Bear mirror of the bull trendline check: no bar between the tip and i may fall below the
    /// tip, and bar i must close strictly below the projected support line.
    /// </summary>
    public static bool CheckBearPatternTrendline(FlagPattern pending, float[] data, int i, int order)
    {
      if (data.Skip(pending.TipX + 1).Take(i - (pending.TipX + 1)).Min() < pending.TipY)
      {
        return false;
      }

      float postTipHigh = data.Skip(pending.TipX).Take(i - pending.TipX).Max();
      float poleHeight = pending.BaseY - pending.TipY;
      int poleWidth = pending.TipX - pending.BaseX;
      float flagHeight = postTipHigh - pending.TipY;
      int flagWidth = i - pending.TipX;

      if (flagWidth > poleWidth * 0.5)
      {
        return false;
      }

      if (flagHeight > poleHeight * 0.75)
      {
        return false;
      }

      var (supportTrendline, resistTrendline) = FitTrendlinesSingle(data.Skip(pending.TipX).Take(i - pending.TipX).ToArray());
      float supportSlope = supportTrendline[0];
      float supportIntercept = supportTrendline[1];
      float resistSlope = resistTrendline[0];
      float resistIntercept = resistTrendline[1];
      float temp = supportIntercept + supportSlope * (flagWidth + 1);
      if (data[i] >= temp)
      {
        return false;
      }

      pending.Pennant = resistSlope < 0;

      pending.ConfX = i;
      pending.ConfY = data[i];
      pending.FlagWidth = flagWidth;
      pending.FlagHeight = flagHeight;
      pending.PoleWidth = poleWidth;
      pending.PoleHeight = poleHeight;
      pending.SupportSlope = supportSlope;
      pending.SupportIntercept = supportIntercept;
      pending.ResistSlope = resistSlope;
      pending.ResistIntercept = resistIntercept;
      return true;
    }

    /// <summary>
    /// Unlike the Pips finder, this one pairs consecutive extremes: a top confirmed after a bottom
    /// starts a bull candidate running from that bottom to that top, and a bottom confirmed after a
    /// top starts a bear candidate.
    /// </summary>
    public static (List<FlagPattern> BullFlags, List<FlagPattern> BearFlags, List<FlagPattern> BullPennants, List<FlagPattern> BearPennants)
                FindFlagsPennantsTrendline(float[] data, int order)
    {
      if (order < 3)
      {
        throw new ArgumentException("Order must be at least 3.");
      }

      FlagPattern bullHunting = null;
      FlagPattern bearHunting = null;
      // These hold the indices of the latest confirmed bottom and top; -1 means none has been seen
      // yet, which blocks creating a candidate of the opposite kind.
      int lastBullExtremumPoint = -1;
      int lastBearExtremumPoint = -1;
      List<FlagPattern> bullPennants = new List<FlagPattern>();
      List<FlagPattern> bearPennants = new List<FlagPattern>();
      List<FlagPattern> bullFlags = new List<FlagPattern>();
      List<FlagPattern> bearFlags = new List<FlagPattern>();

      for (int i = 0; i < data.Length; i++)
      {
        if (RwTop(data, i, order))
        {
          lastBearExtremumPoint = i - order;
          if (lastBullExtremumPoint != -1)
          {
            bullHunting = new FlagPattern
            {
              BaseX = lastBullExtremumPoint,
              BaseY = data[lastBullExtremumPoint],
              TipX = lastBearExtremumPoint,
              TipY = data[lastBearExtremumPoint]
            };
          }
        }

        if (RwBottom(data, i, order))
        {
          lastBullExtremumPoint = i - order;
          if (lastBearExtremumPoint != -1)
          {
            bearHunting = new FlagPattern
            {
              BaseX = lastBearExtremumPoint,
              BaseY = data[lastBearExtremumPoint],
              TipX = lastBullExtremumPoint,
              TipY = data[lastBullExtremumPoint]
            };
          }
        }

        if (bearHunting != null && CheckBearPatternTrendline(bearHunting, data, i, order))
        {
          if (bearHunting.Pennant)
          {
            bearPennants.Add(bearHunting);
          }
          else
          {
            bearFlags.Add(bearHunting);
          }
          bearHunting = null;
        }

        if (bullHunting != null && CheckBullPatternTrendline(bullHunting, data, i, order))
        {
          if (bullHunting.Pennant)
          {
            bullPennants.Add(bullHunting);
          }
          else
          {
            bullFlags.Add(bullHunting);
          }
          bullHunting = null;
        }
      }

      return (bullFlags, bearFlags, bullPennants, bearPennants);
    }

    public static bool RwTop(float[] data, int index, int order)
    {
      return false;
    }

    public static bool RwBottom(float[] data, int index, int order)
    {
      return false;
    }

    public static (int[] PipIndices, float[] PipPrices) FindPips(float[] data, int first, int second)
    {
      return (new int[0], new float[0]);
    }

    public static (float[] SupportTrendline, float[] ResistTrendline) FitTrendlinesSingle(float[] data)
    {
      return (new float[0], new float[0]);
    }
  }

  /// <summary>
  /// Holds one candidate or found pattern; X fields are indices into the scanned array and Y fields
  /// are its values, and every field except base and Pennant stays at -1 until a Check method or
  /// the trendline finder sets it.
  /// </summary>
  public class FlagPattern
  {
    public int BaseX { get; set; }
    public float BaseY { get; set; }
    public int TipX { get; set; } = -1;
    public float TipY { get; set; } = -1;
    public int ConfX { get; set; } = -1;
    public float ConfY { get; set; } = -1;
    public int FlagWidth { get; set; } = -1;
    public float FlagHeight { get; set; } = -1;
    public int PoleWidth { get; set; } = -1;
    public float PoleHeight { get; set; } = -1;
    public float SupportIntercept { get; set; } = -1;
    public float SupportSlope { get; set; } = -1;
    public float ResistIntercept { get; set; } = -1;
    public float ResistSlope { get; set; } = -1;
    public bool Pennant { get; set; }
  }
}
