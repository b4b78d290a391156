using System;
using System.Collections.Generic;
using System.IO;
using JalveVel.Core;
using SpreadsheetGear;
using SpreadsheetGear.Advanced.Cells;
using Serilog;

namespace JalveVel.Reports.PostSimulation
{
    /// <summary>
    /// Writes the trades model into a user-copied Trade-Simulation-Report
    /// template via named ranges. Every worksheet that carries an
    /// ER_HEADER_ROW named range gets its own copy of the trade rows.
    /// </summary>
    internal sealed class WriteTradeListToWorkbookStep : IPostSimulationStep
    {
        private readonly PostSimulationStepConfig config;

        private const string HeaderRowName  = "ER_HEADER_ROW";
        private const string DataRangeName  = "ER_DATA";

        /// <summary>
        /// Optional hook fired after a successful save so the output opens in the
        /// user's report viewer; null when there's no UI, so the write stands alone.
        /// </summary>
        public static Action<string> OpenInReportsViewer { get; set; }

        public WriteTradeListToWorkbookStep(PostSimulationStepConfig config) => this.config = config;

        public string DisplayName
        {
            get
            {
                if (!String.IsNullOrWhiteSpace(config.Name))
                    return config.Name;
                // Falls back to the template's file name when no name is configured; with no path
                // at all this is an empty string.
                return Path.GetFileNameWithoutExtension(config.WorkbookPath ?? String.Empty);
            }
        }

