/*
 * Shows a small non-modal prompt for a work email and hands the trimmed text back through a task.
 * Each edit re-runs LooksLikeEmail to enable Continue. Continue or Enter stores the text in
 * _result, while Skip, Escape or the close box leave it null. RunAsync's Closed handler then
 * completes the task with whatever _result holds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace CalleVio.Win.Ui;

/// <summary>One-field sign-in prompt: asks for the work email first so users go straight to their
/// own organization's sign-in. Skip proceeds without an email.</summary>
internal sealed class EmailPromptWindow : Window
{
    private readonly TextBox _email;
    private string? _result;

    public EmailPromptWindow()
    {
        VsUi.Dialog(this, Loc.T("Sign in to CalleVio"), true);

        _email = new TextBox { PlaceholderText = Loc.T("you@company.com"), Width = 360 };
        var ok = VsUi.PrimaryButton(Loc.T("Continue"));
        ok.IsEnabled = false;
        var skip = VsUi.SecondaryButton(Loc.T("Skip"));
        // Re-evaluated on every edit, so Continue and the Enter shortcut act only while the text
        // passes the check; Continue starts disabled because the field starts empty.
        _email.TextChanged += (_, _) => ok.IsEnabled = LooksLikeEmail(_email.Text ?? "");

        ok.Click += (_, _) => { _result = _email.Text?.Trim(); Close(); };
        skip.Click += (_, _) => Close();

        Content = new Border
        {
            Padding = new Thickness(20, 16),
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = Loc.T("Enter your work email to go straight to your organization's sign-in:"), TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 360 },
                    _email,
                    VsUi.ButtonRow(skip, ok),
                },
            },
        };

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
            if (e.Key == Key.Enter && ok.IsEnabled) { _result = _email.Text?.Trim(); Close(); }
        };
        Opened += (_, _) => _email.Focus();
    }

    /// <summary>Shows the dialog; completes with the entered email, or null when skipped/cancelled.</summary>
    public Task<string?> RunAsync()
    {
        var tcs = new TaskCompletionSource<string?>();
        // Hooked before Show so the task completes however the window closes; _result is still
        // null unless Continue or Enter set it.
        Closed += (_, _) => tcs.TrySetResult(_result);
        Show();
        Activate();
        return tcs.Task;
    }

    private static bool LooksLikeEmail(string text)
    {
        var trimmed = text.Trim();
        var at = trimmed.LastIndexOf('@');
        return at > 0 && at < trimmed.Length - 1 && !trimmed.Contains(' ');
    }
}
