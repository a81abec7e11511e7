using System.Drawing;

namespace CalleVio.Win;

/// <summary>Tray icons for idle, recording and paused: placeholder marks drawn at start.</summary>
internal static class BrandIcons
{
    public static Icon Idle { get; } = Dot(Color.FromArgb(0, 120, 212));
    public static Icon Recording { get; } = Dot(Color.FromArgb(196, 43, 28));
    public static Icon Paused { get; } = Dot(Color.FromArgb(230, 160, 0));

    private static Icon Dot(Color color)
    {
        using var bitmap = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var brush = new SolidBrush(color);
            g.FillEllipse(brush, 2, 2, 28, 28);
        }
        return Icon.FromHandle(bitmap.GetHicon());
    }
}
