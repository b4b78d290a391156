/*
 * Base for the workbook-backed managers, holding the lazily loading workbook proxy and the
 * SheetName their GetData methods use to pick a worksheet.
 */
namespace JalveVel.Edge.Scripting.DataProvider
{
    internal class ERWorkbookDataManager : DataManagerBase
    {
        protected ERWorkbookProxy workbookProxy;
        public string Filename { get; set; }
        public string SheetName { get; set; }

        public ERWorkbookDataManager()
        {

        }

        public ERWorkbookDataManager(ERWorkbookProxy proxy)
        {
            workbookProxy = proxy;
        }
    }
}
