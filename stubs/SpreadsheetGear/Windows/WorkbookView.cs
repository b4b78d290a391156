// Replacement for SpreadsheetGear written for this project (not the commercial engine): a WinForms
// control holding a workbook set; it shows nothing itself. The active worksheet is that of the
// workbook opened last in the set.
namespace SpreadsheetGear.Windows.Forms;

public class WorkbookView : System.Windows.Forms.Control
{
    readonly IWorkbookSet workbookSet;
    public WorkbookView(IWorkbookSet workbookSet) { this.workbookSet = workbookSet; }
    public IWorksheet ActiveWorksheet => ((WorkbookSet)workbookSet).Open.LastOrDefault()?.ActiveWorksheet;
    public void GetLock() => workbookSet.GetLock();
    public void ReleaseLock() => workbookSet.ReleaseLock();
}
