using JalveVel.Configuration;
using JalveVel.ContentManager;
using JalveVel.Edge;
using JalveVel.Edge.Scripting;
using JalveVel.Edge.Scripting.DataProvider;
using Newtonsoft.Json;
using SpreadsheetGear;
using SpreadsheetGear.Advanced.Cells;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace JalveVel.Reports
{
    /// <summary>
    /// Report task for the group rotation template. createExcelWorkbook drives the run, and the
    /// sheet builders must run in its order because each one reads the sheet written just before
    /// it.
    /// </summary>
    class ExcelGroupRotationV2Task : ExcelTask
    {
        #region properties
        /// <summary>
        /// Minimum template license version this task declares. It is an override, so the base
        /// class decides how the value is used.
        /// </summary>
        public override Version MinRequiredTemplateLicense
        {
            get { return new Version("2019.5"); }
        }

        /// <summary>
        /// Symbols passed to ExcelReportsHelper.GetEvents for both the ranking and the filter
        /// scripts. This class only reads it, so it has to be assigned before the task runs.
        /// </summary>
        public HashSet<string> inclusionSymbols { get; set; }

        #endregion

        #region local variables
        DateTime loadFrom = DateTime.MinValue;
        DateTime loadTo = DateTime.MaxValue;
        
        /// <summary>
        /// Column offset of the first date column inside each data fill range, after the symbol
        /// (offset 0) and its name (offset 1). Sort keys, formula fill ranges and the dashboard
        /// readers all rely on this offset.
        /// </summary>
        int dateStartCol = 2;

        #endregion

        #region constructor
        internal ExcelGroupRotationV2Task(IWorkbook templateWorkbook) : base(templateWorkbook)
        {
        }
        #endregion 

        #region Chart Data Configuration
        #endregion

        #region task specific methods
        // GroupRotation specific methods go here...
        protected override string DisplayName
        {
            get { return "Excel Report"; }
        }

        #region ExcelTask Methods

        /// <summary>
        /// Builds the report and stores the saved file path in ReportFilename, or null when
        /// SaveReportFile is false. Returning false lets later tasks run.
        /// </summary>
        protected override bool DoExcelTask()
        {
            ReportFilename = createExcelWorkbook(templateWorkbook);
            return false; // Do not cancel further tasks.
        }

        #endregion

        #region One off config or base stuff

        #endregion

        #region Worksheets

        /// <summary>
        /// Runs the whole report in a fixed order: read the settings, load the events, fill Rank
        /// Values, derive each later sheet from the one before, then set the titles and save.
        /// Reordering the update calls would make a sheet read a source that has not been written
        /// yet.
        /// </summary>
        private string createExcelWorkbook(IWorkbook templateWorkbook)
        {
            ReportProgress(0, "Creating Spreadsheet", 0);

            // Grab our config settings...
            IWorksheet sheetTemplateInfo = templateWorkbook.Worksheets["Template Info"];
            // The template must define these four named ranges, because their Text and Value are
            // read directly below.
            IRange nameRankScript = ExcelReportsHelper.TryGetNamedRange(sheetTemplateInfo, "ER_SETTING_SCRIPT");
            IRange nameFilterScript = ExcelReportsHelper.TryGetNamedRange(sheetTemplateInfo, "ER_SETTING_FILTERSCRIPT");
            IRange nameRankAvgPeriod = ExcelReportsHelper.TryGetNamedRange(sheetTemplateInfo, "ER_SETTING_RANKAVGPERIOD");
            IRange nameUseFilter = ExcelReportsHelper.TryGetNamedRange(sheetTemplateInfo, "ER_SETTING_USEFILTER");

            // Both dates are stored as worksheet serial numbers and converted through the
            // workbook's own date system, so they compare correctly with the date serials that are
            // written into the date rows later.
            DateTime indexStartDate = sheetTemplateInfo.Workbook.NumberToDateTime(Convert.ToDouble(sheetTemplateInfo.Workbook.Names["ER_SETTING_INDEXSTARTDATE"].RefersToRange.Value));
            DateTime indexEndDate = sheetTemplateInfo.Workbook.NumberToDateTime(Convert.ToDouble(sheetTemplateInfo.Workbook.Names["ER_SETTING_INDEXENDDATE"].RefersToRange.Value));

            // Used to build the second date collection, whose First and Last become the data
            // manager's load range.
            int maxLookbackBars = ExcelReportsHelper.GetMaxLookbackBars(sheetTemplateInfo);

            string script = nameRankScript.Text;
            string filterScript = nameFilterScript.Text;
            bool useFilter = Convert.ToBoolean(nameUseFilter.Value);
            int rankAvgPeriod = Convert.ToInt32(nameRankAvgPeriod.Value);
            // A zero or negative averaging period is raised to 1. The AverageRank formula then
            // becomes AVERAGE(PercentRank!RC:RC[0]), which is a plain copy of the percent rank,
            // and the titles leave out the averaging text.
            if (rankAvgPeriod <= 0) rankAvgPeriod = 1;

            // Symbol rows on Rank Values come from this run list, not from the events. A symbol
            // with no events still gets a row, as long as it has a bar series.
            HashSet<string> runList = SymbolList.GetRuntimeSymbols().RunList;

            // Get your sheets sorted out 
            IWorksheet valuesSheet = templateWorkbook.Worksheets["Rank Values"];

            // Get your indicator events into event date collections...
            FormulaBase rankFormula = ChartScriptLibrary.GetFormulaByName(script);
            // Two collections over the same index window. sdc gives the dates to report.
            // sdcWithMaxLookbackBars is built with maxLookbackBars, and its bounds set the data
            // range the data manager loads.
            SimulationDateCollection sdc = new SimulationDateCollection(indexStartDate, indexEndDate);
            SimulationDateCollection sdcWithMaxLookbackBars = new SimulationDateCollection(indexStartDate, indexEndDate, maxLookbackBars);

            // Caching is turned on because this one data manager serves GetBarSeries calls from
            // the events, the symbol column, Close Price, the dashboard and the comparison index.
            // StartTime and EndTime must be set before any of those calls.
            DataManagerBase dm = SymbolList.GetDataManager();
            dm.IsBarSeriesCachingEnabled = true;
            dm.IsDataProviderCachingEnabled = true;
            dm.StartTime = sdcWithMaxLookbackBars.First;
            dm.EndTime = sdcWithMaxLookbackBars.Last;

            // Rank events per date for inclusionSymbols. The null argument and both date
            // collections are passed straight through to the helper.
            EventDateCollection events = ExcelReportsHelper.GetEvents(
                inclusionSymbols,
                rankFormula,
                null,
                dm,
                sdc,
                sdcWithMaxLookbackBars);

            // Picks the event value name to rank by. With no [OutputLine] and no data names on any
            // event there is nothing to rank, so the run stops with InvalidOperationException
            // before any sheet is changed.
            string dataName = ResolveOutputName(script, events);
            if (dataName == null)
            {
                throw new InvalidOperationException(
                    $"Ranking script \"{script}\" produced no output values to rank by. " +
                    "Use a script with a value output line (e.g. RS_PCTCHG(63)), " +
                    "optionally selecting one with [OutputLine].");
            }

            string filterDataName = null;
            EventDateCollection filterEvents = null;

            // filterEvents stays null when the filter is off, and updateRankValuesSheet uses that
            // null to tell the two modes apart. filterDataName can also end up null when the
            // filter script yields no data names; any matching filter event then counts as a pass.
            if (useFilter)
            {
                // Only do the next part if the filter has been turned on...

                FormulaBase filterFormula = ChartScriptLibrary.GetFormulaByName(filterScript);
                filterEvents = ExcelReportsHelper.GetEvents(
                    inclusionSymbols,
                    filterFormula,
                    null,
                    dm,
                    sdc,
                    sdcWithMaxLookbackBars);

                filterDataName = ResolveOutputName(filterScript, filterEvents);
            }


            // When events is null, Rank Values keeps its template contents and the later sheets
            // are derived from whatever it holds.
            if (events != null)
            {
                ReportProgress(0, "Updating Rank Values Worksheet", 0);
                updateRankValuesSheet(valuesSheet, runList, events, dataName, filterEvents, filterDataName, dm);
            }

            // Close Price copies its symbol rows from Rank Values after that sheet has been
            // sorted. Every later sheet copies its rows from its own source sheet, so the row
            // order flows down the chain.
            ReportProgress(0, "Updating Close Price Worksheet", 0);
            // Get the "Close Price" sheet and update it...
            IWorksheet closePriceSheet = templateWorkbook.Worksheets["Close Price"];
            updateClosePriceSheet(valuesSheet, closePriceSheet, dm);

            ReportProgress(0, "Updating %Change Worksheet", 0);
            // Get the "Percent Change" sheet and update it...
            IWorksheet percentChangeSheet = templateWorkbook.Worksheets["% Change"];
            // The % Change formulas reference 'Close Price' by row and column, so this call must
            // come after the Close Price update.
            updatePercentChangeSheet(closePriceSheet, percentChangeSheet);

            ReportProgress(0, "Updating % Rank Worksheet", 0);
            // Get the "PercentRank" sheet and update it...
            IWorksheet percentRankSheet = templateWorkbook.Worksheets["PercentRank"];
            // PercentRank is computed from Rank Values, not from the price sheets.
            updatePercentRankSheet(valuesSheet, percentRankSheet);

            ReportProgress(0, "Updating Average Rank Worksheet", 0);
            // Get the "AverageRank" sheet and update it...
            IWorksheet averageRankSheet = templateWorkbook.Worksheets["AverageRank"];
            // AverageRank averages PercentRank over rankAvgPeriod columns. Its values feed the
            // rank change, dashboard and index steps.
            updateAverageRankSheet(percentRankSheet, averageRankSheet, rankAvgPeriod);

            ReportProgress(0, "Updating Rank Change Worksheet", 0);
            // Get the "Rank Change" sheet and update it...
            IWorksheet rankChangeSheet = templateWorkbook.Worksheets["RankChange"];
            // RankChange takes differences of AverageRank, and RankAcceleration takes differences
            // of RankChange, so these two must run in this order after AverageRank.
            updateRankChangeSheet(averageRankSheet, rankChangeSheet);

            ReportProgress(0, "Updating Rank Acceleration Worksheet", 0);
            // Get the "Rank Acceleration" sheet and update it...
            IWorksheet rankAccelerationSheet = templateWorkbook.Worksheets["RankAcceleration"];
            updateRankAccelerationSheet(rankChangeSheet, rankAccelerationSheet);

            ReportProgress(0, "Updating Dashboard Worksheet", 0);
            // Get the "Dashboard" sheet and update it...
            IWorksheet dashboardSheet = templateWorkbook.Worksheets["Dashboard"];
            // The dashboard reads rank, change and acceleration all from the first three date
            // columns of AverageRank, not from the RankChange or RankAcceleration sheets.
            updateDashboardSheet(averageRankSheet, dashboardSheet, dm);

            ReportProgress(0, "Updating Indexes Worksheet", 0);
            // Get the "Indexes" sheet and update it...
            IWorksheet indexSheet = templateWorkbook.Worksheets["Indexes"];
            // The rotating and static indexes use AverageRank to pick symbols and % Change for
            // their daily moves. The comparison index takes its moves from bar closes in dm
            // instead.
            updateIndexSheet(averageRankSheet, percentChangeSheet, indexSheet, dm);

            ReportProgress(0, "Updating Index Charts Worksheet", 0);
            // Get the "Index Charts" sheet and update it...
            IWorksheet indexChartsSheet = templateWorkbook.Worksheets["Index Charts"];
            // Index Charts copies one date column of the Indexes sheet, so it must follow
            // updateIndexSheet.
            updateIndexChartsSheet(indexSheet, indexChartsSheet);

            // Now set the page titles to show what fed them...
            valuesSheet.Cells["ER_WORKSHEET_TITLE"].Value = "Values from " + script;
            percentRankSheet.Cells["ER_WORKSHEET_TITLE"].Value = "Percent Rank of Values from " + script;
            // For example, a period of 5 and the script RS_PCTCHG(63) give "5 Day Average of
            // Percent Rank of Values from RS_PCTCHG(63)".
            averageRankSheet.Cells["ER_WORKSHEET_TITLE"].Value = $"{rankAvgPeriod} Day Average of Percent Rank of Values from {script}";
            rankChangeSheet.Cells["ER_WORKSHEET_TITLE"].Value = "Change in Average Rank from Prior Day";
            rankAccelerationSheet.Cells["ER_WORKSHEET_TITLE"].Value = "Acceleration in Rank";

            // Update the dashboard worksheet title...
            string list = SymbolList.DisplayName;
            string filter = useFilter ? filterScript : "None";
            string description = $"List: {list}, RS Function: {script}, Filter: {filter}";
            // The averaging note is only added for periods above 1, because a period of 1 means no
            // averaging.
            if (rankAvgPeriod > 1)
                description += ", And " + rankAvgPeriod.ToString() + " Period Rank Averaging";

            dashboardSheet.Cells["ER_WORKSHEET_TITLE"].Value = description;

            // Read back from the Index Charts sheet, where updateIndexChartsSheet has already
            // written the date of the last Indexes column at or before the index end date. The
            // title shows that date, not the configured end date.
            DateTime indexChartsEndDate = getIndexChartsSheetEndDate(indexChartsSheet);

            // Update the Index Charts sheet title.
            description = "Rotating and Static Index Charts. Base Date: " + indexStartDate.ToShortDateString() +
                                                            " Through: " + indexChartsEndDate.ToShortDateString();

            indexChartsSheet.Cells["ER_WORKSHEET_TITLE"].Value = description;

            // Makes Index Charts the selected sheet of the workbook that gets saved.
            indexChartsSheet.Select();

            // When saving is off, the filled workbook stays in memory and null is stored in
            // ReportFilename.
            if (SaveReportFile == false)
                return null;

            return ExcelReportsHelper.SaveExcelReport(templateWorkbook);
        }

        // Returns the rank output line name to use:
        //   1. An explicit [OutputLine] after the function call, e.g. RS_PCTCHG(63)[RS_PCTCHG_1_1].
        //   2. Otherwise, the first data name the script actually produced.
        // A single indicator script can emit several lines (e.g. RS_PCTCHG emits both
        // RS_PCTCHG_1_1 and CH_CLOSEHIGH3MONTH), so we must not assume the first event
        // carries the ranking output.
        private static string ResolveOutputName(string script, EventDateCollection events)
        {
            if (!string.IsNullOrEmpty(script))
            {
                // Uses the first '[' and the first ']'. For "RS_PCTCHG(63)[RS_PCTCHG_1_1]", open
                // is 13 and close is 27, so Substring(14, 13) gives RS_PCTCHG_1_1. A bare "[]"
                // returns an empty name and does not fall back to the events.
                int open = script.IndexOf('[');
                int close = script.IndexOf(']');
                if (open >= 0 && close > open)
                {
                    return script.Substring(open + 1, close - open - 1);
                }
            }

            // The fallback walks the dates in collection order and takes names[0] from the first
            // event that reports any data names. Events with null or empty name lists are skipped.
            if (events != null)
            {
                foreach (EventDate ed in events)
                {
                    foreach (EdgeEvent ee in ed)
                    {
                        List<string> names = ee.GetDataNames();
                        if (names != null && names.Count > 0)
                            return names[0];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Converts the serial found where the sheet's start date column meets its date row.
        /// </summary>
        private DateTime getIndexChartsSheetEndDate(IWorksheet indexChartsSheet)
        {
            IRange dateRowRange = ExcelReportsHelper.GetWorksheetDateRowRange(indexChartsSheet);
            IRange startCol = ExcelReportsHelper.GetWorksheetDateStartCol(indexChartsSheet);

            return indexChartsSheet.Workbook.NumberToDateTime(Convert.ToDouble(startCol.Intersect(dateRowRange).Value));
        }

        /// <summary>
        /// Writes one column per event date. Each symbol's cell holds its ranking value, or stays
        /// blank when the value is NaN or the filter rejects it. Rows come from addSymbolCol, so
        /// only run-list symbols with a bar series appear, and at the end the rows are sorted on
        /// the first date column.
        /// </summary>
        private void updateRankValuesSheet(IWorksheet worksheet, HashSet<string> runList, EventDateCollection events, string dataName, EventDateCollection filterEvents, string filterDataName, DataManagerBase dm)
        {
            // Set up our ranges
            IRange symbolCol = ExcelReportsHelper.GetWorksheetSymbolColRange(worksheet);
            IRange dateRowRange = ExcelReportsHelper.GetWorksheetDateRowRange(worksheet);
            IRange dataFillRange = ExcelReportsHelper.GetDataFillRange(worksheet);
            // Offsets 0 to events.Count + 1 cover the symbol, the name and one column per event
            // date; with 250 dates that is offsets 0 to 251. The date part is cleared, then
            // FillRight copies the first date column's content and format across.
            IRange dataRange = dataFillRange[0, dateStartCol, dataFillRange.RowCount - 1, events.Count + 1];
            ExcelReportsHelper.ClearValues(dataRange);
            dataRange.FillRight();
            IRange dateCol = dataRange.EntireColumn.Intersect(dateRowRange);
            dateCol.ClearContents();
            dateCol.FillRight();
            // Every date header column takes the width of the first one.
            dateCol.ColumnWidth = dateCol[0, 0].ColumnWidth;

            // What is the largest number of symbols that we'll use?
            int maxNumSymbols = Math.Max(events.GetMaxColEvents(), runList.Count);
            
            // The row count is the larger of the most events on any single date and the run list
            // size, so FillDown prepares enough formatted rows for every symbol that could be
            // written.
            dataRange = dataFillRange[0, 0, maxNumSymbols - 1, events.Count + 1];
            if (dataRange.RowCount > 1)
                dataRange.FillDown();

            // ER_DATA is redefined to exactly this block, so the template's name matches the real
            // data size.
            worksheet.Names.Add("ER_DATA", "=" + dataRange.GetAddress(true, true, ReferenceStyle.A1, true, null));

            // Something happens when we use fill right or fill down that mixes up the
            // auto formatting...I don't know why.  But here we redo it to get the
            // cf's back.
            dataFillRange = ExcelReportsHelper.GetDataFillRange(worksheet);

            // Maps each written symbol to its absolute worksheet row. The loop below passes that
            // row to IValues.SetNumber.
            Dictionary<string, int> symbolRowLookup = addSymbolCol(symbolCol, dataRange, runList, dm);

            IValues values = (IValues)worksheet;

            int row = 0;
            int col = dateStartCol;
            // Walks the events from the last index to the first. The last one goes in column 2 and
            // each earlier one a column further right, which matches the rule that the column to
            // the right is the prior day.
            for (int i = events.Count - 1; i >= 0; i--)
            {
                EventDate date = events[i];
                EventDate filterDate = null;

                if (filterEvents != null)
                {
                    // Filter events are matched by calendar day (Date.Date), so a time of day on
                    // either side does not prevent the match. Without a filter date, filterDate
                    // stays null and every cell for this date stays blank.
                    if (filterEvents.ContainsKey(date.Date.Date))
                    {
                        // yep, there's events...
                        filterDate = filterEvents[date.Date.Date];
                    }
                }
                // The header is written as a workbook serial, so later sheets can convert it back
                // with NumberToDateTime.
                values.SetNumber(dateRowRange.Row, col, worksheet.Workbook.DateTimeToNumber(date.Date));

                foreach (EdgeEvent ee in date)
                {
                    if (ee.Symbol != null)
                    {
                        // Events for symbols that got no row are dropped; a symbol has no row when
                        // it is not in the run list or has no bar series. row is reused as the out
                        // variable.
                        if (symbolRowLookup.TryGetValue(ee.Symbol, out row))
                        {
                            // Then the symbol is in our worksheet...

                            double chgPct = ee.GetEventValue(dataName);
                            if (filterEvents == null)
                            {
                                if (!double.IsNaN(chgPct))
                                    values.SetNumber(row, col, chgPct);
                            }
                            else
                            {
                                if (filterDate != null)
                                {
                                    EdgeEvent filterEvent = filterDate.GetEvent(ee.Symbol);
                                    if (filterEvent != null)
                                    {
                                        // In filtered mode the symbol needs a filter event on the
                                        // same day, and that event's value must convert to true
                                        // (any non-zero number) unless filterDataName is null. The
                                        // rank value must also not be NaN.
                                        if ((filterDataName == null || Convert.ToBoolean(filterEvent.GetEventValue(filterDataName))) &&
                                            !double.IsNaN(chgPct))
                                        {
                                            values.SetNumber(row, col, chgPct);
                                        }
                                    }
                                }
                            }                            
                        }
                    }
                }

                col++;
            }

            // Now do the actual sort...
            SortKey key = new SortKey(dateStartCol, SortOrder.Descending, SortDataOption.SortNormal);

            // Sorts whole rows in descending order by range offset 2, the first date column, so
            // the highest current value comes first. symbolRowLookup no longer matches the rows
            // after this sort.
            dataFillRange.Sort(SortOrientation.Rows, true, key);
            // The benefit to doing the sort in code is that the column width gets updated.
        }

        /// <summary>
        /// Copies the rows and dates of Rank Values, then fills each cell with the symbol's close
        /// on that column's date. Dates with no bar stay blank, and the % Change formula checks for
        /// that with ISNUMBER.
        /// </summary>
        private void updateClosePriceSheet(IWorksheet sourceSheet, IWorksheet destSheet, DataManagerBase dm)
        {
            // Make sure the worksheet is enabled
            if (sourceSheet == null)
                return;

            if (destSheet == null)
                return;

            // Make sure to copy over symbols and dates
            copySymbolsAndDatesAndPrepareFormats(sourceSheet, destSheet);

            // Get ranges

            IRange sourceSymbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(sourceSheet);
            IRange sourceDateRange = ExcelReportsHelper.GetWorksheetDateRowRange(sourceSheet);
            IRange sourceFillRange = ExcelReportsHelper.GetDataFillRange(sourceSheet);

            IRange symbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(destSheet);
            IRange dateRange = ExcelReportsHelper.GetWorksheetDateRowRange(destSheet);
            IRange dataRange = ExcelReportsHelper.GetDataFillRange(destSheet);

            IValues values = (IValues)destSheet;

            // QueryData...
            for (int i = dataRange.Row; i < dataRange.Row + dataRange.RowCount; i++)
            {
                string symbol = symbolRange[i, 0].Text;
                // Blank symbol cells are skipped without calling the data manager. A symbol whose
                // series is missing leaves its whole row empty.
                BarSeries bs = string.IsNullOrWhiteSpace(symbol) ? null : dm.GetBarSeries(symbol);
                if (bs != null)
                {
                    // j runs over fill-range column offsets from 2 up to ColumnCount - 1 and is
                    // read against the date row at the same offsets.
                    for (int j = dateStartCol; j < dataRange.ColumnCount; j++)
                    {
                        DateTime colDate = destSheet.Workbook.NumberToDateTime(Convert.ToDouble(dateRange[0, j].Value));
                        // Only exact bar dates get a value. A header date with no bar for this
                        // symbol leaves the cell blank.
                        if (bs.Contains(colDate))
                        {
                            int barNum = bs.IndexOf(colDate);
                            double close = bs[barNum].Close;
                            values.SetNumber(i, j, close);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// % Change holds each day's fractional change in close. A close of 102 with 100 in the
        /// column to the right gives 0.02.
        /// </summary>
        private void updatePercentChangeSheet(IWorksheet sourceSheet, IWorksheet destSheet)
        {
            // Make sure the worksheet is enabled
            if (sourceSheet == null)
                return;

            if (destSheet == null)
                return;
            
            // Make sure to copy over symbols and dates
            copySymbolsAndDatesAndPrepareFormats(sourceSheet, destSheet);

            // Get ranges

            IRange sourceSymbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(sourceSheet);
            IRange sourceDateRange = ExcelReportsHelper.GetWorksheetDateRowRange(sourceSheet);
            IRange sourceFillRange = ExcelReportsHelper.GetDataFillRange(sourceSheet);

            IRange symbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(destSheet);
            IRange dateRange = ExcelReportsHelper.GetWorksheetDateRowRange(destSheet);
            IRange dataRange = ExcelReportsHelper.GetDataFillRange(destSheet);

            string formula = string.Format(@"=IF(ISNUMBER('Close Price'!RC), ('Close Price'!RC-'Close Price'!RC[1])/'Close Price'!RC[1],"""")");
            // Subtracting the first two entire columns keeps the formula out of the symbol and
            // name cells.
            IRange fillRange = dataRange.Subtract(dataRange[0, 0, 0, 1].EntireColumn);
            ExcelReportsHelper.ClearValues(fillRange);
            fillRange.FormulaR1C1 = formula;
            // Calculate has to run before the copy below, so that the pasted values are formula
            // results.
            destSheet.WorkbookSet.Calculate();

            // Now we need to convert loaded formulas to values...
            dataRange.Copy(dataRange, PasteType.Values, PasteOperation.None, false, false);

            // The formulas are frozen to values before sorting, because sorting rows that still
            // hold live RC references would point each moved row at another symbol's data. The
            // same calculate, freeze and sort order is repeated in each formula-based sheet below.
            SortKey key = new SortKey(dateStartCol, SortOrder.Descending, SortDataOption.SortNormal);

            dataRange.Sort(SortOrientation.Rows, true, key);
            // The benefit to doing the sort in code is that the column width gets updated.
        }

        /// <summary>
        /// Percent rank of each Rank Values cell within its own date column, computed with
        /// PERCENTRANK over every fill row of that column. Blank source cells stay blank.
        /// </summary>
        private void updatePercentRankSheet(IWorksheet sourceSheet, IWorksheet destSheet)
        {
            // Make sure the worksheet is enabled
            if (sourceSheet == null)
                return;

            if (destSheet == null)
                return;

            // Make sure to copy over symbols and dates
            copySymbolsAndDatesAndPrepareFormats(sourceSheet, destSheet);

            // Get ranges

            IRange sourceSymbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(sourceSheet);
            IRange sourceDateRange = ExcelReportsHelper.GetWorksheetDateRowRange(sourceSheet);
            IRange sourceFillRange = ExcelReportsHelper.GetDataFillRange(sourceSheet);

            IRange symbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(destSheet);
            IRange dateRange = ExcelReportsHelper.GetWorksheetDateRowRange(destSheet);
            IRange dataRange = ExcelReportsHelper.GetDataFillRange(destSheet);

            // R1C1 row numbers are 1-based, which is why 1 is added. A fill range on 0-based rows
            // 4 to 53 gives 'Rank Values'!R5C:R54C, in the same column as the cell being computed.
            string formula = string.Format(@"=IF(ISNUMBER('Rank Values'!RC), PERCENTRANK('Rank Values'!R{0}C:R{1}C,'Rank Values'!RC),"""")", sourceFillRange[0, 0].Row+1, sourceFillRange[sourceFillRange.RowCount-1, 0].Row+1);
            // Excludes offsets 0 to dateStartCol - 1, the symbol and name columns.
            IRange fillRange = dataRange.Subtract(dataRange[0, 0, 0, dateStartCol - 1].EntireColumn);
            ExcelReportsHelper.ClearValues(fillRange);
            fillRange.FormulaR1C1 = formula;
            destSheet.WorkbookSet.Calculate();

            // Now we need to convert loaded formulas to values...
            dataRange.Copy(dataRange, PasteType.Values, PasteOperation.None, false, false);

            SortKey key = new SortKey(dateStartCol, SortOrder.Descending, SortDataOption.SortNormal);

            // Sorting descending on offset 2 puts the highest percent rank on the leftmost date
            // first.
            dataRange.Sort(SortOrientation.Rows, true, key);
            // The benefit to doing the sort in code is that the column width gets updated.
        }

        /// <summary>
        /// Turns the source values into whole-number ranks per date. For each date column it
        /// averages rankAvgPeriod cells (the current one and those to its right), ranks the symbols
        /// by that average with 1 for the lowest, writes the ranks, and finally sorts ascending on
        /// offset 2.
        /// </summary>
        private void updateFinalRankSheet(IWorksheet sourceSheet, IWorksheet destSheet, int rankAvgPeriod)
        {
            // Make sure the worksheet is enabled
            if (sourceSheet == null)
                return;

            if (destSheet == null)
                return;

            // Make sure to copy over symbols and dates
            copySymbolsAndDatesAndPrepareFormats(sourceSheet, destSheet);

            // Get ranges

            IRange sourceSymbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(sourceSheet);
            IRange sourceDateRange = ExcelReportsHelper.GetWorksheetDateRowRange(sourceSheet);
            IRange sourceFillRange = ExcelReportsHelper.GetDataFillRange(sourceSheet);

            IRange symbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(destSheet);
            IRange dateRange = ExcelReportsHelper.GetWorksheetDateRowRange(destSheet);
            IRange dataRange = ExcelReportsHelper.GetDataFillRange(destSheet);

            IValues srcValues = (IValues)sourceSheet;
            IValues dataValues = (IValues)destSheet;
            Dictionary<string, int> symbolRowLookup = createSymbolRowLookup(sourceSheet);

            IRange dataDateCol = sourceFillRange.EntireColumn.Intersect(sourceDateRange);

            // i counts down from ColumnCount - rankAvgPeriod to the first date column, and each
            // step reads columns i to i + rankAvgPeriod - 1. With 10 columns and a period of 3,
            // the first step reads 7, 8 and 9.
            for (int i = sourceFillRange.ColumnCount - rankAvgPeriod; i >= sourceFillRange[0, 2].Column; i--)
            {
                double qualifyingDateCell = srcValues[dataDateCol.Row, i].Number;
                EventDate qualifyingDate = new EventDate(sourceFillRange.Worksheet.Workbook.NumberToDateTime(qualifyingDateCell));
                for (int j = sourceFillRange[0, 0].Row; j <= sourceFillRange[0, 0].Row + sourceFillRange.RowCount - 1; j++)
                {
                    IValue firstCell = srcValues[j, i];
                    double average = Double.NaN;
                    // An empty current cell (null IValue) leaves average at NaN, and a missing
                    // later cell adds NaN, so any gap in the window drops the symbol for that
                    // date.
                    if (firstCell != null)
                    {
                        average = srcValues[j, i].Number;
                        for (int k = 1; k < rankAvgPeriod; k++)
                        {
                            IValue cell = srcValues[j, i + k];
                            if (cell != null)
                            {
                                average += srcValues[j, i + k].Number;
                            }
                            else
                            {
                                average += double.NaN;
                            }
                        }
                    }
                    // At this point we've added the past days together for this 
                    // cell...now let's do the math for average
                    if (rankAvgPeriod != 0)
                    {
                        // For example, 0.6, 0.9 and 0.3 sum to 1.8 and divide by 3 to give 0.6.
                        average /= rankAvgPeriod;
                    }
                    if (!Double.IsNaN(average))
                    {
                        string symbol = srcValues[j, sourceSymbolRange.Column].Text;
                        EdgeEvent ee = new EdgeEvent(qualifyingDate, symbol);
                        ee["rankval"] = average;
                        qualifyingDate.Add(ee);
                    }
                }

                // We are going to sort our qualifying symbols for this date by the
                // average rank.  This will help us to assign the ranks
                // correctly so there are not ties.  Then we will drop
                // them into their respective cells.
                qualifyingDate.SortStableByEventValue("rankval", SortDirection.Ascending);
                // After the stable ascending sort, the lowest average gets rank 1 and equal
                // averages keep their row order. Every symbol on the date therefore gets a
                // distinct rank from 1 to n.
                int rank = 0;
                foreach (EdgeEvent ee in qualifyingDate)
                {
                    rank++;
                    // symbolRowLookup is built from the source sheet. The ranks land at the
                    // source's row numbers, which copySymbolsAndDatesAndPrepareFormats gave to the
                    // destination in the same order.
                    int row = symbolRowLookup[ee.Symbol];
                    dataValues.SetNumber(row, i, rank);
                }
            }
            // Now do the actual sort...
            SortKey key = new SortKey(2, SortOrder.Ascending, SortDataOption.SortNormal);

            dataRange.Sort(SortOrientation.Rows, true, key);
            // The benefit to doing the sort in code is that the column width gets updated.
        }

        /// <summary>
        /// Averages PercentRank over the current date and the rankAvgPeriod - 1 columns to its
        /// right.
        /// </summary>
        private void updateAverageRankSheet(IWorksheet sourceSheet, IWorksheet destSheet, int rankAvgPeriod)
        {
            // Make sure the worksheet is enabled
            if (sourceSheet == null)
                return;

            if (destSheet == null)
                return;

            // Make sure to copy over symbols and dates
            copySymbolsAndDatesAndPrepareFormats(sourceSheet, destSheet);

            // Get ranges

            IRange sourceSymbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(sourceSheet);
            IRange sourceDateRange = ExcelReportsHelper.GetWorksheetDateRowRange(sourceSheet);
            IRange sourceFillRange = ExcelReportsHelper.GetDataFillRange(sourceSheet);

            IRange symbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(destSheet);
            IRange dateRange = ExcelReportsHelper.GetWorksheetDateRowRange(destSheet);
            IRange dataRange = ExcelReportsHelper.GetDataFillRange(destSheet);

            // With a period of 3 the formula reads AVERAGE(PercentRank!RC:RC[2]). AVERAGE ignores
            // blank and text cells in that window, and the ISNUMBER test leaves the cell empty
            // when the current percent rank is not a number.
            string formula = string.Format(@"=IF(ISNUMBER('PercentRank'!RC), AVERAGE(PercentRank!RC:RC[{0}]), """")", rankAvgPeriod-1);
            IRange fillRange = dataRange.Subtract(dataRange[0, 0, 0, dateStartCol - 1].EntireColumn);
            ExcelReportsHelper.ClearValues(fillRange);
            fillRange.FormulaR1C1 = formula;
            destSheet.WorkbookSet.Calculate();

            // Now we need to convert loaded formulas to values...
            dataRange.Copy(dataRange, PasteType.Values, PasteOperation.None, false, false);

            SortKey key = new SortKey(dateStartCol, SortOrder.Descending, SortDataOption.SortNormal);

            dataRange.Sort(SortOrientation.Rows, true, key);
            // The benefit to doing the sort in code is that the column width gets updated.
        }

        /// <summary>
        /// Day-over-day change in average rank: 0.75 with 0.60 in the column to the right gives
        /// 0.15.
        /// </summary>
        private void updateRankChangeSheet(IWorksheet sourceSheet, IWorksheet destSheet)
        {
            // Make sure the worksheet is enabled
            if (sourceSheet == null)
                return;

            if (destSheet == null)
                return;

            // Make sure to copy over symbols and dates
            copySymbolsAndDatesAndPrepareFormats(sourceSheet, destSheet);

            // Get ranges

            IRange sourceSymbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(sourceSheet);
            IRange sourceDateRange = ExcelReportsHelper.GetWorksheetDateRowRange(sourceSheet);
            IRange sourceFillRange = ExcelReportsHelper.GetDataFillRange(sourceSheet);

            IRange symbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(destSheet);
            IRange dateRange = ExcelReportsHelper.GetWorksheetDateRowRange(destSheet);
            IRange dataRange = ExcelReportsHelper.GetDataFillRange(destSheet);

            string formula = string.Format(@"=IF(ISNUMBER(AverageRank!RC),AverageRank!RC-AverageRank!RC[1],"""")");
            IRange fillRange = dataRange.Subtract(dataRange[0, 0, 0, 1].EntireColumn);
            ExcelReportsHelper.ClearValues(fillRange);
            fillRange.FormulaR1C1 = formula;
            destSheet.WorkbookSet.Calculate();

            // Now we need to convert loaded formulas to values...
            dataRange.Copy(dataRange, PasteType.Values, PasteOperation.None, false, false);

            SortKey key = new SortKey(dateStartCol, SortOrder.Descending, SortDataOption.SortNormal);

            dataRange.Sort(SortOrientation.Rows, true, key);
            // The benefit to doing the sort in code is that the column width gets updated.
        }

        /// <summary>
        /// Change of the rank change, which is the second difference of average rank. A RankChange
        /// of 0.15 with 0.05 to its right gives 0.10.
        /// </summary>
        private void updateRankAccelerationSheet(IWorksheet sourceSheet, IWorksheet destSheet)
        {
            // Make sure the worksheet is enabled
            if (sourceSheet == null)
                return;

            if (destSheet == null)
                return;

            // Make sure to copy over symbols and dates
            copySymbolsAndDatesAndPrepareFormats(sourceSheet, destSheet);

            // Get ranges

            IRange sourceSymbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(sourceSheet);
            IRange sourceDateRange = ExcelReportsHelper.GetWorksheetDateRowRange(sourceSheet);
            IRange sourceFillRange = ExcelReportsHelper.GetDataFillRange(sourceSheet);

            IRange symbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(destSheet);
            IRange dateRange = ExcelReportsHelper.GetWorksheetDateRowRange(destSheet);
            IRange dataRange = ExcelReportsHelper.GetDataFillRange(destSheet);

            string formula = string.Format(@"=IF(ISNUMBER(RankChange!RC),RankChange!RC-RankChange!RC[1],"""")");
            IRange fillRange = dataRange.Subtract(dataRange[0, 0, 0, 1].EntireColumn);
            ExcelReportsHelper.ClearValues(fillRange);
            fillRange.FormulaR1C1 = formula;
            destSheet.WorkbookSet.Calculate();

            // Now we need to convert loaded formulas to values...
            dataRange.Copy(dataRange, PasteType.Values, PasteOperation.None, false, false);

            SortKey key = new SortKey(dateStartCol, SortOrder.Descending, SortDataOption.SortNormal);

            dataRange.Sort(SortOrientation.Rows, true, key);
            // The benefit to doing the sort in code is that the column width gets updated.
        }

        /// <summary>
        /// Fills six dashboard tables from AverageRank: top and bottom 10 by current rank, by
        /// change from the prior column, and by acceleration over three columns. Each table starts
        /// at its ER_DASH_* named cell, with one row per symbol and at most 10 rows.
        /// </summary>
        private void updateDashboardSheet(IWorksheet sourceSheet, IWorksheet destSheet, DataManagerBase dm)
        {
            IRange sourceSymbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(sourceSheet);
            IRange sourceDateRange = ExcelReportsHelper.GetWorksheetDateRowRange(sourceSheet);
            IRange sourceFillRange = ExcelReportsHelper.GetDataFillRange(sourceSheet);
            IRange sourceFirstDateCell = sourceFillRange.Intersect(sourceFillRange[0, dateStartCol].EntireColumn).EntireColumn.Intersect(sourceDateRange);
            double firstDateSerial = Convert.ToDouble(sourceFirstDateCell.Value);
            DateTime firstDate = sourceFillRange.Worksheet.Workbook.NumberToDateTime(firstDateSerial);

            EventDate thisRankEventDate = getRank(sourceSheet);
            // A descending sort puts the highest average rank first. The same EventDate is sorted
            // ascending again for the bottom table.
            thisRankEventDate.SortByEventValue("rank", SortDirection.Descending);
            // One width, 10 or 32 when any ranked symbol has a name, is used for the name column
            // of the three upper tables.
            int symbolMaxWidth = getColWidthForDescription(thisRankEventDate, dm);
            IRange top10UpRange = destSheet.Cells["ER_DASH_TOP10"];
            top10UpRange[0, 1].ColumnWidth = symbolMaxWidth;
            for (int i = 0; i < Math.Min(10, thisRankEventDate.Count()); i++)
            {
                EdgeEvent thisRankEvent = thisRankEventDate[i];
                BarSeries bs = dm.GetBarSeries(thisRankEvent.Symbol);
                // Without a bar series the symbol and name cells are left as they were, but the
                // rank is still written.
                if (bs != null)
                {
                    top10UpRange[i, 0].Value = bs.Symbol;
                    top10UpRange[i, 1].Value = bs.Name;
                }
                top10UpRange[i, 2].Value = thisRankEvent["rank"];
            }

            thisRankEventDate.SortByEventValue("rank", SortDirection.Ascending);
            IRange Top10DownRange = destSheet.Cells["ER_DASH_BOTTOM10"];
            for (int i = 0; i < Math.Min(10, thisRankEventDate.Count()); i++)
            {
                EdgeEvent thisRankEvent = thisRankEventDate[i];
                BarSeries bs = dm.GetBarSeries(thisRankEvent.Symbol);
                if (bs != null)
                {
                    Top10DownRange[i, 0].Value = thisRankEvent.Symbol;
                    Top10DownRange[i, 1].Value = bs.Name;
                }
                Top10DownRange[i, 2].Value = thisRankEvent["rank"];
            }

            // getRankChange keeps only symbols that have numbers in both of the first two date
            // columns, so this list can be shorter than the rank list.
            thisRankEventDate = getRankChange(sourceSheet);
            thisRankEventDate.SortByEventValue("diff", SortDirection.Descending);
            IRange top10ChangeUpRange = destSheet.Cells["ER_DASH_TOPCHANGEUP"];
            top10ChangeUpRange[0, 1].ColumnWidth = symbolMaxWidth;
            for (int i = 0; i < Math.Min(10, thisRankEventDate.Count()); i++)
            {
                EdgeEvent thisRankEvent = thisRankEventDate[i];
                BarSeries bs = dm.GetBarSeries(thisRankEvent.Symbol);
                if (bs != null)
                {
                    top10ChangeUpRange[i, 0].Value = bs.Symbol;
                    top10ChangeUpRange[i, 1].Value = bs.Name;
                }
                top10ChangeUpRange[i, 2].Value = thisRankEvent["rank"];
                top10ChangeUpRange[i, 3].Value = thisRankEvent["prevrank"];
                top10ChangeUpRange[i, 4].Value = thisRankEvent["diff"];
            }

            thisRankEventDate.SortByEventValue("diff", SortDirection.Ascending);
            IRange top10ChangeDownRange = destSheet.Cells["ER_DASH_TOPCHANGEDOWN"];
            for (int i = 0; i < Math.Min(10, thisRankEventDate.Count()); i++)
            {
                EdgeEvent thisRankEvent = thisRankEventDate[i];
                BarSeries bs = dm.GetBarSeries(thisRankEvent.Symbol);
                if (bs != null)
                {
                    top10ChangeDownRange[i, 0].Value = bs.Symbol;
                    top10ChangeDownRange[i, 1].Value = bs.Name;
                }
                top10ChangeDownRange[i, 2].Value = thisRankEvent["rank"];
                top10ChangeDownRange[i, 3].Value = thisRankEvent["prevrank"];
                top10ChangeDownRange[i, 4].Value = thisRankEvent["diff"];
            }

            // getRankAccel needs three consecutive date columns for each symbol.
            thisRankEventDate = getRankAccel(sourceSheet);
            thisRankEventDate.SortByEventValue("accel", SortDirection.Descending);
            IRange top10AccelUpRange = destSheet.Cells["ER_DASH_TOPACCELUP"];
            top10AccelUpRange[0, 1].ColumnWidth = symbolMaxWidth;
            for (int i = 0; i < Math.Min(10, thisRankEventDate.Count()); i++)
            {
                EdgeEvent thisRankEvent = thisRankEventDate[i];
                BarSeries bs = dm.GetBarSeries(thisRankEvent.Symbol);
                if (bs != null)
                {
                    top10AccelUpRange[i, 0].Value = bs.Symbol;
                    top10AccelUpRange[i, 1].Value = bs.Name;
                }
                top10AccelUpRange[i, 2].Value = thisRankEvent["rank"];
                top10AccelUpRange[i, 3].Value = thisRankEvent["prevrank"];
                top10AccelUpRange[i, 4].Value = thisRankEvent["diff"];
                top10AccelUpRange[i, 5].Value = thisRankEvent["prevdiff"];
                top10AccelUpRange[i, 6].Value = thisRankEvent["accel"];
            }

            thisRankEventDate.SortByEventValue("accel", SortDirection.Ascending);
            IRange top10AccelDownRange = destSheet.Cells["ER_DASH_TOPACCELDOWN"];
            for (int i = 0; i < Math.Min(10, thisRankEventDate.Count()); i++)
            {
                EdgeEvent thisRankEvent = thisRankEventDate[i];
                BarSeries bs = dm.GetBarSeries(thisRankEvent.Symbol);
                if (bs != null)
                {
                    top10AccelDownRange[i, 0].Value = bs.Symbol;
                    top10AccelDownRange[i, 1].Value = bs.Name;
                }
                top10AccelDownRange[i, 2].Value = thisRankEvent["rank"];
                top10AccelDownRange[i, 3].Value = thisRankEvent["prevrank"];
                top10AccelDownRange[i, 4].Value = thisRankEvent["diff"];
                top10AccelDownRange[i, 5].Value = thisRankEvent["prevdiff"];
                top10AccelDownRange[i, 6].Value = thisRankEvent["accel"];
            }
        }

        /// <summary>
        /// Builds the Indexes sheet. For each band row of the ER_SETTING_INDEXCONFIGURATION table
        /// after the header, it appends a rotating and a static index, then appends the comparison
        /// index. Each index is a row of compounded values that starts at 100.
        /// </summary>
        private void updateIndexSheet(IWorksheet averageRankSheet, IWorksheet percentChangeSheet, IWorksheet indexSheet, DataManagerBase dm)
        {
            // Reconfigure the Indexes SHeets to have symbols and dates at the top.
            copySymbolsAndDatesAndPrepareFormats(averageRankSheet, indexSheet);

            IRange dataRange = ExcelReportsHelper.GetWorksheetDataRange(indexSheet);
            // The data range is cleared and cut to its first row, which becomes the empty row that
            // the first updateIndex call writes into.
            dataRange.ClearContents();
            dataRange = dataRange[0, 0, 0, dataRange.ColumnCount - 1];

            indexSheet.Names.Add("ER_DATA", "=" + dataRange.GetAddress(true, true, ReferenceStyle.A1, false, null));

            // These are the same workbook names that createExcelWorkbook reads.
            DateTime indexStartDate = indexSheet.Workbook.NumberToDateTime(Convert.ToDouble(indexSheet.Workbook.Names["ER_SETTING_INDEXSTARTDATE"].RefersToRange.Value));
            DateTime indexEndDate = indexSheet.Workbook.NumberToDateTime(Convert.ToDouble(indexSheet.Workbook.Names["ER_SETTING_INDEXENDDATE"].RefersToRange.Value));

            string comparisonIndexName = indexSheet.Workbook.Names["ER_SETTING_COMPARISONINDEXNAME"].RefersToRange.Text;
            string comparisonIndexDescription = indexSheet.Workbook.Names["ER_SETTING_COMPARISONINDEXDESCRIPTION"].RefersToRange.Text;
            bool comparisonIndexIncludeChart = Convert.ToBoolean(indexSheet.Workbook.Names["ER_SETTING_COMPARISONINDEXINCLUDECHART"].RefersToRange.Value);
            string comparisonIndexComponents = indexSheet.Workbook.Names["ER_SETTING_COMPARISONINDEXCOMPONENTSYMBOLS"].RefersToRange.Text;
            // Components are split on commas, trimmed and upper-cased, and empty entries are
            // dropped: " spy, qqq ," becomes SPY and QQQ. Duplicates are kept.
            List<string> comparisonSymbols = cleanComparisonSymbols(comparisonIndexComponents.Split(','));

            string rotatingIndexPrefix = indexSheet.Workbook.Names["ER_SETTING_ROTATINGINDEXPREFIX"].RefersToRange.Text ;
            string rotatingIndexPostfix = indexSheet.Workbook.Names["ER_SETTING_ROTATINGINDEXPOSTFIX"].RefersToRange.Text;
            string rotatingIndexDescription = indexSheet.Workbook.Names["ER_SETTING_ROTATINGINDEXDESCRIPTION"].RefersToRange.Text;

            string staticIndexPrefix = indexSheet.Workbook.Names["ER_SETTING_STATICINDEXPREFIX"].RefersToRange.Text;
            string staticIndexPostfix = indexSheet.Workbook.Names["ER_SETTING_STATICINDEXPOSTFIX"].RefersToRange.Text;
            string staticIndexDescription = indexSheet.Workbook.Names["ER_SETTING_STATICINDEXDESCRIPTION"].RefersToRange.Text;

            IRange indexConfigurationRange = indexSheet.Workbook.Names["ER_SETTING_INDEXCONFIGURATION"].RefersToRange;

            int lowThresholdColNum = 0;
            int highThresholdColNum = 1;

            // Row 0 of the configuration table is skipped. Column 0 holds the low and column 1 the
            // high rank threshold, both as fractions.
            for (int rowNum = 1; rowNum < indexConfigurationRange.RowCount; rowNum++)
            {
                double lowThreshold = Convert.ToDouble(indexConfigurationRange[rowNum, lowThresholdColNum].Value);
                double highThreshold = Convert.ToDouble(indexConfigurationRange[rowNum, highThresholdColNum].Value);

                // The symbols are built with MakeIndexSymbol, the same way
                // SetInitialIncludeInChartData builds them, so the chart flags can find these rows
                // by name.
                string rotatingSymbol = MakeIndexSymbol(rotatingIndexPrefix, rotatingIndexPostfix, lowThreshold, highThreshold);
                string staticSymbol = MakeIndexSymbol(staticIndexPrefix, staticIndexPostfix, lowThreshold, highThreshold);
                string rotatingSymbolDescription = MakeIndexDescription(rotatingIndexDescription, lowThreshold, highThreshold);
                string staticSymbolDescription = MakeIndexDescription(staticIndexDescription, lowThreshold, highThreshold);
                updateIndex(false, indexSheet, rotatingSymbol, rotatingSymbolDescription, indexStartDate, indexEndDate, averageRankSheet, percentChangeSheet, lowThreshold, highThreshold);
                updateIndex(true, indexSheet, staticSymbol, staticSymbolDescription, indexStartDate, indexEndDate, averageRankSheet, percentChangeSheet, lowThreshold, highThreshold);
            }

            updateComparisonIndex(indexSheet, comparisonIndexName, comparisonIndexDescription, indexStartDate, indexEndDate, averageRankSheet, percentChangeSheet, comparisonSymbols, dm);

            dataRange = ExcelReportsHelper.GetWorksheetDataRange(indexSheet);
            // Each append leaves one prepared row below the last index. The final ER_DATA leaves
            // out that spare row by ending at RowCount - 2.
            indexSheet.Names.Add("ER_DATA", "=" + dataRange[0, 0, dataRange.RowCount - 2, dataRange.ColumnCount - 1].GetAddress(true, true, ReferenceStyle.A1, true, null));


        }

        /// <summary>
        /// Copies each Indexes row's symbol, description and value at the last date at or before
        /// the index end date into the Index Charts sheet. It then sets the include-in-chart flags
        /// and rebuilds the chart.
        /// </summary>
        private void updateIndexChartsSheet(IWorksheet indexSheet, IWorksheet indexChartsSheet)
        {
            // Update Index Charts with index data...
            IRange symbolsRange = ExcelReportsHelper.GetWorksheetSymbolColRange(indexSheet);
            IRange descriptionsRange = ExcelReportsHelper.GetWorksheetDescriptionColRange(indexSheet);
            IRange datesRange = ExcelReportsHelper.GetWorksheetDateRowRange(indexSheet);
            IRange dataFillRange = ExcelReportsHelper.GetDataFillRange(indexSheet);

            IRange chartSymbolsRange = ExcelReportsHelper.GetWorksheetSymbolColRange(indexChartsSheet);
            IRange chartDescriptionsRange = ExcelReportsHelper.GetWorksheetDescriptionColRange(indexChartsSheet);
            IRange chartDatesRange = ExcelReportsHelper.GetWorksheetDateRowRange(indexChartsSheet);
            IRange chartDataFillRange = ExcelReportsHelper.GetDataFillRange(indexChartsSheet);

            DateTime indexEndDate = indexSheet.Workbook.NumberToDateTime(Convert.ToDouble(indexSheet.Workbook.Names["ER_SETTING_INDEXENDDATE"].RefersToRange.Value));

            // The search assumes dates fall from left to right, a layout the Indexes sheet takes
            // from AverageRank.
            int startDateCol = findDateColNumBeforeOrEqualBinary(indexEndDate, datesRange.Intersect(dataFillRange.EntireColumn));
            int chartStartDateCol = 2;

            // The matching date header goes into chart column 2, the chart sheet's single value
            // column.
            datesRange[0, startDateCol].Copy(chartDatesRange[0, chartStartDateCol]);

            int srcRow = 0;
            int destRow = 0;
            while (srcRow < dataFillRange.RowCount)
            {
                dataFillRange[srcRow, symbolsRange.Column].Copy(chartDataFillRange[destRow, chartSymbolsRange.Column], PasteType.All, PasteOperation.None, false, false);
                dataFillRange[srcRow, descriptionsRange.Column].Copy(chartDataFillRange[destRow, chartDescriptionsRange.Column], PasteType.All, PasteOperation.None, false, false);
                dataFillRange[srcRow, startDateCol].Copy(chartDataFillRange[destRow, chartStartDateCol], PasteType.All, PasteOperation.None, false, false);
                // ER_DATA is redefined on every pass, so after the loop it spans rows 0 to the
                // last copied row.
                indexChartsSheet.Names.Add("ER_DATA", "=" + chartDataFillRange[0, 0, destRow, chartDataFillRange.Column + chartDataFillRange.ColumnCount - 1].GetAddress(true, true, ReferenceStyle.A1, true, null));

                srcRow++;
                destRow++;
            }

            chartDataFillRange = ExcelReportsHelper.GetDataFillRange(indexChartsSheet);

            int includeInChartColNum = 3;
            // Column 3 holds the include-in-chart flag. The first row's formula is copied to the
            // other rows, then SetInitialIncludeInChartData overwrites the flag for the configured
            // symbols.
            if (chartDataFillRange.RowCount > 1)
                chartDataFillRange[0, includeInChartColNum].Copy(chartDataFillRange[1, includeInChartColNum, chartDataFillRange.RowCount - 1, includeInChartColNum], PasteType.Formulas, PasteOperation.None, false, false);

            IWorksheet templateInfoWorksheet = indexSheet.Workbook.Worksheets["Template Info"];

            SetInitialIncludeInChartData(templateInfoWorksheet, indexChartsSheet);
            // SetChartData reads the flags, so it must run after they are set.
            SetChartData(indexSheet, indexChartsSheet);
        }

        private List<string> cleanComparisonSymbols(string[] symbols)
        {
            List<string> comparisonList = new List<string>();

            foreach (string s in symbols)
            {
                string sym = s.Trim().ToUpper();
                if (!string.IsNullOrEmpty(sym))
                {
                    comparisonList.Add(sym);
                }
            }

            return comparisonList;
        }



        /// <summary>
        /// Appends one index row. The oldest in-window date gets the base value 100. For each later
        /// date, the row holds the running value compounded by the average % change of the symbols
        /// whose average rank on the prior date lies in [lowerThreshold, upperThreshold]. A
        /// rotating index picks its symbols again each day; a static one keeps the symbols picked
        /// on the first step.
        /// </summary>
        private void updateIndex(bool isStatic, IWorksheet indexSheet, string indexSymbol, string description, DateTime indexStartDate, DateTime indexEndDate, IWorksheet dataSheet, IWorksheet pctChangeSheet, double lowerThreshold, double upperThreshold)
        {
            IRange dataRange = ExcelReportsHelper.GetWorksheetDataRange(indexSheet);
            IRange symbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(indexSheet);
            IRange descriptionRange = ExcelReportsHelper.GetWorksheetDescriptionColRange(indexSheet);

            IRange dateRange = ExcelReportsHelper.GetWorksheetDateRowRange(dataSheet);
            IRange dataFillRange = ExcelReportsHelper.GetDataFillRange(dataSheet);

            // The last row of the current data range is the spare row left by the previous append,
            // or the single row left by updateIndexSheet.
            int newRowNum = dataRange.Row + dataRange.RowCount - 1;

            IValues values = (IValues)indexSheet;

            symbolRange[newRowNum, 0].Value = indexSymbol;
            descriptionRange[newRowNum, 0].Value = description;

            double chgVal = 100.0;

            bool foundIndexStartDate = false;

            EventDate lastEventDate = null;

            // Date offsets 2 onward of the source sheet. The loop runs from the rightmost (oldest)
            // column toward the leftmost, so values compound forward in time.
            IRange previousRange = dateRange[0, 2, 0, dataFillRange.ColumnCount - 1];
            for (int colNum = previousRange.ColumnCount - 1; colNum >= 0; colNum--)
            {
                DateTime thisDate = dataSheet.Workbook.NumberToDateTime((double)previousRange[0, colNum].Value);
                // Only dates inside [indexStartDate, indexEndDate] are used. Other columns get no
                // value.
                if (thisDate >= indexStartDate && thisDate <= indexEndDate)
                {
                    // get qualifying symbols from dataSheet at this date...
                    if (foundIndexStartDate == false)
                    {
                        // The first in-window date only records the base value of 100.
                        foundIndexStartDate = true;
                        values.SetNumber(newRowNum, previousRange[0, colNum].Column, chgVal);
                    }
                    else if (colNum != previousRange.ColumnCount - 1)
                    {
                        // The prior date is the column to the right. Ranks from that day choose
                        // the symbols whose moves on thisDate are averaged, so the selection comes
                        // from the day before the move.
                        DateTime previousDate = dataSheet.Workbook.NumberToDateTime((double)previousRange[0, colNum + 1].Value);

                        EventDate qualifyingRankedSymbols = getQualifyingRankedSymbols(dataSheet, previousDate, thisDate, lowerThreshold, upperThreshold);

                        if (isStatic)
                        {
                            // Static mode keeps the first selected EventDate. On later steps its
                            // event data is cleared and its date moved to thisDate, so the same
                            // symbols are priced every day and the fresh selection is discarded.
                            if (lastEventDate == null)
                            {
                                lastEventDate = qualifyingRankedSymbols;
                            }
                            lastEventDate.ClearEventData();
                            lastEventDate.Date = thisDate;
                            qualifyingRankedSymbols = lastEventDate;
                        }

                        // lookup pct change for qualifying symbols...
                        getPctChange(pctChangeSheet, qualifyingRankedSymbols);
                        // With no qualifying symbols the cell stays blank and chgVal carries over
                        // unchanged.
                        if (qualifyingRankedSymbols.Count > 0)
                        {

                            // average pct chagne for qualifying symbols
                            double sumPctChange = 0;
                            foreach (EdgeEvent ee in qualifyingRankedSymbols)
                            {
                                object pctChangeObj;
                                if (ee.TryGetData("pctchg", out pctChangeObj))
                                {
                                    sumPctChange += Convert.ToDouble(pctChangeObj);
                                }
                            }
                            // The divisor is the number of qualifying symbols, counting any that
                            // got no pctchg. Changes of 0.03 and -0.01 average 0.01, so 100
                            // becomes 101; a next average of -0.02 gives 98.98.
                            double avgPctChange = sumPctChange / qualifyingRankedSymbols.Count;

                            // Update chgVal
                            chgVal *= (1 + avgPctChange);
                            values.SetNumber(newRowNum, previousRange[0, colNum].Column, chgVal);
                        }
                    }
                }

            }

            // Add the index to the named range...
            dataRange = dataRange[0, 0, dataRange.RowCount, dataRange.ColumnCount - 1];
            // The range grows by one row and ER_DATA covers it. The written row's formulas are
            // then copied into the new bottom row, so the next call has a prepared row.
            indexSheet.Names.Add("ER_DATA", "=" + dataRange.GetAddress(true, true, ReferenceStyle.A1, false, null));

            // Now add a new row to this index to total them all...
            IRange srcDataRange = dataRange[dataRange.RowCount - 2, 0, dataRange.RowCount - 2, dataRange.ColumnCount - 1];
            IRange destDataRange = dataRange[dataRange.RowCount - 1, 0, dataRange.RowCount - 1, dataRange.ColumnCount - 1];
            srcDataRange.Copy(destDataRange, PasteType.Formulas, PasteOperation.None, false, false);
        }


        /// <summary>
        /// Same layout and compounding as updateIndex, but the members are the fixed comparison
        /// symbols on every date, and their daily change comes from bar closes in dm instead of the
        /// % Change sheet.
        /// </summary>
        private void updateComparisonIndex(IWorksheet indexSheet, string indexSymbol, string description, DateTime indexStartDate, DateTime indexEndDate, IWorksheet dataSheet, IWorksheet pctChangeSheet, List<string> comparisonSymbols, DataManagerBase dm)
        {
            IRange dataRange = ExcelReportsHelper.GetWorksheetDataRange(indexSheet);
            IRange symbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(indexSheet);
            IRange descriptionRange = ExcelReportsHelper.GetWorksheetDescriptionColRange(indexSheet);

            IRange dateRange = ExcelReportsHelper.GetWorksheetDateRowRange(dataSheet);
            IRange dataFillRange = ExcelReportsHelper.GetDataFillRange(dataSheet);

            int newRowNum = dataRange.Row + dataRange.RowCount - 1;

            IValues values = (IValues)indexSheet;

            symbolRange[newRowNum, 0].Value = indexSymbol;
            descriptionRange[newRowNum, 0].Value = description;

            double chgVal = 100.0;

            bool foundIndexStartDate = false;

            IRange previousRange = dateRange[0, 2, 0, dataFillRange.ColumnCount - 1];
            for (int colNum = previousRange.ColumnCount - 1; colNum >= 0; colNum--)
            {
                DateTime thisDate = dataSheet.Workbook.NumberToDateTime((double)previousRange[0, colNum].Value);
                if (thisDate >= indexStartDate && thisDate <= indexEndDate)
                {
                    // get qualifying symbols from dataSheet at this date...
                    if (foundIndexStartDate == false)
                    {
                        foundIndexStartDate = true;
                        values.SetNumber(newRowNum, previousRange[0, colNum].Column, chgVal);
                    }
                    else if (colNum != previousRange.ColumnCount - 1)
                    {
                        DateTime previousDate = dataSheet.Workbook.NumberToDateTime((double)previousRange[0, colNum + 1].Value);

                        // A new EventDate is created for each date, so no data carries over from
                        // the previous day.
                        EventDate qualifyingSymbols = new EventDate(thisDate);

                        foreach (string symbol in comparisonSymbols)
                        {
                            EdgeEvent ee = new EdgeEvent(qualifyingSymbols, symbol);
                            qualifyingSymbols.Add(ee);
                        }

                        getPctChangeFromSnapshot(qualifyingSymbols, dm);

                        if (qualifyingSymbols.Count > 0)
                        {

                            // average pct chagne for qualifying symbols
                            double sumPctChange = 0;
                            foreach (EdgeEvent ee in qualifyingSymbols)
                            {
                                object pctChangeObj;
                                if (ee.TryGetData("pctchg", out pctChangeObj))
                                {
                                    sumPctChange += Convert.ToDouble(pctChangeObj);
                                }
                            }
                            // As in updateIndex, the divisor is the full number of comparison
                            // symbols, whether or not each one got a pctchg.
                            double avgPctChange = sumPctChange / qualifyingSymbols.Count;

                            // Update chgVal
                            chgVal *= (1 + avgPctChange);
                            values.SetNumber(newRowNum, previousRange[0, colNum].Column, chgVal);
                        }
                    }
                }

            }

            // Add the index to the named range...
            dataRange = dataRange[0, 0, dataRange.RowCount, dataRange.ColumnCount - 1];
            indexSheet.Names.Add("ER_DATA", "=" + dataRange.GetAddress(true, true, ReferenceStyle.A1, false, null));

            // Now add a new row to this index to total them all...
            IRange srcDataRange = dataRange[dataRange.RowCount - 2, 0, dataRange.RowCount - 2, dataRange.ColumnCount - 1];
            IRange destDataRange = dataRange[dataRange.RowCount - 1, 0, dataRange.RowCount - 1, dataRange.ColumnCount - 1];
            srcDataRange.Copy(destDataRange, PasteType.Formulas, PasteOperation.None, false, false);
        }


        /// <summary>
        /// Scans date offsets 2 to the end of the fill range in order. Comparing Math.Floor of each
        /// serial with the date-only serial ignores any time part. Returns null when no column
        /// matches.
        /// </summary>
        private IRange getDateCell(IWorksheet worksheet, DateTime date)
        {
            IRange dateRowRange = ExcelReportsHelper.GetWorksheetDateRowRange(worksheet);
            IRange dataFillRange = ExcelReportsHelper.GetDataFillRange(worksheet);

            double dte = worksheet.Workbook.DateTimeToNumber(date.Date);
            IRange returnDateRange = null;

            foreach (IRange cell in dateRowRange[0, 2, 0, dataFillRange.ColumnCount - 1])
            {
                if (Math.Floor(Convert.ToDouble(cell.Value)) == dte)
                {
                    returnDateRange = cell;
                    break;
                }
            }

            return returnDateRange;
        }

        /// <summary>
        /// Maps symbol text to its absolute row for every fill row; the loop bound is the row just
        /// below the last one. Duplicate symbol text makes Dictionary.Add throw ArgumentException.
        /// </summary>
        private Dictionary<string, int> createSymbolRowLookup(IWorksheet worksheet)
        {
            IRange pctChangeFillRange = ExcelReportsHelper.GetDataFillRange(worksheet);
            IRange symbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(worksheet);
            IRange symbolRows = pctChangeFillRange.EntireRow.Intersect(symbolRange);

            IValues values = (IValues)worksheet;

            Dictionary<string, int> rowLookup = new Dictionary<string, int>();

            for (int i = symbolRows[0, 0].Row; i < symbolRows[symbolRows.RowCount, 0].Row; i++)
            {
                rowLookup.Add(values[i, symbolRange.Column].Text, i);
            }

            return rowLookup;
        }

        /// <summary>
        /// Stores each event's value on its date as pctchg. Every event symbol must be on the
        /// sheet, or the dictionary lookup throws KeyNotFoundException.
        /// </summary>
        private EventDate getPctChange(IWorksheet worksheet, EventDate eventDate)
        {
            IValues values = (IValues)worksheet;

            IRange dateCell = getDateCell(worksheet, eventDate.Date);
            Dictionary<string, int> rowLookup = createSymbolRowLookup(worksheet);
            foreach (EdgeEvent ee in eventDate)
            {
                IValue val = values[rowLookup[ee.Symbol], dateCell.Column];
                if (val != null && !double.IsNaN(val.Number))
                {
                    ee["pctchg"] = val.Number;
                }
            }

            return eventDate;
        }

        /// <summary>
        /// Change from the previous bar's close: closes of 50 then 51 give 0.02. A bar at index 0
        /// has no previous close and a date with no bar is skipped, so those symbols get no pctchg.
        /// </summary>
        private EventDate getPctChangeFromSnapshot(EventDate eventDate, DataManagerBase dm)
        {
            foreach (EdgeEvent ee in eventDate)
            {
                BarSeries bs = dm.GetBarSeries(ee.Symbol);
                if (bs != null)
                {
                    if (bs.Contains(eventDate.Date))
                    {
                        int dateIdx = bs.IndexOf(eventDate.Date);
                        if (dateIdx != 0)
                        {
                            double prevClose = bs.Close[dateIdx - 1];
                            double pctChange = (bs.Close[dateIdx] - prevClose) / prevClose;
                            ee["pctchg"] = pctChange;
                        }
                    }
                }
            }

            return eventDate;
        }

        /// <summary>
        /// Collects the symbols whose value on rankDate lies in the band, dates them indexDate and
        /// tags each with avgrank. Both bounds are inclusive, so a value of exactly 0.8 qualifies
        /// for both the 0.6–0.8 and 0.8–1.0 bands.
        /// </summary>
        private EventDate getQualifyingRankedSymbols(IWorksheet worksheet, DateTime rankDate, DateTime indexDate, double lowThreshold, double highThreshold)
        {
            EventDate targetDate = new EventDate(indexDate);
            List<string> qualifyingSymbols = new List<string>();

            IRange symbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(worksheet);
            IRange dateRange = ExcelReportsHelper.GetWorksheetDateRowRange(worksheet);
            IRange fillRange = ExcelReportsHelper.GetDataFillRange(worksheet);

            IRange rankDateRange = getDateCell(worksheet, rankDate);

            IValues values = (IValues)worksheet;

            int symbolCol = symbolRange.Column;
            int rankCol = rankDateRange.Column;

            // Empty or NaN cells never qualify.
            for (int rowNum = fillRange.Row; rowNum < fillRange.Row + fillRange.RowCount; rowNum++)
            {
                string symbol = values[rowNum, symbolCol].Text;
                IValue val = values[rowNum, rankCol];
                if (val != null && !double.IsNaN(val.Number))
                {
                    if (val.Number >= lowThreshold && val.Number <= highThreshold)
                    {
                        EdgeEvent ee = new EdgeEvent(targetDate, symbol);
                        ee["avgrank"] = val.Number;
                        targetDate.Add(ee);
                    }
                }
            }
            return targetDate;
         }

        /// <summary>
        /// Makes destSheet's fill range the same size as sourceSheet's, spreads the first date
        /// column's format across and down, and redefines ER_DATA. It then copies the symbol, name
        /// and date header cells from the source in the same order. Later formulas such as 'Close
        /// Price'!RC rely on this row alignment.
        /// </summary>
        private void copySymbolsAndDatesAndPrepareFormats(IWorksheet sourceSheet, IWorksheet destSheet)
        {
            IRange sourceSymbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(sourceSheet);
            IRange sourceDateRange = ExcelReportsHelper.GetWorksheetDateRowRange(sourceSheet);
            IRange sourceFillRange = ExcelReportsHelper.GetDataFillRange(sourceSheet);

            IRange destSymbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(destSheet);
            IRange destDateRange = ExcelReportsHelper.GetWorksheetDateRowRange(destSheet);
            IRange destFillRange = ExcelReportsHelper.GetDataFillRange(destSheet);

            // resize destFillRange to match the source fill range.
            destFillRange = destFillRange[0, 0, sourceFillRange.RowCount - 1, sourceFillRange.ColumnCount - 1];

            // Now before we copy across symbols and dates, let's prepare the destination sheet for the
            // right number of dates and the right formatting...

            IRange dateFormatModel = destFillRange[0, 2, destFillRange.RowCount - 1, destFillRange.ColumnCount - 1];

            // Header cells over the date columns are cleared, filled right from the first one and
            // given its width.
            IRange dateCol = dateFormatModel.EntireColumn.Intersect(destDateRange);
            dateCol.ClearContents();
            dateCol.FillRight();

            dateCol.ColumnWidth = dateCol[0, 0].ColumnWidth;

            // Now clean and fill data range.
            dateFormatModel = destFillRange[0, 2, destFillRange.RowCount - 1, destFillRange.ColumnCount - 1];
            // Values are cleared, then FillRight copies the first date column across before
            // FillDown repeats the first row.
            ExcelReportsHelper.ClearValues(dateFormatModel);
            dateFormatModel.FillRight();

            dateFormatModel = destFillRange;
            if (dateFormatModel.RowCount > 1)
                dateFormatModel.FillDown();
            destSheet.Names.Add("ER_DATA", "=" + destFillRange.GetAddress(true, true, ReferenceStyle.A1, true, null));

            // Now fiddle with symbol format too...
            IRange symbolFormatModel = destFillRange.EntireRow.Intersect(destSymbolRange);

            // Now copy over symbols/names

            IRange sourceSymbols = sourceFillRange.EntireRow.Intersect(sourceSymbolRange);
            // Copy includes formats, so the symbol cells take the source's look.
            sourceSymbols.Copy(symbolFormatModel);

            // Offset 1 from the symbol column is the next column, the symbol name, which is copied
            // separately.
            IRange sourceTopLeftCorner = sourceSymbols[0, 1, sourceSymbols.RowCount - 1, 1];
            IRange copyDest = symbolFormatModel[0, 1, symbolFormatModel.RowCount - 1, 1];

            sourceTopLeftCorner.Copy(copyDest);

            IRange destFillAndDateCol = destFillRange.EntireColumn.Intersect(destDateRange);

            destFillAndDateCol.ClearContents();
            destFillAndDateCol.FillRight();

            IRange sourceFillAndDateCol = sourceFillRange.EntireColumn.Intersect(sourceDateRange);
            // The source's date headers replace the filled ones, so the destination columns get
            // the same dates.
            sourceFillAndDateCol.Copy(destFillAndDateCol);
        }

        /// <summary>
        /// Current rank per symbol from the first date column (fill offset 2). Empty or NaN cells
        /// are left out.
        /// </summary>
        private EventDate getRank(IWorksheet sourceSheet)
        {
            IRange sourceSymbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(sourceSheet);
            IRange sourceDateRange = ExcelReportsHelper.GetWorksheetDateRowRange(sourceSheet);
            IRange sourceFillRange = ExcelReportsHelper.GetDataFillRange(sourceSheet);
            IRange sourceFirstDateCell = sourceFillRange.Intersect(sourceFillRange[0, dateStartCol].EntireColumn).EntireColumn.Intersect(sourceDateRange);
            double firstDateSerial = Convert.ToDouble(sourceFirstDateCell.Value);
            EventDate returnDate = new EventDate(sourceFillRange.Worksheet.Workbook.NumberToDateTime(firstDateSerial));
            IValues srcValues = (IValues)sourceSheet;
            int scSymCol = sourceSymbolRange.Column;
            int scRankCol = sourceFillRange.Column + 2;

            for (int sshCurrentRow = sourceFillRange.Row; sshCurrentRow < sourceFillRange.Row + sourceFillRange.RowCount; sshCurrentRow++)
            {
                string symbol = srcValues[sshCurrentRow, scSymCol].Text;

                // Get the rank for this symbol...
                IValue cell = srcValues[sshCurrentRow, scRankCol];
                if (cell != null && !double.IsNaN(cell.Number))
                {
                    EdgeEvent ee = new EdgeEvent(returnDate, symbol);
                    ee["rank"] = cell.Number;
                    returnDate.Add(ee);
                }
            }
            return returnDate;
        }

        private EventDate getRankChange(IWorksheet sourceSheet)
        {
            IRange sourceSymbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(sourceSheet);
            IRange sourceDateRange = ExcelReportsHelper.GetWorksheetDateRowRange(sourceSheet);
            IRange sourceFillRange = ExcelReportsHelper.GetDataFillRange(sourceSheet);
            IRange sourceFirstDateCell = sourceFillRange.Intersect(sourceFillRange[0, dateStartCol].EntireColumn).EntireColumn.Intersect(sourceDateRange);
            double firstDateSerial = Convert.ToDouble(sourceFirstDateCell.Value);
            EventDate returnDate = new EventDate(sourceFillRange.Worksheet.Workbook.NumberToDateTime(firstDateSerial));
            IValues srcValues = (IValues)sourceSheet;
            int scSymCol = sourceSymbolRange.Column;

            // Offsets 2 and 3: the latest date and the one before it.
            int scBaseCol = sourceFillRange.Column + 2;
            int scRankCol = scBaseCol;
            int scPrevRankCol = scBaseCol + 1;

            for (int sshCurrentRow = sourceFillRange.Row; sshCurrentRow < sourceFillRange.Row + sourceFillRange.RowCount; sshCurrentRow++)
            {
                string symbol = srcValues[sshCurrentRow, scSymCol].Text;

                // Get the rank and previous rank for this symbol...
                IValue cell = srcValues[sshCurrentRow, scRankCol];
                IValue prevCell = srcValues[sshCurrentRow, scPrevRankCol];
                if (cell != null && prevCell != null)
                {
                    double valNum = cell.Number;
                    double prevValNum = prevCell.Number;
                    // A NaN in either column makes diff NaN and drops the symbol. 0.70 now and
                    // 0.55 before give a diff of 0.15.
                    double diffNum = valNum - prevValNum;
                    if (!Double.IsNaN(diffNum))
                    {
                        EdgeEvent ee = new EdgeEvent(returnDate, symbol);
                        ee["rank"] = valNum;
                        ee["prevrank"] = prevValNum;
                        ee["diff"] = diffNum;
                        returnDate.Add(ee);
                    }
                }
            }
            return returnDate;
        }

        private EventDate getRankAccel(IWorksheet sourceSheet)
        {
            IRange sourceSymbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(sourceSheet);
            IRange sourceDateRange = ExcelReportsHelper.GetWorksheetDateRowRange(sourceSheet);
            IRange sourceFillRange = ExcelReportsHelper.GetDataFillRange(sourceSheet);
            IRange sourceFirstDateCell = sourceFillRange.Intersect(sourceFillRange[0, dateStartCol].EntireColumn).EntireColumn.Intersect(sourceDateRange);
            double firstDateSerial = Convert.ToDouble(sourceFirstDateCell.Value);
            EventDate returnDate = new EventDate(sourceFillRange.Worksheet.Workbook.NumberToDateTime(firstDateSerial));
            IValues srcValues = (IValues)sourceSheet;
            int scSymCol = sourceSymbolRange.Column;

            // Uses offsets 2, 3 and 4, so the source needs at least three date columns.
            int scBaseCol = sourceFillRange.Column + 2; // Must have three columns, rank, previous rank, previous previous rank...
            int scRankCol = scBaseCol;
            int scPrevRankCol = scBaseCol + 1;
            int scPrevPrevRankCol = scBaseCol + 2;

            for (int sshCurrentRow = sourceFillRange.Row; sshCurrentRow < sourceFillRange.Row + sourceFillRange.RowCount; sshCurrentRow++)
            {
                string symbol = srcValues[sshCurrentRow, scSymCol].Text;

                // Get the last three ranks for this symbol...
                IValue curCell = srcValues[sshCurrentRow, scRankCol];
                IValue prevCell = srcValues[sshCurrentRow, scPrevRankCol];
                IValue prevprevCell = srcValues[sshCurrentRow, scPrevPrevRankCol];

                if (curCell != null && prevCell != null && prevprevCell != null)
                {
                    double valNum = curCell.Number;
                    double prevValNum = prevCell.Number;
                    double prevprevValNum = prevprevCell.Number;

                    double diffNum = valNum - prevValNum;
                    double prevDiffNum = prevValNum - prevprevValNum;

                    // accel equals rank - 2 × prevrank + prevprevrank. Ranks 0.8, 0.7 and 0.5 give
                    // diff 0.1, prevdiff 0.2 and accel -0.1.
                    double accelNum = diffNum - prevDiffNum;

                    if (!Double.IsNaN(accelNum))
                    {
                        EdgeEvent ee = new EdgeEvent(returnDate, symbol);
                        ee["rank"] = valNum;
                        ee["prevrank"] = prevValNum;
                        ee["diff"] = diffNum;
                        ee["prevdiff"] = prevDiffNum;
                        ee["accel"] = accelNum;

                        returnDate.Add(ee);
                    }
                }
            }
            return returnDate;
        }

        /// <summary>
        /// Writes each symbol that has a bar series, with its name or empty text, into consecutive
        /// rows from the fill range's first row, and returns a symbol-to-row map. Symbols without a
        /// bar series get no row, so there are no gaps. Progress is a percentage of symbols seen:
        /// the 51st of 200 reports 25.
        /// </summary>
        private Dictionary<string, int> addSymbolCol(IRange symbolCol, IRange dataFillRange, HashSet<string> symbols, DataManagerBase dm) 
        {
            Dictionary<string, int> symbolRows = new Dictionary<string, int>();

            IValues values = (IValues)symbolCol.Worksheet;

            int currRow = dataFillRange.Row;

            int count = 0;
            foreach (string symbol in symbols)
            {
                this.ReportProgress((int)(100.0 * count / symbols.Count), symbol, 0);
                count++;

                BarSeries bs = dm.GetBarSeries(symbol);
                if (bs == null) continue;

                symbolRows.Add(symbol, currRow);
                values.SetText(currRow, symbolCol.Column, symbol);
                values.SetText(currRow, symbolCol.Column + 1, bs.Name ?? string.Empty);
                currRow++;
            }

            return symbolRows;
        }

        /// <summary>
        /// Returns 32 as soon as one symbol has a non-empty name, otherwise 10. The scan stops at
        /// the first such symbol.
        /// </summary>
        private int getColWidthForDescription(EventDate ed, DataManagerBase dm)
        {
            int symbolMaxWidth = 10;
            bool symbolsHaveDescription = false;
            foreach (EdgeEvent ee in ed)
            {
                BarSeries bs = dm.GetBarSeries(ee.Symbol);

                if (bs != null)
                {
                    if(!string.IsNullOrEmpty(bs.Name))
                    {
                        symbolsHaveDescription = true;
                        break;
                    }
                }
            }

            if (symbolsHaveDescription)
                symbolMaxWidth = 32;
            return symbolMaxWidth;
        }
        #endregion

        #region ETC, ETF, Index Config Worksheet Functions

        /// <summary>
        /// Retitles the IndexChart shape from the same settings used for the dashboard title,
        /// deletes every series, adds one for each chart row whose column 3 flag converts to true,
        /// and rescales the axes.
        /// </summary>
        public void SetChartData(IWorksheet indexesSheet, IWorksheet indexChartsSheet)
        {
            IWorksheet sheetTemplateInfo = indexesSheet.Workbook.Worksheets["Template Info"];
            IRange nameRankScript = ExcelReportsHelper.TryGetNamedRange(sheetTemplateInfo, "ER_SETTING_SCRIPT");
            IRange nameFilterScript = ExcelReportsHelper.TryGetNamedRange(sheetTemplateInfo, "ER_SETTING_FILTERSCRIPT");
            IRange nameUseFilter = ExcelReportsHelper.TryGetNamedRange(sheetTemplateInfo, "ER_SETTING_USEFILTER");
            IRange nameRankAvgPeriod = ExcelReportsHelper.TryGetNamedRange(sheetTemplateInfo, "ER_SETTING_RANKAVGPERIOD");

            string script = nameRankScript.Text;
            string filterScript = nameFilterScript.Text;
            bool useFilter = Convert.ToBoolean(nameUseFilter.Value);
            int rankAvgPeriod = Convert.ToInt32(nameRankAvgPeriod.Value);

            string filter = useFilter ? filterScript : "None";
            string description = $"List: {SymbolList.DisplayName}, RS Function: {script}, Filter {filter}";

            if (rankAvgPeriod > 1)
                description += ", And " + rankAvgPeriod.ToString() + " Period Rank Averaging";

            indexChartsSheet.Shapes["IndexChart"].Chart.ChartTitle.Text = description;

            ClearAllDataSeriesFromChart(indexChartsSheet);

            IRange chartDataFillRange = ExcelReportsHelper.GetDataFillRange(indexChartsSheet);
            int includeInChartColNum = 3;
            int symbolColNum = 0;
            for (int rowOffset = 0; rowOffset < chartDataFillRange.RowCount; rowOffset++)
            {
                bool includeInChart = Convert.ToBoolean(chartDataFillRange[rowOffset, includeInChartColNum].Value);
                string symbol = chartDataFillRange[rowOffset, symbolColNum].Text;
                if (includeInChart)
                {
                    AddDataSeriesToChart(indexChartsSheet, indexesSheet, symbol);
                }
            }
            SetChartMinimumScale(indexChartsSheet);
            return;
        }

        public static void SetChartMinimumScale(IWorksheet indexChartsSheet)
        {
            // Starts at the opposite extremes, so the first series' minimum and maximum replace
            // them.
            double Min = Double.MaxValue;
            double Max = Double.MinValue;
            double StartMin = Double.MaxValue;
            double StartMax = Double.MinValue;

            SpreadsheetGear.Charts.IChart chart = indexChartsSheet.Shapes["IndexChart"].Chart;
            SpreadsheetGear.Charts.ISeriesCollection sc = chart.SeriesCollection;
            for (int i = 0; i < sc.Count; i++)
            {
                SpreadsheetGear.Charts.ISeries ser = sc[i];
                // Turns the series reference into text, drops its first character, wraps it in
                // MIN(...) and MAX(...) and evaluates that on the sheet. Doing the same with
                // XValues gives the date span across all series.
                string val = Convert.ToString(ser.Values);
                val = val.Substring(1);
                string minFormula = "MIN(" + val + ")";
                double minNow = Convert.ToDouble(indexChartsSheet.EvaluateValue(minFormula));
                Min = minNow < Min ? minNow : Min;
                string maxFormula = "MAX(" + val + ")";
                double maxNow = Convert.ToDouble(indexChartsSheet.EvaluateValue(maxFormula));
                Max = maxNow > Max ? maxNow : Max;

                string xVal = Convert.ToString(ser.XValues).Substring(1);
                string minXFormula = "MIN(" + xVal + ")";
                double minXNow = Convert.ToDouble(indexChartsSheet.EvaluateValue(minXFormula));
                StartMin = minXNow < StartMin ? minXNow : StartMin;

                string maxXFormula = "MAX(" + xVal + ")";
                double maxXNow = Convert.ToDouble(indexChartsSheet.EvaluateValue(maxXFormula));
                StartMax = maxXNow > StartMax ? maxXNow : StartMax;
            }

            chart.Axes[SpreadsheetGear.Charts.AxisType.Value].MinimumScale = Min;
            chart.Axes[SpreadsheetGear.Charts.AxisType.Value].MaximumScale = Max;

            // Category limits are only set when there is at least one series; otherwise StartMin
            // and StartMax keep their initial extremes.
            if (sc.Count > 0)
            {
                chart.Axes[SpreadsheetGear.Charts.AxisType.Category].MinimumScale = StartMin;
                chart.Axes[SpreadsheetGear.Charts.AxisType.Category].MaximumScale = StartMax;
            }
        }

        /// <summary>
        /// Deletes the first series whose name matches symbol, ignoring case, then rescales the
        /// axes to the remaining series.
        /// </summary>
        public static void RemoveSeries(IWorksheet indexChartsSheet, IWorksheet indexesSheet, string symbol)
        {
            SpreadsheetGear.Charts.ISeriesCollection sc = indexChartsSheet.Shapes["IndexChart"].Chart.SeriesCollection;
            for (int i = 0; i < sc.Count; i++)
            {
                SpreadsheetGear.Charts.ISeries ser = sc[i];
                if (String.Compare(ser.Name, symbol, true) == 0)
                {

                    ser.Delete();
                    break;
                }
            }

            SetChartMinimumScale(indexChartsSheet);
        }

        /// <summary>
        /// Adds the series and rescales. SetChartMinimumScale must follow any change to the series
        /// list.
        /// </summary>
        public static void AddSeries(IWorksheet indexChartsSheet, IWorksheet indexesSheet, string symbol)
        {
            AddDataSeriesToChart(indexChartsSheet, indexesSheet, symbol);
            SetChartMinimumScale(indexChartsSheet);
            return;
        }

        public static void ClearAllDataSeriesFromChart(IWorksheet indexChartsSheet)
        {
            SpreadsheetGear.Charts.IChart chart = indexChartsSheet.Shapes["IndexChart"].Chart;
            // Deletes from the end, so removing a series does not shift the indexes still to be
            // visited.
            for (int idx = chart.SeriesCollection.Count - 1; idx >= 0; idx--)
            {
                chart.SeriesCollection[idx].Delete();
            }
        }

        /// <summary>
        /// Adds a series for symbol from its Indexes row, spanning the columns from the end-date
        /// column to the start-date column; with later dates on the left, that span is the index
        /// window. A symbol not found on the sheet adds nothing.
        /// </summary>
        public static void AddDataSeriesToChart(IWorksheet indexChartsSheet, IWorksheet indexesSheet, string symbol)
        {
            SpreadsheetGear.Charts.IChart chart = indexChartsSheet.Shapes["IndexChart"].Chart;

            IRange dataRange = ExcelReportsHelper.GetDataFillRange(indexesSheet);
            IRange symbolColRange = ExcelReportsHelper.GetWorksheetSymbolColRange(indexesSheet);
            IRange dateRowRange = ExcelReportsHelper.GetWorksheetDateRowRange(indexesSheet);
            IRange startDateColRange = ExcelReportsHelper.GetWorksheetDateStartCol(indexesSheet);

            IRange columnDateRowRange = dateRowRange.Intersect(dataRange.EntireColumn);

            int symbolRowNum = findSymbolRowOffset(symbol, dataRange.Intersect(symbolColRange));

            if (symbolRowNum != -1)
            {
                int startDateColNum = findStartDateColNum(columnDateRowRange);
                if (startDateColNum < 0)
                {
                    string msg = "The report does not contain the chosen Index Start Date." + Environment.NewLine + Environment.NewLine +
                        "Please try again after changing the Lookback Bars to include enough bars to " + Environment.NewLine +
                         "encompass the Index Start Date plus any pre-bars needed for the Relative Strength Function";
                    throw new ArgumentException(msg);
                }
                int endDateColNum = findEndDateColNum(dateRowRange);
                IRange xValuesRange = dateRowRange[0, endDateColNum, 0, startDateColNum];

                IRange valuesRange = dataRange[symbolRowNum, endDateColNum, symbolRowNum, startDateColNum];

                SpreadsheetGear.Charts.ISeries series = chart.SeriesCollection.Add();

                series.Name = symbol;
                series.XValues = xValuesRange;
                series.Values = valuesRange;

                series.MarkerStyle = SpreadsheetGear.Charts.MarkerStyle.None;

                // Point 0 is the leftmost column, the end-date value. Its label puts the series
                // name before the value, for example "R80-100, 112.5".
                series.Points[0].HasDataLabel = true;
                series.Points[0].DataLabel.Position = SpreadsheetGear.Charts.DataLabelPosition.Left;
                series.Points[0].DataLabel.ShowValue = true;

                string text = series.Points[0].DataLabel.Text;

                series.Points[0].DataLabel.Text = series.Name + ", " + text;
            }
        }

        /// <summary>
        /// Sets the chart flag for the comparison index and for each rotating and static band
        /// symbol in the configuration table. Column 2 flags the rotating index and column 3 the
        /// static one, and row 0 is skipped as in updateIndexSheet.
        /// </summary>
        public static void SetInitialIncludeInChartData(IWorksheet templateInfoSheet, IWorksheet indexChartsSheet)
        {
            string rotatingIndexPrefix = templateInfoSheet.Workbook.Names["ER_SETTING_ROTATINGINDEXPREFIX"].RefersToRange.Text;
            string rotatingIndexPostfix = templateInfoSheet.Workbook.Names["ER_SETTING_ROTATINGINDEXPOSTFIX"].RefersToRange.Text;
            string staticIndexPrefix = templateInfoSheet.Workbook.Names["ER_SETTING_STATICINDEXPREFIX"].RefersToRange.Text;
            string staticIndexPostfix = templateInfoSheet.Workbook.Names["ER_SETTING_STATICINDEXPOSTFIX"].RefersToRange.Text;
            bool comparisonIndexIncludeChart = Convert.ToBoolean(templateInfoSheet.Workbook.Names["ER_SETTING_COMPARISONINDEXINCLUDECHART"].RefersToRange.Value);
            string comparisonIndexName = templateInfoSheet.Workbook.Names["ER_SETTING_COMPARISONINDEXNAME"].RefersToRange.Text;

            SetIncludeInChartForSymbol(indexChartsSheet, comparisonIndexName, comparisonIndexIncludeChart);

            IRange indexConfigurationRange = templateInfoSheet.Workbook.Names["ER_SETTING_INDEXCONFIGURATION"].RefersToRange;

            int lowThresholdColNum = 0;
            int highThresholdColNum = 1;
            int rotatingIncludeChartColNum = 2;
            int staticIncludeChartColNum = 3;

            for (int rowNum = 1; rowNum < indexConfigurationRange.RowCount; rowNum++)
            {
                double lowThreshold = Convert.ToDouble(indexConfigurationRange[rowNum, lowThresholdColNum].Value);
                double highThreshold = Convert.ToDouble(indexConfigurationRange[rowNum, highThresholdColNum].Value);

                string rotatingSymbol = MakeIndexSymbol(rotatingIndexPrefix, rotatingIndexPostfix, lowThreshold, highThreshold);
                string staticSymbol = MakeIndexSymbol(staticIndexPrefix, staticIndexPostfix, lowThreshold, highThreshold);

                bool rotatingIncludeChart = Convert.ToBoolean(indexConfigurationRange[rowNum, rotatingIncludeChartColNum].Value);
                bool staticIncludeChart = Convert.ToBoolean(indexConfigurationRange[rowNum, staticIncludeChartColNum].Value);

                SetIncludeInChartForSymbol(indexChartsSheet, rotatingSymbol, rotatingIncludeChart);
                SetIncludeInChartForSymbol(indexChartsSheet, staticSymbol, staticIncludeChart);
            }
        }

        /// <summary>
        /// Writes 1 or 0 into column 3 of every chart row whose symbol matches, ignoring case. If
        /// no row matches, nothing changes.
        /// </summary>
        public static void SetIncludeInChartForSymbol(IWorksheet indexChartsSheet, string symbol, bool include)
        {
            IRange dataRange = ExcelReportsHelper.GetDataFillRange(indexChartsSheet);
            IRange symbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(indexChartsSheet);
            int includeChartColNum = 3;

            for (int rowOffset = 0; rowOffset < dataRange.RowCount; rowOffset++)
            {
                string chartSym = dataRange.Intersect(symbolRange)[rowOffset, 0].Text;
                if (string.Compare(symbol, chartSym, true) == 0)
                {
                    dataRange[rowOffset, includeChartColNum].Value = include ? 1 : 0;
                }
            }
        }

        /// <summary>
        /// Thresholds are fractions turned into whole percentages. With prefix "R", an empty
        /// postfix, and thresholds 0.6 and 0.8, the result is "R60-80".
        /// </summary>
        public static string MakeIndexSymbol(string prefix, string postfix, double lowerThreshold, double upperThreshold)
        {
            string lowStr = string.Format("{0:F0}", lowerThreshold * 100);
            string highStr = string.Format("{0:F0}", upperThreshold * 100);

            return $"{prefix}{lowStr}-{highStr}{postfix}";
        }

        /// <summary>
        /// P0 formats fractions as whole percents in the current culture, so 0.6 and 0.8 give
        /// "&lt;base&gt; 60%-80%" under an en-US culture.
        /// </summary>
        public static string MakeIndexDescription(string descriptionBase, double lowerThreshold, double upperThreshold)
        {
            string lowStr = string.Format("{0:P0}", lowerThreshold);
            string highStr = string.Format("{0:P0}", upperThreshold);

            return $"{descriptionBase} {lowStr}-{highStr}";
        }

        /// <summary>
        /// Looks up the configured index start date and returns the column that
        /// findDateColNumBeforeOrEqualBinary finds for it.
        /// </summary>
        private static int findStartDateColNum(IRange dateRowRange)
        {
            IWorksheet templateInfo = dateRowRange.Worksheet.Workbook.Worksheets["Template Info"];
            DateTime indexStartDate = templateInfo.Workbook.NumberToDateTime(Convert.ToDouble(templateInfo.Workbook.Names["ER_SETTING_INDEXSTARTDATE"].RefersToRange.Value));

            return findDateColNumBeforeOrEqualBinary(indexStartDate, dateRowRange);
        }

        private static int findEndDateColNum(IRange dateRowRange)
        {
            IWorksheet templateInfo = dateRowRange.Worksheet.Workbook.Worksheets["Template Info"];
            DateTime indexEndDate = templateInfo.Workbook.NumberToDateTime(Convert.ToDouble(templateInfo.Workbook.Names["ER_SETTING_INDEXENDDATE"].RefersToRange.Value));

            return findDateColNumBeforeOrEqualBinary(indexEndDate, dateRowRange);
        }

        /// <summary>
        /// Binary search over a date row that falls from left to right. It returns the absolute
        /// column of an exact match, otherwise of the latest date before findDate, and non-number
        /// cells move the search left. For serials 107, 106, 103, 102 and a target of 104: offset 1
        /// (106) is later, so min becomes 2; offset 2 (103) is earlier, so it is recorded and max
        /// becomes 1, which ends the loop with the 103 column.
        /// </summary>
        private static int findDateColNumBeforeOrEqualBinary(DateTime findDate, IRange dateRowRange)
        {
            int min = 0;
            int max = dateRowRange.ColumnCount - 1;
            int currentMaxDateColNum = -1;
            while (min <= max)
            {
                int tryColNum = (min + max) / 2;
                if (dateRowRange[0, tryColNum].ValueType == SpreadsheetGear.ValueType.Number)
                {
                    DateTime testDate = dateRowRange.Worksheet.Workbook.NumberToDateTime((double)dateRowRange[0, tryColNum].Value);
                    if (testDate == findDate)
                    {
                        // Exact match, return it.
                        return dateRowRange[0, tryColNum].Column;
                    }
                    else if (testDate > findDate) // We are restricting to before, not after
                    {
                        min = tryColNum + 1;
                    }
                    else
                    {
                        currentMaxDateColNum = dateRowRange[0, tryColNum].Column;
                        max = tryColNum - 1;
                    }
                }
                else
                {
                    max = tryColNum - 1;
                }
            }

            // When every date is later than findDate, or none is a number, the method falls back
            // to the rightmost numeric column (the oldest date) and finally to the first column.
            if (currentMaxDateColNum != -1)
            {
                return currentMaxDateColNum;
            }
            else
            {
                // We haven't found a proper date!
                for (int colOffset = dateRowRange.ColumnCount - 1 ; colOffset >= 0; colOffset--)
                {
                    if (dateRowRange[0, colOffset].ValueType == SpreadsheetGear.ValueType.Number) 
                    {
                        return dateRowRange[0, colOffset].Column;
                    }
                }
            }

            return dateRowRange[0, 0].Column;
        }

        /// <summary>
        /// Returns the 0-based row offset of the first case-insensitive match in the symbol cells,
        /// or -1 when there is none.
        /// </summary>
        private static int findSymbolRowOffset(string symbol, IRange symbolDataRange)
        {
            int returnRowNum = -1;
            for (int i = 0; i < symbolDataRange.RowCount; i++)
            {
                if (String.Compare(symbol, symbolDataRange[i, 0].Text, true) == 0)
                {
                    returnRowNum = i;
                    break;
                }
            }

            return returnRowNum;
        }
        #endregion
        #endregion
    }
}
