/*
 * Builds and reads SpreadsheetGear report workbooks whose regions are marked by defined names with
 * prefixes such as ER_, ERS_, ERF_ and ER_SETTING_. From those regions it reads settings, layout
 * rows, symbols and dates, fills symbol columns with formula data aligned to shared dates, moves
 * data between ranges and DataTables, colours ranges and saves reports under unique names. Most
 * lookups go through GetRangesWithNamePrefix, which lists sheet-scoped matches before
 * workbook-scoped ones on the same sheet. ProcessWorksheet depends on getWorksheetFormulaData
 * keeping the first usable symbol's dates under key -1. CopyFromRange is the one mutable shared
 * value: ExecuteCopyColumn must set it before ExecuteInsertCopiedColumn reads it.
 */
using Newtonsoft.Json;
using Serilog;
using SpreadsheetGear;
using SpreadsheetGear.Advanced.Cells;
using SpreadsheetGear.Charts;
using SpreadsheetGear.Data;
using SpreadsheetGear.Drawing;
using SpreadsheetGear.Shapes;
using System.Globalization;
using System.Text.RegularExpressions;
using JalveVel.Core;
using System.Drawing.Imaging;
using System.Text;
using System.Data;
using System.Xml;
using JalveVel.Edge;
using JalveVel.Business;
using JalveVel.DataProviders;
using JalveVel.Edge.DataProviders;
using JalveVel.Edge.Scripting;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.Edge.Selectors;
using JalveVel.Controls;
using JalveVel.Edge.Queries;
using JalveVel.Edge.Scripting.Functions;


