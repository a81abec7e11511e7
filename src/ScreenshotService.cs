using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace CalleVio.Win
{
    /// <summary>Saves a PNG of a screen rectangle.</summary>
    internal static class ScreenshotService
    {
        public static void Capture(Rectangle region, string filePath)
        {
            using var bitmap = new Bitmap(region.Width, region.Height);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(region.Location, Point.Empty, region.Size);
            }
    
            // Creates the folder so saving never fails for lack of it. An existing folder is left
            // as is; a plain file name means the current folder.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
            bitmap.Save(filePath, ImageFormat.Png);
        }
    }
}
