/*
 * Asks for a name for a capture, prefilled with the current one, and returns it through RunAsync's
 * task. Save or Enter store the trimmed text in _result. Skip, Escape or closing the window leave
 * it null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace CalleVio.Win.Ui;

/// <summary>Capture name prompt: short friendly name used for the file and the share link.
/// Skip completes without a name.</summary>
internal sealed class NameCaptureWindow : Window
{
    private readonly TextBox _name;
    private string? _result;

    public NameCaptureWindow(string currentName, string kind)
    {
        VsUi.Dialog(this, Loc.T("Name this {kind}", ("kind", kind)), true);

        _name = new TextBox { Text = currentName, Width = 360 };
        var save = VsUi.PrimaryButton(Loc.T("Save"));
        var skip = VsUi.SecondaryButton(Loc.T("Skip"));

        save.Click += (_, _) => { _result = _name.Text?.Trim(); Close(); };
        skip.Click += (_, _) => Close();

        Content = new Border
        {
            Padding = new Thickness(20, 16),
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    VsTheme.Hint(Loc.T("Used for the file, the share link, and the recents list.")),
                    _name,
                    VsUi.ButtonRow(skip, save),
                },
            },
        };

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
            // Neither Enter nor Save checks the text, so an empty field yields an empty string
            // rather than null.
            if (e.Key == Key.Enter) { _result = _name.Text?.Trim(); Close(); }
        };
        // Selecting the prefilled name lets typing replace it at once.
        Opened += (_, _) => { _name.Focus(); _name.SelectAll(); };
    }

    /// <summary>Shows the dialog; completes with the chosen name, or null (skipped/cancelled).</summary>
    public Task<string?> RunAsync()
    {
        var tcs = new TaskCompletionSource<string?>();
        // Attached before Show so the task completes on every close path with _result as it was
        // set.
        Closed += (_, _) => tcs.TrySetResult(_result);
        Show();
        Activate();
        return tcs.Task;
    }
}
