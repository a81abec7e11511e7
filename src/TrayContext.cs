using System.Diagnostics;
using System.Drawing;
using CalleVio.Win.Ui;
using System.Windows.Forms;

namespace CalleVio.Win;

/// <summary>
/// Tray-resident controller for every capture flow. It owns the single phase state machine; each
/// start path checks or sets _phase, and each path sets it back to Idle on cancel, failure or
/// completion.
/// </summary>
internal sealed class TrayContext : ApplicationContext, Ui.IFlyoutHost
{
    /// <summary>
    /// Idle is the only phase in which new captures start. Selecting, Recording, Processing and
    /// Uploading block hotkeys except Stop, which is accepted while Recording.
    /// </summary>
    private enum Phase { Idle, Selecting, Recording, Processing, Uploading }

    private readonly Settings _settings = Settings.Load();
    private readonly AuthService _auth = new();
    private readonly RecorderService _recorder = new();
    private readonly UpdateService _updates = new();
    private readonly ApiClient _api;
    private readonly NotifyIcon _tray;
    private readonly HotKeyWindow _hotKeys;
    private readonly System.Windows.Forms.Timer _elapsedTimer = new() { Interval = 1000 };
    /// <summary>
    /// 4 hours in milliseconds (4 × 60 × 60 × 1000 = 14,400,000). Each tick runs a quiet update
    /// check and a session probe.
    /// </summary>
    private readonly System.Windows.Forms.Timer _updateTimer = new() { Interval = 4 * 60 * 60 * 1000 };
    // Recording pauses: the saved portion (frozen while paused) plus the running segment since the
    // last resume.
    private TimeSpan _recordedElapsed;
    private DateTime? _recordingSegmentStart;
    private bool _recordingPaused;
    /// <summary>
    /// Example: 40s saved before a pause, plus a segment resumed 5s ago, gives 45s. While paused
    /// the segment start is null, so the value stays frozen.
    /// </summary>
    private TimeSpan CurrentElapsed => _recordedElapsed +
        (_recordingSegmentStart is { } start ? DateTime.Now - start : TimeSpan.Zero);
    private RecordingBorderForm? _recordingBorder;
    private RecordingHudWindow? _recordingHud;
    private Phase _phase = Phase.Idle;

    // Control panel.
    private ControlPanelWindow? _controlPanel;

    // Tray flyout, opened from the tray icon.
    private FlyoutWindow? _flyout;
    private DateTime _phaseChangedAt = DateTime.UtcNow;
    private ShareLink? _lastLink;
    private string? _signedInAs;             // display name, once known

    /// <summary>Watches the data folder for protocol hand-offs from running callevio:// links.</summary>
    private System.IO.FileSystemWatcher? _protocolWatch;
    // Guards against a second StartRecording while one is still starting.
    private bool _startingRecording;

    // A capture that fails mid-recording retries on the same display and region with the next
    // fallback — compatibility capture engine first, then software video encoding — and the
    // fallback stays on for that display.
    private bool _recordingAsGif;            // capture was started from the GIF hotkey this cycle
    /// <summary>
    /// Reset at every StartRecording, so each recording gets one auto-stop from the 10-second GIF
    /// cap.
    /// </summary>
    private bool _gifStopIssued;             // the 10-second GIF cap already stopped this recording
    private Screen? _recordingScreen;
    private Rectangle? _recordingRegion;

    /// <summary>
    /// How long link and text toasts stay up, in milliseconds.
    /// </summary>
    private const int LinkToastMs = 3000;

    public TrayContext()
    {
        // The API client reuses this AuthService, so sign-in state is shared between uploads and
        // the tray.
        _api = new ApiClient(_auth);
        Directory.CreateDirectory(Config.CapturesFolder);

        _hotKeys = new HotKeyWindow();
        // Re-posts through the hotkey window's handle so OnHotKey always runs on the UI thread
        // that owns the forms and timers.
        _hotKeys.HotKeyPressed += action =>
        {
            _hotKeys.BeginInvoke(new Action(() => OnHotKey(action)));
        };

        _tray = new NotifyIcon
        {
            Icon = BrandIcons.Idle,
            Text = Loc.T("CalleVio"),
            Visible = true
        };

        // Register returns the actions whose combos another app already holds. The retry timer
        // below keeps trying those.
        NotifyHotKeyFailures(_hotKeys.Register(HotKeyCombos.FromSettings(_settings)));

        // If another app drops a combo later (Snagit closing, a removable keyboard's software
        // unloading), pick it back up on its own instead of asking the user to restart CalleVio.
        var hotKeyRetry = new System.Windows.Forms.Timer { Interval = 60_000 };
        hotKeyRetry.Tick += (_, _) =>
        {
            // Nothing failed, so there is nothing to retry; this avoids re-registering every
            // minute.
            if (_hotKeys.Failed.Count == 0) return;
            var restored = _hotKeys.RetryFailed();
            if (restored.Count > 0)
            {
                Notify(Loc.T("Hotkeys restored"), Loc.T("{hotkeys} work now — the other app released the combination.", ("hotkeys", string.Join(", ", restored.Select(HotKeyCombos.TitleFor)))));
                RefreshUi();
            }
        };
        hotKeyRetry.Start();

        // Both mouse buttons open the same flyout; there is no separate context menu.
        _tray.MouseClick += (_, e) => { if (e.Button is System.Windows.Forms.MouseButtons.Left or System.Windows.Forms.MouseButtons.Right) ToggleFlyout(); };
        // Mono's NotifyIcon never clears its double-click flag, so no MouseClick would follow the first double click.
        _tray.MouseDoubleClick += (_, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left) ShowControlPanel(); typeof(NotifyIcon).GetField("double_click", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.SetValue(_tray, false); };

        _elapsedTimer.Tick += (_, _) =>
        {
            _flyout?.UpdateElapsed(CurrentElapsed, _recordingPaused);
            _recordingHud?.SetElapsed(CurrentElapsed, _recordingPaused);
            _controlPanel?.SetStopLabel(Loc.T("■  Stop Recording ({elapsed})", ("elapsed", $"{CurrentElapsed:m\\:ss}")));
            // The 2 GB check runs on the same one-second clock as the elapsed display.
            StopIfAtShareLimit();
            // Counts elapsed recording time, not wall time, so time spent paused does not use up
            // the 10-second GIF cap.
            if (_recordingAsGif && !_gifStopIssued && CurrentElapsed.TotalSeconds >= 10)
            {
                _gifStopIssued = true;
                StopRecording();   // GIFs are capped at 10s — stop at the cap and convert
            }
        };

        // Seed the sign-in label from the last known session (no network work).
        _signedInAs = _settings.DisplayName;

        // UpdateReady may be raised off the UI thread, so it is marshalled like the hotkey
        // handler.
        _updates.UpdateReady += () => _hotKeys.BeginInvoke(new Action(() =>
        {
            RefreshUi();
            Notify(Loc.T("Update ready"), Loc.T("CalleVio {version} will install when you restart the app.", ("version", _updates.PendingVersion ?? "")));
        }));

        // The returned tasks are not awaited. Each async method catches or logs its own errors.
        _updateTimer.Tick += (_, _) => { CheckForUpdatesQuietlyAsync(); VerifySessionAsync(announce: true); };
        _updateTimer.Start();

        // Check once now, then every 4 hours. Fire-and-forget.
        CheckForUpdatesQuietlyAsync();

        // Wires logging into diagnostics, and lets Diagnostics trigger automatic sends through
        // this instance.
        FileLog.OnWrite = Diagnostics.Observe;
        Diagnostics.SendAsync = automatic => SendDiagnosticsAsync(automatic);
        // The name is read at event time, so auth events carry whoever is signed in at that
        // moment, or an empty string.
        _auth.OnAuthEvent = (name, code) => _api.ReportAuthEvent(name, code, _signedInAs ?? "");

        RefreshUi();

        // Restore the signed-in label in the background.
        InitSignInStateAsync();
        // Runs after the tray icon exists, because recovery reports itself through a balloon.
        RecoverFromCaptureCrash();

        // callevio:// recording hand-off: this instance also handles links meant for a running one.
        ProtocolActivation.Register();
        WatchProtocolFile();
        var protocolBoot = new System.Windows.Forms.Timer { Interval = 700 };
        // The delay gives the message loop time to start. The timer fires once, then stops and
        // disposes itself.
        protocolBoot.Tick += (_, _) => { protocolBoot.Stop(); protocolBoot.Dispose(); HandleProtocolUrl(ProtocolActivation.CommandLineUrl()); };
        protocolBoot.Start();

        // The welcome flag is saved inside ShowWelcome, so it shows only once even if the app
        // exits right after.
        if (!_settings.WelcomeShown)
        {
            // Show the welcome after the first screen (balloons need the tray icon up).
            var welcome = new System.Windows.Forms.Timer { Interval = 900 };
            welcome.Tick += (_, _) => { welcome.Stop(); welcome.Dispose(); ShowWelcome(); };
            welcome.Start();
        }
    }

