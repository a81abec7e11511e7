using System.Drawing;
using System.Windows.Forms;
using ScreenRecorderLib;

namespace CalleVio.Win;

/// <summary>
/// One screen recording at a time through ScreenRecorderLib: a display (optionally cropped),
/// microphone and/or system audio, and an optional camera bubble in a corner.
///
/// Every member is called on the UI thread. The library raises its events on its own threads;
/// completion is handed to StopAsync, and a failure while recording is posted to the
/// SynchronizationContext captured at Start (the UI thread's) and reported through Failed.
/// </summary>
internal sealed class RecorderService
{
    private Recorder? _recorder;
    private TaskCompletionSource<string>? _done;
    private SynchronizationContext? _ui;
    // Set once StopAsync runs; a failure from then on surfaces as StopAsync's exception instead.
    private bool _stopping;

    /// <summary>True from Start until the recording is stopped, abandoned or has failed.</summary>
    public bool IsRecording => _recorder != null;

    /// <summary>The MP4 being written, or null when not recording.</summary>
    public string? FilePath { get; private set; }

    /// <summary>Receives the library's error text when a running capture fails; called on the UI thread.</summary>
    public Action<string>? Failed { get; set; }

    /// <summary>
    /// Start recording <paramref name="screen"/> (cropped to <paramref name="region"/>, in the same
    /// virtual-screen coordinates as Screen.Bounds) into <paramref name="path"/>.
    /// <paramref name="cameraCorner"/> is "off", "tl", "tr", "bl" or "br"; a null device name picks
    /// the system default.
    /// </summary>
    public void Start(Screen screen, Rectangle? region, bool mic, bool systemAudio, string path, bool compatibility,
        bool softwareEncoding, string? micDeviceName, string? cameraDeviceName, string cameraCorner)
    {
        if (_recorder != null) throw new InvalidOperationException("A recording is already running.");
        _ui = SynchronizationContext.Current;

        var bounds = screen.Bounds;
        var source = new DisplayRecordingSource(screen.DeviceName)
        {
            RecorderApi = compatibility ? RecorderApi.WindowsGraphicsCapture : RecorderApi.DesktopDuplication,
        };
        // The selection is not clipped to its display, so only the part on this display is kept.
        // The library wants the crop relative to the display's top-left corner.
        var area = region is { } r ? Rectangle.Intersect(r, bounds) : bounds;
        if (area.Width < 2 || area.Height < 2) throw new ArgumentException("The selected area is not on this display.");
        if (region != null)
            source.SourceRect = new ScreenRect(area.X - bounds.X, area.Y - bounds.Y, area.Width, area.Height);

        var options = new RecorderOptions
        {
            SourceOptions = new SourceOptions { RecordingSources = new List<RecordingSourceBase> { source } },
            AudioOptions = new AudioOptions
            {
                IsAudioEnabled = mic || systemAudio,
                IsInputDeviceEnabled = mic,
                IsOutputDeviceEnabled = systemAudio,
                AudioInputDevice = string.IsNullOrEmpty(micDeviceName) ? null : micDeviceName,
            },
            VideoEncoderOptions = new VideoEncoderOptions
            {
                Framerate = 30,
                IsHardwareEncodingEnabled = !softwareEncoding,
                IsMp4FastStartEnabled = true,
            },
            LogOptions = new LogOptions
            {
                IsLogEnabled = true,
                LogFilePath = Path.Combine(Config.DataFolder, "ScreenRecorderLib.log"),
                LogSeverityLevel = LogLevel.Debug,
            },
        };
        if (CornerAnchor(cameraCorner) is { } anchor)
        {
            options.OverlayOptions = new OverLayOptions
            {
                Overlays = new List<RecordingOverlayBase>
                {
                    // Height is a quarter of the recorded area; width 0 keeps the camera's aspect ratio.
                    new VideoCaptureOverlay
                    {
                        DeviceName = string.IsNullOrEmpty(cameraDeviceName) ? null : cameraDeviceName,
                        AnchorPoint = anchor,
                        Size = new ScreenSize(0, area.Height / 4),
                        Offset = new ScreenSize(24, 24),
                    },
                },
            };
        }

        Directory.CreateDirectory(Config.DataFolder);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var recorder = Recorder.CreateRecorder(options);
        var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        recorder.OnRecordingComplete += (_, e) => done.TrySetResult(e.FilePath);
        recorder.OnRecordingFailed += (_, e) => OnFailed(recorder, done, string.IsNullOrEmpty(e.Error) ? "unknown error" : e.Error);
        _recorder = recorder;
        _done = done;
        _stopping = false;
        FilePath = path;
        try { recorder.Record(path); }
        catch
        {
            Release();
            throw;
        }
    }

    public void Pause() => _recorder?.Pause();

    public void Resume() => _recorder?.Resume();

    /// <summary>Finish the recording; completes with the MP4's path once it is written, throws if that failed.</summary>
    public async Task<string> StopAsync()
    {
        if (_recorder is not { } recorder || _done is not { } done)
            throw new InvalidOperationException("No recording is running.");
        _stopping = true;
        try
        {
            recorder.Stop();
            return await done.Task;
        }
        finally
        {
            if (_recorder == recorder) Release();
        }
    }

    /// <summary>Stop and forget the current recording; nothing more is reported about it.</summary>
    public void Abandon()
    {
        if (_recorder is not { } recorder) return;
        _done?.TrySetCanceled();
        try { recorder.Stop(); } catch { /* it may already be dead */ }
        Release();
    }

    private void OnFailed(Recorder recorder, TaskCompletionSource<string> done, string error)
    {
        // Library thread: a waiting StopAsync gets the exception; otherwise the UI thread is told.
        done.TrySetException(new InvalidOperationException(error));
        Post(() =>
        {
            // Skipped if abandoned or replaced meanwhile, or if StopAsync reports it.
            if (_recorder != recorder || _stopping) return;
            Release();
            Failed?.Invoke(error);
        });
    }

    private void Post(Action action)
    {
        if (_ui != null) _ui.Post(_ => action(), null);
        else action();
    }

    private void Release()
    {
        var recorder = _recorder;
        _recorder = null;
        _done = null;
        _stopping = false;
        FilePath = null;
        try { recorder?.Dispose(); } catch { /* nothing left to clean up */ }
    }

    private static Anchor? CornerAnchor(string? corner) => corner switch
    {
        "tl" => Anchor.TopLeft,
        "tr" => Anchor.TopRight,
        "bl" => Anchor.BottomLeft,
        "br" => Anchor.BottomRight,
        _ => null,   // "off"
    };
}
