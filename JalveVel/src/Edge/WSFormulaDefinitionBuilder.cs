using System;
using System.Collections.Generic;
using JalveVel.Edge.DataProviders;
using JalveVel.Edge.Scripting;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.Reports;
using SpreadsheetGear;

namespace JalveVel.Edge {
	public class WSFormulaDefinitionBuilder {
		/// <summary>
		/// A formula with no output columns gets a single output with a null Cell, which then
		/// writes into the formula's own column.
		/// </summary>
		private static List<WSFormulaDefinition> createMissingOutputDefs(List<WSFormulaDefinition> fds) {
			foreach (var fd in fds) {
				if (fd.OutputDefinitions.Count == 0) {
					fd.OutputDefinitions.Add(new WSFormulaOutputDefinition { FormulaDefinition = fd });
				}
			}
			return fds;
		}


		/// <summary>
		/// Both lists are sorted by column, and each output attaches to the nearest formula at or
		/// left of its column. An output left of every formula gets a null FormulaDefinition and
		/// belongs to no group.
		/// </summary>
		private static List<WSFormulaDefinition> associateOutputDefs(List<WSFormulaDefinition> wsfds, List<WSFormulaOutputDefinition> wsfods) {
			wsfds.Sort(delegate(WSFormulaDefinition x, WSFormulaDefinition y) { return x.Cell.Column.CompareTo(y.Cell.Column); });
			wsfods.Sort(delegate(WSFormulaOutputDefinition x, WSFormulaOutputDefinition y) { return x.Cell.Column.CompareTo(y.Cell.Column); });

			foreach (WSFormulaOutputDefinition wsfod in wsfods) {
				IRange outputCell = wsfod.Cell;
				WSFormulaDefinition matchedWsfd = null;
				foreach (WSFormulaDefinition wsfd in wsfds) {
					if (wsfd.Cell.Column > outputCell.Column) {
						break;
					}

					matchedWsfd = wsfd;
				}

				wsfod.FormulaDefinition = matchedWsfd;

				if (matchedWsfd != null) {
					matchedWsfd.OutputDefinitions.Add(wsfod);    
				}
			}

			return wsfds;
		}

		/// <summary>
		/// Only non-empty cells become definitions, so blank columns between formulas are not
		/// matched.
		/// </summary>
		private static List<WSFormulaDefinition> getWSFormulaDefinitions(IWorksheet worksheet) {
			List<WSFormulaDefinition> wsfds = new List<WSFormulaDefinition>();
			var fcells = ExcelReportsHelper.GetFormulaCells(worksheet);

			foreach (var fcell in fcells) {
				if (!string.IsNullOrEmpty(fcell.Text)) {
					WSFormulaDefinition wsfd = new WSFormulaDefinition();
					wsfd.Cell = fcell;
					wsfds.Add(wsfd);
				}
			}

			return wsfds;
		}

		private static List<WSFormulaOutputDefinition> getWSFormulaOutputDefinitions(IWorksheet worksheet) {
			List<WSFormulaOutputDefinition> wsfods = new List<WSFormulaOutputDefinition>();
			var fcells = ExcelReportsHelper.GetFormulaOutputCells(worksheet);
			
			foreach (var fcell in fcells) {
				if (!string.IsNullOrEmpty(fcell.Text)) {
					WSFormulaOutputDefinition wsfod = new WSFormulaOutputDefinition();
					wsfod.Cell = fcell;
					wsfods.Add(wsfod);
				}
			}

			return wsfods;
		}

		/**
		 * Build Worksheet Formula Definitions provides consolidated access
		 * to a grouping of Formula and FormulaOutput definitions based on
		 * content in the meta-data rows of these worksheets, named in the style
		 * FORMULACELLS and FORMULAOUTPUTCELLS.   
		 * 
		 * Formula definitions in the meta-data correspond to the
		 * values in Row 2 of the Generic Worksheet standard who's cell values
		 * are not empty.  
		 * 
		 * The output definitions in the meta-data are looked-up in a 
		 * similar manner; however, the rows are much higher in the sheet
		 * ensuring it's very unlikely that there will be cells in that data
		 * column where the formulas are to run to.
		 * 
		 * As this method is structured, there is an order by index dependency, 
		 * for the column ordering of the formula cells and output cells.
		 * 
		 * Reiterating, the construct of this structure is WSFormulaDefinitions,
		 * where each grouping is a list, of one or more output columns.
		 */
		public static List<WSFormulaDefinition> BuildWorksheetFormulaDefinitions(IWorksheet worksheet) {
			List<WSFormulaDefinition> wsfds = getWSFormulaDefinitions(worksheet);
			List<WSFormulaOutputDefinition> wsfods = getWSFormulaOutputDefinitions(worksheet);

			// Association must come before creating missing outputs, or every formula would gain a
			// default output in addition to its real ones.
			associateOutputDefs(wsfds, wsfods);
			return createMissingOutputDefs(wsfds);
		}

		public static void RunAllFormulas(List<WSFormulaDefinition> fds, IDataProvider idp) {
			RunAllFormulas(fds, idp, null, new DateTime());
		}

		// if asOfView and asOfDate are not null (and set to a valid date) this
		// method will determine the last bar to use to build the studies.  This
		// uses all OFFSET views on the data, and uses a special data view that
		// includes future dates.  For those studies that require future dates
		// and have the RequiresFutureBars attribute defined on the study, the special
		// view over the data is used.  For all other studies, the view based off of the
		// century date is used which excludes those (future or otherwise).
		public static void RunAllFormulas(List<WSFormulaDefinition> fds, IDataProvider idp, IDataProvider asOfView, DateTime asOfDate) {
			foreach (var fd in fds) {
				// If this indicates a lookup, do not process since it doesn't 
				// have formulas on it.
				if (!fd.IsLookup()) {
					string cellText = fd.Cell.Text;
					FormulaBase fmla = ChartScriptLibrary.GetFormulaByName(cellText);
					IDataProvider idpView = idp;
					// Only formulas whose type carries RequiresFutureBarsAttribute use the as-of
					// view; all others keep idp.
					if (asOfView != null && Attribute.IsDefined(fmla.GetType(), typeof(RequiresFutureBarsAttribute))) {
						idpView = asOfView;
					}
					// Sets the cycle on the shared provider instance before the package is built,
					// so it also affects later users of that provider.
					idpView.DataCycle = DataCycle.Day;
					FormulaPackage fp = fmla.GetFormulaPackage(idpView, cellText);
					// The default DateTime marks "no as-of date"; in that case the last bar comes
					// from idp even when the as-of view built the package.
					if (asOfDate != default(DateTime)) {
						// These casts throw InvalidCastException when the provider is not a
						// CommonDataProvider.
						double[] dates = ((CommonDataProvider)idpView)["DATE"];
						fd.IndexOfLastBar = CommonDataProvider.FindLastIndexOnOrBefore(dates, asOfDate); ;
					} else {
						fd.IndexOfLastBar = ((CommonDataProvider)idp).GetLastPackageIndex(false);
					}

					fd.FormulaPackage = fp;
				}
			}
		}
	}
}
