using System.Windows.Forms;

namespace CalleVio.Win;

/// <summary>A name a person recognises for a display: its number and size.</summary>
internal static class MonitorNames
{
    public static string For(Screen screen)
    {
        var number = Array.FindIndex(Screen.AllScreens, s => s.DeviceName == screen.DeviceName) + 1;
        return $"Display {(number > 0 ? number : 1)} ({screen.Bounds.Width}×{screen.Bounds.Height})";
    }
}
