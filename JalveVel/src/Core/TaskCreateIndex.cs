/*
 * Reads a snapshot .erd file in the layout TaskApplyPartialSnapshot writes and produces a matching
 * .eri index. The index starts with metadata copied from the data file plus the file size. It then
 * holds one record per stock with its symbol, name, byte range and first and last dates.
 * CreateIndex returns true only when it gives up on invalid data; DoTask turns that result into an
 * exception.
 */
using JalveVel.Business;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace JalveVel.Core
{
    /// <summary>
    /// Task to create an index of a snapshot .erd based file for quicker loading when working with UI widgets.
    /// </summary>
    internal sealed class TaskCreateIndex : TaskBase
    {
        string filenameSnapshot;

        /// <summary>
        /// Only stores the path; no file is opened until CreateIndex runs.
        /// </summary>
        public TaskCreateIndex(string filenameSnapshot)
        {
            this.filenameSnapshot = filenameSnapshot;
        }
        protected override bool DoTask()
        {
            // TaskStart reports a failure only by an exception, and CreateIndex returns true for
            // a snapshot whose metadata cannot be read.
            if (CreateIndex())
                throw new InvalidDataException("Snapshot metadata cannot be read: " + filenameSnapshot);
            return false;
        }

        protected override string DisplayName
        {
            get { return "Create Snapshot Index"; }
        }

        internal bool CreateIndex()
        {
            String inputFile = filenameSnapshot;
            // The index sits beside the snapshot with its extension swapped, so data.erd gives
            // data.eri.
            String outputFile = Path.ChangeExtension(inputFile, "eri");

            bool quit = false;

            ReportProgress(0, "Creating Index...", 0);
            // Any earlier index is removed so a failure below cannot leave a stale one in place.
            if (File.Exists(outputFile))
                File.Delete(outputFile);

            try
            {
                using (FileStream fsIndex = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
                {
                    using (BinaryWriter bw = new BinaryWriter(fsIndex))
                    {
                        using (FileStream fsRead = new FileStream(inputFile, FileMode.Open, FileAccess.Read))
                        {
                            using (BinaryReader br = new BinaryReader(fsRead))
                            {
                                try
                                {
                                    long fileSize = fsRead.Length;

                                    int progress = 0;
                                    FileDB.DataMetadata dataMetadata = default;
                                    // Unreadable metadata becomes InvalidDataException, which the
                                    // outer catch turns into a deleted index and a true result.
                                    if (!dataMetadata.ReadMetadata(br))
                                    {
                                        throw new System.IO.InvalidDataException();
                                    }

                                    // The data file's byte length is stored in the index metadata
                                    // along with the data file's own fields.
                                    FileDB.IndexMetadata indexMetadata = new FileDB.IndexMetadata(dataMetadata.CreatedDate, fileSize, dataMetadata.Title, dataMetadata.Description, dataMetadata.StockDataRecordType);

                                    indexMetadata.WriteIndexMetadata(bw);

                                    do
                                    {
                                        FileDB.FileTokens.ReadBeginHeader(br);
                                        FileDB.StockHeaderRecord header = default;

                                        header.ReadHeader(br);
                                        FileDB.FileTokens.ReadEndHeader(br);

                                        FileDB.FileTokens.ReadBeginStock(br);
                                        string symbol = header.Symbol;
                                        string name = header.Name;

                                        // Taken after the begin-stock token, so it points at the
                                        // stock's first data record.
                                        long offset = fsRead.Position;

                                        FileDB.IStockDataRecord data;

                                        // The record type from the metadata decides how each data
                                        // record is read: single-value records for DataPoint_1Way,
                                        // five-value records otherwise.
                                        if (indexMetadata.StockDataRecordType == FileDB.StockDataRecordType.DataPoint_1Way)
                                            data = new FileDB.StockDataRecordSingleDataPoint();
                                        else
                                            data = new FileDB.StockDataRecord();

                                        DateTime dateFirst = new DateTime(1, 2, 3); // default query is date == 01-02-0003
                                        ;                                           // assume empty file.

                                        DateTime dateLast = new DateTime(1, 2, 3);
                                        data.ReadData(br);

                                        // When the first record read is already the end marker,
                                        // the stock is indexed with the sentinel date for both
                                        // first and last.
                                        if (!data.IsEndRecord())
                                        {

                                            dateFirst = data.Date;
                                            dateLast = data.Date;
                                            do
                                            {
                                                data.ReadData(br);
                                                if (!data.IsEndRecord())
                                                {
                                                    dateLast = data.Date;
                                                }

                                            } while (!data.IsEndRecord());
                                        }

                                        // Taken after the end record but before the end-stock
                                        // token is read.
                                        long endOffset = fsRead.Position;
                                        FileDB.FileTokens.ReadEndStock(br);

                                        FileDB.IndexRecord indexData = new FileDB.IndexRecord(symbol, name, offset, endOffset, dateFirst, dateLast);

                                        indexData.WriteIndexData(bw);

                                        // Byte-based progress: an endOffset of 500 in a 2000-byte
                                        // file reports 25.
                                        progress = (int)(((double)endOffset / (double)fileSize) * 100);
                                        ReportProgress(progress, "Building Index", 0);
                                        // quit stays false here. The loop ends when a read runs
                                        // past the end of the file and throws
                                        // EndOfStreamException, which is caught below, so a
                                        // complete file returns false.
                                        quit = false;

                                    } while (!quit);

                                    Log.Debug("Index creation canceled by user");
                                }
                                catch (System.IO.EndOfStreamException)
                                {
                                    // End of file: all stocks indexed.
                                }

                            }
                        }
                    }
                }

            }
            catch (System.IO.InvalidDataException)
            {
                // The catch runs after every using block has disposed its stream, so the index
                // file is closed before it is deleted.
                if (File.Exists(outputFile))
                    File.Delete(outputFile);

                quit = true;
            }

            return (quit);
        }

    }
}
