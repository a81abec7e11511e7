/*
 * Exercises the recorder and TrayContext's recording rules against the real screen, the capture
 * marker and settings. That is why the collection turns off parallel runs. TrayContext is made
 * without running its constructor and given only the private fields the tested methods read.
 * Fields and methods are then set, read and invoked by name through reflection, so renaming any of
 * them breaks these tests only when they run. Lines written through FileLog.OnWrite are gathered
 * in _said for the assertions, and Dispose unhooks the collector.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using CalleVio.Win;

namespace CalleVio.Tests;

// Real recordings, the capture marker and settings.json: not run alongside other tests.
[CollectionDefinition("Recording", DisableParallelization = true), Collection("Recording")]
public class RecordingTests : IDisposable
{
    /// <summary>
    /// Only non-public instance members are found. A name that doesn't match one gives null, and
    /// the ! then fails with an exception.
    /// </summary>
    private const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance;
    private readonly List<string> _said = new();

    public void Dispose() => FileLog.OnWrite = null;

    // TrayContext without its constructor (no tray host, hotkeys or network), holding what its rules read.
    private TrayContext Tray(Settings settings, string phase = "Idle")
    {
        var t = (TrayContext)FormatterServices.GetUninitializedObject(typeof(TrayContext));
        Set(t, "_settings", settings);
        Set(t, "_recorder", new RecorderService());
        Set(t, "_tray", new NotifyIcon());
        Set(t, "_elapsedTimer", new System.Windows.Forms.Timer());
        // The type of _phase is not reachable by name here, so the phase string is parsed into the
        // field's own enum type.
        Set(t, "_phase", Enum.Parse(typeof(TrayContext).GetField("_phase", Own)!.FieldType, phase));
        FileLog.OnWrite = _said.Add;
        return t;
    }

    private static void Set(object o, string f, object? v) => o.GetType().GetField(f, Own)!.SetValue(o, v);
    private static object? Get(object o, string f) => o.GetType().GetField(f, Own)!.GetValue(o);
    private static object? Call(object o, string m, params object[] a) => o.GetType().GetMethod(m, Own)!.Invoke(o, a);
    private static TimeSpan Elapsed(object t) => (TimeSpan)t.GetType().GetProperty("CurrentElapsed", Own)!.GetValue(t)!;
    /// <summary>
    /// Creates the captures folder if needed and returns a file path inside it.
    /// </summary>
    private static string Capture(string name) => Path.Combine(Directory.CreateDirectory(Config.CapturesFolder).FullName, name);
    private static void Start(RecorderService r, Rectangle? region, string path) =>
        r.Start(Screen.PrimaryScreen!, region, false, false, path, false, false, null, null, "off");

    [Fact]
    public async Task A_region_recording_has_the_region_size_and_leaves_the_pause_out()
    {
        var recorder = new RecorderService();
        var path = Capture("Region.mp4");
        // A region lying off the primary screen is refused with ArgumentException before any
        // recording starts.
        Assert.Throws<ArgumentException>(() => Start(recorder, new Rectangle(-900, -900, 300, 300), path));
        Start(recorder, new Rectangle(100, 60, 320, 240), path);
        await Task.Delay(1500);
        recorder.Pause();
        await Task.Delay(3000);
        recorder.Resume();
        await Task.Delay(1500);
        Assert.Equal(path, await recorder.StopAsync());
        // With csv=p=0, ffprobe prints the stream line "codec,width,height" first and the
        // container duration on the next line.
        var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries stream=codec_name,width,height:format=duration -of csv=p=0 \"{path}\"")
            { UseShellExecute = false, RedirectStandardOutput = true })!.StandardOutput.ReadToEnd().Split('\n');
        Assert.Equal("h264,320,240", probe[0].Trim());
        // The recorder ran for about 1.5 + 1.5 = 3 s, with a 3 s pause in between. A range of
        // 1.5–4.5 s accepts the 3 s of running time but rejects the roughly 6 s of wall time, so
        // the pause must be left out.
        Assert.InRange(double.Parse(probe[1], System.Globalization.CultureInfo.InvariantCulture), 1.5, 4.5);
    }

    [Fact]
    public void Pausing_freezes_the_elapsed_time_and_shows_the_paused_icon()
    {
        var t = Tray(new Settings(), "Recording");
        // The elapsed time is 40 s already recorded plus a current segment that began 5 s ago: 40
        // + 5 = 45 s. Pausing should freeze it at that value, hence the 45–46 range checked below.
        Set(t, "_recordedElapsed", TimeSpan.FromSeconds(40));
        Set(t, "_recordingSegmentStart", DateTime.Now.AddSeconds(-5));
        Call(t, "TogglePauseRecording");
        var frozen = Elapsed(t);
        Thread.Sleep(300);
        Assert.Equal(frozen, Elapsed(t));
        Assert.InRange(frozen.TotalSeconds, 45, 46);
        Assert.Same(BrandIcons.Paused, ((NotifyIcon)Get(t, "_tray")!).Icon);
        Call(t, "TogglePauseRecording");
        Thread.Sleep(50);
        Assert.True(Elapsed(t) > frozen);
        Assert.Same(BrandIcons.Recording, ((NotifyIcon)Get(t, "_tray")!).Icon);
    }

    /// <summary>
    /// The columns are: global compatibility mode, display already in the compatibility list,
    /// display already in the software list, whether a fallback was added, and the two lists
    /// afterwards. In the second row, compatibility is already on for "D", so software encoding is
    /// added and the call returns true. In the last row, both are on, so it returns false.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, true, true, false)]   // first failure: compatibility engine
    [InlineData(false, true, false, true, true, true)]     // then software encoding
    [InlineData(true, false, false, true, false, true)]    // the global engine setting counts as the first
    [InlineData(false, true, true, false, true, true)]     // nothing left
    public void A_failed_capture_walks_the_fallbacks_in_order(bool global, bool compat, bool software, bool advanced, bool compatAfter, bool softwareAfter)
    {
        var s = new Settings { CompatibilityCaptureMode = global };
        if (compat) s.CompatibilityCaptureDisplays.Add("D");
        if (software) s.SoftwareEncodingDisplays.Add("D");
        Assert.Equal(advanced, Call(Tray(s), "AdvanceCaptureFallback", "D"));
        Assert.Equal(compatAfter, s.CompatibilityCaptureDisplays.Contains("D"));
        Assert.Equal(softwareAfter, s.SoftwareEncodingDisplays.Contains("D"));
    }

    [Theory]
    [InlineData(false, false, "compatibility capture engine")]
    [InlineData(true, false, "software video encoding")]
    [InlineData(true, true, "every fallback is already on")]
    public void A_crashed_recording_switches_its_display_at_the_next_start(bool compat, bool software, string said)
    {
        var s = new Settings();
        // A marker begun but never ended stands for a crash. Recovery must clear it, turn on the
        // next fallback for "D", and log which one it chose.
        CaptureAttempt.Begin(new CaptureAttempt { DeviceName = "D", DisplayLabel = "Main", CompatibilityEngine = compat, SoftwareEncoding = software });
        Call(Tray(s), "RecoverFromCaptureCrash");
        Assert.Null(CaptureAttempt.ReadPending());
        Assert.Equal(!compat, s.CompatibilityCaptureDisplays.Contains("D"));
        Assert.Equal(compat && !software, s.SoftwareEncodingDisplays.Contains("D"));
        Assert.Contains(_said, line => line.StartsWith("Last recording crashed CalleVio") && line.Contains(said));
    }

    [Fact]
    public void Quitting_during_a_recording_is_not_taken_for_a_crash()
    {
        var t = Tray(new Settings(), "Recording");
        // The object made without its constructor has no hotkey window, so the test supplies one
        // before Quit.
        Set(t, "_hotKeys", new HotKeyWindow());
        CaptureAttempt.Begin(new CaptureAttempt { DeviceName = "D", StartedUtc = DateTime.UtcNow });
        ((CalleVio.Win.Ui.IFlyoutHost)t).Quit();
        Assert.Null(CaptureAttempt.ReadPending());
    }

    /// <summary>
    /// The limit is 2 GiB minus 64 MiB, which is 2,080,374,784 bytes. One byte below it the
    /// recording keeps going; at it the recording stops.
    /// </summary>
    [Theory]
    [InlineData(2L * 1024 * 1024 * 1024 - 64 * 1024 * 1024 - 1, false)]
    [InlineData(2L * 1024 * 1024 * 1024 - 64 * 1024 * 1024, true)]   // short of the cap, so the finished file is still shared
    public void A_recording_stops_itself_at_the_2_GB_share_limit(long size, bool stops)
    {
        var t = Tray(new Settings(), "Recording");
        var path = Capture("Huge.mp4");
        using (var file = File.Create(path)) file.SetLength(size);   // sparse
        typeof(RecorderService).GetProperty("FilePath")!.SetValue(Get(t, "_recorder"), path);
        Call(t, "StopIfAtShareLimit");
        File.Delete(path);
        Assert.Equal(stops, _said.Any(line => line.StartsWith("Recording stopped at the 2 GB limit")));
    }

    [Fact]
    public void A_GIF_asked_for_during_a_full_screen_countdown_opens_no_selection_and_leaves_no_GIF_flag()
    {
        var t = Tray(new Settings());
        Set(t, "_startingRecording", true);   // the countdown keeps the phase Idle
        Call(t, "StartGifRecording");
        // Cancels any selection still pending, so nothing outlives this test whatever
        // StartGifRecording did.
        RegionSelector.CancelPending();
        Assert.Equal("Idle", Get(t, "_phase")!.ToString());
        Assert.False((bool)Get(t, "_recordingAsGif")!);
    }

    [Fact]
    public void Record_again_reports_a_display_that_is_gone()
    {
        // No screen has the device name "Gone", so no recording screen may be chosen.
        var t = Tray(new Settings { LastRecordScreenDeviceName = "Gone", LastRecordRegion = new[] { 0, 0, 99, 99 } });
        Call(t, "QuickRecordLastSelection");
        Assert.Contains(_said, line => line.StartsWith("Can't record again"));
        Assert.Null(Get(t, "_recordingScreen"));
    }

    [Fact]
    public void The_recent_list_keeps_ten_and_drops_the_old_poster()
    {
        var s = new Settings();
        var oldest = Capture("Oldest.mp4");
        File.WriteAllText(Posters.PathFor(oldest), "png");
        // The list is full at ten entries, and the last one, s9, points at the file that has a
        // poster. Adding a new capture puts it first and pushes s9 out, and the poster of the
        // dropped entry is deleted with it.
        for (int i = 0; i < 10; i++) s.RecentCaptures.Add(new RecentCapture { Slug = $"s{i}", FilePath = i == 9 ? oldest : null });
        Call(Tray(s), "RememberCapture", new ShareLink("new", "u", null, 0), Capture("New.mp4"), false);
        Assert.Equal(new[] { "new", "s0" }, s.RecentCaptures.Take(2).Select(r => r.Slug));
        Assert.Equal(10, s.RecentCaptures.Count);
        Assert.False(File.Exists(Posters.PathFor(oldest)));
    }
}
