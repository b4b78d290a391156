/*
 * Builds a price series for one symbol from a worksheet in a live SpreadsheetGear workbook view,
 * so scripts can read spreadsheet rows as bar data. GetData locks the view and picks the sheet and
 * symbol, which the SHEETNAME and SYMBOL options can override. It then locates the symbol row and
 * date columns through ExcelReportsHelper, copies values column by column and loads them into a
 * CommonDataProvider. A missing piece or an exception yields CommonDataProvider.Empty, and any
 * path that took the lock releases it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalveVel.Reports;

namespace JalveVel.Edge.Scripting.DataProvider
{
    internal class ERActiveWorkbookDataManager : DataManagerBase
    {
        private SpreadsheetGear.Windows.Forms.WorkbookView workbookView;
        /// <summary>
        /// Keys read are SHEETNAME, the worksheet to use instead of the active one, and SYMBOL,
        /// which replaces the requested symbol; both values are converted with ToString.
        /// </summary>
        private Dictionary<string, object> options;

        public ERActiveWorkbookDataManager(SpreadsheetGear.Windows.Forms.WorkbookView workbookView,
            Dictionary<string, object> options)
        {
            this.workbookView = workbookView;
            this.options = options;
        }

        public override IDataProvider GetData(string symbol)
        {
            var dataProvider = CommonDataProvider.Empty;
            if (workbookView == null)
            {
                // Returns before the lock is taken, so the finally block never calls ReleaseLock
                // on a null view.
                return dataProvider;
            }

            Serilog.Log.Debug("Active workbook lookup: symbol '{Symbol}', sheet '{Sheet}'", symbol,
                options.ContainsKey("SHEETNAME") ? options["SHEETNAME"] : "<active>");

            // Taken before any worksheet access; the finally below releases it, including for the
            // early returns inside the try.
            workbookView.GetLock();
            try
            {
                SpreadsheetGear.IWorksheet worksheetSubject = workbookView.ActiveWorksheet;
                if (options.ContainsKey("SHEETNAME"))
                {
                    string sheetName = options["SHEETNAME"].ToString();
                    // A sheet name that is not in the workbook leaves worksheetSubject null, which
                    // is handled just below.
                    worksheetSubject = worksheetSubject.Workbook.Worksheets[sheetName];
                }

                if (worksheetSubject == null)
                {
                    return dataProvider;
                }

                if (options.ContainsKey("SYMBOL"))
                {
                    // The override comes after the debug log, so that log shows the requested
                    // symbol while the warning in the catch shows the overriding one.
                    symbol = options["SYMBOL"].ToString();
                }

                var dataRange = ExcelReportsHelper.GetDataFillRange(worksheetSubject);
                var dateRow = ExcelReportsHelper.GetWorksheetDateRowRange(worksheetSubject);
                var dateColStart = ExcelReportsHelper.GetFirstRangeWithNamePrefix(worksheetSubject, "ER_DATE_START_COL");
                var columnSymbolRange = ExcelReportsHelper.GetWorksheetSymbolColRange(worksheetSubject);

                SpreadsheetGear.IRange symbolRowRange = null;
                if (columnSymbolRange != null)
                {
                    // Whole-cell, case-insensitive match on displayed values; the first hit in row
                    // order is taken as the symbol's row.
                    symbolRowRange = columnSymbolRange.Find(symbol,
                        null,
                        SpreadsheetGear.FindLookIn.Values,
                        SpreadsheetGear.LookAt.Whole,
                        SpreadsheetGear.SearchOrder.ByRows,
                        SpreadsheetGear.SearchDirection.Next,
                        false);
                }

                // All five anchors are needed: the fill range bounds the columns, the date row and
                // start column give the dates, and the found cell gives the value row.
                if (dataRange == null || dateRow == null || dateColStart == null || columnSymbolRange == null || symbolRowRange == null)
                {
                    return dataProvider;
                }

                var descColRange = ExcelReportsHelper.GetWorksheetDescriptionColRange(worksheetSubject);
                string nameValue = symbol;
                if (descColRange != null)
                {
                    // The name comes from the description cell on the symbol's row when that
                    // column exists; otherwise it stays equal to the symbol.
                    nameValue = symbolRowRange.EntireRow.Intersect(descColRange).Text;
                }

                // Covers columns from the ER_DATE_START_COL column to dataRange.ColumnCount - 1,
                // relative to the date row; valueRow is the same span on the symbol's row.
                var dateColRange = dateRow[0, dateColStart.Column, 0, dataRange.ColumnCount - 1];
                var valueRow = symbolRowRange.EntireRow.Intersect(dateColRange.EntireColumn);

                List<double> closes = new List<double>(dateColRange.ColumnCount);
                List<DateTime> dates = new List<DateTime>(dateColRange.ColumnCount);

                var opens = new List<double>(dateColRange.ColumnCount);
                var highs = new List<double>(dateColRange.ColumnCount);
                var lows = new List<double>(dateColRange.ColumnCount);
                var vols = new List<double>(dateColRange.ColumnCount);

                var iValues = worksheetSubject as SpreadsheetGear.Advanced.Cells.IValues;

                var valueRowStart = valueRow.Row;
                var dateRowStart = dateColRange.Row;

                // Walks columns from right to left, so the series runs in reverse sheet order. A
                // column counts only if its date cell is non-empty, and an empty value cell under
                // a date still adds that date with NaN.
                for (int x = valueRow[0, 0].Column + valueRow.ColumnCount - 1;
                    x >= valueRow[0, 0].Column;
                    x--)
                {
                    if (iValues[dateRowStart, x] != null)
                    {
                        dates.Add(worksheetSubject.Workbook.NumberToDateTime(iValues[dateRowStart, x].Number));

                        var val = iValues[valueRowStart, x];
                        double value = double.NaN;

                        if (val != null)
                        {
                            value = val.Number;
                        }

                        closes.Add(value);

                        opens.Add(value);
                        highs.Add(value);
                        lows.Add(value);
                        vols.Add(double.NaN);
                    }
                }

                var symbolProvider = new CommonDataProvider(this);
                symbolProvider.SetStringData("CODE", symbol);
                symbolProvider.SetStringData("NAME", nameValue);

                // Rebuilt to hold exactly one NaN per collected date.
                vols = new List<double>(dates.Count);
                for (int i = 0; i < dates.Count; i++)
                {
                    vols.Add(double.NaN);
                }

                // All four price arrays end up as the close values, one per date.
                opens = highs = lows = closes;

                // Dates go in as OLE Automation numbers; LoadBinary receives open, high, low,
                // close, volume, then date.
                var dblDate = Array.ConvertAll(dates.ToArray(), new Converter<DateTime, double>(dt => dt.ToOADate()));
                symbolProvider.LoadBinary(new double[][]
                {
                    opens.ToArray(), highs.ToArray(), lows.ToArray(), closes.ToArray(),
                    vols.ToArray(), dblDate
                });

                return symbolProvider;
            }
            catch (Exception exc)
            {
                // The failure is logged, and control falls through to return the empty provider
                // after the lock is released.
                Serilog.Log.Warning(exc, "Active workbook lookup failed for symbol '{Symbol}', sheet '{Sheet}'", symbol,
                    options.ContainsKey("SHEETNAME") ? options["SHEETNAME"] : "<active>");
            }
            finally
            {
                workbookView.ReleaseLock();
            }

            return dataProvider;
        }
    }
}
