/*
 * Finds a single text value in a workbook sheet in the manner of a spreadsheet lookup. The first
 * row whose LookupCol text equals LookupName, ignoring case, supplies the text in LookupResultCol.
 * The result is stored under RESULTTEXT, or null when no row matches or the result cell is empty.
 */
using JalveVel.Reports;
using System;

namespace JalveVel.Edge.Scripting.DataProvider
{
    internal class ERWorkbookLookupDataManager : ERWorkbookDataManager
    {
        /// <summary>
        /// These column indexes are zero-based absolute worksheet columns, as read through IValues.
        /// </summary>
        public int LookupResultCol { get; set; }
        public string LookupName { get; set; }
        public int LookupCol { get; set; }

        public ERWorkbookLookupDataManager()
        {

        }

        public ERWorkbookLookupDataManager(ERWorkbookProxy proxy)
            : base(proxy)
        {

        }

        public override IDataProvider GetData(string symbol)
        {
            // workbookProxy is set only by the proxy-taking constructor; the workbook loads on
            // this first access.
            if(workbookProxy.Subject == null)
            {
                return CommonDataProvider.Empty;
            }

            var worksheetSubject = workbookProxy.Subject.Worksheets[SheetName];
            if (worksheetSubject == null)
            {
                return CommonDataProvider.Empty;
            }

            var rng = worksheetSubject.UsedRange;

            string result = null;

            var iValues = worksheetSubject as SpreadsheetGear.Advanced.Cells.IValues;

            // Rows are indexed from the used range's first row through its last row.
            for (int i = rng.Row; i < rng.Row + rng.RowCount; i++)
            {
                var val = iValues[i,LookupCol];
                if (val != null && String.Compare(val.Text, LookupName, true) == 0)
                {
                    var resultF = iValues[i, LookupResultCol];
                    if (resultF == null)
                    {
                        // Stops at the first match even when its result cell is empty, leaving
                        // result null.
                        break;
                    }

                    result = resultF.Text;
                    break;
                }
            }

            var dataProvider = new CommonDataProvider(this);
            dataProvider.SetStringData("RESULTTEXT", result);

            return dataProvider;
        }
    }
}
