/*
 * Loads a workbook from Filename on the first Subject access and keeps it. A failed load is
 * swallowed and returns null, and the next access tries again.
 */
using System;

namespace JalveVel.Edge.Scripting.DataProvider
{
    internal class ERWorkbookProxy
    {
        private SpreadsheetGear.IWorkbook subject;
        public string Filename { get; set; }
        public SpreadsheetGear.IWorkbook Subject
        {
            get
            {
                if(subject == null)
                {
                    try
                    {
                        subject = SpreadsheetGear.Factory.GetWorkbook(Filename);
                    }
                    catch (Exception)
                    {

                    }
                }

                return subject;
            }
        }
    }
}
