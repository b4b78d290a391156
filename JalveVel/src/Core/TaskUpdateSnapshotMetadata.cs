/*
 * Writes a new snapshot file that keeps the source snapshot's title, record type and bar data
 * under a newly serialised JSON metadata block. DoTask runs update, which opens the source through
 * SnapshotInfoProxy and creates the target. It writes the metadata header and then passes the same
 * BinaryWriter to copyData, so the per-symbol sections follow the header in one stream. The source
 * is only read, and the target file must not exist yet.
 */
using EdgeCommon;
using EdgeGui.Journaling;
using JalveVel.Business;
using JalveVel.Edge;
using FileDB;
using HtmlAgilityPack;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

using Bar = JalveVel.Edge.Bar;
using DateTime = System.DateTime;

namespace JalveVel.Core
{
  /// <summary>
  /// "Copy" old snapshot to new snapshot, updating the unstructured metadata
  /// </summary>
  class TaskUpdateSnapshotMetadata : TaskBase
  {
    public string SourceSnapshotFilename { get; set; }
    public string TargetSnapshotFilename { get; set; }
    public SnapshotJSONMetadata Metadata { get; set; }

    protected override string DisplayName => "TaskUpdateSnapshotMetadata";

    protected override bool DoTask()
    {
      update();
      return false;
    }

    private void update()
    {
      // Formatting.None produces compact JSON with no indentation or line breaks before it is
      // embedded in the header.
      string jsonMetadata = Newtonsoft.Json.JsonConvert.SerializeObject(Metadata, Newtonsoft.Json.Formatting.None);
      SnapshotInfoProxy sourceSnapshotInfoProxy = new SnapshotInfoProxy(SourceSnapshotFilename);
      StockDataRecordType sourceRecordType = sourceSnapshotInfoProxy.Metadata.StockDataRecordType;
      // FileMode.CreateNew throws an IOException if the target file already exists, so this task
      // never overwrites an existing snapshot.
      using (var stream = new FileStream(TargetSnapshotFilename, FileMode.CreateNew))
      {
        using (var bw = new BinaryWriter(stream))
        {
          // The header gets the current local time and the new JSON, while the title and record
          // type come unchanged from the source; the record type written here must match the
          // record layout copyData chooses below.
          DataMetadata dm = new DataMetadata(DateTime.Now
            , sourceSnapshotInfoProxy.Title
            , jsonMetadata
            , sourceRecordType);
          dm.WriteMetadata(bw);
          copyData(bw, sourceSnapshotInfoProxy);
        }
      }
    }

    private void copyData(BinaryWriter bw, SnapshotInfoProxy sourceSnapshot)
    {
      List<SnapshotSymbolInfo> stocksToBeSanitized = sourceSnapshot.SymbolInfos;
      StockDataRecordType sourceRecordType = sourceSnapshot.Metadata.StockDataRecordType;
      // Each symbol becomes one section: a header block framed by begin and end header tokens,
      // then a stock block holding the bars and an end-of-records marker, closed by the end-stock
      // token.
      foreach (SnapshotSymbolInfo symbolInfo in stocksToBeSanitized)
      {
        ReportProgress(MessageType.Informational, symbolInfo.Symbol, 0.0);
        List<Bar> bars = sourceSnapshot.GetBarsFromFile(symbolInfo.Symbol);
        StockHeaderRecord sourceStockHeaderRecord = new StockHeaderRecord(symbolInfo.Symbol, symbolInfo.Name);
        FileTokens.WriteBeginHeader(bw);
        sourceStockHeaderRecord.WriteHeader(bw);
        FileTokens.WriteEndHeader(bw);
        FileTokens.WriteBeginStock(bw);
        // Bars are sorted by date ascending before writing, so the target's records are in date
        // order whatever order the source returned them in.
        bars.Sort((x, y) => x.Date.CompareTo(y.Date));
        if (sourceRecordType == StockDataRecordType.Normal)
        {
          foreach (Bar bar in bars)
          {
            //+DEFECT: whoa! source Bar has Volume as a double, but FileDB only supports UInt32
            StockDataRecord sdr = new StockDataRecord(bar.Date, bar.Open, bar.High, bar.Low, bar.Close, Convert.ToUInt32(bar.Volume));
            sdr.WriteData(bw);
          }
          StockDataRecord.WriteEndRecord(bw);
        }
        else
        {
          // single
          foreach (Bar bar in bars)
          {
            // Any record type other than Normal is written as date and close only, so open, high,
            // low and volume are dropped.
            StockDataRecordSingleDataPoint sdsdr = new StockDataRecordSingleDataPoint(bar.Date, bar.Close);
            sdsdr.WriteData(bw);
          }
          StockDataRecordSingleDataPoint.WriteEndRecord(bw);
        }
        FileTokens.WriteEndStock(bw);
      }
    }
  }
}
