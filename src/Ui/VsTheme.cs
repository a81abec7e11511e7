using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace CalleVio.Win.Ui;

/// <summary>CalleVio's colours and small themed pieces.</summary>
internal static class VsTheme
{
    public static readonly Color Accent = Color.FromRgb(0, 120, 212);
    public static readonly Color AccentDark = Color.FromRgb(96, 205, 255);
    public static readonly Color Danger = Color.FromRgb(196, 43, 28);

    /// <summary>Segoe Fluent Icons "power" glyph.</summary>
    public const string PowerGlyph = "\uE7E8";

    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>Follows the OS light/dark choice and uses the brand accent.</summary>
    public static void Install(Application app)
    {
        app.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Default;
        app.Resources["SystemAccentColor"] = Accent;
    }

    /// <summary>A one-pixel divider line.</summary>
    public static Control Hairline() => new Border
    {
        Height = 1,
        Margin = new Thickness(0, 4),
        Background = new SolidColorBrush(Colors.Gray, 0.3),
    };

    /// <summary>A muted, wrapping explanation line.</summary>
    public static TextBlock Hint(string text) => new()
    {
        Text = text,
        Opacity = 0.65,
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
    };

    public static TextBlock Icon(string glyph, double size) => new()
    {
        Text = glyph,
        FontFamily = IconFont,
        FontSize = size,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
    };
}
