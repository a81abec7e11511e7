// Stand-in for ScreenRecorderLib that records with ffmpeg, for local runs.
// The display is grabbed from $DISPLAY with x11grab and encoded to MP4/H.264. Each stretch between
// Record/Resume and Pause/Stop goes to its own temporary segment (ffmpeg is stopped gracefully by
// writing "q" to its stdin); Stop joins the segments with the concat demuxer, so paused time is not
// in the video. Audio and the camera overlay are only added where such a device exists.
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace ScreenRecorderLib;

public class Recorder : IDisposable
{
    private sealed class Segment
    {
        public required Process Process;
        public required string File;
        public volatile bool StopRequested;
        public readonly TaskCompletionSource<int> Exit = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly Queue<string> Tail = new();
    }

    private readonly RecorderOptions _options;
    private readonly object _gate = new();
    private readonly List<Segment> _segments = new();
    private Segment? _current;
    private string? _path, _tempDir, _inputArgs;
    private bool _disposed;
    private Task _events = Task.CompletedTask;

    private Recorder(RecorderOptions options) => _options = options;

    public static Recorder CreateRecorder(RecorderOptions options) => new(options ?? new RecorderOptions());

    private RecorderStatus Status { get; set; } = RecorderStatus.Idle;
    public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete;
    public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;

