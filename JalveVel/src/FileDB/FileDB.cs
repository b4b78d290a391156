// FileDB: the local binary price database. A data file (.erd) holds a DataMetadata header, then per
// symbol: header tokens around a StockHeaderRecord, stock tokens around its fixed-size records and an
// end record. The index file (.eri) holds an IndexMetadata, then one IndexRecord per symbol.
using System;
using System.IO;
using System.Threading;
using JalveVel.Core;

namespace FileDB
{
    /// <summary>Normal and DataPoint_5Way are the same full OHLCV record; DataPoint_1Way holds date and close.</summary>
    internal enum StockDataRecordType { Normal = 0, DataPoint_5Way = Normal, DataPoint_1Way = 1 }

    /// <summary>
    /// Shared across the whole process: a single lock that readers and writers of the price files
    /// take, and the event raised after a database changes.
    /// </summary>
    internal static class Instance
    {
        /// <summary>
        /// With SupportsRecursion, a thread that holds the write lock may also take the read lock,
        /// and a reader may re-enter the read lock. Upgrading from a read lock to a write lock
        /// still throws.
        /// </summary>
        public static readonly ReaderWriterLockSlim Lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public static event EventHandler<FileDBUpdatedEventArgs> FileDBUpdated;

        /// <summary>
        /// With no subscribers this does nothing. Handlers run synchronously on the thread that
        /// raises the event.
        /// </summary>
        public static void RaiseFileDbUpdatedEvent(object sender, FileDBUpdatedEventArgs e) => FileDBUpdated?.Invoke(sender, e);

        // Snapshots are opened per read, so no extra-data snapshot is held open to be closed here.
        public static void ClearCachedExtraDataSnapshots() { }
    }

    /// <summary>
    /// Single-byte markers around each header and stock block. A mismatched byte throws at once, so
    /// a misaligned stream fails at the next marker instead of yielding wrong records.
    /// </summary>
    internal static class FileTokens
    {
        /// <summary>
        /// A record whose date equals this value ends a stock's record run, so a real bar with this
        /// date would be read as the end.
        /// </summary>
        internal static readonly DateTime EndRecordDate = new DateTime(1, 2, 3);

        public static void WriteBeginHeader(BinaryWriter bw) => bw.Write((byte)'H');
        public static void WriteEndHeader(BinaryWriter bw) => bw.Write((byte)'h');
        public static void WriteBeginStock(BinaryWriter bw) => bw.Write((byte)'S');
        public static void WriteEndStock(BinaryWriter bw) => bw.Write((byte)'s');
        public static void ReadBeginHeader(BinaryReader br) => Expect(br, 'H');
        public static void ReadEndHeader(BinaryReader br) => Expect(br, 'h');
        public static void ReadBeginStock(BinaryReader br) => Expect(br, 'S');
        public static void ReadEndStock(BinaryReader br) => Expect(br, 's');

        /// <summary>
        /// All tokens are ASCII letters, so comparing the raw byte with the char is exact.
        /// </summary>
        private static void Expect(BinaryReader br, char token)
        {
            if (br.ReadByte() != token) throw new InvalidDataException("FileDB: token '" + token + "' expected");
        }
    }

    internal struct DataMetadata
    {
        private const int Magic = 0x31445245; // "ERD1"
        public DateTime CreatedDate;
        public string Title;
        public string Description;
        public StockDataRecordType StockDataRecordType;

        public DataMetadata(DateTime createdDate, string title, string description, StockDataRecordType type)
        {
            CreatedDate = createdDate; Title = title; Description = description; StockDataRecordType = type;
        }

        public void WriteMetadata(BinaryWriter bw)
        {
            // Null texts are written as "", so reading them back gives empty strings, not null.
            // The strings are length-prefixed by BinaryWriter.
            bw.Write(Magic); bw.Write(CreatedDate.Ticks); bw.Write(Title ?? ""); bw.Write(Description ?? ""); bw.Write((int)StockDataRecordType);
        }

        public bool ReadMetadata(BinaryReader br)
        {
            // On a wrong magic value the fields are left untouched, but the stream has already
            // advanced four bytes.
            if (br.ReadInt32() != Magic) return false;
            CreatedDate = new DateTime(br.ReadInt64()); Title = br.ReadString(); Description = br.ReadString();
            // The cast accepts any int, including values that match no enum member.
            StockDataRecordType = (StockDataRecordType)br.ReadInt32();
            return true;
        }
    }

    internal struct StockHeaderRecord
    {
        public string Symbol;
        public string Name;

        public StockHeaderRecord(string symbol, string name) { Symbol = symbol; Name = name; }

        public void WriteHeader(BinaryWriter bw) { bw.Write(Symbol ?? ""); bw.Write(Name ?? ""); }

        public void ReadHeader(BinaryReader br) { Symbol = br.ReadString(); Name = br.ReadString(); }
    }

    internal interface IStockDataRecord
    {
        DateTime Date { get; }
        void ReadData(BinaryReader br);
        bool IsEndRecord();
    }

    internal struct StockDataRecord : IStockDataRecord
    {
        /// <summary>
        /// 44 bytes = 8 for the date ticks + 4 doubles of 8 bytes + 4 for the uint volume.
        /// </summary>
        public const int SizeOfRecord = 44;
        public DateTime date;
        public double open, high, low, close;
        public uint volume;

