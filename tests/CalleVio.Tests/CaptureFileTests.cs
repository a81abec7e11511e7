/*
 * Tests the client's capture-file helpers against real files under TestHome.Root. They cover the
 * poster image kept beside a video, the marker that is present while a capture runs, and text
 * recognition on a saved image.
 */
using System.Drawing;
using CalleVio.Win;

namespace CalleVio.Tests;

public class CaptureFileTests
{
    [Fact]
    public void The_poster_follows_a_rename_shrinks_for_upload_and_goes_with_a_discard()
    {
        var dir = Directory.CreateDirectory(Path.Combine(TestHome.Root, "posters")).FullName;
        var video = Path.Combine(dir, "Screen Recording.mp4");
        File.WriteAllText(video, "mp4");
        // The poster is written at the path that Posters.PathFor derives from the video path, so
        // after the File.Move below the test sees it only if Follow moves the poster as well.
        using (var frame = new Bitmap(1280, 720)) frame.Save(Posters.PathFor(video));

        var renamed = Path.Combine(dir, "Demo.mp4");
        File.Move(video, renamed);
        Posters.Follow(video, renamed);
        Assert.True(File.Exists(Posters.PathFor(renamed)));

        var small = Posters.ShrinkForUpload(renamed)!;
        // A 1280×720 poster comes back as 640×360, half size with the aspect ratio kept.
        // ShrinkForUpload writes a separate file, which the test deletes itself.
        using (var image = new Bitmap(small)) Assert.Equal(new Size(640, 360), image.Size);
        File.Delete(small);

        Posters.Delete(renamed);
        Assert.False(File.Exists(Posters.PathFor(renamed)));
        // Once the poster is deleted, ShrinkForUpload has nothing to shrink and gives null rather
        // than throwing.
        Assert.Null(Posters.ShrinkForUpload(renamed));
    }

    [Fact]
    public void A_capture_marker_is_found_until_the_capture_ends()
    {
        CaptureAttempt.Begin(new CaptureAttempt { DeviceName = "Display 0", CompatibilityEngine = true, StartedUtc = DateTime.UtcNow });
        var pending = CaptureAttempt.ReadPending();
        Assert.Equal("Display 0", pending?.DeviceName);
        Assert.True(pending!.CompatibilityEngine);
        // The marker written by Begin stays readable through ReadPending until End removes it.
        CaptureAttempt.End();
        Assert.Null(CaptureAttempt.ReadPending());
    }

    [Fact]
    public async Task Text_on_screen_is_read_and_an_empty_area_reads_as_none()
    {
        var path = Path.Combine(TestHome.Root, "ocr.png");
        using (var bitmap = new Bitmap(700, 120))
        using (var g = Graphics.FromImage(bitmap))
        using (var font = new Font(FontFamily.GenericSansSerif, 36))
        {
            g.Clear(Color.White);
            g.DrawString("Quarterly report", font, Brushes.Black, 10, 20);
            bitmap.Save(path);
        }
        Assert.Equal("Quarterly report", await TextRecognition.ReadAsync(path));

        using (var blank = new Bitmap(200, 100))
        {
            using (var g = Graphics.FromImage(blank)) g.Clear(Color.White);
            blank.Save(path);
        }
        // An area with no text must read as null, not as an empty string.
        Assert.Null(await TextRecognition.ReadAsync(path));
    }
}
