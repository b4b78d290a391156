/*
 * Reads formula script text with line-based heuristics rather than a full parser. DetectEventTypes
 * looks for event keywords. SuggestName and GetOutputLineNames find "name:" output lines while
 * skipping comment and #PARAM lines. Parse builds a FormulaProgram by pulling #PARAM lines out as
 * parameters through ParseParamLine and keeping the rest as code. All three line-splitting methods
 * accept \r\n, \r or \n endings.
 */
using JalveVel.Controls.BarChart;
using JalveVel.Edge.Scripting;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace JalveVel.Business
{
    internal static class ScriptTextParser
    {
        /// <summary>
        /// Case-insensitive, and captures everything after #PARAM and at least one whitespace
        /// character; for example, "  #param Len, 14, 1, 200" captures "Len, 14, 1, 200".
        /// </summary>
        internal static readonly Regex ParamLineRegex = new("^\\s*#PARAM\\s+(.+)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Identifier rule: a letter, then letters, digits or underscores. "Len_2" passes, while
        /// "2Len" and "my len" fail.
        /// </summary>
        private static readonly Regex ValidNameRegex = new("^[a-zA-Z][a-zA-Z0-9_]*$");

        /// <summary>
        /// Matches an identifier at the start of a statement followed by a colon that is not part
        /// of ":=". So "Avg: x" yields Avg, but the assignment "x := 5" does not match. There is no
        /// end anchor, so the rest of the statement is ignored.
        /// </summary>
        private static readonly Regex OutputLineRegex = new("^\\s*([a-zA-Z][a-zA-Z0-9_]*)\\s*:(?!=)");

        /// <summary>
        /// Plain case-insensitive substring checks over the whole text, so a keyword inside a
        /// comment or inside a longer identifier also counts.
        /// </summary>
        public static (bool hasEntry, bool hasExit) DetectEventTypes(string scriptText)
        {
            if (string.IsNullOrWhiteSpace(scriptText))
            {
                return (false, false);
            }

            bool hasEntry = (scriptText.Contains("LongEntryEvent", StringComparison.OrdinalIgnoreCase)) || (scriptText.Contains("ShortEntryEvent", StringComparison.OrdinalIgnoreCase));
            bool hasExit = (scriptText.Contains("LongExitEvent", StringComparison.OrdinalIgnoreCase)) || (scriptText.Contains("ShortExitEvent", StringComparison.OrdinalIgnoreCase));

            return (hasEntry, hasExit);
        }

        /// <summary>
        /// Returns the first output-line name in the text, or PastedScript when none is found.
        /// </summary>
        public static string SuggestName(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "PastedScript";
            }

            string[] lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string line in lines)
            {
                string trimmed = line.Trim();

                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    continue;
                }

                // Comment lines starting with {, ' or //, and #PARAM lines, cannot name an output
                // line; for a brace comment spanning several lines, only its first line is skipped
                // here.
                if (trimmed.StartsWith("{") || trimmed.StartsWith("'") || trimmed.StartsWith("//")
                    || trimmed.StartsWith("#PARAM", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                int colonIndex = trimmed.IndexOf(':');

                // No colon, or a colon at position 0, gives no name, and a colon followed by "="
                // is an assignment. For example, "MyAvg: Avg(C,10)" returns MyAvg, while "x := 1"
                // is skipped.
                if (colonIndex <= 0)
                {
                    continue;
                }

                if (colonIndex + 1 < trimmed.Length && trimmed[colonIndex + 1] == '=')
                {
                    continue;
                }

                string candidate = trimmed.Substring(0, colonIndex).Trim();

                if (ValidNameRegex.IsMatch(candidate))
                {
                    return candidate;
                }
            }

            return "PastedScript";
        }

        public static List<string> GetOutputLineNames(string scriptText)
        {
            List<string> result = new();

            if (string.IsNullOrWhiteSpace(scriptText))
            {
                return result;
            }

            // Brace comments are blanked first; [^}] also matches newlines, so a comment spanning
            // several lines is removed whole before the split.
            string stripped = Regex.Replace(scriptText, @"\{[^}]*\}", " ");

            // The case-insensitive set keeps the first spelling and order: "Avg: a; avg: b" yields
            // only Avg.
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

            string[] lines = stripped.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

            foreach (string rawLine in lines)
            {
                string trimmed = rawLine.Trim();

                if (string.IsNullOrEmpty(trimmed))
                {
                    continue;
                }

                if (trimmed.StartsWith("'") || trimmed.StartsWith("//") || trimmed.StartsWith("#PARAM", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Several statements may share a line, separated by semicolons. Each is tested on
                // its own, and the regex's leading \s* absorbs the spaces after a semicolon.
                string[] statements = trimmed.Split(';');

                foreach (string stmt in statements)
                {
                    Match m = OutputLineRegex.Match(stmt);

                    if (!m.Success)
                    {
                        continue;
                    }

                    string name = m.Groups[1].Value;

                    if (seen.Add(name))
                    {
                        result.Add(name);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The given name fills both Name and FullName. With preserveLineNumbers, each #PARAM line
        /// becomes an empty line, so line N of Code is still line N of formulaText, and leading
        /// blank lines are kept.
        /// </summary>
        public static FormulaProgram Parse(string name, string formulaText, bool preserveLineNumbers = false)
        {
            FormulaProgram program = new();

            program.Name = name;
            program.FullName = name;
            program.Description = string.Empty;

            if (string.IsNullOrWhiteSpace(formulaText))
            {
                program.Code = string.Empty;
                return program;
            }

            List<string> outputLines = new();

            string[] lines = formulaText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

            foreach (string rawLine in lines)
            {
                Match paramMatch = ParamLineRegex.Match(rawLine);

                if (paramMatch.Success)
                {
                    Edge.Scripting.FormulaParam param = ParseParamLine(paramMatch.Groups[1].Value);

                    // A #PARAM line that ParseParamLine rejects is still left out of the code,
                    // without any error.
                    if (param != null)
                    {
                        program.AddParam(param);
                    }

                    if (preserveLineNumbers)
                    {
                        outputLines.Add(string.Empty);
                    }

                    continue;
                }

                outputLines.Add(rawLine);
            }

            // Leading blank lines are stripped unless the line numbers
            // must match the original text.
            if (!preserveLineNumbers)
            {
                while (outputLines.Count > 0 && string.IsNullOrWhiteSpace(outputLines[0]))
                {
                    outputLines.RemoveAt(0);
                }
            }

            // Lines are rejoined with \r\n, whatever endings the input used.
            program.Code = string.Join("\r\n", outputLines);

            return program;
        }

        internal static Edge.Scripting.FormulaParam ParseParamLine(string paramText)
        {
            // Field layout:
            //   [0] Name           — required, must match identifier regex
            //   [1] DefaultValue   — required
            //   [2] MinValue
            //   [3] MaxValue
            //   [4] DataType       — optional ("string"/"symbol"/"indicator"/
            //                        anything-else-numeric); unrecognized
            //                        keywords fall back to Double
            string[] fields = paramText.Split(',');

            // A name and a default are required: fewer than two comma fields, or a name that fails
            // the identifier rule, returns null. Because the text is split on commas, no field
            // value can itself contain a comma, and fields after the fifth are ignored.
            if (fields.Length < 2)
            {
                return null;
            }

            string paramName = fields[0].Trim();

            if (!ValidNameRegex.IsMatch(paramName))
            {
                return null;
            }

            string defaultValue = fields[1].Trim();

            string minValue = fields.Length > 2 ? fields[2].Trim() : string.Empty;
            string maxValue = fields.Length > 3 ? fields[3].Trim() : string.Empty;
            string dataTypeField = fields.Length > 4 ? fields[4].Trim() : string.Empty;

            Edge.Scripting.FormulaParamType dataType = Edge.Scripting.FormulaParamType.Double;

            // Anything that isn't one of the three reference-type keywords
            // maps to the Double default. Comparison is case-insensitive.
            if (!string.IsNullOrEmpty(dataTypeField))
            {
                if (string.Compare(dataTypeField, "string", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    dataType = Edge.Scripting.FormulaParamType.String;
                }
                else if (string.Compare(dataTypeField, "symbol", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    dataType = Edge.Scripting.FormulaParamType.Symbol;
                }
                else if (string.Compare(dataTypeField, "indicator", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    dataType = Edge.Scripting.FormulaParamType.Indicator;
                }
            }

            // Numeric params need a minimum and maximum; empty fields
            // fall back to defaults.
            if (dataType == Edge.Scripting.FormulaParamType.Double)
            {
                if (string.IsNullOrEmpty(minValue))
                {
                    minValue = "0";
                }

                if (string.IsNullOrEmpty(maxValue))
                {
                    maxValue = "10000";
                }
            }

            // For example, "Len, 14" gives a Double with min 0 and max 10000, while "Sym, ABC, , ,
            // symbol" gives a Symbol whose empty min and max are kept as they are.
            return new Edge.Scripting.FormulaParam(paramName, defaultValue, minValue, maxValue, string.Empty, dataType);
        }
    }
}
