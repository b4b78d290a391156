using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JalveVel.Excel;
using SpreadsheetGear;

namespace JalveVel.Reports
{
    /// <summary>
    /// Wrapper class for accessing and managing scripts stored in an Excel worksheet.
    /// Scripts are stored as names and source code in a special sheet named 'Scripts'.
    /// </summary>
    internal class TSScriptsWorksheetWrapper
    {
        private const string WorksheetName = "Scripts";
        private const int ColScriptName = 0;
        private const int ColScriptSource = 1;
        private const int HeaderRow = 0;
        private const int FirstDataRow = 1;

        private readonly IWorksheet worksheet;

        // Validation and Type Enforcement
        private static readonly Regex ValidScriptNameRegex = new Regex(@"^[a-zA-Z][a-zA-Z0-9_]*$");

        internal TSScriptsWorksheetWrapper(IWorksheet worksheet)
        {
            this.worksheet = worksheet;
        }
        
        /// <summary>
        /// Reads all scripts from the Scripts worksheet, performing type enforcement and validation.
        /// </summary>
        internal List<(string Name, string Source)> GetScripts()
        {
            List<(string Name, string Source)> scripts = new List<(string Name, string Source)>();
            if (worksheet == null)
                return scripts;

            // Determine the last used row.
            int lastRow = worksheet.UsedRange.Row + worksheet.UsedRange.RowCount - 1;

            // Row 0 holds the headers and is never read as a script.
            for (int r = FirstDataRow; r <= lastRow; r++)
            {
                // Read the raw cell values as strings for reliable initial check
                string namePart = worksheet.Cells[r, ColScriptName].Text?.Trim();
                // The source is read from the raw value rather than the displayed text, so long or
                // formatted cells are not cut short.
                string sourcePart = worksheet.Cells[r, ColScriptSource].Value?.ToString()?.Trim();

                // Check 1: Skip if either cell is empty or null
                if (string.IsNullOrEmpty(namePart) || string.IsNullOrEmpty(sourcePart))
                {
                    continue;
                }

                // Check 2: Enforce Script Name format via RegEx
                if (!ValidScriptNameRegex.IsMatch(namePart))
                {
                    // Log a warning instead of throwing an exception.
                    Serilog.Log.Warning("Skipping embedded script with invalid name: {Name}", namePart);
                    continue;
                }

                // Check 3: Source code does not have a specific regex format.

                scripts.Add((namePart, sourcePart));
            }
            return scripts;
        }

        /// <summary>
        /// Writes a collection of scripts to the Scripts worksheet, storing only the string value 
        /// with newlines converted to "\n".
        /// </summary>
        internal void WriteScripts(List<(string Name, string Source)> scripts)
        {
            // A null or empty list leaves the existing scripts in place rather than clearing the
            // sheet.
            if (worksheet == null || scripts == null || scripts.Count == 0)
                return;

            int lastRow = worksheet.UsedRange.Row + worksheet.UsedRange.RowCount - 1;

            // Clear existing script cells
            if (lastRow >= FirstDataRow)
            {
                // Only the name and source columns of the old data rows are cleared; the header
                // row and other columns are left untouched.
                worksheet.Cells[FirstDataRow, ColScriptName, lastRow, ColScriptSource].Clear();
            }

            for (int i = 0; i < scripts.Count; i++)
            {
                int currentRow = FirstDataRow + i;

                // Set Script Name (String type in Excel)
                worksheet.Cells[currentRow, ColScriptName].Value = scripts[i].Name;

                // Join the source lines, with trailing whitespace trimmed, using "\n".
                string codeWithEnvNewlines = string.Join("\n",
                    scripts[i].Source.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)
                    .Select(line => line.TrimEnd()));

                // Set the source code cell to the code string.
                worksheet.Cells[currentRow, ColScriptSource].Value = codeWithEnvNewlines;
                worksheet.Cells[currentRow, ColScriptSource].WrapText = true; // Enable wrapping
            }
        }

        /// <summary>
        /// Retrieves the worksheet named 'Scripts' from the workbook.
        /// </summary>
        internal static IWorksheet TryGetScriptsWorksheet(IWorkbook workbook)
        {
            foreach (IWorksheet ws in workbook.Worksheets)
            {
                // The sheet name is matched case-insensitively, and the first match is returned.
                if (string.Equals(ws.Name, WorksheetName, StringComparison.OrdinalIgnoreCase))
                {
                    return ws;
                }
            }
            return null;
        }

        /// <summary>
        /// Creates a new 'Scripts' worksheet and sets up the header row.
        /// </summary>
        internal static TSScriptsWorksheetWrapper CreateScriptsWorksheet(IWorkbook workbook)
        {
            // Add the worksheet at the end of the workbook
            IWorksheet ws = workbook.Worksheets.Add();
            // Renaming can fail if a sheet named 'Scripts' already exists, so callers look for one
            // with TryGetScriptsWorksheet first.
            ws.Name = WorksheetName;

            // Set header row
            ws.Cells[HeaderRow, ColScriptName].Value = "ScriptName";
            ws.Cells[HeaderRow, ColScriptSource].Value = "ScriptSource";

            // Bold the header cells
            ws.Cells[HeaderRow, ColScriptName].Font.Bold = true;
            ws.Cells[HeaderRow, ColScriptSource].Font.Bold = true;

            // Formatting: Provide generous column width for the code
            ws.Cells[HeaderRow, ColScriptName].ColumnWidth = 25;
            ws.Cells[HeaderRow, ColScriptSource].ColumnWidth = 80;

            return new TSScriptsWorksheetWrapper(ws);
        }
    }
}
