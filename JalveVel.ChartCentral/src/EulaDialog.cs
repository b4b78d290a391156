using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace JalveVel.ChartCentral;

/// <summary>
/// The licence agreement shown before the first window opens. The dialog result is OK only when
/// the user accepts; Decline (or closing the dialog) cancels.
/// </summary>
internal sealed class EulaDialog : Form {
    public EulaDialog() {
        Text = "Chart Central — License Agreement";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(640, 480);
        MinimizeBox = false;
        MaximizeBox = false;
        var text = new TextBox {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill, Text = ReadAgreement()
        };
        var accept = new Button { Text = "Accept", DialogResult = DialogResult.OK, Width = 100 };
        var decline = new Button { Text = "Decline", DialogResult = DialogResult.Cancel, Width = 100 };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40 };
        buttons.Controls.Add(decline);
        buttons.Controls.Add(accept);
        Controls.Add(text);
        Controls.Add(buttons);
        AcceptButton = accept;
        CancelButton = decline;
        ActiveControl = accept;
    }

    /// <summary>The agreement text, a plain text resource shipped inside the program.</summary>
    private static string ReadAgreement() {
        using var stream = typeof(EulaDialog).Assembly.GetManifestResourceStream("JalveVel.ChartCentral.Eula.txt");
        if (stream == null) return "";
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd().Replace("\r\n", "\n").Replace("\n", "\r\n");
    }
}
