using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;
using Serilog;
using static JalveVel.Edge.DataProviders.ASCIIFilesPriceDataProvider;

namespace JalveVel.Edge.DataProviders
{
    /// <summary>
    /// Handles ASCII DBs with symbol-sorted records - One file for each symbol file and several data rows per file.<para/>
    /// It is assumed that all data rows are already sorted by Date.
    /// </summary>
    internal class ASCIIDBSymbolPerFile : ASCIIDBBase
    {
        /// <summary>
        /// These patterns drive both the index scan and GetAllSymbols. A data file with another
        /// extension is never seen.
        /// </summary>
        private static readonly string[] DataFilePatterns = "*.txt;*.csv".Split(';');

        // Symbol -> file. The folder is indexed once, on first use, instead of being rescanned for every request.
        // The lookup is case-insensitive.
        private readonly Lazy<Dictionary<string, FileInfo>> _bySymbol;

        public ASCIIDBSymbolPerFile(string rootFolder,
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
            // The index is built on first use. Lazy defaults to thread-safe publication, so a
            // concurrent first use builds it once.
            _bySymbol = new Lazy<Dictionary<string, FileInfo>>(BuildSymbolIndex);
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        private static bool IsDataFile(FileInfo fi)
            => !string.Equals(Path.GetFileNameWithoutExtension(fi.Name), "names", StringComparison.OrdinalIgnoreCase);   // names.txt is the symbol->name sidecar, not a record file

        /// <summary>
        /// Every data file under the folder, subfolders included.
        /// </summary>
        private IEnumerable<FileInfo> AllDataFiles()
        {
            DirectoryInfo dirInfo = new DirectoryInfo(rootFolder);
            if (!dirInfo.Exists) yield break;
            foreach (string pattern in DataFilePatterns)
            foreach (FileInfo fi in dirInfo.GetFiles(pattern, SearchOption.AllDirectories))
                if (IsDataFile(fi)) yield return fi;
        }

        private CsvFileProfile Profile(FileInfo fi)
            => CsvFileProfile.Get(fi, FolderLayout, DetectPerFile);

        private Dictionary<string, FileInfo> BuildSymbolIndex()
        {
            Stopwatch sw = Stopwatch.StartNew();
            var index = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
            int files = 0;
            foreach (FileInfo fi in AllDataFiles())
            {
                files++;
                // The file name, the row's own symbol and the selected column are all names for the same record file; any of them being the
                // asked symbol finds it. First file wins on a clash.
                CsvFileProfile profile = Profile(fi);
                // Order matters. The profile symbol is tried first, then the file-name symbol,
                // then the column symbol. An earlier file keeps a key that a later file also
                // claims, and enumeration follows the pattern order, so .txt files win over .csv
                // files.
                foreach (string candidate in new[] { profile.Symbol, profile.FileNameSymbol, profile.ColumnSymbol })
                {
                    if (!string.IsNullOrEmpty(candidate) && !index.ContainsKey(candidate)) index[candidate] = fi;
                }
            }
            Log.Information("ASCII provider: indexed {Files} files ({Names} names) in {Folder} in {Ms} ms", files, index.Count, rootFolder, sw.ElapsedMilliseconds);
            return index;
        }

        /// <summary>
        /// The data file recording a symbol, whatever that file is called within the folder and subfolders.<para/>
        /// Files named after the symbol are tried first; otherwise the symbol index is consulted.
        /// </summary>
        private FileInfo FindFile(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol)) return null;
            DirectoryInfo dirInfo = new DirectoryInfo(rootFolder);
            if (!dirInfo.Exists) return null;

            // Symbols that cannot form a file name skip the file-name search and go straight to
            // the index.
            if (symbol.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)   // Avoids having symbols that break the file name system
            {
                // An exact name beats the SYMBOL#Name form, and .txt beats .csv. Each pattern
                // walks the whole tree, so a miss costs four recursive directory searches before
                // the index lookup. Among several hits, the first file returned is used.
                foreach (string pattern in new[] { symbol + ".txt", symbol + ".csv", symbol + "#*.txt", symbol + "#*.csv" })
                {
                    FileInfo[] hits = dirInfo.GetFiles(pattern, SearchOption.AllDirectories);
                    if (hits.Length > 0) return hits[0];
                }
            }
            return _bySymbol.Value.TryGetValue(symbol, out FileInfo fi) ? fi : null;
        }
        /// <summary>
        /// Whether a data file records the given symbol.
        /// </summary>
        /// <param name="symbol"></param>
        /// <returns></returns>
        public override bool HasSymbol(string symbol)
        {
            return FindFile(symbol) != null;
        }