namespace JalveVel.Reports
{	
	/// <summary>
	/// Every member shown is static. CopyFromRange is the only value that stays set between calls,
	/// and tokenRegex is built once and never reassigned.
	/// </summary>
	class ExcelReportsHelper
    {
        /// <summary>
        /// Recognises tokens written as [$Name(arg, arg)$] inside cell text. tokenName takes the
        /// characters before the first '(' and may not contain '$'. Each argument lands as one
        /// capture of the params group: either a double-quoted string, kept with its quotes, or the
        /// shortest text up to a comma (plus any spaces) or the closing parenthesis. For
        /// [$REF(B2)$] the match yields tokenName REF and a single capture B2, while [$X()$] yields
        /// no captures. Singleline lets arguments span line breaks.
        /// </summary>
        private static Regex tokenRegex = new Regex(@"\[\$(?<tokenName>[^\$]*?)\((?:(?<params>(\""[^\""]*?\"")|(.*?))(?:, *|(?=\))))*?\)\$\]", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// The callback receives the cell that held the token, the token name and the unquoted
        /// arguments. The string it returns replaces the whole [$...$] token in
        /// RunRegularExpressionReplacements.
        /// </summary>
        public delegate string ReplaceWorksheetToken(IRange contextRange, string tokenName, string[] paramList);

		/// <summary>
		/// Returns an in-memory copy rather than the template itself. The file is opened, written
		/// to a memory stream in the Excel8 format and reopened from there in a new workbook set,
		/// so edits to the result do not reach the template workbook. The caller owns the returned
		/// workbook, and the template workbook is closed before return.
		/// </summary>
		public static IWorkbook OpenTemplateViaStream(string templatePath)
		{
			IWorkbook template = Factory.GetWorkbook(templatePath);
			IWorkbook userConfigWorkbook;
			System.IO.MemoryStream ms;

			ms = new System.IO.MemoryStream();
			// The copy holds only what the Excel8 (.xls binary) format records, since the stream
			// is written in that format whatever the template's own format is.
			template.SaveToStream(ms, FileFormat.Excel8);
			// After SaveToStream the position sits at the end of the written bytes. Rewinding lets
			// OpenFromStream read them from the start.
			ms.Position = 0;

			// load from Memory Stream
			userConfigWorkbook = Factory.GetWorkbookSet().Workbooks.OpenFromStream(ms);
			userConfigWorkbook.FullName = template.Name;
			// The name has an empty reference and only carries the comment "Report" inside the
			// workbook. GetReadOnlyWorkbook stores the template name the same way in
			// ER_TEMPLATE_NAME, which SaveExcelReport reads back.
			userConfigWorkbook.Names.Add("ER_BEHAVIOR_MODE", "").Comment = "Report";
			userConfigWorkbook.WindowInfo.DisplayWorkbookTabs = true;

			// The template serves only as the source of the stream, so it is closed once the copy
			// is open.
			template.Close();
			return userConfigWorkbook;
		}

		
		// Gets a unique list of all symbols that are specified by all
		// ERS_ (Excel Report Symbol ranges) in a workbook's collection
		// of name ranges
		internal static List<SymbolInfo> GetSymbolInfos(SpreadsheetGear.INames names)
		{
            // The set holds the upper-cased symbol texts already seen, and the list keeps them in
            // first-seen order. Cells holding "abc", "ABC" and "xyz" therefore produce two
            // SymbolInfo entries, ABC and XYZ. Only names whose Name starts with ERS_ are read,
            // every cell of each such range is visited, and empty cells are skipped.
            HashSet<string> symbolNames = new HashSet<string>();			
			List<SymbolInfo> symbolList = new List<SymbolInfo>();
			
			foreach(IName name in names)
			{
				// Verify if it is a Symbol range: ERS_blah
				if(name.Name.StartsWith("ERS_"))
				{
					// Get the cell (range) that the name points to
					foreach(IRange symbol in name.RefersToRange)
					{
						string symbolName = symbol.Text;
						
						// Check if this symbol will be added more than once
						// with regard to uppercase/lowercase differences.
						// ie. DIA is the same as dia (same symbol, but different
						// case)
						if(!string.IsNullOrEmpty(symbolName))
						{
                            symbolName = symbolName.ToUpper();
							if(!symbolNames.Contains(symbolName))
							{
								symbolNames.Add(symbolName);
								symbolList.Add(new SymbolInfo(symbolName));
							}
						} 
					} 
				} 
			} 

			return symbolList;
		}

        // Parameters Worksheet needs to be defined for this to work.
        // Properties are specified in named ranges.
        public static ExcelTemplateLibraryItem GetLibraryItemSettings(string filename)
        {
            // Returns null when the file is missing or cannot be opened. Otherwise it starts from
            // defaults (file name as Name, not a category, runnable) and lets ER_SETTING_ names on
            // a Parameters worksheet override them. A workbook without that sheet still yields an
            // item with the defaults.
            if (!System.IO.File.Exists(filename))
            {
                return null;
            }

            // The workbook comes from GetReadOnlyWorkbook, which opens the file with read and
            // write sharing, so a file another program has open can still be inspected.
            IWorkbook workbook = GetReadOnlyWorkbook(filename);
            if(workbook == null)
            {
                return null;
            }

            ExcelTemplateLibraryItem item = new ExcelTemplateLibraryItem();
            item.Filename = filename;
            item.Name = System.IO.Path.GetFileName(filename);  // Default name is filename, but if settings worksheet with settings is defined, will be replaced in code below.
            item.IsCategory = false;
            item.CanRun = true;

            // Each setting below is the first range whose name starts with the given text, so
            // ER_SETTING_NAME also matches any longer name that begins the same way.
            // GetRangesWithNamePrefix decides which candidate comes first.
            IWorksheet wsParameters = workbook.Worksheets["Parameters"];
            if(wsParameters != null)
            {
                // Properties are specified in named ranges.
                IRange helpVideoUrlRange = GetFirstRangeWithNamePrefix(wsParameters, "ER_SETTING_HELPVIDEOURL");
                if(helpVideoUrlRange != null)
                {
                    item.HelpVideoUrl = helpVideoUrlRange.Text;
                }

                IRange helpPageUrlRange = GetFirstRangeWithNamePrefix(wsParameters, "ER_SETTING_HELPPAGEURL");
                if(helpPageUrlRange != null)
                {
                    item.HelpPageUrl = helpPageUrlRange.Text;
                }

                IRange usesSymbolListRange = GetFirstRangeWithNamePrefix(wsParameters, "ER_SETTING_USESSYMBOLLIST");
                if (usesSymbolListRange != null)
                {
                    // Convert.ToBoolean on text accepts only True or False, ignoring case and
                    // outer whitespace. Here any other text, including an empty cell, is caught
                    // and leaves UsesSymbolList at its default.
                    try
                    {
                        item.UsesSymbolList = Convert.ToBoolean(usesSymbolListRange.Text);
                    }
                    catch(Exception)
                    {
                    }
                }

                IRange isCategoryRange = GetFirstRangeWithNamePrefix(wsParameters, "ER_SETTING_ISCATEGORY");
                if (isCategoryRange != null)
                {
                    // This conversion has no catch, so text other than True or False throws
                    // FormatException to the caller. A category is forced to not runnable, but
                    // ER_SETTING_CANRUN is read later and can set CanRun back to true.
                    item.IsCategory = Convert.ToBoolean(isCategoryRange.Text);
                    if (item.IsCategory)
                        item.CanRun = false;
                }

                IRange nameRange = GetFirstRangeWithNamePrefix(wsParameters, "ER_SETTING_NAME");
                if(nameRange != null)
                {
                    item.Name = nameRange.Text;
                }

                IRange canRunRange = GetFirstRangeWithNamePrefix(wsParameters, "ER_SETTING_CANRUN");
                if(canRunRange != null)
                {
                    item.CanRun = Convert.ToBoolean(canRunRange.Text);
                }

                // Any non-zero lookahead counts, including a negative entry, because
                // GetLookaheadBars returns the absolute value. A missing or unreadable setting
                // gives 0 and so false.
                item.DeclaresLookahead = ExcelReportsHelper.GetLookaheadBars(wsParameters) > 0;

                // A picture shape named ER_ICON on the Parameters sheet supplies the item's icon
                // image. A sheet without it leaves Icon unset.
                IShape iconShape = wsParameters.Shapes["ER_ICON"];
                if(iconShape != null)
                {
                    System.Drawing.Image iconImage = SpreadsheetGear.Drawing.Image.GetImage(iconShape.PictureFormat);
                    item.Icon = iconImage;
                }
            }

            return item;
        }

        /// <summary>
        /// Opens a workbook file for reading and returns null when the file does not exist or any
        /// step throws; the exception is logged with the file name. The workbook is named after the
        /// file, and the file name without extension goes into the comment of an empty
        /// ER_TEMPLATE_NAME name, which SaveExcelReport(IWorkbook) later uses as the report's base
        /// name.
        /// </summary>
        public static IWorkbook GetReadOnlyWorkbook(string filename)
        {
            if (!System.IO.File.Exists(filename))
            {
                return null;
            }

            IWorkbook workbook = null;
            try
            {
                // Read access with ReadWrite and Delete sharing lets this open coexist with other
                // handles that write to or delete the file, such as a workbook still open in
                // another program.
                using (System.IO.FileStream fs = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                {
                    using (System.IO.StreamReader sr = new System.IO.StreamReader(fs, System.Text.Encoding.Default))
                    {
                        workbook = Factory.GetWorkbookSet().Workbooks.OpenFromStream(fs);
                        workbook.FullName = System.IO.Path.GetFileName(filename);
                        workbook.Names.Add("ER_TEMPLATE_NAME", "").Comment = System.IO.Path.GetFileNameWithoutExtension(filename);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a locked or corrupt file, ends here, so callers only ever
                // see null and must check for it.
                Log.Error(ex, "Error reading workbook: " + filename);
                workbook = null;
            }
            return workbook;
        }

        /// <summary>
        /// Reads the chart layout table of a worksheet. Each row below the header whose Range cell
        /// evaluates to a range becomes one lookup pairing that range with its layout settings.
        /// Rows are skipped when the Range cell is empty, holds an expression EvaluateRange
        /// rejects, or gives a null result. When the column mapping has no Range column (RangeCol
        /// below 0), the list comes back empty.
        /// </summary>
        internal static List<ChartLayoutSettingsRangeLookup> GetChartLayoutSettingsRangeLookup(IWorksheet worksheet)
        {
            var rangeLookups = new List<ChartLayoutSettingsRangeLookup>();

            ChartLayoutSettingsToExcelColumnMapping settingsColMapping = new ChartLayoutSettingsToExcelColumnMapping();
            settingsColMapping.MapColumns(worksheet);

            // Start processing the worksheet
            int startingRow = settingsColMapping.GetHeaderRowNum(worksheet);

            // Now that we have a valid column mapping, we can start processing rows
            int rowCount = worksheet.UsedRange.RowCount;

            // Collect the names of the scripts defined by the workbook's scripts worksheet.
            List<string> scriptNames = null;
            // Script names are the first element of each tuple the workbook's scripts worksheet
            // reports. With no such worksheet, scriptNames stays null and area scripts are copied
            // as written.
            IWorksheet scriptsWorksheet = TSScriptsWorksheetWrapper.TryGetScriptsWorksheet(worksheet.Workbook);
            if(scriptsWorksheet != null)
            {
                scriptNames = (from sc in new TSScriptsWorksheetWrapper(scriptsWorksheet).GetScripts()
                               select sc.Item1).ToList();
            }
            if (settingsColMapping.RangeCol >= 0)
            {
                for (int row = startingRow + 1; row < rowCount; row++)
                {
                    // thisRow is addressed relative to the used range, so the mapped column
                    // indices act as offsets from the used range's first column. They equal
                    // absolute column numbers when the used range starts in column A. The loop
                    // runs up to, but not including, the used range's row count.
                    IRange thisRow = worksheet.UsedRange[row, 0, row, worksheet.UsedRange.ColumnCount - 1];
                    IRange rangeToChart = null;

                    string rangeStr = null;
                    rangeStr = thisRow[0, settingsColMapping.RangeCol].Text;

                    try
                    {
                        if (string.IsNullOrEmpty(rangeStr))
                            continue;

                        // EvaluateRange accepts references and defined names such as
                        // Sheet1!B2:F200 or ER_DATA.
                        rangeToChart = worksheet.EvaluateRange(rangeStr);

                        if (rangeToChart == null)
                            continue;

                    }
                    catch
                    {
                        // Could be an expression that we don't support,
                        // don't add in that case.
                        continue;
                    }

                    // If we are continuing till now, we know we are adding a chart
                    ChartLayoutSettingsRangeLookup sr = new ChartLayoutSettingsRangeLookup();
                    ChartLayoutSettings cs = new ChartLayoutSettings();

                    // Each optional column is read only when the mapping found it. A value of -1
                    // marks a missing column and leaves that setting at the value a new
                    // ChartLayoutSettings starts with.
                    if (settingsColMapping.CommentCol != -1)
                    {
                        cs.Comment = thisRow[0, settingsColMapping.CommentCol].Text;
                    }
                    if (settingsColMapping.AreaScriptsCol != -1)
                    {
                        cs.AreaScripts = thisRow[0, settingsColMapping.AreaScriptsCol].Text;
                        // Area script text goes through
                        // EmbeddedScriptCompiler.RewriteLegacyReferences only when the workbook
                        // defines at least one script, and those names are passed along.
                        if (scriptNames != null && scriptNames.Count > 0)
                        {
                            cs.AreaScripts = EmbeddedScriptCompiler.RewriteLegacyReferences(cs.AreaScripts, scriptNames);
                        }
                    }
                    if (settingsColMapping.AreaSizesCol != -1)
                    {
                        cs.AreaPercents = thisRow[0, settingsColMapping.AreaSizesCol].Text;
                    }
                    if (settingsColMapping.DataCycleCol != -1)
                    {
                        cs.DataCycle = thisRow[0, settingsColMapping.DataCycleCol].Text;
                    }
                    if (settingsColMapping.LayoutCategoryCol != -1)
                    {
                        cs.LayoutCategory = thisRow[0, settingsColMapping.LayoutCategoryCol].Text;
                    }
                    if (settingsColMapping.LayoutNameCol != -1)
                    {
                        cs.LayoutName = thisRow[0, settingsColMapping.LayoutNameCol].Text;
                    }
                    if (settingsColMapping.SymbolCol != -1)
                    {
                        cs.Symbol = thisRow[0, settingsColMapping.SymbolCol].Text;
                    }

                    sr.Range = rangeToChart;
                    sr.LayoutSettings = cs;

                    rangeLookups.Add(sr);
                }
            }
            return rangeLookups;
        }

        /// <summary>
        /// Returns the existing "Chart Layouts" worksheet unchanged when there is one, and then the
        /// three arguments are ignored. Otherwise it adds the sheet with a bold five-column header
        /// row and one data row labelled Default, which applies the given scripts, sizes and cycle
        /// to ER_DATA.
        /// </summary>
        internal static IWorksheet EnsureChartLayoutsWorksheet(IWorkbook workbook,
            string areaScripts,
            string areaSizes,
            string dataCycle)
        {
            IWorksheet layoutsWorksheet = workbook.Worksheets["Chart Layouts"];
            if (layoutsWorksheet != null)
                return layoutsWorksheet;

            layoutsWorksheet = workbook.Worksheets.Add();
            layoutsWorksheet.Name = "Chart Layouts";

            // Headers
            layoutsWorksheet.Cells[0, 0].Value = "Range";
            layoutsWorksheet.Cells[0, 1].Value = "Comment";
            layoutsWorksheet.Cells[0, 2].Value = "AreaScripts";
            layoutsWorksheet.Cells[0, 3].Value = "AreaSizes";
            layoutsWorksheet.Cells[0, 4].Value = "DataCycle";

            layoutsWorksheet.Cells[0, 0, 0, 4].Font.Bold = true;

            // Default data row
            string rangeValue = "ER_DATA";
            // Looking up ER_DATA may throw or find no range; either way the plain "ER_DATA" text
            // remains. When it resolves, the row names the sheet that holds it: ER_DATA on a sheet
            // called Data gives Data!ER_DATA.
            try
            {
                // Prefer referencing the named range by sheet so it
                // resolves regardless of which worksheet created it
                var dataName = workbook.Names["ER_DATA"];
                if (dataName?.RefersToRange != null)
                    rangeValue = dataName.RefersToRange.Worksheet.Name + "!ER_DATA";
            }
            catch { }

            layoutsWorksheet.Cells[1, 0].Value = rangeValue;
            layoutsWorksheet.Cells[1, 1].Value = "Default";
            layoutsWorksheet.Cells[1, 2].Value = areaScripts;
            layoutsWorksheet.Cells[1, 3].Value = areaSizes;
            layoutsWorksheet.Cells[1, 4].Value = dataCycle;

            // Column widths are fitted after all text is written so they cover the header and the
            // default row.
            layoutsWorksheet.UsedRange.Columns.AutoFit();

            return layoutsWorksheet;
        }

        /// <summary>
        /// Writes the three layout values into the single populated data row of a chart layout
        /// table. It returns false and writes nothing when no header row is found, or when the
        /// Range column below the header holds zero or more than one non-empty cell. Otherwise it
        /// returns true, even if some of the three target columns are absent and so not written.
        /// </summary>
        internal static bool WriteChartLayoutToWorksheet(IWorksheet worksheet,
            string areaScripts,
            string areaSizes,
            string dataCycle)
        {
            ChartLayoutSettingsToExcelColumnMapping settingsColMapping = new ChartLayoutSettingsToExcelColumnMapping();
            settingsColMapping.MapColumns(worksheet);

            int startingRow = settingsColMapping.GetHeaderRowNum(worksheet);
            if (startingRow == -1)
                return false;

            // Without a mapped Range column, the first column is scanned instead.
            int rangeCol = settingsColMapping.RangeCol >= 0
                ? settingsColMapping.RangeCol
                : 0;

            // This holds the absolute index of the last used row. A used range starting at row 0
            // with 3 rows gives 2, so with the header at row 0 rows 1 and 2 are checked. Unlike
            // GetChartLayoutSettingsRangeLookup, cells here are addressed by absolute row and
            // column through worksheet.Cells.
            int rangeRowCount = worksheet.UsedRange.Row + worksheet.UsedRange.RowCount - 1;

            // Find the single named-range data row (there should be exactly one)
            int dataRow = -1;
            int nonEmptyCount = 0;
            // Every non-empty Range cell is counted, and the first one found is kept as the row to
            // write.
            for (int row = startingRow + 1; row <= rangeRowCount; row++)
            {
                if (!string.IsNullOrEmpty(worksheet.Cells[row, rangeCol].Text))
                {
                    nonEmptyCount++;
                    if (dataRow == -1)
                        dataRow = row;
                }
            }

            // Verify we found exactly one populated data row
            if (nonEmptyCount != 1 || dataRow == -1)
            {
                return false;
            }

            if (settingsColMapping.AreaScriptsCol >= 0)
                worksheet.Cells[dataRow, settingsColMapping.AreaScriptsCol].Value = areaScripts;
            if (settingsColMapping.AreaSizesCol >= 0)
                worksheet.Cells[dataRow, settingsColMapping.AreaSizesCol].Value = areaSizes;
            if (settingsColMapping.DataCycleCol >= 0)
                worksheet.Cells[dataRow, settingsColMapping.DataCycleCol].Value = dataCycle;

            return true;
        }

        /// <summary>
        /// Clears the contents of every cell in the range that has no formula, so formulas remain
        /// to recalculate while typed-in values go. A null range does nothing.
        /// </summary>
        internal static void ClearValues(IRange range)
        {
            if (range != null)
            {
                foreach (IRange cell in range.Cells)
                {
                    if (cell.HasFormula == false) { cell.ClearContents(); };
                }
            }

        }

        /// <summary>
        /// Compares series names case-sensitively and keeps scanning after a hit, so with duplicate
        /// names the last matching series is returned. Returns null when none matches.
        /// </summary>
        internal static ISeries getSeriesByName(IChart chart, string name)
        {
            ISeries series = null;
            for (int i = 0; i < chart.SeriesCollection.Count; i++)
            {
                if (String.Compare(chart.SeriesCollection[i].Name, name, false) == 0)
                {
                    series = chart.SeriesCollection[i];
                }
            }
            return series;
        }

        /// <summary>
        /// Runs ProcessWorksheet, with the date column fill on, over each worksheet in order. An
        /// exception from one sheet, such as an unrecognised data provider, stops the remaining
        /// sheets.
        /// </summary>
        internal static void ProcessWorkbook(IWorkbook workbook, DataManagerBase dataManager)
        {
            foreach (IWorksheet ws in workbook.Worksheets)
            {
                ProcessWorksheet(ws, dataManager);
            }
        }

        /// <summary>
        /// Same processing as ProcessWorksheet, but the date column and ER_DATA's extent stay as
        /// they are, so the sheet's existing dates decide which rows receive values.
        /// </summary>
        internal static void ProcessWorksheetNoFillDateCol(SpreadsheetGear.IWorksheet worksheet,
            DataManagerBase dataManager)
        {
            ProcessWorksheet(worksheet, false, dataManager);
        }

        internal static void ProcessWorksheet(SpreadsheetGear.IWorksheet worksheet,
            DataManagerBase dataManager)
        {
            ProcessWorksheet(worksheet, true, dataManager);
        }

        /// <summary>
        /// Fills the symbol columns of a worksheet with formula values for each symbol, matched to
        /// sheet rows by date. Order matters: formulas are rewritten first, data is fetched, the
        /// date column is optionally written, and only then is the row-to-date lookup read, so it
        /// sees the new dates. Values go only into rows whose date appears in the base date list;
        /// other rows keep their content.
        /// </summary>
        internal static void ProcessWorksheet(SpreadsheetGear.IWorksheet worksheet, 
            bool fillDateCol,
            DataManagerBase dataManager)
        {
            // look for TOS|Scan| in formulas - it's a hack-ish way to get around some challenges to
            // get RTD studies working with SpreadsheetGear.
            foreach (IRange cell in worksheet.UsedRange)
            {
                if(cell.HasFormula)
                { 
                    // Formulas beginning =TOS| (any case) are wrapped as the string argument of a
                    // TOS function, leading equals sign included. For example, =TOS|Scan|X becomes
                    // =TOS("=TOS|Scan|X").
                    if(cell.Formula.StartsWith( "=TOS|", StringComparison.OrdinalIgnoreCase) )
                    {
                        string f = $"=TOS(\"{cell.Formula}\")";
                        cell.Formula = f;
                    }
                }
            }

            // Keys are symbol column numbers, plus -1 for the base dates every other column was
            // aligned to. An empty dictionary means no symbol produced data, and nothing further
            // is done.
            Dictionary<int, FormulaData> dataByColumn =
                getWorksheetFormulaData(worksheet, dataManager);

            if(dataByColumn.Count > 0)
            {
                // Key -1 exists whenever the dictionary has any entry, since
                // getWorksheetFormulaData stores it with the first symbol it accepts.
                FormulaData dates = dataByColumn[-1];
                if(fillDateCol)
                {
                    ExcelReportsHelper.fillDateCol(dates, worksheet);
                }


                // Create a lookup from row number to date
                Dictionary<int, DateTime> dateRowLookup = GetWorksheetRowDates(worksheet);

                // Create a lookup from dates to data element
                // number in FormulaData objects (in dataByColumn[xx])
                Dictionary<DateTime, int> dateLookup = new Dictionary<DateTime, int>(dates.Length);
                // Maps each base date's calendar day to its index in the FormulaData arrays.
                // Dictionary.Add throws if two base dates fall on the same day.
                for (int i = 0; i < dates.Length; i++)
                {
                    DateTime date = DateTime.FromOADate(dates[i]);
                    dateLookup.Add(date.Date, i); // we know no duplicates - dates are dates
                }

                // These are the ERS_ cells within the used range; the column of each one is the
                // column that gets filled.
                IList<IRange> symbols = GetSymbolCells(worksheet);

                // Propagate data from formula columns represented as IRange cells from worksheet
                // to the contextWorksheet
                foreach (IRange symbol in symbols)
                {
                    try
                    {
                        // The span is the same for every symbol: from the data fill start row to
                        // the last used row, in the date column.
                        IRange dateMatchRange = getDateMatchRange(worksheet);

                        // We know DateMatching range is a contiguous column, so we do the 
                        // search even before we know the results are valid.  In this
                        // implementation, we pull in our expensive data immediately,
                        // even for symbols or series'that is doesn't exist.
                        int dateStartRow = dateMatchRange.Row;
                        int dateEndRow = dateStartRow + dateMatchRange.RowCount - 1;

                        // Writing through IValues sets cell values directly by row and column,
                        // without building an IRange for each cell.
                        IValues values = (IValues)symbol.Worksheet;

						// A symbol column with no data, for example an unknown or empty symbol,
						// has its dated rows blanked so results from a previous run do not linger.
						if(dataByColumn.ContainsKey(symbol.Column) == false)
						{
							for(int row = dateStartRow; row <= dateEndRow; row++)
							{
								// Every row in the span must have a readable date. A missing one
								// makes the indexer throw; the catch below logs it, the rest of
								// this symbol's column is left unchanged, and the loop moves to
								// the next symbol.
								DateTime date = dateRowLookup[row];
								if(dateLookup.ContainsKey(date))
                                {
									values.SetText(row, symbol.Column, "");
								}
							}
							continue;
						}

                        FormulaData fd = dataByColumn[symbol.Column];
                        for (int row = dateStartRow; row <= dateEndRow; row++)
                        {
                            DateTime date = dateRowLookup[row];
                            if (dateLookup.ContainsKey(date))
                            {
                                int dataIndex = dateLookup[date];
                                // NaN, which alignWithBaseDates stores for days a symbol lacks, is
                                // not a valid number and is written as #N/A.
                                if (values.IsValidNumber(fd[dataIndex]))
                                {
                                    values.SetNumber(row, symbol.Column, fd[dataIndex]);
                                }
                                else
                                {
                                    values.SetError(row, symbol.Column, ValueError.NA);
                                }
                            }
                        }

                        // Move to the bottom 15 rows after propagating the date from formula
                        worksheet.WindowInfo.ScrollRow = Math.Max(dateEndRow - 15, 1);						

                    }
                    catch (Exception e)
                    {
                        // A failure for one symbol is logged at debug level only, and processing
                        // goes on with the next symbol.
                        Log.Debug(e, "Error setting series");
                    }
                }
            }
        }

        public static List<IRange> GetHistColRanges(IWorksheet worksheet)
        {
            return GetRangesWithNamePrefix(worksheet, "ER_HIST_COL_");
        }

        public static List<IRange> GetSymbolCells(IWorksheet worksheet)
        {
            return GetCellsWithNamePrefix(worksheet, "ERS_");
        }

        public static List<IRange> GetFormulaCells(IWorksheet worksheet)
        {
            return GetCellsWithNamePrefix(worksheet, "ERF_");
        }

        // Returns a list of ranges (areas) that specify where indicator
        // column output will go. 99% of the time this is used with a single
        // column selected, but we allow the underlying API to return zero
        // or more.
        public static List<IRange> GetFormulaOutputCells(IWorksheet worksheet)
        {
            return GetCellsWithNamePrefix(worksheet, "ERFO_");
        }

        public static List<IRange> GetDateCells(IWorksheet worksheet)
        {
            // The prefix also matches longer names such as ER_DATE_COL, ER_DATE_ROW and
            // ER_DATE_START_COL, so their cells are included as well.
            return GetCellsWithNamePrefix(worksheet, "ER_DATE");
        }

        public static IRange GetRankingFunctionRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_SETTING_RANKING_FUNCTION");
        }

        public static IRange GetSmoothingFunctionRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_SETTING_SMOOTHING_FUNCTION");
        }


        // Check the Parameters worksheet for style rules assigned
        // to a particular worksheet. If there are no style rules we will
        // return null.
        public static IRange GetFormatRules(IWorksheet worksheet)
        {
            // Format rules live on the Parameters worksheet, not on the sheet passed in, which
            // only leads to its workbook. The first ER_SETTING_FORMATRULES range there is
            // returned, or null when the sheet or the name is missing.
            IRange rules = null;
            IWorksheet paramWorksheet = worksheet.Workbook.Worksheets["Parameters"];
            if (paramWorksheet != null)
            {
                List<IRange> rulesList = GetRangesWithNamePrefix(paramWorksheet, "ER_SETTING_FORMATRULES");
                if (rulesList.Count > 0)
                {
                    rules = rulesList[0]; // we only supporta single set of rules right now.
                }
            }
            return rules;
        }

        public static IRange GetFormatThisRange(IWorksheet worksheet)
        {
            IRange formatThisRange = null;
            // Looks on the given worksheet itself and takes the first ER_FORMAT_THIS range in name
            // order.
            List<IRange> rangeList = GetRangesWithNamePrefix(worksheet, "ER_FORMAT_THIS");
            if (rangeList.Count > 0)
            {
                formatThisRange = rangeList[0]; // we only supporta single set of rules right now.
            }
            return formatThisRange;
        }

        public static bool IsLastBarValuesDataSheet(IWorksheet worksheet)
        {
            // To decide, we use a couple of heuristics.
            // A Last Bar Values Sheet has a symbol column, a data range
            // and at least one formula cell.

            // Rationale: We don't use the named range ER_LAST_BAR_VALUES because we don't
            // want to have to add a new range to any LBVS spreadsheets out there in the wild.            

            bool isLBVS = false;
            // All three parts must be present: an ER_SYMBOL_COL range, a data range (ER_DATA or
            // ERDATAFILL_) and at least one used ERF_ cell.
            IRange symbolCol = GetWorksheetSymbolColRange(worksheet);
            IRange dataFillRange = GetDataFillRange(worksheet);
            List<IRange> formulaCells = GetFormulaCells(worksheet);
            if (symbolCol != null &&
                dataFillRange != null &&
                formulaCells.Count > 0)
            {
                isLBVS = true;
            }
            return isLBVS;
        }

        /// <summary>
        /// Returns the data range of a worksheet (ER_DATA, or ERDATAFILL_ for older workbooks)
        /// </summary>
        public static IRange GetDataFillRange(IWorksheet worksheet)
        {
            IRange result = null;
            // Because lookup is by prefix, names such as ER_DATANAME_COL and ER_DATAFORMAT_COL
            // also match "ER_DATA". list[0] is whichever match comes first in the name
            // collections, with sheet scope before workbook scope.
            var list = GetRangesWithNamePrefix(worksheet, "ER_DATA");
            if(list.Count > 0)
            {
                result = list[0];
            }
            else
            {
                // Keeping ERDATAFILL_ for backwards compatability
                list = GetRangesWithNamePrefix(worksheet, "ERDATAFILL_");
                if (list.Count > 0)
                {
                    result = list[0];
                }
            }
            return result;
        }

        // Returns the top row of the data fill range
        public static int GetDataFillStartRow(IWorksheet worksheet)
        {
            // Returns 0 both for a missing data range and for a range that starts at the first
            // row.
            int row = 0;
            IRange fillRange = GetDataFillRange(worksheet);
            if (fillRange != null)
            {
                row = fillRange.Row;
            }
            return row;
        }

        // Returns the left-most column of the data fill range
        public static int GetDataFillStartCol(IWorksheet worksheet)
        {
            int col = 0;
            IRange fillRange = GetDataFillRange(worksheet);
            if (fillRange != null)
            {
                col = fillRange.Column;
            }
            return col;
        }

        /// <summary>
        /// The prefix ER_HEADER_ also matches ER_HEADER_ROW, so either kind of name may be the one
        /// returned.
        /// </summary>
        public static IRange GetHeaderRange(IWorksheet worksheet)
        {
            IRange rangeHeader = null;
            List<IRange> list = GetRangesWithNamePrefix(worksheet, "ER_HEADER_");
            if (list.Count > 0)
            {
                rangeHeader = list[0];
            }
            return rangeHeader;
        }

        // Returns the top row of the range defined with ER_HEADER_
        public static int GetHeaderRow(IWorksheet worksheet)
        {
            int row = 0;
            IRange headerRange = GetHeaderRange(worksheet);
            if (headerRange != null)
            {
                row = headerRange.Row;
            }
            return row;
        }

        /// <summary>
        /// Returns the first header cell whose text equals the given text, ignoring case. The sheet
        /// needs an ER_HEADER_ range, because a null header range cannot be enumerated.
        /// </summary>
        public static IRange GetHeaderCellContainingText(IWorksheet worksheet, string text)
        {
            IRange cell = null;
            foreach(IRange headerCell in GetHeaderRange(worksheet))
            {
                if(String.Compare(headerCell.Text, text, true) == 0)
                {
                    cell = headerCell;
                    break;
                }
            }
            return cell;
        }

        // Sorts by the secondary sort column first, then by the primary one,
        // so the primary sort decides the final order.
        public static void SortBySortCols(IWorksheet worksheet)
        {
            // For each key, an ascending name wins over a descending one when both exist. The
            // secondary sort and then the primary sort each run as a full sort of ER_DATA through
            // SortBySortCol; a key with neither name is skipped.
            SpreadsheetGear.SortOrder sortOrder = SpreadsheetGear.SortOrder.Ascending;
            IRange sortCol = GetFirstRangeWithNamePrefix(worksheet, "ER_SORT_SECONDARY_COL_ASC");
            if (sortCol != null)
            {
                sortOrder = SpreadsheetGear.SortOrder.Ascending;
            }
            else
            {
                sortCol = GetFirstRangeWithNamePrefix(worksheet, "ER_SORT_SECONDARY_COL_DESC");
                if (sortCol != null)
                {
                    sortOrder = SpreadsheetGear.SortOrder.Descending;
                }
            }
            if (sortCol != null)
            {
                SortBySortCol(worksheet, sortCol, sortOrder);
            }

            sortOrder = SpreadsheetGear.SortOrder.Ascending;
            sortCol = GetFirstRangeWithNamePrefix(worksheet, "ER_SORT_PRIMARY_COL_ASC");
            if (sortCol != null)
            {
                sortOrder = SpreadsheetGear.SortOrder.Ascending;
            }
            else
            {
                sortCol = GetFirstRangeWithNamePrefix(worksheet, "ER_SORT_PRIMARY_COL_DESC");
                if (sortCol != null)
                {
                    sortOrder = SpreadsheetGear.SortOrder.Descending;
                }
            }
            if (sortCol != null)
            {
                SortBySortCol(worksheet, sortCol, sortOrder);
            }
        }

        /// <summary>
        /// Sorts ER_DATA by one column, but only if that column lies inside ER_DATA's columns; with
        /// ER_DATA over B:F, a sort column in G is ignored. The whole workbook set is recalculated
        /// first so formula results are current. An ArgumentOutOfRangeException from the sort
        /// leaves the order as it was.
        /// </summary>
        public static void SortBySortCol(IWorksheet worksheet, IRange sortCol, SpreadsheetGear.SortOrder sortOrder)
        {
            if (sortCol != null)
            {
                IRange dataRange = GetFirstRangeWithNamePrefix(worksheet, "ER_DATA");
                if (dataRange != null &&
                    sortCol.Column >= dataRange.Column &&
                    sortCol.Column < dataRange.Column + dataRange.ColumnCount)
                {
                    worksheet.WorkbookSet.Calculate();
                    SpreadsheetGear.SortKey sortKey = new SpreadsheetGear.SortKey(sortCol.Column, sortOrder, SortDataOption.Normal);
                    try
                    {
                        dataRange.Sort(SortOrientation.Rows, true, new SpreadsheetGear.SortKey[] { sortKey });
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Runs one descending sort per column, treating text as numbers. Each later pass reorders
        /// the whole range, so the last pass decides the main order. ER_SORT_REVERSE columns are
        /// visited right to left, ending with the leftmost: a REVERSE range over C:E sorts by E,
        /// then D, then C. ER_SORT_FORWARD columns then run left to right, ending with the
        /// rightmost. The sheet needs ER_DATA when either name exists.
        /// </summary>
        public static void SortBySortRanges(IWorksheet worksheet)
        {
            IRange dataRange = GetWorksheetDataRange(worksheet);

            IRange reverseRange = GetFirstRangeWithNamePrefix(worksheet, "ER_SORT_REVERSE");
            if (reverseRange != null)
            {
                for (int col = reverseRange.Column + reverseRange.ColumnCount - 1; col >= reverseRange.Column; col--)
                {
                    SpreadsheetGear.SortKey sortKey = new SpreadsheetGear.SortKey(col, SpreadsheetGear.SortOrder.Descending, SortDataOption.TextAsNumbers);
                    dataRange.Sort(SortOrientation.Rows, false, new SpreadsheetGear.SortKey[] { sortKey });
                }
            }

            IRange forwardRange = GetFirstRangeWithNamePrefix(worksheet, "ER_SORT_FORWARD");
            if (forwardRange != null)
            {
                for (int col = forwardRange.Column; col <= forwardRange.Column + forwardRange.ColumnCount - 1; col++)
                {
                    SpreadsheetGear.SortKey sortKey = new SpreadsheetGear.SortKey(col, SpreadsheetGear.SortOrder.Descending, SortDataOption.TextAsNumbers);
                    dataRange.Sort(SortOrientation.Rows, false, new SpreadsheetGear.SortKey[] { sortKey });
                }
            }
        }

        /// <summary>
        /// Unlike GetDataFillRange, this has no fallback to ERDATAFILL_.
        /// </summary>
        public static IRange GetWorksheetDataRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_DATA");
        }

        public static IRange GetWorksheetDataNameColRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_DATANAME_COL");
        }

        public static IRange GetWorksheetDataFormatColRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_DATAFORMAT_COL");
        }

        public static IRange GetWorksheetHeaderRowRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_HEADER_ROW");
        }

        public static IRange GetWorksheetSymbolColRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_SYMBOL_COL");
        }

        public static IRange GetWorksheetDateColRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_DATE_COL");
        }

        public static IRange GetWorksheetDescriptionColRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_DESCRIPTION_COL");
        }

        public static IRange GetWorksheetCommentColRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_COMMENT_COL");
        }

        public static IRange GetWorksheetLinkedDocumentColRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_LINKEDDOCUMENT_COL");
        }

        public static IRange GetWorksheetTitleCellRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_WORKSHEET_TITLE");
        }

        public static IRange GetTemplateTitleRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_TEMPLATE_TITLE");
        }

        public static IRange GetWorksheetChartSettingsColRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_CHARTSETTINGS_COL");
        }

        public static IRange GetWorksheetChartDrawingsColRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_CHARTDRAWINGS_COL");
        }

        public static IRange GetWorksheetDateInsertedColRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_DATEINSERTED_COL");
        }

        public static IRange GetWorksheetSourceColRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_SOURCE_COL");
        }

        public static IRange GetTemplateSettingNameRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_SETTING_NAME");
        }

        public static IRange GetWorksheetSymbolCell(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_SYMBOL_CELL");
        }

        public static IRange GetWorksheetNameCell(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_NAME_CELL");
        }

        public static IRange GetWorksheetOpenColRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_OPEN_COL");
        }

        public static IRange GetWorksheetHighColRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_HIGH_COL");
        }

        public static IRange GetWorksheetLowColRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_LOW_COL");
        }

        public static IRange GetWorksheetCloseColRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_CLOSE_COL");
        }

        public static IRange GetWorksheetAdjCloseColRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_ADJCLOSE_COL");
        }

        public static IRange GetWorksheetVolumeColRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_VOLUME_COL");
        }

        public static IRange GetWorksheetDateStartCol(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_DATE_START_COL");
        }

        public static IRange GetWorksheetDateRowRange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_DATE_ROW");
        }

        public static IRange GetWorksheetVerifyPkgARange(IWorksheet worksheet)
        {
            return GetFirstRangeWithNamePrefix(worksheet, "ER_VERIFY_LATEST_PKGA_DATA");
        }

        /// <summary>
        /// Reads ER_VERIFY_LATEST_PKGA_DATA from the Parameters worksheet; a missing sheet or name
        /// gives false. Convert.ToBoolean on the cell value keeps a logical as it is, maps any
        /// non-zero number to true and an empty cell to false, and throws on text other than True
        /// or False.
        /// </summary>
        public static bool ShouldVerifyHaveLatestPkgAData(IWorkbook workbook)
        {
            IWorksheet wsParameters = workbook.Worksheets["Parameters"];
            bool shouldVerify = false;
            IRange verifyRange = GetWorksheetVerifyPkgARange(wsParameters);
            if (verifyRange != null)
            {
                shouldVerify = Convert.ToBoolean(verifyRange.Value);
            }
            return shouldVerify;
        }

        // Looks for a worksheet scoped name first (Sheet!Name), then a workbook scoped one.
        public static IRange TryGetNamedRange(IWorksheet worksheet, string name)
        {
            // Tries the sheet-scoped form first, quoting the sheet name only when it contains a
            // space. On a sheet named Trade List, ER_HEADER_ROW becomes 'Trade
            // List'!ER_HEADER_ROW. Both passes compare names ignoring case and stop at the first
            // match; when neither finds the name the result is null.
            IRange range = null;
            bool hasSpace = worksheet.Name.Contains(" ");
            StringBuilder scopedName = new StringBuilder();
            if (hasSpace)
            {
                scopedName.Append("'");
            }
            scopedName.Append(worksheet.Name);
            if (hasSpace)
            {
                scopedName.Append("'");
            }
            scopedName.Append("!");
            scopedName.Append(name);
            string fullName = scopedName.ToString();

            foreach (IName definedName in worksheet.Names)
            {
                if (String.Compare(definedName.Name, fullName, true) == 0)
                {
                    range = definedName.RefersToRange;
                    break;
                }
            }

            if (range == null)
            {
                // The workbook pass compares the bare name, so it also finds workbook-level names
                // that refer to other sheets.
                foreach (IName definedName in worksheet.Workbook.Names)
                {
                    if (String.Compare(definedName.Name, name, true) == 0)
                    {
                        range = definedName.RefersToRange;
                        break;
                    }
                }
            }
            return range;
        }

        /// <summary>
        /// Returns the used cells of a worksheet that are defined by a name
        /// range starting with a prefix (ie. ERF_)
        /// </summary>
        public static List<IRange> GetCellsWithNamePrefix(IWorksheet worksheet, string prefix)
        {
            // Each matching range is clipped to the used range and split into single cells, so a
            // name over a whole column yields only its used cells. Ranges lying wholly outside the
            // used range contribute nothing.
            List<IRange> cells = new List<IRange>();
            foreach (IRange range in GetRangesWithNamePrefix(worksheet, prefix))
            {
                IRange usedCells = range.Intersect(worksheet.UsedRange);
                if (usedCells != null)
                {
                    foreach (IRange cell in usedCells)
                    {
                        cells.Add(cell);
                    }
                }
            }
            return cells;
        }

        /// <summary>
        /// Returns the IName object rather than its range, so callers can redefine it. Sheet-scoped
        /// names are compared on the part after '!' and workbook names on the whole name, both
        /// case-sensitively. Returns null when neither collection has the name.
        /// </summary>
        public static IName GetDefinedName(IWorksheet worksheet, string definedName)
        {
            IName result = null;
            foreach (IName name in worksheet.Names)
            {
                // IndexOf returns -1 when there is no '!', and Substring(0) then keeps the whole
                // name.
                int index = name.Name.IndexOf('!');
                string shortName = name.Name.Substring(index + 1);
                if (String.Compare(definedName, shortName, false) == 0)
                {
                    result = name;
                    break;
                }
            }

            if (result == null)
            {
                foreach (IName name in worksheet.Workbook.Names)
                {
                    if (String.Compare(name.Name, definedName, false) == 0)
                    {
                        result = name;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Collects every range whose defined name starts with prefix. The worksheet's own names
        /// come first, compared on the text after the sheet part; then come workbook names whose
        /// range lies on this worksheet. Names that do not refer to a range are skipped, and a null
        /// worksheet yields an empty list. Matching is a case-sensitive prefix test, so "ER_DATA"
        /// also accepts ER_DATANAME_COL.
        /// </summary>
        public static List<IRange> GetRangesWithNamePrefix(IWorksheet worksheet, string prefix)
        {
            List<IRange> ranges = new List<IRange>();
            if (worksheet == null)
            {
                return ranges;
            }

            // Worksheet scoped names
            foreach (IName name in worksheet.Names)
            {
                if (name.RefersToRange != null)
                {
                    int index = name.Name.IndexOf('!');
                    if (name.Name.Substring(index + 1).StartsWith(prefix))
                    {
                        ranges.Add(name.RefersToRange);
                    }
                }
            }

            // Workbook scoped names that refer to this worksheet
            foreach (IName name in worksheet.Workbook.Names)
            {
                // Workbook names are tested on their full text, which has no sheet part, and count
                // only when their range is on the requested worksheet.
                if (name.RefersToRange != null &&
                    name.RefersToRange.Worksheet == worksheet &&
                    name.Name.StartsWith(prefix))
                {
                    ranges.Add(name.RefersToRange);
                }
            }
            return ranges;
        }

        /// <summary>
        /// Returns null when no name matches. When several match, the order described in
        /// GetRangesWithNamePrefix decides which one is returned.
        /// </summary>
        public static IRange GetFirstRangeWithNamePrefix(IWorksheet worksheet, string prefix)
        {
            IRange range = null;
            List<IRange> ranges = GetRangesWithNamePrefix(worksheet, prefix);
            if (ranges.Count > 0)
            {
                range = ranges[0];
            }
            return range;
        }

        // Clears the data below every formula column
        public static void InitDataRange(IWorksheet worksheet)
        {
            // For each cell of every ERF_ range, the part of that cell's column inside the data
            // range is set to empty. Data cells in other columns keep their values.
            IRange dataRange = GetDataFillRange(worksheet);
            foreach (IRange formulaRange in GetRangesWithNamePrefix(worksheet, "ERF_"))
            {
                foreach (IRange cell in formulaRange)
                {
                    cell.EntireColumn.Intersect(dataRange).Value = null;
                }
            }
        }

        /// <summary>
        /// Builds one FormulaData per symbol column, keyed by column number, plus the base dates
        /// under key -1. Symbols come from ERS_ cells and are parsed into a symbol and a provider
        /// name. Each is loaded through a data manager for that provider and evaluated with the
        /// formula named in the ERF_ cell of the same column, or with CLOSE when there is none.
        /// Symbols that are blank, unparseable or have no bars are skipped and get no entry.
        /// </summary>
        private static Dictionary<int, FormulaData> getWorksheetFormulaData(IWorksheet worksheet, DataManagerBase defaultDataManager)
        {
            Dictionary<int, string> formulaCols = GetWorksheetFormulaCols(worksheet);
            Dictionary<int, FormulaData> dataByColumn = new Dictionary<int, FormulaData>();
            // Managers are cached per provider name for this call. The caller's manager is seeded
            // under "Default", so a symbol that names that provider uses it directly.
            Dictionary<string, DataManagerBase> dataManagers = new Dictionary<string, DataManagerBase>() { { "Default", defaultDataManager } };

            foreach (IRange symbolCell in GetSymbolCells(worksheet))
            {
                string rawSymbol = symbolCell.Text?.Trim();
                if (string.IsNullOrEmpty(rawSymbol))
                    continue;

                string symbol, providerName;
                // Symbols that SymbolParser.TryParseSymbol rejects are logged as warnings and
                // skipped, so ProcessWorksheet later blanks their columns.
                if (!SymbolParser.TryParseSymbol(rawSymbol, out symbol, out providerName))
                {
                    Log.Warning("Invalid symbol format: " + rawSymbol);
                    continue;
                }

                DataManagerBase dataManager;
                if (!dataManagers.TryGetValue(providerName, out dataManager))
                {
                    PriceDataProvider provider = Providers.GetDataProviderByGlobalName(providerName);
                    if (provider == null)
                    {
                        string message = $"Data Provider '{providerName}' is not recognized while processing {worksheet.Workbook.Name}.";
                        Log.Error(message);
                        // An unknown provider is not skipped. The error is logged and thrown,
                        // which ends processing of the whole worksheet and, through
                        // ProcessWorkbook, of the sheets after it.
                        throw new InvalidOperationException(message);
                    }
                    dataManager = provider.DataManager;
                    // The new manager takes the caller's limit, time window and caching flags, so
                    // every provider covers the same period as the default one.
                    dataManager.Limit = defaultDataManager.Limit;
                    dataManager.StartTime = defaultDataManager.StartTime;
                    dataManager.EndTime = defaultDataManager.EndTime;
                    dataManager.IsBarSeriesCachingEnabled = defaultDataManager.IsBarSeriesCachingEnabled;
                    dataManager.IsDataProviderCachingEnabled = defaultDataManager.IsDataProviderCachingEnabled;
                    dataManagers[providerName] = dataManager;
                }

                IDataProvider idp = dataManager[symbol];
                // A symbol with no provider entry or zero bars gets no column entry.
                if (idp == null || idp.Count == 0)
                    continue;

                string formulaText = string.Empty;
                string formulaName = "MAIN";
                // A column whose ERF_ cell holds text uses that text as the formula name. A
                // missing or empty ERF_ cell falls back to CLOSE.
                if (formulaCols.ContainsKey(symbolCell.Column))
                {
                    formulaText = formulaCols[symbolCell.Column];
                    formulaName = formulaText;
                }
                if (string.IsNullOrEmpty(formulaText))
                {
                    formulaName = "CLOSE";
                }

                FormulaData fd = ChartScriptLibrary.GetFormulaByName(formulaName).GetFormulaData(idp, formulaName);
                FormulaData dates = (FormulaData)idp["Date"];

                // The first symbol defines the dates all other symbols are aligned to
                if (dataByColumn.ContainsKey(-1))
                {
                    // The first accepted symbol's dates become the base, and later symbols are
                    // re-indexed onto them. If the first symbol lacks a day that a later one has,
                    // that day is not in the base list and the later symbol's value for it is
                    // dropped.
                    fd = alignWithBaseDates(dataByColumn[-1], dates, fd);
                }
                else
                {
                    dataByColumn[-1] = dates;
                }
                dataByColumn[symbolCell.Column] = fd;
            }
            return dataByColumn;
        }

        /// <summary>
        /// Re-indexes fd, which runs parallel to dates, onto the positions of baseDates. Base dates
        /// the symbol lacks become NaN: three consecutive base days and a symbol missing the middle
        /// one give [v0, NaN, v2]. Dates are compared as full DateTime values, time of day
        /// included.
        /// </summary>
        internal static FormulaData alignWithBaseDates(FormulaData baseDates, FormulaData dates, FormulaData fd)
        {
            FormulaData aligned = new FormulaData(baseDates.Length);
            int dataCount = fd.Data.Count();

            // When a date repeats in the symbol's own list, its first position is kept.
            Dictionary<DateTime, int> dateIndex = new Dictionary<DateTime, int>(dates.Length);
            for (int i = 0; i < dates.Length; i++)
            {
                DateTime date = DateTime.FromOADate(dates[i]);
                if (!dateIndex.ContainsKey(date))
                {
                    dateIndex.Add(date, i);
                }
            }

            for (int i = 0; i < baseDates.Length; i++)
            {
                DateTime date = DateTime.FromOADate(baseDates[i]);
                if (dateIndex.ContainsKey(date))
                {
                    // A base date found in the symbol's dates but past the end of fd's data is
                    // left at whatever value a new FormulaData holds there.
                    if (dataCount > dateIndex[date])
                    {
                        aligned[i] = fd[dateIndex[date]];
                    }
                }
                else
                {
                    aligned[i] = double.NaN;
                }
            }
            return aligned;
        }

        /// <summary>
        /// Maps absolute row numbers to calendar dates taken from the sheet's date column. That
        /// column belongs to the first workbook-scoped name on this sheet, in name order, starting
        /// with ERDATEMATCH_, ERDATE_ or ER_DATE_COL. Rows 0 through the last used row are read.
        /// Empty cells and cells GetCellDate cannot read are left out, and with no such name the
        /// result is empty.
        /// </summary>
        internal static Dictionary<int, DateTime> GetWorksheetRowDates(IWorksheet worksheet)
        {
            int lastRow = worksheet.UsedRange.Row + worksheet.UsedRange.RowCount - 1;
            // The capacity argument only pre-sizes the dictionary.
            Dictionary<int, DateTime> rowDates = new Dictionary<int, DateTime>(lastRow);

            int? dateCol = null;
            foreach (IName name in worksheet.Workbook.Names)
            {
                if (name.RefersToRange != null && name.RefersToRange.Worksheet == worksheet)
                {
                    if (name.Name.StartsWith("ERDATEMATCH_") || name.Name.StartsWith("ERDATE_") || name.Name.StartsWith("ER_DATE_COL"))
                    {
                        dateCol = name.RefersToRange.Column;
                        break;
                    }
                }
            }

            if (dateCol.HasValue)
            {
                for (int row = 0; row <= lastRow; row++)
                {
                    if (worksheet.Range[row, dateCol.Value].Value != null)
                    {
                        DateTime? date = GetCellDate(worksheet.Range[row, dateCol.Value]);
                        if (date.HasValue)
                        {
                            rowDates.Add(row, date.Value.Date);
                        }
                    }
                }
            }
            return rowDates;
        }

        /// <summary>
        /// Finds the header cell in ER_HEADER_ROW whose text equals headerText, ignoring case, and
        /// returns that column's part of ER_DATA. Returns null when no header matches. Both names
        /// are resolved through worksheet.Cells as addresses.
        /// </summary>
        public static IRange GetColDataRange(IWorksheet worksheet, string headerText)
        {
            IRange colRange = null;
            IRange dataRange = worksheet.Cells["ER_DATA"];
            IRange headerRange = worksheet.Cells["ER_HEADER_ROW"];
            if (headerRange != null && dataRange != null)
            {
                foreach (IRange headerCell in headerRange)
                {
                    if (String.Compare(headerCell.Text, headerText, true) == 0)
                    {
                        colRange = dataRange.Intersect(headerCell.EntireColumn);
                        break;
                    }
                }
            }
            return colRange;
        }

        // The major header row is the row above ER_HEADER_ROW; a major header spans
        // the columns up to the next non-empty major header cell.
        public static IRange GetColDataRange(IWorksheet worksheet, string majorHeaderText, string headerText)
        {
            // Major headers group the minor headers below them. A group spans from its own column
            // up to, but not including, the next non-empty major header cell. Worked example, with
            // ER_DATA starting in column A: the major row holds A "Price", B blank, C "Volume",
            // and the header row holds A "Open", B "Close", C "Avg". Asking for Price and Close
            // gives startCol 0, endCol 2 and the match at column B. An empty majorHeaderText
            // searches the whole header row instead.
            IRange colRange = null;
            IRange dataRange = worksheet.Cells["ER_DATA"];
            IRange headerRange = worksheet.Cells["ER_HEADER_ROW"];
            // The header row is cut to ER_DATA's columns before searching.
            headerRange = headerRange.Intersect(dataRange.EntireColumn);

            if (string.IsNullOrEmpty(majorHeaderText))
            {
                foreach (IRange headerCell in headerRange)
                {
                    if (String.Compare(headerCell.Text, headerText, true) == 0)
                    {
                        colRange = headerCell.EntireColumn.Intersect(dataRange);
                        break;
                    }
                }
            }
            else
            {
                IRange majorHeaderRange = headerRange.Offset(-1, 0);
                int startCol = -1;
                int endCol = headerRange.ColumnCount;
                foreach (IRange majorHeaderCell in majorHeaderRange)
                {
                    if (String.Compare(majorHeaderCell.Text, majorHeaderText, true) == 0)
                    {
                        startCol = majorHeaderCell.Column;
                        endCol = headerRange.ColumnCount;
                        for (int i = 1; i < majorHeaderRange.ColumnCount - majorHeaderCell.Column; i++)
                        {
                            if (!string.IsNullOrEmpty(majorHeaderRange[0, majorHeaderCell.Column + i].Text))
                            {
                                endCol = majorHeaderCell.Column + i;
                                break;
                            }
                        }

                        // Only headers inside the group are compared, and the first match ends the
                        // search.
                        for (int i = 0; i < endCol - startCol; i++)
                        {
                            if (String.Compare(headerRange[0, startCol + i].Text, headerText, true) == 0)
                            {
                                colRange = headerRange[majorHeaderCell.Row + 1, startCol + i].EntireColumn.Intersect(dataRange);
                                break;
                            }
                        }

                        if (colRange != null)
                        {
                            break;
                        }
                    }
                }
            }
            return colRange;
        }

        /// <summary>
        /// Collects the distinct, trimmed, non-empty texts in the row above ER_HEADER_ROW, within
        /// ER_DATA's columns. The order follows HashSet enumeration, which .NET does not promise to
        /// match the sheet's left-to-right order.
        /// </summary>
        public static List<string> GetMajorHeaderNames(IWorksheet worksheet)
        {
            List<string> names = new List<string>();
            IRange dataRange = worksheet.Cells["ER_DATA"];
            IRange majorHeaderRange = worksheet.Cells["ER_HEADER_ROW"].Intersect(dataRange.EntireColumn).Offset(-1, 0);
            HashSet<string> uniqueNames = new HashSet<string>();
            foreach (IRange cell in majorHeaderRange)
            {
                string text = cell.Text.Trim();
                if (!string.IsNullOrEmpty(text))
                {
                    uniqueNames.Add(text);
                }
            }
            names.AddRange(uniqueNames);
            return names;
        }

        /// <summary>
        /// Returns the cell where the given row meets the named column's data range. Returns null
        /// when the header is unknown or the row lies outside ER_DATA.
        /// </summary>
        public static IRange GetCell(IWorksheet worksheet, IRange row, string headerText)
        {
            IRange cell = null;
            IRange colRange = GetColDataRange(worksheet, headerText);
            if (colRange != null)
            {
                cell = row.Intersect(colRange);
            }
            return cell;
        }

        /// <summary>
        /// Numbers are converted through the workbook's own date system. Text is parsed with
        /// DateTime.TryParse under the current culture. Empty cells, logicals, errors and
        /// unparseable text give null.
        /// </summary>
        public static DateTime? GetCellDate(IRange cell)
        {
            if (cell.Value == null)
            {
                return null;
            }

            DateTime? date = null;
            if (cell.ValueType == SpreadsheetGear.ValueType.Number)
            {
                double number = (double)cell[0, 0].Value;
                date = cell.Worksheet.Workbook.NumberToDateTime(number);
            }
            else if (cell.ValueType == SpreadsheetGear.ValueType.Text)
            {
                string text = cell.Value as string;
                DateTime parsed;
                if (text != null && DateTime.TryParse(text, out parsed))
                {
                    date = parsed;
                }
            }
            return date;
        }

        /// <summary>
        /// Picks the period from the first of the letters D, W, M and Y found in the upper-cased
        /// text, tested in that order. "Month" gives Month and "Weekly" gives Week, but "Weekday"
        /// gives Day because it contains a D. Non-text cells and text with none of the letters give
        /// null.
        /// </summary>
        public static DWMY? GetCellDWMY(IRange cell)
        {
            if (cell.Value == null)
            {
                return null;
            }

            DWMY? dwmy = null;
            if (cell.ValueType == SpreadsheetGear.ValueType.Text)
            {
                string text = (string)cell[0, 0].Value;
                text = text.ToUpper();
                if (text.Contains("D"))
                {
                    dwmy = DWMY.Day;
                }
                else if (text.Contains("W"))
                {
                    dwmy = DWMY.Week;
                }
                else if (text.Contains("M"))
                {
                    dwmy = DWMY.Month;
                }
                else if (text.Contains("Y"))
                {
                    dwmy = DWMY.Year;
                }
            }
            return dwmy;
        }

        /// <summary>
        /// Builds the single-column span that ProcessWorksheet walks. The date column comes from
        /// the same name search as GetWorksheetRowDates but defaults to column 0 when none is
        /// found. Rows run from the data fill start row to the last used row: with ER_DATA at
        /// zero-based row 4 and 250 used rows from row 0, rows 4 to 249 are covered.
        /// </summary>
        private static IRange getDateMatchRange(IWorksheet worksheet)
        {
            int dateCol = 0;
            foreach (IName name in worksheet.Workbook.Names)
            {
                if (name.RefersToRange != null && name.RefersToRange.Worksheet == worksheet)
                {
                    if (name.Name.StartsWith("ERDATEMATCH_") || name.Name.StartsWith("ERDATE_") || name.Name.StartsWith("ER_DATE_COL"))
                    {
                        dateCol = name.RefersToRange.Column;
                        break;
                    }
                }
            }

            int startRow = GetDataFillStartRow(worksheet);
            int endRow = worksheet.UsedRange.Row + worksheet.UsedRange.RowCount - 1;
            return worksheet.Range[startRow, dateCol, endRow, dateCol];
        }

        /// <summary>
        /// Maps each column to the text of its ERF_ cell, reading only workbook-scoped names on
        /// this sheet. A column may carry only one ERF_ cell; a second one, from a taller range or
        /// another name, makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public static Dictionary<int, string> GetWorksheetFormulaCols(IWorksheet worksheet)
        {
            Dictionary<int, string> formulaCols = new Dictionary<int, string>();
            foreach (IName name in worksheet.Workbook.Names)
            {
                if (name.RefersToRange != null &&
                    name.RefersToRange.Worksheet == worksheet &&
                    name.Name.StartsWith("ERF_"))
                {
                    foreach (IRange cell in name.RefersToRange)
                    {
                        string formula = cell.Text;
                        formulaCols.Add(cell.Column, formula);
                    }
                }
            }
            return formulaCols;
        }

        // Returns the output named in brackets (ie. FORMULA[OUTPUT]), or the last output of the formula.
        public static FormulaData GetFormulaData(string formulaName, IDataProvider idp, DateTime endDate, int lookbackBars)
        {
            // Sets the provider to a daily cycle before evaluating, which changes the provider
            // passed in. A name with brackets selects that output by name, so RSI[Signal] gives
            // output Signal. Without brackets, IndexOf returns -1 for both and the package's last
            // output is taken.
            idp.DataCycle = DataCycle.Day;
            FormulaPackage package = ChartScriptLibrary.GetFormulaByName(formulaName).GetFormulaPackage(idp, formulaName);
            FormulaData fd = null;
            string outputName = string.Empty;
            int openBracket = formulaName.IndexOf('[');
            int closeBracket = formulaName.IndexOf(']');
            if (closeBracket > openBracket)
            {
                outputName = formulaName.Substring(openBracket + 1, closeBracket - openBracket - 1);
                fd = package[outputName];
            }
            else
            {
                fd = package[package.Count - 1];
            }
            return fd;
        }

        /// <summary>
        /// Deletes the "Template Info" worksheet if present and reselects the sheet that was active
        /// before, unless the deleted sheet was itself the active one.
        /// </summary>
        public static void RemoveTemplateInfoSheet(IWorkbook workbook)
        {
            IWorksheet templateInfoSheet = workbook.Worksheets["Template Info"];
            if (templateInfoSheet != null)
            {
                ISheet activeSheet = workbook.ActiveSheet;
                templateInfoSheet.Delete();
                if (workbook.Sheets.Contains(activeSheet))
                {
                    activeSheet.Select();
                }
            }
        }

        /// <summary>
        /// Runs an event scan over the given symbols. fb's full name becomes the base filter's scan
        /// formula and rankSelector the group filter, with no pre-selectors and with the given
        /// simulation and load dates. The result is read from FinalResults directly after TaskStart
        /// returns, and TaskProgress.Instance.Progress is passed to TaskStart.
        /// </summary>
        public static EventDateCollection GetEvents(HashSet<string> symbols,
            FormulaBase fb,
            EventSelector rankSelector,
            DataManagerBase dm,
            SimulationDateCollection simDates,
            SimulationDateCollection loadDates)
        {
            SelectorSettings settings = new SelectorSettings();
            settings.RuntimeSymbols = new RuntimeSymbols() { RunList = symbols };
            settings.DataManager = dm;

            ChartScriptSelector baseFilter = new ChartScriptSelector();
            baseFilter.ScanFormulaString = fb.FullName;
            settings.BaseFilterPrototype = baseFilter;
            settings.GroupFilterPrototype = rankSelector;
            settings.PreSelectors = new List<SeriesSelector>();
            settings.SimulationDates = simDates;
            settings.SymbolLoadDates = loadDates;

            TaskDesignProcessor processor = new TaskDesignProcessor() { SelectorSettings = settings };
            processor.TaskStart(TaskProgress.Instance.Progress);
            return processor.FinalResults;
        }

        /// <summary>
        /// Reads ER_SETTING_MAXLOOKBACK as a positive count. A missing name and unreadable text
        /// both leave -1, while an empty cell converts to 0. Convert.ToInt32 on a double rounds to
        /// the nearest integer with halves going to even, so 20.5 gives 20 and -30 gives 30.
        /// </summary>
        public static int GetMaxLookbackBars(IWorksheet worksheet)
        {
            IRange range = GetFirstRangeWithNamePrefix(worksheet, "ER_SETTING_MAXLOOKBACK");
            int maxLookback = -1;
            if (range != null)
            {
                try
                {
                    maxLookback = Math.Abs(Convert.ToInt32(range.Value));
                }
                catch (Exception e)
                {
                    Log.Debug(e, "Failed to set get max lookback");
                }
            }
            return maxLookback;
        }

        /// <summary>
        /// Same reading rules as GetMaxLookbackBars, except that a missing or unreadable
        /// ER_SETTING_FUTUREBARS gives 0.
        /// </summary>
        public static int GetFutureBars(IWorksheet worksheet)
        {
            IRange range = GetFirstRangeWithNamePrefix(worksheet, "ER_SETTING_FUTUREBARS");
            int futureBars = 0;
            if (range != null)
            {
                try
                {
                    futureBars = Math.Abs(Convert.ToInt32(range.Value));
                }
                catch (Exception e)
                {
                    Log.Debug(e, "Failed to set future bars");
                }
            }
            return futureBars;
        }

        /// <summary>
        /// Same reading rules for ER_SETTING_LOOKAHEADBARS, defaulting to 0. GetLibraryItemSettings
        /// treats any non-zero result as declaring lookahead.
        /// </summary>
        public static int GetLookaheadBars(IWorksheet worksheet)
        {
            IRange range = GetFirstRangeWithNamePrefix(worksheet, "ER_SETTING_LOOKAHEADBARS");
            int lookaheadBars = 0;
            if (range != null)
            {
                try
                {
                    lookaheadBars = Math.Abs(Convert.ToInt32(range.Value));
                }
                catch (Exception e)
                {
                    Log.Debug(e, "Failed to get lookahead bars");
                }
            }
            return lookaheadBars;
        }

        /// <summary>
        /// For every workbook name on this sheet starting with ERDATE_ or ER_DATE_COL, three things
        /// happen. The data range is stretched to one row per base date, ER_DATA is redefined at
        /// workbook level to the new extent, and the dates are written down the named column from
        /// the data fill start row. Failures are logged at debug level, and whatever was already
        /// done stays in place.
        /// </summary>
        private static void fillDateCol(FormulaData dates, IWorksheet worksheet)
        {
            foreach (IName name in worksheet.Workbook.Names)
            {
                if (name.RefersToRange != null)
                {
                    if ( (name.Name.StartsWith("ERDATE_")) || (name.Name.StartsWith("ER_DATE_COL")) )
                    {
                        if (name.RefersToRange.Worksheet == worksheet)
                        {
                            try
                            {
                                IRange dataColRange = GetDataFillRange(worksheet);
                                // The new area keeps ER_DATA's columns and top row and ends
                                // dates.Length rows down: ER_DATA at B5:H5 with 250 dates becomes
                                // B5:H254.
                                IRange drange = worksheet.Range[dataColRange.Row, dataColRange.Column,
                                                      dataColRange.Row + dates.Length - 1, dataColRange.ColumnCount + dataColRange.Column - 1];
                                // FillDown copies the top row's formulas and formats into the
                                // added rows. A single-row area needs no fill.
                                if (drange.RowCount > 1)
                                {
                                    drange.FillDown();
                                }

                                // Let us know if the worksheet extended the ER_DATA range.
                                worksheet.Workbook.Names.Add("ER_DATA", "=" + drange.GetAddress(true, true, ReferenceStyle.A1, true));

                                // Note: assumes a known range for ERDATE_ that starts in row ERDATAFILL_.
                                IRange targetRange = name.RefersToRange;
                                IValues val = (IValues)targetRange.Worksheet;
                                int r = 0;
                                int row = GetDataFillStartRow(worksheet);
                                while (r < dates.Length)
                                {
                                    DateTime date = DateTime.FromOADate(dates[r]);
                                    // Dates arrive as OLE automation serials. They are converted
                                    // through DateTime into the workbook's own serial numbering,
                                    // which differs between the two workbook date systems.
                                    double dateSerial = targetRange.Worksheet.Workbook.DateTimeToNumber(date);
                                    val.SetNumber(row, targetRange.Column, dateSerial);
                                    r++; row++;
                                }
                            }
                            catch(Exception e)
                            {
                                Log.Debug(e, "Error setting ERDATE_ col");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves under the user's reports folder with the given base name.
        /// </summary>
        public static string SaveExcelReport(IWorkbook workbook, string baseName)
        {
			return SaveExcelReport(workbook, baseName, PathResolver.UserReportsDir);
		}

        /// <summary>
        /// Takes the base name from the comment on ER_TEMPLATE_NAME, which GetReadOnlyWorkbook
        /// sets, and uses "Report" when the name or its comment is missing.
        /// </summary>
        public static string SaveExcelReport(IWorkbook workbook)
        {
            string baseName = workbook.Names["ER_TEMPLATE_NAME"]?.Comment;
            if (string.IsNullOrEmpty(baseName))
                baseName = "Report";
            return SaveExcelReport(workbook, baseName, PathResolver.UserReportsDir);
        }

        /// <summary>
        /// Picks a unique file name, makes sure the folder exists and saves in the workbook's
        /// current file format, returning the full path written.
        /// </summary>
        public static string SaveExcelReport(IWorkbook workbook, string baseName, string reportFolder)
        {
			string reportFilePath = GenerateReportFilename(workbook, baseName, reportFolder);

			if(Directory.Exists(reportFolder) == false)
			{
				Directory.CreateDirectory(reportFolder);
			}

			workbook.SaveAs(reportFilePath, workbook.FileFormat);

			return reportFilePath;
		}

		// Change RTD studies to ER custom functions
		//Eg. =RTD("tos.rtd","","STUDY([""close""],""ADC,OLS(SmoothingPeriod=50),None,-1,0,#F00F00,3,0,,,"")" ) will become:
		//=ER("INTRADAY","","STUDY([""close""],""ADC,OLS(SmoothingPeriod=50),None,-1,0,#F00F00,3,0,,,"")" )

		public static void ConvertTosRtdToJalveVelCustomFunctions(IWorkbook workbook)
		{
			foreach(IWorksheet worksheet in workbook.Worksheets)
			{
				var usedRange = worksheet.UsedRange;
				var maxCol = usedRange.ColumnCount - 1;
				var maxRow = usedRange.RowCount - 1;
				var values = (IValues)worksheet;
				for(var row = 0; row <= maxRow; row++)
				{
					for(var col = 0; col <= maxCol; col++)
					{
						var value = values[row, col];
						if(value != null && value.HasFormula == true)
						{
							var rawStr = values[row, col].Formula;
							if(rawStr.StartsWith("=RTD(\"tos.rtd\""))
							{
								// String.Replace changes every occurrence of the prefix text
								// within the formula, so a second RTD call nested later in the
								// same formula is converted too.
								var replacedStr = rawStr.Replace("=RTD(\"tos.rtd\"", "=ER(\"INTRADAY\"");
								values.SetFormula(row, col, replacedStr);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns true at the first formula on any worksheet that starts with =ER("INTRADAY",
		/// compared case-sensitively. Returns false only after every visited cell is checked.
		/// </summary>
		public static bool ContainsJalveVelCustomFunction(IWorkbook workbook)
		{
			foreach(IWorksheet worksheet in workbook.Worksheets)
			{
				var usedRange = worksheet.UsedRange;
				var maxCol = usedRange.ColumnCount - 1;
				var maxRow = usedRange.RowCount - 1;
				var values = (IValues)worksheet;
				for(var row = 0; row <= maxRow; row++)
				{
					for(var col = 0; col <= maxCol; col++)
					{
						var value = values[row, col];
						if(value != null && value.HasFormula == true)
						{
							if(values[row, col].Formula.StartsWith("=ER(\"INTRADAY\""))
							{
								return true;
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Reverses ConvertTosRtdToJalveVelCustomFunctions by turning =ER("INTRADAY" prefixes back
		/// into =RTD("tos.rtd", again replacing every occurrence inside a matching formula.
		/// </summary>
		public static void ConvertJalveVelCustomFunctionsToTosRtd(IWorkbook workbook)
		{
			foreach(IWorksheet worksheet in workbook.Worksheets)
			{
				var usedRange = worksheet.UsedRange;
				var maxCol = usedRange.ColumnCount - 1;
				var maxRow = usedRange.RowCount - 1;
				var values = (IValues)worksheet;
				for(var row = 0; row <= maxRow; row++)
				{
					for(var col = 0; col <= maxCol; col++)
					{
						var value = values[row, col];
						if(value != null && value.HasFormula == true)
						{
							var rawStr = values[row, col].Formula;
							if(rawStr.StartsWith("=ER(\"INTRADAY\""))
							{
								var replacedStr = rawStr.Replace("=ER(\"INTRADAY\"", "=RTD(\"tos.rtd\"");
								values.SetFormula(row, col, replacedStr);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds a report path from the cleaned base name and the current local time, creating the
		/// folder if needed. The extension is xlsm for macro-enabled workbooks and xlsx for every
		/// other format.
		/// </summary>
		public static string GenerateReportFilename(IWorkbook workbook, string baseName, string reportFolder)
		{
			baseName = MakeSafeFilenamePart(baseName);
			// Dots are replaced because Path.ChangeExtension treats whatever follows the last dot
			// as the extension and would otherwise cut into the base name.
			baseName = baseName.Replace('.', '_');

			if(Directory.Exists(reportFolder) == false)
			{
				Directory.CreateDirectory(reportFolder);
			}

			string extension = "xlsx";
			if(workbook.FileFormat == FileFormat.Excel8)
			{
				extension = "xlsx";
			}
			else if(workbook.FileFormat == FileFormat.OpenXMLWorkbookMacroEnabled)
			{
				extension = "xlsm";
			}


			// The timestamp uses a 12-hour clock with the AM/PM designator. For 3:04:05 in the
			// afternoon it gives a name like Scan-<yyyy-MM-dd>_03-04-05-PM.xlsx.
			string name = string.Format("{0}-{1:yyyy-MM-dd_hh-mm-ss-tt}", baseName, DateTime.Now);
			string file = Path.Combine(reportFolder, name);
			file = Path.ChangeExtension(file, extension);

			int i = 1;
			// On a clash the name gets a space before the dash and a counter suffix, and the clock
			// is read again each time. Counters 1 to 99 are tried; on reaching 100, a random name
			// from Path.GetRandomFileName is used without a further existence check.
			while(File.Exists(file))
			{
				name = string.Format("{0} -{1:yyyy-MM-dd_hh-mm-ss-tt}_{2}", baseName, DateTime.Now, i);
				file = Path.Combine(reportFolder, name);
				file = Path.ChangeExtension(file, extension);
				++i;
				if(i >= 100)
				{
					string randomName = Path.GetRandomFileName();
					file = Path.Combine(reportFolder, randomName);
					// GetRandomFileName includes its own short extension, which ChangeExtension
					// replaces.
					file = Path.ChangeExtension(file, extension);
					break;
				}
			}

			return Path.ChangeExtension(file, extension);
		}

		/// <summary>
		/// Turns arbitrary text into a file name part. '&gt;' and '&lt;' become "gt" and "lt"
		/// first, because the sweep that follows would otherwise turn them into spaces; every
		/// remaining invalid file name character then becomes a space. On Windows, "Close&gt;50"
		/// becomes "Closegt50" and "A/B" becomes "A B".
		/// </summary>
		public static string MakeSafeFilenamePart(string filepath)
		{
			string cleanPath = filepath;
			cleanPath = cleanPath.Replace(">", "gt");
			cleanPath = cleanPath.Replace("<", "lt");
			foreach(char invalidChar in Path.GetInvalidFileNameChars())
			{
				cleanPath = cleanPath.Replace(invalidChar, ' ');
			}

			return cleanPath;
		}

		/// <summary>
		/// Returns path to a sub folder of user's Reports folder.
		/// This directory will exist when this call returns (created by me).
		/// The directory is guaranteed not to exist prior to the call (to prevent accidentally deleting an existing folder with loads of reports)
		/// </summary>
		/// <param name="baseName"></param>
		/// <returns></returns>
		public static string CreateUniqueReportsSubfolder(string baseName)
		{
			// First, make sure reports folder exists
			if(Directory.Exists(PathResolver.UserReportsDir) == false)
			{
				Directory.CreateDirectory(PathResolver.UserReportsDir);
			}

			// Suffixes are added to the original name rather than stacked. If Scan and Scan_1
			// exist, the loop tries Scan_1, then Scan_2, and creates Scan_2.
			string dirName = Path.Combine(PathResolver.UserReportsDir, baseName);
			string currName = dirName;
			int count = 1;
			// Keep trying until we make sure that directory doesn't exist
			// (in which case we will create one and return)
			while(Directory.Exists(currName))
			{
				currName = dirName + string.Format("_{0}", count);
				count++;
			}

			// Create the directory.
			Directory.CreateDirectory(currName);

			return currName;
		}

		/// <summary>
		/// For each source name starting with ER_SETTING_, copies the source range's value into the
		/// destination's range of the same name. Names missing from the destination, names without
		/// ranges and source ranges holding a formula are skipped. The destination's content is
		/// overwritten whatever it holds.
		/// </summary>
		public static void CopySettings(IWorkbook source, IWorkbook dest)
		{
			foreach(IName name in source.Names)
			{
				if(name.Name.StartsWith("ER_SETTING_"))
				{
					IRange sourceRange = name.RefersToRange;
					IName destName = dest.Names[name.Name];
					if(destName != null)
					{
						IRange destRange = destName.RefersToRange;
						if(sourceRange != null && destRange != null)
						{
							if(sourceRange.HasFormula == false)
							{
								destRange.Value = sourceRange.Value;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Maps each date in ER_DATE_COL's part of ER_DATA to its absolute row. Full DateTime
		/// values are the keys, so each date may appear only once; a repeated date makes
		/// Dictionary.Add throw ArgumentException. Both names must exist on the sheet.
		/// </summary>
		public static Dictionary<DateTime, int> GetDateRowLookup(IWorksheet worksheet)
		{
            Dictionary<DateTime, int> dateLookup = new Dictionary<DateTime, int>();
            IRange dateColRange = GetFirstRangeWithNamePrefix(worksheet, "ER_DATE_COL");
            IRange dataColRange = GetFirstRangeWithNamePrefix(worksheet, "ER_DATA");
            IRange dates = dataColRange.Intersect(dateColRange);
			foreach(IRange cell in dates)
			{
				if(cell.Value != null)
				{
					DateTime? date = GetCellDate(cell);
					if(date.HasValue)
					{
						dateLookup.Add(date.Value, cell.Row);
					}
				}
			}
			return dateLookup;
		}

		/// <summary>
		/// Maps each date along ER_DATE_ROW, within the data range's columns, to its absolute
		/// column, leaving out the columns before ER_DATE_START_COL. As in GetDateRowLookup, a
		/// repeated date makes Add throw.
		/// </summary>
		public static Dictionary<DateTime, int> GetDateColLookup(IWorksheet worksheet)
		{
            Dictionary<DateTime, int> dateLookup = new Dictionary<DateTime, int>();
            IRange dateRowRange = GetWorksheetDateRowRange(worksheet);
            IRange fillRange = GetDataFillRange(worksheet);
            IRange firstRangeWithNamePrefix = GetFirstRangeWithNamePrefix(worksheet, "ER_DATE_START_COL");            
            IRange dates = fillRange.EntireColumn.Intersect(dateRowRange);
			// The removed block runs from the first date column to an offset of
			// ER_DATE_START_COL's column number minus one. With the data range starting in column
			// A and the start column at E (index 4), columns A to D are removed.
			IRange datesWithoutBackdata = dates.Subtract(dates[0, 0, 0, firstRangeWithNamePrefix.Column - 1]);
			foreach(IRange cell in datesWithoutBackdata)
			{
				if(cell.Value != null)
				{
					DateTime? date = GetCellDate(cell);
					if(date.HasValue)
					{
						dateLookup.Add(date.Value, cell.Column);
					}
				}
			}
			return dateLookup;
		}

        // The template type is read from the ER_TEMPLATE_TYPE range of the Parameters worksheet.
        public static EdgeXcelTemplateType GetTemplateType(IWorkbook workbook)
        {
            string workbookType = "USER_TEMPLATE";
            IWorksheet wsParameters = workbook.Worksheets["Parameters"];
            if (wsParameters != null)
            {
                // Takes the first used cell of ER_TEMPLATE_TYPE on the Parameters sheet. An empty
                // cell yields empty text, which maps to UserTemplate below.
                List<IRange> ranges = GetCellsWithNamePrefix(wsParameters, "ER_TEMPLATE_TYPE");
                if (ranges.Count > 0)
                    workbookType = ranges[0].Text;
            }

            // Hacks to support templates that haven't put in a ER_TEMPLATE_TYPE range.
            if (workbook.Worksheets["Trade List"] != null)
            {
                // A "Trade List" worksheet overrides whatever type the Parameters sheet declared.
                workbookType = "TRADE_SIMULATION_REPORT";
            }

            return getTemplateTypeFromString(workbookType);
        }
        /// <summary>
        /// Matching is exact and case-sensitive, and unknown or empty text leaves UserTemplate.
        /// Some members are named differently from their key, for example MULTI_FACTOR_ANALYSIS_V2
        /// maps to MultiFactorAnalysis and GM_UAR to UndercutAndRally, so search by key text when
        /// adding a type.
        /// </summary>
        private static EdgeXcelTemplateType getTemplateTypeFromString(string val)
        {
            EdgeXcelTemplateType type = EdgeXcelTemplateType.UserTemplate;

            switch (val)
            {
                case "USER_TEMPLATE": type = EdgeXcelTemplateType.UserTemplate; break;
                case "TRADE_SIMULATION_REPORT": type = EdgeXcelTemplateType.TradeSimulationReportTemplate; break;
                case "EDGEEVENTS_GRIDVIEW_TEMPLATE": type = EdgeXcelTemplateType.EdgeEventsGridViewTemplate; break;
                case "EDGEEVENTS_LISTVIEW_TEMPLATE": type = EdgeXcelTemplateType.EdgeEventsListViewTemplate; break;
                case "HPETF_REPORT_TEMPLATE": type = EdgeXcelTemplateType.HPETFReportTemplate; break;
                case "TRADE_SIMULATION_TEMPLATE": type = EdgeXcelTemplateType.TradeSimulationTemplate; break;
                case "TRADE_SIMULATION_BATCH_V2": type = EdgeXcelTemplateType.TradeSimulationBatchTemplate; break;
                case "WALK_FORWARD_TEST": type = EdgeXcelTemplateType.WalkForwardTestTemplate; break;
                case "TRADE_SIMULATION_SPECIAL_TEMPLATE": type = EdgeXcelTemplateType.TradeSimulationSpecialTemplate; break;
                case "PRICE_PREDICTOR_TEMPLATE": type = EdgeXcelTemplateType.PricePredictorTemplate; break;
                case "%B_BUCKETS_TEMPLATE": type = EdgeXcelTemplateType.PctBBucketsTemplate; break;
                case "2_PERIOD_RSI_SETUPS": type = EdgeXcelTemplateType.TwoPeriodRSISetups; break;
                case "LAST_BAR_VALUES": type = EdgeXcelTemplateType.LastBarValues; break;
                case "RELATIVE_STRENGTH_TEMPLATE": type = EdgeXcelTemplateType.RelativeStrengthTemplate; break;
                case "HGSI_WAREHOUSE_REPORT": type = EdgeXcelTemplateType.HGSIWarehouseReport; break;
                case "HGSI_WAREHOUSE_RETURNS": type = EdgeXcelTemplateType.HGSIWarehouseReturns; break;
                case "HGSI_WAREHOUSE_DASHBOARD": type = EdgeXcelTemplateType.HGSIWarehouseDashboard; break;
                case "HINDENBURG_OMEN_REPORT": type = EdgeXcelTemplateType.HindenburgOmenReport; break;
                case "PERCENT_CHANGE_TEMPLATE": type = EdgeXcelTemplateType.PctChangeTemplate; break;
                case "VALUE_CHANGE_TEMPLATE": type = EdgeXcelTemplateType.ValueChangeTemplate; break;
                case "GROUP_ROTATION_TEMPLATE": type = EdgeXcelTemplateType.GroupRotationTemplate; break;
                case "RS_RANKING_AND_INDEXING": type = EdgeXcelTemplateType.RSRankingAndIndexing; break;
                case "HGSI_WAREHOUSE_INDEXES": type = EdgeXcelTemplateType.HGSIWarehouseIndexesTemplate; break;
                case "HGSI_WAREHOUSE_CONVERT": type = EdgeXcelTemplateType.HGSIWarehouseConvertTemplate; break;
                case "GROUP_HISTORY_ANALYSIS": type = EdgeXcelTemplateType.GroupHistoryAnalysis; break;
                case "WEB_PICKS_TEMPLATE": type = EdgeXcelTemplateType.WebPicksTemplate; break;
                case "CORRELATION_MATRIX": type = EdgeXcelTemplateType.CorrelationMatrix; break;
                case "GIR_RANKING": type = EdgeXcelTemplateType.GIRRanking; break;
                case "WATCH_LIST": type = EdgeXcelTemplateType.WatchList; break;
                case "PROBABILITY_OF_TOUCHING": type = EdgeXcelTemplateType.ProbabilityOfTouchingTemplate; break;
                case "POTBOT_TEMPLATE": type = EdgeXcelTemplateType.POTBOT; break;
                case "POEBOT_TEMPLATE": type = EdgeXcelTemplateType.POEBOT; break;
                case "POTBOT_TEMPLATE_TRADELIST": type = EdgeXcelTemplateType.POTBOTFromTradeListTemplate; break;
                case "POTBOT_TEMPLATE_TRADELISTFOLDER": type = EdgeXcelTemplateType.POTBOTFromTradeListFolderTemplate; break;
                case "WAREHOUSE_FIELD_EXTRACTOR": type = EdgeXcelTemplateType.WarehouseFieldExtractor; break;
                case "EXTRACT_SIMULATION_INDEXES": type = EdgeXcelTemplateType.ExtractSimulationIndexes; break;
                case "POT_POE_EVENT_MULTISYMBOLS_TEMPLATE": type = EdgeXcelTemplateType.POTPOEEventMultiSymbolsTemplate; break;
                case "GOOD_BAD_UGLY": type = EdgeXcelTemplateType.GoodBadUgly; break;
                case "GOOD_BAD_UGLY_INTRADAY": type = EdgeXcelTemplateType.GoodBadUglyIntraday; break;
                case "FREE_PARKING": type = EdgeXcelTemplateType.FreeParking; break;
                case "GUPPY_MMA": type = EdgeXcelTemplateType.GuppyMMA; break;
                case "PERFORMANCE_BETWEEN_DATES": type = EdgeXcelTemplateType.PerformanceBetweenDates; break;
                case "DOPPLEGANGER_TEMPLATE": type = EdgeXcelTemplateType.DopplegangerTemplate; break;
                case "GOOD_BAD_UGLY_V2": type = EdgeXcelTemplateType.GoodBadUglyV2; break;
                case "EXPORT_TO_CSV": type = EdgeXcelTemplateType.ExportToCSV; break;
                case "TASC_EMA220_UPSIDE_BREAKOUT": type = EdgeXcelTemplateType.TASCEMA220UpsideBreakout; break;
                case "TASC_EMA220_DOWNSIDE_BREAKOUT": type = EdgeXcelTemplateType.TASCEMA220DownsideBreakout; break;
                case "GL_EMA210_UPSIDE_BREAKOUT": type = EdgeXcelTemplateType.GLEMA210UpsideBreakout; break;
                case "TASC_CAM": type = EdgeXcelTemplateType.TASCCAM;break;
                case "NEW_HIGHS_MULTIPLE_PERIODS": type = EdgeXcelTemplateType.NewHighsMultiplePeriods; break;
                case "NEW_LOWS_MULTIPLE_PERIODS": type = EdgeXcelTemplateType.NewLowsMultiplePeriods; break;
                case "RSI_POWERZONES": type = EdgeXcelTemplateType.BTFSTG_RSIPowerZones; break;
                case "CRASH": type = EdgeXcelTemplateType.BTFSTG_Crash; break;
                case "%B_MIGRATION_TEMPLATE": type = EdgeXcelTemplateType.PctBMigration; break;
                case "%B_BUCKETS_PER_SYMBOL": type = EdgeXcelTemplateType.PctBBucketsPerSymbol; break;
                case "GM_UAR": type = EdgeXcelTemplateType.UndercutAndRally; break;
                case "RELATIVE_STRENGTH_TEMPLATE_V2": type = EdgeXcelTemplateType.RelativeStrengthV2Template; break;
                case "CHART_STATISTICS_TEMPLATE": type = EdgeXcelTemplateType.ChartStatisticsTemplate; break;
                case "OPTIONS_PERFORMANCE_TEMPLATE": type = EdgeXcelTemplateType.OptionsPerformanceTemplate; break;
                case "OPTIONS_PBD_TEMPLATE": type = EdgeXcelTemplateType.OptionsPerformanceBetweenDatesTemplate; break;
                case "MONTE_CARLO_SIMULATION": type = EdgeXcelTemplateType.MonteCarloAnalysis; break;
                case "MONTE_CARLO_BATCH": type = EdgeXcelTemplateType.MonteCarloBatchTemplate; break;
                case "TRADELIST_TAGGING_TEMPLATE": type = EdgeXcelTemplateType.TradeListTagging; break;
                case "TRADELIST_TAGGINGINPLACE_TEMPLATE": type = EdgeXcelTemplateType.TradeListTaggingInPlace; break;
				case "MULTI_FACTOR_ANALYSIS_V2": type = EdgeXcelTemplateType.MultiFactorAnalysis; break;
				case "EVENT_TO_MONTECARLORESULT_TEMPLATE": type = EdgeXcelTemplateType.EventToMonteCarloResult; break;
            }

            return type;
        }


        /// <summary>
        /// True only when a "Trade List" worksheet exists and the name TL_HDR_PLP resolves to a
        /// range on that sheet.
        /// </summary>
        public static bool WorkbookContainsTradeList(IWorkbook workbook)
        {
            bool workbookContainsTradeList = false;

            IWorksheet worksheet = workbook.Worksheets["Trade List"];
            if (worksheet != null)
            {
                int colNum = ExcelReportsHelper.GetColNumReferredToByName(worksheet, "TL_HDR_PLP");
                if (colNum != -1)
                {
                    workbookContainsTradeList = true;
                }
            }
            return workbookContainsTradeList;
        }

        /// <summary>
        /// Builds an empty table whose columns mirror ER_DATA's first row, one column per data
        /// column, named "0", "1" and so on. Columns are typed Double for numbers, Boolean for
        /// logicals, and String for text, errors and blanks. No rows are copied.
        /// </summary>
        internal static DataTable CreateDataTableFromWorksheet(IWorksheet worksheet)
        {
            DataTable table = new DataTable();

            IRange dataColRange = GetDataFillRange(worksheet);
            // The counter gives zero-based names independent of the sheet column, since
            // cell.Column is absolute.
            int count = 0; // hack, col not equal to index in IRange - this is the corrected index
            foreach (IRange cell in dataColRange[0, 0, 0, dataColRange.ColumnCount - 1])
            {
                Type type = typeof(System.String);
                switch (cell.ValueType)
                {
                    case SpreadsheetGear.ValueType.Empty: type = typeof(System.String); break;
                    case SpreadsheetGear.ValueType.Error: type = typeof(System.String); break;
                    case SpreadsheetGear.ValueType.Logical: type = typeof(System.Boolean); break;
                    case SpreadsheetGear.ValueType.Number: type = typeof(System.Double); break;
                    case SpreadsheetGear.ValueType.Text: type = typeof(System.String); break;
                }
                table.Columns.Add(count +"", type);
                count++;
            }

            return table;
        }

        /// <summary>
        /// Writes a DataTable into ER_DATA from its top-left cell and resizes ER_DATA to the
        /// table's size. An empty table clears the whole existing data range, values and formats,
        /// and leaves ER_DATA as it was. Columns whose first cell holds a formula are not
        /// overwritten, so formula columns stay computed.
        /// </summary>
        internal static void CopyDataTableToWorksheetDataRange(IWorksheet worksheet, DataTable table)
        {
            IRange dataColRange = GetDataFillRange(worksheet);

            if (table.Rows.Count == 0)
            {
                // Clear the whole data range. No longer clearing the header.
                // Support for clearing an empty query
                dataColRange.Clear();
                return;
            }

            // Select an area the same size as DataTable.
            // Note: we don't want to overwrite header row
            IRange range = dataColRange[0, 0, table.Rows.Count - 1, table.Columns.Count - 1];

            // Fill the formula horizontally and vertically,
            // to make all the other cells have our formula.
            if (range.RowCount > 1)
            {
                // Copying the template's first row down carries its formulas and formats into
                // every new row before values are written. A 120-row, 6-column table with ER_DATA
                // at B5 fills B5:G124.
                range.FillDown();
            }


            // Update ER_DATA to cover the range we just modified
            IName erDataName = GetDefinedName(worksheet, "ER_DATA");
            // An existing ER_DATA name is redefined in place, keeping its scope; otherwise a
            // worksheet-level name is added.
            if (erDataName != null)
            {
                erDataName.RefersTo = "=" + range.GetAddress(true, true, ReferenceStyle.A1, true);
            }
            else
            {
                worksheet.Names.Add("ER_DATA", "=" + range.GetAddress(true, true, ReferenceStyle.A1, true));
            }

            IValues values = (IValues)worksheet;
            for ( int i = 0; i < table.Columns.Count; i++)
            {
                // As I moved to a cache-based approach, I introduced
                // some bugs that caused incomplete data tables to overwrite
                // working data.  This adds some protection in that
                // we do not overwrite any formula cells.
                IRange colToFormulaCheck = range[0, i];
                // The test reads each column's first row after FillDown, so a formula in the
                // template row marks the whole column as computed.
                if (colToFormulaCheck.HasFormula == false)
                {
                    CopyDataTableColumnToWorksheetColumn(values, table, range, i);
                }
            }
        }

        /// <summary>
        /// Copies one table column down one sheet column, writing values by the column's DataType.
        /// Text columns write every row, with DBNull as empty text. Double columns write valid
        /// numbers, clear cells for DBNull and leave a cell unchanged when the number is not valid.
        /// Boolean columns write logical values, and other column types write nothing.
        /// </summary>
        internal static void CopyDataTableColumnToWorksheetColumn(IValues values, DataTable table, IRange dataRange, int col)
        {
            int excelCol = TableCol2ExcelCol(col, dataRange.Column);
            int excelRow = dataRange.Row;

            if (table.Columns[col].DataType == typeof(String))
            {
                foreach (DataRow row in table.Rows)
                {
                    values.SetText(excelRow, excelCol, Convert.ToString(row[col]));
                    excelRow++;
                }
            }
            else if (table.Columns[col].DataType == typeof(Double))
            {
                foreach (DataRow row in table.Rows)
                {
                    if (row[col] is Double)
                    {
                        double num = Convert.ToDouble(row[col]);
                        if (values.IsValidNumber(num))
                        {
                            values.SetNumber(excelRow, excelCol, Convert.ToDouble(row[col]));
                        }
						excelRow++;
                    }
                    else if (row[col] is System.DBNull)
                    {
                        values.Clear(excelRow, excelCol);
                        excelRow++;
                    }
                }
            }
            else if (table.Columns[col].DataType == typeof(Boolean))
            {
                foreach (DataRow row in table.Rows)
                {
                    if (row[col] is Boolean)
                    {
                        values.SetLogical(excelRow, excelCol, Convert.ToBoolean(row[col]));
                        excelRow++;
                    }
                }
            }
        }

        /// <summary>
        /// Converts a sheet column to a zero-based table column: with data starting in column 2,
        /// sheet column 5 is table column 3. TableCol2ExcelCol below is its inverse.
        /// </summary>
        internal static int ExcelCol2TableCol(int excelCol, int dataRangeCol)
        {
            int tableCol = excelCol - dataRangeCol;
            return tableCol;
        }

        internal static int TableCol2ExcelCol(int tableCol, int dataRangeCol)
        {
            int excelCol = tableCol + dataRangeCol;
            return excelCol;
        }

        /// <summary>
        /// Chooses a reader by extension, ignoring case. .htm and .html go to the custom HTML
        /// reader, .xlsx and .xlsm to the Excel reader, and anything else yields an empty table
        /// with no columns.
        /// </summary>
        public static DataTable GetDataTableFromFile(string filename)
        {
            DataTable dataTable = new DataTable();
            if (string.Compare(Path.GetExtension(filename), ".htm", true) == 0
                || string.Compare(Path.GetExtension(filename), ".html", true) == 0)
            {
                dataTable = GetDataTableFromHtmlFileCustom(filename);
            }
            else if (string.Compare(Path.GetExtension(filename), ".xlsx", true) == 0
                || string.Compare(Path.GetExtension(filename), ".xlsm", true) == 0)
            {
                dataTable = GetDataTableFromExcelFile(filename);
            }
            return dataTable;
        }

        /// <summary>
        /// Reads the first HTML table as XML. Cell attributes are stripped and bare ampersands
        /// escaped so the markup can pass an XmlTextReader; the first row becomes string columns
        /// and each later row a data row. The file must be well-formed XML after those two changes,
        /// or the reader throws.
        /// </summary>
        public static DataTable GetDataTableFromHtmlFileCustom(string filename)
        {
            DataTable table = new DataTable();

            // Read the whole html file as a raw string
            string rawHtml = string.Empty;
            using (StreamReader sr = new StreamReader(filename))
            {
                rawHtml = sr.ReadToEnd();
            }


            // An empty file returns a table with no columns.
            if (string.IsNullOrEmpty(rawHtml) == false)
            {

                // Replace all occurences of <td *someting*>
                //  with <td>
                rawHtml = Regex.Replace(rawHtml, @"<td [^>]*>", "<td>");

                // Nondelimited ampersands cause the xml reader to fail.
                // This regex filters & which were not followed by #, alphanumerics, then ;
                rawHtml = Regex.Replace(rawHtml, @"&(?!#?[a-z0-9]+;)", "&amp;");


                // Load our scrubbed html file as a clean xml stream.
                using (MemoryStream ms = new MemoryStream(UTF8Encoding.UTF8.GetBytes(rawHtml)))
                {
                    XmlTextReader tr = new XmlTextReader(ms);
                    // With no resolver, the reader does not fetch external DTDs or entities that
                    // the file references.
                    tr.XmlResolver = null;

                    // Move the reader to the first table tag
                    tr.ReadToDescendant("table");

                    // Move the reader to the first row tag within table tag
                    tr.ReadToDescendant("tr");

                    // Get all the descendant nodes within the row tag
                    // in which we'll look for data cells.
                    XmlReader subtree = tr.ReadSubtree();

                    // Read nodes until we've read all the cells of the first row.
                    // Our purpose here is to process the first row as column headers
                    while (subtree.ReadToFollowing("td"))
                    {
                        // Inside a cell, the first text node names the column, and an end tag
                        // reached with no text gives "NoName". Whitespace and nested start tags
                        // are passed over, so <td><b>Date</b></td> names the column Date.
                        while (subtree.Read())
                        {
                            string colName = string.Empty;
                            if (subtree.NodeType == XmlNodeType.Text)
                            {
                                colName = subtree.Value;
                            }
                            else if (subtree.NodeType == XmlNodeType.EndElement)
                            {
                                // Empty cell, still needs a column
                                colName = "NoName";
                            }

                            if (string.IsNullOrEmpty(colName) == false)
                            {
                                // Track duplicates by appending _N
                                if (table.Columns.Contains(colName))
                                {
                                    // Duplicate names get _0 to _99 appended, taking the first
                                    // free one: a second "Close" becomes Close_0 and a third
                                    // Close_1.
                                    for (int i = 0; i < 100; i++)
                                    {
                                        string newName = string.Format("{0}_{1}", colName, i);
                                        if (table.Columns.Contains(newName) == false)
                                        {
                                            colName = newName;
                                            break;
                                        }
                                    }
                                }
                                table.Columns.Add(colName, typeof(string));
                                break;
                            }
                        }
                    }
                    // Closing the subtree leaves the main reader after the header row, so the loop
                    // below starts at the first data row.
                    subtree.Close();

                    // read rows until all rows from table are read.
                    while (tr.ReadToFollowing("tr"))
                    {

                        // We have a row, we add a (default size, 0 length)
                        // DataRow...
                        DataRow dataRow = table.NewRow();

                        // This is the column index
                        int i = 0;

                        // Subtree here represents a row
                        subtree = tr.ReadSubtree();

                        // Values go in by position, one per td. A data row with more cells than
                        // the header has columns makes the indexer throw, and shorter rows leave
                        // the remaining fields DBNull.
                        while (subtree.ReadToFollowing("td"))
                        {
                            while (subtree.Read())
                            {
                                // If we find some text, extract it
                                // and insert it into the data row we
                                // just created.
                                if (subtree.NodeType == XmlNodeType.Text)
                                {
                                    // Only the first text node of a cell is kept.
                                    dataRow[i] = subtree.Value;
                                    break;
                                }
                                // End of an empty cell
                                if (subtree.NodeType == XmlNodeType.EndElement)
                                {
                                    break;
                                }
                            }
                            i++;
                        }

                        subtree.Close(); // Release our subtree (the row we just read)
                        table.Rows.Add(dataRow); // Add our row of data to the table.
                    }
                }
            }

            return table;
        }

        /// <summary>
        /// Does the same job with HtmlAgilityPack. The table at /html/body/table supplies header
        /// names from the first row's td cells, with duplicates getting _0 to _9, and every later
        /// row is copied by position as strings.
        /// </summary>
        public static DataTable GetDataTableFromHtmlFileHtmlAgilityPack(string filename)
        {
            DataTable table = new DataTable();
            HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
            doc.Load(filename);
            var testnode = doc.DocumentNode.SelectSingleNode("/html/body/table");

            // Get col names from first row, defines number of cols in data table

            foreach (HtmlAgilityPack.HtmlNode cell in testnode.SelectSingleNode("tr").SelectNodes("td"))
            {
                string name = cell.InnerText;
                if (table.Columns.Contains(name))
                {
                    for (int i = 0; i < 10; i++)
                    {
                        string nm = string.Format("{0}_{1}", name, i);
                        if (table.Columns.Contains(nm) == false)
                        {
                            name = nm;
                            break;
                        }
                    }
                }
                table.Columns.Add(name, typeof(string));
            }

            // do the rest of the table
            bool firstRow = false;
            // The first tr is the header already read above, so the flag skips it.
            foreach (HtmlAgilityPack.HtmlNode row in testnode.SelectNodes("tr"))
            {

                if (firstRow == false)
                {
                    firstRow = true;
                    continue; // we've read the header.
                }

                DataRow dataRow = table.NewRow();

                HtmlAgilityPack.HtmlNodeCollection cells = row.SelectNodes("td");
                for (int i = 0; i < cells.Count; i++)
                {
                    dataRow[i] = cells[i].InnerText;
                }

                table.Rows.Add(dataRow); // Add our row of data to the table.
            }
            return table;
        }

        /// <summary>
        /// Loads an Excel file into a table of formatted text. Files laid out as report worksheets,
        /// recognised by an ER_HEADER_ROW name, go through GetDataTableFromWorksheet. Other files
        /// are cut at the first row whose first cell is empty, their header names are made unique,
        /// and the used range is converted with GetDataSet. The cutting changes only the in-memory
        /// workbook.
        /// </summary>
        public static DataTable GetDataTableFromExcelFile(string filename)
        {
            DataTable table = new DataTable();

            IWorkbook workbook = Factory.GetWorkbook(filename);
            IWorksheet worksheet = workbook.Worksheets[0];

            // Prefer a worksheet named "Warehouse" when the workbook has more than one worksheet
            if (workbook.Worksheets.Count > 1) {
                // With more than one worksheet, a sheet named Warehouse in any case is preferred
                // over the first one.
                foreach (IWorksheet w in workbook.Worksheets)
                {
                    if (string.Compare(w.Name, "Warehouse", true) == 0)
                    {
                        worksheet = w;
                        break;
                    }
                }
            }

            // atm, if the file is a warehouse or special return template, we just use the GetDataTableFromWorksheet method to get everything
            // this is set up for any warehouse and special return template made in EDR, but users may try to use these templates with other data
            // files that arent made in EDR, which would currently cause this to fail since it would look for named ranges that are not there

            if(TryGetNamedRange(worksheet, "ER_HEADER_ROW") != null)
            {
                return GetDataTableFromWorksheet(worksheet);
            }

            // Find the first row with an empty first column and delete the rows from there on
            IRange usedRange = worksheet.UsedRange;
            int headerRow = -1;
            for (int row = 0; row < usedRange.RowCount; row++)
            {
                if (usedRange[row, 0].ValueType == SpreadsheetGear.ValueType.Empty)
                {
                    headerRow = row;
                    break;
                }
            }
            if (headerRow > -1)
            {
                // The cut starts at the first row with an empty first cell and removes every row
                // from there to the end of the used range. A blank first cell in row 0 removes the
                // header too.
                usedRange[headerRow, 0, usedRange.RowCount, 0].EntireRow.Delete();
            }



            // remove duplicate header names
            var exists = new HashSet<string>();
            foreach(IRange cell in usedRange[0, 0, 0, usedRange.ColumnCount-1])
            {
                var cellHeader = cell.Text;
                if(exists.Contains(cellHeader))
                {
                    // Digits are appended to the text cumulatively. A second "Close" becomes
                    // Close0, and a third, finding Close0 taken, becomes Close01. Renamed headers
                    // are written back to the cell so the DataSet picks them up.
                    for(int i = 0; i <100;i++)
                    {
                        cellHeader += i.ToString();
                        if(exists.Contains(cellHeader) == false)
                        {
                            cell.Value = cellHeader;
                            break;
                        }
                    }
                }
                exists.Add(cellHeader);
            }

            // we need to workaround Spreadsheetgear prior to converting to DataTable
            string address = usedRange.GetAddress(true, true, ReferenceStyle.A1, true);
            // GetDataSet with FormattedText reads every value as displayed text, and the first
            // table of the set is returned.
            DataSet dataSetOutput = workbook.GetDataSet(address, GetDataFlags.FormattedText);

            if (dataSetOutput.Tables.Count > 0)
            {
                table = dataSetOutput.Tables[0];
            }

            return table;
        }

        /// <summary>
        /// Reads ER_DATA plus the header cells above its columns into a text table. Duplicate
        /// header texts are first made unique in the same cumulative way as in
        /// GetDataTableFromExcelFile, because a DataTable cannot hold two columns with the same
        /// name.
        /// </summary>
        public static DataTable GetDataTableFromWorksheet(IWorksheet worksheet)
        {
            IRange headerRange = TryGetNamedRange(worksheet, "ER_HEADER_ROW");
            IRange dataRange = GetDataFillRange(worksheet);

            var exists = new HashSet<string>();
            // The header cells start at the header range's first column and span as many columns
            // as ER_DATA.
            foreach (IRange cell in headerRange[0, 0, 0, dataRange.ColumnCount - 1])
            {
                var cellHeader = cell.Text;
                if (exists.Contains(cellHeader))
                {
                    for (int i = 0; i < 100; i++)
                    {
                        cellHeader += i.ToString();
                        if (exists.Contains(cellHeader) == false)
                        {
                            cell.Value = cellHeader;
                            break;
                        }
                    }
                }
                exists.Add(cellHeader);
            }

            // Joining the header row onto the data makes the header the first row, which
            // GetDataTableFiltered reads names from.
            IRange theData = dataRange.Union(headerRange.Intersect(dataRange.EntireColumn));

            return GetDataTableFiltered(theData, GetDataFlags.FormattedText);
        }

        // This is borrowed from the spreadsheetgear source code.
        // For (sin of) efficiency, it was processing rows
        // that the caller did not wish to have included.
        // this is a clone of that code, with the filtering step
        // moved into this code to correct the results.
        public static DataTable GetDataTableFiltered(IRange range, GetDataFlags flags)
        {
            // The first row gives column names unless NoColumnHeaders is set, and the first data
            // row gives column types unless NoColumnTypes is set. Each visible row then becomes a
            // DataRow, as text under FormattedText or as typed values otherwise.
            IWorksheet worksheet = range.Worksheet;
            IRange cells = worksheet.Cells;
            IValues values = (IValues)worksheet;
            DataTable table = new DataTable();

            int beginRow = range.Row;
            int beginColumn = range.Column;
            int rowCount = range.RowCount;
            int columnCount = range.ColumnCount;
            int endRow = beginRow + rowCount - 1;
            int endColumn = beginColumn + columnCount - 1;

            int row = beginRow;
            // Without column headers, names are generated as Column1, Column2 and so on, and no
            // row is used up.
            if ((flags & GetDataFlags.NoColumnHeaders) != 0)
            {
                // Generated column names.
                for (int col = beginColumn; col <= endColumn; col++)
                {
                    string colName = "Column" + (col - beginColumn + 1).ToString();
                    table.Columns.Add(colName);
                }
            }
            else
            {
                // Get the column names from the first row of the range
                for (int col = beginColumn; col <= endColumn; col++)
                {
                    // DataColumnCollection.Add throws on a name already present, so header texts
                    // must be unique; both callers here arrange that.
                    string colName = cells[row, col].Text;
                    table.Columns.Add(colName);
                }
                row++; // Move past the column names
            }

            // Types are set only when they are requested and at least one data row exists.
            // FormattedText makes every column a string; otherwise the first data row decides, and
            // an empty first cell leaves DataColumn's default string type.
            if ((flags & GetDataFlags.NoColumnTypes) == 0 && row <= endRow)
            {
                // Determine the column data types.
                for (int col = beginColumn; col <= endColumn; col++)
                {
                    DataColumn column = table.Columns[col - beginColumn];
                    if ((flags & GetDataFlags.FormattedText) != 0)
                    {
                        column.DataType = typeof(string);
                    }
                    else
                    {
                        IValue cell = values[row, col];
                        if (cell != null)
                        {
                            switch (cell.Type)
                            {
                                case SpreadsheetGear.Advanced.Cells.ValueType.Number: column.DataType = typeof(double); break;
                                case SpreadsheetGear.Advanced.Cells.ValueType.Text:
                                case SpreadsheetGear.Advanced.Cells.ValueType.Error:
                                    column.DataType = typeof(string); break;
                                case SpreadsheetGear.Advanced.Cells.ValueType.Logical: column.DataType = typeof(bool); break;
                            }
                        }
                    }
                }
            }

            // Process the values
            if ((flags & GetDataFlags.FormattedText) != 0)
            {
                // The same array is reused for every row. Rows.Add copies its values into a new
                // DataRow, so later rows do not change earlier ones.
                string[] dataRow = new string[columnCount];
                for (; row <= endRow; row++)
                {
                    // Hidden rows, for example rows hidden by an autofilter, are left out; the
                    // row's first-column cell is asked for its hidden state.
                    if (!cells[row, 0].Rows.Hidden)
                    {
                        for (int col = beginColumn; col <= endColumn; col++)
                        {
                            string s = cells[row, col].Text;
                            dataRow[col - beginColumn] = s;
                        }
                        table.Rows.Add(dataRow);
                    }
                }
            }
            else
            {
                object[] dataRow = new object[columnCount];
                for (; row <= endRow; row++)
                {
                    if (!cells[row, 0].Rows.Hidden)
                    {
                        for (int col = beginColumn; col <= endColumn; col++)
                        {
                            IValue cell = values[row, col];
                            object value = null;
                            if (cell != null)
                            {
                                switch (cell.Type)
                                {
                                    case SpreadsheetGear.Advanced.Cells.ValueType.Number: value = cell.Number; break;
                                    case SpreadsheetGear.Advanced.Cells.ValueType.Text: value = cell.Text; break;
                                    case SpreadsheetGear.Advanced.Cells.ValueType.Logical: value = cell.Logical; break;
                                    // Errors become text made from the error's enum name,
                                    // upper-cased and wrapped in # and !.
                                    case SpreadsheetGear.Advanced.Cells.ValueType.Error: value = "#" + cell.Error.ToString().ToUpper() + "!"; break;
                                }
                            }
                            dataRow[col - beginColumn] = value;
                        }
                        table.Rows.Add(dataRow);
                    }
                }
            }

            return table;
        }

        /// <summary>
        /// Turns a warehouse export file into a workbook built from the application's warehouse
        /// template. The file's table is written into the Values sheet from ER_WAREHOUSE_START_COL
        /// and ER_DATA is resized to fit it. The Symb, Name and Last Date columns are moved into
        /// the template's symbol, description and date columns, and the source file name and
        /// conversion time are recorded on the Settings sheet.
        /// </summary>
        public static IWorkbook ConvertWarehouseHtmlToWorkbook(string warehouseFilename)
        {
            // Read in our Warehouse Html file to a DataTable
            DataTable warehouseTable = ExcelReportsHelper.GetDataTableFromFile(warehouseFilename);


            // Set up our template workbook
            IWorkbook warehouseWorkbook = Factory.GetWorkbook(PathResolver.ApplicationTemplateWarehouse);
            IWorksheet valuesSheet = warehouseWorkbook.Worksheets["Values"];
            IRange dataRange = GetDataFillRange(valuesSheet);
            IRange headerRange = GetWorksheetHeaderRowRange(valuesSheet);
            IRange warehouseStartRange = TryGetNamedRange(valuesSheet, "ER_WAREHOUSE_START_COL");

            // The area covers two rows, the row above ER_DATA's first row and that first row, from
            // the warehouse start column across as many columns as the table has. Clearing it and
            // filling right spreads the template's leftmost cells across every new column.
            IRange correctedMultiHeaderArea = warehouseStartRange.Intersect(dataRange)[-1, 0, 0, warehouseTable.Columns.Count - 1];
            correctedMultiHeaderArea.ClearContents();
            correctedMultiHeaderArea.FillRight();


            // Relative to the area above, this runs from the first data row down one row per table
            // row. It spans from column A (an offset of minus the start column) to the last table
            // column, and FillDown copies the first data row into each row.
            IRange correctedMultiDataArea = correctedMultiHeaderArea[1, -warehouseStartRange.Column, warehouseTable.Rows.Count, warehouseTable.Columns.Count - 1];
            correctedMultiDataArea.ClearContents();
            correctedMultiDataArea.FillDown();


            // Copy the info from DataTable to Workbook
            headerRange.Intersect(warehouseStartRange). CopyFromDataTable(warehouseTable, SetDataFlags.None );


            // Selects the cells we want to use to determine data range
            // Order of these calls is important
            dataRange = dataRange[0, 0, warehouseTable.Rows.Count - 1, warehouseTable.Columns.Count + warehouseStartRange.Column - 1];
            // ER_DATA must be resized before the column searches below, because each found column
            // is cut to dataRange.
            valuesSheet.Names.Add("ER_DATA", "=" + dataRange.GetAddress(true, true, ReferenceStyle.A1, true));

            //  Symb
            //  Move the symbols into a column
            IRange aLittleWorkNeeded = headerRange[0, warehouseStartRange.Column, 0, warehouseTable.Columns.Count + warehouseStartRange.Column - 1];
            // Finds the header cell whose whole value is Symb, searching only the warehouse
            // columns of the header row. Its data is pasted as values into the template's symbol
            // column, and the source cells, header included, are deleted with an upward shift.
            // Name and Last Date are handled the same way below.
            IRange symbCell = aLittleWorkNeeded.Find("Symb", null, FindLookIn.Values, LookAt.Whole, SearchOrder.ByColumns, SearchDirection.Next, false);
            if (symbCell != null)
            {
                symbCell = symbCell.EntireColumn.Intersect(dataRange);
                if (symbCell != null)
                {
                    IRange symbolCol = GetWorksheetSymbolColRange(valuesSheet).Intersect(dataRange);
                    symbCell.Copy(symbolCol, PasteType.Values, PasteOperation.None, false, false);
                    symbCell.Union(headerRange.Intersect(symbCell.EntireColumn)).Delete(DeleteShiftDirection.Up);
                }
            }

            // Description
            IRange nameCell = aLittleWorkNeeded.Find("Name", null, FindLookIn.Values, LookAt.Whole, SearchOrder.ByColumns, SearchDirection.Next, false);
            if (nameCell != null)
            {
                nameCell = nameCell.EntireColumn.Intersect(dataRange);
                if (nameCell != null)
                {
                    IRange descriptionCell = GetWorksheetDescriptionColRange(valuesSheet).Intersect(dataRange);
                    nameCell.Copy(descriptionCell, PasteType.Values, PasteOperation.None, false, false);
                    nameCell.Union(headerRange.Intersect(nameCell.EntireColumn)).Delete(DeleteShiftDirection.Up);
                }
            }

            // Last Date, use this instead of "Date" - some spreadsheets have a "Date Added" column that messes things up
            IRange lastDateCell = aLittleWorkNeeded.Find("Last Date", null, FindLookIn.Values, LookAt.Whole, SearchOrder.ByColumns, SearchDirection.Next, false);
            if (lastDateCell != null)
            {
                lastDateCell = lastDateCell.EntireColumn.Intersect(dataRange);
                if (lastDateCell != null)
                {
                    IRange dateColumnCell = GetWorksheetDateColRange(valuesSheet).Intersect(dataRange);
                    lastDateCell.Copy(dateColumnCell, PasteType.Values, PasteOperation.None, false, false);
                    lastDateCell.Union(headerRange.Intersect(lastDateCell.EntireColumn)).Delete(DeleteShiftDirection.Up);
                }
            }

            // The deletions may have changed ER_DATA, so it is read again before fitting widths.
            dataRange = GetDataFillRange(valuesSheet);
            int rowCount = dataRange.RowCount;
            int colCount = dataRange.ColumnCount;
            dataRange[0, warehouseStartRange.Column, rowCount - 1, colCount - 1].Columns.AutoFit();
            // AutoFilter is toggled twice, off and on again, so the filter covers the current
            // header row.
            headerRange.AutoFilter();
            headerRange.AutoFilter();

            // Save the db version info. (where we got our database)

            IWorksheet wsSettings = warehouseWorkbook.ActiveSheet.Workbook.Worksheets["Settings"];
            if (wsSettings != null)
            {
                // Only names found on the Settings sheet are written; missing ones are skipped.
                IRange fileNameRange = TryGetNamedRange(wsSettings, "ER_SETTING_WAREHOUSE_FILENAME");
                if(fileNameRange != null)
                {
                    fileNameRange.Value = warehouseFilename;
                }

                IRange conversionDateRange = TryGetNamedRange(wsSettings, "ER_SETTING_WAREHOUSE_CONVERSIONDATE");
                if (conversionDateRange != null)
                {
                    conversionDateRange.Value = valuesSheet.Workbook.DateTimeToNumber(DateTime.Now);
                }
            }

            return warehouseWorkbook;
        }

        /// <summary>
        /// Returns the latest date in the Values sheet's date column within ER_DATA. Returns
        /// DateTime.MinValue when the sheet, either name or any usable date is missing. Empty cells
        /// and NaN values are skipped, and serials are converted with the workbook's date system.
        /// </summary>
        public static DateTime GetWarehouseLastDate(IWorkbook workbook)
        {
            // Warehouse workbook layout = we are assuming that the data within a Warehouse workbook
            // will always be evaluable, in which date-of-data is data is not NaN (not a number,
            // our DNE constant).  That is, we are assuming warehouse date will correspond to
            // last date a Warehouse update was requested by user within JalveVel suite.
            DateTime dateLastRan = System.DateTime.MinValue;
            IWorksheet warehouseWorksheet = workbook.Worksheets["Values"];
            IRange dateRange = GetWorksheetDateColRange(warehouseWorksheet);
            IRange dataRange = GetDataFillRange(warehouseWorksheet);

            if (dateRange != null && dataRange != null)
            {

                IRange colIntersection = dateRange.Intersect(dataRange);
                if (colIntersection != null)
                {
                    // these assumptions are only safe because our spreadsheets are generated by code, not users

                    IValues values = (IValues)warehouseWorksheet;

                    int col = colIntersection.Column;
                    int firstRow = colIntersection.Row;
                    int lastRow = firstRow + colIntersection.RowCount;

                    for (int row = firstRow; row <= lastRow; row++)
                    {
                        IValue cell = values[row, col];
                        if (cell != null && Double.IsNaN(cell.Number) == false)
                        {
                            DateTime date = workbook.NumberToDateTime(cell.Number);
                            if (date > dateLastRan)
                            {
                                dateLastRan = date;
                            }
                        }
                    }
                }
            }
            return dateLastRan;
        }

        /// <summary>
        /// Saves a copy into the warehouse archive folder, named after the last data date or today
        /// when there is none. A workbook named Warehouse.xlsx becomes "&lt;yyyyMMdd&gt;
        /// Warehouse.xlsx", then "&lt;yyyyMMdd&gt;_1 Warehouse.xlsx" and so on while names are
        /// taken. The chosen path is written into the Settings sheet before saving, so the saved
        /// file records its own location.
        /// </summary>
        public static string SaveWarehouseArchive(IWorkbook workbook)
        {
            // establish last run time, so we can intelligently name a file
            DateTime lastWarehouseDate = GetWarehouseLastDate(workbook);
            if (lastWarehouseDate == DateTime.MinValue)
            {
                lastWarehouseDate = DateTime.Now.Date;
            }

            // Make sure the archive folder exists.
            if (Directory.Exists(PathResolver.UserDocsHGSIWarehouseArchiveDir) == false)
            {
                Directory.CreateDirectory(PathResolver.UserDocsHGSIWarehouseArchiveDir);
            }
            string baseName = Path.GetFileNameWithoutExtension(workbook.Name);
            string name = string.Format("{0:yyyyMMdd} {1}", lastWarehouseDate, baseName);
            string file = Path.Combine(PathResolver.UserDocsHGSIWarehouseArchiveDir, name);
            file = Path.ChangeExtension(file, "xlsx");

            int i = 1;
            // The counter has no upper limit and stops at the first free name.
            while (File.Exists(file))
            {
                name = string.Format("{0:yyyyMMdd}_{1} {2}", lastWarehouseDate, i, baseName);
                file = Path.Combine(PathResolver.UserDocsHGSIWarehouseArchiveDir, name);
                file = Path.ChangeExtension(file, "xlsx");

                ++i;
            }

            // Before we save out spreadsheet, put the correct spreadsheet filename in there.
            IWorksheet wsSettings = workbook.Worksheets["Settings"];
            if (wsSettings != null)
            {
                IRange ssFilenameRange = TryGetNamedRange(wsSettings, "ER_SETTING_WAREHOUSE_SPREADSHEET_FILENAME");
                if (ssFilenameRange != null)
                {
                    ssFilenameRange.Value = file;
                }
            }

            workbook.SaveAs(file, workbook.FileFormat);
            return file;
        }

        /// <summary>
        /// Lists the symbols in ER_SYMBOL_COL's part of the data range, each with the text of the
        /// same row's description column, which the sheet must define. Matching is case-sensitive,
        /// unlike GetSymbolInfos, so abc and ABC are both kept. Exact repeats are logged as
        /// warnings and left out, and an empty symbol cell counts once as the symbol "".
        /// </summary>
        public static List<SymbolInfo> GetSymbolInfosFromWorksheet(IWorksheet worksheet)
        {
            List<SymbolInfo> list = new List<SymbolInfo>();

            IRange dataRange = GetDataFillRange(worksheet);
            IRange worksheetSymbolCol = GetWorksheetSymbolColRange(worksheet);
            IRange worksheetDescriptionCol = GetWorksheetDescriptionColRange(worksheet);
            HashSet<string> symbolSet = new HashSet<string>();

            IRange intersection = dataRange.Intersect(worksheetSymbolCol);
            foreach (IRange cell in intersection)
            {
                string value = cell.Text;
                if (!symbolSet.Contains(value))
                {
                    symbolSet.Add(value);
                    SymbolInfo sInfo = new SymbolInfo(cell.Text, worksheet.Cells[cell.Row, worksheetDescriptionCol.Column].Text);
                    list.Add(sInfo);
                }
                else
                {
                    Log.Warning("WARNING: Worksheet contains duplicate symbol: {0}", value);
                }
            }

            return list;
        }

        /// <summary>
        /// Opens the file and maps each symbol on the Values sheet to the text of the Industry
        /// column in the same row; a later duplicate symbol overwrites the earlier one. The header
        /// row within ER_DATA's columns must contain a cell whose whole value is Industry, since
        /// the Find result is used without a null check.
        /// </summary>
        internal static Dictionary<string, string> GetSymbolToIndustryGroupDictionary(string filename)
        {
            Dictionary<string, string> sym2ig = new Dictionary<string, string>();

            IWorkbook workbook = Factory.GetWorkbook(filename);
            IWorksheet worksheet = workbook.Worksheets["Values"];

            IRange headerRange = GetHeaderRange(worksheet);
            IRange symbRange = GetWorksheetSymbolColRange(worksheet);
            IRange dataRange = GetDataFillRange(worksheet);
            IRange symAndDataIntersection = symbRange.Intersect(dataRange);

            
            IRange headerCells = headerRange.Intersect(dataRange.EntireColumn);// intersect with data range
            IRange industryHeaderCell = headerCells.Find("Industry", null, FindLookIn.Values, LookAt.Whole, SearchOrder.ByRows, SearchDirection.Next, false);
            IRange industryCol = industryHeaderCell.EntireColumn;
            
            
            
            foreach (IRange cell in symAndDataIntersection)
            {
                string symbolText = cell.Text;
                // EntireColumn starts at row 0, so indexing it with the symbol cell's absolute row
                // reads the same sheet row.
                string industry = industryCol[cell.Row, 0].Text;

                sym2ig[symbolText] = industry;
            }

            return sym2ig;
        }

        /// <summary>
        /// Groups clicked symbols into one EventDate per calendar day, sorted ascending.
        /// overrideDate, when given, replaces every argument's date. Arguments are dropped when
        /// they lack a date or symbol, have a default date, or name a symbol with no bar series in
        /// the default provider. A date that is not a bar of the series is moved to
        /// series.DateBefore(date).
        /// </summary>
        internal static Business.ScanInfo getScanInfoFromSymbolClickedArgsList(List<SymbolClickedEventArgs> argsList, DateTime? overrideDate)
        {
            EventDateCollection eventsByDate = new EventDateCollection();

            foreach (SymbolClickedEventArgs arg in argsList)
            {
                if (arg.Date != null && arg.Symbol != null)
                {
                    DateTime date = new DateTime();
                    if (overrideDate != null)
                    {
                        date = overrideDate.Value;
                    }
                    else if (arg.Date != null)
                    {
                        date = arg.Date.Value;
                    }

                    if (date != default(DateTime))
                    {
                        BarSeries series = Providers.Instance.GetDefaultProvider().DataManager?.GetBarSeries(arg.Symbol);
                        if (series != null)
                        {
                            if (!series.Contains(date))
                            {
                                date = series.DateBefore(date);
                            }

                            EventDate eventDate;
                            // Events are keyed by calendar day. When two clicks fall on the same
                            // day, the later time is kept on the EventDate.
                            if (eventsByDate.ContainsKey(date.Date))
                            {
                                eventDate = eventsByDate[date.Date];
                                if (date > eventDate.Date) { eventDate.Date = date; }
                            }
                            
                            else
                            {
                                eventDate = new EventDate(date);
                                eventDate.View = eventsByDate;
                                eventsByDate.Add(eventDate);
                            }

                            // Add symbol to our eventsByDate if the symbol doesn't exist
                            if (eventDate.ContainsSymbol(arg.Symbol) == false)
                            {
                                // Each symbol is added once per day, however many times it was
                                // clicked.
                                EdgeEvent anEvent = new EdgeEvent(eventDate, arg.Symbol);
                                eventDate.Add(anEvent);
                            }
                        }
                    }
                }
            }
            eventsByDate.SortByDate(SortDirection.Ascending);




            Business.ScanInfo si = new Business.ScanInfo();
            si.Events = eventsByDate;
            return si;
        }
        #region Cut and Paste support

        /// <summary>
        /// The column (or columns) we want to cut and paste
        /// </summary>
        public static IRange CopyFromRange { get; set; }

        /// <summary>
        /// Remembers the whole columns of the selection's first area only; other areas of a
        /// multi-area selection are ignored.
        /// </summary>
        public static void ExecuteCopyColumn(IRange selectedRange)
        {
            if (selectedRange != null)
            {
                CopyFromRange = selectedRange.Areas[0].EntireColumn;
            }
        }

        /// <summary>
        /// Inserts copies of the remembered columns at the active cell's column. Empty columns are
        /// inserted first, then widths, formats and header values are copied. Data is copied row by
        /// row by matching symbols between source and target, not by position. Nothing happens
        /// without a prior ExecuteCopyColumn or without an active cell.
        /// </summary>
        public static void ExecuteInsertCopiedColumn(IRange activeCell)
        {
            if (CopyFromRange != null)
            {
                if (activeCell != null)
                {
                    IRange activeInsertRange = activeCell.EntireColumn;
                    int columnCount = CopyFromRange.ColumnCount;
                    // Each insert at the same column pushes the earlier ones right, so columnCount
                    // blank columns end up starting at the active column.
                    for (int i = 0; i < columnCount; i++)
                    {
                        activeInsertRange.Insert(InsertShiftDirection.Right);
                    }
                    // If the insert point is left of the source on the same sheet, the source has
                    // moved right by columnCount. Copying D:E and inserting at B leaves the source
                    // at F:G, and CopyFromRange is re-pointed there.
                    if ((activeCell.Worksheet == CopyFromRange.Worksheet) &&
                        (activeInsertRange.Column < CopyFromRange.Column))
                    {
                        CopyFromRange = CopyFromRange[0, columnCount, 0, columnCount + columnCount - 1].EntireColumn;
                    }


                    IRange copyFromDataRange = GetDataFillRange(CopyFromRange.Worksheet);
                    IRange copyFromHeaderRange = GetHeaderRange(CopyFromRange.Worksheet);
                    IRange copyFromSymbolRange = GetWorksheetSymbolColRange(CopyFromRange.Worksheet);
                    IRange copyFromSymbolDataRange = copyFromSymbolRange.Intersect(copyFromDataRange);
                    // The source row that holds ER_DATA's first row, cut to the copied columns, is
                    // the format template for the new data cells.
                    IRange copyRowZeroRange = copyFromDataRange[0, 0].EntireRow.Intersect(CopyFromRange.EntireColumn); // includes the primary header

                    // Handle widths since cut/paste grid style appears to have limitations.
                    IRange copyFormatSizeRange = activeInsertRange[0, 0, 0, columnCount - 1].EntireColumn;
                    // Column widths are copied one column at a time.
                    for (int i = 0; i < columnCount; i++)
                    {
                        copyFormatSizeRange[0, i].ColumnWidth = CopyFromRange[0, i].ColumnWidth;
                    }

                    IRange targetDataRange = GetDataFillRange(activeInsertRange.Worksheet);
                    IRange targetHeaderRange = GetHeaderRange(activeInsertRange.Worksheet);
                    IRange targetInsertRange = copyFormatSizeRange.Intersect(targetDataRange);
                    IRange targetSymbolRange = GetWorksheetSymbolColRange(activeInsertRange.Worksheet).Intersect(targetDataRange);

                    // Copy the formats out of the source range.
                    copyRowZeroRange.Copy(targetInsertRange, PasteType.Formats, PasteOperation.None, false, false); // top of worksheet
                    

                    // Copy the headers next, these are offset from third param by one row
                    IRange copyHeaderInsertRange = copyFromHeaderRange.Intersect(CopyFromRange);

                    // target header format dependencies
                    IRange targetHeaderFormatInsertRange = targetHeaderRange.Intersect(copyFormatSizeRange);


                    // Header formats and then header values are pasted into the new columns' part
                    // of the target header range.
                    copyHeaderInsertRange.Copy(targetHeaderFormatInsertRange, PasteType.Formats, PasteOperation.None, false, false);
                    copyHeaderInsertRange.Copy(targetHeaderFormatInsertRange, PasteType.Values, PasteOperation.None, false, false);


                    // Copy our symbol data
                    Dictionary<string, int> sourceRows = new Dictionary<string, int>();
                    IValues sourceValues = (IValues)CopyFromRange.Worksheet;
                    int colIdx = copyFromSymbolRange.Column;
                    for (int rowIdx = copyFromSymbolDataRange.Row; rowIdx < copyFromSymbolDataRange.Row + copyFromSymbolDataRange.RowCount; rowIdx++)
                    {
                        string symValue = string.Empty;
                        SpreadsheetGear.Advanced.Cells.ValueType valueType = sourceValues[rowIdx, colIdx].Type;
                        if (valueType == SpreadsheetGear.Advanced.Cells.ValueType.Text)
                        {
                            symValue = sourceValues[rowIdx, colIdx].Text;
                        }
                        else if (valueType == SpreadsheetGear.Advanced.Cells.ValueType.Logical)
                        {
                            symValue = sourceValues[rowIdx, colIdx].Logical.ToString();
                        }

                        // Source symbols map to their row by upper-cased text, with the first
                        // occurrence winning. Only text and logical cells count, and empty values
                        // are skipped.
                        if ((string.IsNullOrEmpty(symValue) == false) && sourceRows.ContainsKey(symValue.ToUpper()) == false)
                        {
                            sourceRows.Add(symValue.ToUpper(), rowIdx);
                        }
                    }


                    IValues targetValue = (IValues)targetDataRange.Worksheet;
                    for (int rowIdx = targetDataRange.Row; rowIdx < targetDataRange.Row + targetDataRange.RowCount; rowIdx++)
                    {
                        string symValue = string.Empty;
                        SpreadsheetGear.Advanced.Cells.ValueType valueType = targetValue[rowIdx, targetSymbolRange.Column].Type;
                        if (valueType == SpreadsheetGear.Advanced.Cells.ValueType.Text)
                        {
                            symValue = targetValue[rowIdx, targetSymbolRange.Column].Text;
                        }
                        else if (valueType == SpreadsheetGear.Advanced.Cells.ValueType.Logical)
                        {
                            symValue = targetValue[rowIdx, targetSymbolRange.Column].Logical.ToString();
                        }

                        // Target rows whose symbol matches, ignoring case, get each copied
                        // column's value from that symbol's source row; unmatched rows stay blank.
                        // Only values are written, so source formulas arrive as their results.
                        if (sourceRows.ContainsKey(symValue.ToUpper()))
                        {
                            int sourceDataRow = sourceRows[symValue.ToUpper()];
                            int sourceDataColumn = CopyFromRange.Column;
                            int sourceDataColCount = CopyFromRange.ColumnCount;
                            for (int i = sourceDataColumn; i < sourceDataColumn + sourceDataColCount; i++)
                            {
                                int targetDataCol = targetInsertRange.Column + i - sourceDataColumn;

                                // Source cells with no value leave the target cell untouched.
                                if (sourceValues[sourceDataRow, i] != null)
                                {
                                    switch (sourceValues[sourceDataRow, i].Type)
                                    {
                                        case SpreadsheetGear.Advanced.Cells.ValueType.Number: targetValue.SetNumber(rowIdx, targetDataCol, sourceValues[sourceDataRow, i].Number); break;
                                        case SpreadsheetGear.Advanced.Cells.ValueType.Text: targetValue.SetText(rowIdx, targetDataCol, sourceValues[sourceDataRow, i].Text); break;
                                        case SpreadsheetGear.Advanced.Cells.ValueType.Logical: targetValue.SetLogical(rowIdx, targetDataCol, sourceValues[sourceDataRow, i].Logical); break;
                                        case SpreadsheetGear.Advanced.Cells.ValueType.Error: targetValue.SetError(rowIdx, targetDataCol, sourceValues[sourceDataRow, i].Error); break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

        }

        #endregion

        #region ApplyStyleRules Code that allows for range-specific formatting
        /// <summary>
        /// Passes the text of every used cell named with the ER_FORMAT prefix, which includes
        /// ER_FORMAT_THIS, through the token runner with ReplaceTokenCallback. The FormatColorScale
        /// token formats ranges on the sheet directly. Empty cells are skipped.
        /// </summary>
        public static void ProcessFormatInstructions(IWorksheet worksheet)
        {
            List<IRange> ranges = GetCellsWithNamePrefix(worksheet, "ER_FORMAT");
            foreach (IRange cell in ranges)
            {
                string cellText = cell.Text;
                if (!string.IsNullOrEmpty(cellText))
                {
                    RunRegularExpressionReplacements(cell, cellText, ReplaceTokenCallback);
                }
            }
        }

        /// <summary>
        /// Clears cells holding empty text when ER_SETTING_BLANKEMPTYCELLS converts to true. A
        /// formula whose result is empty text is cleared too, formula included. When the setting is
        /// missing, nothing changes.
        /// </summary>
        public static void ReplaceEmptyStringsWithBlanks(IRange range)
        {
            IName blankCellSetting = GetDefinedName(range.Worksheet, "ER_SETTING_BLANKEMPTYCELLS");


            if (blankCellSetting != null && Convert.ToBoolean(blankCellSetting.RefersToRange.Value))
            {
                foreach (IRange cell in range)
                {
                    if (cell.ValueType == SpreadsheetGear.ValueType.Text)
                    {
                        if (String.Compare(Convert.ToString(cell.Value), string.Empty, true) == 0)
                        {
                            cell.ClearContents();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Used by ExcelReportsHelper.FormatDataRangeUsingColorScale.  Has bug where blank numeric cells
        /// still receive format.  This is a band-aid, with some loss of clarity in the results for any linearly
        /// ordered cells in the resulting worksheet.
        /// </summary>
        /// <param name="range"></param>
        public static void ReplaceFormattedBlanksWithBlanks(IRange range)
        {
            // Clears numeric cells whose displayed text is empty, such as numbers under a format
            // that shows nothing. A null range does nothing.
            if (range == null) { return; }


            foreach (IRange cell in range)
            {
                if (cell.ValueType == SpreadsheetGear.ValueType.Number)
                {
                    if (String.IsNullOrEmpty(cell.Text))
                        cell.ClearContents();
                }
            }
        }

        /// <summary>
        /// Handles three tokens, matched case-sensitively. REF and REFR1C1 return the displayed
        /// text of the referenced cell, FormatColorScale colours a range and returns empty text,
        /// and any other token name is replaced by empty text.
        /// </summary>
        public static string ReplaceTokenCallback(IRange contextRange, string tokenName, string[] paramList)
        {
            string replacementStr = string.Empty;

            switch (tokenName)
            {
                case "REFR1C1":
                    string refr1c1 = paramList[0];

                    // The reference style is set on the whole workbook set and stays after return.
                    // Later formula and address handling uses R1C1 until a REF token or other code
                    // sets A1 again.
                    contextRange.WorkbookSet.ReferenceStyle = ReferenceStyle.R1C1;
                    replacementStr = contextRange.Worksheet.EvaluateRange(refr1c1).Text;

                    break;
                case "REF":
                    string refA1 = paramList[0];

                    contextRange.WorkbookSet.ReferenceStyle = ReferenceStyle.A1;
                    replacementStr = contextRange.Worksheet.EvaluateRange(refA1).Text;

                    break;
                // Expects five arguments in order: range, integer hue from 0 to 360, minimum,
                // maximum and reverse flag, as in [$FormatColorScale("B2:B20", 120, 0, 100,
                // false)$]. Numbers parse with the current culture, and missing arguments make the
                // indexing throw.
                case "FormatColorScale":
                    string rangeStr = paramList[0];
                    int hue = Convert.ToInt32(paramList[1]);
                    double min = Convert.ToDouble(paramList[2]);
                    double max = Convert.ToDouble(paramList[3]);
                    bool reverse = Convert.ToBoolean(paramList[4]);


                    FormatDataRangeUsingColorScale(contextRange.Worksheet.EvaluateRange(rangeStr),
                        hue,
                        min, max, reverse);
                    break;
            }

            return replacementStr;
        }

        /// <summary>
        /// Colours numeric cells lying within min to max and leaves all other cells untouched. The
        /// cell's position t in that interval, reversed when rev is set, becomes saturation 0.4 +
        /// 0.5t and brightness 0.95 - 0.2t, so low values are pale and high values strong. A value
        /// of 50 between 0 and 100 gives t 0.5, saturation 0.65 and brightness 0.85. Fonts on
        /// coloured cells are set to black.
        /// </summary>
        public static void FormatDataRangeUsingColorScale(IRange range, int hue, double min, double max, bool rev)
        {
            if (range == null) { return; }

            foreach (IRange cell in range)
            {
                if (cell.ValueType == SpreadsheetGear.ValueType.Number)
                {
                    double cellValue = (double)cell.Value;
                    if (cellValue >= min && cellValue <= max)
                    {
                        float hueVal = 0f;
                        if (!rev)
                        {
                            hueVal = (float)((cellValue - min) / (max - min));
                        }
                        else
                        {
                            hueVal = (float)((max - cellValue) / (max - min));
                        }
                        float origMaxVal = 1;
                        float origMinVal = 0;
                        float newMinVal = 0.9f;

                        float newMaxVal = 0.4f;

                        // Rescales the 0 to 1 fraction into 0.4 to 0.9; dividing by (1 - 0) / (0.9
                        // - 0.4) is the same as multiplying by 0.5.
                        hueVal = newMaxVal + ((hueVal - origMinVal) / ((origMaxVal - origMinVal) / (newMinVal - newMaxVal)));

                        float origMaxBrightness = .95f;
                        float origMinBrightness = .75f;
                        float newMinBrightness = origMinBrightness + ((hueVal - newMaxVal) / ((newMinVal - newMaxVal) / (origMaxBrightness - origMinBrightness)));
                        // Flips the result within 0.75 to 0.95, so brightness falls as saturation
                        // rises.
                        newMinBrightness = origMinBrightness + (origMaxBrightness - newMinBrightness);

                        cell.Interior.Color = SpreadsheetGear.Drawing.Color.GetSpreadsheetGearColor(FromAhsb(255, hue, hueVal, newMinBrightness));
                        cell.Font.Color = Colors.Black;
                    }
                }
            }
        }

        /// <summary>
        /// Converts hue in degrees, saturation and lightness (named brightness here) to an RGB
        /// colour using the hue-saturation-lightness model, passing alpha through. Each argument is
        /// range-checked and throws ArgumentOutOfRangeException outside its range. Zero saturation
        /// returns a grey of the given lightness.
        /// </summary>
        public static System.Drawing.Color FromAhsb(int alpha, float hue, float saturation, float brightness)
        {
            if (0 > alpha || 255 < alpha)
                throw new ArgumentOutOfRangeException("alpha", alpha,
                   "Value must be within a range of 0 - 255.");
            if (0f > hue || 360f < hue)
                throw new ArgumentOutOfRangeException("hue", hue,
                   "Value must be within a range of 0 - 360.");
            if (0f > saturation || 1f < saturation)
                throw new ArgumentOutOfRangeException("saturation", saturation,
                   "Value must be within a range of 0 - 1.");
            if (0f > brightness || 1f < brightness)
                throw new ArgumentOutOfRangeException("brightness", brightness,
                   "Value must be within a range of 0 - 1.");

            if (0 == saturation)
            {
                return System.Drawing.Color.FromArgb(alpha, Convert.ToInt32(brightness * 255),
                  Convert.ToInt32(brightness * 255), Convert.ToInt32(brightness * 255));
            }

            float fMax, fMid, fMin;
            int iSextant, iMax, iMid, iMin;

            // fMax and fMin are the largest and smallest RGB channel fractions; for lightness 0.5
            // and saturation 0.5 they are 0.75 and 0.25.
            if (0.5 < brightness)
            {
                fMax = brightness - (brightness * saturation) + saturation;
                fMin = brightness + (brightness * saturation) - saturation;
            }
            else
            {
                fMax = brightness + (brightness * saturation);
                fMin = brightness - (brightness * saturation);
            }

            // The sextant is the 60-degree slice the hue falls in, 0 to 5. A hue of 360 gives 6,
            // which the switch sends to the default case, the same as 0.
            iSextant = (int)Math.Floor(hue / 60f);
            if (300f <= hue)
            {
                hue -= 360f;
            }
            hue /= 60f;
            // Shifts hue to its local position in the slice so the middle channel can be
            // interpolated. For hue 120 (sextant 2), 120 / 60 = 2, minus 2 × floor(3 / 2) = 2,
            // leaves 0, giving fMid = fMin.
            hue -= 2f * (float)Math.Floor(((iSextant + 1f) % 6f) / 2f);
            if (0 == iSextant % 2)
            {
                fMid = hue * (fMax - fMin) + fMin;
            }
            else
            {
                fMid = fMin - (hue * (fMax - fMin));
            }

            // Convert.ToInt32 rounds to the nearest integer: 0.75 × 255 = 191.25 gives 191 and
            // 0.25 × 255 = 63.75 gives 64. Hue 120 at saturation and lightness 0.5 therefore
            // returns RGB 64, 191, 64.
            iMax = Convert.ToInt32(fMax * 255);
            iMid = Convert.ToInt32(fMid * 255);
            iMin = Convert.ToInt32(fMin * 255);

            switch (iSextant)
            {
                case 1:
                    return System.Drawing.Color.FromArgb(alpha, iMid, iMax, iMin);
                case 2:
                    return System.Drawing.Color.FromArgb(alpha, iMin, iMax, iMid);
                case 3:
                    return System.Drawing.Color.FromArgb(alpha, iMin, iMid, iMax);
                case 4:
                    return System.Drawing.Color.FromArgb(alpha, iMid, iMin, iMax);
                case 5:
                    return System.Drawing.Color.FromArgb(alpha, iMax, iMin, iMid);
                default:
                    return System.Drawing.Color.FromArgb(alpha, iMax, iMid, iMin);
            }
        }

        /// <summary>
        /// Replaces each token in rawSource with the text the callback returns and gives back the
        /// result; the callback runs once per token, from right to left.
        /// </summary>
        public static string RunRegularExpressionReplacements(IRange contextRange, string rawSource, ReplaceWorksheetToken replacementCallback)
        {
            StringBuilder newValue = new StringBuilder(rawSource);
            MatchCollection results = tokenRegex.Matches(rawSource);
            // Working from the last match to the first keeps the stored indexes of earlier matches
            // valid, while replacements of a different length shift only the text after them. In
            // "[$REF(A1)$] and [$REF(B1)$]" the second token is replaced before the first.
            for (int i = results.Count - 1; i >= 0; i--)
            {

                // Named Capture Groups for this regex:
                //  zeroth - entire string
                //  tokenName - the name of the token supported by our code
                //  params - a list of params to be passed to the code;
                string tokenName = results[i].Groups["tokenName"].Value;

                string[] paramList = CreateParamList(results[i]);
                string replacementStr = replacementCallback(contextRange, tokenName, paramList);

                newValue.Remove(results[i].Index, results[i].Length);
                newValue.Insert(results[i].Index, replacementStr);
            }

            return newValue.ToString();
        }

        /// <summary>
        /// Strips one pair of surrounding double quotes from each captured argument, so "B2:B20"
        /// becomes B2:B20; unquoted arguments pass through as they are.
        /// </summary>
        private static string[] CreateParamList(Match m)
        {
            string[] paramList = new string[m.Groups["params"].Captures.Count];
            for (int i = 0; i < paramList.Length; i++)
            {
                string rawParam = m.Groups["params"].Captures[i].Value;
                if (rawParam[rawParam.Length - 1] == '\"' && rawParam[0] == '\"')
                {
                    rawParam = rawParam.Substring(1, rawParam.Length - 2);
                }

                paramList[i] = rawParam;
            }
            return paramList;
        }



        // Nearly identical to above function, takes conditional formatting to the range inbetween two sets of results (relative rather than whole range).
        public static void FormatData(IWorksheet worksheet)
        {
            // These should both be present if we have run this code (do not call this if we don't have scrap dates and
            // the fillrange results both present).
            IRange dateRange = worksheet.Range["ER_REPEAT_COLS"];
            // Colours each ER_DATA row separately, from ER_REPEAT_COLS's first column to ER_DATA's
            // last, so every row is scaled by its own minimum and maximum. Both ranges must exist.
            // A row that fails is logged at debug level, and the next row is tried.
            IRange fillRange = GetDataFillRange(worksheet);

            // loop through all the data ranges like the above function.
            for (int row = fillRange.Row; row < fillRange[fillRange.RowCount, 0].Row; row++)
            {
                try
                {
                    // fillRange[fillRange.RowCount, 0] is the cell just below ER_DATA, so the loop
                    // covers each data row once.
                    IRange colorbarRange = worksheet.Range[row, dateRange.Column, row, fillRange[0, fillRange.ColumnCount - 1].Column];

                    FormatRangeUsingColorScale(colorbarRange);
                }
                catch (Exception e)
                {
                    Log.Debug(e, "Formatting Exception");
                }
            }
        }

        /// <summary>
        /// Colours numeric cells on a hue scale measured across the whole range's span. Negatives
        /// use hue 357 with the fraction inverted, so the most negative value is strongest;
        /// positives use hue 136, and zero uses hue 0. With values from -10 to 30, both 30 and -10
        /// get saturation 0.9, and 10 gets 0.65. Nothing is coloured when the maximum equals the
        /// minimum, which also avoids dividing by zero.
        /// </summary>
        public static void FormatRangeUsingColorScale(IRange range)
        {
            if (range == null) { return; }

            string address = range.Address;

            StringBuilder formula = new StringBuilder();
            formula.Append("MAX(");
            formula.Append(address);
            formula.Append(")");
            // MAX and MIN are evaluated as worksheet formulas over the range's address, so text
            // and blanks are ignored the way Excel ignores them.
            double maxVal = (double)range.Worksheet.EvaluateValue(formula.ToString());

            formula = new StringBuilder();
            formula.Append("MIN(");
            formula.Append(address);
            formula.Append(")");
            double minVal = (double)range.Worksheet.EvaluateValue(formula.ToString());

            if (maxVal != minVal)
            {
                foreach (IRange cell in range)
                {
                    if (cell.ValueType == SpreadsheetGear.ValueType.Number)
                    {
                        double cellValue = (double)cell.Value;
                        float hueVal = (float)((cellValue - minVal) / (maxVal - minVal));

                        int hue = 0;
                        if (cellValue < 0)
                        {
                            hueVal = 1 - hueVal;
                            hue = 357;
                        }
                        else if (cellValue > 0)
                        {
                            hue = 136;
                        }
                        float origMaxVal = 1;
                        float origMinVal = 0;
                        float newMinVal = 0.9f;

                        float newMaxVal = 0.4f;

                        hueVal = newMaxVal + ((hueVal - origMinVal) / ((origMaxVal - origMinVal) / (newMinVal - newMaxVal)));

                        float origMaxBrightness = .95f;
                        float origMinBrightness = .75f;
                        float newMinBrightness = origMinBrightness + ((hueVal - newMaxVal) / ((newMinVal - newMaxVal) / (origMaxBrightness - origMinBrightness)));
                        newMinBrightness = origMinBrightness + (origMaxBrightness - newMinBrightness);

                        cell.Interior.Color = SpreadsheetGear.Drawing.Color.GetSpreadsheetGearColor(FromAhsb(255, hue, hueVal, newMinBrightness));
                        cell.Font.Color = Colors.Black;
                    }
                }
            }
        }
        /// <summary>
        /// Uses the same mapping as FormatDataRangeUsingColorScale without reversal, but brightness
        /// runs from 0.9 down to 0.55, that is 0.9 - 0.35t. Cells outside valMin to valMax are left
        /// alone. For t 0.5 this gives saturation 0.65 and brightness 0.725.
        /// </summary>
        public static void FormatRangeUsingColorScale(IRange range, float hue, double valMin, double valMax)
        {
            if (range == null) { return; }
            foreach (IRange cell in range)
            {
                if (cell.ValueType == SpreadsheetGear.ValueType.Number)
                {
                    double cellValue = (double)cell.Value;
                    if (cellValue >= valMin && cellValue <= valMax)
                    {
                        float hueVal = (float)((cellValue - valMin) / (valMax - valMin));

                        float origMaxVal = 1;
                        float origMinVal = 0;
                        float newMinVal = 0.9f;

                        float newMaxVal = 0.4f;

                        hueVal = newMaxVal + ((hueVal - origMinVal) / ((origMaxVal - origMinVal) / (newMinVal - newMaxVal)));

                        float origMaxBrightness = .9f;
                        float origMinBrightness = .55f;
                        float newMinBrightness = origMinBrightness + ((hueVal - newMaxVal) / ((newMinVal - newMaxVal) / (origMaxBrightness - origMinBrightness)));
                        newMinBrightness = origMinBrightness + (origMaxBrightness - newMinBrightness);

                        cell.Interior.Color = SpreadsheetGear.Drawing.Color.GetSpreadsheetGearColor(FromAhsb(255, hue, hueVal, newMinBrightness));
                        cell.Font.Color = Colors.Black;
                    }
                }
            }

        }
        public static void RepeatGroupFormatting(IWorksheet worksheet, int N)
        {
            IRange repeatCols = worksheet.Range["ER_REPEAT_COLS"];

            IRange headerRange = GetWorksheetHeaderRowRange(worksheet);

            // Going to try a repeat formatting, using region between two sets of repeating results as range in which we apply formatting
            // Loop repeating the columns for N times
            for (int i = 1; i < N; i++)
            {
                IRange dataRange = GetDataFillRange(worksheet);

                // Copy the repeated columns to their new location.
                IRange destRange = repeatCols[0, i * repeatCols.ColumnCount].EntireColumn;
                // Pasting the whole block at a single column places all of its columns from there
                // rightwards, with values, formulas and formats.
                repeatCols.Copy(destRange, PasteType.All, PasteOperation.None, false, false);


                // ER_DATA keeps its rows here, and each pass widens it by one group.
                IRange newDataRange = dataRange[0, 0, dataRange.RowCount - 1, dataRange.ColumnCount + repeatCols.ColumnCount - 1];
                // ER_DATA is read again at the start of each pass, so each widening builds on the
                // last.
                worksheet.Names.Add("ER_DATA", "=" + newDataRange.GetAddress(true, true, ReferenceStyle.A1, true));

                // Reset the AutoFilterRange
                IRange autoFilterRange = newDataRange.EntireColumn.Intersect(headerRange);
                if (autoFilterRange != null)
                {
                    // Toggling AutoFilter off and on again re-applies it across the widened
                    // header.
                    autoFilterRange.AutoFilter();
                    autoFilterRange.AutoFilter();
                }
            }
        }
        #endregion

        #region Custom Sort Code

        /// <summary>
        /// Keeps one setting per pair of first entry date and hold period, first seen wins, and
        /// replaces its entry events with a single event for comparisonSymbol on that date. Two
        /// settings for different symbols entering on the same day with hold 5 collapse into one
        /// copy for the comparison symbol. The key is the two values' text joined with nothing
        /// between them.
        /// </summary>
        public static List<TradeSimulationSettings> GetTradeSimulationSettingsIndex(List<TradeSimulationSettings> sourceSettings, string comparisonSymbol)
        {
            List<TradeSimulationSettings> newSettings = new List<TradeSimulationSettings>();
            HashSet<string> hashTable = new HashSet<string>();
            foreach (TradeSimulationSettings oldSetting in sourceSettings)
            {
                string key = oldSetting.EntryEvents[0].Date.ToString() + oldSetting.HoldPeriod.ToString();
                if (!hashTable.Contains(key))
                {
                    hashTable.Add(key);
                    TradeSimulationSettings newSetting = new TradeSimulationSettings(oldSetting);
                    EventDateCollection eventCollection = new EventDateCollection();
                    EdgeEvent anEvent = new EdgeEvent(comparisonSymbol);
                    eventCollection.AddEvent(anEvent, oldSetting.EntryEvents[0].Date);
                    newSetting.EntryEvents = eventCollection;
                    newSettings.Add(newSetting);
                }
            }
            return newSettings;
        }

        /// <summary>
        /// Counts distinct pairs of first entry date and first event symbol: one day with symbols
        /// A, A and B plus another day with A gives 3.
        /// </summary>
        private static int getCountUniqueSymbolDates(List<TradeSimulationSettings> settings)
        {
            int count = 0;

            var grouped = from setting in settings group setting by setting.EntryEvents[0].Date into g select g;

            foreach (IGrouping<DateTime, TradeSimulationSettings> group in grouped)
            {
                var distinctBySymbol = (from x in @group select x.EntryEvents[0][0].Symbol).Distinct();
                count += distinctBySymbol.Count();
            }

            return count;
        }

        #endregion
        #region Cut and Paste Format Help Methods

        public static void SetText(IRange range, string text)
        {
            // Capture state (Spreadsheetgear sets font to monospace and wrap to true when given data)
            bool autoWrap = range.WrapTextDefined && !range.WrapText;

            // Set the text we want
            range.Value = text;

            // Restore our auto wrap status if confident auto wrap is off to start with
            // (Spreadsheetgear applies different autowrapping rules based on the data it expects in the cell!)

            if (autoWrap)
            {
                range.WrapText = false;
            }
        }
        
        #endregion Cut and Paste Format Help Methods


        // Returns -1 if column could not be determined, often this means the name is not defined for this
        // worksheet.
        public static int GetColNumReferredToByName(IWorksheet worksheet, string refName)
        {
            // Checks a sheet-level name first and falls back to the workbook name only when the
            // sheet has none. A sheet-level name that exists but refers to another sheet, or to no
            // range, returns -1 without trying the workbook. The column returned is the range's
            // first column.
            int colNum = -1;
            IName name = worksheet.Names[refName];
            if (name != null)
            {
                IRange refRange = name.RefersToRange;
                if (refRange != null)
                {
                    if (refRange.Worksheet == worksheet)
                    {
                        colNum = refRange.Column;
                    }
                }
            }
            else
            {
                name = worksheet.Workbook.Names[refName];
                if (name != null)
                {
                    IRange refRange = name.RefersToRange;
                    if (refRange != null)
                    {
                        if (refRange.Worksheet == worksheet)
                        {
                            colNum = refRange.Column;
                        }
                    }
                }
            }

            return colNum;
        }


        /// <summary>
        /// Returns true whenever the indexer does not throw ArgumentException. Other members here
        /// treat Worksheets[name] as null for a missing sheet, so callers should still test
        /// worksheet for null.
        /// </summary>
        public static bool TryGetWorksheet(IWorkbook workbook, string worksheetName, out IWorksheet worksheet)
        {
            try
            {
                worksheet = workbook.Worksheets[worksheetName];
                return true;
            }
            catch(ArgumentException)
            {
                worksheet = null;
                return false;
            }
        }

        public static bool TryGetTagRange(IWorksheet worksheet, int tagNum, out IRange tagRange)
        {
            bool bretval = false;
            tagRange = null;
            // Builds the sheet-scoped name exactly, so tag 3 on a sheet named Tags gives
            // Tags!ER_FIELD_TAG_3. It is compared ordinally, case included, and only the
            // worksheet's own names are searched.
            string temp = worksheet.Name + "!" + "ER_FIELD_TAG_" + tagNum.ToString();
         
            foreach (IName name in worksheet.Names)
            {
                if (String.Compare(name.Name, temp, StringComparison.Ordinal) == 0)
                {
                    tagRange = name.RefersToRange;
                    bretval = true;
                    break;
                }
            }

            return bretval;
        }

		public static bool TryGetWorksheetRange(IWorksheet worksheet, string rangeName, out IRange tagRange)
		{
			bool bretval = false;
			tagRange = null;
            // The sheet part is quoted only when the sheet name contains a space, as in
            // TryGetNamedRange. The comparison here is ordinal and case-sensitive, and only
            // sheet-scoped names are searched.
            bool hasSpace = worksheet.Name.Contains(' ');
			string temp = worksheet.Name + "!" + rangeName; 
			if(hasSpace == true)
			{
				temp = "'" + worksheet.Name + "'!" + rangeName;
			}

			foreach(IName name in worksheet.Names)
			{
				if(String.Compare(name.Name, temp, StringComparison.Ordinal) == 0)
				{
					tagRange = name.RefersToRange;
					bretval = true;
					break;
				}
			}

			return bretval;
		}

        // Assumes worksheet scope: worksheetname!whatever  
        public static string ExtractAfterExclamation(string input)
        {
            // Only the first '!' counts: Data!ER_DATA gives ER_DATA, and text with no '!' comes
            // back unchanged.
            int index = input.IndexOf('!');

            if (index == -1)
                return input;
            else
                return input.Substring(index + 1);
        }

	}
}
