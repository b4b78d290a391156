/*
 * Writes a new snapshot file from a SnapshotDefinition: metadata first, then one header/data block
 * per symbol fetched from the definition's price provider over the definition's date range. DoTask
 * only forwards to CreateSnapshot, which does all the work. Each block uses the same token layout
 * that the snapshot readers in the other tasks walk: begin/end header around the header record,
 * then begin stock, data records, an end record and end stock. An existing file at the target path
 * is replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JalveVel.Edge;
using JalveVel.Business;
using JalveVel.Edge.DataProviders;
using FileDB;

namespace JalveVel.Core;

internal sealed class TaskCreateSnapshot : TaskBase
{
    private SnapshotDefinition definition = null;
    private string absoluteFilename;

    internal TaskCreateSnapshot(string absoluteFilename, SnapshotDefinition definition) {
        this.absoluteFilename = absoluteFilename;
        this.definition = definition;
    }

    protected override bool DoTask()
    {
        return CreateSnapshot();
    }

    protected override string DisplayName
    {
        get
        {
            return "Create Snapshot";
        }
    }

    internal bool CreateSnapshot()
    {
        bool cancel = false;

        // Without a definition or provider nothing is written, and any existing file stays in
        // place, because these checks run before the delete below.
        if (definition==null)
        {
            return false;
        }
        PriceDataProvider dataProvider = definition.GetDataProvider();
        if (dataProvider == null)
        {
            return false;
        }
        else
        {
            // The provider is initialized on demand before any GetPrices call.
            if (!dataProvider.IsInitialized)
            {
                dataProvider.Initialize();
            }
        }

        ReportProgress(0, "Initializing Files...");
        Serilog.Log.Debug("Begin snapshot creation: {0}", absoluteFilename);
        string filename = Path.GetDirectoryName(absoluteFilename);
        if (!Directory.Exists(filename))
        {
            Directory.CreateDirectory(filename);
        }
        // FileMode.CreateNew below throws if the file exists, so the old snapshot must be deleted
        // first.
        if (File.Exists(absoluteFilename))
        {
            Serilog.Log.Debug("Deleting existing snapshot {0}", absoluteFilename);
            File.Delete(absoluteFilename);
            Serilog.Log.Debug("Deleted existing snapshot {0}", absoluteFilename);
        }
        using(System.IO.FileStream outStream = new FileStream(absoluteFilename, FileMode.CreateNew))
        using(System.IO.BinaryWriter binWriter = new BinaryWriter(outStream))
        {
            // The metadata is stamped with the local creation time and declares 5-way data
            // records.
            DataMetadata md = new DataMetadata(DateTime.Now, definition.SnapshotName, definition.SnapshotDescription, FileDB.StockDataRecordType.DataPoint_5Way);
            md.WriteMetadata(binWriter);

            PriceDataCollection pdc = null;
            ReportProgress(0, "Initializing Symbols...");
            List<SymbolInfo> symbolList = definition.GetSymbolInfos();
            int symbolListCount = symbolList.Count;
            Serilog.Log.Debug("Total number of Symbols to fetch: {0}", symbolListCount);
            int symbolsWritten = 0;
            int symbolCount = 0;
            int pctComplete = 0;
            // Reports progress about every 1% of symbols: 450 symbols give a step of 4, and lists
            // under 200 symbols give a step of 1, so every symbol reports.
            int symbolListForProgress = Math.Max(1, (int)(symbolListCount / 100.0));
            DateTime from = definition.CalculateFrom();
            DateTime to = definition.CalculateTo();
            Serilog.Log.Debug("From: {0}, To: {1}", from.ToShortDateString(), to.ToShortDateString());

            // Symbols already handled, so a repeated symbol in the list is fetched and written
            // only once.
            HashSet<string> symbolsAdded = new HashSet<string>();

            foreach (SymbolInfo si in symbolList)
            {
                cancel = false;
                if (cancel)
                {
                    Serilog.Log.Debug("Snapshot creation canceled by user");
                    break;
                }
                // An empty symbol is skipped with continue, which also bypasses the progress step
                // and the symbolCount increment below.
                if (string.IsNullOrEmpty(si.Symbol))
                {
                    Serilog.Log.Debug("WARNING: Attempt to add empty symbol to snapshot, ignored");
                    continue;
                }
                Serilog.Log.Debug("Fetching prices for {0}", si.Symbol);
                if (symbolsAdded.Contains(si.Symbol))
                {
                    Serilog.Log.Debug("WARNING: Duplicate symbol not added to snapshot", si.Symbol);
                }
                else
                {
                    symbolsAdded.Add(si.Symbol);
                    // A null or empty result writes no block for the symbol, but the symbol still
                    // counts toward progress.
                    pdc = dataProvider.GetPrices(si.Symbol, from, to);
                    if (pdc != null)
                    {
                        if (pdc.Count > 0)
                        {
                            string name = si.Name;
                            // The name falls back to the provider's name, then to an empty string.
                            if (string.IsNullOrEmpty(name))
                            {
                                name = string.IsNullOrEmpty(pdc.Name) ? string.Empty : pdc.Name;
                            }
                            FileDB.StockHeaderRecord shr = new FileDB.StockHeaderRecord(si.Symbol, name);
                            FileDB.FileTokens.WriteBeginHeader(binWriter);
                            shr.WriteHeader(binWriter);
                            FileDB.FileTokens.WriteEndHeader(binWriter);
                            FileDB.FileTokens.WriteBeginStock(binWriter);
                            foreach (PriceData pd in pdc)
                            {
                                uint vol = 0;
                                try
                                { 
                                    // A NaN volume stays 0. Volume above the unsigned 32-bit range
                                    // is divided by 10000, e.g. 5e10 becomes 5e6; if it still does
                                    // not fit, Convert throws OverflowException and 0 is stored.
                                    // The division also changes pd.Vol in the fetched collection.
                                    if(!double.IsNaN(pd.Vol))
                                    {
                                        if (pd.Vol > UInt32.MaxValue)
                                        {
                                            pd.Vol = pd.Vol / 10000.0;
                                        }
                                        vol = Convert.ToUInt32(pd.Vol);
                                    }
                                }
                                catch(OverflowException)
                                {
                                    vol = 0;
                                }
                                FileDB.StockDataRecord sdata = new FileDB.StockDataRecord(pd.Date, pd.Open, pd.High, pd.Low, pd.Close, vol);
                                sdata.WriteData(binWriter);
                            }
                            FileDB.StockDataRecord.WriteEndRecord(binWriter);
                            FileDB.FileTokens.WriteEndStock(binWriter);
                            symbolsWritten++;
                        }
                        else
                        {
                            Serilog.Log.Debug("No price points in date range for symbol {0}", si.Symbol);
                        }
                    }
                }

                if ((symbolCount % symbolListForProgress) == 0)
                {
                    // Uses symbolCount + 1 so each report counts the current symbol as done: with
                    // 450 symbols, symbol 0 reports 0 and symbol 448 reports 99.
                    pctComplete = (int)((((double)(symbolCount + 1)) / ((double)symbolListCount)) * 100);
                    ReportProgress(pctComplete, "Building Snapshot " + definition.SnapshotUserFilename + ": " + si.Symbol);
                }
                symbolCount++;
            }
            Serilog.Log.Debug("Number of symbols added to snapshot: {0}", symbolsWritten);
        }
        // Returns cancel, which the loop above leaves false.
        return cancel;
    }
}
