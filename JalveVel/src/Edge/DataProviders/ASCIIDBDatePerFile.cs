using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Serilog;

namespace JalveVel.Edge.DataProviders
{
    /// <summary>
    /// Class to handle ASCII DBS with date-sorted records - One file for each date - several data rows per file.<para/>
    /// It is assumed that all data rows are already sorted by Date.
    /// </summary>
    internal class ASCIIDBDatePerFile : ASCIIDBBase
    {
        private Dictionary<DateTime, List<string>> dates2Files;                     // Correlation between date and ( list of files applicable to that date). There con be more than 1 in case of day changes.
        private Dictionary<string, Dictionary<string, long>> filename2symbol;       // Used to track {symbol, file, row} => this way we can locate a certain symbol's row
        private List<SymbolInfo> symbolInfos = new();                               // All symbols available in this ASCII DB

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="ASCIIDBDatePerFile" /> class.
        /// </summary>
        /// <param name="rootFolder">Root folder for the ASCII Database.</param>
        public ASCIIDBDatePerFile(string rootFolder,
                                    bool firstRowIsHeader,
                                    string dateFormatString,
                                    int colName,
                                    int colSymbol,
                                    int colDate,
                                    int colOpen,
                                    int colHigh,
                                    int colLow,
                                    int colClose,
                                    int colVolume,
                                    int colOpenInterest) : base(rootFolder, firstRowIsHeader, dateFormatString, colName, colSymbol, colDate, colOpen, colHigh, colLow, colClose, colVolume, colOpenInterest)
        {
            // This order is required. getFilename2Symbol walks dates2Files, so it must be built
            // first. Both scans read every file in the folder during construction.
            dates2Files = GetDatesForFiles(this.rootFolder);     
            filename2symbol = getFilename2Symbol();
        }
        #endregion Constructors

        public override PriceDataCollection GetPrices(string symbol, DateTime from, DateTime to)
        {
            PriceDataCollection prices = new PriceDataCollection();

            // Go through all days
            for (DateTime dt = from; dt <= to && dt <= DateTime.Now.Date; dt = dt.AddDays(1))
            {
                // Search for that date
                if (dates2Files.ContainsKey(dt))
                {
                    // One date can map to several files. A symbol present in more than one of them
                    // adds one bar per file, each with the same date.
                    foreach (string nextFile in dates2Files[dt])
                    {
                        // Check if we have that symbol in that file
                        if (filename2symbol.ContainsKey(nextFile))
                        {
                        	// The Dictionary key gives the file name and the corresponding value holds a dictionary with the symbol and the row index
                        	var symbols = filename2symbol[nextFile]; // Dictionary<string, long> - {symbol, row number}
                        	if(symbols.ContainsKey(symbol))
                        	{
                        		// The row index counts physical lines from the start of the file,
                        		// header included. The reader therefore skips exactly rowIndex
                        		// lines and parses no header handling of its own.
                        		long rowIndex = symbols[symbol];
                                using (StreamReader file = OpenShared(nextFile))
                                {
                                    string? line = file.ReadLine();
                                    // If the file has since shrunk, line becomes null and the row
                                    // is dropped silently.
                                    for (long i = 0; i < rowIndex && line != null; i++)
                                    {
                                        line = file.ReadLine();
                                    }

                                    if (line != null)
                                    {
                                        string[] splitted = SplitLine(line);
                                        // This re-checks the symbol in case the file changed after
                                        // it was indexed. The comparison is ordinal and
                                        // case-sensitive, unlike the symbol-per-file lookup.
                                        if (String.CompareOrdinal(splitted[colIdxSymbol!], symbol) == 0)    // Ensure symbol is the expected
                                        {
                                            PriceData pd = new PriceData();
                                            pd.Close = colIdxClose == -1 ? 0 : Convert.ToDouble(splitted[colIdxClose], CultureInfo.InvariantCulture);
                                            pd.Open = colIdxOpen == -1 ? pd.Close : Convert.ToDouble(splitted[colIdxOpen], CultureInfo.InvariantCulture);
                                            pd.High = colIdxHigh == -1 ? pd.Close : Convert.ToDouble(splitted[colIdxHigh], CultureInfo.InvariantCulture);
                                            pd.Low = colIdxLow == -1 ? pd.Close : Convert.ToDouble(splitted[colIdxLow], CultureInfo.InvariantCulture);
                                            pd.Vol = colIdxVolume == -1 ? 0 : Convert.ToDouble(splitted[colIdxVolume], CultureInfo.InvariantCulture);
                                            // The bar takes the loop date, not the row's own date
                                            // column.
                                            pd.Date = dt;
                                            prices.Add(pd);
                                        }
                                    }
                                }
                            }    
                        }
                    }
                }
            }

            prices.SortByDate();
            return prices;
        }

