/*
 * Reads end-of-day prices from .txt and .csv files under a root folder, and for a settings page it
 * also judges a folder's layout from its first price file. InspectFolder samples up to 60
 * non-blank lines. DetectLayout picks the delimiter, header row, column names and date format, and
 * ApplyLayout can copy the result into Delimiter, FirstRowIsHeader and Field1 to Field10.
 * Initialize turns those settings into 1-based column numbers via GetCol and scans the first file
 * to learn the date format and whether it mixes symbols. It then builds one of two ASCIIDBBase
 * readers, which GetPrices, GetAllSymbols, HasSymbol and PopulateCompanyNames delegate to. Until a
 * reader exists, GetPrices and GetAllSymbols return empty collections and HasSymbol returns false;
 * HasSymbol and PopulateCompanyNames call Initialize themselves, while GetPrices and GetAllSymbols
 * do not.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.Edge.Utilities;
using Serilog;

namespace JalveVel.Edge.DataProviders
{
    /// <summary>
    /// Holds two sets of settings that Initialize reads: the column map in Field1 to Field10 with
    /// Delimiter and FirstRowIsHeader, and an optional AppliedLayout from an inspection.
    /// </summary>
    public sealed class ASCIIFilesPriceDataProvider : PriceDataProvider
    {
        /// <summary>
        /// Also assigned to Name by the constructor.
        /// </summary>
        public const string GlobalName = "ASCII Files";

        /// <summary>Fields the engine's ASCII lines can carry.</summary>
        public enum FieldName { Name, Symbol, Date, Open, High, Low, Close, Volume, OpenInterest, Interval, NotUsed }

        /// <summary>
        /// What the CSV Folder page shows for a price-file folder. The layout is judged from the
        /// folder's first price file: delimiter, header row, column names and date format.
        /// </summary>
        public sealed class CsvFolderLayout
        {
            public string Folder { get; set; }
            // Column names: Date, Name, Symbol, Open, High, Low, Close, Volume, OpenInterest, NotUsed.
            public List<string> Columns { get; set; } = new List<string>();
            public string Delimiter { get; set; } = ",";
            public bool FirstRowIsHeader { get; set; }
            /// <summary>
            /// Stays true unless InspectFolder sees two different symbols in the sample's symbol
            /// column.
            /// </summary>
            public bool OneSymbolPerFile { get; set; } = true;
            /// <summary>
            /// Null until a layout is detected; empty when no DateFormats entry fits the sample
            /// date exactly.
            /// </summary>
            public string DateFormat { get; set; }
            // Whether the folder path exists, and how many price files it holds.
            public bool Exists { get; set; }
            public int FileCount { get; set; }
            // Null when the folder can be used - otherwise why not.
            public string Problem { get; set; }
            /// <summary>
            /// ApplyLayout ignores a layout that is not usable.
            /// </summary>
            public bool Usable => Problem == null;
            // "1000 files · one file per symbol · Date, Name, …, Volume · header row", shown back on
            // the page for confirmation.
            public string Summary { get; set; }
            // The file the layout was judged from, relative to the folder.
            public string SampleFile { get; set; }
            /// <summary>The plain layout: comma-separated, no header, columns taken from each file.</summary>
            public static CsvFolderLayout Normal => new CsvFolderLayout();
        }

        /// <summary>Reports what the page should show for one chosen price-file folder.</summary>
        public static CsvFolderLayout InspectFolder(string folder)
        {
            // Each failing step below sets Problem and returns the partly filled info instead of
            // throwing, so the page can show a reason.
            var info = new CsvFolderLayout { Folder = folder };
            if (string.IsNullOrWhiteSpace(folder)) { info.Problem = "No folder has been chosen"; return info; }
            DirectoryInfo dir;
            try
            {
                dir = new DirectoryInfo(folder);
                // The DirectoryInfo constructor throws on malformed paths, and the catch reports
                // that as an invalid path rather than a missing folder.
                info.Exists = dir.Exists;
            }
            catch (Exception) { info.Problem = "Folder path is not valid: " + folder; return info; }
            if (!info.Exists) { info.Problem = "CSV folder not found: " + folder; return info; }
            FileInfo first = null;
            try
            {
                // Counts every price file in all subfolders, .txt before .csv; the sample is the
                // first file the search returns, so it is a .csv file only when no .txt file
                // exists.
                foreach (var pattern in LayoutSearchPatterns)
                {
                    foreach (var file in dir.EnumerateFiles(pattern, SearchOption.AllDirectories))
                    {
                        if (!IsDataFile(file)) continue;
                        info.FileCount++;
                        if (first == null) first = file;
                    }
                }
            }
            catch (Exception ex) { info.Problem = "Folder could not be read: " + ex.Message; return info; }
            if (first == null) { info.Problem = "No .txt or .csv price files found in " + folder; return info; }
            info.SampleFile = Path.GetRelativePath(folder, first.FullName);
            var lines = new List<string>();
            try
            {
                using (var reader = ASCIIDBBase.OpenShared(first.FullName))
                {
                    string line;
                    // Samples at most 60 non-blank lines; blank lines are skipped and do not count
                    // toward the limit.
                    while (lines.Count < 60 && (line = reader.ReadLine()) != null)
                        if (!string.IsNullOrWhiteSpace(line)) lines.Add(line);
                }
            }
            catch (Exception ex) { info.Problem = info.SampleFile + " could not be read: " + ex.Message; return info; }
            if (lines.Count == 0) { info.Problem = info.SampleFile + " is empty"; return info; }
            // The file name without extension is the symbol hint used to guess a Symbol column
            // when there is no header.
            if (!DetectLayout(lines, Path.GetFileNameWithoutExtension(first.Name),
                out var delimiter, out var headerRow, out var layout, out var dateFormat, out var problem))
            { info.Problem = info.SampleFile + ": " + problem; return info; }
            info.Delimiter = delimiter;
            info.FirstRowIsHeader = headerRow;
            info.Columns = layout.ToList();
            info.DateFormat = dateFormat;
            // A file with another symbol in its symbol column holds several symbols. A constant or
            // absent column is one symbol per file.
            var firstTokens = ASCIIDBBase.SplitLine(lines[0], info.Delimiter).Select(t => t.Trim()).ToArray();
            // DetectLayout fails when a header has no data row, so lines[1] exists whenever
            // FirstRowIsHeader is set; this row supplies the sample date for the summary.
            var sampleTokens = info.FirstRowIsHeader ? ASCIIDBBase.SplitLine(lines[1], info.Delimiter).Select(t => t.Trim()).ToArray() : firstTokens;
            // DetectLayout only succeeds with a Date column, so dateIndex is found here;
            // symbolIndex may be -1.
            var dateIndex = Array.IndexOf(layout, "Date");
            var symbolIndex = Array.IndexOf(layout, "Symbol");
            // With no Symbol column, the folder keeps the default of one symbol per file.
            if (symbolIndex >= 0)
            {
                string firstSymbol = null;
                foreach (var line in lines.Skip(info.FirstRowIsHeader ? 1 : 0))
                {
                    var row = ASCIIDBBase.SplitLine(line, info.Delimiter);
                    // Rows too short to reach the symbol column are skipped, and the first row
                    // that is long enough sets the reference symbol. The comparison ignores case
                    // and surrounding spaces, so AAPL then aapl match, while AAPL then MSFT marks
                    // several symbols per file.
                    if (row.Length <= symbolIndex) continue;
                    firstSymbol ??= row[symbolIndex].Trim();
                    if (!string.Equals(firstSymbol, row[symbolIndex].Trim(), StringComparison.OrdinalIgnoreCase))
                    { info.OneSymbolPerFile = false; break; }
                }
            }
            var kept = string.Join(", ", layout.Where(c => c != "NotUsed"));
            // Comma is the default and goes unnamed in the summary; any other delimiter adds a
            // part such as tab-separated.
            var delimName = info.Delimiter == "\t" ? "tab" : info.Delimiter == ";" ? "semicolon" : info.Delimiter == " " ? "space" : "comma";
            // Example: 1000 files, a constant Symbol column, header
            // Date,Open,High,Low,Close,Volume, commas and a matched date format give "1000 files ·
            // one file per symbol · Date, Open, High, Low, Close, Volume · header row · dates like
            // " plus the first data row's date field. The date part is left out when no fixed
            // format matched.
            info.Summary = $"{info.FileCount} file{(info.FileCount == 1 ? "" : "s")} · "
                         + (info.OneSymbolPerFile ? "one file per symbol" : "several symbols per file") + " · " + kept + " · "
                         + (info.FirstRowIsHeader ? "header row" : "no header row")
                         + (delimName != "comma" ? " · " + delimName + "-separated" : "")
                         + (string.IsNullOrEmpty(dateFormat) ? "" : " · dates like " + sampleTokens[dateIndex]);
            return info;
        }

        /// <summary>
        /// Judges a folder's layout from sample lines: delimiter, header row (or a guess from the
        /// shape of the data), column names and date format.
        /// </summary>
        internal static bool DetectLayout(List<string> lines, string symbolFromName,
            out string delimiter, out bool firstRowIsHeader, out string[] columns,
            out string dateFormat, out string problem)
        {
            // A row counts as data if any field is a date or a number, so an all-text first row
            // such as Date,Open,Close is taken as a header.
            static bool looksLikeData(string[] t) => t.Any(IsDateToken) || t.Any(IsNumberToken);
            // Defaults are set first so every early return leaves all out parameters assigned.
            delimiter = ","; firstRowIsHeader = false; columns = null; dateFormat = string.Empty; problem = null;
            if (lines == null || lines.Count == 0) { problem = "is empty"; return false; }
            delimiter = DetectDelimiter(lines);
            // C# forbids using an out parameter inside a local function, so the delimiter is
            // copied to a local that row can capture.
            var splitDelimiter = delimiter;
            string[] row(string l) => ASCIIDBBase.SplitLine(l, splitDelimiter).Select(t => t.Trim()).ToArray();
            var tokens = row(lines[0]);
            // Fewer than two fields means no candidate delimiter split the first line.
            if (tokens.Length < 2) { problem = "could not tell the columns apart (one field per line)"; return false; }
            firstRowIsHeader = !looksLikeData(tokens);
            var data = lines.Skip(firstRowIsHeader ? 1 : 0).Select(row).ToList();
            if (data.Count == 0) { problem = "has a header row but no data rows"; return false; }
            // The row with the most filled fields decides the columns.
            var rows = data.OrderByDescending(r => r.Count(t => t.Length > 0)).First();
            // Contract links "6B#PLU" need the symbol part alone before it counts as "the same
            // symbol" here.
            var hash = symbolFromName?.IndexOf('#') ?? -1;
            // Example: a file named 6B#PLU gives the hint 6B; a null name leaves hash at -1 and
            // nothing is cut.
            if (hash >= 0) symbolFromName = symbolFromName.Substring(0, hash);
            columns = firstRowIsHeader ? MapColumnsByHeader(tokens) : MapColumnsByShape(rows, symbolFromName, data);
            var dateIndex = Array.IndexOf(columns, "Date");
            // The Date column must hold a parsable date in the widest row, so a header named Date
            // over non-date values still fails.
            if (dateIndex < 0 || dateIndex >= rows.Length || !IsDateToken(rows[dateIndex]))
            { problem = (firstRowIsHeader ? "no column is headed Date (headers: " + string.Join(", ", tokens) + ")"
                                          : "no column holds a date (first row: " + Truncate(lines[0], 80) + ")"); return false; }
            if (Array.IndexOf(columns, "Close") < 0)
            { problem = "no Close price column found (first row: " + Truncate(lines[0], 80) + ")"; return false; }
            // A date that only passes the loose parse in IsDateToken leaves the format empty, but
            // detection still succeeds.
            if (!findDateFormatString(rows[dateIndex], out dateFormat)) dateFormat = string.Empty;
            return true;
        }

        /// <summary>
        /// Keeps the first n characters and marks the cut with an ellipsis; shorter strings come
        /// back unchanged.
        /// </summary>
        static string Truncate(string s, int n) => s.Length > n ? s.Substring(0, n) + "…" : s;

        /// <summary>
        /// Tries comma, tab, semicolon and space on the first line and keeps the one giving the
        /// most fields, at least two, provided the second line splits into the same count. The
        /// strict comparison lets the earlier candidate win ties, and comma is returned when none
        /// qualifies. Example: Date;Open;Close then 1/2/2020;5;6 gives 3 fields for semicolon and 1
        /// for comma, so semicolon wins.
        /// </summary>
        static string DetectDelimiter(List<string> lines)
        {
            var second = lines.Count > 1 ? lines[1] : null;
            var delimiter = ","; var widest = 0;
            foreach (var c in new[] { ",", "\t", ";", " " })
            {
                var n = ASCIIDBBase.SplitLine(lines[0], c).Length;
                if (n < 2) continue;
                // Sample lines with another field count usually mean this character is wrong.
                if ((second == null ? n : ASCIIDBBase.SplitLine(second, c).Length) == n && n > widest) { delimiter = c; widest = n; }
            }
            return delimiter;
        }

        /// <summary>
        /// Parses with the invariant culture, allowing sign, decimal point, thousands commas and
        /// exponent, so 1,234.5 and -2e3 count as numbers while an empty field does not.
        /// </summary>
        internal static bool IsNumberToken(string t) => !string.IsNullOrEmpty(t) && double.TryParse(t,
            NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture, out _);

        /// <summary>
        /// Needs at least six characters including a digit. It then needs an exact match to one of
        /// DateFormats or, if it contains a dash or slash, a general invariant-culture parse. A
        /// six- or eight-digit number that reads as yyMMdd or yyyyMMdd also passes, such as
        /// 20050725.
        /// </summary>
        internal static bool IsDateToken(string t) =>
            !string.IsNullOrEmpty(t) && t.Length >= 6 && t.Any(char.IsDigit)
            && (findDateFormatString(t, out _) || ((t.Contains('-') || t.Contains('/')) && DateTime.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)));

        /// <summary>
        /// Keys compare case-insensitively. Several headers map to each canonical name, including
        /// single letters, and both time and timestamp map to Date.
        /// </summary>
        static readonly Dictionary<string, string> HeaderSynonyms = new(StringComparer.OrdinalIgnoreCase)
        {
            ["date"] = "Date", ["datetime"] = "Date", ["timestamp"] = "Date", ["time"] = "Date",
            ["open"] = "Open", ["o"] = "Open",
            ["high"] = "High", ["h"] = "High",
            ["low"] = "Low", ["l"] = "Low",
            ["close"] = "Close", ["c"] = "Close", ["last"] = "Close", ["adj close"] = "Close", ["adjclose"] = "Close",
            ["volume"] = "Volume", ["vol"] = "Volume", ["v"] = "Volume",
            ["symbol"] = "Symbol", ["ticker"] = "Symbol", ["code"] = "Symbol", ["sym"] = "Symbol",
            ["name"] = "Name", ["security name"] = "Name", ["securityname"] = "Name",
            ["description"] = "Name", ["company"] = "Name",
            ["oi"] = "OpenInterest", ["open interest"] = "OpenInterest", ["openinterest"] = "OpenInterest",
        };

        /// <summary>
        /// Maps each header to a canonical name, trying the raw text and then NormalizeHeader;
        /// unknown headers become NotUsed. Each canonical name goes only to its first column, so
        /// Date,Time,Open maps to Date, NotUsed, Open.
        /// </summary>
        static string[] MapColumnsByHeader(string[] headers)
        {
            var cols = new string[headers.Length];
            var used = new HashSet<string>();
            for (int i = 0; i < headers.Length; i++)
            {
                // Strip quotes and case; failing a match, also drop a bracketed suffix and trailing
                // digits, quotes and 's'.
                var key = headers[i].Trim().Trim('"').ToLowerInvariant();
                string name = HeaderSynonyms.TryGetValue(key, out var hit) ? hit
                    : HeaderSynonyms.TryGetValue(NormalizeHeader(key), out hit) ? hit
                    : "NotUsed";
                // used.Add fails for a name already assigned, which turns a repeat into NotUsed.
                cols[i] = name != "NotUsed" && used.Add(name) ? name : "NotUsed";
            }
            return cols;
        }

        /// <summary>
        /// Cuts at the first parenthesis, then trims trailing spaces, apostrophes, digits and s
        /// characters in any mix. Example: close (usd) becomes close, and volume2 becomes volume.
        /// </summary>
        static string NormalizeHeader(string h)
        {
            var paren = h.IndexOf('(');
            if (paren >= 0) h = h.Substring(0, paren);
            return h.TrimEnd(' ', '\'', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 's').Trim();
        }

        /// <summary>
        /// Guesses columns for a headerless file from the widest row. The first date-like field is
        /// Date, numeric fields are named by their count, and text fields become Symbol and Name.
        /// Empty fields stay NotUsed.
        /// </summary>
        static string[] MapColumnsByShape(string[] rows, string symbolFromFileName, List<string[]> sampledRows = null)
        {
            var cols = Enumerable.Repeat("NotUsed", rows.Length).ToArray();
            var dateIndex = Array.FindIndex(rows, IsDateToken);
            if (dateIndex >= 0) cols[dateIndex] = "Date";
            var numeric = new List<int>(); var textual = new List<int>();
            for (int i = 0; i < rows.Length; i++)
            {
                if (i == dateIndex) continue;
                if (IsNumberToken(rows[i])) numeric.Add(i);
                else if (!string.IsNullOrWhiteSpace(rows[i])) textual.Add(i);
            }
            // Four or more numeric columns are Open, High, Low, Close, Volume, OpenInterest (with the
            // High/Low order checked below); three are High, Low, Close; fewer are Close with
            // optional Volume.
            var names = numeric.Count >= 4 ? new[] { "Open", "High", "Low", "Close", "Volume", "OpenInterest" }
                      : numeric.Count == 3 ? new[] { "High", "Low", "Close" }
                      : new[] { "Close", "Volume" };
            // Example: Date plus five numbers maps the numbers to Open, High, Low, Close and
            // Volume, and a seventh or later numeric column stays NotUsed; two numbers give Close
            // and Volume.
            for (int i = 0; i < numeric.Count && i < names.Length; i++) cols[numeric[i]] = names[i];
            // Only the first four numeric columns are checked, against every sampled row, or
            // against the widest row alone when none are passed.
            if (numeric.Count >= 4) CheckHighLow(cols, numeric.Take(4).ToList(), sampledRows ?? new List<string[]> { rows });
            // Of the non-numeric columns the first holding the file symbol or a short code is
            // Symbol; the next one becomes Name.
            bool symbolTaken = false;
            foreach (var i in textual)
            {
                var v = rows[i].Trim();
                // Example: in Apple Inc,AAPL the first field has a space, so it becomes Name and
                // AAPL becomes Symbol. Later text columns stay NotUsed once both are taken.
                if (!symbolTaken && (string.Equals(v, symbolFromFileName, StringComparison.OrdinalIgnoreCase)
                    || (v.Length <= 12 && !v.Contains(' '))))
                { cols[i] = "Symbol"; symbolTaken = true; continue; }
                if (Array.IndexOf(cols, "Name") < 0) cols[i] = "Name";
            }
            return cols;
        }

        // The second of the four price columns must hold each row's highest value and the third
        // its lowest. If not, and one other pair of columns holds them in every sampled row, those
        // become High and Low and the remaining two Open and Close.
        static void CheckHighLow(string[] cols, List<int> price, List<string[]> rows)
        {
            // oi and ci are the columns expected to hold High and Low. Rows where any of the four
            // fails to parse are ignored.
            int oi = price[1], ci = price[2];
            bool high = true; int? hi = null, lo = null;
            bool onePair = true; int pairs = 0;
            foreach (var r in rows)
            {
                var o = price.Select(i => ParseNumber(r, i)).ToArray();
                if (o.Any(double.IsNaN)) continue;
                pairs++;
                double max = o.Max(), min = o.Min();
                // Example: values 10, 11, 12, 9 in columns A, B, C, D fail the check because B is
                // below the maximum; the maximum sits in C and the minimum in D. If every parsed
                // row agrees, C becomes High, D Low, and A and B, in their order, Open and Close.
                if (ParseNumber(r, oi) < max || ParseNumber(r, ci) > min) high = false;
                // Array.IndexOf picks the first of the four columns holding the extreme, so ties
                // resolve to the leftmost.
                int h = price[Array.IndexOf(o, max)], l = price[Array.IndexOf(o, min)];
                if (hi == null) { hi = h; lo = l; } else if (h != hi || l != lo) { onePair = false; }
            }
            // Nothing changes when no row parsed, the expected order held in every row, rows
            // disagree on where the extremes sit, or one column holds both, as when all four
            // values are equal.
            if (pairs == 0 || high || !onePair || hi == lo) return;
            var order = price.Where(i => i != hi && i != lo).ToList();
            cols[hi.Value] = "High"; cols[lo.Value] = "Low"; cols[order[0]] = "Open"; cols[order[1]] = "Close";
            // Column numbers are logged 1-based.
            Log.Debug("CSV layout: price columns are not in Open,High,Low,Close order; High is column {High}, Low is column {Low}", hi + 1, lo + 1);
        }

        /// <summary>
        /// Returns NaN for an index past the row's end or for an unparsable field, using the same
        /// number styles as IsNumberToken.
        /// </summary>
        internal static double ParseNumber(string[] r, int i)
        {
            if (i >= r.Length || !double.TryParse(r[i],
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture, out var value))
                return double.NaN;
            return value;
        }

        /// <summary>Applies an inspected layout to the provider's own fields.</summary>
        public void ApplyLayout(CsvFolderLayout layout)
        {
            // A null or unusable layout leaves the current settings untouched.
            if (layout == null || !layout.Usable) return;
            AppliedLayout = layout;
            FirstRowIsHeader = layout.FirstRowIsHeader;
            Delimiter = layout.Delimiter;
            // Column names are matched to FieldName by exact text. Unmatched names and positions
            // past the list become NotUsed, and columns beyond the tenth are dropped.
            FieldName At(int i) => i < layout.Columns.Count && Enum.TryParse<FieldName>(layout.Columns[i], out var f) ? f : FieldName.NotUsed;
            Field1 = At(0); Field2 = At(1); Field3 = At(2); Field4 = At(3); Field5 = At(4);
            Field6 = At(5); Field7 = At(6); Field8 = At(7); Field9 = At(8); Field10 = At(9);
        }

        /// <summary>The layout last applied from an inspection, shown back on the page.</summary>
        [System.Xml.Serialization.XmlIgnore]
        public CsvFolderLayout AppliedLayout { get; private set; }

        /// <summary>
        /// The same two patterns getASCIIDBInfoFromFolder searches.
        /// </summary>
        static readonly string[] LayoutSearchPatterns = { "*.txt", "*.csv" };

        /// <summary>
        /// Files whose base name is names, in any case, are left out of price-file counts and
        /// sampling.
        /// </summary>
        static bool IsDataFile(FileInfo fi) =>
            !string.Equals(Path.GetFileNameWithoutExtension(fi.Name), "names", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// findDateFormatString takes the first entry that parses, so order matters: 5/6/2020 reads
        /// as M/d/yyyy, while 15/5/1995 fails that (there is no month 15) and falls to d/M/yyyy.
        /// </summary>
        readonly static string[] DateFormats =
        {
            "M/d/yyyy", // 11/30/1992            U.S. date
            "yyMMdd",   // 101003 or 041012	     EURODATA.COM, MetaStock, ...
            "d/M/yyyy", // 15/5/1995             European date
            "yyyyMMdd", // 20050725              CSI Worldwide, Bigdough
            "yyyy-MM-dd", // 2008-01-01            ISO date
            "M/d/yyyy H:mm", // 4/5/2023 9:30         U.S. date and time
            "M/d/yyyy h:mm:ss tt"    // 4/5/2023 9:30:11 AM   U.S. date and time
        };


        public string RootFolder { get; set; }
        /// <summary>
        /// Null until Initialize finds the root folder; after that, the reader chosen for the
        /// folder's layout.
        /// </summary>
        ASCIIDBBase providerImpl = null;

        /// <summary>
        /// Set by Initialize from the first file's scan; it decides which reader is built.
        /// </summary>
        bool isOneSymbolPerFile = false;

        /// <summary>
        /// The defaults describe a header row followed by Name, Symbol, Date, Open, High, Low,
        /// Close and Volume in columns 1 to 8.
        /// </summary>
        public ASCIIFilesPriceDataProvider()
        {
            this.Name = GlobalName;
            this.Description = "Gets EOD Price Data From ASCII Files";
            this.FirstRowIsHeader = true; //today by default usually the file has first row as header   
            this.Field1 = FieldName.Name;
            this.Field2 = FieldName.Symbol;
            this.Field3 = FieldName.Date;
            this.Field4 = FieldName.Open;
            this.Field5 = FieldName.High;
            this.Field6 = FieldName.Low;
            this.Field7 = FieldName.Close;
            this.Field8 = FieldName.Volume;
            this.Field9 = FieldName.NotUsed;
            this.Field10 = FieldName.NotUsed;

        }

        /// <summary>
        /// Each read builds a new manager that wraps this provider.
        /// </summary>
        internal override DataManagerBase DataManager { get => new PriceDataProviderDataManager(this); }

        public bool FirstRowIsHeader { get; set; }
        public string Delimiter { get; set; } = ",";
        /// <summary>
        /// Passed on to the file reader: whether the layout is detected per file. Default on.
        /// </summary>
        public bool DetectPerFile { get; set; } = true;

        /// <summary>
        /// Field1 to Field10 give the field held in columns 1 to 10; GetCol turns them back into
        /// column numbers.
        /// </summary>
        public FieldName Field1 { get; set; }
        public FieldName Field2 { get; set; }
        public FieldName Field3 { get; set; }
        public FieldName Field4 { get; set; }
        public FieldName Field5 { get; set; }
        public FieldName Field6 { get; set; }
        public FieldName Field7 { get; set; }
        public FieldName Field8 { get; set; }
        public FieldName Field9 { get; set; }
        public FieldName Field10 { get; set; }

        public bool IsSymbolPerFile { get; set; }


        /// <summary>
        /// Can run more than once, since HasSymbol and PopulateCompanyNames call it whenever
        /// IsInitialized is false.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            Log.Debug("ASCII provider: Initializing. Root Folder: " + RootFolder);
            // With no usable folder, providerImpl stays null and IsInitialized stays false.
            // GetAllSymbols and GetPrices then return empty results.
            if (RootFolder == null || RootFolder == "" || !Directory.Exists(RootFolder))
                return;
            Log.Debug("ASCII provider: Root folder exists: " + RootFolder);
            (string DateFormat, DateTime LastDate, bool OneSymbolPerFile) info = getASCIIDBInfoFromFolder(RootFolder, GetCol(FieldName.Symbol), GetCol(FieldName.Date), FirstRowIsHeader, Delimiter);
            isOneSymbolPerFile = info.OneSymbolPerFile;

            // A sample holding more than one symbol selects ASCIIDBDatePerFile; otherwise
            // ASCIIDBSymbolPerFile is used. Both take 1-based column numbers, with -1 for fields
            // that are not configured.
            if (isOneSymbolPerFile == false)
            {
                providerImpl = new ASCIIDBDatePerFile(RootFolder, FirstRowIsHeader, info.DateFormat,
                        GetCol(FieldName.Name),
                        GetCol(FieldName.Symbol),
                        GetCol(FieldName.Date),
                        GetCol(FieldName.Open),
                        GetCol(FieldName.High),
                        GetCol(FieldName.Low),
                        GetCol(FieldName.Close),
                        GetCol(FieldName.Volume),
                        GetCol(FieldName.OpenInterest));
            }
            else
            {
                providerImpl = new ASCIIDBSymbolPerFile(RootFolder, FirstRowIsHeader, info.DateFormat,
                        GetCol(FieldName.Name),
                        GetCol(FieldName.Symbol),
                        GetCol(FieldName.Date),
                        GetCol(FieldName.Open),
                        GetCol(FieldName.High),
                        GetCol(FieldName.Low),
                        GetCol(FieldName.Close),
                        GetCol(FieldName.Volume),
                        GetCol(FieldName.OpenInterest));
            }
            // An empty delimiter falls back to comma, as in ConfiguredLayout.
            providerImpl.Delimiter = string.IsNullOrEmpty(Delimiter) ? "," : Delimiter;
            providerImpl.DetectPerFile = DetectPerFile;
            // An inspected layout wins; otherwise one is built from Field1 to Field10.
            providerImpl.FolderLayout = AppliedLayout ?? ConfiguredLayout();
            providerImpl.Initialize();
            Log.Debug("ASCII provider: Initialized");
            // Set last, so an exception from the reader's Initialize leaves IsInitialized false.
            IsInitialized = true;
        }

        /// <summary>
        /// Returns the first DateFormats entry that parses the whole string exactly, or false with
        /// an empty format.
        /// </summary>
        static bool findDateFormatString(string dateString, out string dateFormatString)
        {
            foreach (var df in DateFormats)
            {
                if (isDateFormatCorrect(dateString, df))
                {
                    dateFormatString = df;
                    return true;
                }
            }
            dateFormatString = String.Empty;
            return false;
        }

        static bool isDateFormatCorrect(string dateString, string dateFormatString)
        {
            DateTime dateAfterCheck;
            // DateTimeStyles.None rejects surrounding whitespace, so callers trim fields first.
            return DateTime.TryParseExact(dateString, dateFormatString, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateAfterCheck);
        }

        public override List<SymbolInfo> GetAllSymbols()
        {
            // Does not call Initialize; before a reader exists, the list is empty.
            return providerImpl?.GetAllSymbols() ?? new List<SymbolInfo>();
        }

        public bool HasSymbol(string symbol)
        {
            // While the root folder is missing, IsInitialized stays false and every call retries
            // Initialize.
            if (!this.IsInitialized)
            {
                Initialize();
            }

            if (providerImpl == null)
                return false;

            return providerImpl.HasSymbol(symbol);
        }

        // The layout given by the configured fields, up to the last one in use.
        CsvFolderLayout ConfiguredLayout()
        {
            // Example: the constructor defaults use fields 1 to 8, so eight columns are listed; if
            // all ten are NotUsed, last is -1 and the list is empty.
            var fields = new[] { Field1, Field2, Field3, Field4, Field5, Field6, Field7, Field8, Field9, Field10 };
            int last = Array.FindLastIndex(fields, f => f != FieldName.NotUsed);
            return new CsvFolderLayout
            {
                Folder = RootFolder,
                Delimiter = string.IsNullOrEmpty(Delimiter) ? "," : Delimiter,
                FirstRowIsHeader = FirstRowIsHeader,
                Columns = fields.Take(last + 1).Select(f => f.ToString()).ToList(),
                DateFormat = string.Empty
            };
        }

        public override PriceDataCollection GetPrices(string symbol, DateTime from, DateTime to, int limit)
        {
            if (from == DateTime.MinValue) from = DateTime.MinValue;
            // An end date left at MinValue means no upper bound.
            if (to == DateTime.MinValue) to = DateTime.MaxValue.Date;
           

            // Returns an empty collection when Initialize has not built a reader.
            return providerImpl?.GetPrices(symbol, from, to) ?? new PriceDataCollection();
        }

        private int GetCol(FieldName field)
        {
            // Returns the 1-based position of the first FieldN equal to field, or -1. With the
            // defaults, Date gives 3, and a field set twice resolves to the lower column.
            int ret = -1;
            if (this.Field1 == field)
            {
                ret = 1;
            }
            else if (this.Field2 == field)
            {
                ret = 2;
            }
            else if (this.Field3 == field)
            {
                ret = 3;
            }
            else if (this.Field4 == field)
            {
                ret = 4;
            }
            else if (this.Field5 == field)
            {
                ret = 5;
            }
            else if (this.Field6 == field)
            {
                ret = 6;
            }
            else if (this.Field7 == field)
            {
                ret = 7;
            }
            else if (this.Field8 == field)
            {
                ret = 8;
            }
            else if (this.Field9 == field)
            {
                ret = 9;
            }
            else if (this.Field10 == field)
            {
                ret = 10;
            }
           

            return ret;
        }

        public override PriceDataCollection GetPrices(string symbol)
        {
            // Asks the reader for the full date range.
            return providerImpl?.GetPrices(symbol, DateTime.MinValue, DateTime.MaxValue) ?? new PriceDataCollection();
        }

        public override DateTime? GetLastDate()
        {
            // Rescans the first price file on each call, independently of Initialize. With no
            // files or a failed read, the result is DateTime's default value rather than null.
            var info = getASCIIDBInfoFromFolder(RootFolder, GetCol(FieldName.Symbol), GetCol(FieldName.Date), FirstRowIsHeader, Delimiter);
            return info.LastDate;
        }


        /// <summary>
        /// Samples the first price file found under the root folder. The date format comes from the
        /// first data line, the last date is the last parsable date in file order, and one symbol
        /// per file turns false on any symbol that differs from the first. Any exception ends the
        /// scan and returns what was gathered so far.
        /// </summary>
        private static (string DateFormat, DateTime LastDate, bool OneSymbolPerFile) getASCIIDBInfoFromFolder(string rootFolderPath, int symbolCol, int dateCol, bool firstRowIsHeader, string delimiter = ",")
        {
            string dateFormat = String.Empty;
            DateTime lastDate = new DateTime();
            bool isOneSymbolPerFile = true;
            try
            {
                string symbol = String.Empty;

                var fileFilters = new[] { "*.txt", "*.csv" };
                var filesList = new List<FileInfo>();
                DirectoryInfo rootFolder = new DirectoryInfo(rootFolderPath);
                foreach (var filter in fileFilters)
                    filesList.AddRange(rootFolder.GetFiles(filter, SearchOption.AllDirectories)
                        .Where(IsDataFile));
                Log.Debug($"ASCII Data Provider: [{filesList.Count}] files found in folder [{rootFolderPath}]");
                if (filesList.Count == 0)
                    return (dateFormat, lastDate, isOneSymbolPerFile);

                var info = filesList[0]; //Get the first file
                Log.Debug("ASCII Data Provider: using [" + info.FullName + "] for schema");

                using (var sr = ASCIIDBBase.OpenShared(info.FullName))
                {
                    //Lets calculate dateParse first
                    var line = sr.ReadLine(); //Read the first line of the file
                    // A configured header row is skipped; unlike InspectFolder, this does not skip
                    // blank lines.
                    if (firstRowIsHeader)
                    {
                        line = sr.ReadLine(); //Read the first line of the file
                    }
                    //Find out date format
                    if (line != null)
                    {
                        // dateCol is 1-based. When Date is not configured it is -1, the index
                        // falls out of range, and the catch returns the defaults.
                        var dateString_ = ASCIIDBBase.SplitLine(line, delimiter)[dateCol - 1].Trim();
                        Log.Debug("ASCII Data Provider: determining date format from field: [" + dateString_ + "]");
                        if (!findDateFormatString(dateString_, out dateFormat))
                        {
                            Log.Debug("ASCII Data Provider: unrecognized date format");
                            dateFormat = string.Empty;
                        }
                        else
                            Log.Debug("ASCII Data Provider: found specific date format [" + dateFormat + "]");
                    }
                    // The loop starts with the same first data line, so that line is checked for
                    // symbol and date too.
                    while (line != null)
                    {
                        var fields = ASCIIDBBase.SplitLine(line, delimiter);
                        // Lines too short for the date or symbol column are skipped.
                        if (fields.Length < dateCol || (symbolCol > -1 && fields.Length < symbolCol))
                        {
                            line = sr.ReadLine();
                            continue;
                        }
                        if (symbolCol > -1)
                        {
                            var symbol_ = fields[symbolCol - 1];
                            // Symbols compare case-insensitively without trimming, and the first
                            // non-empty one is the reference. The scan continues after a mismatch
                            // so the last date is still found.
                            if (string.IsNullOrEmpty(symbol))
                            {
                                symbol = symbol_;
                                Log.Debug("ASCII Data Provider: found symbol [" + symbol + "]");
                            }else if (string.Compare(symbol, symbol_, true) != 0) //Compare Case Insensitive
                            {
                                //We will treat file as not one symbol per file
                                Log.Debug("ASCII Data Provider: found symbol [" + symbol + "]");
                                isOneSymbolPerFile = false;
                            }
                        }

                        var dateString = fields[dateCol - 1].Trim(); ;
                        DateTime date;
                        // Uses the detected format when there is one, otherwise a general
                        // invariant-culture parse; an unparsable date leaves lastDate unchanged.
                        var success = !string.IsNullOrEmpty(dateFormat) ? DateTime.TryParseExact(dateString, dateFormat,
                                                    CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                                                    : DateTime.TryParse(dateString, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
                        if (success)
                        {
                            // Because of this, a file sorted oldest first ends with its newest
                            // date here.
                            lastDate = date;
                        }
                        line = sr.ReadLine();
                    }

                    Log.Debug($"ASCII Data Provider: found last date [{lastDate}]");
                } //End using

            }
            catch (Exception)
            {
            }
            return (dateFormat, lastDate, isOneSymbolPerFile);
        }

        /// <summary>
        /// Fills only names that are still empty, asking the reader for each; any exception is
        /// logged and stops the rest.
        /// </summary>
        public override void PopulateCompanyNames(List<SymbolInfo> symbolInfos)
        {
            try
            {
                if (!this.IsInitialized)
                {
                    Initialize();
                }
                foreach (var symbolInfo in symbolInfos)
                {
                    if (string.IsNullOrEmpty(symbolInfo.Name) && providerImpl.TryGetName(RootFolder, symbolInfo.Symbol, out var name))
                        symbolInfo.Name = name;
                }
            }
            catch (Exception ex)
            {
                Log.Debug("EREODPriceDataProvider Exception caught while Populating company names");
                Log.Debug(ex, "Exception");
            }
        }
       
        /// <summary>
        /// These four flags are fixed: available, not restricted, configurable, and a source of
        /// symbol lists.
        /// </summary>
        public override bool IsAvailable()
        {
           return true;
        }

        public override bool IsRestricted()
        {
            return false;
        }

        public override bool IsConfigurable()
        {
            return true;
        }

        public override bool ProvidesSymbolLists()
        {
            return true;
        }
    }
}
