using System.Windows.Forms;

namespace JalveVel.ChartCentral;

/// <summary>
/// The application's Windows Forms start-up settings. On .NET 6+ a source generator writes this
/// class; net48 has no generator, so it is written out here.
/// </summary>
internal static class ApplicationConfiguration {
    public static void Initialize() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
