using System;
using System.Collections.Generic;
using System.IO;
using FileDB;
using JalveVel.Core;
using Xunit;

namespace JalveVel.Tests;

public class FoundationsTests
{
    static readonly DateTime D0 = new DateTime(2024, 1, 2);

    // A data file framed the way TaskCreateSnapshot (full records) and DataUpdatePkgManager (single points) write it.
    static string WriteSnapshot(StockDataRecordType type, params (string Symbol, int Bars)[] symbols)
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".erd");
        using var bw = new BinaryWriter(File.Create(file));
        new DataMetadata(D0, "T", "D", type).WriteMetadata(bw);
        bool single = type == StockDataRecordType.DataPoint_1Way;
        foreach (var (symbol, bars) in symbols)
        {
            FileTokens.WriteBeginHeader(bw); new StockHeaderRecord(symbol, symbol + " Inc").WriteHeader(bw); FileTokens.WriteEndHeader(bw);
            FileTokens.WriteBeginStock(bw);
            for (int i = 0; i < bars; i++)
                if (single) new StockDataRecordSingleDataPoint(D0.AddDays(i), 11 + i).WriteData(bw);
                else new StockDataRecord(D0.AddDays(i), 10 + i, 12 + i, 9 + i, 11 + i, (uint)(100 * i)).WriteData(bw);
            if (single) StockDataRecordSingleDataPoint.WriteEndRecord(bw); else StockDataRecord.WriteEndRecord(bw);
            FileTokens.WriteEndStock(bw);
        }
        return file;
    }

    // Indexes the file with TaskCreateIndex, as SnapshotCreationManager does, and reads the .eri back.
    static (IndexMetadata, Dictionary<string, IndexRecord>) Index(string erd)
    {
        new TaskCreateIndex(erd).TaskStart(null);
        using var br = new BinaryReader(File.OpenRead(Path.ChangeExtension(erd, "eri")));
        var md = default(IndexMetadata);
        Assert.True(md.ReadIndexMetadata(br));
        var records = new Dictionary<string, IndexRecord>();
        while (br.BaseStream.Position < br.BaseStream.Length) { var r = default(IndexRecord); r.ReadIndexData(br); records.Add(r.symbol, r); }
        return (md, records);
    }

    [Fact]
    public void IndexedSnapshotGivesBackEachSymbolsBars()
    {
        var erd = WriteSnapshot(StockDataRecordType.DataPoint_5Way, ("AAA", 3), ("BBB", 2));
        var (md, index) = Index(erd);
        Assert.Equal(StockDataRecordType.Normal, md.StockDataRecordType);
        Assert.Equal(("T", "D", new FileInfo(erd).Length), (md.Title, md.Description, md.FileSize));
        using var br = new BinaryReader(File.OpenRead(erd));
        foreach (var (symbol, bars) in new[] { ("AAA", 3), ("BBB", 2) })
        {
            var r = index[symbol];
            Assert.Equal((symbol + " Inc", D0, D0.AddDays(bars - 1)), (r.name, r.from, r.to));
            // SnapshotInfoProxy's count: the span holds the bars and one end record.
            Assert.Equal(bars, (int)(r.stop - r.start) / md.SizeOfDataRecord - 1);
            br.BaseStream.Seek(r.start, SeekOrigin.Begin);
            var rec = new StockDataRecord();
            for (int i = 0; i < bars; i++)
            {
                rec.ReadData(br);
                Assert.Equal((D0.AddDays(i), 10.0 + i, 12.0 + i, 9.0 + i, 11.0 + i, (uint)(100 * i)), (rec.Date, rec.open, rec.high, rec.low, rec.close, rec.volume));
            }
            rec.ReadData(br);
            Assert.True(rec.IsEndRecord());
        }
    }

    [Fact]
    public void SinglePointRecordsEndRecordsAndBadHeaders()
    {
        var (md, index) = Index(WriteSnapshot(StockDataRecordType.DataPoint_1Way, ("AAA", 2), ("NONE", 0)));
        Assert.Equal(16, md.SizeOfDataRecord);
        Assert.Equal((D0, D0.AddDays(1), 2), (index["AAA"].from, index["AAA"].to, (int)(index["AAA"].stop - index["AAA"].start) / 16 - 1));
        // A symbol with only its end record has no bars and the 0001-02-03 placeholder dates.
        var none = index["NONE"];
        Assert.Equal((new DateTime(1, 2, 3), new DateTime(1, 2, 3), 0), (none.from, none.to, (int)(none.stop - none.start) / 16 - 1));

        var bad = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".erd");
        File.WriteAllBytes(bad, new byte[64]);
        Assert.True(new TaskCreateIndex(bad).CreateIndex());
        Assert.False(File.Exists(Path.ChangeExtension(bad, "eri")));
    }

    [Fact]
    public void DevServerVariablePointsServerBaseAtIt()
    {
        string old = Environment.GetEnvironmentVariable(ServerBase.DevServerEnvVar);
        try
        {
            Environment.SetEnvironmentVariable(ServerBase.DevServerEnvVar, "http://127.0.0.1:5057");
            typeof(ServerBase).TypeInitializer.Invoke(null, null);
            Assert.Equal("http://127.0.0.1:5057/", ServerBase.Address);
            Assert.Equal("http://127.0.0.1:5057/details.aspx", ServerBase.TryDevUriBuilder("details.aspx").ToString());
            Environment.SetEnvironmentVariable(ServerBase.DevServerEnvVar, null);
            typeof(ServerBase).TypeInitializer.Invoke(null, null);
            Assert.Equal(ServerBase.ProductionAddress, ServerBase.Address);
            Assert.Null(ServerBase.TryDevUriBuilder("details.aspx"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(ServerBase.DevServerEnvVar, old);
            typeof(ServerBase).TypeInitializer.Invoke(null, null);
        }
    }
}
