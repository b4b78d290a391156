/*
 * Ties one output column to its parent formula and reads settings from the cell texts: the lookup
 * key, a "[REF:n]" bar offset and an AS_TEXT marker. When the output has no cell of its own, each
 * reading falls back to the parent formula's cell.
 */
using System;
using System.Text.RegularExpressions;
using SpreadsheetGear;
using JalveVel.Edge.Scripting;

namespace JalveVel.Edge {

	public class WSFormulaOutputDefinition {
        /// <summary>
        /// The greedy ".*" makes the last REF tag in the text the one that is captured. The tag
        /// value may be negative.
        /// </summary>
        private static Regex REFNumBarsExtractorRegex = new Regex(".*\\[REF:(-?[0-9]+)\\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public IRange Cell { get; set; }

        public WSFormulaDefinition FormulaDefinition { get;set; }

		/// <summary>
		/// With its own cell, the key is that cell's text with REF tags removed, so "Close[REF:-2]"
		/// gives "Close". Without one, the key is the text between the first '[' and the first ']'
		/// of the parent's text, so "Foo[Bar]" gives "Bar". When there are no brackets, both
		/// positions are -1 and the last item in the package is used.
		/// </summary>
		public FormulaData GetFormulaData() {
			FormulaData fd = new FormulaData();

			if (Cell is not null) {
				string key = Cell.Text;
				key = Regex.Replace(Cell.Text, "\\[REF:-?[0-9]+\\]", string.Empty);
				fd = FormulaDefinition.FormulaPackage[key];
			} else {
				string key = string.Empty;
				string cellText = Regex.Replace(FormulaDefinition.Cell.Text, "\\[REF:-?[0-9]+\\]", string.Empty);
				int start = cellText.IndexOf('[');
				int end = cellText.IndexOf(']');
				if (end > start) {
					key = cellText.Substring(start + 1, end - start - 1);
					fd = FormulaDefinition.FormulaPackage[key];
				} else {
					fd = FormulaDefinition.FormulaPackage[FormulaDefinition.FormulaPackage.Count - 1];
				}
			}

			return fd;
		}

		public int Column {
			get {
				if (Cell is null) {
					return FormulaDefinition.Cell.Column;
				}
				return Cell.Column;
			}
		}

        /// <summary>
        /// The two cases test differently. The parent's text only has to contain "[AS_TEXT]", but
        /// the output cell's text must be exactly "AS_TEXT", with case significant.
        /// </summary>
        public bool IsLastBarAsText() {
            bool ret = false;
            if (Cell is null) {
                ret = FormulaDefinition.Cell.Text.Contains("[AS_TEXT]");
            } else {
                ret = String.Compare(Cell.Text, "AS_TEXT") == 0;
            }
            return ret;
        }

        internal string GetLastBarAsText() {
            return FormulaDefinition.FormulaPackage.GetLastBarAsText();
        }

        internal string GetBarAsText(int barIndex) {
            return FormulaDefinition.FormulaPackage.GetBarAsText(barIndex);
        }

        /// <summary>
        /// The output cell's REF tag wins. Otherwise the parent's tag is used, so "X[REF:-3]" gives
        /// -3, and the result is 0 when neither has a tag.
        /// </summary>
        public int GetRefParamValue() {
            int numBarsToParse = 0;
            bool haveRefBars = false;
            if (Cell != null) {
                Match m = REFNumBarsExtractorRegex.Match(Cell.Text);
                if (m.Groups[0].Success) {
                    haveRefBars = true;
                    numBarsToParse = Convert.ToInt32(m.Groups[1].Value);
                }
            }

            if (!haveRefBars) {
                Match m = REFNumBarsExtractorRegex.Match(FormulaDefinition.Cell.Text);
                if (m.Groups[0].Success) {
                    numBarsToParse = Convert.ToInt32(m.Groups[1].Value);
                }
            }
            return numBarsToParse;
        }
    }
}
