/*
 * Locates a worksheet's header row by finding the cell "Range" in the first column, then reads
 * that row to record the zero-based column index of each known header. Callers run MapColumns and
 * then read the *Col properties, where -1 means that header was not found.
 */
using System;
using SpreadsheetGear;

namespace JalveVel.Reports
{
    class ChartLayoutSettingsToExcelColumnMapping
    {
        /// <summary>
        /// Header cells must match these texts exactly, including case.
        /// </summary>
        public const string RangeName = "Range";
        public const string CommentName = "Comment";
        public const string AreaScriptsName = "AreaScripts";
        public const string AreaSizesName = "AreaSizes";
        public const string DataCycleName = "DataCycle";
        public const string LayoutCategoryName = "LayoutCategory";
        public const string LayoutName = "LayoutName";
        public const string SymbolName = "Symbol";

        public int RangeCol { get; set; }
        public int CommentCol { get; set; }
        public int AreaScriptsCol { get; set; }
        public int AreaSizesCol { get; set; }
        public int DataCycleCol { get; set; }
        public int LayoutCategoryCol { get; set; }
        public int LayoutNameCol { get; set; }
        public int SymbolCol { get; set; }

        public ChartLayoutSettingsToExcelColumnMapping()
        {
            // -1 stays as the "not found" marker until MapColumns sees a matching header.
            this.RangeCol = -1;
            this.CommentCol = -1;
            this.AreaScriptsCol = -1;
            this.AreaSizesCol = -1;
            this.DataCycleCol = -1;
            this.LayoutCategoryCol = -1;
            this.LayoutNameCol = -1;
            this.SymbolCol = -1;
        }

        public void MapColumns(IWorksheet worksheet)
        {
            // If no row holds "Range" in column 0, nothing is mapped and every column keeps its
            // earlier value.
            int headerRow = GetHeaderRowNum(worksheet);
            if (headerRow != -1)
            {
                // Covers columns 0 to UsedRange.ColumnCount - 1 of the header row.
                foreach (IRange c in worksheet.Cells[headerRow, 0, headerRow, (worksheet.UsedRange.ColumnCount - 1)])
                {
                    // Unknown headers are ignored. If a header appears twice, the later column
                    // wins. Properties are never reset, so a second call keeps values for headers
                    // that sheet lacks.
                    switch (c.Text)
                    {
                        case RangeName: RangeCol = c.Column; break;
                        case CommentName: CommentCol = c.Column; break;
                        case AreaScriptsName: AreaScriptsCol = c.Column; break;
                        case AreaSizesName: AreaSizesCol = c.Column; break;
                        case DataCycleName: DataCycleCol = c.Column; break;
                        case LayoutCategoryName: LayoutCategoryCol = c.Column; break;
                        case LayoutName: LayoutNameCol = c.Column; break;
                        case SymbolName: SymbolCol = c.Column; break;
                        default: break;
                    }
                }
            }
        }

        public int GetHeaderRowNum(IWorksheet worksheet)
        {
            int headerRowNum = -1;
            // Walks column 0 from row 0 and stops at the first exact "Range". For example, "Range"
            // in rows 3 and 7 returns 3.
            foreach (IRange c in worksheet.Cells[0, 0, (worksheet.UsedRange.RowCount - 1), 0])
            {
                if (String.Compare(RangeName, c.Text) == 0)
                {
                    headerRowNum = c.Row;
                    break;
                }
            }
            return headerRowNum;
        }
    }
}