        /// <summary>
        /// One entry per symbol found in the data files; the name comes from the file name, else from the file's name column.
        /// </summary>
        public override List<SymbolInfo> GetAllSymbols()
        {
            List<SymbolInfo> ret = new List<SymbolInfo>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (FileInfo fi in AllDataFiles())
            {
                // The filename-embedded name is preferred, then the column name.
                CsvFileProfile profile = Profile(fi);
                // Symbols are deduplicated case-insensitively, and the first file found wins.
                // Files whose profile has no symbol are left out.
                if (!string.IsNullOrEmpty(profile.Symbol) && seen.Add(profile.Symbol))
                {
                    string name = parseCompanyInfoFromFilename(fi.Name, profile.Symbol).name;
                    if (string.IsNullOrEmpty(name)) name = profile.ColumnName;
                    ret.Add(new SymbolInfo(profile.Symbol, string.IsNullOrEmpty(name) ? null : name));
                }
            }
            return ret;
        }

        public override PriceDataCollection GetPrices(string symbol, DateTime from, DateTime to)
        {
            PriceDataCollection prices = new PriceDataCollection();

            FileInfo targetFile = FindFile(symbol);
            if (targetFile == null)
            {
                Log.Debug("ASCII provider: no data file for symbol: [" + symbol + "]");
                return prices;
            }

            // Name embedded in the "#..." part of the file name (e.g. NET#Cloudflare, Inc.(D)); reused before any other source.
            (string name, string interval) fileInfo = parseCompanyInfoFromFilename(targetFile.Name, symbol);
            string fileName = fileInfo.name;
            if (!string.IsNullOrEmpty(fileName)) prices.Name = fileName;

            CsvFileProfile profile = Profile(targetFile);
            // A profile with no columns means detection failed, so the constructor's layout is
            // used for every setting together. Detected and configured settings are never mixed.
            bool fileHasHeaderRow = profile.Columns != null ? profile.FirstRowIsHeader : firstRowIsHeader;
            string fileDelimiter = profile.Columns != null ? profile.Delimiter : Delimiter;
            string fileDateFormat = profile.Columns != null ? profile.DateFormat : dateFormatString;
            int cSymbol = profile.Columns != null ? profile.Col(FieldName.Symbol) : colIdxSymbol;
            int cDate = profile.Columns != null ? profile.Col(FieldName.Date) : colIdxDate;
            int cOpen = profile.Columns != null ? profile.Col(FieldName.Open) : colIdxOpen;
            int cHigh = profile.Columns != null ? profile.Col(FieldName.High) : colIdxHigh;
            int cLow = profile.Columns != null ? profile.Col(FieldName.Low) : colIdxLow;
            int cClose = profile.Columns != null ? profile.Col(FieldName.Close) : colIdxClose;
            int cVol = profile.Columns != null ? profile.Col(FieldName.Volume) : colIdxVolume;

            // Date and Close are the only required columns. Without either, no row could produce a
            // bar.
            if (cDate < 0 || cClose < 0)
            {
                Log.Warning("ASCII provider: {File} has no date or no close column; nothing read for {Symbol}", targetFile.FullName, symbol);
                return prices;   // Nothing to add
            }
            if (string.IsNullOrEmpty(prices.Name) && !string.IsNullOrEmpty(profile.ColumnName)) prices.Name = profile.ColumnName;
            bool wroteOtherSymbol = false;
            try
            {
                // Parsed as CSV with the header, delimiter and date format detected on a sample of the file.
                using StreamReader sourceFile = OpenShared(targetFile.FullName);
                var config = new CsvConfiguration(CultureInfo.InvariantCulture)
                {
                    HasHeaderRecord = fileHasHeaderRow,
                    Delimiter = fileDelimiter,
                    WhiteSpaceChars = fileDelimiter == " " ? Array.Empty<char>() : new[] { ' ' },
                    BadDataFound = null
                };
                using CsvReader csv = new CsvReader(sourceFile, config);
                // In CsvHelper, Read only advances, so the header must also be registered with
                // ReadHeader. Otherwise it would be parsed as a data row, which would fail the
                // date test anyway.
                if (fileHasHeaderRow) { csv.Read(); csv.ReadHeader(); }   // The consumer positions at the first record and then reads, so a header must be consumed explicitly
                // Rows too short to hold every used column are skipped. For example, with the
                // highest index at 5, a row needs at least 6 fields. Absent columns are -1 and do
                // not raise the maximum.
                int needed = Math.Max(cDate, Math.Max(cClose, Math.Max(cOpen, Math.Max(cHigh, Math.Max(cLow, cVol)))));
                while (csv.Read())
                {
                    if (csv.Parser.Record.Length <= needed) continue;
                    string dateField = csv.GetField(cDate)?.Trim();
                    if (!(!string.IsNullOrEmpty(fileDateFormat)
                        ? DateTime.TryParseExact(dateField, fileDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fileDate)
                        : DateTime.TryParse(dateField, CultureInfo.InvariantCulture, DateTimeStyles.None, out fileDate))) continue;   // Not a date - skip the row
                    // Both ends are inclusive, and the time of day counts. A row dated after
                    // midnight on the to date is therefore excluded if to is midnight.
                    if (fileDate > to || fileDate < from) continue;

                    // When the file's Symbol column does not name the asked symbol, say it is being read anyway (once per file)
                    if (cSymbol != -1 && !wroteOtherSymbol && !profile.AnswersTo(csv.GetField(cSymbol)?.Trim()))
                    {
                        wroteOtherSymbol = true;
                        Log.Debug("ASCII provider: {File} says {Column} in its Symbol column; reading it as {Symbol}", targetFile.Name, csv.GetField(cSymbol), symbol);
                    }

                    try
                    {
                        double close = ParseField(csv, cClose, double.NaN);
                        // ParseField never throws, so this inner catch only covers CsvHelper field
                        // access.
                        if (double.IsNaN(close)) continue;  // A row without a usable Close is skipped; a blank or unparseable Open/High/Low falls back to Close and Volume to zero.
                        PriceData pd = new PriceData
                        {
                            Date = fileDate,
                            Close = close,
                            Open = ParseField(csv, cOpen, close),
                            High = ParseField(csv, cHigh, close),
                            Low = ParseField(csv, cLow, close),
                            Vol = ParseField(csv, cVol, 0)
                        };
                        prices.Add(pd);
                    }
                    catch (Exception) { /* skip the row */ }
                }
            }
            catch (Exception e)
            {
                // A read failure partway through keeps the bars collected so far. They are still
                // sorted and returned.
                Log.Warning(e, "ASCII provider: could not read {File} for {Symbol}", targetFile.FullName, symbol);
            }
            prices.SortByDate();
            return prices;
        }