    public void Record(string path)
    {
        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(Recorder));
            if (Status != RecorderStatus.Idle) return;
            _path = Path.GetFullPath(path);
            _segments.Clear();
            Status = RecorderStatus.Recording;
            try
            {
                _inputArgs = BuildArgs();
                _tempDir = Path.Combine(Path.GetTempPath(), "ScreenRecorderLib-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(_tempDir);
            }
            catch (Exception e) { Fail(e.Message); return; }
            StartSegment();
        }
    }

    public void Pause()
    {
        lock (_gate)
        {
            if (Status != RecorderStatus.Recording) return;
            StopSegment();
            Status = RecorderStatus.Paused;
        }
    }

    public void Resume()
    {
        lock (_gate)
        {
            if (Status != RecorderStatus.Paused) return;
            Status = RecorderStatus.Recording;
            StartSegment();
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (Status is not (RecorderStatus.Recording or RecorderStatus.Paused)) return;
            StopSegment();
            Status = RecorderStatus.Finishing;
        }
        Task.Run(Finish);
    }

    public void Dispose()
    {
        Segment[] running;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            Status = RecorderStatus.Idle;
            _current = null;
            running = _segments.ToArray();
        }
        foreach (var s in running)
            try { if (!s.Process.HasExited) s.Process.Kill(); } catch { }
        var dir = _tempDir;
        Task.Run(async () => { await Task.WhenAll(running.Select(s => s.Exit.Task)); DeleteDir(dir); });
    }

    // ---- segments ----------------------------------------------------------

    private void StartSegment()
    {
        var file = Path.Combine(_tempDir!, $"segment{_segments.Count}.mp4");
        var args = $"{_inputArgs} -y \"{file}\"";
        Log("ffmpeg " + args);
        var p = new Process
        {
            StartInfo = new ProcessStartInfo("ffmpeg", args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true
            },
            EnableRaisingEvents = true
        };
        var seg = new Segment { Process = p, File = file };
        p.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not { Length: > 0 } line) return;
            Log("ffmpeg: " + line);
            lock (seg.Tail) { seg.Tail.Enqueue(line); if (seg.Tail.Count > 6) seg.Tail.Dequeue(); }
        };
        p.OutputDataReceived += (_, _) => { };
        p.Exited += (_, _) => Task.Run(() => OnSegmentExited(seg));
        try { p.Start(); }
        catch (Exception e) { Fail("could not start ffmpeg: " + e.Message); return; }
        // The native library records inside the program, so its recording ends with the program's process.
        EventHandler kill = (_, _) => { try { p.Kill(); } catch { } };
        AppDomain.CurrentDomain.ProcessExit += kill;
        p.Exited += (_, _) => AppDomain.CurrentDomain.ProcessExit -= kill;
        p.BeginErrorReadLine();
        p.BeginOutputReadLine();
        _segments.Add(seg);
        _current = seg;
    }

    private void StopSegment()
    {
        if (_current is not { } seg) return;
        _current = null;
        seg.StopRequested = true;
        try { seg.Process.StandardInput.Write('q'); seg.Process.StandardInput.Flush(); }
        catch (Exception e) { Log("could not ask ffmpeg to stop: " + e.Message); }
        // A grab that ignores "q" is killed after a while; its segment is then left out if unusable.
        Task.Delay(10000).ContinueWith(_ => { try { if (!seg.Process.HasExited) seg.Process.Kill(); } catch { } });
    }

    private void OnSegmentExited(Segment seg)
    {
        int code;
        try { seg.Process.WaitForExit(); code = seg.Process.ExitCode; } catch { code = -1; }
        Log($"ffmpeg exited with code {code}");
        seg.Exit.TrySetResult(code);
        if (seg.StopRequested) return;
        string tail;
        lock (seg.Tail) tail = string.Join(" | ", seg.Tail);
        lock (_gate)
        {
            if (_disposed || _current != seg) return;
            _current = null;
            Fail($"ffmpeg stopped unexpectedly (exit code {code})" + (tail.Length > 0 ? ": " + tail : ""));
        }
    }

    private async Task Finish()
    {
        Segment[] segs;
        lock (_gate) segs = _segments.ToArray();
        await Task.WhenAll(segs.Select(s => s.Exit.Task));
        lock (_gate) if (_disposed) return;
        var usable = segs.Where(s => File.Exists(s.File) && new FileInfo(s.File).Length > 0).ToList();
        if (usable.Count == 0) { lock (_gate) Fail("no video was recorded"); return; }
        var list = Path.Combine(_tempDir!, "segments.txt");
        File.WriteAllLines(list, usable.Select(s => "file '" + s.File.Replace("'", "'\\''") + "'"));
        Directory.CreateDirectory(Path.GetDirectoryName(_path!)!);
        bool faststart = _options.VideoEncoderOptions?.IsMp4FastStartEnabled ?? true;
        var args = $"-hide_banner -loglevel error -f concat -safe 0 -i \"{list}\" -c copy {(faststart ? "-movflags +faststart " : "")}-y \"{_path}\"";
        Log("ffmpeg " + args);
        var (code, _, err) = RunTool("ffmpeg", args, 120000);
        lock (_gate)
        {
            if (_disposed) return;
            if (code != 0) { Fail($"joining the recording failed (exit code {code}): {err.Trim()}"); return; }
            var path = _path!;
            Status = RecorderStatus.Idle;
            Raise(() => OnRecordingComplete?.Invoke(this, new RecordingCompleteEventArgs(path)));
        }
        DeleteDir(_tempDir);
    }

    /// <summary>Called under the lock: ends the recording and reports the error once.</summary>
    private void Fail(string error)
    {
        if (_disposed || Status == RecorderStatus.Idle) return;
        Log("recording failed: " + error);
        if (_current is { } seg) { _current = null; seg.StopRequested = true; try { seg.Process.Kill(); } catch { } }
        Status = RecorderStatus.Idle;
        Raise(() => OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs(error)));
    }

    /// <summary>Events are raised in order on a worker thread, like the native library's callbacks.</summary>
    private void Raise(Action raise) =>
        _events = _events.ContinueWith(_ => { try { raise(); } catch (Exception e) { Log("event handler threw: " + e); } }, TaskScheduler.Default);

    // ---- ffmpeg command line ----------------------------------------------

    private string BuildArgs()
    {
        var source = _options.SourceOptions?.RecordingSources.OfType<DisplayRecordingSource>().FirstOrDefault();
        var screen = Screen.AllScreens.FirstOrDefault(s => s.DeviceName == source?.DeviceName) ?? Screen.PrimaryScreen;
        var bounds = screen.Bounds;
        var rect = source?.SourceRect is { Width: > 0, Height: > 0 } r
            ? Rectangle.Intersect(bounds, new Rectangle(bounds.X + (int)r.Left, bounds.Y + (int)r.Top, (int)r.Width, (int)r.Height))
            : bounds;
        if (rect.Width < 2 || rect.Height < 2) throw new ArgumentException("The source rect lies outside the display.");
        int width = rect.Width & ~1, height = rect.Height & ~1, fps = _options.VideoEncoderOptions?.Framerate ?? 30;
        var display = Environment.GetEnvironmentVariable("DISPLAY") is { Length: > 0 } d ? d : ":0";
        bool compatibility = source?.RecorderApi == RecorderApi.WindowsGraphicsCapture;
        bool hardware = _options.VideoEncoderOptions?.IsHardwareEncodingEnabled ?? true;

        var a = new StringBuilder("-hide_banner -nostats -loglevel warning ");
        a.Append($"-f x11grab -thread_queue_size 512 -fpsprobesize 0 -draw_mouse 1 -framerate {fps} -video_size {width}x{height} ");
        // The "compatibility engine" passes the offset as options instead of in the display name.
        a.Append(compatibility ? $"-grab_x {rect.X} -grab_y {rect.Y} -i {display} " : $"-i {display}+{rect.X},{rect.Y} ");

        var audio = new List<string>();
        if (_options.AudioOptions is { IsAudioEnabled: true } ao)
        {
            if (ao.IsInputDeviceEnabled == true && MicInput(ao.AudioInputDevice) is { } mic) audio.Add(mic);
            if (ao.IsOutputDeviceEnabled == true && MonitorInput() is { } monitor) audio.Add(monitor);
        }
        foreach (var input in audio) a.Append($"-thread_queue_size 1024 {input} ");

        var filters = new List<string>();
        string videoMap = "0:v";
        var overlay = _options.OverlayOptions?.Overlays.OfType<VideoCaptureOverlay>().FirstOrDefault();
        var cameras = overlay == null ? new List<RecordableCamera>() : GetSystemVideoCaptureDevices();
        var camera = cameras.FirstOrDefault(c => c.DeviceName == overlay?.DeviceName) ?? cameras.FirstOrDefault();
        if (overlay != null && camera != null)
        {
            a.Append($"-f v4l2 -thread_queue_size 512 -i \"{camera.DeviceName}\" ");
            int cw = (int)(overlay.Size?.Width ?? 0), ch = (int)(overlay.Size?.Height ?? 0);
            string scale = ch > 0 ? $"-2:{ch & ~1}" : cw > 0 ? $"{cw & ~1}:-2" : $"-2:{(height / 4) & ~1}";
            int ox = (int)(overlay.Offset?.Width ?? 0), oy = (int)(overlay.Offset?.Height ?? 0);
            var anchor = overlay.AnchorPoint.ToString();
            string x = anchor.EndsWith("Left") ? $"{ox}" : anchor.EndsWith("Right") ? $"W-w-{ox}" : "(W-w)/2";
            string y = anchor.StartsWith("Top") ? $"{oy}" : anchor.StartsWith("Bottom") ? $"H-h-{oy}" : "(H-h)/2";
            filters.Add($"[{1 + audio.Count}:v]scale={scale}[cam];[0:v][cam]overlay={x}:{y}:eof_action=pass[v]");
            videoMap = "[v]";
        }
        string? audioMap = audio.Count == 1 ? "1:a" : null;
        if (audio.Count == 2) { filters.Add("[1:a][2:a]amix=inputs=2:duration=longest[a]"); audioMap = "[a]"; }
        if (filters.Count > 0) a.Append($"-filter_complex \"{string.Join(";", filters)}\" ");
        a.Append($"-map {videoMap} ");
        if (audioMap != null) a.Append($"-map {audioMap} -c:a aac -b:a 128k ");
        a.Append($"-c:v libx264 -preset {(hardware ? "veryfast" : "ultrafast")} -pix_fmt yuv420p -r {fps}");
        if (_options.VideoEncoderOptions?.IsMp4FastStartEnabled ?? true) a.Append(" -movflags +faststart");
        return a.ToString();
    }

    private static string? MicInput(string? name)
    {
        var alsa = GetSystemAudioDevices(AudioDeviceSource.InputDevices);
        var pulse = PulseSources();
        if (!string.IsNullOrEmpty(name))
        {
            if (alsa.Any(d => d.DeviceName == name)) return $"-f alsa -i \"{name}\"";
            if (pulse?.Contains(name!) == true) return $"-f pulse -i \"{name}\"";
        }
        if (pulse?.Any(s => !s.EndsWith(".monitor")) == true) return "-f pulse -i default";
        return alsa.Count > 0 ? "-f alsa -i default" : null;
    }

    private static string? MonitorInput()
    {
        var monitors = PulseSources()?.Where(s => s.EndsWith(".monitor")).ToList();
        if (monitors is not { Count: > 0 }) return null;
        var defaultSink = RunTool("pactl", "get-default-sink", 3000).Out.Trim() + ".monitor";
        var pick = monitors.FirstOrDefault(m => m == defaultSink) ?? monitors[0];
        return $"-f pulse -i \"{pick}\"";
    }

    private static List<string>? PulseSources()
    {
        var (code, output, _) = RunTool("pactl", "list short sources", 3000);
        if (code != 0) return null;
        return output.Split('\n').Select(l => l.Split('\t')).Where(c => c.Length > 1).Select(c => c[1]).ToList();
    }

    // ---- devices -----------------------------------------------------------

    public static List<RecordableCamera> GetSystemVideoCaptureDevices()
    {
        var list = new List<RecordableCamera>();
        const string root = "/sys/class/video4linux";
        if (!Directory.Exists(root)) return list;
        foreach (var dir in Directory.GetDirectories(root).OrderBy(x => x, StringComparer.Ordinal))
        {
            var device = "/dev/" + Path.GetFileName(dir);
            if (!File.Exists(device)) continue;
            // A camera's extra nodes (metadata) have an index above 0.
            if (ReadText(Path.Combine(dir, "index")) is { } index && index != "0") continue;
            list.Add(new RecordableCamera(device, ReadText(Path.Combine(dir, "name")) ?? device));
        }
        return list;
    }

    public static List<AudioDevice> GetSystemAudioDevices(AudioDeviceSource source)
    {
        var list = new List<AudioDevice>();
        if (source != AudioDeviceSource.OutputDevices) list.AddRange(AlsaDevices("arecord", "capture"));
        if (source != AudioDeviceSource.InputDevices) list.AddRange(AlsaDevices("aplay", "playback"));
        return list.GroupBy(d => d.DeviceName).Select(g => g.First()).ToList();
    }

    /// <summary>From `arecord -L` / `aplay -L` where installed, else from /proc/asound/pcm.</summary>
    private static IEnumerable<AudioDevice> AlsaDevices(string tool, string direction)
    {
        var (code, output, _) = RunTool(tool, "-L", 3000);
        if (code == 0)
        {
            var lines = output.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                var name = lines[i];
                if (name.Length == 0 || char.IsWhiteSpace(name[0]) || name == "null") continue;
                var description = i + 1 < lines.Length && lines[i + 1].StartsWith(" ") ? lines[i + 1].Trim() : name;
                yield return new AudioDevice(name, description);
            }
            yield break;
        }
        if (ReadText("/proc/asound/pcm") is not { } pcm) yield break;
        foreach (var line in pcm.Split('\n'))
        {
            // "00-00: ALC887 Analog : ALC887 Analog : playback 1 : capture 1"
            var parts = line.Split(new[] { " : " }, StringSplitOptions.None);
            var head = parts[0].Split(new[] { ':' }, 2);
            var ids = head[0].Split('-');
            if (ids.Length != 2 || !parts.Skip(1).Any(p => p.Trim().StartsWith(direction))) continue;
            var friendly = parts.Length > 1 ? parts[1].Trim() : head.Length > 1 ? head[1].Trim() : head[0];
            yield return new AudioDevice($"plughw:{int.Parse(ids[0])},{int.Parse(ids[1])}", friendly);
        }
    }

    // ---- helpers -----------------------------------------------------------

    private static (int Code, string Out, string Err) RunTool(string file, string args, int timeoutMs)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
            })!;
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return (-1, "", "timed out"); }
            p.WaitForExit();
            return (p.ExitCode, output.Result, error.Result);
        }
        catch (Exception e) { return (-1, "", e.Message); }
    }

    private static string? ReadText(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; } catch { return null; }
    }

    private static void DeleteDir(string? dir)
    {
        try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
    }

    private void Log(string message)
    {
        if (_options.LogOptions is not { IsLogEnabled: true, LogFilePath: { Length: > 0 } file }) return;
        lock (_options.LogOptions)
            try { File.AppendAllText(file, $"{DateTime.Now:O} {message}{Environment.NewLine}"); } catch { }
    }
}
