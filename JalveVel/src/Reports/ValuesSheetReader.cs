/*
 * Finds the sheet that holds per-symbol values in a workbook and turns it into a SheetData of
 * columns and rows, using ExcelReportsHelper to locate the data fill range and the header, symbol
 * and date columns. Read first builds the column list from the header row across the data range,
 * setting aside the symbol, date and first Name columns. It then reads one Row per non-blank
 * symbol, with a value for every column keyed by that column's unique header. FindDataSheet
 * returns null when no sheet qualifies.
 */
using JalveVel.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalveVel.Reports
{
    // Reads a SpreadsheetGear values sheet (symbol column + value columns) into a row
    // model. Column headers are taken as trimmed text and not constrained to identifiers.
    internal static class ValuesSheetReader
    {
        // Locates the data sheet: first a LastBarValuesData sheet; otherwise the first sheet
        // that carries a Symbol column and a data range.
        public static SpreadsheetGear.IWorksheet FindDataSheet(SpreadsheetGear.IWorkbook workbook)
        {
            // This first pass gives a LastBarValuesData sheet priority even when an earlier sheet
            // also has a symbol column.
            foreach (SpreadsheetGear.IWorksheet sheet in workbook.Worksheets)
            {
                if (ExcelReportsHelper.IsLastBarValuesDataSheet(sheet))
                {
                    return sheet;
                }
            }

            foreach (SpreadsheetGear.IWorksheet sheet in workbook.Worksheets)
            {
                if (ExcelReportsHelper.GetWorksheetSymbolColRange(sheet) != null
                    && ExcelReportsHelper.GetDataFillRange(sheet) != null)
                {
                    return sheet;
                }
            }

            return null;
        }


        public static SheetData Read(SpreadsheetGear.IWorksheet worksheet)
        {
            SheetData result = new SheetData
            {
                SheetName = worksheet.Name,
                Columns = new List<Column>(),
                Rows = new List<Row>()
            };

            SpreadsheetGear.IRange dataFillRange = ExcelReportsHelper.GetDataFillRange(worksheet);
            SpreadsheetGear.IRange headerRowRange = ExcelReportsHelper.GetWorksheetHeaderRowRange(worksheet);
            SpreadsheetGear.IRange symbolColRange = ExcelReportsHelper.GetWorksheetSymbolColRange(worksheet);
            SpreadsheetGear.IRange dateColRange = ExcelReportsHelper.GetWorksheetDateColRange(worksheet);
            // Without a data range or a symbol column, the result holds only the sheet name and
            // empty lists.
            if (dataFillRange == null || symbolColRange == null)
            {
                return result;
            }

            // Without a configured header row, the headers are read from the row above the data.
            int headerRow = headerRowRange != null ? headerRowRange.Row : dataFillRange.Row - 1;
            int symbolColumn = symbolColRange.Column;
            int? dateColumn = dateColRange != null ? dateColRange.Column : (int?)null;
            int? nameColumn = null;

            HashSet<string> usedHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int col = dataFillRange.Column; col < dataFillRange.Column + dataFillRange.ColumnCount; col++)
            {
                // With no date column, int.MinValue is compared, and no real column number equals
                // it.
                if (col == symbolColumn || col == (dateColumn ?? int.MinValue))
                {
                    continue;
                }
                string header = worksheet.Cells[headerRow, col].Text?.Trim();
                if (string.IsNullOrEmpty(header))
                {
                    continue;
                }
                // Only the first header named Name, in any letter case, becomes Row.Name; it is
                // not added to usedHeaders, so a later Name header becomes an ordinary value
                // column under that name.
                if (nameColumn == null && string.Equals(header, "Name", StringComparison.OrdinalIgnoreCase))
                {
                    nameColumn = col;
                    continue;
                }
                // Duplicate headers would collide as dictionary keys, so later duplicates get a suffix.
                string uniqueHeader = header;
                // Example: the headers Close, close and Close become Close, close (2) and Close
                // (3), because the set ignores case and the suffix is added to each header as
                // written.
                for (int suffix = 2; !usedHeaders.Add(uniqueHeader); suffix++)
                {
                    uniqueHeader = $"{header} ({suffix})";
                }
                // IsCalculated looks only at whether the first data row's cell in that column
                // holds a formula.
                result.Columns.Add(new Column
                {
                    Header = uniqueHeader,
                    IsCalculated = worksheet.Cells[dataFillRange.Row, col].HasFormula,
                    ExcelColumn = col
                });
            }

            // Rows with a blank symbol are skipped, so Rows can hold fewer entries than RowCount,
            // and list positions do not map to sheet rows by offset.
            for (int r = 0; r < dataFillRange.RowCount; r++)
            {
                int sheetRow = dataFillRange.Row + r;
                string symbol = worksheet.Cells[sheetRow, symbolColumn].Text?.Trim();
                if (string.IsNullOrEmpty(symbol))
                {
                    continue;
                }

                // Hidden sheet rows are still read and are marked by Visible being false.
                Row row = new Row
                {
                    Symbol = symbol,
                    Visible = !worksheet.Cells[sheetRow, symbolColumn].EntireRow.Hidden,
                    Values = new Dictionary<string, object>(result.Columns.Count)
                };
                if (nameColumn != null)
                {
                    row.Name = worksheet.Cells[sheetRow, nameColumn.Value].Text;
                }
                if (dateColumn != null)
                {
                    SpreadsheetGear.IRange dateCell = worksheet.Cells[sheetRow, dateColumn.Value];
                    // Only numeric cells are converted, using the workbook's own date system; a
                    // date stored as text leaves Date null.
                    if (dateCell.ValueType == SpreadsheetGear.ValueType.Number)
                    {
                        row.Date = worksheet.Workbook.NumberToDateTime((double)dateCell.Value);
                    }
                }
                foreach (Column column in result.Columns)
                {
                    // Each row gets a key for every column, and an empty cell gives null.
                    row.Values[column.Header] = CellValue(worksheet.Cells[sheetRow, column.ExcelColumn]);
                }
                result.Rows.Add(row);
            }

            return result;
        }

        // Cell value: numbers raw, booleans as bool, text and errors as their display text.
        private static object CellValue(SpreadsheetGear.IRange cell)
        {
            // Error cells return their display text just as text cells do, so a caller cannot tell
            // the two apart by the value's type.
            switch (cell.ValueType)
            {
                case SpreadsheetGear.ValueType.Number:
                    return (double)cell.Value;
                case SpreadsheetGear.ValueType.Text:
                    return cell.Text;
                case SpreadsheetGear.ValueType.Logical:
                    return (bool)cell.Value;
                case SpreadsheetGear.ValueType.Error:
                    return cell.Text;
                default:
                    return null;
            }
        }

        /// <summary>
        /// ExcelColumn is the sheet column index used to read each row's cell, and Header is the
        /// key of that column's value in Row.Values.
        /// </summary>
        internal sealed class Column
        {
            public string Header;
            public bool IsCalculated;
            public int ExcelColumn;
        }

        internal sealed class Row
        {
            public string Symbol;
            public string Name;
            public DateTime? Date;
            public bool Visible;
            public Dictionary<string, object> Values;
        }

        internal sealed class SheetData
        {
            public string SheetName;
            public List<Column> Columns;
            public List<Row> Rows;
        }
    }

}
