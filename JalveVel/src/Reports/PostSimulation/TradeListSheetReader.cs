/*
 * Reads trades back from a workbook's "Trade List" sheet, which is found by a case-insensitive
 * name match. The header row comes from the first TL_HDR_* name in field order that resolves to a
 * range on that sheet. Failing that, it comes from the first of up to 50 used-range rows holding
 * at least three known labels. Each field's column is then resolved by named range first and
 * header label second. Data rows run from just below the header until the anchor column goes
 * blank, and each cell is converted by its field's cell type before the setter runs. Both public
 * entry points hold the workbook set lock around all sheet access.
 */
using System;
using System.Collections.Generic;
using Serilog;

namespace JalveVel.Reports.PostSimulation
{
    /// <summary>
    /// Parses trades out of a Trade-Simulation Report's "Trade List" worksheet.
    /// The field set lives in TradeListFieldMap; this class only handles
    /// locating the sheet/header and typed extraction of the calculated values.
    /// </summary>
    internal static class TradeListSheetReader
    {
        public static bool IsTradeSimulationReport(SpreadsheetGear.IWorkbook workbook)
            => IsTradeSimulationReport(workbook, out _);

        /// <summary>
        /// Every path sets detail, so callers can always log why a workbook was accepted or
        /// rejected.
        /// </summary>
        public static bool IsTradeSimulationReport(SpreadsheetGear.IWorkbook workbook, out string detail)
        {
            if (workbook == null) { detail = "no workbook"; return false; }
            try
            {
                // Taking the lock inside the outer try means a failure to lock also ends as false
                // with the exception named in detail. The inner finally releases the lock only
                // once it was taken.
                workbook.WorkbookSet.GetLock();
                try
                {
                    var sheet = FindTradeListSheet(workbook);
                    // The found sheet names are listed so a misnamed sheet can be spotted from the
                    // message alone.
                    if (sheet == null) { detail = "no '" + TradeListSheetName + "' worksheet found (sheets: " + ListSheetNames(workbook) + ")"; return false; }
                    if (!TryGetHeaderRow(sheet, out int headerRow))
                    {
                        detail = "'" + TradeListSheetName + "' sheet present, but no header row could be located (no TL_HDR_* named range resolved and the label scan found fewer than " + HeaderLabelMatchThreshold + " known header labels)";
                        return false;
                    }
                    // headerRow is zero-based, so an index of 4 is reported as row 5.
                    detail = "'" + TradeListSheetName + "' sheet present, header row at " + (headerRow + 1);
                    return true;
                }
                finally { workbook.WorkbookSet.ReleaseLock(); }
            }
            catch (Exception e) { detail = "workbook unavailable (" + e.GetType().Name + ": " + e.Message + ")"; return false; }
        }

        /// <summary>
        /// Returns an empty list, never null, for a null workbook, a missing sheet, an unlocated
        /// header or no resolvable columns.
        /// </summary>
        public static IReadOnlyList<TradeListItem> Read(SpreadsheetGear.IWorkbook workbook)
        {
            var trades = new List<TradeListItem>();
            if (workbook == null) return trades;

            workbook.WorkbookSet.GetLock();
            try { ReadCore(workbook, trades); }
            finally { workbook.WorkbookSet.ReleaseLock(); }

            return trades;
        }

