using System.Windows;

namespace SpreadsheetGear.Windows.Controls;

/// <summary>
/// User interface manager.
/// </summary>
public class UIManager : global::ICustomControlFactory
{
    private global::UIManagerCore _uiManager;

    /// <summary>
    /// Initializes a new instance of the <see cref="UIManager"/> class.
    /// </summary>
    /// <param name="workbookSet">
    /// The <see cref="IWorkbookSet"/>-derived instance for which the new <see cref="UIManager"/> is created.
    /// </param>
    protected UIManager(IWorkbookSet workbookSet)
    {
        _uiManager = global::UIManagerCore.Create(workbookSet);
        // Registers this instance as the factory, so each shape control the core asks for is
        // routed back through CreateCustomControl on the most-derived override.
        _uiManager.SetControlFactory(this);
    }

    /// <summary>
    /// Explicit implementation keeps the factory call off the public surface and returns the
    /// element as a plain object.
    /// </summary>
    object global::ICustomControlFactory.CreateShapeControl(SpreadsheetGear.Shapes.IShape shape)
    {
        return this.CreateCustomControl(shape);
    }

    /// <summary>
    /// Used to create a custom element used to represent a shape custom data item.
    /// </summary>
    /// <param name="shape">The shape custom data item.</param>
    /// <returns>A custom element.</returns>
    public virtual FrameworkElement CreateCustomControl(SpreadsheetGear.Shapes.IShape shape)
    {
        // Returning null means no element is supplied for the shape; derived managers override
        // this to return one.
        return null;
    }
}
