using System;
using SpreadsheetGear;
using JalveVel.Core;
using JalveVel.Edge;
using JalveVel.Edge.Scripting;
using JalveVel.Edge.Scripting.DataProvider;
using JalveVel.Excel;
using JalveVel.WinForms;
using System.Runtime.CompilerServices;

namespace JalveVel.Reports
{
    /// <summary>
    /// Base class for tasks that generate Excel reports. Tags the template workbook before the report task runs.
    /// </summary>
    internal abstract class ExcelTask : TaskBase
    {
        #region Constructor, Fields, Properties
        public DateTime InputReportDate { get; set; }
        public bool? InputIncludeLookaheadBars { get; set; }
        public SymbolList SymbolList { get; set; }
        public string ReportFilename { get; set; }
        public bool SaveReportFile { get; set; } = true;
        public virtual Version MinRequiredTemplateLicense { get { return new Version(2014, 1); } }
        
        protected IWorkbook templateWorkbook { get; }
        
        public ExcelTask(IWorkbook templateWorkbook)
        {
            this.templateWorkbook = templateWorkbook;
        }
        #endregion



        #region TaskBase Members
        /// <summary>
        /// Tags the template before the report runs, so the workbook the derived task fills already
        /// carries the names that say how the template can be used. Sealed so every derived report
        /// passes through this step.
        /// </summary>
        protected sealed override bool DoTask()
        {
            // Without a template the tags are skipped but DoExcelTask still runs.
            if (templateWorkbook != null)
            {
                //Add some properties that help identify how the template workbook can be used:
                templateWorkbook.Names.Add("ER_BEHAVIOR_MODE", "").Comment = "Report";
                // With no symbol list the comment is set to null rather than skipped.
                templateWorkbook.Names.Add("ER_SYMBOLLIST", "").Comment = SymbolList?.NormalizedCompositeKey;
            }

            return DoExcelTask();
        }
        #endregion



        #region Abstract Members
        protected abstract bool DoExcelTask();
        #endregion
    }
}