        private static void ReadCore(SpreadsheetGear.IWorkbook workbook, List<TradeListItem> trades)
        {
            var sheet = FindTradeListSheet(workbook);
            if (sheet == null || !TryGetHeaderRow(sheet, out int headerRow))
                return;

            var labelColumns = BuildHeaderLabelLookup(sheet, headerRow);

            // Resolve every written field to its absolute column once, outside the data-row loop.
            var columns = new List<KeyValuePair<TradeListField, int>>();
            foreach (var field in TradeListFieldMap.WrittenFields)
            {
                // A field without a setter cannot be read back, so it gets no column.
                if (field.Setter == null) continue;
                // -1 means neither the named range nor a header label matched, and that property
                // simply stays at its default.
                int col = ResolveColumn(sheet, field, labelColumns);
                if (col >= 0) columns.Add(new KeyValuePair<TradeListField, int>(field, col));
            }
            if (columns.Count == 0) return;

            // The Symbol column anchors every data row; fall back to the first resolved column.
            int anchorCol = -1;
            foreach (var c in columns)
                if (string.Equals(c.Key.TemplateName, "TL_HDR_SYMBOL", StringComparison.OrdinalIgnoreCase))
                { anchorCol = c.Value; break; }
            // columns[0] is the first resolved field in map order, for example Entry Date when its
            // column resolves.
            if (anchorCol < 0) anchorCol = columns[0].Value;

            var used = sheet.UsedRange;
            // This is the last absolute row of the used range: a used range starting at row 2 with
            // 10 rows gives 11.
            int lastRow = used.Row + used.RowCount - 1;

            for (int r = headerRow + 1; r <= lastRow; r++)
            {
                object anchor = sheet.Cells[r, anchorCol].Value; // calculated result, not the formula
                // The first blank or whitespace anchor cell ends the read, so rows after a gap are
                // skipped even inside the used range.
                if (anchor == null || string.IsNullOrWhiteSpace(anchor.ToString()))
                    break; // end of the trade block

                var item = new TradeListItem();
                foreach (var col in columns)
                {
                    object v = ReadTyped(sheet, workbook, r, col.Value, col.Key.CellType);
                    // ReadTyped returns null for an unparseable number or date, which leaves the
                    // property at its default. Text is never null, so text setters always run.
                    if (v != null)
                        col.Key.Setter(item, v);
                }
                trades.Add(item);
            }
        }

        private const string TradeListSheetName = "Trade List";
        private const int HeaderScanRows = 50;            // max rows of the used range to scan for the header
        private const int HeaderLabelMatchThreshold = 3;  // known header labels needed to accept a label-scanned row

        private static string ListSheetNames(SpreadsheetGear.IWorkbook workbook)
        {
            if (workbook == null) return "<no workbook>";
            try
            {
                var names = new List<string>();
                foreach (SpreadsheetGear.IWorksheet ws in workbook.Worksheets)
                    names.Add("'" + ws.Name + "'");
                return names.Count == 0 ? "<none>" : string.Join(", ", names);
            }
            catch (Exception e) { return "<error enumerating: " + e.Message + ">"; }
        }

        /// <summary>
        /// Returns the first case-insensitive match, and any exception while enumerating counts as
        /// not found.
        /// </summary>
        private static SpreadsheetGear.IWorksheet FindTradeListSheet(SpreadsheetGear.IWorkbook workbook)
        {
            if (workbook == null) return null;
            try
            {
                foreach (SpreadsheetGear.IWorksheet ws in workbook.Worksheets)
                    if (string.Equals(ws.Name, TradeListSheetName, StringComparison.OrdinalIgnoreCase))
                        return ws;
            }
            catch { /* unavailable workbook -> not our report */ }
            return null;
        }

        /// <summary>
        /// Primary: a TL_HDR_* named range on the sheet or in the workbook.
        /// Fallback: scan the top rows of the used range for the known header labels.
        /// </summary>
        private static bool TryGetHeaderRow(SpreadsheetGear.IWorksheet sheet, out int headerRow)
        {
            headerRow = -1;
            // The first name in field order that resolves on this sheet decides the header row,
            // whatever rows the other names point to.
            foreach (var field in TradeListFieldMap.WrittenFields)
            {
                var name = ResolveName(sheet, field.TemplateName);
                if (name != null) { headerRow = name.Row; return true; }
            }
            return TryFindHeaderRowByLabels(sheet, out headerRow);
        }

        private static bool TryFindHeaderRowByLabels(SpreadsheetGear.IWorksheet sheet, out int headerRow)
        {
            headerRow = -1;
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in TradeListFieldMap.WrittenFields)
                known.Add(Normalize(field.HeaderLabel));

            var used = sheet.UsedRange;
            int firstRow = used.Row;
            int firstCol = used.Column;
            int ncols = used.ColumnCount;
            // The scan stops at HeaderScanRows rows or the end of the used range, whichever comes
            // first. A used range from row 0 with 20 rows stops before 20, and one with 200 rows
            // stops before 50.
            int lastRow = System.Math.Min(firstRow + HeaderScanRows, firstRow + used.RowCount);

