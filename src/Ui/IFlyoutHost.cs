using System.Windows.Forms;

namespace CalleVio.Win.Ui;

/// <summary>What the tray row should show, derived from TrayContext's phase by the host.</summary>
internal enum FlyoutPhase { Idle, Selecting, Recording, Processing, Uploading }

/// <summary>
/// The tray flyout's view of TrayContext — one member per action so the flyout never touches
/// recording/capture/auth internals directly.
/// </summary>
internal interface IFlyoutHost
{
    /// <summary>
    /// The live settings instance, not a copy; flyout edits persist through SaveSettings.
    /// </summary>
    Settings Settings { get; }
    string? SignedInAs { get; }            // the signed-in name; null → Sign In row
    ShareLink? LastLink { get; }
    FlyoutPhase Phase { get; }
    bool RecordingPaused { get; }
    /// <summary>
    /// Includes the saved paused portion and freezes while paused.
    /// </summary>
    TimeSpan Elapsed { get; }
    bool UpdateChecking { get; }
    string? PendingUpdateVersion { get; }
    /// <summary>
    /// Formats the combo currently bound in settings for the given action.
    /// </summary>
    string HotKeyText(HotKeyWindow.HotKeyAction action);

    /// <summary>
    /// The flyout picks the display; recording covers it in full with no crop.
    /// </summary>
    void StartFullScreenRecording(Screen screen);
    void StartAreaRecording();
    void StartGifRecording();
    void QuickRecordLastSelection();
    /// <summary>
    /// A zero delay captures right away. A positive delay is also saved as the default for later
    /// screenshots.
    /// </summary>
    void TakeScreenshot(int delaySeconds, bool forceAnnotate);
    void TakeScreenshotToClipboard(int delaySeconds);
    void TakeScreenshotToText();
    void UploadExistingVideo();
    void LaunchRegionShare();
    void ShowControlPanel();
    void StopRecording();
    void TogglePauseRecording();
    void DiscardRecording();
    void CopyLastLink();
    void OpenCapturesFolder();
    void OpenMyVideos();
    void SignIn();
    void SignOut();

    /// <summary>
    /// Actions whose combo another app holds; the list shrinks as the minute-by-minute retry wins
    /// them back.
    /// </summary>
    IReadOnlyList<HotKeyWindow.HotKeyAction> FailedHotKeys { get; }
    void CustomizeHotKeys();
    void CheckForUpdates();
    void SendDiagnostics();
    void InstallUpdate();
    void ChangeLanguage(string code);
    bool IsLaunchAtLogin();
    void SetLaunchAtLogin(bool enabled);
    void SaveSettings();
    /// <summary>
    /// Ends the application context and runs the host's exit cleanup.
    /// </summary>
    void Quit();
}
