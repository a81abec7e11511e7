using System.Text.Json;

namespace CalleVio.Win;

/// <summary>
/// The crash marker: written when a recording starts, removed when it ends or fails. One still
/// on disk at the next launch means the process died mid-capture.
/// </summary>
internal sealed class CaptureAttempt
{
    private static string MarkerPath => Path.Combine(Config.DataFolder, "capture-attempt.json");

    public string DeviceName { get; set; } = "";
    public string DisplayLabel { get; set; } = "";
    public bool CompatibilityEngine { get; set; }
    public bool SoftwareEncoding { get; set; }
    public DateTime StartedUtc { get; set; }

    public static void Begin(CaptureAttempt attempt)
    {
        Directory.CreateDirectory(Config.DataFolder);
        File.WriteAllText(MarkerPath, JsonSerializer.Serialize(attempt));
    }

    public static void End()
    {
        try { File.Delete(MarkerPath); }
        catch (Exception e) { FileLog.Write("capture marker cleanup failed: " + e.Message); }
    }

    /// <summary>The marker a dead session left behind, or null.</summary>
    public static CaptureAttempt? ReadPending()
    {
        try { return File.Exists(MarkerPath) ? JsonSerializer.Deserialize<CaptureAttempt>(File.ReadAllText(MarkerPath)) : null; }
        catch (Exception e) { FileLog.Write("capture marker unreadable: " + e.Message); return null; }
    }
}