        public PostSimulationStepResult Execute(PostSimulationContext context)
        {
            if (String.IsNullOrWhiteSpace(config.WorkbookPath) || !File.Exists(config.WorkbookPath))
            {
                Log.Warning("Post-simulation step '{Name}': template workbook not found: {Path}", DisplayName, config.WorkbookPath);
                return PostSimulationStepResult.Failed(
                    "The post-simulation template workbook could not be found:" + Environment.NewLine + config.WorkbookPath);
            }

            // Read the template bytes with full sharing, then load from an
            // independent buffer — never holding the source file open.
            byte[] templateBytes;
            try
            {
                // Sharing for write and delete lets the template be read while it is open or being
                // replaced elsewhere, and the bytes are copied so the file is closed before any
                // work begins.
                using (var fs = new FileStream(config.WorkbookPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var mem = new MemoryStream())
                {
                    fs.CopyTo(mem);
                    templateBytes = mem.ToArray();
                }
            }
            catch (IOException ex)
            {
                Log.Warning(ex, "Post-simulation step '{Name}': could not read template workbook '{Path}'.", DisplayName, config.WorkbookPath);
                return PostSimulationStepResult.Failed(
                    "Could not read the template workbook (it may be locked by another process):" + Environment.NewLine
                    + config.WorkbookPath + Environment.NewLine + Environment.NewLine + ex.Message);
            }

            var templateStream = new MemoryStream(templateBytes);
            // Each run gets a new workbook set, so its lock and recalculation stay separate from
            // other open workbooks.
            var workbook = Factory.GetWorkbookSet().Workbooks.OpenFromStream(templateStream);

            // Run the whole operation under the workbook set's lock.
            workbook.WorkbookSet.GetLock();
            try
            {
                return ExecuteLocked(workbook, context);
            }
            finally
            {
                workbook.WorkbookSet.ReleaseLock();
            }
        }

        private PostSimulationStepResult ExecuteLocked(IWorkbook workbook, PostSimulationContext context)
        {
            // No ER_HEADER_ROW means there is nothing to write, so the run fails before any file
            // is produced.
            var targets = FindAllHeaderTargets(workbook);
            if (targets.Count == 0)
            {
                Log.Warning("Post-simulation step '{Name}': required named range {Header} is missing or does not resolve to a cell range.", DisplayName, HeaderRowName);
                return PostSimulationStepResult.Failed(
                    "The workbook must define " + HeaderRowName + " over the column-header row (workbook-scoped or scoped to any worksheet), and it must resolve to a normal cell range (not a formula/dynamic name).");
            }

            // Same list for every matching worksheet.
            var trades = context.Trades ?? new List<TradeListItem>();
            var sheetNames = new List<string>();

            foreach (var header in targets)
            {
                WriteTradeListToSheet(workbook, header, trades);
                sheetNames.Add(header.Worksheet.Name);
            }

            Log.Information("Post-simulation step '{Name}': wrote trade list to {Count} worksheet(s): {Sheets}.",
                DisplayName, sheetNames.Count, String.Join(", ", sheetNames));

            // A failed recalculation is logged and does not stop the save, so formulas may hold
            // stale values.
            try { workbook.WorkbookSet.Calculate(); }
            catch (Exception ex) { Log.Warning(ex, "Post-simulation step '{Name}': recalculation failed; saving without a fresh recalc.", DisplayName); }

            string baseName = String.IsNullOrWhiteSpace(config.OutputBaseName)
                ? Path.GetFileNameWithoutExtension(config.WorkbookPath)
                : config.OutputBaseName;
            string outputPath = ExcelReportsHelper.GenerateReportFilename(
                workbook, baseName, PathResolver.UserReportsDir);

            workbook.SaveAs(outputPath, FileFormat.OpenXMLWorkbook);
            // Makes the in-memory workbook report the saved path rather than the template's path.
            workbook.FullName = outputPath;

            Log.Information("Post-simulation step '{Name}': wrote {Count} trades to {File}",
                DisplayName, trades.Count, outputPath);

            // Surface the output in the reports viewer; no-UI runs leave the hook null.
            OpenInReportsViewer?.Invoke(outputPath);

            string sheetsPhrase = sheetNames.Count == 1
                ? "1 worksheet"
                : sheetNames.Count + " worksheets";

            return PostSimulationStepResult.Ok(outputPath,
                String.Format("Wrote {0} trade(s) to {1} in:{2}{3}",
                    trades.Count, sheetsPhrase, Environment.NewLine, outputPath));
        }

        private void WriteTradeListToSheet(IWorkbook workbook, IRange headerRange, IReadOnlyList<TradeListItem> trades)
        {
            IWorksheet sheet = headerRange.Worksheet;

            // Data starts at ER_DATA when it resolves on this worksheet, else
            // directly below ER_HEADER_ROW.
            IRange anchor = FindNamedRangeOnSheet(workbook, sheet, DataRangeName);
            if (anchor == null)
            {
                Log.Information("Post-simulation step '{Name}': no resolvable {Data} on '{Sheet}'; using the row below {Header}.",
                    DisplayName, DataRangeName, sheet.Name, HeaderRowName);
                // The fallback anchor is one row high and as wide as the header range.
                anchor = sheet.Range[headerRange.Row + 1, headerRange.Column,
                    headerRange.Row + 1, headerRange.Column + headerRange.ColumnCount - 1];
            }

            // Header-label -> column index, read from the header row itself, so
            // columns can be written in any order/position on the template.
            var headerColumns = BuildHeaderColumnLookup(headerRange);

            // Resolve each written field's destination column ONCE, outside the
            // data-row loop below.
            var columns = new List<KeyValuePair<TradeListField, int>>();
            foreach (var field in TradeListFieldMap.WrittenFields)
            {
                // Fields whose label is absent from this sheet's header are not written on it, and
                // template columns with no matching field are left alone.
                if (headerColumns.TryGetValue(Normalize(field.HeaderLabel), out int col))
                    columns.Add(new KeyValuePair<TradeListField, int>(field, col));
            }

            // Block: the anchor's columns x one row per trade (1 row if there
            // are no trades, so one blank row still gets the formats).
            int firstRow = anchor.Row;
            int firstCol = anchor.Column;
            int nCols = anchor.ColumnCount;
            // At least one row, so an empty run still leaves a formatted blank row. For example, 0
            // trades gives 1 row and 25 trades gives rows firstRow through firstRow+24.
            int nRows = Math.Max(trades.Count, 1);
            var block = sheet.Range[firstRow, firstCol, firstRow + nRows - 1, firstCol + nCols - 1];

            // Formats travel via FillDown, never a manual column walk.
            if (block.RowCount > 1)
                block.FillDown();

            // Raw value access avoids formatting and parsing work when writing per cell.
            var values = (IValues)sheet;

            if (trades.Count == 0)
            {
                // No trades: clear whatever values the block still holds.
                ExcelReportsHelper.ClearValues(block);
            }
            else
            {
                for (int tradeIdx = 0; tradeIdx < trades.Count; tradeIdx++)
                {
                    var item = trades[tradeIdx];
                    int rowIdx = firstRow + tradeIdx;
                    foreach (var column in columns)
                        WriteCell(values, workbook, rowIdx, column.Value, column.Key.CellType, column.Key.Getter(item));
                }
            }

            // Keep the data anchor valid (it now spans the filled rows).
            try
            {
                // Re-pointing ER_DATA at the filled block lets formulas and later runs see the new
                // extent.
                RedefineNameOnSheet(workbook, sheet, DataRangeName, block);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Post-simulation step '{Name}': could not redefine {Data} on '{Sheet}'; the sheet was still populated.",
                    DisplayName, DataRangeName, sheet.Name);
            }
        }

        private static string Normalize(string s) => (s ?? string.Empty).Trim();

        /// <summary>
        /// First-seen column index for each header label in the header row.
        /// </summary>
        private static Dictionary<string, int> BuildHeaderColumnLookup(IRange headerRange)
        {
            var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            IWorksheet headerWs = headerRange.Worksheet;
            int firstRow = headerRange.Row;
            int firstCol = headerRange.Column;
            int nCols = headerRange.ColumnCount;
            for (int c = 0; c < nCols; c++)
            {
                int col = firstCol + c;
                string label = Normalize(headerWs.Cells[firstRow, col].Value?.ToString());
                if (label.Length == 0) continue;
                if (!dict.ContainsKey(label)) dict[label] = col;
            }
            return dict;
        }

