/*
 * Turns the rows of a stock-picks sheet into a marker series: each row for the requested symbol
 * becomes one bar with value 1, dated from that row's date column. GetData takes the data range
 * below the header row and sorts it by symbol, then by date. It finds the first row for the symbol
 * and walks down while the following visible rows name the same symbol. A missing sheet, column or
 * header gives the empty provider.
 */
using JalveVel.Reports;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalveVel.Edge.Scripting.DataProvider
{
    internal class ERWorkbookStockPicksDataManager : ERWorkbookDataManager
    {
        public int? symbolColOverride = null;
        public string symbolOverride;

        public ERWorkbookStockPicksDataManager()
        {

        }

        public ERWorkbookStockPicksDataManager(ERWorkbookProxy proxy)
            : base(proxy)
        {

        }

        public override IDataProvider GetData(string symbol)
        {
            if (workbookProxy.Subject == null)
            {
                return CommonDataProvider.Empty;
            }

            var worksheetSubject = workbookProxy.Subject.Worksheets[SheetName];
            if (worksheetSubject == null)
            {
                return CommonDataProvider.Empty;
            }

            var colRange = ExcelReportsHelper.GetWorksheetSymbolColRange(worksheetSubject);
            if (symbolColOverride.HasValue)
            {
                colRange = worksheetSubject.Range[0, symbolColOverride.Value].EntireColumn;
            }

            var colDateRange = ExcelReportsHelper.GetWorksheetDateColRange(worksheetSubject);
            var headerRowRange = ExcelReportsHelper.GetWorksheetHeaderRowRange(worksheetSubject);

            SpreadsheetGear.IRange dataRange = null;
            if (headerRowRange != null)
            {
                // Spans from the row after the header to UsedRange.RowCount - 1, and from
                // UsedRange.Column to UsedRange.ColumnCount - 1, as absolute zero-based indexes.
                dataRange = worksheetSubject.Range[headerRowRange.Row + 1, worksheetSubject.UsedRange.Column, worksheetSubject.UsedRange.RowCount - 1, worksheetSubject.UsedRange.ColumnCount - 1];
            }

            SpreadsheetGear.IRange tempIntersection = null;
            if (colRange != null && dataRange != null)
            {
                tempIntersection = colRange.Intersect(dataRange);
            }

            if (tempIntersection != null && colDateRange != null && dataRange != null)
            {
                var symbolSortKey = new SpreadsheetGear.SortKey(colRange.Column,
                    SpreadsheetGear.SortOrder.Ascending,
                    SpreadsheetGear.SortDataOption.TextAsNumbers);

                var dateSortKey = new SpreadsheetGear.SortKey(colDateRange.Column,
                    SpreadsheetGear.SortOrder.Ascending,
                    SpreadsheetGear.SortDataOption.TextAsNumbers);

                // The sort puts each symbol's rows next to each other with dates ascending, which
                // the downward walk below depends on; it reorders the loaded workbook in memory.
                dataRange.Sort(SpreadsheetGear.SortOrientation.Rows, false, new SpreadsheetGear.SortKey[]
                { symbolSortKey, dateSortKey });

                // Whole-cell, case-insensitive search of the symbol column within the data range.
                var result = tempIntersection.Find(symbol,
                    null,
                    SpreadsheetGear.FindLookIn.Values,
                    SpreadsheetGear.LookAt.Whole,
                    SpreadsheetGear.SearchOrder.ByColumns,
                    SpreadsheetGear.SearchDirection.Next,
                    false);

                List<DateTime> dates = new List<DateTime>();
                List<double> values = new List<double>();

                if (result != null)
                {
                    do
                    {
                        SpreadsheetGear.IRange dateRange = result.EntireRow.Intersect(colDateRange);

                        // The date cell must hold a number, since its value is cast directly to
                        // double.
                        DateTime dt = worksheetSubject.Workbook.NumberToDateTime((double)dateRange.Value);

                        dates.Add(dt);
                        values.Add(1);

                        // Steps to the next row, skipping hidden rows; the outer loop continues
                        // only while that row still shows the symbol. Example: sorted rows ABC 5
                        // Jan, ABC 2 Mar, XYZ give two bars, each with value 1.
                        do
                        {
                            result = result[1, 0];
                        } while (result.EntireRow.Hidden);
                    } while (String.Compare(result.Text, symbol, true) == 0);
                }
                
                var opens = new List<double>(dates.Count);
                var highs = new List<double>(dates.Count);
                var lows = new List<double>(dates.Count);
                var vols = new List<double>(dates.Count);

                CommonDataProvider ret = new CommonDataProvider(this);
                // Only Code is set; no Name is stored.
                ret.SetStringData("Code", symbol);

                var temp = new List<double>(dates.Count);
                for (int i = 0; i < dates.Count; i++)
                {
                    temp.Add(double.NaN);
                }

                // Volume is NaN for each pick, and open, high, low and close all share the list of
                // ones.
                vols = temp;
                opens = values;
                highs = values;
                lows = values;

                var dblDate = Array.ConvertAll(dates.ToArray(), new Converter<DateTime, double>(dt => dt.ToOADate()));
                ret.LoadBinary(new double[][]
                {
                    opens.ToArray(), highs.ToArray(), lows.ToArray(), values.ToArray(),
                    vols.ToArray(), dblDate
                });

                return ret;
            }

            return CommonDataProvider.Empty;
        }
    }
}