        /// <summary>Column value as a number: a missing column or a blank or unparseable value falls back to the given default</summary>
        private static double ParseField(CsvReader csv, int colIdx, double fallback)
        {
            if (colIdx == -1) return fallback;
            string s = csv.GetField(colIdx);
            // AllowThousands lets 1,234.5 parse as 1234.5 under invariant culture.
            return !string.IsNullOrWhiteSpace(s)
                && double.TryParse(s.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double value)
                ? value : fallback;
        }

        /// <summary>
        /// Name of a symbol: the one embedded in its file name, else the one in its folder's names.txt, else the file's name column.
        /// </summary>
        public override bool TryGetName(string rootFolderPath, string symbol, out string name)
        {
            // Name order: the file-name part first, then the folder's names.txt, then the file's
            // name column. On failure, name is left empty rather than null.
            name = string.Empty;
            FileInfo targetFile = FindFile(symbol);
            if (targetFile == null) return false;

            string fileName = parseCompanyInfoFromFilename(targetFile.Name, symbol).name;
            if (!string.IsNullOrEmpty(fileName))
            {
                name = fileName;
                return true;
            }

            string listedName = LookupNamesFile(targetFile.DirectoryName, symbol);
            if (listedName != null)
            {
                name = listedName;
                return true;
            }

            string columnName = Profile(targetFile).ColumnName;
            if (!string.IsNullOrEmpty(columnName))
            {
                name = columnName;
                return true;
            }
            return false;
        }