    private void ShowWelcome()
    {
        // Saved before anything is shown, so a crash in the welcome UI cannot repeat it on every
        // launch.
        _settings.WelcomeShown = true;
        _settings.Save();
        Notify(Loc.T("Welcome to CalleVio!"), Loc.T("CalleVio is in the system tray, near the clock. Click the icon to record, or open CalleVio Window from the menu."));
        ShowControlPanel();
    }

    /// <summary>
    /// Another callevio:// invocation (a browser click) hands over its URL and exits. If we're the
    /// instance running, we catch it ourselves: watch the data folder for the hand-off file, and handle
    /// our own argv on boot (covers the race where the protocol process arrived before this one).
    /// </summary>
    private void WatchProtocolFile()
    {
        try
        {
            Directory.CreateDirectory(Config.DataFolder);
            // The watcher filters on the hand-off file name. Created covers a fresh write; Changed
            // covers an overwrite of a file that was not yet drained.
            _protocolWatch = new FileSystemWatcher(Config.DataFolder, "protocol.url")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            // Watcher events arrive on a thread-pool thread; DrainProtocolFile hops back to the UI
            // thread.
            _protocolWatch.Created += (_, _) => DrainProtocolFile();
            _protocolWatch.Changed += (_, _) => DrainProtocolFile();
        }
        catch (Exception e)
        {
            FileLog.Write("protocol watch failed: " + e.Message);
        }
    }

    /// <summary>
    /// One write can raise both Created and Changed. The existence check plus delete-after-read
    /// makes the second event a no-op, except when the two race.
    /// </summary>
    private void DrainProtocolFile()
    {
        string url;
        try
        {
            if (!File.Exists(ProtocolActivation.PendingPath)) return;
            url = File.ReadAllText(ProtocolActivation.PendingPath);
            // The file is deleted before handling, so a URL that fails to handle is not retried on
            // the next event.
            File.Delete(ProtocolActivation.PendingPath);
            RunOnUi(() => HandleProtocolUrl(url));
        }
        catch (Exception e)
        {
            FileLog.Write("protocol drain failed: " + e.Message);
        }
    }

    private static void RunOnUi(Action action)
    {
        // Posting goes through the Avalonia dispatcher. If that throws, the action runs inline on
        // the calling thread.
        try { Avalonia.Threading.Dispatcher.UIThread.Post(action); }
        catch { action(); }
    }

    private void HandleProtocolUrl(string? url)
    {
        // Only record links act, and only when idle; a link that arrives mid-capture is dropped.
        if (!ProtocolActivation.IsRecord(url) || _phase != Phase.Idle) return;
        FileLog.Write("protocol: record");
        StartAreaRecording();
    }

    /// <summary>
    /// The capture marker is cleared whenever a recording ends or fails, so one still present on the
    /// next launch means the process died mid-capture — typically the Desktop Duplication driver
    /// taking the app down natively. Switch that display to the next fallback (compatibility engine,
    /// then software encoding), tell the user what happened, and log the OS's own account of the
    /// crash (the Windows Error Reporting event) so a report has something concrete to point at.
    /// </summary>
    private void RecoverFromCaptureCrash()
    {
        var attempt = CaptureAttempt.ReadPending();
        if (attempt is null) return;
        // The marker is cleared first. If anything below crashes, the next launch finds no marker
        // and does not loop.
        CaptureAttempt.End();   // never retry-loop if the recovery path itself crashes
        FileLog.Write($"previous session died during a recording on {attempt.DeviceName} ({attempt.DisplayLabel}) started {attempt.StartedUtc:O}; engine={(attempt.CompatibilityEngine ? "WGC" : "DD")}, encoding={(attempt.SoftwareEncoding ? "software" : "hardware")}");
        CrashDiagnostics.LogWindowsErrorReport(attempt.StartedUtc);

        string change;
        // The fallback order is the same as in AdvanceCaptureFallback: compatibility engine first,
        // then software encoding, then nothing is left.
        if (!attempt.CompatibilityEngine)
        {
            // Contains guards against duplicate entries when the same display crashes more than
            // once.
            if (!_settings.CompatibilityCaptureDisplays.Contains(attempt.DeviceName))
                _settings.CompatibilityCaptureDisplays.Add(attempt.DeviceName);
            change = "switched that display to the compatibility capture engine";
        }
        else if (!attempt.SoftwareEncoding)
        {
            if (!_settings.SoftwareEncodingDisplays.Contains(attempt.DeviceName))
                _settings.SoftwareEncodingDisplays.Add(attempt.DeviceName);
            change = "switched that display to software video encoding";
        }
        else
        {
            change = "every fallback is already on — please send CalleVio.log and ScreenRecorderLib.log to support";
        }
        _settings.Save();
        FileLog.Write("capture crash recovery: " + change);
        // The change text is translated here, after the untranslated form was written to the log.
        Notify(Loc.T("Last recording crashed CalleVio"), Loc.T("Recording on \"{display}\" took the app down; {change}. Try the recording again.", ("display", attempt.DisplayLabel), ("change", Loc.T(change))));
    }

    /// <summary>Restore the signed-in account label from what's cached, then check it against the server.</summary>
    private async Task InitSignInStateAsync()
    {
        try
        {
            // A null name means no cached account. Stale sign-in state is cleared, and the server
            // check below is skipped because _signedInAs is null.
            var name = await _auth.GetSignedInNameAsync();
            if (name is null)
            {
                _signedInAs = null;
                _settings.DisplayName = null;
                _settings.Save();
            }
            else if (_signedInAs is null)
            {
                // A name already seeded from settings is kept; the token's name only fills a
                // blank.
                _signedInAs = name;    // cached full name in the token? show it instantly
            }
            RefreshUi();

            // Reconcile "Signed in as" with the server now instead of waiting for the first timer
            // tick (4 hours).
            await VerifySessionAsync(announce: true);
        }
        catch (Exception e)
        {
            FileLog.Write("sign-in state check failed: " + e.Message);
        }
    }

    /// <summary>
    /// Check that the cached sign-in still works against the server. A definite "no" clears the
    /// sign-in state (with a toast when <paramref name="announce"/> is set); inconclusive results
    /// keep the current session. A confirmed sign-in refreshes the cached name.
    /// </summary>
    private async Task VerifySessionAsync(bool announce)
    {
        // Skipped when nobody is signed in, so the 4-hour tick never probes or announces for a
        // signed-out user.
        if (_signedInAs is null) return;
        bool? valid = await _auth.ProbeSessionAsync();
        // A valid session also refreshes the display name, which may have changed on the server.
        if (valid is true) { UpdateSignedInName(); return; }
        if (valid is not false)
        {
            // Inconclusive (offline, a server hiccup): keep trusting the session we have.
            return;
        }
        // Only a definite false reaches here; null (inconclusive) returned above.
        _signedInAs = null;
        _settings.DisplayName = null;
        _settings.Save();
        RefreshUi();
        if (announce)
            Notify(Loc.T("Signed out of CalleVio"), Loc.T("Your sign-in expired. Choose Sign In… from the CalleVio tray menu to keep sharing recordings."));
    }

    /// <summary>Refresh the cached full name; fill in a blank (first-time setup) silently.</summary>
    private void UpdateSignedInName()
    {
        // Writes only when the name actually changed, avoiding a settings save and UI refresh
        // after every upload.
        string? name = _auth.LastDisplayName;
        if (name != null && name != _signedInAs)
        {
            _signedInAs = name;
            _settings.DisplayName = name;
            _settings.Save();
            RefreshUi();
            _controlPanel?.RefreshSignedIn();
        }
    }

    // ---- Tray flyout --------------------------------------------------------

    private void ToggleFlyout()
    {
        // The flyout is created lazily on first click and then reused.
        _flyout ??= new FlyoutWindow(this);
        _flyout.Toggle();
    }

    private void RefreshUi()
    {
        // The icon shows recording or paused only while Recording; every other phase shows the
        // idle icon.
        _tray.Icon = _phase != Phase.Recording ? BrandIcons.Idle
            : _recordingPaused ? BrandIcons.Paused : BrandIcons.Recording;
        // A hidden flyout is not refreshed; it is expected to read the host's state when shown.
        if (_flyout?.IsVisible == true) _flyout.Refresh();
    }