        public override List<SymbolInfo> GetAllSymbols()
        {
            // This returns the live list filled in during construction, not a copy.
            return symbolInfos;
        }

        /// <summary>
        /// Organizes dates to files - Since a certain date can be present in more than one file in case of date change, the dictionary has a list of files for each date key.
        /// </summary>
        /// <param name="dir">Directory in which the provider will look fir ASCII files</param>
        /// <returns>A dictionary with a list of applicable file per date in the database folder</returns>
        private Dictionary<DateTime, List<string>> GetDatesForFiles(string dir)
        {
            Dictionary<DateTime, List<string>> ret = new Dictionary<DateTime, List<string>>();
            string[] nextFiles = Directory.GetFiles(dir);
            foreach (string nextFile in nextFiles)
            {
                using (StreamReader f = OpenShared(nextFile))
                {
                    string? line = f.ReadLine();
                    // Only the first data row is used to decide the file's date. A file whose rows
                    // span a date change is therefore filed under its first date only.
                    if (firstRowIsHeader)
                    {
                        line = f.ReadLine();
                    }

                    if (!string.IsNullOrEmpty(line))
                    {
                        string[] splitted = SplitLine(line);
                        // Rows with fewer than five fields are ignored here and during indexing
                        // alike.
                        if (splitted.Length >= 5)
                        {
                            string dt = splitted[colIdxDate!].Trim();
                            // yyyyMMdd first; any invariant-culture date is the fallback.
                            if (!DateTime.TryParseExact(dt, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) &&
                                !DateTime.TryParse(dt, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                            {
                                Log.Debug("ASCII provider: {File} has no date in column {Col} on its first data line; skipped", nextFile, colIdxDate);
                                continue;   // Not a dated file - skipped
                            }
                            // The time part is dropped so that keys match the midnight dates the
                            // GetPrices loop steps through.
                            date = date.Date;
                            List<string> nextList = new List<string>();
                            if (ret.ContainsKey(date))
                            {
                                nextList = ret[date];
                            }
                            else
                            {
                                ret[date] = nextList;
                            }
                            nextList.Add(nextFile);
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Creates a dictionary correlating each file name to a {symbol, row_number} dictionary
        /// </summary>
        /// <returns>Dictionary with all files in this ASII folder - each containing a dictionary with a symbol and and row - Dictionary<string, Dictionary<string, long>></returns>
        private Dictionary<string, Dictionary<string, long>> getFilename2Symbol()
        {
            Dictionary<string, Dictionary<string, long>> ret = new Dictionary<string, Dictionary<string, long>>();
            Dictionary<string, SymbolInfo> temp = new Dictionary<string, SymbolInfo>();

            // Scan all files in the folder
            foreach (DateTime dt in dates2Files.Keys)
            {
                foreach (string nextFile in dates2Files[dt])
                {
                    if (File.Exists(nextFile))
                    {
                        Dictionary<string, long> symbol2Record = new Dictionary<string, long>();
                        using (StreamReader f = OpenShared(nextFile))
                        {
                            string? line = f.ReadLine();
                            // i counts physical lines, header included, matching the skip loop in
                            // GetPrices.
                            long i = 0;
                            if (firstRowIsHeader)
                            {
                                line = f.ReadLine();
                                i++;
                            }

                            while (line != null)     // Line by line
                            {
                                string[] splitted = SplitLine(line);
                                if (splitted.Length >= 5)
                                {
                                    string currSymbol = splitted[colIdxSymbol!];
                                    string currName = colIdxName == -1 ? null! : splitted[colIdxName];

                                    // Only the first row of a symbol within one file is kept,
                                    // matching the date the file is filed under.
                                    symbol2Record.TryAdd(currSymbol, i);

                                    // Create a list of symbols - this part creates an internal structure to store all symbols in this ASCII DB
                                    if (!temp.ContainsKey(currSymbol))
                                    {
                                        SymbolInfo si = new SymbolInfo(currSymbol, currName);
                                        temp.Add(currSymbol, si);
                                    }
                                }
                                line = f.ReadLine();
                                i++;
                            }
                        }
                        // End of this file
                        ret.Add(nextFile, symbol2Record);
                    }
                }
            }

            foreach (SymbolInfo nextsi in temp.Values)
            {
                symbolInfos.Add(nextsi);
            }
            return ret;
        }

        // --- Rows -----------------------------
        //  File: 20140102,OMXR4,93396,1059,1074.5,1018,1067.5,343156,0
        //  Row: SPXW4,20141017,OMXR4,1768.98,1773.59,1753.6,1770.56,655177,190929
        // --------------------------------------
    }
}
