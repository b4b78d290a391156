using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using static JalveVel.Edge.DataProviders.ASCIIFilesPriceDataProvider;
using Serilog;

namespace JalveVel.Edge.DataProviders
{
    /// <summary>
    /// Base class with the functions required to read any kind of ASCII Data Base.<para/>
    /// Concrete classes: ASCIIDBDatePerFile for Date-Per-file; ASCIIDBSymbolPerFile for Symbol-Per-file
    /// </summary>
    internal class ASCIIDBBase
    {
        protected string rootFolder;                // Database root folder
        protected bool firstRowIsHeader;            // Flag: whether data rows have headers
        protected string dateFormatString;          // Date format string - depends on date separator and sequence of date parts
        protected int colIdxName;                   // Name column index (base 0)
        protected int colIdxSymbol;                 // Symbol column idex (base 0)
        protected int colIdxDate;                   // Date column index (base 0)
        protected int colIdxOpen;                   // Open column index (base 0)
        protected int colIdxHigh;                   // High column index (base 0)
        protected int colIdxLow;                    // Low column index (base 0)
        protected int colIdxClose;                  // Close column index (base 0)
        protected int colIdxVolume;                 // Volume column index (base 0)
        protected int colIdxOpenInterest;           // Open interest (base 0)
        /// <summary>
        /// Row delimiter - default ','
        /// </summary>
        public string Delimiter { get; set; } = ",";
        /// <summary>
        /// Sniff each source file for its delimiter and column order before trusting the chosen layout. On by default. False reads the layout
        /// the chooser picked for every file, which another vendor's files would break.
        /// </summary>
        public bool DetectPerFile { get; set; } = true;
        /// <summary>
        /// Which column layout the CSV folder uses; set by Initialize and passed down to each file so the layout is read from the file alone.
        /// </summary>
        public CsvFolderLayout FolderLayout { get; set; } = CsvFolderLayout.Normal;

        #region Constructors
        /// <summary>
        /// All column numbers are converted once here. Subclasses read only the colIdx fields and
        /// never the raw arguments.
        /// </summary>
        public ASCIIDBBase(string rootFolder,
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
                       int colOpenInterest)
        {
            this.rootFolder = rootFolder;
            this.firstRowIsHeader = firstRowIsHeader;
            this.dateFormatString = dateFormatString;
            // Column numbers are base 1; -1 -> not provided
            this.colIdxName = colName == -1 ? -1 : colName - 1;
            this.colIdxSymbol = colSymbol == -1 ? -1 : colSymbol - 1;
            this.colIdxDate = colDate == -1 ? -1 : colDate - 1;
            this.colIdxOpen = colOpen == -1 ? -1 : colOpen - 1;
            this.colIdxHigh = colHigh == -1 ? -1 : colHigh - 1;
            this.colIdxLow = colLow == -1 ? -1 : colLow - 1;
            this.colIdxClose = colClose == -1 ? -1 : colClose - 1;
            this.colIdxVolume = colVolume == -1 ? -1 : colVolume - 1;
            this.colIdxOpenInterest = colOpenInterest == -1 ? -1 : colOpenInterest - 1;
        }
        #endregion Constructors

        #region Implemented functions

        /// <summary>
        /// Open a file for reading without locking it: other readers, writers and deletes may proceed while it is open.
        /// </summary>
        public static StreamReader OpenShared(string path) =>
            new(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));

        /// <summary>
        /// Every line of a file, read without locking it against a writer that holds the file open.
        /// </summary>
        public static IEnumerable<string> ReadLinesShared(string path)
        {
            using StreamReader s = OpenShared(path);
            // ReadLine returns null only at end of stream, so an empty line is still yielded as an
            // empty string. The reader is disposed only when the caller finishes or abandons the
            // enumeration.
            for (string? line = s.ReadLine(); line != null; line = s.ReadLine())
                yield return line;
        }

        /// <summary>
        /// Splits a row using the configured delimiter.
        /// </summary>
        /// <param name="line">Row currently being analyzed</param>
        /// <returns>Array with all splitted values</returns>
        protected string[] SplitLine(string line)
        {
            return SplitLine(line, Delimiter);
        }

        /// <summary>
        /// Splits a row considering that delimiter is passed us argument; quoted fields may hold the delimiter and escaped quotes.
        /// </summary>
        /// <param name="line">Row currently being analyzed</param>
        /// <param name="delimiter">Delimiter to be considered in the split</param>
        /// <returns>Array with all splitted values</returns>
        public static string[] SplitLine(string? line, string delimiter)
        {
            // A null line yields no fields. An empty line yields one empty field, which comes from
            // the final Add after the loop.
            if (line == null) return Array.Empty<string>();

            // Only the first character of the delimiter is used; ',' when none is given.
            char sep = string.IsNullOrEmpty(delimiter) ? ',' : delimiter[0];

            List<string> fields = new();
            StringBuilder sb = new();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];

                // A quote toggles quoting wherever it appears, not only at the start of a field.
                // The quote characters themselves never reach the output, so a"b"c reads as abc.
                if (c == '"')
                {
                    // Check if it's an escaped quote ("") inside a quoted block
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (c == sep && !inQuotes)
                {
                    fields.Add(sb.ToString());
                    sb.Clear();
                }
                else
                {
                    sb.Append(c);
                }
            }

            // The last field has no trailing separator, so it is added here. Hence a,b, gives
            // three fields, the last one empty.
            fields.Add(sb.ToString());
            return fields.ToArray();
        }
        #endregion Implemented functions

        #region Abstract functions
        /// <summary>
        /// Data provider request for prices.
        /// </summary>
        /// <param name="symbol">Symbol being requested.</param>
        /// <param name="from">Initial date</param>
        /// <param name="to">End date</param>
        public virtual PriceDataCollection GetPrices(string symbol, DateTime from, DateTime to)
        {
            // Base defaults: an empty collection, no symbols and no match. A subclass that does
            // not override a method reports an empty database rather than failing.
            return new PriceDataCollection();
        }      

        /// <summary>
        /// Ge all symbols supported by this ASCII Database.<para/>
        /// Auto-symbols are not part of this list.
        /// </summary>
        /// <returns>List with all symbols supported by this database.</returns>
        public virtual List<SymbolInfo> GetAllSymbols()
        {
            return new List<SymbolInfo>();
        }

        /// <summary>
        /// Check whether a specific symbol is in this ASCII database.
        /// </summary>
        public virtual bool HasSymbol(string symbol)
        {
            return false;
        }

        /// <summary>
        /// Initializes everything required in special.
        /// </summary>
        public virtual void Initialize()
        {
        }

        /// <summary>
        /// Gets the name (company or commodity) of a given symbol. Databases that carry no names of their own leave this at false, so none is reported.
        /// </summary>
        public virtual bool TryGetName(string rootFolderPath, string symbol, out string name)
        {
            // Callers must check the return value before using name, since it is null when false
            // is returned.
            name = null!;
            return false;
        }

        #endregion Abstract functions        
    }
}
