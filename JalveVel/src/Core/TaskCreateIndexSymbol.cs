/*
 * Builds a synthetic "_INDEX" symbol for a snapshot file and appends it to the end of that same
 * file. DoTask first streams every symbol's records through AddPriceToIndex. AddPriceToIndex
 * rescales each symbol so its first nonzero close equals 100, and sums the rescaled prices per
 * date into IndexPrice accumulators. After the reader is closed, getFinalIndexValues averages each
 * date's sums and sorts the points by date, and DoTask writes them as one more header/data block.
 * The indexPrices and symbolToShares dictionaries carry the state between these steps.
 */
using System.Collections.Generic;
using System;
using System.IO;
using JalveVel.Edge.DataProviders;

namespace JalveVel.Core;
internal sealed class TaskCreateIndexSymbol : TaskBase
{
    #region fields
    private string snapshotFilename = null;
    /// <summary>
    /// Running sums per trading date across all symbols; rebuilt at the start of every DoTask.
    /// </summary>
    private Dictionary<DateTime, IndexPrice> indexPrices = null;
    /// <summary>
    /// Per-symbol share count, 10000 / close, fixed at the symbol's first nonzero close; created
    /// lazily by AddPriceToIndex and not cleared by DoTask.
    /// </summary>
    private Dictionary<string, double> symbolToShares = null;
    #endregion

    internal TaskCreateIndexSymbol(string snapshotFilename) {
        this.snapshotFilename = snapshotFilename;
    }

    protected override bool DoTask()
    {
        bool cancel = false;
        indexPrices = new Dictionary<DateTime, IndexPrice>();
        using (System.IO.FileStream inStream = new FileStream(snapshotFilename, FileMode.Open, FileAccess.Read))
        using (System.IO.BinaryReader binReader = new BinaryReader(inStream))
        {
            try
            {
                long inStreamLength = inStream.Length;
                int pctComplete = 0;
                FileDB.DataMetadata md = new FileDB.DataMetadata();
                // The metadata block must be consumed first so the reader sits at the first symbol
                // header; an unreadable block aborts the task with InvalidDataException.
                if (!md.ReadMetadata(binReader))
                {
                    throw new InvalidDataException();
                }
                /// Read each symbol in the data file
                FileDB.StockHeaderRecord shr;
                FileDB.StockDataRecord sdr;
                // Each pass reads one symbol block: the header tokens and record, then data
                // records up to the end record. Reading past the last symbol makes ReadBeginHeader
                // throw EndOfStreamException, which is caught below as the end of the file.
                do
                {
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
                    // The end record is only a terminator and is never added to the index; a
                    // symbol with no data has its end record as the first record read.
                    if (!sdr.IsEndRecord())
                    {
                        AddPriceToIndex(symbol, sdr);
                        do
                        {
                            sdr.ReadData(binReader);
                            if (!sdr.IsEndRecord())
                            {
                                AddPriceToIndex(symbol, sdr);
                            }
                        } while (!sdr.IsEndRecord());
                    }

                    long inStreamPosition = inStream.Position;
                    FileDB.FileTokens.ReadEndStock(binReader);

                    // Progress is the byte position before the end-stock token divided by the file
                    // length, e.g. 5,000 of 20,000 bytes gives 25.
                    pctComplete = (int)((((double)inStreamPosition) / ((double)inStreamLength)) * 100);
                    ReportProgress(pctComplete, "Creating Index symbol");
                    cancel = false;
                    if (cancel)
                    {
                        Serilog.Log.Debug("Index Symbol creation canceled by user");
                        break;
                    }
                } while (!cancel);
            }
            catch (EndOfStreamException)
            {
                // done reading file
            }
        }

        // The file is reopened for appending only after the reading stream above is disposed, so
        // the _INDEX block lands after the last existing symbol.
        using (System.IO.FileStream fStream = new FileStream(snapshotFilename, FileMode.Append))
        using (System.IO.BinaryWriter fWriter = new BinaryWriter(fStream)) 
        {
            PriceDataCollection idxPts = getFinalIndexValues();
            // Nothing is written when no symbol had a nonzero close.
            if(idxPts != null && idxPts.Count > 0)
            {
                FileDB.StockHeaderRecord shr = new FileDB.StockHeaderRecord("_INDEX", "Snapshot Index");
                FileDB.FileTokens.WriteBeginHeader(fWriter);
                shr.WriteHeader(fWriter);
                FileDB.FileTokens.WriteEndHeader(fWriter);
                FileDB.FileTokens.WriteBeginStock(fWriter);
                foreach (PriceData pd in idxPts)
                {
                    // Summed volume is clamped to fit the unsigned 32-bit volume field of the
                    // record.
                    if(pd.Vol > UInt32.MaxValue)
                    {
                        pd.Vol = UInt32.MaxValue;
                    }
                    FileDB.StockDataRecord sdata = new FileDB.StockDataRecord(pd.Date, pd.Open, pd.High, pd.Low, pd.Close, Convert.ToUInt32(pd.Vol));
                    sdata.WriteData(fWriter);

                }
                FileDB.StockDataRecord.WriteEndRecord(fWriter);
                FileDB.FileTokens.WriteEndStock(fWriter);
            }
        }
        return cancel;
    }

