using System;
using System.Collections.Generic;
using System.Linq;
using JalveVel.Edge;

namespace JalveVel.Business
{
  /// <summary>
  /// Symbol, name and date range of a symbol stored in a snapshot.
  /// </summary>
  internal sealed class SnapshotSymbolInfo
  {
    public string Symbol;
    public string Name;
    public DateTime StartDate;
    public DateTime EndDate;

    /// <summary>
    /// Creates a snapshot symbol info.
    /// </summary>
    public SnapshotSymbolInfo(string symbol, string name, DateTime startDate, DateTime endDate)
    {
      Symbol = symbol;
      Name = name;
      StartDate = startDate;
      EndDate = endDate;
    }

    /// <summary>
    /// Carries only the symbol and name. The date range is dropped.
    /// </summary>
    public SymbolInfo ConvertToSymbolInfo()
    {
      return new SymbolInfo(this.Symbol, Name);
    }

    public static List<SymbolInfo> ConvertToSymbolInfoList(List<SnapshotSymbolInfo> snapshotSymbolInfos)
    {
      return snapshotSymbolInfos.Select((snapshotSymbolInfo) => { return snapshotSymbolInfo.ConvertToSymbolInfo(); }).ToList();
    }
  }
}