            for (int r = firstRow; r < lastRow; r++)
            {
                int matches = 0;
                for (int c = 0; c < ncols; c++)
                {
                    string label = Normalize(sheet.Cells[r, firstCol + c].Value?.ToString());
                    // Each matching cell counts, so three cells labelled "P/L" alone reach the
                    // threshold.
                    if (label.Length > 0 && known.Contains(label))
                        matches++;
                }
                // The first qualifying row wins, even if a later row matches more labels.
                if (matches >= HeaderLabelMatchThreshold)
                {
                    headerRow = r;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Label fallback lookup: the first-seen column index for each cell
        /// label in the header row, from the sheet's used range. Complements
        /// named-range resolution for templates that are missing anchors.
        /// </summary>
        private static Dictionary<string, int> BuildHeaderLabelLookup(SpreadsheetGear.IWorksheet sheet, int headerRow)
        {
            var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var used = sheet.UsedRange;
            int firstCol = used.Column;
            int ncols = used.ColumnCount;
            for (int c = 0; c < ncols; c++)
            {
                int col = firstCol + c;
                string label = Normalize(sheet.Cells[headerRow, col].Value?.ToString());
                // When a label repeats, the leftmost column is kept.
                if (label.Length > 0 && !dict.ContainsKey(label))
                    dict[label] = col;
            }
            return dict;
        }

        /// <summary>
        /// Absolute column for a field: TL_HDR_* named range first, header-label
        /// match second so a missing named range degrades gracefully.
        /// </summary>
        private static int ResolveColumn(SpreadsheetGear.IWorksheet sheet, TradeListField field, Dictionary<string, int> labelColumns)
        {
            int col = ExcelReportsHelper.GetColNumReferredToByName(sheet, field.TemplateName);
            // A negative result means no usable named column, so the label lookup is tried next.
            if (col >= 0) return col;

            // Labels are trimmed and compared case-insensitively, so a header cell " sym. "
            // matches "Sym.".
            return labelColumns.TryGetValue(Normalize(field.HeaderLabel), out int labelled) ? labelled : -1;
        }

        private static SpreadsheetGear.IRange ResolveName(SpreadsheetGear.IWorksheet sheet, string name)
        {
            try
            {
                // A sheet-scoped name is preferred over a workbook-scoped one. A name pointing at
                // another sheet is rejected below rather than accepted.
                var n = sheet.Names[name] ?? sheet.Workbook.Names[name];
                if (n == null) return null;
                var rng = n.RefersToRange;
                return rng != null && rng.Worksheet == sheet ? rng : null;
            }
            catch { /* name doesn't resolve to a range */ return null; }
        }

        private static object ReadTyped(SpreadsheetGear.IWorksheet sheet, SpreadsheetGear.IWorkbook workbook, int row, int col, TradeListCellType type)
        {
            object v = sheet.Cells[row, col].Value; // calculated result
            switch (type)
            {
                case TradeListCellType.Date:
                    if (v is DateTime dt) return dt;
                    // A numeric date is taken as a serial in the workbook's own date system, and a
                    // serial that cannot convert yields null.
                    if (TryToDouble(v, out double serial))
                    {
                        try { return workbook.NumberToDateTime(serial); }
                        catch { return null; }
                    }
                    return null;

                case TradeListCellType.Number:
                    return TryToDouble(v, out double d) ? (object)d : null;

                default: // Text
                    // A blank text cell yields an empty string instead of null.
                    return v?.ToString() ?? string.Empty;
            }
        }

        private static bool TryToDouble(object v, out double result)
        {
            switch (v)
            {
                case double d: result = d; return true;
                case int i: result = i; return true;
                // A boolean cell reads as 1 or 0.
                case bool b: result = b ? 1 : 0; return true;
                case null: result = 0; return false;
                // Any other value is parsed from its text using the current culture's number
                // format, and failure returns false.
                default: return double.TryParse(v.ToString(), out result);
            }
        }

        /// <summary>
        /// Null becomes empty, so callers can check Length without a null test.
        /// </summary>
        private static string Normalize(string s) => (s ?? string.Empty).Trim();
    }
}
