using System.Drawing;
using System.Drawing.Imaging;

namespace CalleVio.Win;

/// <summary>The start-frame poster kept beside each video ("Demo.mp4" → "Demo.poster.png").</summary>
internal static class Posters
{
    /// <summary>Uploaded posters are at most this wide; the library shows them small.</summary>
    private const int UploadWidth = 640;

    public static string PathFor(string videoPath) => Path.ChangeExtension(videoPath, ".poster.png");

    public static void Delete(string videoPath)
    {
        var poster = PathFor(videoPath);
        if (File.Exists(poster)) File.Delete(poster);
    }

    /// <summary>Moves the poster along when its video is renamed.</summary>
    public static void Follow(string oldVideoPath, string newVideoPath)
    {
        var poster = PathFor(oldVideoPath);
        if (File.Exists(poster)) File.Move(poster, PathFor(newVideoPath));
    }

    /// <summary>A temp PNG copy no wider than 640 px, or null when the video has no poster.</summary>
    public static string? ShrinkForUpload(string videoPath)
    {
        var poster = PathFor(videoPath);
        if (!File.Exists(poster)) return null;
        try
        {
            using var source = new Bitmap(poster);
            var scale = Math.Min(1.0, (double)UploadWidth / source.Width);
            using var small = new Bitmap(source, Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)));
            var temp = Path.Combine(Path.GetTempPath(), $"callevio-poster-{Guid.NewGuid():N}.png");
            small.Save(temp, ImageFormat.Png);
            return temp;
        }
        catch (Exception e)
        {
            FileLog.Write("poster shrink failed: " + e.Message);
            return null;
        }
    }
}