        /// <summary>Folder -> its names.txt map (symbol -> name), read once per folder.</summary>
        private readonly Dictionary<string, Dictionary<string, string>> _namesFiles = new(StringComparer.OrdinalIgnoreCase);

        private string LookupNamesFile(string directory, string symbol)
        {
            if (string.IsNullOrEmpty(directory)) return null;
            Dictionary<string, string> map;
            // The lock guards the shared cache, and the file is read inside it, so only one reader
            // fills a folder's entry. A folder with no readable names.txt still caches an empty
            // map and is not retried.
            lock (_namesFiles)
            {
                if (!_namesFiles.TryGetValue(directory, out map))
                {
                    // Built once per folder, case-insensitive; a later row for the same symbol replaces an earlier one.
                    map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string path = Path.Combine(directory, "names.txt");
                    try
                    {
                        if (File.Exists(path))
                            foreach (string line in ReadLinesShared(path))
                            {
                                string[] fields = SplitLine(line);
                                // names.txt is split with the instance Delimiter, not the detected
                                // per-file delimiter. Lines with fewer than two fields or a blank
                                // symbol are ignored.
                                if (fields.Length >= 2 && !string.IsNullOrWhiteSpace(fields[0])) map[fields[0].Trim()] = fields[1].Trim();
                            }
                    }
                    catch (Exception ne) { Log.Debug(ne, "ASCII provider: names.txt unreadable in {Dir}", directory); }
                    _namesFiles[directory] = map;
                }
            }
            // An empty listed name counts as not found, so the lookup falls through to the name
            // column.
            return map.TryGetValue(symbol, out string name) && name.Length > 0 ? name : null;
        }

     /// <summary>
     /// Name comes from a filename-embedded block: TICKER#Name(D) or TICKER#Name - e.g. NET#Cloudflare, Inc.(D).
     /// </summary>
        private static (string name, string interval) parseCompanyInfoFromFilename(string filename, string symbol)
        {
            string baseName = System.IO.Path.GetFileNameWithoutExtension(filename);
            int hashIndex = baseName.IndexOf('#');
            if (hashIndex < 0) return (string.Empty, string.Empty);

            string tail = baseName.Substring(hashIndex + 1).Trim();
            string name = tail;
            string interval = string.Empty;

            // The last bracket pair is used, so only a suffix such as (D) is taken as the
            // interval.
            int lastOpen = tail.LastIndexOf('(');
            int lastClose = tail.LastIndexOf(')');
            // If ( appears after the last ), as in A(x)(, the whole tail stays the name.
            if (lastOpen != -1 && lastClose != -1 && lastClose > lastOpen)
            {
                string suffix = tail.Substring(lastOpen + 1, lastClose - lastOpen - 1).Trim();
                // Only a trailing interval marker is split off; any other parenthesised text stays part of the name
                var intervals = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "D", "W", "M", "Y" };
                if (intervals.Contains(suffix))
                {
                    interval = suffix;
                    name = tail.Substring(0, lastOpen).Trim();
                }
            }
            return (name, interval);
        }
        #region By FS doc (asciifilesdb_start.htm)
        // Date,Open,Close,High,Low,Volume,OpenInt
        // --------------------------------
        // [Options for the ASCII File Database]
        // Structure:       Date-sorted, one file for each date, several data rows per file; symbol-sorted, one file for each symbol and several data rows per file.
        // Rows example:    File: 20140102,OMXR4,93396,1059,1074.5,1018,1067.5,343156,0
        //                  Row: SPXW4,20141017,OMXR4,1768.98,1773.59,1753.6,1770.56,655177,190929
        #endregion
    }


}
