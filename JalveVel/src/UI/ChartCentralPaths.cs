namespace JalveVel.UI;

/// <summary>
/// Where Chart Central keeps the page's saved data: one folder under LocalApplicationData
/// (JalveVel\ChartCentral, beside the program's logs, windows.json and shell.json).
/// </summary>
internal static class ChartCentralPaths
{
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalveVel", "ChartCentral");

    public static string Providers => Path.Combine(Root, "providers.json");
    public static string SymbolListsCache => Path.Combine(Root, "symbollists-cache.json");
    public static string DrawingsDir => Path.Combine(Root, "drawings");
    public static string Layouts => Path.Combine(Root, "layouts.json");
    public static string Watchlists => Path.Combine(Root, "watchlists.json");
    public static string Alerts => Path.Combine(Root, "alerts.json");
}
