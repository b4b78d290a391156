using JalveVel.Business;
using JalveVel.Core;
using JalveVel.Edge;
using JalveVel.Edge.Scripting;
using JalveVel.Edge.Scripting.DataProvider;
using SpreadsheetGear;
using System.Data;
using System.Globalization;

namespace JalveVel.Reports
{
    class ExcelLastBarEventsTask : ExcelTask
    {
        public HashSet<string> InputInclusionSymbols { get; set; }

        internal ExcelLastBarEventsTask(IWorkbook templateWorkbook) : base(templateWorkbook) { }

        protected override string DisplayName { get { return "Excel Report"; } }

        public override Version MinRequiredTemplateLicense
        {
            get
            {
                // Baseline licence version; each check below can only raise it, since every step
                // takes the maximum with the current result.
                Version result = new Version(2014, 1);

                EdgeXcelTemplateType templateType = ExcelReportsHelper.GetTemplateType(templateWorkbook);
                switch (templateType)
                {
                    case EdgeXcelTemplateType.FreeParking:
                        result = JalveVel.Core.MathExtensions.Max(new Version(2017, 1), result);
                        break;

                    case EdgeXcelTemplateType.GuppyMMA:
                        result = JalveVel.Core.MathExtensions.Max(new Version(2017, 2), result);
                        break;

                    case EdgeXcelTemplateType.PerformanceBetweenDates:
                        result = JalveVel.Core.MathExtensions.Max(new Version(2017, 3), result);
                        break;

                    case EdgeXcelTemplateType.DopplegangerTemplate:
                        result = JalveVel.Core.MathExtensions.Max(new Version(2017, 5), result);
                        break;

                    case EdgeXcelTemplateType.TASCEMA220UpsideBreakout:
                        result = JalveVel.Core.MathExtensions.Max(new Version(2017, 8), result);
                        break;

                    case EdgeXcelTemplateType.TASCEMA220DownsideBreakout:
                        result = JalveVel.Core.MathExtensions.Max(new Version(2017, 9), result);
                        break;

                    case EdgeXcelTemplateType.GLEMA210UpsideBreakout:
                        result = JalveVel.Core.MathExtensions.Max(new Version(2017, 10), result);
                        break;

                    case EdgeXcelTemplateType.TASCCAM:
                        result = JalveVel.Core.MathExtensions.Max(new Version(2018, 1), result);
                        break;

                    case EdgeXcelTemplateType.NewHighsMultiplePeriods:
                        result = JalveVel.Core.MathExtensions.Max(new Version(2018, 2), result);
                        break;

                    case EdgeXcelTemplateType.NewLowsMultiplePeriods:
                        result = JalveVel.Core.MathExtensions.Max(new Version(2018, 3), result);
                        break;

                    case EdgeXcelTemplateType.BTFSTG_RSIPowerZones:
                        result = JalveVel.Core.MathExtensions.Max(new Version(2018, 8), result);
                        break;

                    case EdgeXcelTemplateType.BTFSTG_Crash:
                        result = JalveVel.Core.MathExtensions.Max(new Version(2018, 9), result);
                        break;

                    case EdgeXcelTemplateType.PctBMigration:
                        result = JalveVel.Core.MathExtensions.Max(new Version(2018, 11), result);
                        break;

                    case EdgeXcelTemplateType.PctBBucketsPerSymbol:
                        result = JalveVel.Core.MathExtensions.Max(new Version(2018, 12, 1), result);
                        break;

                    case EdgeXcelTemplateType.UndercutAndRally:
                        result = JalveVel.Core.MathExtensions.Max(new Version(2019, 4), result);
                        break;

                    case EdgeXcelTemplateType.GoodBadUglyIntraday:
                        result = JalveVel.Core.MathExtensions.Max(new Version(2021, 6), result);
                        break;
                }

                // Only sheets having both a symbol column and a data fill range are scanned for
                // formulas that need a newer licence.
                foreach (IWorksheet worksheet in templateWorkbook.Worksheets)
                {
                    IRange symbolColumnRange = ExcelReportsHelper.GetWorksheetSymbolColRange(worksheet);
                    IRange fillRange = ExcelReportsHelper.GetDataFillRange(worksheet);

                    if (symbolColumnRange != null && fillRange != null)
                    {
                        List<WSFormulaDefinition> formulaDefs = WSFormulaDefinitionBuilder.BuildWorksheetFormulaDefinitions(worksheet);

                        foreach (WSFormulaDefinition formDef in formulaDefs)
                        {
                            // look for individual functions that have been enhanced/introduced
                            string formula = formDef.Cell.Text;

                            // Prefix matches ignore case and use the invariant culture, so a
                            // formula name in any letter case raises the requirement.
                            if (formula.StartsWith("JS_ABCVALS", true, CultureInfo.InvariantCulture))
                            {
                                result = MathExtensions.Max(new Version(2015, 2), result);
                            }

                            if (formula.StartsWith("TMPL_InPlay_Vals", true, CultureInfo.InvariantCulture))
                            {
                                result = MathExtensions.Max(new Version(2015, 3), result);
                            }

                            if (formula.StartsWith("TMPL_JSShort_Vals", true, CultureInfo.InvariantCulture))
                            {
                                result = MathExtensions.Max(new Version(2015, 7), result);
                            }
                            
                            if (formula.StartsWith("TMPL_TASCRB", true, CultureInfo.InvariantCulture))
                            {
                                result = MathExtensions.Max(new Version(2015, 8), result);
                            }
                            
                            if (formula.StartsWith("TMPL_GLCCI_Vals", true, CultureInfo.InvariantCulture))
                            {
                                result = MathExtensions.Max(new Version(2015, 10), result);
                            }
                            
                            if (formula.StartsWith("VPA_Overlay", true, CultureInfo.InvariantCulture))
                            {
                                result = MathExtensions.Max(new Version(2015, 11), result);
                            }
                            
                            if (formula.StartsWith("TMPL_RG_Vals", true, CultureInfo.InvariantCulture))
                            {
                                result = MathExtensions.Max(new Version(2016, 1), result);
                            }
                            
                            if (formula.StartsWith("TMPL_TASCBB_Vals", true, CultureInfo.InvariantCulture))
                            {
                                result = MathExtensions.Max(new Version(2016, 2), result);
                            }
                            
                            if (formula.StartsWith("TMPL_DM_MACROSS", true, CultureInfo.InvariantCulture))
                            {
                                result = MathExtensions.Max(new Version(2016, 4), result);
                            }
                            
                            if (formula.StartsWith("TMPL_PctChgPeriod", true, CultureInfo.InvariantCulture))
                            {
                                result = MathExtensions.Max(new Version(2016, 11), result);
                            }
                            
                            if (formula.StartsWith("TMPL_SKS_Vals", true, CultureInfo.InvariantCulture))
                            {
                                result = MathExtensions.Max(new Version(2016, 12), result);
                            }
                            
                            if (formula.StartsWith("TMPL_PERFBETWEEN_Vals", true, CultureInfo.InvariantCulture))
                            {
                                result = MathExtensions.Max(new Version(2017, 3), result);
                            }
                            
                            if (formula.StartsWith("TMPL_DOPPLEGANGER_Vals", true, CultureInfo.InvariantCulture))
                            {
                                result = MathExtensions.Max(new Version(2017, 5), result);
                            }
                            
                            if (formula.StartsWith("TMPL_TASC_WDMD_Vals", true, CultureInfo.InvariantCulture))
                            {
                                result = MathExtensions.Max(new Version(2018, 4), result);
                            }
                            
                            if (formula.StartsWith("TMPL_TASC_WDPPO_Vals", true, CultureInfo.InvariantCulture))
                            {
                                result = MathExtensions.Max(new Version(2017, 5), result);
                            }
                            
                            if (formula.StartsWith("TMPL_HEIKINASHI_Vals", true, CultureInfo.InvariantCulture))
                            {
                                result = MathExtensions.Max(new Version(2018, 7), result);
                            }
                            
                            if (formula.StartsWith("TMPL_GL_VOLBO_VALS", true, CultureInfo.InvariantCulture))
                            {
                                result = MathExtensions.Max(new Version(2018, 10), result);
                            }
                            
                            if (formula.StartsWith("TMPL_GM_UAR_VALS", true, CultureInfo.InvariantCulture))
                            {
                                result = MathExtensions.Max(new Version(2019, 4), result);
                            }

                            if (formula.StartsWith("TMPL_EXPECTEDMOVE", true, CultureInfo.InvariantCulture))
                            {
                                result = MathExtensions.Max(new Version(2021, 2), result);
                            }
                        }
                    }
                }
                return result;
            }
        }