        public StockDataRecord(DateTime date, double open, double high, double low, double close, uint volume)
        {
            this.date = date; this.open = open; this.high = high; this.low = low; this.close = close; this.volume = volume;
        }

        public DateTime Date => date;

        public void ReadData(BinaryReader br)
        {
            // The read order must mirror WriteData field for field, or every later record will be
            // misread.
            date = new DateTime(br.ReadInt64()); open = br.ReadDouble(); high = br.ReadDouble(); low = br.ReadDouble();
            close = br.ReadDouble(); volume = br.ReadUInt32();
        }

        public void WriteData(BinaryWriter bw)
        {
            bw.Write(date.Ticks); bw.Write(open); bw.Write(high); bw.Write(low); bw.Write(close); bw.Write(volume);
        }

        /// <summary>
        /// Only the date is compared; the prices and volume of an end record are ignored.
        /// </summary>
        public bool IsEndRecord() => date == FileTokens.EndRecordDate;

        /// <summary>
        /// The end record is a full-size record holding zeros, so it takes SizeOfRecord bytes like
        /// the data records.
        /// </summary>
        public static void WriteEndRecord(BinaryWriter bw) => new StockDataRecord(FileTokens.EndRecordDate, 0, 0, 0, 0, 0).WriteData(bw);
    }

    internal struct StockDataRecordSingleDataPoint : IStockDataRecord
    {
        /// <summary>
        /// 16 bytes = 8 for the date ticks + 8 for the close.
        /// </summary>
        public const int SizeOfRecord = 16;
        public DateTime date;
        public double close;

        public StockDataRecordSingleDataPoint(DateTime date, double close) { this.date = date; this.close = close; }

        public DateTime Date => date;

        public void ReadData(BinaryReader br) { date = new DateTime(br.ReadInt64()); close = br.ReadDouble(); }

        public void WriteData(BinaryWriter bw) { bw.Write(date.Ticks); bw.Write(close); }

        public bool IsEndRecord() => date == FileTokens.EndRecordDate;

        public static void WriteEndRecord(BinaryWriter bw) => new StockDataRecordSingleDataPoint(FileTokens.EndRecordDate, 0).WriteData(bw);
    }

    internal struct IndexMetadata
    {
        private const int Magic = 0x31495245; // "ERI1"
        public DateTime CreatedDate;
        public long FileSize;
        public string Title;
        public string Description;
        public StockDataRecordType StockDataRecordType;
        public int SizeOfDataRecord;

        public IndexMetadata(DateTime createdDate, long fileSize, string title, string description, StockDataRecordType type)
        {
            CreatedDate = createdDate; FileSize = fileSize; Title = title; Description = description; StockDataRecordType = type;
            // DataPoint_1Way gives 16 bytes. Normal, which DataPoint_5Way shares, gives 44.
            SizeOfDataRecord = type == StockDataRecordType.DataPoint_1Way ? StockDataRecordSingleDataPoint.SizeOfRecord : StockDataRecord.SizeOfRecord;
        }

        public void WriteIndexMetadata(BinaryWriter bw)
        {
            bw.Write(Magic); bw.Write(CreatedDate.Ticks); bw.Write(FileSize); bw.Write(Title ?? ""); bw.Write(Description ?? "");
            bw.Write((int)StockDataRecordType); bw.Write(SizeOfDataRecord);
        }

        public bool ReadIndexMetadata(BinaryReader br)
        {
            if (br.ReadInt32() != Magic) return false;
            CreatedDate = new DateTime(br.ReadInt64()); FileSize = br.ReadInt64(); Title = br.ReadString(); Description = br.ReadString();
            // The record size is taken from the file as stored, not recomputed from the record
            // type.
            StockDataRecordType = (StockDataRecordType)br.ReadInt32(); SizeOfDataRecord = br.ReadInt32();
            return true;
        }
    }

    internal struct IndexRecord
    {
        public string symbol, name;
        public long start, stop;
        public DateTime from, to;

        public IndexRecord(string symbol, string name, long start, long stop, DateTime from, DateTime to)
        {
            this.symbol = symbol; this.name = name; this.start = start; this.stop = stop; this.from = from; this.to = to;
        }

        public void WriteIndexData(BinaryWriter bw)
        {
            // A null symbol or name is stored as "". The dates are stored as Int64 ticks.
            bw.Write(symbol ?? ""); bw.Write(name ?? ""); bw.Write(start); bw.Write(stop); bw.Write(from.Ticks); bw.Write(to.Ticks);
        }

        public void ReadIndexData(BinaryReader br)
        {
            symbol = br.ReadString(); name = br.ReadString(); start = br.ReadInt64(); stop = br.ReadInt64();
            from = new DateTime(br.ReadInt64()); to = new DateTime(br.ReadInt64());
        }
    }
}

namespace JalveVel.Core
{
    /// <summary>
    /// Carries the name of the database file that changed, as a public readonly field.
    /// </summary>
    internal class FileDBUpdatedEventArgs : EventArgs
    {
        public readonly string filenameDb;

        public FileDBUpdatedEventArgs(string filenameDb) { this.filenameDb = filenameDb; }
    }
}
