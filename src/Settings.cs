using System.Text.Json;
using static CalleVio.Win.HotKeyWindow;

namespace CalleVio.Win;

/// <summary>The user's choices, kept as settings.json in the data folder.</summary>
internal sealed class Settings
{
    private static string FilePath => Path.Combine(Config.DataFolder, "settings.json");

    public bool WelcomeShown { get; set; }
    public string? DisplayName { get; set; }
    /// <summary>A culture code from Loc.Available; null or "" follows the OS.</summary>
    public string? LanguageOverride { get; set; }

    public bool MicEnabled { get; set; }
    public bool SystemAudioEnabled { get; set; }
    public string? MicDeviceName { get; set; }
    public string? CameraDeviceName { get; set; }
    /// <summary>"off", "tl", "tr", "bl" or "br".</summary>
    public string CameraCorner { get; set; } = "off";
    public bool AskForCaptureName { get; set; }
    public bool AskForViewers { get; set; }
    public bool NotifyOnStart { get; set; }
    public bool AnnotateScreenshots { get; set; }
    public bool CompatibilityCaptureMode { get; set; }
    public List<string> CompatibilityCaptureDisplays { get; set; } = new();
    public List<string> SoftwareEncodingDisplays { get; set; } = new();

    public int ScreenshotDelaySeconds { get; set; } = 3;
    public string? LastRecordScreenDeviceName { get; set; }
    /// <summary>X, Y, Width, Height of the last recorded area; null for a whole display.</summary>
    public int[]? LastRecordRegion { get; set; }
    public List<RecentCapture> RecentCaptures { get; set; } = new();

    public int HotKeyScreenshot { get; set; } = (int)HotKeyCombos.DefaultFor(HotKeyAction.Screenshot);
    public int HotKeyAreaRecording { get; set; } = (int)HotKeyCombos.DefaultFor(HotKeyAction.ToggleAreaRecording);
    public int HotKeyFullScreenRecording { get; set; } = (int)HotKeyCombos.DefaultFor(HotKeyAction.ToggleFullScreenRecording);
    public int HotKeyScreenshotToClipboard { get; set; } = (int)HotKeyCombos.DefaultFor(HotKeyAction.ScreenshotToClipboard);
    public int HotKeyQuickRecord { get; set; } = (int)HotKeyCombos.DefaultFor(HotKeyAction.QuickRecord);
    public int HotKeyDelayedScreenshot { get; set; } = (int)HotKeyCombos.DefaultFor(HotKeyAction.DelayedScreenshot);
    public int HotKeyScreenshotAnnotate { get; set; } = (int)HotKeyCombos.DefaultFor(HotKeyAction.ScreenshotAnnotate);
    public int HotKeyGifRecording { get; set; } = (int)HotKeyCombos.DefaultFor(HotKeyAction.GifRecording);
    public int HotKeyCopyTextFromScreen { get; set; } = (int)HotKeyCombos.DefaultFor(HotKeyAction.CopyTextFromScreen);

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception e) { FileLog.Write("settings unreadable, using defaults: " + e.Message); }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Config.DataFolder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) { FileLog.Write("settings save failed: " + e.Message); }
    }
}

/// <summary>One entry of the recent-captures list.</summary>
internal sealed class RecentCapture
{
    public string Slug { get; set; } = "";
    public string Url { get; set; } = "";
    public string? FilePath { get; set; }
    public bool IsScreenshot { get; set; }
    public DateTime WhenUtc { get; set; }
}
