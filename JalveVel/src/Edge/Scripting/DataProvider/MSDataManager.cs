/*
 * Loads a symbol's bars from a MetaStock folder. GetData finds the symbol in the MASTER index that
 * ReadMaster parses, then opens the F<n>.DAT file that the record names. It decodes each
 * fixed-length record of 4-byte MBF fields into open, high, low, close, volume and an OLE date,
 * and hands them to a CommonDataProvider. StartTime and EndTime filter records as they are read,
 * and Limit then keeps the newest rows. Each call rereads both files from disk.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace JalveVel.Edge.Scripting.DataProvider
{
    /// <summary>
    /// Reads one folder of legacy MetaStock files: the MASTER index of securities and their
    /// F&lt;n&gt;.DAT price files of MBF-number records (date YYMMDD since 1900, then the prices).
    /// </summary>
    internal sealed class MSDataManager : DataManagerBase
    {
        readonly string folder;

        public MSDataManager(string folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// File names match ignoring case, so MASTER or master both count; a missing folder gives
        /// null instead of an exception.
        /// </summary>
        static string FindFile(string dir, string name) =>
            Directory.Exists(dir) ? Directory.GetFiles(dir).FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase)) : null;

        public static bool IsMetaStockDir(string dir) => FindFile(dir, "MASTER") != null;

        List<MetaStockFileDB.MasterRecord> ReadMaster()
        {
            var records = new List<MetaStockFileDB.MasterRecord>();
            string master = FindFile(folder, "MASTER");
            if (master == null) return records;
            using (var br = new BinaryReader(File.OpenRead(master), Encoding.ASCII))
            {
                var header = new MetaStockFileDB.MasterHeader();
                header.ReadData(br);
                // Reads at most the header's count of records, and stops early once fewer than 53
                // bytes remain, so a short file yields only the records it fully holds.
                for (int i = 0; i < header.numFiles && br.BaseStream.Length - br.BaseStream.Position >= 53; i++)
                {
                    var record = new MetaStockFileDB.MasterRecord();
                    record.ReadData(br);
                    records.Add(record);
                }
            }
            return records;
        }

        static string Clean(string s) => s.Trim('\0', ' ');

        /// <summary>Symbol and name of every security in the folder.</summary>
        public DataTable GetSymbolList()
        {
            var table = new DataTable();
            table.Columns.Add("Symbol");
            table.Columns.Add("Name");
            foreach (var record in ReadMaster()) table.Rows.Add(Clean(record.symbol), Clean(record.security));
            return table;
        }

        public override IDataProvider GetData(string Code)
        {
            var result = new CommonDataProvider(this) { FutureBars = FutureBars };
            var record = ReadMaster().FirstOrDefault(r => string.Equals(Clean(r.symbol), Code, StringComparison.OrdinalIgnoreCase));
            string file = record.symbol == null ? null : FindFile(folder, $"F{record.fileNumber}.DAT");
            // With no matching symbol or no data file, the provider comes back empty, with only
            // FutureBars set.
            if (file == null) return result;
            result.SetStringData("Code", Code);
            result.SetStringData("Name", Clean(record.security));
            int fields = record.numFieldsPerRecord, length = record.length;
            // Field positions: date first, then [time,] [open,] high, low, close, volume.
            int time = fields >= 8 ? 1 : -1, open = fields >= 6 ? (fields >= 8 ? 2 : 1) : -1, high = open + 1;
            // With fewer than 6 fields there is no open, so high moves to field 1. For example, 5
            // fields give high 1, low 2, close 3 and volume 4, while 7 fields give open 1, high 2,
            // low 3, close 4 and volume 5.
            if (open < 0) high = 1;
            var rows = new List<double[]>();
            byte[] bytes = File.ReadAllBytes(file);
            // Starting one record length in skips the first record, and the bound drops a trailing
            // partial record.
            for (int pos = length; pos + length <= bytes.Length; pos += length)
            {
                double F(int field) => field < 0 ? double.NaN : MetaStockFileDB.MbfToDouble(bytes, pos + 4 * field);
                int ymd = (int)F(0);
                var date = new DateTime(ymd / 10000 + 1900, ymd / 100 % 100, ymd % 100);
                // The time field is HHMMSS: dividing by 100 drops the seconds, so 93000 gives 930,
                // which is nine hours and thirty minutes.
                if (time >= 0) { int hhmm = (int)F(time) / 100; date = date.AddHours(hhmm / 100).AddMinutes(hhmm % 100); }
                if (date < StartTime || date > EndTime) continue;
                double close = F(high + 2);
                // A missing open repeats the close. A missing volume field is NaN, which happens
                // when the record has only 4 fields.
                rows.Add(new[] { open < 0 ? close : F(open), F(high), F(high + 1), close, high + 3 < fields ? F(high + 3) : double.NaN, date.ToOADate() });
            }
            // Limit counts only rows already inside the window; for example, 300 rows with Limit
            // 100 keep rows 200 to 299.
            if (Limit > 0 && rows.Count > Limit) rows = rows.Skip(rows.Count - Limit).ToList();
            result.LoadBinary(Enumerable.Range(0, 6).Select(c => rows.Select(r => r[c]).ToArray()).ToArray());
            return result;
        }
    }
}