    protected override string DisplayName
    {
        get { return "Create _INDEX Symbol"; }
    }

    private PriceDataCollection getFinalIndexValues()
    {
        PriceDataCollection idxData = new(indexPrices.Count);
        foreach(IndexPrice ip in indexPrices.Values)
        {
            idxData.Add(ip.GetIndexPrice());
        }
        // Dictionary enumeration order is not date order, so the points are sorted by date before
        // writing.
        idxData.Sort(delegate(PriceData x, PriceData y) 
            { 
                return x.Date.CompareTo(y.Date);
            });
        return idxData;
    }

    private void AddPriceToIndex(string symbol, FileDB.StockDataRecord sdr)
    {
        // Zero closes are skipped, which also keeps 10000 / close from dividing by zero.
        if(sdr.close == 0.0)
        {
            return;
        }

        if(symbolToShares == null)
        {
            symbolToShares = new Dictionary<string, double>();
        }
        if(!symbolToShares.ContainsKey(symbol))
        {
            symbolToShares[symbol] = 10000.0 / sdr.close;
        }
        // Reduces to 100 / first close: a symbol first seen at close 50 gets 200 shares and factor
        // 2, so a later close of 55 contributes 110.
        double factor = ((symbolToShares[symbol]) / 10000.0) * 100.0;
        // The first symbol seen for a date creates the accumulator; later symbols add to it.
        if(!indexPrices.ContainsKey(sdr.date))
        {
            indexPrices[sdr.date] = new IndexPrice(sdr, factor);
        }
        else
        {
            indexPrices[sdr.date].Add(sdr, factor);
        }
    }
}

/// <summary>
/// Accumulates the factor-scaled OHLC prices and the raw volume of every symbol that traded on one
/// date, counting them in numEntries so GetIndexPrice can average.
/// </summary>
internal class IndexPrice
{
    private int numEntries = 0;
    private PriceData price;

    public IndexPrice(FileDB.StockDataRecord sdr, double factor)
    {
        price = new PriceData();
        price.Date = sdr.date;
        price.Open = sdr.open * factor;
        price.High = sdr.high * factor;
        price.Low = sdr.low * factor;
        price.Close = sdr.close * factor;
        price.Vol = sdr.volume;
        numEntries = 1;
    }

    public void Add(FileDB.StockDataRecord sdr, double factor)
    {
        price.Open += sdr.open * factor;
        price.High += sdr.high * factor;
        price.Low += sdr.low * factor;
        price.Close += sdr.close * factor;
        price.Vol += sdr.volume;
        numEntries++;
    }

    /// <summary>
    /// Divides each scaled price sum by the number of contributing symbols and rounds to 2 places,
    /// e.g. scaled closes 110 and 95 give 102.5; volume is the raw sum divided by 100 and rounded
    /// to a whole number.
    /// </summary>
    public PriceData GetIndexPrice()
    {
        return new PriceData
        {
            Date = price.Date,
            Open = Math.Round((price.Open / numEntries), 2),
            High = Math.Round((price.High / numEntries), 2),
            Low = Math.Round((price.Low / numEntries), 2),
            Close = Math.Round((price.Close / numEntries), 2),
            Vol = Math.Round((price.Vol / 100), 0)
        };
    }
}
