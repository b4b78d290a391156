/*
 * Reads one symbol's row from a sheet with symbols down a column and dates across a row, and turns
 * it into a close series, optionally scaled by split factors from a second workbook. GetData finds
 * the row by a case-insensitive match, walks the date columns and multiplies each value by
 * GetSplitFactorForDate, using the lists that getSplitFactors built. The result is loaded into a
 * CommonDataProvider. GetSymbolInfos lists the symbol cells of the same sheet. Both workbooks load
 * lazily through their proxies.
 */
using JalveVel.Reports;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalveVel.Edge.Scripting.DataProvider
{
    internal class ERWorkbookSeriesDataManager : ERWorkbookDataManager
    {
        /// <summary>
        /// When set, this zero-based column replaces the symbol column found by ExcelReportsHelper.
        /// </summary>
        public int? symbolColOverride = null;
        /// <summary>
        /// A non-empty value replaces the requested symbol for both the row search and the split
        /// lookup.
        /// </summary>
        public string symbolOverride;
        /// <summary>
        /// Optional; when it is null or its workbook fails to load, no splits apply and every
        /// factor is 1.
        /// </summary>
        ERWorkbookProxy splitsProxy = null;

        public ERWorkbookSeriesDataManager()
        {

        }

        public ERWorkbookSeriesDataManager(ERWorkbookProxy proxy, ERWorkbookProxy splitsProxy)
            : base(proxy)
        {
            this.splitsProxy = splitsProxy;
        }

        public override IDataProvider GetData(string symbol)
        {
            if (workbookProxy.Subject == null)
            {
                return CommonDataProvider.Empty;
            }

            var worksheetSubject = workbookProxy.Subject.Worksheets[SheetName];
            if(worksheetSubject == null)
            {
                return CommonDataProvider.Empty;
            }

            var colRange = ExcelReportsHelper.GetWorksheetSymbolColRange(worksheetSubject);
            if (symbolColOverride.HasValue)
            {
                colRange = worksheetSubject.Range[0, symbolColOverride.Value].EntireColumn;
            }

            var dataRange = ExcelReportsHelper.GetDataFillRange(worksheetSubject);

            // Data columns start at column index 2 unless the sheet marks a date start column.
            int firstDataCol = 2;
            var dateStartCol = ExcelReportsHelper.GetWorksheetDateStartCol(worksheetSubject);
            if(dateStartCol != null)
            {
                firstDataCol = dateStartCol.Column;
            }

            // Only symbol cells inside the fill range are searched.
            var tempIntersection = colRange.Intersect(dataRange);

            if (!String.IsNullOrEmpty(symbolOverride))
            {
                symbol = symbolOverride;
            }

            SpreadsheetGear.IRange symbolRowRange = null;
            foreach (SpreadsheetGear.IRange cell in tempIntersection)
            {
                // Compares displayed text, ignoring case; the first match in enumeration order
                // wins.
                if (String.Compare(cell.Text, symbol, true) == 0)
                {
                    symbolRowRange = cell;
                    break;
                }
            }

            var dateRow = ExcelReportsHelper.GetWorksheetDateRowRange(worksheetSubject);

            if (symbolRowRange != null && dataRange != null && dateRow != null)
            {
                // The Name comes from column index 1 of the symbol's row, limited to the fill
                // range.
                var firstRowRange = dataRange.Intersect(symbolRowRange.EntireRow[0, 1]);

                // Date cells run from firstDataCol to dataRange.ColumnCount - 1, relative to the
                // date row; valueRow is the same span on the symbol's row.
                var refersToRange = dateRow[0, firstDataCol, 0, dataRange.ColumnCount - 1];
                var valueRow = symbolRowRange.EntireRow.Intersect(refersToRange.EntireColumn);

                var closes = new List<double>(dataRange.ColumnCount);
                var dates = new List<DateTime>(dataRange.ColumnCount);

                var splitFactors = new List<double>();
                var splitDates = new List<DateTime>();
                getSplitFactors(symbol, splitFactors, splitDates);

                var iValues = worksheetSubject as SpreadsheetGear.Advanced.Cells.IValues;

                var valueRowStart = valueRow.Row;
                var dateRowStart = refersToRange.Row;

                // Walks from right to left, so the series runs in reverse sheet column order.
                // Columns with no date, no value or a NaN value are dropped entirely, which keeps
                // dates and closes the same length.
                for (int x = valueRow[0, 0].Column + valueRow.ColumnCount - 1;
                    x >= valueRow[0, 0].Column;
                    x--)
                {
                    if(iValues[dateRowStart, x] != null)
                    {
                        var dt = workbookProxy.Subject.NumberToDateTime(iValues[dateRowStart, x].Number);

                        if((object)iValues[valueRowStart, x] != null)
                        {
                            var valueF = iValues[valueRowStart, x].Number;

                            if (!double.IsNaN(valueF))
                            {
                                valueF = GetSplitFactorForDate(dt, splitDates, splitFactors) * valueF;
                                dates.Add(workbookProxy.Subject.NumberToDateTime(iValues[dateRowStart, x].Number));
                                closes.Add(valueF);
                            }
                        }
                        
                    }
                }
                
                var dataProvider = new CommonDataProvider(this);
                dataProvider.SetStringData("Code", symbol);
                dataProvider.SetStringData("Name", firstRowRange.Text);

                // Filled with one NaN per date and passed as the fifth array, the volume slot; the
                // open, high and low slots all receive the close values.
                var opens = new List<double>(dates.Count);
                for (int i = 0; i < dates.Count; i++)
                {
                    opens.Add(double.NaN);
                }
                var highs = closes;
                var lows = closes;

                var dblDate = Array.ConvertAll(dates.ToArray(), new Converter<DateTime, double>(dt => dt.ToOADate()));
                dataProvider.LoadBinary(new double[][]
                {
                    closes.ToArray(), highs.ToArray(), lows.ToArray(), closes.ToArray(),
                    opens.ToArray(), dblDate
                });

                return dataProvider;
            }

            return CommonDataProvider.Empty;
        }

        /// <summary>
        /// Returns the factor of the earliest split dated after dateSearch, or 1 when there is
        /// none. It scans from the last index down and stops at the first date later than
        /// dateSearch; this finds the earliest such split because getSplitFactors adds dates newest
        /// first. Example: lists [2020, 2018] and [2, 6]. A 2017 date stops at index 1 and gets 6.
        /// A 2019 date fails at index 1, stops at index 0 and gets 2. A 2021 date matches nothing
        /// and gets 1.
        /// </summary>
        public static double GetSplitFactorForDate(DateTime dateSearch,
            List<DateTime> splitDates,
            List<double> splitFactors)
        {
            double splitFactor = 1;
            int i = 0;
            bool haveDate = false;
            for (i = splitDates.Count - 1; i >= 0; i--)
            {
                if (dateSearch < splitDates[i])
                {
                    haveDate = true;
                    break;             
                }
            }

            if(haveDate)
            {
                splitFactor = splitFactors[i];
            }
            
            return splitFactor;
        }

        /// <summary>
        /// Fills the two lists in parallel from the first sheet of the splits workbook, newest
        /// split first, with cumulative factors. Rows are first sorted by the date column in
        /// descending order, which reorders that sheet in memory. For each matching row with a
        /// readable date, the factor is the running product of the to column divided by that of the
        /// from column. Example: splits of 1 to 2 (newest) and then 1 to 3 give factors 2 and 6, so
        /// older prices carry every later split.
        /// </summary>
        private void getSplitFactors(string symbol, List<double> splitFactors, List<DateTime> splitDates)
        {
            if(splitsProxy == null || splitsProxy.Subject == null)
            {
                return;
            }

            var worksheetSubject = splitsProxy.Subject.Worksheets[0];
            if (worksheetSubject == null)
            {
                return;
            }

            double previous = 1;
            double current = 1;
            var dataRange = ExcelReportsHelper.GetWorksheetDataRange(worksheetSubject);

            var dateRange = ExcelReportsHelper.GetWorksheetDateColRange(worksheetSubject);
            var symbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(worksheetSubject);

            var splitFromRange = ExcelReportsHelper.GetFirstRangeWithNamePrefix(worksheetSubject, "ER_SPLITFROM_COL");
            var spliToRange = ExcelReportsHelper.GetFirstRangeWithNamePrefix(worksheetSubject, "ER_SPLITTO_COL");

            var sortKey = new SpreadsheetGear.SortKey(dateRange.Column,
                SpreadsheetGear.SortOrder.Descending,
                SpreadsheetGear.SortDataOption.TextAsNumbers);

            dataRange.Sort(SpreadsheetGear.SortOrientation.Rows, false, new SpreadsheetGear.SortKey[]
            { sortKey });

            for (int i = dataRange.Row; i < dataRange.Row + dataRange.RowCount; i++)
            {
                if(String.Compare(worksheetSubject.Range[i,symbolRange.Column].Text, symbol, true) == 0)
                {
                    var dt = ExcelReportsHelper.GetCellDate(worksheetSubject.Range[i, dateRange.Column]);

                    if (dt.HasValue)
                    {
                        // These casts require the split cells to hold numeric values.
                        previous *= (double) worksheetSubject.Range[i, splitFromRange.Column].Value;
                        current *= (double)worksheetSubject.Range[i, spliToRange.Column].Value;
                        
                        double splitFactor = current / previous;

                        splitDates.Add(dt.Value);
                        splitFactors.Add(splitFactor);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the sheet's own symbol column without symbolColOverride, and passes each cell's
        /// text as both arguments of SymbolInfo.
        /// </summary>
        public List<SymbolInfo> GetSymbolInfos()
        {
            List<SymbolInfo> symbols = new List<SymbolInfo>();

            if (workbookProxy.Subject == null)
            {
                return symbols;
            }

            var worksheetSubject = workbookProxy.Subject.Worksheets[SheetName];
            if (worksheetSubject == null)
            {
                return symbols;
            }

            var colRange = ExcelReportsHelper.GetWorksheetSymbolColRange(worksheetSubject);

            var dataRange = ExcelReportsHelper.GetDataFillRange(worksheetSubject);

            var tempIntersection = colRange.Intersect(dataRange);

            foreach (SpreadsheetGear.IRange rng in tempIntersection)
            {
                SymbolInfo si = new SymbolInfo(rng.Text, rng.Text);
                symbols.Add(si);
            }

            return symbols;
        }
    }
}
