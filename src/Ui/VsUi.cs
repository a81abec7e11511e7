using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace CalleVio.Win.Ui;

/// <summary>Shared dialog chrome and buttons for the Avalonia windows.</summary>
internal static class VsUi
{
    /// <summary>The window icon: the tray's idle mark.</summary>
    public static WindowIcon AppIcon
    {
        get
        {
            var stream = new MemoryStream();
            BrandIcons.Idle.ToBitmap().Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            stream.Position = 0;
            return new WindowIcon(stream);
        }
    }

    /// <summary>
    /// Makes a window a CalleVio dialog: title, icon, sized to its content, centred. chrome gives it
    /// a taskbar button of its own; opaque paints a solid background for a bare Window.
    /// </summary>
    public static void Dialog(Window window, string title, bool chrome = false, bool resizable = false, bool opaque = false)
    {
        AvaloniaBoot.Start();
        window.Title = title;
        window.Icon = AppIcon;
        window.CanResize = resizable;
        window.SizeToContent = SizeToContent.WidthAndHeight;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.ShowInTaskbar = chrome;
        if (opaque) window.Background = new SolidColorBrush(window.ActualThemeVariant == ThemeVariant.Dark ? Color.FromRgb(32, 32, 32) : Colors.White);
        if (Loc.IsRtl) window.FlowDirection = FlowDirection.RightToLeft;
    }

    public static Button PrimaryButton(string text)
    {
        var button = Button(text);
        button.Background = new SolidColorBrush(VsTheme.Accent);
        button.Foreground = Brushes.White;
        HoverPalette(button, VsTheme.AccentDark, VsTheme.AccentDark, foreground: Colors.White, defaultForeground: Colors.White);
        return button;
    }

    public static Button SecondaryButton(string text) => Button(text);

    private static Button Button(string text) => new()
    {
        Content = text,
        MinWidth = 88,
        Padding = new Thickness(14, 6),
        HorizontalContentAlignment = HorizontalAlignment.Center,
    };

    /// <summary>Buttons side by side at the right edge, in the order given.</summary>
    public static StackPanel ButtonRow(params Button[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        row.Children.AddRange(buttons);
        return row;
    }

    /// <summary>Background (and optionally text and border) colours for the pointer-over and pressed states.</summary>
    public static void HoverPalette(Button button, Color hover, Color pressed, Color? foreground = null, Color? defaultForeground = null, IBrush? borderNormal = null)
    {
        if (defaultForeground is { } normal) button.Foreground = new SolidColorBrush(normal);
        if (borderNormal != null) button.BorderBrush = borderNormal;
        foreach (var (state, color) in new[] { (":pointerover", hover), (":pressed", pressed) })
        {
            var style = new Style(x => x.OfType<Button>().Class(state).Template().OfType<ContentPresenter>());
            style.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, new SolidColorBrush(color)));
            if ((foreground ?? defaultForeground) is { } text)
                style.Setters.Add(new Setter(ContentPresenter.ForegroundProperty, new SolidColorBrush(text)));
            button.Styles.Add(style);
        }
    }

    /// <summary>A Yes/No question; true only when the first button is chosen.</summary>
    public static Task<bool> ConfirmAsync(string title, string message, string yes, string no)
    {
        var window = new Window();
        Dialog(window, title, chrome: true);
        var yesButton = PrimaryButton(yes);
        var noButton = SecondaryButton(no);
        var answer = false;
        yesButton.Click += (_, _) => { answer = true; window.Close(); };
        noButton.Click += (_, _) => window.Close();
        window.Content = new Border
        {
            Padding = new Thickness(20, 16),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 },
                    ButtonRow(noButton, yesButton),
                },
            },
        };
        var tcs = new TaskCompletionSource<bool>();
        window.Closed += (_, _) => tcs.TrySetResult(answer);
        window.Show();
        window.Activate();
        return tcs.Task;
    }
}
