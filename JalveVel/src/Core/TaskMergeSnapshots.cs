/*
 * Concatenates several snapshot files into one new temporary snapshot. DoTask names the output
 * after the first input and copies only that input's metadata block. It then appends each input's
 * symbol blocks in list order, dropping any _INDEX symbol, and finally raises snapshotsMerged with
 * the output path. appendDataMetaData must run before the first appendSnapshotData so the output
 * starts with exactly one metadata block.
 */
using JalveVel.Core;
using FileDB;
using JalveVel.Edge.DataProviders;
using System;
using System.Collections.Generic;
using System.IO;
using JalveVel.Business;

namespace JalveVel.Core;

internal sealed class TaskMergeSnapshots : TaskBase
{
    internal event EventHandler<SnapshotCreatedEventArgs> snapshotsMerged;
    private List<string> snapshotList = null;
    /// <summary>
    /// Path of the merged output; set by DoTask.
    /// </summary>
    public string FilenameMerged;

    internal TaskMergeSnapshots(List<string> snapshotList) {
        this.snapshotList = snapshotList;
    }

    private void raiseSnapshotsMerged(string filename) {
        if (this.snapshotsMerged != null) {
            SnapshotCreatedEventArgs args = new SnapshotCreatedEventArgs(filename);
            this.snapshotsMerged(this, args);
        }
    }

    protected override bool DoTask() {
        // No inputs means no output file and no event.
        if (this.snapshotList == null || this.snapshotList.Count == 0) {
            return false;
        }
        bool cancel = false;
        // The output name derives from the first input, e.g. daily.erd gives the template
        // daily_merged{0}.erd for GetTempFileName to fill in.
        string template = Path.GetFileNameWithoutExtension(snapshotList[0]) + "_merged{0}.erd";
        if (!FileHelpers.GetTempFileName(PathResolver.AppDataTempSnapshotsDir, template, out this.FilenameMerged)) {
            Serilog.Log.Debug("Temporary Filename could not be found for MergeSnapshotsTask");
            // If no free temporary name is found, a fixed fallback name in the same folder is
            // used.
            this.FilenameMerged = Path.Combine(PathResolver.AppDataTempSnapshotsDir, "ChangeThisName.erd");
        }
        // The appends below open in Append mode, so an old file at this path would otherwise keep
        // its contents ahead of the merge.
        if (File.Exists(FilenameMerged)) {
            File.Delete(FilenameMerged);
        }
        this.appendDataMetaData(FilenameMerged, snapshotList[0]);
        // The first input is read again here for its symbols; its metadata was already written
        // once above.
        foreach (string filename in snapshotList) {
            this.appendSnapshotData(FilenameMerged, filename);
        }

        if (!cancel) {
            this.raiseSnapshotsMerged(FilenameMerged);
        }
        return cancel;
    }

    internal void appendDataMetaData(string destFilename, string sourceFilename) {
        using (System.IO.FileStream outStream = new FileStream(destFilename, FileMode.Append, FileAccess.Write))
        using (System.IO.BinaryWriter binWriter = new BinaryWriter(outStream))
        using (System.IO.FileStream inStream = new FileStream(sourceFilename, FileMode.Open, FileAccess.Read))
        using (System.IO.BinaryReader binReader = new BinaryReader(inStream)) {
            try {
                DataMetadata md = new FileDB.DataMetadata();
                if (!md.ReadMetadata(binReader)) {
                    throw new InvalidDataException();
                }
                // The metadata object is written as it was read, so the merged file carries the
                // first input's metadata.
                md.WriteMetadata(binWriter);
            }
            catch (EndOfStreamException) {
                // done reading data file
            }
        }
    }

    internal void appendSnapshotData(string destFilename, string sourceFilename) {
        using (System.IO.FileStream outStream = new FileStream(destFilename, FileMode.Append, FileAccess.Write))
        using (System.IO.BinaryWriter binWriter = new BinaryWriter(outStream))
        using (System.IO.FileStream inStream = new FileStream(sourceFilename, FileMode.Open, FileAccess.Read))
        using (System.IO.BinaryReader binReader = new BinaryReader(inStream)) {
            try {
                long inStreamLength = inStream.Length;
                int pctComplete = 0;
                DataMetadata md = new FileDB.DataMetadata();
                // Each input's metadata is read only to move the reader to the first symbol; it is
                // not written.
                if (!md.ReadMetadata(binReader)) {
                    throw new InvalidDataException();
                }
                /// Read each symbol in the data file
                bool paste = true;
                FileDB.StockHeaderRecord shr;
                FileDB.StockDataRecord sdr;
                // Loops one symbol block per pass until reading past the last block throws
                // EndOfStreamException.
                while (true) {
                    FileDB.FileTokens.ReadBeginHeader(binReader);
                    // Header Section
                    shr = new FileDB.StockHeaderRecord();
                    shr.ReadHeader(binReader);
                    string symbol = shr.Symbol;

                    FileDB.FileTokens.ReadEndHeader(binReader);
                    FileDB.FileTokens.ReadBeginStock(binReader);
                    // Data Section
                    sdr = new FileDB.StockDataRecord();
                    sdr.ReadData(binReader);
                    // Exact, case-sensitive match on _INDEX. Those blocks are still read so the
                    // reader stays aligned, but nothing from them is written.
                    paste = (0 != string.Compare(symbol, "_INDEX"));
                    if (paste) {
                        FileDB.FileTokens.WriteBeginHeader(binWriter);
                        shr.WriteHeader(binWriter);
                        FileDB.FileTokens.WriteEndHeader(binWriter);
                        FileDB.FileTokens.WriteBeginStock(binWriter);
                        // The first record is written before the end check, and the loop below
                        // writes each record including the closing end record, so every copied
                        // block keeps its terminator.
                        sdr.WriteData(binWriter);
                    }
                    if (!sdr.IsEndRecord()) {
                        do {
                            sdr.ReadData(binReader);
                            if (paste) {
                                sdr.WriteData(binWriter);
                            }
                        } while (!sdr.IsEndRecord());
                    }

                    long inStreamPosition = inStream.Position;
                    FileDB.FileTokens.ReadEndStock(binReader);
                    if (paste) {
                        FileDB.FileTokens.WriteEndStock(binWriter);
                    }

                    // Progress restarts from 0 for each input file.
                    pctComplete = (int)((((double)inStreamPosition) / ((double)inStreamLength)) * 100);
                    this.ReportProgress(pctComplete, "Merging Snapshots");
                }
            }
            catch (EndOfStreamException) {
                // done reading data file
            }
        }
    }

    protected override string DisplayName {
        get {
            return "Merge Temporary Snapshots";
        }
    }

}
