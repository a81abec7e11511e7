using System.Drawing;
using System.Windows.Forms;

namespace CalleVio.Win;

/// <summary>
/// What to call a freshly finished capture. The raw file is named after the timestamp,
/// which means nothing to a doctor hunting for "the PCI one" two days later — a proper
/// name here is what makes the file, the share link and the recents list usable.
/// </summary>
internal sealed class NameCaptureDialog : Form
{
    private readonly TextBox _name;

    /// <summary>
    /// Trimmed, so a name of only spaces comes back empty; callers see that the same as a blank
    /// box.
    /// </summary>
    public string CaptureName => _name.Text.Trim();

    public NameCaptureDialog(string currentName, string kind)
    {
        Text = $"Name this {kind}";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        // Laid out in 96-DPI pixels; the form scales them to the actual DPI.
        AutoScaleDimensions = new SizeF(96, 96);
        ClientSize = new Size(340, 104);

        var hint = new Label
        {
            Text = "Used for the file, the share link, and the recents list.",
            Location = new Point(12, 10),
            Size = new Size(316, 16),
            ForeColor = SystemColors.GrayText,
        };

        // Prefilled with the current name and fully selected, so typing replaces it while Save
        // keeps it unchanged.
        _name = new TextBox { Location = new Point(12, 32), Width = 316, Text = currentName };
        _name.SelectAll();

        var save = new Button { Text = "Save", DialogResult = DialogResult.OK, Location = new Point(172, 66), Width = 76 };
        var skip = new Button { Text = "Skip", DialogResult = DialogResult.Cancel, Location = new Point(252, 66), Width = 76 };

        Controls.AddRange(new Control[] { hint, _name, save, skip });
        // Enter saves and Esc skips; both close the dialog through the buttons' DialogResult.
        AcceptButton = save;
        CancelButton = skip;
    }
}