        protected override bool DoExcelTask()
        {
            ReportFilename = createExcelWorkbook(templateWorkbook);

            // The report file name is passed on through ReportFilename rather than through this
            // return value.
            return false;
        }

        /// <summary>
        /// This function creates and populates a clone of the input workbook template.
        /// The clone includes a spreadsheet for each worksheet in the template.
        /// </summary>
        /// <param name="templateWorkbook">The template input workbook</param>
        /// <returns>the filename of the exported spreadsheet</returns>
        private string createExcelWorkbook(IWorkbook templateWorkbook)
        {
            ReportProgress(0, "Creating Spreadsheet", 0.0);

            IWorksheet settingsSheet = templateWorkbook.Worksheets[ "Parameters" ];

            int maxLookbackBars = ExcelReportsHelper.GetMaxLookbackBars(settingsSheet);
            int futureBars = ExcelReportsHelper.GetFutureBars(settingsSheet);
            
            // Lookahead only applies when a report date is given; an explicit
            // InputIncludeLookaheadBars overrides the settings sheet, otherwise any positive
            // lookahead-bars setting turns it on. The null-coalescing binds before the comparison
            // here, so the "> 0" applies only to the settings value.
            bool lookaheadMode = InputReportDate != default
                ? InputIncludeLookaheadBars ?? ExcelReportsHelper.GetLookaheadBars(settingsSheet) > 0
                : false;

            DataManagerBase dataManager = SymbolList.GetDataManager();
            // Limit and FutureBars set here are the defaults; lookahead mode below replaces both
            // before EndTime is applied.
            dataManager.Limit = maxLookbackBars;
            dataManager.FutureBars = futureBars;
            dataManager.IsDataProviderCachingEnabled = true;   // true for all intermediate DataProvider's (thread-local storage)
            dataManager.IsBarSeriesCachingEnabled = true;      // true for all intermediate BarSerieEntry's (thread-local storage)

            // in lookahead mode EndTime is not limited to the report date and the lookback window is
            // widened by the trading days elapsed since the report date, so the bars after the report
            // date are loaded as well.
            DateTime endTime = DateTime.MaxValue;
            if (InputReportDate != default(DateTime))
            {
                endTime = InputReportDate;
                
                if (lookaheadMode)
                {
                    endTime = DateTime.MaxValue;

                    // Each elapsed calendar day is scaled by 5/7 to approximate trading days,
                    // rounded up, plus a margin of 5 bars. Example: a report date 14 days ago
                    // gives ceil(14 * 5 / 7) + 5 = 15 extra bars on top of maxLookbackBars. A
                    // report date in the future clamps to 0 elapsed days, so the extension is just
                    // the 5-bar margin.
                    double elapsedBars = Math.Max(0.0, (DateTime.Today - InputReportDate.Date).TotalDays);
                    int extraBars = (int)Math.Ceiling(elapsedBars * 5.0 / 7.0) + 5;
                    dataManager.Limit = maxLookbackBars + extraBars;
                    // The bars after the report date are already loaded by the widened limit, so
                    // no extra future bars are requested.
                    dataManager.FutureBars = 0;   // covered by the extended limit past the end
                }
            }
            // EndTime stays DateTime.MaxValue without a report date, so the latest available bars
            // are used.
            dataManager.EndTime = endTime;

            // now iterate the data
            IList<IWorksheet> dataSheets = new List<IWorksheet>();
            foreach (IWorksheet templWorksheet in templateWorkbook.Worksheets)
            {
                if (ExcelReportsHelper.IsLastBarValuesDataSheet(templWorksheet))
                {
                    dataSheets.Add(templWorksheet);
                }
            }

            // Template scripts must be compiled and registered before any sheet's formulas run.
            EmbeddedScriptCompiler.CompileAndRegisterFromWorkbook(templateWorkbook, true);

            foreach (IWorksheet sourceSheet in dataSheets)
            {
                IRange symbolColumnRange = ExcelReportsHelper.GetWorksheetSymbolColRange(sourceSheet);

                IRange dataValuesFillRange = ExcelReportsHelper.GetDataFillRange(sourceSheet);

                List<WSFormulaDefinition> formulaDefs = WSFormulaDefinitionBuilder.BuildWorksheetFormulaDefinitions(sourceSheet);

                DataTable sourceDataTable = ExcelReportsHelper.CreateDataTableFromWorksheet(sourceSheet);

                // TryCreate may return null when the template defines no ranking; every use below
                // checks for null.
                LastBarRankStage rankStage = LastBarRankStage.TryCreate(settingsSheet, sourceSheet);
                int count = 0;
                int validCount = 0;

                IRange dateColumnRange = ExcelReportsHelper.GetWorksheetDateColRange(sourceSheet);
                Dictionary<string, int> rowIndexBySymbol = new Dictionary<string, int>();

                HashSet<string> runlistSymbols = SymbolList.GetRuntimeSymbols().RunList;
                foreach (string symbol in runlistSymbols)
                {
                    // Integer percentage of the run list processed so far; an empty run list never
                    // enters the loop, so the division by zero cannot occur.
                    ReportProgress(100 * count / runlistSymbols.Count, symbol, 0);

                    CommonDataProvider sourceDataProvider = dataManager[symbol] as CommonDataProvider;

                    if (sourceDataProvider != null)   // not sure how this could normally be null because DataManager always instantiates the indexer with a new DataProvider
                    {
                        if (string.IsNullOrEmpty(sourceDataProvider.GetStringData("Name")))
                        {
                            sourceDataProvider.SetStringData("Name", SymbolList.GetSymbolName(symbol));   // export the symbol name for all dataprovider's
                        }
                       
                        // In lookahead mode the formulas are driven from the last bar on or before the
                        // report date; the as-of view holds max(future, trailing) bars ending at that point.
                        CommonDataProvider anchorDataProvider = null;
                        int anchorIndex = -1;
                        DateTime rowDate;
                        if (lookaheadMode)
                        {
                            anchorIndex = sourceDataProvider.FindIndexOfLastBarOnOrBefore(InputReportDate);
                            if (anchorIndex < 0)
                            {
                                // Skipped symbols get no row and no rank entry, and count is not
                                // advanced, so progress for the remaining symbols is reported
                                // against a count lower than the real position.
                                continue;   // symbol has no data on or before the report date
                            }

                            // Number of bars after the anchor bar; the as-of view keeps at least
                            // futureBars, so formulas that read forward still see the full
                            // following window even when fewer bars than that have elapsed.
                            int lookbackBars = sourceDataProvider.Count - 1 - anchorIndex;
                            // The view is anchored at the report-date bar, so formulas evaluate as
                            // of that bar while the source provider still holds the later bars.
                            anchorDataProvider = sourceDataProvider.CreateAsOfView(anchorIndex, Math.Max(futureBars, lookbackBars));
                            rowDate = sourceDataProvider.GetDataPackage(anchorIndex).Date;
                        }
                        else
                        {
                            // Symbols with no non-null bar produce no row.
                            DataPacket lastPackage = sourceDataProvider.GetLastPackage(false);  // false means null packages are not returned
                            if (lastPackage == null)
                            {
                                continue;
                            }
                            rowDate = lastPackage.Date;
                        }

                        // The key is the row's position in sourceDataTable, which matches
                        // validCount because skipped symbols add no row; a duplicate symbol in the
                        // run list would throw here.
                        rowIndexBySymbol.Add(symbol, validCount);

                        DataRow dataRow = sourceDataTable.NewRow();

                        // set the 'Symbol' column
                        dataRow[ExcelReportsHelper.ExcelCol2TableCol(symbolColumnRange.Column, dataValuesFillRange.Column)] = symbol;

                        if (dateColumnRange != null)
                        {
                            double dateValue = sourceSheet.Workbook.DateTimeToNumber(rowDate);
                            dataRow[ExcelReportsHelper.ExcelCol2TableCol(dateColumnRange.Column, dataValuesFillRange.Column)] = dateValue;
                        }

                        // on to the Intelli-Template formulas
                        IDataProvider dataProvider = sourceDataProvider;
                        // A default date is passed outside lookahead mode (anchorIndex stays -1),
                        // which tells the formulas there is no as-of anchor to honour.
                        WSFormulaDefinitionBuilder.RunAllFormulas(formulaDefs, dataProvider, anchorDataProvider, anchorIndex < 0 ? default(DateTime) : InputReportDate);
                        rankStage?.Harvest(symbol, formulaDefs);

                        foreach (WSFormulaDefinition form in formulaDefs)   // collect output values for this symbol
                        {
                            if (form.FormulaPackage != null)
                            {
                                foreach (WSFormulaOutputDefinition output in form.OutputDefinitions)
                                {
                                    if (output.IsLastBarAsText())
                                    {
                                        DataColumn column = sourceDataTable.Columns[ExcelReportsHelper.ExcelCol2TableCol(output.Column, dataValuesFillRange.Column)];

                                        try
                                        {
                                            // In lookahead mode the text is read at the formula's
                                            // own last-bar index (the anchor) rather than the
                                            // series' final bar, which would lie past the report
                                            // date.
                                            dataRow[column] = anchorIndex < 0
                                                ? output.GetLastBarAsText()
                                                : output.GetBarAsText(form.IndexOfLastBar);
                                            
                                            continue;
                                        }
                                        catch (Exception ex)
                                        {
                                            // let this go (and print nothing in the cell, rather than failing)
                                            System.Type colType = column.DataType;
                                            // The column type's default value fills the cell
                                            // instead; reference types such as string get an
                                            // empty value.
                                            dataRow[ExcelReportsHelper.ExcelCol2TableCol(output.Column, dataValuesFillRange.Column)] = colType.IsValueType ? Activator.CreateInstance(colType) : DBNull.Value;
                                            continue;
                                        }
                                    }

                                    FormulaData formData = output.GetFormulaData();
                                    if (!object.Equals(formData, null))  // don't treat as the ImplicitConverter here, it doesn't perform the referential equals that we want
                                    {
                                        DataColumn column = sourceDataTable.Columns[ExcelReportsHelper.ExcelCol2TableCol(output.Column, dataValuesFillRange.Column)];
                                        try
                                        {
                                            // A formula that publishes TEMPLATE_TEXT in its owner
                                            // data is written as text and skips the numeric lookup
                                            // entirely.
                                            if (formData.OwnerData[ "TEMPLATE_TEXT" ] is string bridged)
                                            {
                                                dataRow[column] = bridged;   // value-style report
                                                continue;
                                            }

                                            int refParam = output.GetRefParamValue();
                                            double val = double.NaN;
                                            int indexOfLastBar = form.IndexOfLastBar;
                                            // refParam shifts the read back from the last bar.
                                            // Example: IndexOfLastBar 99 with refParam 3 reads
                                            // formData[96]; a shift before the first bar leaves
                                            // the value NaN and the cell empty.
                                            indexOfLastBar -= refParam;
                                            // Single-value formulas always report element 0 and
                                            // ignore refParam.
                                            if (formData.FormulaType == FormulaType.SingleValue)    // we only actually print out refParam for single-value formulas
                                            {
                                                val = formData[ 0 ];
                                            }
                                            else if (indexOfLastBar >= 0 && indexOfLastBar < formData.Length)
                                            {
                                                val = formData[ indexOfLastBar ];    // if the value is off the 'array', then print nothing for that cell
                                            }
                                            if (!double.IsNaN(val))
                                            {
                                                dataRow[ column ] = val;
                                            }
                                            else
                                            {
                                                // NaN is stored as DBNull so the cell is left empty
                                                // instead of showing a NaN value.
                                                dataRow[ column ] = DBNull.Value;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // let this go (and print nothing in the cell, rather than failing)
                                            System.Type colType = column.DataType;
                                            dataRow[ ExcelReportsHelper.ExcelCol2TableCol(output.Column, dataValuesFillRange.Column) ] = Activator.CreateInstance(colType);
                                            continue;
                                        }
                                    }
                                }
                            }
                        }
                        sourceDataTable.Rows.Add(dataRow);
                        count++;
                        validCount++;
                    }
                }

                if (rankStage != null)
                {
                    // Ranking runs after all rows exist, since it needs every symbol's row index;
                    // the report date, or today when none is given, is the ranking date.
                    rankStage.Apply(sourceDataTable, rowIndexBySymbol, InputReportDate != default(DateTime) ? InputReportDate : DateTime.Today, dataManager);
                }

                // The table is copied to the sheet before formatting, blank replacement, sorting
                // and the formatted copy, all of which read the filled cells.
                ExcelReportsHelper.CopyDataTableToWorksheetDataRange(sourceSheet, sourceDataTable);

                // process Ranges entered by user for formatting directives
                ExcelReportsHelper.ProcessFormatInstructions(settingsSheet);

                // replace any empty-string values tagged with an 'empty' format (use Blanks for those)
                ExcelReportsHelper.ReplaceEmptyStringsWithBlanks(ExcelReportsHelper.GetDataFillRange(sourceSheet));

                // replace any formatted blank cells (i.e. formatted, but containing no value) with blanks too
                ExcelReportsHelper.ReplaceFormattedBlanksWithBlanks(ExcelReportsHelper.GetDataFillRange(sourceSheet));


                // see if the user optionally wants to have unique formats by row
                IName userSpecifiedUniqueRowFormat = templateWorkbook.Names[ "ER_SETTING_UNIQUE_ROW_FORMATS" ];

                if (userSpecifiedUniqueRowFormat != null && userSpecifiedUniqueRowFormat.RefersToRange != null && Convert.ToBoolean(userSpecifiedUniqueRowFormat.RefersToRange[ 0, 0 ].Value))
                {
                    IRange uniqueFormatRange = ExcelReportsHelper.GetDataFillRange(sourceSheet);

                    // First, we try to conserve the 1st row format
                    IRange firstRowRange = uniqueFormatRange[ 0, 0 ].EntireRow.Intersect(uniqueFormatRange);

                    // Second, we create a new worksheet to temporarily store the 1st row formatted range
                    IWorksheet tempFormatReservoirSheet = sourceSheet.Workbook.Worksheets.Add();
                    // The temporary sheet holds the pattern only while the data range formats are
                    // cleared, then it is deleted.
                    tempFormatReservoirSheet.MoveAfter(settingsSheet);
                    IRange tempFormatReservoirRange = tempFormatReservoirSheet.Range[ 0, 0, 0, uniqueFormatRange.ColumnCount - 1 ];

                    // Copying the 1st row format range...
                    firstRowRange.Copy(tempFormatReservoirRange);

                    // Clearing serialized original formatting...
                    uniqueFormatRange.ClearFormats();

                    // Now walking through the rows again using serialized original formatting
                    if (uniqueFormatRange.RowCount > 1)
                    {
                        for (int rowIndex = 0; rowIndex < uniqueFormatRange.RowCount; rowIndex++)
                        {
                            IRange row = uniqueFormatRange[ rowIndex, 0 ].EntireRow.Intersect(uniqueFormatRange);
                            tempFormatReservoirRange.Copy(row, PasteType.Formats, PasteOperation.None, false, false);
                        }
                    }

                    // Remove the temp sheet
                    tempFormatReservoirSheet.Delete();
                }

                // make sure the first sheet is select by default
                sourceSheet.Select();

                IAutoFilter autoFilter = sourceSheet.AutoFilter;
                if (autoFilter != null)
                {
                    // The filter is reapplied on the filled data so hidden rows match the new
                    // values before the active cell is chosen.
                    autoFilter.ApplyFilter();   // trigger excel filter
                }

                // duplicate sheet with the current format pattern
                updateFormattedSheet(sourceSheet);

                // sort data based on 'sort this range' if any
                ExcelReportsHelper.SortBySortRanges(sourceSheet);

                // sort data based on 'sort by this column' if any
                ExcelReportsHelper.SortBySortCols(sourceSheet);

                // set active cell on the 1st row visible
                setActiveCell(sourceSheet);
            }

            // Written once after all sheets, and only in lookahead mode.
            stampLookaheadNote(settingsSheet, lookaheadMode);

            if (!SaveReportFile)
            {
                // Returns null when no file is saved, so ReportFilename is null too.
                return null;  // no file should be saved, skip the remainder of work
            }

            // save the report as a .xlsx file in the reports directory
            string fileName = ExcelReportsHelper.SaveExcelReport(templateWorkbook);
            return fileName;
        }

        /// <summary>
        /// Records on the report itself that bars past the report date were included (lookahead mode).
        /// The text is written as the comment of the ER_INFO_LOOKAHEAD defined name, and into the
        /// cell next to the settings sheet's lookahead setting when that cell is empty.
        /// </summary>
        private void stampLookaheadNote(IWorksheet settingsSheet, bool lookaheadMode)
        {
            if (!lookaheadMode)
            {
                return;
            }

            string note = $"Includes future data: report date {InputReportDate:yyyy-MM-dd}, " +
                $"bars through {DateTime.Today:yyyy-MM-dd}";
            try
            {
                // The defined name carries no range; it exists only to hold the note as its
                // comment.
                templateWorkbook.Names.Add("ER_INFO_LOOKAHEAD", "").Comment = note;

                IRange lookaheadName = ExcelReportsHelper.GetFirstRangeWithNamePrefix(settingsSheet, "ER_SETTING_LOOKAHEADBARS");
                if (lookaheadName != null)
                {
                    // The note goes into the cell to the right of the first lookahead setting, and
                    // only when that cell is empty, so a user-entered value is never overwritten.
                    IRange valueCell = settingsSheet.Cells[lookaheadName.Row, lookaheadName.Column + 1];
                    if (string.IsNullOrEmpty(valueCell.Text))
                    {
                        valueCell.Value = note;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure to stamp the note is logged and the report still completes.
                Serilog.Log.Warning(ex, "Failed to stamp lookahead note on report");
            }

            Serilog.Log.Information("Lookahead report: {Note}", note);
        }

        private void setActiveCell(IWorksheet worksheet)
        {
            IRange fillRange = ExcelReportsHelper.GetDataFillRange(worksheet);
            if (fillRange != null)
            {
                // The first rows may be hidden by a filter, so the first visible row is selected;
                // with every row hidden, nothing is selected.
                foreach (IRange row in fillRange.Rows)  // look for first non-hidden row (if the user applies any filters, the first rows may be hidden)
                {
                    if (!row.Hidden)
                    {
                        row[ 0, 0 ].Select();
                        break;
                    }
                }
            }
        }

        private IRange getFormatCell(IRange formatRules, string sourceText, out object replacementValue)
        {
            replacementValue = null;
            if (formatRules == null)
            {
                return null;
            }

            IRange result = null;

            // Only the first column of the rules range holds match patterns; the matching format
            // and value sit in the next column.
            foreach (IRange cell in formatRules[ 0, 0, formatRules.RowCount - 1, 0 ])
            {
                if (!string.IsNullOrEmpty(cell.Text))
                {
                    if (cell.Text.Contains('{'))    // check for presence of {placeholder} dynamic rule
                    {
                        System.Text.RegularExpressions.Match match = null;
                        try
                        {
                            // A rule containing "{placeholder}" becomes a regex whose capture
                            // matches text up to a comma. The rule's other text is used as regex
                            // syntax, so an invalid pattern raises ArgumentException and the rule
                            // is skipped.
                            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(cell.Text.Replace("{placeholder}", "(?<match>[^,]*)"));
                            match = regex.Match(sourceText);
                            if (match.Success)
                            {
                                string numericValue = match.Groups[ 1 ].Value;
                                result = formatRules.Worksheet.Range[ cell.Row, cell.Column + 1 ];

                                // now check if the associated cell also contains a placeholder with stringformatspecifier
                                System.Text.RegularExpressions.Regex formatRegex = new System.Text.RegularExpressions.Regex("{([^}]*)}");
                                System.Text.RegularExpressions.Match subMatch = formatRegex.Match(result.Text);
                                if (subMatch.Success)
                                {
                                    // Captured text that does not parse as a number leaves the
                                    // rule without a replacement value.
                                    if (!double.TryParse(numericValue, out double valToFormat))
                                    {
                                        continue;
                                    }
                                    string formatString = subMatch.Groups[ 1 ].Value;
                                    string formattedVal = valToFormat.ToString(formatString);

                                    // Every {...} token in the format cell is replaced by the
                                    // formatted number. Example: capture "12.5" with format cell
                                    // "{0.0}%" gives "12.5%".
                                    replacementValue = System.Text.RegularExpressions.Regex.Replace(result.Text, "{[^}]+}", formattedVal);

                                    break;  // first match wins, break out
                                }
                                // A regex match whose format cell has no {format} keeps result set
                                // but the loop continues, so a later rule may replace it; the last
                                // match with no replacement leaves replacementValue null.
                                continue;   // no replacement value, continue falls through to final result below
                            }
                            continue;   // no match, skip to to the next formatting rule   
                        }
                        catch (ArgumentException argEx)
                        {
                            Serilog.Log.Debug(argEx, "Syntax error in regular expression on template");
                            continue;
                        }
                    }

                    // Plain rules match when their text appears anywhere in the source text; the
                    // first matching rule in sheet order wins.
                    if (!sourceText.Contains(cell.Text))
                    {
                        continue;   // not found, move on to next format rule
                    }

                    result = formatRules.Worksheet.Range[ cell.Row, cell.Column + 1 ];
                    replacementValue = result.Value;

                    break;  // first match wins, break out
                }
            }
            return result;
        }

        /// <summary>
        /// Fills the 'Formatted' copy of the worksheet, applying the 'Format Rules' to the data range
        /// </summary>
        /// <param name="worksheet"></param>
        private void updateFormattedSheet(IWorksheet worksheet)
        {
            string histSheetName = $"Formatted {worksheet.Name}";
            // A formatted copy is produced only when the template has a sheet named "Formatted
            // <sheet name>" and a 'format this range' setting.
            IWorksheet histSheet = worksheet.Workbook.Worksheets[ histSheetName ];


            IRange formatFillRange = ExcelReportsHelper.GetFormatThisRange(worksheet);
            if (histSheet != null && formatFillRange != null)
            {
                // select the 'Format Rules' range on the main sheet
                IRange formatRules = ExcelReportsHelper.GetFormatRules(worksheet);

                // select the 'Data Fill' range on the main sheet
                IRange mainDataRange = ExcelReportsHelper.GetDataFillRange(worksheet);

                IRange sourceSymColRange = ExcelReportsHelper.GetWorksheetSymbolColRange(worksheet);

                // select the same range on the formatted sheet
                IRange histDataRange = histSheet.Range[ mainDataRange.Row, mainDataRange.Column, mainDataRange.Row + mainDataRange.RowCount - 1, mainDataRange.Column + mainDataRange.ColumnCount - 1 ];

                // save off the range to a named range for OA
                worksheet.Workbook.Names.Add("ER_DATA_1", "=" + histDataRange.GetAddress(true, true, ReferenceStyle.A1, true, null));

                // With more than one row, the formulas or formats in the first row are extended
                // down the whole range before the data is pasted over it.
                if(histDataRange.RowCount > 1)                
                    histDataRange.FillDown();

                // select the 'symbol' value column only, on the formatted sheet too
                IRange histSymbolRange = histSheet.Range[ sourceSymColRange.Row, sourceSymColRange.Column, sourceSymColRange.Row + sourceSymColRange.RowCount - 1, sourceSymColRange.Column + sourceSymColRange.ColumnCount - 1 ];

                // save off the range to a named range for OA
                worksheet.Workbook.Names.Add("ER_SYMBOL_COL_1", "=" + histSymbolRange.GetAddress(true, true, ReferenceStyle.A1, true, null));
                

                mainDataRange.Copy(histDataRange, PasteType.All, PasteOperation.None, false, false);  // copy everything by default first, we'll fixup the formatting below...

                // update formatted sheet using formulas defined in 'Format Rules'
                foreach (IRange eachArea in formatFillRange.Areas)
                {
                    // Each area is extended to the main data range's row count so rows added by
                    // the fill are formatted too.
                    IRange eachActiveHistRange = eachArea[ 0, 0, mainDataRange.RowCount - 1, eachArea.ColumnCount - 1 ];

                    foreach (IRange eachMainCell in mainDataRange)
                    {
                        if (eachMainCell.Intersect(eachActiveHistRange) != null)
                        {
                            object replacementValue = null;
                            IRange formatCell = getFormatCell(formatRules, eachMainCell.Text, out replacementValue);
                            if (formatCell != null)
                            {
                                // Copies format with value
                                formatCell.Copy(histSheet.Range[ eachMainCell.Row, eachMainCell.Column ], PasteType.All, PasteOperation.None, false, false);

                                // Re-apply replacement value if it isn't an exact match
                                histSheet.Range[ eachMainCell.Row, eachMainCell.Column ].Value = replacementValue;
                            }
                        }
                    }
                }

                // sort data based on 'sort by this column' if any
                ExcelReportsHelper.SortBySortCols(histSheet);

                histSheet.Select();
            }
        }

    }
}