        /// <summary>
        /// Type-driven write. DateTime goes through DateTimeToNumber so date
        /// cells receive the workbook's serial number.
        /// </summary>
        private static void WriteCell(IValues values, IWorkbook workbook, int row, int col, TradeListCellType type, object value)
        {
            switch (type)
            {
                case TradeListCellType.Date:
                    // DateTime values are stored as the workbook's serial number, so they show as
                    // dates only when the column is formatted as a date.
                    SetNumberOrError(values, row, col, workbook.DateTimeToNumber(Convert.ToDateTime(value)));
                    break;
                case TradeListCellType.Number:
                    SetNumberOrError(values, row, col, Convert.ToDouble(value));
                    break;
                default:
                    values.SetText(row, col, value?.ToString() ?? String.Empty);
                    break;
            }
        }

        /// <summary>
        /// IsValidNumber guard + error-cell fallback: NaN/Infinity never reach SetNumber.
        /// </summary>
        private static void SetNumberOrError(IValues values, int row, int col, double num)
        {
            // NaN or infinite values become a #NUM! error cell rather than being passed to
            // SetNumber.
            if (values.IsValidNumber(num))
                values.SetNumber(row, col, num);
            else
                values.SetError(row, col, ValueError.Num);
        }

        /// <summary>
        /// Every ER_HEADER_ROW named range (workbook- or worksheet-scoped) that
        /// resolves to a cell range, at most one per worksheet.
        /// </summary>
        private static List<IRange> FindAllHeaderTargets(IWorkbook workbook)
        {
            var result = new List<IRange>();
            var seenSheets = new HashSet<IWorksheet>();

            // Workbook-scoped names are checked before sheet-scoped ones, so on a sheet that has
            // both, the workbook-scoped name's range is the one used.
            foreach (IName iname in workbook.Names)
                TryAddHeaderTarget(iname, result, seenSheets);
            foreach (IWorksheet sheet in workbook.Worksheets)
                foreach (IName iname in sheet.Names)
                    TryAddHeaderTarget(iname, result, seenSheets);

            return result;
        }

        private static void TryAddHeaderTarget(IName iname, List<IRange> result, HashSet<IWorksheet> seen)
        {
            if (iname == null || !NameMatches(iname.Name, HeaderRowName)) return;
            IRange rng;
            // A name that does not refer to a range, such as a formula-based name, throws here and
            // is skipped.
            try { rng = iname.RefersToRange; }
            catch { return; }
            if (rng == null || rng.Worksheet == null) return;
            // Only the first header per worksheet is kept, so each sheet receives exactly one copy
            // of the trades.
            if (seen.Add(rng.Worksheet)) result.Add(rng);
        }

        private static IRange FindNamedRangeOnSheet(IWorkbook workbook, IWorksheet sheet, string name)
        {
            var fromSheet = ResolveOnSheet(sheet.Names, name, sheet);
            if (fromSheet != null) return fromSheet;
            return ResolveOnSheet(workbook.Names, name, sheet);
        }

        private static IRange ResolveOnSheet(INames names, string name, IWorksheet sheet)
        {
            foreach (IName n in names)
            {
                if (!NameMatches(n.Name, name)) continue;
                try
                {
                    var rng = n.RefersToRange;
                    if (rng != null && rng.Worksheet == sheet) return rng;
                }
                catch { /* formula-based (computed) name or otherwise non-range reference */ }
            }
            return null;
        }

        /// <summary>
        /// Redefinition: the worksheet-scoped name on this sheet first, else the
        /// workbook-scoped one pointing at this sheet, else added at worksheet scope.
        /// </summary>
        private static void RedefineNameOnSheet(IWorkbook workbook, IWorksheet sheet, string name, IRange range)
        {
            // The address is absolute and includes the sheet, so the name keeps pointing at this
            // sheet whatever its scope.
            string refersTo = "=" + range.GetAddress(
                true, true, ReferenceStyle.A1, true, null);

            if (RedefineOnSheet(sheet.Names, name, sheet, refersTo)) return;
            if (RedefineOnSheet(workbook.Names, name, sheet, refersTo)) return;

            // Adding the name at sheet scope leaves any workbook-scoped ER_DATA that points at
            // other sheets untouched.
            sheet.Names.Add(name, refersTo);
        }

        private static bool RedefineOnSheet(INames names, string name, IWorksheet sheet, string refersTo)
        {
            foreach (IName n in names)
            {
                if (!NameMatches(n.Name, name)) continue;
                try
                {
                    var rng = n.RefersToRange;
                    if (rng != null && rng.Worksheet == sheet)
                    {
                        n.RefersTo = refersTo;
                        return true;
                    }
                }
                catch { /* formula-based name */ }
            }
            return false;
        }

        /// <summary>Sheet-scoped names carry a "Sheet1!NAME" prefix.</summary>
        private static bool NameMatches(string definedName, string bareName)
        {
            if (String.IsNullOrEmpty(definedName)) return false;
            // The last '!' is used so a sheet name that itself contains '!' still splits
            // correctly.
            int bang = definedName.LastIndexOf('!');
            string core = bang >= 0 ? definedName.Substring(bang + 1) : definedName;
            return String.Compare(core, bareName, StringComparison.OrdinalIgnoreCase) == 0;
        }
    }
}
