/*
 * Pairs a worksheet formula cell with its output definitions, the formula package computed for it
 * and the index of the last bar to report.
 */
using System.Collections.Generic;
using System.Globalization;
using SpreadsheetGear;

namespace JalveVel.Edge {
	public class WSFormulaDefinition {
		private List<WSFormulaOutputDefinition> _outputDefinitions;
		public IRange Cell { get; set; }

		public List<WSFormulaOutputDefinition> OutputDefinitions {
			get { return _outputDefinitions; }
			set { _outputDefinitions = value; }
		}

		private JalveVel.Edge.Scripting.FormulaPackage formulaPackage;

		public JalveVel.Edge.Scripting.FormulaPackage FormulaPackage {
			get { return formulaPackage; }
			set { formulaPackage = value; }
		}

		public int IndexOfLastBar { get; set; }

		public WSFormulaDefinition() {
			OutputDefinitions = new List<WSFormulaOutputDefinition>();
		}


		/// <summary>
		/// The match is case-insensitive and culture-invariant. Cell must be set before this is
		/// called.
		/// </summary>
		public bool IsLookup() {
			return Cell.Text.StartsWith("Lookup:", true, CultureInfo.InvariantCulture);
		}
	}
}
