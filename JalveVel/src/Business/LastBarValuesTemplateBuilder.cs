using JalveVel.Core;
using JalveVel.Reports;
using SpreadsheetGear;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalveVel.Business
{
    /// <summary>
    /// Builds an Excel workbook from AI-generated text that follows the Starter Last Bar Template format.
    /// 
    /// Takes the same text format as CertifiedTemplateBuilder but generates
    /// output compatible with the LastBarValues report:
    ///   - A TSScripts worksheet holding the scripts
    ///   - A Values worksheet with header columns, formulas, and named ranges
    ///   - ER_DATA named range that LastBarValues can read
    ///   - A chart layout on the Chart Layouts worksheet
    /// </summary>
    internal static class LastBarValuesTemplateBuilder
    {
        // Section markers
        private static readonly Regex ScriptStartRegex = new Regex(
            @"^---SCRIPT\s+(\S+)\s*---\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex ScriptEndRegex = new Regex(
            @"^---END---\s*$", RegexOptions.IgnoreCase);

        // A line that assigns an explicit 1/0 flag/signal (e.g. "Signal: IF(..., 1, 0)").
        private static readonly Regex FlagAssignmentRegex = new Regex(
            @"^(\w+)\s*:\s*IF\s*\(.*,\s*1\s*,\s*0\s*\)", RegexOptions.IgnoreCase);
        // Same shape, but also matches a PRIVATE variable (":=" instead of ":").
        private static readonly Regex FlagVarAssignmentRegex = new Regex(
            @"^(\w+)\s*:=?\s*IF\s*\(.*,\s*1\s*,\s*0\s*\)", RegexOptions.IgnoreCase);
        // RHS that cannot be a price overlay: bar counting, crossings, sums or comparisons.
        private static readonly Regex NonOverlayRhsRegex = new Regex(
            @"\bBARSSINCE\b|\bCROSS\w*\s*\(|\bSUM\s*\(|[<>]=?|==", RegexOptions.IgnoreCase);
        private static readonly Regex IdentifierTokenRegex = new Regex(@"[A-Za-z_]\w*");

        // Indicators drawn over the price bars
        private static readonly HashSet<string> OverlayIndicators = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "MA", "EMA", "SMA", "WMA", "HULLMA", "BB", "SAR", "PSAR"
        };

        // Indicators drawn in their own sub-area
        private static readonly HashSet<string> SubAreaIndicators = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "RSI", "MACD", "SlowSTO", "FastSTO", "FullSTO", "ATR", "ADX", "DMI", "CCI", "MFI", "OBV", "ROC", "TRIX", "WR", "VOL", "VZO", "PZO"
        };

        private static readonly HashSet<string> PriceSeriesNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "C", "O", "H", "L", "V", "Close", "Open", "High", "Low", "Volume"
        };

        private static readonly HashSet<string> VolumeSeriesNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "V", "Volume"
        };

        // Output names containing any of these are not overlaid on the price chart
        private static readonly string[] NonOverlayNameKeywords =
        {
            "Pct", "Percent", "Ratio", "Spread", "Diff", "Delta", "Rel", "Count", "Bars", "Hist", "Score", "Rank", "Slope"
        };

        private static readonly Regex IndicatorCallRegex = new Regex(
            @"\b(SlowSTO|FastSTO|FullSTO|HULLMA|MACD|PSAR|TRIX|ADX|ATR|CCI|DMI|EMA|MFI|OBV|PZO|ROC|SAR|SMA|VOL|VZO|WMA|RSI|WR|BB|MA)\s*\(([^)]*)\)", RegexOptions.IgnoreCase);
        private static readonly Regex ParamLineRegex = new Regex(
            @"^#PARAM\s+(\w+)\s*,\s*([^,]+)", RegexOptions.IgnoreCase);
        private static readonly Regex PrivateVarAssignmentRegex = new Regex(
            @"^\s*(\w+)\s*:=", RegexOptions.Multiline);
        // A public output that is nothing but a single indicator call
        private static readonly Regex PureIndicatorAssignmentRegex = new Regex(
            @"^\w+\s*:(?!=)\s*(SlowSTO|FastSTO|FullSTO|HULLMA|MACD|PSAR|TRIX|ADX|ATR|CCI|DMI|EMA|MFI|OBV|PZO|ROC|SAR|SMA|VOL|VZO|WMA|RSI|WR|BB|MA)\s*\([^)]*\)\s*;?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex PublicVarRegex = new Regex(
            @"^\s*(\w+)\s*:(?!=)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        private static readonly Regex LRCallRegex = new Regex(
            @"\b(LR|LRL|SLOPELR|LRCWSD)\s*\(([^)]*)\)", RegexOptions.IgnoreCase);

        private enum ParseSection
        {
            None,
            Prompt,
            Template,
            Scripts,
            Columns,
            ChartLayout,
            Explanation
        }

        /// <summary>
        /// Parsed representation of the AI-generated text.
        /// </summary>
        public class ParsedTemplate
        {
            public string Name { get; set; } = "AI Template";
            public string Description { get; set; } = "";
            public int MaxLookback { get; set; } = 252;

            /// <summary>Script name → script text</summary>
            public List<(string name, string script)> Scripts { get; set; } = new();

            /// <summary>Column specifications: scriptName | outputName | header</summary>
            public List<(string scriptName, string outputName, string header)> Columns { get; set; } = new();

            public string Explanation { get; set; } = "";
            public string Prompt { get; set; } = "";

            // Chart layout (from ===CHARTLAYOUT=== section: explicit AI channel choices)
            public List<string> ChartOverlays { get; set; } = new();  // MAIN overlay area items
            public List<string> ChartSubAreas { get; set; } = new();  // one entry per sub-area
        }

        /// <summary>The parts of the starter template's Values sheet that the builder uses.</summary>
        private class ValuesSheetLayout
        {
            public int RowERFO;      // Output name row (hidden, holds the output expressions)
            public int RowERF;       // Hidden row (script names)
            public int RowHeader;    // Visible header row
            public int RowDataStart; // First data row
            public int RowTitle;     // Template title row

            public int ColDescription; // Column B: "DESCRIPTION"
            public int ColSymbol;      // Column A: Symbol
            public int FirstFormulaCol;
        }

        /// <summary>
        /// Builds an Excel workbook from AI-generated text.
        /// </summary>
        /// <param name="aiOutput">The AI-generated text in the Starter Last Bar Template format.</param>
        /// <param name="nameOverride">Optional name to use instead of the one in the AI output.</param>
        /// <returns>The built workbook and the template name.</returns>
        public static (IWorkbook workbook, string name) CreateFromAIOutput(string aiOutput, string? nameOverride = null)
        {
            if (string.IsNullOrWhiteSpace(aiOutput))
            {
                throw new ArgumentException("AI output text is empty");
            }

            var parsed = ParseAIOutput(aiOutput);
            if (!string.IsNullOrWhiteSpace(nameOverride))
            {
                parsed.Name = nameOverride;
            }

            if (parsed.Columns.Count == 0)
            {
                throw new ArgumentException("No columns defined in template. The ===COLUMNS=== section is required.");
            }

            // Build the workbook from the same master template LastBarValues uses.
            var starterLastBarPath = JalveVel.Core.PathResolver.SystemTemplateStarterLastBar;
            if (!File.Exists(starterLastBarPath))
            {
                throw new FileNotFoundException("The StarterLastBarTemplate.xlsx was not found. Please ensure it exists in the System templates folder.", starterLastBarPath);
            }

            var workbook = Factory.GetWorkbook(starterLastBarPath);
            var parametersWorksheet = workbook.ActiveWorksheet;

            // We just loaded this workbook from the read-only master; the empty path stops a normal Save
            // in the GUI from committing generated (AI) edits back to the master file.
            workbook.FullName = string.Empty;

            // Customize the Values sheet: columns, formulas, and named ranges (ER_DATA).
            var valuesWorksheet = workbook.Worksheets["Values"];
            var layout = discoverLayout(valuesWorksheet);
            customizeValuesWorksheet(valuesWorksheet, layout, parsed);

            // Name + lookback
            customizeParametersWorksheet(workbook, parsed);

            // Template description and AI prompt on the "Template Info" worksheet
            customizeTemplateInfoWorksheet(workbook.Worksheets["Template Info"], parsed);

            // TSScripts worksheet
            if (parsed.Scripts.Count > 0)
            {
                var tsScriptsWrapper = TSScriptsWorksheetWrapper.CreateScriptsWorksheet(workbook);
                tsScriptsWrapper.WriteScripts(parsed.Scripts);
            }

            // Chart layout: use explicit AI selection or derive from the script outputs
            var layout2 = parsed.ChartOverlays.Count > 0 || parsed.ChartSubAreas.Count > 0
                ? buildExplicitChartLayout(parsed)
                : extractChartLayout(parsed);
            if (layout2 != null)
            {
                customizeChartLayoutsWorksheet(workbook, layout2.Value.areaScripts, layout2.Value.areaSizes);
            }

            // Ensure Formats worksheet is visible (runtime requires it)
            foreach (IWorksheet ws in workbook.Worksheets)
            {
                if (string.Equals(ws.Name, "Formats", StringComparison.OrdinalIgnoreCase))
                {
                    ws.Visible = SheetVisibility.Visible;
                    break;
                }
            }

            // Leave the workbook on the parameters sheet
            parametersWorksheet.Select();

            return (workbook, parsed.Name);
        }

        #region Values worksheet layout discovery

        /// <summary>
        /// Locates the rows and columns of the starter template's Values sheet by their labels,
        /// so the builder does not hard-code fragile row constants.
        /// </summary>
        private static ValuesSheetLayout discoverLayout(IWorksheet ws)
        {
            var layout = new ValuesSheetLayout();
            // UsedRange starts at its own first row and column, so adding its origin to its size
            // gives an exclusive upper bound measured from row 0 and column 0. This lets the scans
            // below begin at zero even when the used range starts lower down.
            int rows = ws.UsedRange.Row + ws.UsedRange.RowCount;
            int cols = ws.UsedRange.Column + ws.UsedRange.ColumnCount;

            layout.RowERFO = -1;
            for (int r = 0; r < rows; r++)
            {
                if (string.Equals(ws.Cells[r, 1].Text, "DESCRIPTION", StringComparison.OrdinalIgnoreCase))
                {
                    layout.RowERFO = r;
                    layout.ColDescription = 1;
                    break;
                }
            }
            if (layout.RowERFO < 0)
            {
                throw new ArgumentException("Could not find 'DESCRIPTION' in column B of the Values sheet in the starter template.");
            }
            // The script name row is assumed to sit directly above the DESCRIPTION row. If a
            // template inserts a row between them, script names land in the wrong row.
            layout.RowERF = layout.RowERFO - 1;

            layout.RowHeader = -1;
            for (int r = layout.RowERFO + 1; r < rows; r++)
            {
                if (string.Equals(ws.Cells[r, 0].Text, "Symbol", StringComparison.OrdinalIgnoreCase))
                {
                    layout.RowHeader = r;
                    layout.ColSymbol = 0;
                    break;
                }
            }
            if (layout.RowHeader < 0)
            {
                throw new ArgumentException("Could not find 'Symbol' header in column A of the Values sheet in the starter template.");
            }
            layout.RowDataStart = layout.RowHeader + 1;

            layout.RowTitle = 0;
            bool titleFound = false;
            // The title row is the first row above the script name row that has any value from
            // column F rightward. It stays 0 when no such cell exists.
            for (int r = 0; r < layout.RowERF && !titleFound; r++)
            {
                for (int c = 5; c < cols; c++)
                {
                    if (ws.Cells[r, c].Value != null)
                    {
                        layout.RowTitle = r;
                        titleFound = true;
                        break;
                    }
                }
            }

            // The first formula column follows the "V" marker in the output name row.
            layout.FirstFormulaCol = -1;
            for (int c = 0; c < cols; c++)
            {
                if (string.Equals(ws.Cells[layout.RowERFO, c].Text, "V", StringComparison.OrdinalIgnoreCase))
                {
                    layout.FirstFormulaCol = c + 1;
                    break;
                }
            }
            if (layout.FirstFormulaCol < 0)
            {
                // Column F (index 5) is used when no "V" marker is found in the output name row,
                // which matches the column the title scan starts from.
                layout.FirstFormulaCol = 5;
            }

            return layout;
        }

        #endregion

        #region Customize the Values worksheet

        private static void customizeValuesWorksheet(IWorksheet ws, ValuesSheetLayout layout, ParsedTemplate parsed)
        {
            int firstCol = layout.FirstFormulaCol;
            // Output columns are contiguous from the first formula column, one per column entry.
            // For example, with a first column of 5 and 3 entries, the columns are 5, 6 and 7, and
            // the last column is 7.
            int lastCol = firstCol + parsed.Columns.Count - 1;

            // Read the per-output-type format lookup from the Formats sheet (before anything is cleared).
            var formats = readFormatsWorksheet(ws.Workbook);

            // Which outputs are 1/0 flag indicators (drives flag detection in the formats).
            var flagVariables = detectFlagVariables(parsed.Scripts);

            // Last column to clear: the end of the used range or the new last column, whichever is further right.
            int oldLastCol = Math.Max(ws.UsedRange.Column + ws.UsedRange.ColumnCount - 1, lastCol);

            // Clear old formulas/headers/data in the column region being reused.
            // (Leave ER_DATA; it is redefined at the end.)
            if (oldLastCol >= firstCol)
            {
                // These are the script name row and the output name row. Only the reused column
                // span is cleared, so the key columns to the left keep their content.
                foreach (int row in new[] { layout.RowERF, layout.RowERFO })
                {
                    ws.Cells[row, firstCol, row, oldLastCol].Clear();
                }
                ws.Cells[layout.RowHeader, firstCol, layout.RowHeader, oldLastCol].Clear();
                ws.Cells[layout.RowDataStart, firstCol, layout.RowDataStart, oldLastCol].Clear();
            }

            // Copy the header-cell formats from the column to the left to all new columns
            var leftOfFirst = ws.Cells[layout.RowHeader, firstCol - 1];
            for (int c = firstCol; c <= lastCol; c++)
            {
                leftOfFirst.Copy(ws.Cells[layout.RowHeader, c], PasteType.Formats, PasteOperation.None, false, false);
            }

            // Turn off any existing AutoFilter; it is reapplied to the header row at the end.
            if (ws.AutoFilter != null)
            {
                ws.AutoFilterMode = false;
            }
            // Grouping keeps the first appearance order of each script. Columns from one script
            // therefore end up side by side even if the COLUMNS section interleaves them.
            var groupedColumns = groupColumnsByScript(parsed.Columns);

            // ERF_1 covers the key columns of the output name row, left of the first formula column.
            addNamedRange(ws, "ERF_1", ws.Cells[layout.RowERFO, layout.ColDescription, layout.RowERFO, firstCol - 1]);

            int rangeIndex = 2;
            int formulaIndex = 1;
            int column = firstCol;

            foreach (var (scriptName, scriptOutputs) in groupedColumns)
            {
                // The script name is written once, in the first column of its group. Later columns
                // of the same group leave that row empty.
                ws.Cells[layout.RowERF, column].Value = scriptName;
                addNamedRange(ws, $"ERF_{rangeIndex}", ws.Cells[layout.RowERF, column]);
                rangeIndex++;

                foreach (var (outputLineName, header) in scriptOutputs)
                {
                    ws.Cells[layout.RowERFO, column].Value = outputLineName;

                    addNamedRange(ws, $"ERFO_{formulaIndex}", ws.Cells[layout.RowERFO, column]);
                    formulaIndex++;

                    ws.Cells[layout.RowHeader, column].Value = header;
                    // The placeholder 1 gives the data row a value, so the copied number format
                    // and ER_DATA cover a populated cell.
                    ws.Cells[layout.RowDataStart, column].Value = 1;

                    // Number format from the Formats sheet
                    applyColumnFormat(ws.Cells[layout.RowDataStart, column], outputLineName, header, formats, flagVariables);

                    // Set the column width
                    ws.Cells[0, column].EntireColumn.ColumnWidth = 14;

                    column++;
                }
            }

            // Hide the script name and output name rows
            ws.Cells[layout.RowERF, 0].EntireRow.Hidden = true;
            ws.Cells[layout.RowERFO, 0].EntireRow.Hidden = true;

            // Named ranges the LastBarValues engine needs
            addNamedRange(ws, "ER_SYMBOL_COL", ws.Cells[0, layout.ColSymbol].EntireColumn);
            // The date column is taken to be two columns right of the symbol column, column C in
            // the starter template.
            addNamedRange(ws, "ER_DATE_COL", ws.Cells[0, layout.ColSymbol + 2].EntireColumn);
            addNamedRange(ws, "ER_HEADER_ROW", ws.Cells[layout.RowHeader, 0].EntireRow);
            // ER_DATA spans from column A to the last new output column on the single first data
            // row.
            var erDataRange = ws.Cells[layout.RowDataStart, 0, layout.RowDataStart, lastCol];
            addNamedRange(ws, "ER_DATA", erDataRange);

            // The AutoFilter is reapplied only after all headers are written, so its range covers
            // every new column.
            ws.Cells[layout.RowHeader, 0, layout.RowHeader, lastCol].AutoFilter();
        }


        #endregion

        #region Customize the other worksheets

        private static void customizeParametersWorksheet(IWorkbook workbook, ParsedTemplate parsed)
        {
            // These names are expected in the starter workbook. An absent name makes this indexer
            // return nothing, and the assignment then fails.
            workbook.Names["ER_SETTING_NAME"].RefersToRange.Value = parsed.Name;
            workbook.Names["ER_SETTING_MAXLOOKBACK"].RefersToRange.Value = parsed.MaxLookback;
        }

        private static void customizeTemplateInfoWorksheet(IWorksheet ws, ParsedTemplate parsed)
        {
            // Template name: replace the generic label the starter template uses in column A.
            int rows = ws.UsedRange.Row + ws.UsedRange.RowCount;
            string oldLabel = "Starter Last Bar Template";
            bool renamed = false;
            for (int r = 0; r < rows; r++)
            {
                if (string.Equals(ws.Cells[r, 0].Text, oldLabel, StringComparison.OrdinalIgnoreCase))
                {
                    ws.Cells[r, 0].Value = parsed.Name;
                    renamed = true;
                    break;
                }
            }
            if (!renamed)
            {
                // Fallback: put the name in the first empty cell of column A
                for (int r = 0; r < rows + 2; r++)
                {
                    if (ws.Cells[r, 0].Value == null)
                    {
                        ws.Cells[r, 0].Value = parsed.Name;
                        break;
                    }
                }
            }

            // The explanation takes priority over the one-line description and gets an AI marker
            // appended. The description is used only when no explanation was parsed.
            string description = !string.IsNullOrEmpty(parsed.Explanation)
                ? parsed.Explanation + "...generated by AI"
                : parsed.Description;
            if (!string.IsNullOrEmpty(description))
            {
                var descName = ws.Names["ER_TEMPLATE_DESCRIPTION"];
                if (descName != null)
                {
                    descName.RefersToRange.Value = description;
                }
            }
            if (!string.IsNullOrEmpty(parsed.Prompt))
            {
                var promptName = ws.Names["ER_TEMPLATE_AI_PROMPT"];
                if (promptName != null)
                {
                    promptName.RefersToRange.Value = parsed.Prompt;
                }
            }
        }
        #endregion

        #region Chart layout

        /// <summary>
        /// Derives the chart layout from the scripts: indicator calls go to the main overlay area or to
        /// their own sub-areas, flag outputs share one sub-area, and price-like public outputs are overlaid.
        /// </summary>
        private static (string areaScripts, string areaSizes)? extractChartLayout(ParsedTemplate parsed)
        {
            var overlays = new List<string>();
            var subAreas = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Indicator calls
            foreach (var (scriptName, scriptText) in parsed.Scripts)
            {
                // Comments are stripped first, so indicator names inside "//" comments do not
                // create chart items.
                string code = stripLineComments(scriptText);

                var paramValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in code.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
                {
                    var pm = ParamLineRegex.Match(line.Trim());
                    if (pm.Success) paramValues[pm.Groups[1].Value] = pm.Groups[2].Value.Trim();
                }

                var privateVars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Match m in PrivateVarAssignmentRegex.Matches(code))
                {
                    privateVars.Add(m.Groups[1].Value);
                }

                foreach (var line in code.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
                {
                    // Private ":=" lines are skipped. Only indicators that feed public lines reach
                    // the chart, since private intermediates are not plotted.
                    if (PrivateVarAssignmentRegex.IsMatch(line)) continue;

                    foreach (Match call in IndicatorCallRegex.Matches(line))
                    {
                        string indicator = call.Groups[1].Value;
                        string[] args = call.Groups[2].Value.Split(',');
                        string firstArg = args.Length != 0 ? args[0].Trim() : "";
                        bool isVolumeAverage = OverlayIndicators.Contains(indicator) && VolumeSeriesNames.Contains(firstArg);
                        // An average of volume is charted only for MA, as a VOLMA sub-area. EMA,
                        // SMA and other averages of volume are dropped entirely.
                        if (isVolumeAverage && !indicator.Equals("MA", StringComparison.OrdinalIgnoreCase)) continue;

                        var resolvedArgs = new List<string>();
                        bool first = true;
                        bool usesPrivateVar = false;
                        foreach (var arg in args)
                        {
                            string param = arg.Trim();
                            if (string.IsNullOrEmpty(param)) continue;
                            // A leading price series argument is the implied source, not a period.
                            // It is left out, so for example MA(C,20) becomes MA(20).
                            if (first && PriceSeriesNames.Contains(param))
                            {
                                first = false;
                                continue;
                            }
                            first = false;
                            // Arguments that name a #PARAM are replaced by that parameter's value.
                            // For example, with "#PARAM Len, 50", MA(C,Len) becomes MA(50).
                            if (paramValues.TryGetValue(param, out var value))
                            {
                                resolvedArgs.Add(value);
                            }
                            else if (privateVars.Contains(param))
                            {
                                // An indicator computed on a private variable cannot be reproduced
                                // as a built-in chart item, so the whole call is dropped.
                                usesPrivateVar = true;
                                break;
                            }
                            else
                            {
                                resolvedArgs.Add(param);
                            }
                        }
                        if (usesPrivateVar) continue;

                        string baseName = isVolumeAverage ? "VOLMA" : indicator;
                        string item = resolvedArgs.Count > 0 ? baseName + "(" + string.Join(",", resolvedArgs) + ")" : baseName;
                        // The same item produced from several scripts or lines is added only once.
                        // The same set is reused later to dedupe the other kinds of items.
                        if (seen.Contains(item)) continue;
                        seen.Add(item);

                        if (isVolumeAverage)
                        {
                            subAreas.Add(item);
                        }
                        else if (OverlayIndicators.Contains(indicator))
                        {
                            overlays.Add(item);
                        }
                        else if (SubAreaIndicators.Contains(indicator))
                        {
                            subAreas.Add(item);
                        }
                    }
                }
            }

            // Flag outputs share one sub-area; flag variables (public or private) are remembered
            var flagItems = new List<string>();
            var flagVarNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (scriptName, scriptText) in parsed.Scripts)
            {
                foreach (var rawLine in scriptText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
                {
                    string line = rawLine.Trim();
                    var flagMatch = FlagAssignmentRegex.Match(line);
                    if (flagMatch.Success)
                    {
                        // Flag outputs are keyed as Template.script[output], so
                        // consolidateAreaItems can group them per script later.
                        flagItems.Add($"Template.{scriptName}[{flagMatch.Groups[1].Value}]");
                    }
                    var flagVarMatch = FlagVarAssignmentRegex.Match(line);
                    if (flagVarMatch.Success)
                    {
                        // This also matches ":=" lines, so private flags are remembered and any
                        // output derived from them is kept off the price overlay.
                        flagVarNames.Add(flagVarMatch.Groups[1].Value);
                    }
                }
            }

            // Price-like public outputs are overlaid on the main area
            foreach (var (scriptName, scriptText) in parsed.Scripts)
            {
                foreach (var rawLine in stripLineComments(scriptText).Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
                {
                    string line = rawLine.Trim();
                    var publicMatch = PublicVarRegex.Match(line);
                    // Flag lines and pure indicator calls are excluded here because they are
                    // already handled by the two passes above.
                    if (!publicMatch.Success || FlagAssignmentRegex.IsMatch(line) || PureIndicatorAssignmentRegex.IsMatch(line)) continue;

                    string outputName = publicMatch.Groups[1].Value;
                    if (NonOverlayNameKeywords.Any(k => outputName.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    if (SubAreaIndicators.Any(s => outputName.StartsWith(s, StringComparison.OrdinalIgnoreCase))) continue;

                    // The first colon also splits ":=" lines, but those never reach this point
                    // because PublicVarRegex requires ":" without "=".
                    int colon = line.IndexOf(':');
                    string rhs = colon >= 0 ? line.Substring(colon + 1) : line;
                    if (NonOverlayRhsRegex.IsMatch(rhs)) continue;
                    if (IdentifierTokenRegex.Matches(rhs).Cast<Match>().Any(t => flagVarNames.Contains(t.Value))) continue;

                    string item = $"Template.{scriptName}[{outputName}]";
                    if (!seen.Contains(item))
                    {
                        seen.Add(item);
                        overlays.Add(item);
                    }
                }
            }

            // Any Bollinger overlay, or any script that uses STDP, adds the AreaBB band shading.
            // Insert(0) puts it first in the MAIN area, and the check on seen stops it being added
            // twice.
            if ((overlays.Any(o => o.StartsWith("BB", StringComparison.OrdinalIgnoreCase))
                    || parsed.Scripts.Any(s => s.script.Contains("STDP", StringComparison.OrdinalIgnoreCase)))
                && !seen.Contains("AreaBB"))
            {
                overlays.Insert(0, "AreaBB");
                seen.Add("AreaBB");
            }

            if (!seen.Contains("MACD"))
            {
                // This is a plain substring test on the raw script, comments included. Any mention
                // of MACD adds a default MACD sub-area unless a MACD item already exists.
                if (parsed.Scripts.Any(s => s.script.Contains("MACD", StringComparison.OrdinalIgnoreCase)))
                {
                    subAreas.Add("MACD");
                    seen.Add("MACD");
                }
            }

            if (!seen.Contains("LRL_SDChannel"))
            {
                string? period = findLRPeriod(parsed);
                if (period != null)
                {
                    // A period of 20 gets the bare channel name, and any other period is written
                    // in parentheses. For example, a period of 50 gives LRL_SDChannel(50).
                    string channel = period == "20" ? "LRL_SDChannel" : "LRL_SDChannel(" + period + ")";
                    overlays.Insert(0, channel);
                    seen.Add("LRL_SDChannel");
                }
            }

            // Nothing chartable was found, so the caller leaves the Chart Layouts sheet untouched.
            if (overlays.Count == 0 && subAreas.Count == 0 && flagItems.Count == 0)
            {
                return null;
            }

            // A volume average replaces the plain volume sub-area
            if (subAreas.Any(s => s.StartsWith("VOLMA", StringComparison.OrdinalIgnoreCase)))
            {
                // Only an exact "VOL" is removed. A VOL item with arguments stays alongside the
                // VOLMA sub-area.
                subAreas.RemoveAll(s => s.Equals("VOL", StringComparison.OrdinalIgnoreCase));
            }

            var scriptPublicOutputs = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var (scriptName, scriptText) in parsed.Scripts)
            {
                var outputs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Match m in PublicVarRegex.Matches(stripLineComments(scriptText)))
                {
                    outputs.Add(m.Groups[1].Value);
                }
                scriptPublicOutputs["Template." + scriptName] = outputs;
            }

            // Area strings use ";" between areas and "#" between items within an area. MAIN always
            // comes first.
            string areaScripts = "MAIN";
            foreach (var item in consolidateAreaItems(overlays, scriptPublicOutputs))
            {
                areaScripts += "#" + item;
            }
            foreach (var subArea in subAreas)
            {
                areaScripts += ";" + subArea;
            }
            if (flagItems.Count > 0)
            {
                var consolidatedFlags = consolidateAreaItems(flagItems, scriptPublicOutputs);
                areaScripts += ";" + string.Join("#", consolidatedFlags);
            }

            // MAIN gets weight 3 and every sub-area weight 1, so the number of sizes must match
            // the number of ";"-separated areas. For example, two sub-areas plus flags give
            // "3;1;1;1".
            string areaSizes = "3";
            foreach (var _ in subAreas)
            {
                areaSizes += ";1";
            }
            if (flagItems.Count > 0)
            {
                areaSizes += ";1";
            }

            return (areaScripts, areaSizes);
        }

        /// <summary>Removes everything after "//" on each line.</summary>
        private static string stripLineComments(string source)
        {
            var lines = source.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            for (int i = 0; i < lines.Length; i++)
            {
                // Any "//" counts as a comment start, including one inside a quoted string.
                int commentStart = lines[i].IndexOf("//");
                if (commentStart >= 0)
                {
                    lines[i] = lines[i].Substring(0, commentStart);
                }
            }
            // Lines are rejoined with "\n" only, which is enough for the later splits that accept
            // any line ending.
            return string.Join("\n", lines);
        }

        /// <summary>Builds the Template/Chart Layouts area strings from the AI's ===CHARTLAYOUT=== selection.</summary>
        private static (string areaScripts, string areaSizes)? buildExplicitChartLayout(ParsedTemplate parsed)
        {
            if (parsed.ChartOverlays.Count == 0 && parsed.ChartSubAreas.Count == 0)
            {
                return null;
            }

            // Public line names per script, for ChartLayout{...} sub-selection.
            var scriptPublicOutputs = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var (scriptName, scriptText) in parsed.Scripts)
            {
                var outputs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Unlike the derived layout, comments are not stripped here. Output names inside
                // commented-out lines therefore count as public outputs.
                foreach (Match m in PublicVarRegex.Matches(scriptText))
                {
                    outputs.Add(m.Groups[1].Value);
                }
                scriptPublicOutputs["Template." + scriptName] = outputs;
            }

            string areaScripts = "MAIN";
            foreach (var item in consolidateAreaItems(parsed.ChartOverlays, scriptPublicOutputs))
            {
                areaScripts += "#" + item;
            }
            foreach (var subArea in parsed.ChartSubAreas)
            {
                var items = new List<string>();
                foreach (var part in subArea.Split('#'))
                {
                    var trimmed = part.Trim();
                    if (!string.IsNullOrEmpty(trimmed))
                    {
                        items.Add(trimmed);
                    }
                }

                var consolidated = consolidateAreaItems(items, scriptPublicOutputs);
                // A sub-area whose items all trim to empty adds no ";" segment, yet the size loop
                // still adds ";1" for it. In that case the sizes outnumber the areas.
                if (consolidated.Count > 0)
                {
                    areaScripts += ";" + string.Join("#", consolidated);
                }
            }

            string areaSizes = "3";
            foreach (var _ in parsed.ChartSubAreas)
            {
                areaSizes += ";1";
            }

            return (areaScripts, areaSizes);
        }

        /// <summary>
        /// Groups Script[output] items per script. Where outputs were chosen, the script is written
        /// with its remaining public outputs in braces; other items are kept as they are.
        /// </summary>
        private static List<string> consolidateAreaItems(IList<string> items, Dictionary<string, HashSet<string>> scriptPublicOutputs)
        {
            var byScript = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var ordered = new List<(string? item, string? script)>();
            foreach (var item in items)
            {
                int bracket = item.IndexOf('[');
                if (bracket >= 0 && scriptPublicOutputs.ContainsKey(item.Substring(0, bracket)))
                {
                    string script = item.Substring(0, bracket);
                    int endBracket = item.IndexOf(']', bracket);
                    // Empty brackets such as "Script[]" yield no output, so the whole script is
                    // kept without a brace list.
                    string? output = endBracket > bracket + 1 ? item.Substring(bracket + 1, endBracket - bracket - 1) : null;
                    if (!byScript.ContainsKey(script))
                    {
                        byScript[script] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // The position of a script is fixed by its first item. Later items for the
                        // same script only add outputs to that one entry.
                        ordered.Add((null, script));
                    }
                    if (!string.IsNullOrEmpty(output))
                    {
                        byScript[script].Add(output);
                    }
                }
                else
                {
                    ordered.Add((item, null));
                }
            }

            var result = new List<string>();
            foreach (var entry in ordered)
            {
                if (entry.item != null)
                {
                    result.Add(entry.item);
                    continue;
                }
                var chosen = byScript[entry.script!];
                // A brace list names the public outputs that were not chosen. When every output
                // was chosen, or the script's outputs are unknown, the bare script name is written
                // instead.
                if (scriptPublicOutputs.TryGetValue(entry.script!, out var all) && chosen.Count > 0)
                {
                    var remainder = new List<string>();
                    foreach (var output in all)
                    {
                        if (!chosen.Contains(output))
                        {
                            remainder.Add(output);
                        }
                    }
                    if (remainder.Count > 0)
                    {
                        // The remainder is sorted so the result does not depend on HashSet
                        // iteration order.
                        remainder.Sort(StringComparer.OrdinalIgnoreCase);
                        result.Add(entry.script + "{" + string.Join(",", remainder) + "}");
                    }
                    else
                    {
                        result.Add(entry.script!);
                    }
                }
                else
                {
                    result.Add(entry.script!);
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the period argument of a linear regression call, resolving #PARAM names.
        /// Returns null if it can't be determined.
        /// </summary>
        private static string? findLRPeriod(ParsedTemplate parsed)
        {
            foreach (var (scriptName, scriptText) in parsed.Scripts)
            {
                // Only the first LR-family call in each script is examined. The first script that
                // has a call and gives a resolvable period wins.
                var match = LRCallRegex.Match(scriptText);
                if (!match.Success) continue;

                var paramValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in scriptText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
                {
                    var pm = ParamLineRegex.Match(line.Trim());
                    if (pm.Success) paramValues[pm.Groups[1].Value] = pm.Groups[2].Value.Trim();
                }

                string[] args = match.Groups[2].Value.Split(',');
                bool first = true;
                foreach (var arg in args)
                {
                    string param = arg.Trim();
                    if (string.IsNullOrEmpty(param)) continue;
                    // The first argument must be C or Close. Any other source series gives no
                    // channel for this call, and the method returns null for it.
                    if (first) { first = false; if (param.Equals("C", StringComparison.OrdinalIgnoreCase) || param.Equals("Close", StringComparison.OrdinalIgnoreCase)) continue; else return null; }
                    if (paramValues.TryGetValue(param, out var value)) return value;
                    // A literal number is returned as written, parsed with the invariant culture
                    // so "20.5" reads the same in any locale.
                    if (double.TryParse(param, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _)) return param;
                    return null;
                }
            }
            return null;
        }

        /// <summary>Writes the area layout into the Chart Layouts data row (matched by header name).</summary>
        private static void customizeChartLayoutsWorksheet(IWorkbook workbook, string areaScripts, string areaSizes)
        {
            IWorksheet? ws = null;
            foreach (IWorksheet candidate in workbook.Worksheets)
            {
                if (string.Equals(candidate.Name, "Chart Layouts", StringComparison.OrdinalIgnoreCase))
                {
                    ws = candidate;
                    break;
                }
            }
            if (ws == null)
            {
                return;
            }

            var mapping = new ChartLayoutSettingsToExcelColumnMapping();
            mapping.MapColumns(ws);
            int headerRow = mapping.GetHeaderRowNum(ws);
            if (headerRow < 0)
            {
                return;
            }
            // The layout is written to the single row just below the header row. Columns that the
            // mapping could not find are skipped.
            int dataRow = headerRow + 1;

            if (mapping.RangeCol >= 0)
            {
                ws.Cells[dataRow, mapping.RangeCol].Value = "Values!ER_DATA";
            }
            if (mapping.AreaScriptsCol >= 0)
            {
                ws.Cells[dataRow, mapping.AreaScriptsCol].Value = areaScripts;
            }
            if (mapping.AreaSizesCol >= 0)
            {
                ws.Cells[dataRow, mapping.AreaSizesCol].Value = areaSizes;
            }
        }
        #endregion

        #region Grouping and named ranges

        private static List<(string scriptName, List<(string outputName, string header)> columns)> groupColumnsByScript(List<(string scriptName, string outputName, string header)> columns)
        {
            var groups = new List<(string scriptName, List<(string outputName, string header)> columns)>();

            foreach (var col in columns)
            {
                // The script name match ignores case, so "Template.A" and "template.a" share one
                // group and one ERF range.
                int existingIndex = groups.FindIndex(g => string.Equals(g.scriptName, col.scriptName, StringComparison.OrdinalIgnoreCase));
                if (existingIndex >= 0)
                {
                    groups[existingIndex].columns.Add((col.outputName, col.header));
                }
                else
                {
                    groups.Add((col.scriptName, new List<(string outputName, string header)> { (col.outputName, col.header) }));
                }
            }

            return groups;
        }

        /// <summary>Defines a sheet-scoped name (an existing name with the same base name is removed first).</summary>
        private static void addNamedRange(IWorksheet ws, string name, IRange range)
        {
            // Any same-named definition is removed at sheet level and at workbook level first, so
            // the new sheet-scoped name does not sit next to an older one with a different scope.
            removeNamedRange(ws.Names, name);
            removeNamedRange(ws.Workbook.Names, name);

            // Quote the sheet name so names containing spaces resolve.
            string qualified = "'" + ws.Name + "'!" + range.GetAddress(true, true, ReferenceStyle.A1, false, null);
            ws.Names.Add(name, "=" + qualified);
        }

        /// <summary>Deletes a defined name whose base name (after any sheet qualifier) matches.</summary>
        private static void removeNamedRange(INames names, string name)
        {
            // The loop walks backwards and deletes only the first match it finds, which at most
            // one matching name per collection.
            for (int i = names.Count - 1; i >= 0; i--)
            {
                string existing = names[i].Name;
                int bang = existing.IndexOf('!');
                string baseName = bang >= 0 ? existing.Substring(bang + 1) : existing;
                if (string.Equals(baseName, name, StringComparison.OrdinalIgnoreCase))
                {
                    names[i].Delete();
                    return;
                }
            }
        }

        #endregion

        #region Formats worksheet (per-column number formatting)

        /// <summary>
        /// Per-output-type format lookup read from the starter template's "Formats" sheet.
        /// Column A = data type (e.g. "price", "percent"), column B = output name,
        /// column C = the cell whose format is copied.
        /// </summary>
        private class FormatLookup
        {
            /// <summary>Format range keyed by the Formats column B name (an output/indicator line name).</summary>
            public Dictionary<string, IRange> ByColumnName { get; } = new Dictionary<string, IRange>(StringComparer.OrdinalIgnoreCase);

            /// <summary>Format range keyed by the Formats column A data type.</summary>
            public Dictionary<string, IRange> ByDataType { get; } = new Dictionary<string, IRange>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the pre-defined per-output-type formats from the starter template's Formats sheet
        /// (column A = data type, column B = output name, column C = the format cell).
        /// Returns empty lookups if the sheet is missing.
        /// </summary>
        private static FormatLookup readFormatsWorksheet(IWorkbook workbook)
        {
            var lookup = new FormatLookup();

            IWorksheet? formatsWs = null;
            foreach (IWorksheet ws in workbook.Worksheets)
            {
                if (string.Equals(ws.Name, "Formats", StringComparison.OrdinalIgnoreCase))
                {
                    formatsWs = ws;
                    break;
                }
            }
            if (formatsWs == null)
            {
                return lookup;
            }

            int rows = formatsWs.UsedRange.Row + formatsWs.UsedRange.RowCount;
            // Row 0 is the header row
            for (int r = 1; r < rows; r++)
            {
                // When a data type or name appears more than once, the later row replaces the
                // earlier one.
                string? dataType = formatsWs.Cells[r, 0].Text?.Trim();
                string? columnName = formatsWs.Cells[r, 1].Text?.Trim();
                IRange formatRange = formatsWs.Cells[r, 2];

                if (!string.IsNullOrEmpty(columnName))
                {
                    lookup.ByColumnName[columnName] = formatRange;
                }
                if (!string.IsNullOrEmpty(dataType))
                {
                    lookup.ByDataType[dataType] = formatRange;
                }
            }

            return lookup;
        }

        /// <summary>
        /// Detects the outputs that are 1/0 flag/signal indicators, by matching the AI's explicit
        /// "IF(...,1,0)" assignments in the scripts.
        /// </summary>
        private static HashSet<string> detectFlagVariables(List<(string name, string script)> scripts)
        {
            var flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var (name, script) in scripts)
            {
                foreach (var line in script.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
                {
                    var match = FlagAssignmentRegex.Match(line.Trim());
                    if (match.Success)
                    {
                        flags.Add(match.Groups[1].Value);
                    }
                }
            }

            return flags;
        }

        /// <summary>
        /// Infers the data type for an output column from the output line name and header text
        /// (keyword rules, flag detection first).
        /// Returns one of: percent, flag, price, number.
        /// </summary>
        private static string inferDataType(string outputLineName, string header, HashSet<string> flagVariables)
        {
            bool contains(string keyword)
            {
                return (!string.IsNullOrEmpty(outputLineName) && outputLineName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (!string.IsNullOrEmpty(header) && header.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            bool startsWith(string keyword)
            {
                return (!string.IsNullOrEmpty(outputLineName) && outputLineName.StartsWith(keyword, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrEmpty(header) && header.StartsWith(keyword, StringComparison.OrdinalIgnoreCase));
            }
            bool containsChar(char ch)
            {
                return (!string.IsNullOrEmpty(outputLineName) && outputLineName.IndexOf(ch) >= 0)
                    || (!string.IsNullOrEmpty(header) && header.IndexOf(ch) >= 0);
            }

            // Only explicit IF(...,1,0) public assignments are trusted before the keyword rules
            // are tried.
            if (!string.IsNullOrEmpty(outputLineName) && flagVariables.Contains(outputLineName))
            {
                return "flag";
            }
            // Percent wins over flag and price. For example, "AbovePct" is treated as percent.
            if (contains("Pct") || contains("Percent") || containsChar('%') || contains("Return"))
            {
                return "percent";
            }
            // Counting words veto the flag keywords. For example, "BarsAbove" is a number rather
            // than a flag.
            if (!contains("Bars") && !contains("Days") && !contains("Count") && !contains("Since")
                && (contains("Above") || contains("Below") || startsWith("Is") || contains("Flag") || contains("Filter") || contains("Signal")))
            {
                return "flag";
            }
            if (contains("Price") || contains("Entry") || contains("Exit") || contains("Stop"))
            {
                return "price";
            }
            return "number";
        }

        /// <summary>
        /// Applies the template number format for a column by copying the matching range from the
        /// Formats sheet (lookup order: column name, then header, then inferred data type).
        /// </summary>
        private static void applyColumnFormat(IRange dataCell, string outputLineName, string header, FormatLookup formats, HashSet<string> flagVariables)
        {
            IRange? source = null;

            if (!string.IsNullOrEmpty(outputLineName))
            {
                formats.ByColumnName.TryGetValue(outputLineName, out source);
            }

            // The header is tried only when it differs from the output name, to avoid a repeat
            // lookup.
            if (source == null && !string.IsNullOrEmpty(header) && !string.Equals(header, outputLineName, StringComparison.OrdinalIgnoreCase))
            {
                formats.ByColumnName.TryGetValue(header, out source);
            }

            if (source == null)
            {
                string dataType = inferDataType(outputLineName, header, flagVariables);
                formats.ByDataType.TryGetValue(dataType, out source);
            }

            if (source != null)
            {
                source.Copy(dataCell, PasteType.Formats, PasteOperation.None, false, false);
            }
        }

        #endregion

        #region Parse AI output text

        /// <summary>
        /// Parses the AI-generated text into a ParsedTemplate object.
        /// </summary>
        public static ParsedTemplate ParseAIOutput(string text)
        {
            var result = new ParsedTemplate();

            var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

            var currentSection = ParseSection.None;
            string? currentScriptName = null;
            var currentScriptLines = new List<string>();

            foreach (var rawLine in lines)
            {
                var trimmed = rawLine.Trim();

                // Check for section markers
                if (trimmed.StartsWith("===PROMPT===", StringComparison.OrdinalIgnoreCase))
                {
                    currentSection = ParseSection.Prompt;
                    continue;
                }
                if (trimmed.StartsWith("===TEMPLATE===", StringComparison.OrdinalIgnoreCase))
                {
                    currentSection = ParseSection.Template;
                    continue;
                }
                if (trimmed.StartsWith("===SCRIPTS===", StringComparison.OrdinalIgnoreCase))
                {
                    currentSection = ParseSection.Scripts;
                    continue;
                }
                if (trimmed.StartsWith("===COLUMNS===", StringComparison.OrdinalIgnoreCase))
                {
                    currentSection = ParseSection.Columns;
                    continue;
                }
                if (trimmed.StartsWith("===CHARTLAYOUT===", StringComparison.OrdinalIgnoreCase))
                {
                    currentSection = ParseSection.ChartLayout;
                    continue;
                }
                if (trimmed.StartsWith("===EXPLANATION===", StringComparison.OrdinalIgnoreCase))
                {
                    currentSection = ParseSection.Explanation;
                    continue;
                }
                // Unlike the other markers, which only need to start the line, this must be the
                // whole line. Lines that only begin with "===END===" are not taken as an end
                // marker.
                if (trimmed.Equals("===END===", StringComparison.OrdinalIgnoreCase))
                {
                    currentSection = ParseSection.None;
                    continue;
                }

                // Parse based on current section
                switch (currentSection)
                {
                    case ParseSection.Prompt:
                        if (!string.IsNullOrEmpty(trimmed))
                        {
                            if (result.Prompt.Length > 0) result.Prompt += " ";
                            result.Prompt += trimmed;
                        }
                        break;

                    case ParseSection.Template:
                        parseTemplateLine(trimmed, result);
                        break;

                    case ParseSection.Scripts:
                        // Check for script start
                        var startMatch = ScriptStartRegex.Match(trimmed);
                        if (startMatch.Success)
                        {
                            currentScriptName = startMatch.Groups[1].Value;
                            currentScriptLines.Clear();
                            // A new start marker throws away any lines gathered for a script that
                            // had no end marker.
                            continue;
                        }

                        // Check for script end
                        if (ScriptEndRegex.IsMatch(trimmed) && currentScriptName != null)
                        {
                            var scriptText = string.Join("\r\n", currentScriptLines);
                            result.Scripts.Add((currentScriptName, scriptText));
                            currentScriptName = null;
                            currentScriptLines.Clear();
                            continue;
                        }

                        // Accumulate script lines (preserve original whitespace)
                        if (currentScriptName != null)
                        {
                            // The untrimmed line is stored, so indentation inside scripts
                            // survives.
                            currentScriptLines.Add(rawLine);
                        }
                        break;

                    case ParseSection.Columns:
                        parseColumnLine(trimmed, result);
                        break;

                    case ParseSection.ChartLayout:
                        parseChartLayoutLine(trimmed, result);
                        break;

                    case ParseSection.Explanation:
                        if (!string.IsNullOrEmpty(trimmed))
                        {
                            if (result.Explanation.Length > 0) result.Explanation += " ";
                            result.Explanation += trimmed;
                        }
                        break;
                }
            }
            // This runs after all sections are read, because column and chart entries may refer to
            // scripts defined later in the text.
            canonicaliseEmbeddedRefs(result);
            return result;
        }

        /// <summary>
        /// Rewrites legacy references to the embedded scripts in the column and chart layout entries,
        /// and prefixes "Template." to column entries that name an embedded script without a qualifier.
        /// </summary>
        private static void canonicaliseEmbeddedRefs(ParsedTemplate parsed)
        {
            var scriptNames = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(parsed.Scripts, sc => sc.name));
            if (scriptNames.Count == 0) return;

            var scriptNameSet = new HashSet<string>(scriptNames, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < parsed.Columns.Count; i++)
            {
                var col = parsed.Columns[i];
                string expr = EmbeddedScriptCompiler.RewriteLegacyReferences(col.scriptName, scriptNames) ?? "";
                // Only unqualified entries are prefixed. An entry that already has a dot, such as
                // Template.X, is left as it is.
                if (!expr.Contains('.'))
                {
                    // The base name ends before the first "[", "(" or "{". For example,
                    // "Trend[Sig]" gives "Trend", which becomes "Template.Trend[Sig]" when Trend
                    // is an embedded script.
                    string baseName = expr.Split('[', '(', '{')[0].Trim();
                    if (scriptNameSet.Contains(baseName)) expr = "Template." + expr.Trim();
                }
                parsed.Columns[i] = (expr, col.outputName, col.header);
            }
            for (int i = 0; i < parsed.ChartOverlays.Count; i++)
            {
                parsed.ChartOverlays[i] = EmbeddedScriptCompiler.RewriteLegacyReferences(parsed.ChartOverlays[i], scriptNames);
            }
            for (int i = 0; i < parsed.ChartSubAreas.Count; i++)
            {
                parsed.ChartSubAreas[i] = EmbeddedScriptCompiler.RewriteLegacyReferences(parsed.ChartSubAreas[i], scriptNames);
            }
        }

        private static void parseTemplateLine(string trimmed, ParsedTemplate result)
        {
            if (string.IsNullOrEmpty(trimmed)) return;

            if (trimmed.StartsWith("Name:", StringComparison.OrdinalIgnoreCase))
            {
                // The offsets 5 and 12 are the lengths of "Name:" and of "Description:" and
                // "MaxLookback:".
                result.Name = trimmed.Substring(5).Trim();
                return;
            }

            if (trimmed.StartsWith("Description:", StringComparison.OrdinalIgnoreCase))
            {
                result.Description = trimmed.Substring(12).Trim();
                return;
            }

            if (trimmed.StartsWith("MaxLookback:", StringComparison.OrdinalIgnoreCase))
            {
                // A non-numeric lookback keeps the default of 252.
                if (int.TryParse(trimmed.Substring(12).Trim(), out int lookback))
                {
                    result.MaxLookback = lookback;
                }
                return;
            }
        }

        /// <summary>
        /// Parses a chart layout directive line.
        /// Format:  OVERLAY: &lt;area item&gt;          (added to the main overlay area)
        ///          SUB: &lt;area item&gt;             (one per sub-area)
        /// Area items are chart layout items, e.g. MESA, MESA[TrendLine],
        /// Template.Script{ResultA,ResultB}, Volume[Pos] - separated by '#' within a sub-area.
        /// </summary>
        private static void parseChartLayoutLine(string trimmed, ParsedTemplate result)
        {
            if (string.IsNullOrEmpty(trimmed)) return;

            if (trimmed.StartsWith("OVERLAY:", StringComparison.OrdinalIgnoreCase))
            {
                var item = trimmed.Substring(8).Trim();
                if (!string.IsNullOrEmpty(item))
                {
                    result.ChartOverlays.Add(item);
                }
                return;
            }

            if (trimmed.StartsWith("SUB:", StringComparison.OrdinalIgnoreCase))
            {
                var item = trimmed.Substring(4).Trim();
                if (!string.IsNullOrEmpty(item))
                {
                    result.ChartSubAreas.Add(item);
                }
            }
        }

        private static void parseColumnLine(string trimmed, ParsedTemplate result)
        {
            if (string.IsNullOrEmpty(trimmed)) return;

            // Format: scriptName | outputName | header
            var parts = trimmed.Split('|');

            // Pipes after the third field are dropped. Lines with a single field are ignored.
            if (parts.Length >= 3)
            {
                result.Columns.Add((
                    parts[0].Trim(),
                    parts[1].Trim(),
                    parts[2].Trim()));
                return;
            }
            if (parts.Length == 2)
            {
                // Default: the output name is also the header
                result.Columns.Add((parts[0].Trim(), parts[1].Trim(), parts[1].Trim()));
                return;
            }
        }

        #endregion
    }
}