    /// <summary>
    /// Region Share runs as its own process so its overlay and drag feel exactly like a native
    /// selection (drawing it inside CalleVio's process read as slow/wobbly). The child is a normal
    /// --region-share launch.
    /// </summary>
    private static void LaunchRegionShare()
    {
        try
        {
            // Starts the same executable with the --region-share switch. On failure it only logs;
            // the user is not notified.
            Process.Start(new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath, "--region-share")
            { UseShellExecute = false });
        }
        catch (Exception e)
        {
            FileLog.Write($"Region Share launch failed: {e}");
        }
    }

    private void OnHotKey(HotKeyWindow.HotKeyAction action)
    {
        switch (action)
        {
            // While recording, either record hotkey stops the recording, whichever one started it.
            case HotKeyWindow.HotKeyAction.ToggleAreaRecording when _phase == Phase.Recording:
            case HotKeyWindow.HotKeyAction.ToggleFullScreenRecording when _phase == Phase.Recording:
                StopRecording(); break;
            case HotKeyWindow.HotKeyAction.ToggleAreaRecording when _phase == Phase.Idle:
                StartAreaRecording(); break;
            case HotKeyWindow.HotKeyAction.ToggleFullScreenRecording when _phase == Phase.Idle:
                // A full-screen record targets the display under the mouse pointer.
                StartRecording(Screen.FromPoint(Cursor.Position), null); break;
            case HotKeyWindow.HotKeyAction.Screenshot when _phase == Phase.Idle:
                TakeScreenshot(); break;
            case HotKeyWindow.HotKeyAction.ScreenshotToClipboard when _phase == Phase.Idle:
                TakeScreenshotToClipboard(); break;
            case HotKeyWindow.HotKeyAction.QuickRecord when _phase == Phase.Idle:
                QuickRecordLastSelection(); break;
            case HotKeyWindow.HotKeyAction.DelayedScreenshot when _phase == Phase.Idle:
                TakeScreenshot(delaySeconds: _settings.ScreenshotDelaySeconds); break;
            case HotKeyWindow.HotKeyAction.ScreenshotAnnotate when _phase == Phase.Idle:
                TakeScreenshot(forceAnnotate: true); break;
            case HotKeyWindow.HotKeyAction.GifRecording when _phase == Phase.Idle:
                StartGifRecording(); break;
            case HotKeyWindow.HotKeyAction.CopyTextFromScreen when _phase == Phase.Idle:
                TakeScreenshotToText(); break;
            default:
            {
                // Measures how long the current phase has lasted, for the log line and the
                // stuck-overlay check.
                var inPhase = DateTime.UtcNow - _phaseChangedAt;
                FileLog.Write($"hotkey {action} ignored: phase {_phase} for {inPhase:mm\\:ss}");
                // A selection that stays up for minutes means the overlay is stuck; a hotkey press
                // cancels it.
                if (_phase == Phase.Selecting && inPhase > TimeSpan.FromMinutes(2))
                {
                    FileLog.Write("selection overlay looks wedged — cancelling it");
                    RegionSelector.CancelPending();
                }
                break;
            }
        }
    }

    /// <summary>
    /// Start recording with the "drag an area" selector (used by the hotkey and the tray menu).
    /// Esc cancels.
    /// </summary>
    private async void StartAreaRecording()
    {
        // A start already under way (a full-screen countdown keeps the phase Idle) takes no second
        // one: no selection opens, and a GIF request's flag goes with it.
        if (_startingRecording) { _recordingAsGif = false; return; }
        // Entering Selecting first keeps any further hotkey presses out of the Idle branches while
        // the overlay is up.
        SetPhase(Phase.Selecting);
        (Screen screen, Rectangle region)? selection;
        try { selection = await RegionSelector.SelectAsync(); }
        catch (Exception e)
        {
            // The GIF flag is cleared on every exit that does not reach StartRecording, so a later
            // normal recording does not become a GIF.
            _recordingAsGif = false;
            SetPhase(Phase.Idle);
            Notify(Loc.T("Couldn't select an area"), e.Message);
            FileLog.Write($"region selection failed: {e}");
            return;
        }
        // A null selection means the user cancelled with Esc.
        if (selection is null) { _recordingAsGif = false; SetPhase(Phase.Idle); return; }   // cancelled
        var (screen, region) = selection.Value;
        FileLog.Write($"area recording: {screen.DeviceName} {screen.Bounds} region {region}");
        StartRecording(screen, region);
    }

    private void StartGifRecording()
    {
        // The flag is set before selection starts; PublishAsync reads it and clears it.
        _recordingAsGif = true;   // GIFs are always short — cap at 10s and stop the recording
        StartAreaRecording();
    }

    /// <summary>
    /// 2 × 1024³ = 2,147,483,648 bytes. The same cap is used for auto-stop, after stopping, and for
    /// dropped or picked files.
    /// </summary>
    private const long MaxShareBytes = 2L * 1024 * 1024 * 1024;   // the 2 GB upload ceiling

    /// <summary>
    /// Start capturing a display (or a region of it) after a short countdown. The retry after a
    /// failed capture skips the countdown.
    /// </summary>
    private async void StartRecording(Screen screen, Rectangle? region, bool skipCountdown = false)
    {
        // Guards re-entry during the awaited countdown and delay, and also a recorder that is
        // already running.
        if (_startingRecording || _recorder.IsRecording) return;
        _startingRecording = true;
        // Remembered so OnRecordingFailed can retry on the same display and crop.
        _recordingScreen = screen;
        _recordingRegion = region;
        var path = Path.Combine(Config.CapturesFolder, CaptureName("Screen Recording", "mp4"));
        try
        {
            // The border only appears for area captures. A retry keeps the existing border instead
            // of adding a second one.
            if (region is { } area && _recordingBorder == null)
            {
                _recordingBorder = new RecordingBorderForm(area);
                _recordingBorder.Show();
            }

            if (!skipCountdown)
            {
                using var countdown = new CountdownForm(region ?? screen.Bounds, 3, showCountdownNumber: false);
                // A false result means the countdown was cancelled, so state unwinds to Idle
                // without touching the recorder.
                if (!await countdown.RunAsync())
                {
                    HideRecordingBorder();
                    _recordingAsGif = false;
                    SetPhase(Phase.Idle);
                    return;
                }
            }

            // Short pause before capturing the poster frame, mirroring the wait in the screenshot
            // paths.
            await Task.Delay(150);
            // The start frame doubles as the video's poster.
            try { ScreenshotService.Capture(region ?? screen.Bounds, Posters.PathFor(path)); }
            catch (Exception e) { FileLog.Write("poster capture failed: " + e.Message); }

            // Attached before Start so a failure raised during startup still reaches the fallback
            // logic.
            _recorder.Failed = OnRecordingFailed;
            _shareLimitStopIssued = false;
            _gifStopIssued = false;
            bool compatibility = _settings.CompatibilityCaptureMode || _settings.CompatibilityCaptureDisplays.Contains(screen.DeviceName);
            // A display on a different adapter from the primary forces the compatibility engine
            // for this run only; the setting is not saved.
            if (!compatibility && DisplayAdapters.IsOnDifferentAdapterThanPrimary(screen, out var adapter, out var primaryAdapter))
            {
                compatibility = true;
                FileLog.Write($"display {screen.DeviceName} is on \"{adapter}\" while the primary is on \"{primaryAdapter}\" — using Windows Graphics Capture");
            }
            bool softwareEncoding = _settings.SoftwareEncodingDisplays.Contains(screen.DeviceName);
            // The marker is written before the recorder starts. If the native start crashes the
            // process, the next launch sees it and applies a fallback.
            CaptureAttempt.Begin(new CaptureAttempt
            {
                DeviceName = screen.DeviceName,
                DisplayLabel = MonitorNames.For(screen),
                CompatibilityEngine = compatibility,
                SoftwareEncoding = softwareEncoding,
                StartedUtc = DateTime.UtcNow
            });
            _recorder.Start(screen, region, _settings.MicEnabled, _settings.SystemAudioEnabled, path, compatibility, softwareEncoding,
                _settings.MicDeviceName, _settings.CameraDeviceName, _settings.CameraCorner);

            // Saved only after Start succeeds, so quick-record repeats the last selection that
            // actually began recording. The region is stored as X, Y, Width, Height.
            _settings.LastRecordScreenDeviceName = screen.DeviceName;
            _settings.LastRecordRegion = region is { } r ? new[] { r.X, r.Y, r.Width, r.Height } : null;
            _settings.Save();

            _recordedElapsed = TimeSpan.Zero;
            _recordingSegmentStart = DateTime.Now;
            _recordingPaused = false;
            _recordingHud = new RecordingHudWindow(screen, region, !_settings.MicEnabled && !_settings.SystemAudioEnabled);
            _recordingHud.StopClicked += StopRecording;
            _recordingHud.PauseToggleClicked += TogglePauseRecording;
            _recordingHud.DiscardClicked += DiscardRecording;
            _recordingHud.Show();
            // Phase becomes Recording last, so OnRecordingFailed (which needs Recording) only acts
            // once the HUD and clock exist.
            SetPhase(Phase.Recording);
            _elapsedTimer.Start();
        }
        catch (Exception e)
        {
            // The marker is cleared because a managed failure is not a crash; leaving it would
            // trigger crash recovery on the next launch.
            CaptureAttempt.End();
            HideRecordingBorder();
            _recordingAsGif = false;
            SetPhase(Phase.Idle);
            // A missing ScreenRecorderLib assembly gets its own message; any other exception shows
            // its own text.
            var message = e is FileNotFoundException { FileName: { } missing } && missing.Contains("ScreenRecorderLib")
                ? Loc.T("CalleVio's recording component is missing — your antivirus may have quarantined it. Restore it from quarantine or reinstall CalleVio.")
                : e.Message;
            Notify(Loc.T("Couldn't start recording"), message);
            FileLog.Write($"start recording failed: {e}");
        }
        finally
        {
            // Cleared on every path, including cancel and failure, so a later start is never
            // blocked.
            _startingRecording = false;
        }
    }

    /// <summary>
    /// The recorder reported a failed capture. Retry on the same display and region with the next
    /// fallback (no countdown); once every fallback is on, give up and tell the user.
    /// </summary>
    private void OnRecordingFailed(string error)
    {
        // Ignores failures reported after the recording already stopped, was discarded, or was
        // never fully started.
        if (_phase != Phase.Recording) return;
        var screen = _recordingScreen;
        var region = _recordingRegion;
        _elapsedTimer.Stop();
        _recordingSegmentStart = null;
        _recordingPaused = false;
        HideRecordingHud();
        // Detached before Abandon so the abandoned recorder cannot report into this handler again.
        _recorder.Failed = null;
        _recorder.Abandon();
        // A failure handled here is not a crash, so the marker must not survive into the next
        // launch.
        CaptureAttempt.End();
        FileLog.Write("recording failed: " + error);
        // The fallback step is saved per display before retrying, so it persists even if the retry
        // fails too.
        if (screen != null && AdvanceCaptureFallback(screen.DeviceName))
        {
            FileLog.Write("retrying capture on " + screen.DeviceName + " with the next engine");
            Notify(Loc.T("Trying a different capture method"), Loc.T("The first method failed on this display. Recording will start again."));
            // The border and GIF flag stay as they are so the retry records the same thing. The
            // retry skips the countdown.
            StartRecording(screen, region, skipCountdown: true);
            return;
        }
        HideRecordingBorder();
        _recordingAsGif = false;
        SetPhase(Phase.Idle);
        Notify(Loc.T("Recording stopped"), Loc.T("The screen capture failed: {error}", ("error", error)));
    }

    /// <summary>Walk away from the failed capture approach toward software encoding; false = exhausted.</summary>
    private bool AdvanceCaptureFallback(string deviceName)
    {
        // The global compatibility setting counts as the first fallback already being on, so that
        // step is skipped.
        if (!_settings.CompatibilityCaptureMode && !_settings.CompatibilityCaptureDisplays.Contains(deviceName))
        {
            _settings.CompatibilityCaptureDisplays.Add(deviceName);
            _settings.Save();
            return true;
        }
        if (!_settings.SoftwareEncodingDisplays.Contains(deviceName))
        {
            _settings.SoftwareEncodingDisplays.Add(deviceName);
            _settings.Save();
            return true;
        }
        return false;
    }

    private bool _shareLimitStopIssued;

    /// <summary>
    /// Safety net in the recording clock tick: a recording that somehow crosses the share ceiling
    /// stops itself and uploads instead of running into a failed-upload surprise later.
    /// </summary>
    private void StopIfAtShareLimit()
    {
        // Skipped if the stop was already issued, if not recording, or if the recorder has no file
        // path yet.
        if (_shareLimitStopIssued || _phase != Phase.Recording || _recorder.FilePath is not { } path) return;
        long size;
        try { size = new FileInfo(path).Length; }
        catch (IOException) { return; }   // caught mid-finalize
        // The stop comes 64 MB short of the ceiling: the recorder writes on until it lands and then
        // finalizes, and the finished file must stay within the cap to be shared.
        if (size < MaxShareBytes - 64L * 1024 * 1024) return;
        // Set before stopping so later ticks do not issue a second stop. It resets at the next
        // StartRecording.
        _shareLimitStopIssued = true;
        FileLog.Write("auto-stop: recording reached the 2 GB share limit");
        Notify(Loc.T("Recording stopped at the 2 GB limit"), Loc.T("Videos over 2 GB can't be shared. Everything up to here is being saved and shared."));
        StopRecording();
    }

    /// <summary>
    /// Re-record the last picked selection — same display, same crop — without opening the drag
    /// selector again. Does nothing unless idle.
    /// </summary>
    private void QuickRecordLastSelection()
    {
        // Needs a saved display name. A missing or malformed region falls back to full-screen on
        // that display.
        if (_phase != Phase.Idle || _settings.LastRecordScreenDeviceName is not { } device) return;
        var screen = Screen.AllScreens.FirstOrDefault(s => s.DeviceName == device);
        if (screen == null)
        {
            Notify(Loc.T("Can't record again"), Loc.T("The display from the last recording isn't connected. Pick a new selection."));
            return;
        }
        // Only a four-element array is treated as a crop; anything else records the whole display.
        Rectangle? region = _settings.LastRecordRegion is { Length: 4 } r
            ? new Rectangle(r[0], r[1], r[2], r[3]) : null;
        StartRecording(screen, region);
    }

    /// <summary>
    /// Discarding stops the recorder and deletes its output and poster; there is no upload.
    /// </summary>
    private async void DiscardRecording()
    {
        // Stop the clock and take down the recording overlays.
        _elapsedTimer.Stop();
        _recordingSegmentStart = null;
        _recordingPaused = false;
        // Cleared so the next upload is not treated as a GIF.
        _recordingAsGif = false;

        HideRecordingBorder();
        HideRecordingHud();

        // Processing keeps hotkeys out while the recorder is finalizing.
        SetPhase(Phase.Processing);
        string? partialFile = null;
        try { partialFile = await _recorder.StopAsync(); }
        catch (Exception e) { FileLog.Write("discard: stop failed: " + e.Message); }

        // The marker is cleared even if StopAsync threw.
        CaptureAttempt.End();
        if (partialFile != null)
        {
            try
            {
                File.Delete(partialFile);
                Posters.Delete(partialFile);   // the start-frame poster goes with it
            }
            catch (Exception e) { FileLog.Write("discard: cleanup failed: " + e.Message); }
        }

        SetPhase(Phase.Idle);
        Notify(Loc.T("Recording discarded"), Loc.T("Nothing was saved or uploaded."));
    }

    private async void StopRecording()
    {
        // The clock stops first so a tick cannot run the GIF-cap or share-limit checks and call
        // StopRecording again during the await.
        _elapsedTimer.Stop();
        _recordingSegmentStart = null;
        _recordingPaused = false;
        HideRecordingBorder();
        HideRecordingHud();
        SetPhase(Phase.Processing);

        try
        {
            var file = await _recorder.StopAsync();
            // The recorder ended normally, so the crash marker goes away.
            CaptureAttempt.End();
            // Over the cap, the file stays on disk and is not uploaded.
            if (new FileInfo(file).Length > MaxShareBytes)
            {
                SetPhase(Phase.Idle);
                Notify(Loc.T("Video too large"), Loc.T("Videos over 2 GB can't be shared. The file is saved in Videos\\CalleVio."));
                return;
            }

            // The second value says whether the title is still the default; the server receives it
            // with the share.
            var (renamed, titleIsDefault) = await MaybeRenameAsync(file, Loc.T("recording"));
            file = renamed;

            await PublishAsync(file, "video/mp4", isScreenshot: false, titleIsDefault: titleIsDefault);
        }
        catch (Exception e)
        {
            // Also cleared here because StopAsync may have thrown before the first End.
            CaptureAttempt.End();
            SetPhase(Phase.Idle);
            Notify(Loc.T("Recording failed"), e.Message);
            FileLog.Write($"stop recording failed: {e}");
        }
    }

    private void HideRecordingBorder()
    {
        _recordingBorder?.Close();
        _recordingBorder = null;
    }

    private void HideRecordingHud()
    {
        _recordingHud?.Close();
        _recordingHud = null;
    }

    /// <summary>Pause or resume the running recording and reflect it in the Control Panel + tray icon.</summary>
    private void TogglePauseRecording()
    {
        // Pause only applies while recording; calls in other phases are ignored.
        if (_phase != Phase.Recording) return;
        if (_recordingPaused)
        {
            _recorder.Resume();
            _recordingSegmentStart = DateTime.Now;
            _recordingPaused = false;
        }
        else
        {
            _recorder.Pause();
            // The running segment is folded into the saved total before its start is cleared; the
            // reverse order would drop it.
            _recordedElapsed = CurrentElapsed;     // freeze the saved portion
            _recordingSegmentStart = null;
            _recordingPaused = true;
        }
        _recordingHud?.SetElapsed(CurrentElapsed, _recordingPaused);
        _controlPanel?.SetPaused(_recordingPaused);
        RefreshUi();
    }

    // ---- Control panel ------------------------------------------------------


    /// <summary>
    /// Singleton control panel window. One instance only — if already open, focuses it instead of
    /// opening a duplicate.
    /// </summary>
    private void ShowControlPanel()
    {
        if (_controlPanel == null)
        {
            // The name is passed as a callback so the panel always reads the current sign-in name.
            _controlPanel = new ControlPanelWindow(_api, () => _signedInAs);
            _controlPanel.UploadVideoClicked += UploadExistingVideo;
            _controlPanel.StopRecordingClicked += StopRecording;
            _controlPanel.PauseToggleClicked += TogglePauseRecording;
            _controlPanel.DiscardClicked += DiscardRecording;
            _controlPanel.UploadFileDropped += UploadDroppedVideo;
            _controlPanel.LocalFolderClicked += () => Process.Start("explorer.exe", Config.CapturesFolder);
            _controlPanel.HotkeysClicked += CustomizeHotKeys;
            _controlPanel.SignInClicked += () => SignInAsync();
            _controlPanel.SignOutClicked += () => SignOutAsync();
            _controlPanel.SendForReview += item => SendForReviewAsync(item);
        }
        _controlPanel.RefreshSignedIn();
        _controlPanel.Reveal();
    }

    // ---- Hotkey customization -----------------------------------------------

    private async void CustomizeHotKeys()
    {
        // All combos are released while editing so the user can press their own existing combos in
        // the editor.
        _hotKeys.UnregisterAll();   // so re-binding yourself is never blocked
        var updated = await new HotKeyEditorWindow(HotKeyCombos.FromSettings(_settings)).RunAsync();
        if (updated != null)
        {
            HotKeyCombos.ApplyTo(_settings, updated);
            _settings.Save();
        }
        // Re-registers from settings whether or not the edit was saved, because everything was
        // unregistered above.
        NotifyHotKeyFailures(_hotKeys.Register(HotKeyCombos.FromSettings(_settings)));
        _controlPanel?.RefreshLabels();
        RefreshUi();
    }

    private void NotifyHotKeyFailures(List<HotKeyWindow.HotKeyAction> failed)
    {
        if (failed.Count > 0)
            Notify(Loc.T("Some hotkeys unavailable"),
                Loc.T("{hotkeys} couldn't be registered — another app owns that combination. Pick a different one under Customize Hotkeys.", ("hotkeys", string.Join(", ", failed.Select(HotKeyCombos.TitleFor)))));
    }

    /// <summary>Remember a delay actually used, so a later plain Screenshot reuses it.</summary>
    private void RememberScreenshotDelay(int delaySeconds)
    {
        // Zero or negative (no delay) and an unchanged value are not saved.
        if (delaySeconds <= 0 || delaySeconds == _settings.ScreenshotDelaySeconds) return;
        _settings.ScreenshotDelaySeconds = delaySeconds;
        _settings.Save();
    }

    /// <summary>
    /// Throws if the settings-derived combo map lacks the action; every HotKeyAction is assumed to
    /// have an entry.
    /// </summary>
    private string HotKeyText(HotKeyWindow.HotKeyAction action) =>
        HotKeyCombos.Format(HotKeyCombos.FromSettings(_settings)[action]);


    /// <summary>
    /// Open the drag selector, annotate the saved PNG if requested, and upload it. A positive
    /// delaySeconds shows a countdown on the selected area before capturing.
    /// </summary>
    private async void TakeScreenshot(int delaySeconds = 0, bool forceAnnotate = false)
    {
        // The delay is remembered before selection starts, so it is saved even if the user
        // cancels.
        RememberScreenshotDelay(delaySeconds);
        SetPhase(Phase.Selecting);
        (Screen screen, Rectangle Region)? selection;
        try { selection = await RegionSelector.SelectAsync(); }
        catch (Exception e) { SetPhase(Phase.Idle); Notify(Loc.T("Couldn't take screenshot"), e.Message); FileLog.Write($"screenshot failed: {e}"); return; }
        // Cancelled selection returns to idle without creating a file.
        if (selection is not { } sel) { SetPhase(Phase.Idle); return; }

        SetPhase(Phase.Processing);
        var path = Path.Combine(Config.CapturesFolder, CaptureName("Screenshot", "png"));
        try
        {
            if (delaySeconds > 0)
            {
                using var countdown = new CountdownForm(sel.Region, delaySeconds, showCountdownNumber: true);
                if (!await countdown.RunAsync()) { SetPhase(Phase.Idle); return; }   // cancelled
            }
            // Without this wait the selection overlay can end up in the captured image.
            await Task.Delay(150); // let the selection window fully disappear before capturing
            ScreenshotService.Capture(sel.Region, path);
            CaptureFeedback.Flash(sel.Region);
            // Annotation cancel has already deleted the file and set Idle, so the method returns
            // without further cleanup.
            if (!await MaybeAnnotateAsync(path, Loc.T("Upload"), force: forceAnnotate)) return;   // cancelled — discard, no upload
            var (kept, titleIsDefault) = await MaybeRenameAsync(path, Loc.T("screenshot"));
            path = kept;
            await PublishAsync(path, "image/png", isScreenshot: true, titleIsDefault: titleIsDefault);
        }
        catch (Exception e)
        {
            SetPhase(Phase.Idle);
            Notify(Loc.T("Couldn't take screenshot"), e.Message);
            FileLog.Write($"screenshot failed: {e}");
        }
    }

    /// <summary>
    /// Select an area, capture it to a PNG, and copy to the clipboard. Optionally lets the user
    /// annotate the default-named shot before copying.
    /// </summary>
    private async void TakeScreenshotToClipboard(int delaySeconds = 0)
    {
        RememberScreenshotDelay(delaySeconds);
        SetPhase(Phase.Selecting);
        (Screen screen, Rectangle Region)? selection;
        try { selection = await RegionSelector.SelectAsync(); }
        catch (Exception e) { SetPhase(Phase.Idle); Notify(Loc.T("Couldn't copy screenshot"), e.Message); FileLog.Write($"screenshot to clipboard failed: {e}"); return; }
        // Cancelling the selection just returns to idle.
        if (selection is not { } sel) { SetPhase(Phase.Idle); return; }

        SetPhase(Phase.Processing);
        var path = Path.Combine(Config.CapturesFolder, CaptureName("Screenshot", "png"));
        try
        {
            if (delaySeconds > 0)
            {
                using var countdown = new CountdownForm(sel.Region, delaySeconds, showCountdownNumber: true);
                if (!await countdown.RunAsync()) { SetPhase(Phase.Idle); return; }
            }
            await Task.Delay(150);
            ScreenshotService.Capture(sel.Region, path);
            CaptureFeedback.Flash(sel.Region);
            if (!await MaybeAnnotateAsync(path, Loc.T("Copy"), force: false)) return;   // discard, no clipboard copy
            // The bitmap is disposed right after copying, so the PNG stays free to rename below.
            // Mono's X11 clipboard offers images to no other program: there xclip offers the PNG.
            if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xclip", $"-selection clipboard -t image/png -i \"{path}\"").WaitForExit();
            else using (var bmp = new Bitmap(path))
                Clipboard.SetImage(bmp);
            // Idle is set before the rename prompt, so a waiting rename dialog does not block new
            // captures.
            SetPhase(Phase.Idle);
            var (kept, _) = await MaybeRenameAsync(path, Loc.T("screenshot"));
            path = kept;
            CaptureFeedback.Toast(Loc.T("Copied to clipboard"), path, Screen.FromRectangle(sel.Region));
        }
        catch (Exception e)
        {
            SetPhase(Phase.Idle);
            Notify(Loc.T("Couldn't copy screenshot"), e.Message);
            FileLog.Write($"screenshot to clipboard failed: {e}");
        }
    }

    /// <summary>Select an area, OCR the text in it, copy it — no file is saved or kept.</summary>
    private async void TakeScreenshotToText()
    {
        // Unlike the other screenshot paths this checks the phase itself, because it is also
        // reachable from the flyout.
        if (_phase != Phase.Idle) return;
        SetPhase(Phase.Selecting);
        (Screen screen, Rectangle Region)? selection;
        try { selection = await RegionSelector.SelectAsync(); }
        catch (Exception e) { SetPhase(Phase.Idle); Notify(Loc.T("Couldn't read text"), e.Message); FileLog.Write($"screenshot to text failed: {e}"); return; }
        if (selection is not { } sel) { SetPhase(Phase.Idle); return; }

        SetPhase(Phase.Processing);
        // A unique temp name per run; the finally block always deletes it.
        var path = Path.Combine(Path.GetTempPath(), $"callevio-ocr-{Guid.NewGuid():N}.png");
        try
        {
            await Task.Delay(150);
            ScreenshotService.Capture(sel.Region, path);
            CaptureFeedback.Flash(sel.Region);
            var text = await TextRecognition.ReadAsync(path);
            SetPhase(Phase.Idle);
            // A null result means no text; an empty string is not treated as null here.
            if (text is null)
            {
                Notify(Loc.T("No text found"), Loc.T("Nothing readable in the selected area."));
                return;
            }
            Clipboard.SetText(text);
            // The preview is a single line cut to 60 characters plus an ellipsis. Example: 75
            // characters show as the first 60 followed by "…".
            var preview = text.ReplaceLineEndings(" ");
            CaptureFeedback.LinkToast(Loc.T("Text copied"),
                preview.Length > 60 ? preview[..60] + "…" : preview,
                path, Screen.FromRectangle(sel.Region), LinkToastMs);
        }
        catch (Exception e)
        {
            SetPhase(Phase.Idle);
            Notify(Loc.T("Couldn't read text"), e.Message);
            FileLog.Write($"screenshot to text failed: {e}");
        }
        finally
        {
            // Deletion errors are ignored, since temp files are only best-effort cleanup.
            try { File.Delete(path); } catch { }
        }
    }

    // ---- Upload existing video -----------------------------------------------

    /// <summary>Publish a video file dropped on the Control Panel.</summary>
    private void UploadDroppedVideo(string path)
    {
        // A drop is ignored outside Idle or when the path is not an existing file, such as a
        // folder.
        if (_phase != Phase.Idle || !File.Exists(path)) return;
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is not (".mp4" or ".m4v" or ".webm"))
        {
            Notify(Loc.T("Can't upload that file"), Loc.T("Drop an .mp4, .m4v, or .webm video."));
            return;
        }
        if (new FileInfo(path).Length > MaxShareBytes)
        {
            Notify(Loc.T("Video too large"), Loc.T("Videos over 2 GB can't be shared."));
            return;
        }
        // .mp4 and .m4v both upload as video/mp4.
        string contentType = ext == ".webm" ? "video/webm" : "video/mp4";
        // keptInCaptures is false because the file lives outside the captures folder, so failure
        // messages do not claim it was saved there.
        PublishAsync(path, contentType, isScreenshot: false, keptInCaptures: false);
    }

    private void UploadExistingVideo()
    {
        if (_phase != Phase.Idle) return;
        using var dlg = new OpenFileDialog
        {
            Title = Loc.T("Choose a video to upload"),
            Filter = "Videos (*.mp4;*.m4v;*.webm)|*.mp4;*.m4v;*.webm"
        };
        if (dlg.ShowDialog() != DialogResult.OK) return;

        // The dialog filter does not stop other file types being chosen; only the size is checked
        // here.
        if (new FileInfo(dlg.FileName).Length > MaxShareBytes)
        {
            Notify(Loc.T("Video too large"), Loc.T("Videos over 2 GB can't be shared."));
            return;
        }

        string contentType = Path.GetExtension(dlg.FileName).Equals(".webm", StringComparison.OrdinalIgnoreCase)
            ? "video/webm" : "video/mp4";
        PublishAsync(dlg.FileName, contentType, isScreenshot: false, keptInCaptures: false);
    }

    // ---- Thumbnails ----------------------------------------------------------

    /// <summary>
    /// Build a small poster image for a saved video and upload it, so every library row and embed
    /// shows a preview (videos only — screenshots are their own image). Returns the blob name to
    /// store on the video, or null on any failure (the library's existing placeholder covers it).
    /// </summary>
    private async Task<string?> UploadPosterAsync(string filePath)
    {
        // A null result means no poster could be made, and the video is shared without one.
        string? temp = Posters.ShrinkForUpload(filePath);
        if (temp == null) return null;
        try
        {
            var ticket = await _api.CreateUploadUrlAsync("image/png");
            await _api.UploadBlobAsync(temp, ticket.UploadUrl, "image/png");
            FileLog.Write("poster uploaded: " + ticket.BlobName);
            return ticket.BlobName;
        }
        catch (Exception e)
        {
            FileLog.Write("poster upload failed: " + e.Message);
            return null;
        }
        finally
        {
            // The shrunk temp copy is always removed, whether or not the upload succeeded.
            try { File.Delete(temp); } catch { }
        }
    }

    // ---- Upload & share -------------------------------------------------------

    private async Task PublishAsync(string filePath, string contentType, bool isScreenshot, bool keptInCaptures = true, bool titleIsDefault = false)
    {
        // Every exit ends in Idle, including the specific exception branches below.
        try
        {
            SetPhase(Phase.Uploading);
            long sizeBytes = new FileInfo(filePath).Length;
            FileLog.Write($"publish start: {Path.GetFileName(filePath)} ({sizeBytes} bytes, {contentType})");

            // GIF recordings upload the mp4 under a ticket of their own, then have the server
            // convert it to a GIF.
            bool asGif = _recordingAsGif;
            // The flag is consumed at once so a later publish never inherits it.
            _recordingAsGif = false;

            // Default the share title to the file name we keep locally, then reserve the link
            // BEFORE uploading so it can land in the clipboard right away.
            string shareTitle = Path.GetFileNameWithoutExtension(filePath);
            // GIF links are reserved as image/gif even though the mp4 is what gets uploaded.
            string reservedType = asGif ? "image/gif" : contentType;
            var reserved = await _api.ReserveLinkAsync(reservedType, shareTitle, titleIsDefault);
            string slug = reserved.Slug;

            // Copy the link and show the toast before the viewers picker opens, so a workflow that
            // skips the picker never waits on it.
            _lastLink = new ShareLink(slug, reserved.Url, null, 0);
            // The capture is recorded in the recent list with its reserved link before the upload
            // finishes.
            RememberCapture(_lastLink, filePath, isScreenshot);
            CopyToClipboard(reserved.Url);
            var linkToast = isScreenshot ? Loc.T("Screenshot link copied")
                          : asGif ? Loc.T("GIF link copied") : Loc.T("Video link copied");
            // Videos use the start-frame poster as the toast image; screenshots use themselves.
            var thumb = isScreenshot ? filePath : Posters.PathFor(filePath);
            CaptureFeedback.LinkToast(linkToast, reserved.Url, thumb, Screen.FromPoint(Cursor.Position), LinkToastMs);
            FileLog.Write("publish reserved: " + reserved.Slug + " " + reserved.Url);

            // The upload runs while the recipient picker is open.
            string uploadBlob;
            string uploadUrl;
            // A GIF needs a separate mp4 ticket, because the reserved blob will be replaced by the
            // converted GIF.
            if (asGif)
            {
                var gifTicket = await _api.CreateUploadUrlAsync(contentType);
                uploadBlob = gifTicket.BlobName;
                uploadUrl = gifTicket.UploadUrl;
            }
            else
            {
                uploadBlob = reserved.BlobName;
                uploadUrl = reserved.UploadUrl;
            }
            FileLog.Write("publish ticket: " + uploadBlob);
            var shareBlob = uploadBlob;                 // the final blob (gif path below swaps it)
            // Started without awaiting, so the upload overlaps the viewer picker.
            var upload = _api.UploadBlobAsync(filePath, uploadUrl, contentType);

            // "Ask who to send this to": pick recipients and/or a quiz before the upload finishes.
            // Cancel shares without recipients.
            ViewerSelection? viewers = (!isScreenshot && !asGif && _settings.AskForViewers)
                ? await PickViewersAsync(shareTitle) : null;

            // The upload is awaited even if the picker finished first; conversion and the share
            // record need the blob in place.
            await upload;   // must finish before the record is created

            FileLog.Write("publish uploaded: " + uploadBlob);
            if (asGif)
            {
                shareBlob = await _api.ConvertToGifAsync(uploadBlob);
                FileLog.Write("publish gif: " + shareBlob);
            }

            // Bake a small preview for the library rows. Screenshots are their own preview; GIFs get
            // none. Failure leaves it null → library placeholder.
            string? posterBlob = (isScreenshot || asGif) ? null
                : await UploadPosterAsync(filePath);

            // Create the record once, already carrying its recipients, poster, and title.
            var link = await _api.CreateShareLinkAsync(shareBlob, shareTitle, viewers, posterBlob, titleIsDefault,
                reserved.Slug, _settings.NotifyOnStart);
            // The video id and viewer count appear in the log only when the server returned an id.
            FileLog.Write($"publish done: {link.Url}{(link.VideoId is int v ? $" (video {v}, {link.AssignmentCount} viewers)" : string.Empty)}");

            // "Ask for a quiz" on the picker opens the question editor for the new video.
            if (viewers?.AskQuiz == true && link.VideoId is int newVideoId)
                await new QuizPickerWindow(_api, newVideoId).RunAsync();

            // A successful upload proves the session works, so the cached name is refreshed here.
            UpdateSignedInName();

            _lastLink = link;
            SetPhase(Phase.Idle);
            // Recipient total once the server has assigned.
            if (link.AssignmentCount > 0)
                CaptureFeedback.LinkToast(
                    link.AssignmentCount == 1
                        ? Loc.T("Video link copied — sent to {count} person", ("count", link.AssignmentCount.ToString()))
                        : Loc.T("Video link copied — sent to {count} people", ("count", link.AssignmentCount.ToString())),
                    link.Url, thumb, Screen.FromPoint(Cursor.Position), LinkToastMs);
        }
        catch (Microsoft.Identity.Client.MsalClientException ex) when (ex.ErrorCode == "authentication_canceled")
        {
            // They dismissed the sign-in dialog — a valid choice. No upload, no fuss.
            SetPhase(Phase.Idle);
            // Dismissing sign-in also clears the local sign-in state so the tray shows Sign In.
            _signedInAs = null;
            _settings.DisplayName = null;
            _settings.Save();
            RefreshUi();
            Notify(Loc.T("Not shared — signed out"), Loc.T("Sign in from the CalleVio tray menu, then use Upload Video File… to share it.")
                + (keptInCaptures ? " " + Loc.T("The file is saved in Videos\\CalleVio.") : string.Empty));
            FileLog.Write("publish cancelled: sign-in dismissed");
        }
        catch (PlanLimitException limit)
        {
            // A plan cap: the recording is saved, nothing is lost. Offer to open the billing page.
            SetPhase(Phase.Idle);
            FileLog.Write("publish blocked by plan limit: " + limit.Message);
            var message = Loc.T("\"{file}\" wasn't shared. {reason}", ("file", Path.GetFileName(filePath)), ("reason", limit.Message))
                + (keptInCaptures ? " " + Loc.T("It's saved in Videos\\CalleVio, so nothing is lost.") : string.Empty)
                + "\n\n" + Loc.T("Open the billing page to upgrade?");
            // The billing page opens only if the user confirms.
            if (await VsUi.ConfirmAsync(Loc.T("Plan limit reached"), message, Loc.T("Yes"), Loc.T("No")))
                Process.Start("explorer.exe", "https://app.videoshare.example/billing");
        }
        catch (UpdateRequiredException)
        {
            // The server refused: this app version is out of support. Same keep-the-file
            // messaging as the plan limit, but installing the update is the fix.
            SetPhase(Phase.Idle);
            FileLog.Write("publish blocked: app version update required");
            var message =
                Loc.T("This version of CalleVio can no longer share recordings, so \"{file}\" wasn't shared.", ("file", Path.GetFileName(filePath)))
                + (keptInCaptures ? " " + Loc.T("It's saved in Videos\\CalleVio.") : string.Empty)
                + " " + Loc.T("Install the update, then use Upload Video File… to share it.")
                + "\n\n" + Loc.T("Check for updates now?");
            if (await VsUi.ConfirmAsync(Loc.T("Update CalleVio to keep sharing"), message, Loc.T("Yes"), Loc.T("No")))
                await CheckForUpdatesAsync();
        }
        catch (Exception e)
        {
            SetPhase(Phase.Idle);
            Notify(Loc.T("Upload failed"), keptInCaptures
                ? e.Message + " " + Loc.T("The file is saved in Videos\\CalleVio.") : e.Message);
            FileLog.Write($"publish failed: {e}");
        }
    }

    /// <summary>Manual Send diagnostics… — always sends.</summary>
    private async Task SendDiagnosticsManualAsync()
    {
        var error = await SendDiagnosticsAsync(false);
        if (error == null) Notify(Loc.T("Diagnostics sent"), Loc.T("We'll take a look at your log."));
        else Notify(Loc.T("Couldn't send diagnostics"), error);
    }

    /// <summary>
    /// Upload the tail of the log through Diagnostics.SendAsyncSafe. Returns null when sent, else an
    /// error message. Automatic sends are skipped while nobody is signed in.
    /// </summary>
    private async Task<string?> SendDiagnosticsAsync(bool automatic)
    {
        // Returns null (counted as success) so automatic sends stay silent when nobody is signed
        // in.
        if (automatic && await _auth.GetSignedInNameAsync() == null) return null;   // nobody to attribute it to
        return await Diagnostics.SendAsyncSafe(automatic, async () =>
        {
            // Sends at most the last 160,000 characters of the log, as FileLog.Tail returns them.
            var content = FileLog.Tail(160000);
            if (string.IsNullOrWhiteSpace(content))
                throw new InvalidOperationException(Loc.T("No diagnostics to send yet."));
            // Strips any build metadata after '+' from the product version string.
            var version = System.Windows.Forms.Application.ProductVersion.Split('+')[0];
            await _api.SendDiagnosticsAsync("windows", version, content, automatic);
        });
    }

    /// <summary>
    /// Check for a newer version on request and report the result as a notification.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        // A staged update is reported without checking again.
        string? pending = _updates.PendingVersion;
        if (pending is not null)
        {
            Notify(Loc.T("Update ready"), Loc.T("CalleVio {version} is downloaded — use \"Install Update & Restart\" in the menu.", ("version", pending)));
            return;
        }
        if (_updates.IsChecking)
        {
            Notify(Loc.T("Checking for updates"), Loc.T("An update check is already in progress."));
            return;
        }

        Notify(Loc.T("Checking for updates"), Loc.T("Looking for a newer version — the result will pop up here."));
        // Refreshing before and after lets the flyout show the checking state during the await.
        RefreshUi();
        var outcome = await _updates.CheckAsync();
        RefreshUi();

        switch (outcome)
        {
            case UpdateCheckOutcome.UpToDate:
                Notify(Loc.T("You're up to date"), Loc.T("CalleVio {version} is the latest version.", ("version", System.Windows.Forms.Application.ProductVersion.Split('+')[0])));
                break;
            case UpdateCheckOutcome.AlreadyStaged:
                Notify(Loc.T("Update ready"), Loc.T("CalleVio {version} is downloaded — use \"Install Update & Restart\" in the menu.", ("version", _updates.PendingVersion ?? "")));
                break;
            case UpdateCheckOutcome.NotInstalled:
                Notify(Loc.T("Updates unavailable"), Loc.T("This copy wasn't installed with the CalleVio installer, so it can't update itself."));
                break;
            case UpdateCheckOutcome.Busy:
                Notify(Loc.T("Checking for updates"), Loc.T("An update check is already in progress."));
                break;
            case UpdateCheckOutcome.Failed:
                Notify(Loc.T("Update check failed"), Loc.T("Couldn't reach the update feed. Check your connection and try again."));
                break;
        }
    }

    /// <summary>Background check: silent unless an update turns up.</summary>
    private async Task CheckForUpdatesQuietlyAsync()
    {
        // The outcome is ignored; a found update is announced through the UpdateReady event.
        await _updates.CheckAsync();
        RefreshUi();
    }

    /// <summary>
    /// Interactive sign-in triggered by the user. Before a first sign-in it offers to take the email
    /// address as a sign-in hint; the browser opens only if no cached session exists.
    /// </summary>
    private async Task SignInAsync()
    {
        try
        {
            // The email prompt only appears before a first sign-in; an empty answer skips the
            // hint.
            if (await _auth.NeedsEmailForFirstSignInAsync())
            {
                var email = await new EmailPromptWindow().RunAsync();
                if (email is { Length: > 0 })
                    AuthService.SetSignInHint(email);
            }

            await _auth.GetTokenAsync();      // opens browser, or reuses a cached session
            UpdateSignedInName();             // cache the newly signed-in name

            _controlPanel?.RefreshSignedIn();
            if (_controlPanel?.IsVisible == true)
                _controlPanel.RefreshLibraryAsync();

            Notify(Loc.T("Signed in"), _signedInAs ?? Loc.T("Signed in successfully."));
        }
        catch (Exception e)
        {
            Notify(Loc.T("Sign-in failed"), e.Message);
            FileLog.Write($"sign-in failed: {e}");
        }
    }

    /// <summary>
    /// Sign out, then wipe all local sign-in state so the tray shows "Sign In…" and the next
    /// recording opens the browser.
    /// </summary>
    private async Task SignOutAsync()
    {
        // Local state is cleared even if the remote sign-out fails, so the UI always ends up
        // signed out.
        try { await _auth.SignOutAsync(); }
        catch (Exception e) { FileLog.Write("sign-out failed: " + e.Message); }

        _signedInAs = null;
        _settings.DisplayName = null;
        _settings.Save();

        RefreshUi();
        _controlPanel?.RefreshSignedIn();
    }

    private void SetPhase(Phase phase)
    {
        // The timestamp only moves on a real change, so the stuck-selection check measures the
        // whole time spent Selecting.
        if (phase != _phase) _phaseChangedAt = DateTime.UtcNow;
        _phase = phase;
        RefreshUi();
        // Control Panel: while capture is in progress (selecting/recording/processing/uploading), show
        // a live status row.
        if (_controlPanel != null)
        {
            // Idle maps to null, which clears the panel's busy row.
            var busyText = phase switch
            {
                Phase.Selecting => Loc.T("Drag to select an area (Esc to cancel)"),
                Phase.Recording => Loc.T("Recording…"),
                Phase.Processing => Loc.T("Finishing up…"),
                Phase.Uploading => Loc.T("Uploading…"),
                _ => null
            };
            _controlPanel.SetBusy(busyText, phase == Phase.Recording);
        }
    }

    /// <summary>Save a new UI language and offer a restart to apply it.</summary>
    private async void ChangeLanguage(string code)
    {
        // Null and empty are treated as equal, so choosing the already-active default does
        // nothing.
        if ((_settings.LanguageOverride ?? "") == (code ?? "")) return;
        _settings.LanguageOverride = code;
        _settings.Save();
        // Quit's cleanup first: Application.Exit leaves the tray icon to its finalizer, where Mono hangs, and the
        // hotkeys held until the old process is gone.
        if (await VsUi.ConfirmAsync(Loc.T("CalleVio"), Loc.T("Restart CalleVio now to apply the new language?"), Loc.T("Yes"), Loc.T("No")))
        { ExitThread(); System.Windows.Forms.Application.Restart(); }
    }

    // ---- Helpers ------------------------------------------------------------

    private void CopyToClipboard(string text)
    {
        // Clipboard access can transiently fail if another app holds it busy — not fatal.
        try { Clipboard.SetText(text); }
        catch (Exception e) { FileLog.Write("clipboard failed: " + e.Message); }
    }

    private void Notify(string title, string body)
    {
        FileLog.Write(title + " — " + body);
        // The null check covers calls made before _tray is assigned. Balloons show for 5000 ms.
        _tray?.ShowBalloonTip(5000, title, body, ToolTipIcon.None);
    }

    /// <summary>
    /// Example: "Screenshot 2024-03-05 at 4.07.09 PM.png". The colon-free time keeps the name valid
    /// for files.
    /// </summary>
    private static string CaptureName(string prefix, string ext) =>
        $"{prefix} {DateTime.Now:yyyy-MM-dd 'at' h.mm.ss tt}.{ext}";

    /// <summary>
    /// Open the annotation editor when the setting asks for it (or when forced). Cancelling deletes
    /// the screenshot, returns to idle and answers false.
    /// </summary>
    private async Task<bool> MaybeAnnotateAsync(string path, string confirmText, bool force = false)
    {
        // Returns true (keep going) when annotation is off and not forced.
        if (!force && !_settings.AnnotateScreenshots) return true;
        if (AnnotationForm.Annotate(path, confirmText)) return true;
        // Cancelling the annotation deletes the capture, so nothing is uploaded or copied.
        try { File.Delete(path); }
        catch (Exception e) { FileLog.Write("discard cancelled screenshot failed: " + e.Message); }
        SetPhase(Phase.Idle);
        return false;
    }

    /// <summary>Send an existing library video to picked viewers, with an optional quiz.</summary>
    private async Task SendForReviewAsync(LibraryItem item)
    {
        var viewers = await PickViewersAsync(item.Title);
        if (viewers == null) return;
        try
        {
            var link = await _api.AssignViewersAsync(item.Slug, viewers);
            if (viewers.AskQuiz && link.VideoId is int videoId)
                await new QuizPickerWindow(_api, videoId).RunAsync();
            Notify(Loc.T("Sent for review"), Loc.T("CalleVio will tell you who opened “{title}” and who finished.", ("title", item.Title)));
        }
        catch (Exception e)
        {
            Notify(Loc.T("Couldn't send for review"), e.Message);
        }
    }

    /// <summary>Ask who should get the video; null when cancelled or nobody was picked.</summary>
    private async Task<ViewerSelection?> PickViewersAsync(string title)
    {
        var selection = await new ViewerPickerWindow(_api, title).RunAsync();
        // An empty pick counts as cancelled.
        return selection is { IsEmpty: false } ? selection : null;
    }

    /// <summary>
    /// Offer to name the capture when the setting asks for it. Returns the (possibly renamed) path and
    /// whether the title is still the default one.
    /// </summary>
    private async Task<(string, bool)> MaybeRenameAsync(string path, string kind)
    {
        if (!_settings.AskForCaptureName) return (path, true);
        var seed = Path.GetFileNameWithoutExtension(path);
        var name = await new NameCaptureWindow(seed, kind).RunAsync();
        // A blank name or an unchanged name keeps the file and default title.
        if (string.IsNullOrWhiteSpace(name) || name == seed) return (path, true);
        return (Rename(path, name), false);
    }

    /// <summary>Rename a capture on disk (its poster follows); keeps the old path if the move fails.</summary>
    private static string Rename(string path, string newName)
    {
        // Each invalid file-name character becomes "-", e.g. "a/b" → "a-b".
        var safeName = string.Join("-", newName.Split(Path.GetInvalidFileNameChars()));
        var folder = Path.GetDirectoryName(path)!;
        var ext = Path.GetExtension(path);
        var target = Path.Combine(folder, safeName + ext);
        int n = 2;
        // A name clash gets a numbered suffix: "Demo.mp4", then "Demo 2.mp4", then "Demo 3.mp4".
        while (File.Exists(target))
            target = Path.Combine(folder, $"{safeName} {n++}{ext}");
        try
        {
            File.Move(path, target);
            Posters.Follow(path, target);
            return target;
        }
        catch (Exception e)
        {
            FileLog.Write("rename failed: " + e.Message);
            return path;
        }
    }

    /// <summary>Keep the ten latest captures for the recent list; older video posters are deleted.</summary>
    private void RememberCapture(ShareLink link, string filePath, bool isScreenshot)
    {
        // The newest capture goes first. A path that no longer exists is stored as null.
        _settings.RecentCaptures.Insert(0, new RecentCapture
        {
            Slug = link.Slug,
            Url = link.Url,
            FilePath = File.Exists(filePath) ? filePath : null,
            IsScreenshot = isScreenshot,
            WhenUtc = DateTime.UtcNow
        });
        // Entries beyond ten are pruned. Their video posters are deleted first, so they are not
        // left behind once the entries go.
        if (_settings.RecentCaptures.Count > 10)
        {
            foreach (var old in _settings.RecentCaptures.Skip(10))
                if (!old.IsScreenshot && old.FilePath is { } oldPath)
                    Posters.Delete(oldPath);
            _settings.RecentCaptures.RemoveRange(10, _settings.RecentCaptures.Count - 10);
        }
        _settings.Save();
        _controlPanel?.RefreshRecent();
    }

    protected override void ExitThreadCore()
    {
        // Recording overlays and windows are closed before the tray icon is disposed, so no icon
        // is left behind. A quit the user chose is not a crash, so a recording's marker goes too.
        CaptureAttempt.End();
        HideRecordingBorder();
        HideRecordingHud();
        _flyout?.Close();
        _controlPanel?.CloseForExit();
        _tray.Visible = false;
        _tray.Dispose();
        _hotKeys.Dispose();
        base.ExitThreadCore();
    }

    // ---- IFlyoutHost --------------------------------------------------------

    Settings Ui.IFlyoutHost.Settings => _settings;
    string? Ui.IFlyoutHost.SignedInAs => _signedInAs;
    ShareLink? Ui.IFlyoutHost.LastLink => _lastLink;
    /// <summary>
    /// Maps the private phase onto the flyout's own enum one-to-one; anything else shows as Idle.
    /// </summary>
    FlyoutPhase Ui.IFlyoutHost.Phase => _phase switch
    {
        Phase.Selecting => FlyoutPhase.Selecting,
        Phase.Recording => FlyoutPhase.Recording,
        Phase.Processing => FlyoutPhase.Processing,
        Phase.Uploading => FlyoutPhase.Uploading,
        _ => FlyoutPhase.Idle
    };
    bool Ui.IFlyoutHost.RecordingPaused => _recordingPaused;
    TimeSpan Ui.IFlyoutHost.Elapsed => CurrentElapsed;
    bool Ui.IFlyoutHost.UpdateChecking => _updates.IsChecking;
    string? Ui.IFlyoutHost.PendingUpdateVersion => _updates.PendingVersion;
    string Ui.IFlyoutHost.HotKeyText(HotKeyWindow.HotKeyAction action) => HotKeyText(action);

    void Ui.IFlyoutHost.StartFullScreenRecording(Screen screen) => StartRecording(screen, null);
    void Ui.IFlyoutHost.StartAreaRecording() => StartAreaRecording();
    void Ui.IFlyoutHost.StartGifRecording() => StartGifRecording();
    void Ui.IFlyoutHost.QuickRecordLastSelection() => QuickRecordLastSelection();
    void Ui.IFlyoutHost.TakeScreenshot(int delaySeconds, bool forceAnnotate) => TakeScreenshot(delaySeconds, forceAnnotate);
    void Ui.IFlyoutHost.TakeScreenshotToClipboard(int delaySeconds) => TakeScreenshotToClipboard(delaySeconds);
    void Ui.IFlyoutHost.TakeScreenshotToText() => TakeScreenshotToText();
    void Ui.IFlyoutHost.UploadExistingVideo() => UploadExistingVideo();
    void Ui.IFlyoutHost.LaunchRegionShare() => LaunchRegionShare();
    void Ui.IFlyoutHost.ShowControlPanel() => ShowControlPanel();
    void Ui.IFlyoutHost.StopRecording() => StopRecording();
    void Ui.IFlyoutHost.TogglePauseRecording() => TogglePauseRecording();
    void Ui.IFlyoutHost.DiscardRecording() => DiscardRecording();

    void Ui.IFlyoutHost.CopyLastLink()
    {
        if (_lastLink is { } link) CopyToClipboard(link.Url);
    }

    void Ui.IFlyoutHost.OpenCapturesFolder() => Process.Start("explorer.exe", Config.CapturesFolder);

    void Ui.IFlyoutHost.OpenMyVideos() =>
        Process.Start("explorer.exe", "https://app.videoshare.example/");

    /// <summary>
    /// The sign-in and sign-out tasks are not awaited; both catch or log their own errors.
    /// </summary>
    void Ui.IFlyoutHost.SignIn() => SignInAsync();
    void Ui.IFlyoutHost.SignOut() => SignOutAsync();

    IReadOnlyList<HotKeyWindow.HotKeyAction> Ui.IFlyoutHost.FailedHotKeys => _hotKeys.Failed;
    void Ui.IFlyoutHost.CustomizeHotKeys() => CustomizeHotKeys();
    void Ui.IFlyoutHost.CheckForUpdates() => CheckForUpdatesAsync();
    void Ui.IFlyoutHost.SendDiagnostics() => SendDiagnosticsManualAsync();
    void Ui.IFlyoutHost.InstallUpdate() => _updates.ApplyAndRestart();
    void Ui.IFlyoutHost.ChangeLanguage(string code) => ChangeLanguage(code);
    bool Ui.IFlyoutHost.IsLaunchAtLogin() => LoginLaunch.IsEnabled();
    void Ui.IFlyoutHost.SetLaunchAtLogin(bool enabled) => LoginLaunch.SetEnabled(enabled);
    void Ui.IFlyoutHost.SaveSettings() => _settings.Save();
    /// <summary>
    /// ExitThread runs ExitThreadCore above, which performs the cleanup.
    /// </summary>
    void Ui.IFlyoutHost.Quit() => ExitThread();
}
