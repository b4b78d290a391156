// The two global-namespace types UIManager names, written for this project in their plainest form:
// the core keeps its workbook set and the factory that makes shape controls.
using SpreadsheetGear;
using SpreadsheetGear.Shapes;

public interface ICustomControlFactory
{
    object CreateShapeControl(IShape shape);
}

public class UIManagerCore
{
    private readonly IWorkbookSet _workbookSet;
    private ICustomControlFactory _controlFactory;

    private UIManagerCore(IWorkbookSet workbookSet)
    {
        _workbookSet = workbookSet;
    }

    public static UIManagerCore Create(IWorkbookSet workbookSet)
    {
        return new UIManagerCore(workbookSet);
    }

    public void SetControlFactory(ICustomControlFactory controlFactory)
    {
        _controlFactory = controlFactory;
    }
}
