/*
 * Builds a new snapshot file by applying a partial snapshot on top of a base snapshot. For each
 * symbol in the partial snapshot, its bars are either merged with the base bars or written as they
 * are, and then written as header and data records. The output is a new .erd file beside the base
 * file. Once the file is closed, TaskCreateIndex builds the .eri index for it. After that,
 * OutputSnapshotFilename is set.
 */
using JalveVel.Business;
using JalveVel.Edge;
using SpreadsheetGear;
using SpreadsheetGear.Advanced.Cells;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalveVel.Core
{
    internal class TaskApplyPartialSnapshot : TaskBase
    {
        protected override string DisplayName
        {
            get { return "TaskApplyPartialEodData"; }
        }

        /// <summary>
        /// The caller sets both input paths before starting the task; both files are opened through
        /// SnapshotInfoProxy.
        /// </summary>
        public string InputBaseSnapshotFilename;
        public string InputPartialSnapshotFilename;
        /// <summary>
        /// Assigned only at the end of applyDiffSnapshot, after the index has been built, so a
        /// failed run leaves it unchanged.
        /// </summary>
        public string OutputSnapshotFilename;

        protected override bool DoTask()
        {
            applyDiffSnapshot();

            return false;
        }

        private void applyDiffSnapshot()
        {
            SnapshotInfoProxy baseSnapshot = new SnapshotInfoProxy(InputBaseSnapshotFilename);
            SnapshotInfoProxy partialSnapshot = new SnapshotInfoProxy(InputPartialSnapshotFilename);
            Version baseVersion = baseSnapshot.DescriptionMetadata.Version;
            Version partialVersion = partialSnapshot.DescriptionMetadata.Version;

            List<SnapshotSymbolInfo> diffList = partialSnapshot.SymbolInfos;
            List<SnapshotSymbolInfo> baseList = baseSnapshot.SymbolInfos;
            // Used for symbol lookups while walking the partial list; Dictionary.Add throws if the
            // base snapshot lists the same symbol twice.
            Dictionary<string, SnapshotSymbolInfo> baseSymbols = new Dictionary<string, SnapshotSymbolInfo>();
            foreach (SnapshotSymbolInfo baseSymbol in baseList)
            {
                baseSymbols.Add(baseSymbol.Symbol, baseSymbol);
            }

            String diffDataFile;
            string fnd = Path.GetDirectoryName(InputBaseSnapshotFilename);
            string fndNoExt = Path.GetFileNameWithoutExtension(InputBaseSnapshotFilename);
            // The output goes into the base file's directory and is named from the partial file's
            // name with "_applied.erd" appended.
            diffDataFile = Path.Combine(fnd, StringUtilities.GetFilenameWithoutAllExtensions(InputPartialSnapshotFilename) + "_applied.erd");

            // FileMode.CreateNew below throws if the file already exists, so a leftover from an
            // earlier run is deleted first.
            if (File.Exists(diffDataFile))
                File.Delete(diffDataFile);

            using (FileStream dbfs = new FileStream(diffDataFile, FileMode.CreateNew))
            {
                using (BinaryWriter bw = new BinaryWriter(dbfs))
                {
                    // The metadata block comes first: the current time, the partial snapshot's
                    // title and description, and the five-value record type that CreateIndex reads
                    // back.
                    FileDB.DataMetadata dataMetadata = new FileDB.DataMetadata(DateTime.Now, partialSnapshot.Metadata.Title, partialSnapshot.Metadata.Description, FileDB.StockDataRecordType.DataPoint_5Way);
                    dataMetadata.WriteMetadata(bw);

                    int symbolCount = 0;
                    int symbolSetCount = diffList.Count;
                    foreach (var diffSymbol in diffList)
                    {
                        // symbolCount is incremented before the division, so with 50 symbols the
                        // 10th reports (10 / 50) * 100 = 20 and the last reports 100.
                        var progressSymbol = (int)(((double)++symbolCount / (double)symbolSetCount) * 100);
                        ReportProgress(progressSymbol, $"Applying partial update {partialVersion} to {baseVersion}: {diffSymbol.Symbol}", 0);
                        List<Bar> diffSeries = partialSnapshot.GetBarsFromFile(diffSymbol.Symbol);

                        // An empty partial series writes nothing for that symbol; skipping it here
                        // also keeps mergeDiffAndBase from indexing into an empty list.
                        if (diffSeries.Count == 0)
                        {
                            continue;
                        }

                        bool bFoundInBase = baseSymbols.ContainsKey(diffSymbol.Symbol);
                        List<Bar>? baseSeries = null;
                        List<Bar> mergedSeries = new List<Bar>();

                        if (bFoundInBase)
                            baseSeries = baseSnapshot.GetBarsFromFile(diffSymbol.Symbol);

                        // Symbols that are only in the partial snapshot are copied unchanged;
                        // symbols that are only in the base never reach this loop and so are not
                        // in the output.
                        if (!bFoundInBase)
                        {
                            mergedSeries = diffSeries;
                        }
                        else
                        {
                            mergedSeries = mergeDiffAndBase(baseSeries!, diffSeries);
                        }

                        if (mergedSeries.Count > 0)
                        {
                            // Each stock is written as begin-header, header, end-header,
                            // begin-stock, its data records, an end record, then end-stock, which
                            // is the order CreateIndex reads.
                            FileDB.StockHeaderRecord header = new FileDB.StockHeaderRecord(diffSymbol.Symbol, diffSymbol.Name);
                            FileDB.FileTokens.WriteBeginHeader(bw);
                            header.WriteHeader(bw);
                            FileDB.FileTokens.WriteEndHeader(bw);

                            FileDB.FileTokens.WriteBeginStock(bw);
                            foreach (Bar bar in mergedSeries)
                            {
                                FileDB.StockDataRecord sdr = new FileDB.StockDataRecord(bar.Date, bar.Open, bar.High, bar.Low, bar.Close, (uint)bar.Volume);

                                sdr.WriteData(bw);
                            }
                            FileDB.StockDataRecord.WriteEndRecord(bw);
                            FileDB.FileTokens.WriteEndStock(bw);
                        }
                    }
                }
            }

            // Runs synchronously once the writer and stream are disposed, passing this task's
            // progress so index building reports through the same channel.
            TaskCreateIndex createIndexTask = new TaskCreateIndex(diffDataFile);
            createIndexTask.TaskStart(this.progress);

            this.OutputSnapshotFilename = diffDataFile;
        }

        /// <summary>
        /// Merges two date-ordered series so that a partial bar replaces a base bar with the same
        /// date. For example, base dates 1,2,3 and partial dates 3,4 give 1 and 2 from the base,
        /// then 3 and 4 from the partial. diffSeries must hold at least one bar.
        /// </summary>
        private static List<Bar> mergeDiffAndBase(List<Bar> baseSeries, List<Bar> diffSeries)
        {
            List<Bar> mergeSeries = new List<Bar>();

            // With no base bars, the partial list itself is returned, not a copy.
            if (baseSeries.Count == 0)
                return diffSeries;

            int baseIndex = 0;
            int diffIndex = 0;

            DateTime date = baseSeries[baseIndex].Date;
            double open = baseSeries[baseIndex].Open;
            double high = baseSeries[baseIndex].High;
            double low = baseSeries[baseIndex].Low;
            double close = baseSeries[baseIndex].Close;
            Double volume = baseSeries[baseIndex].Volume;

            do
            {
                // Base bars strictly earlier than the current partial bar are emitted first; the
                // loop stops once every partial bar is emitted, so base bars dated after the last
                // partial bar are not carried over.
                if (baseIndex < baseSeries.Count && baseSeries[baseIndex].Date < diffSeries[diffIndex].Date)
                {
                    date = baseSeries[baseIndex].Date;
                    open = baseSeries[baseIndex].Open;
                    high = baseSeries[baseIndex].High;
                    low = baseSeries[baseIndex].Low;
                    close = baseSeries[baseIndex].Close;
                    volume = baseSeries[baseIndex].Volume;
                    baseIndex++;
                }
                else
                {
                    date = diffSeries[diffIndex].Date;
                    open = diffSeries[diffIndex].Open;
                    high = diffSeries[diffIndex].High;
                    low = diffSeries[diffIndex].Low;
                    close = diffSeries[diffIndex].Close;
                    volume = diffSeries[diffIndex].Volume;
                    // Also advances the base index when the base bar has the same date, so the
                    // partial bar replaces that base bar.
                    if (baseIndex < baseSeries.Count && baseSeries[baseIndex].Date == diffSeries[diffIndex].Date)
                        baseIndex++;
                    diffIndex++;
                }

                mergeSeries.Add(new Bar(date, open, high, low, close, volume));

            } while (diffIndex < diffSeries.Count);

            return mergeSeries;
        }

        /// <summary>
        /// Writes one worksheet row per bar, starting at the last row of the ER_DATA name: symbol
        /// text, date as a workbook serial number, then open, high, low, close and volume in
        /// columns 0 to 6. The formulas of templateDataRange are pasted at each row's first cell.
        /// </summary>
        private static void appendDiffBarsToWorksheet(string symbol, List<Bar> diffBars, IWorksheet dataSheet, IRange templateDataRange)
        {
            // Determine last data row
            IRange erDataRange = dataSheet.Names["ER_DATA"].RefersToRange;
            int lastRow = erDataRange[erDataRange.RowCount - 1, 0].Row; // last row of active sheet within ER_DATA
            int row = lastRow;

            IValues values = (IValues)dataSheet;
            foreach (Bar bar in diffBars)
            {
                values.SetText(row, 0, symbol);
                values.SetNumber(row, 1, dataSheet.Workbook.DateTimeToNumber(bar.Date));
                values.SetNumber(row, 2, bar.Open);
                values.SetNumber(row, 3, bar.High);
                values.SetNumber(row, 4, bar.Low);
                values.SetNumber(row, 5, bar.Close);
                values.SetNumber(row, 6, bar.Volume);
                templateDataRange .Copy(dataSheet.Range[row, 0], PasteType.Formulas, PasteOperation.None, false, false);

                row++;
            }

            // ER_DATA is redefined from its original top row down to one row past the last written
            // row. For example, rows 5 to 9 with two bars written at rows 9 and 10 become rows 5
            // to 11.
            erDataRange = dataSheet.Range[erDataRange.Row, erDataRange.Column, row, erDataRange.ColumnCount - 1];
            dataSheet.Names.Add("ER_DATA", "=" + erDataRange);
        }

    }
}
