using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Hk = CalleVio.Win.HotKeyWindow.HotKeyAction;

namespace CalleVio.Win.Ui;

/// <summary>
/// The menu-bar flyout (an Avalonia-backed window sized to its content, anchored under
/// the notification-area icon). Shown/hidden rather than created repeatedly; rebuilt by the
/// host on every phase change via <see cref="Refresh"/>.
/// </summary>
internal sealed class FlyoutWindow : Window
{
    private const double MainWidth = 316, SettingsWidth = 600;
    private readonly IFlyoutHost _host;
    private Page _page;
    private System.Drawing.Point _anchor;
    private TextBlock? _elapsedText;
    private DateTime _deactivatedAt;

    public FlyoutWindow(IFlyoutHost host)
    {
        _host = host;
        // Avalonia has to be running before any Window property is set.
        AvaloniaBoot.Start();
        Width = MainWidth;
        SizeToContent = SizeToContent.Manual;
        CanResize = false;
        Topmost = true;
        ShowInTaskbar = false;
        SystemDecorations = SystemDecorations.None;
        // Tried in order: acrylic, then plain blur, then no transparency; PaintBackground reads
        // the level actually granted.
        TransparencyLevelHint = [WindowTransparencyLevel.AcrylicBlur, WindowTransparencyLevel.Blur, WindowTransparencyLevel.None];
        Background = Brushes.Transparent;
        if (Loc.IsRtl) FlowDirection = FlowDirection.RightToLeft;

        // Clicking anywhere else dismisses the flyout, like a menu. The time is kept for Toggle.
        Deactivated += (_, _) => { Hide(); _deactivatedAt = DateTime.UtcNow; };
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Hide(); };
        // Corner rounding is applied once the native window exists.
        Opened += (_, _) => Win32Ui.RoundCorners(this);
        // Each height change moves the window again, so a flyout anchored to the bottom edge grows
        // upward instead of running off the screen.
        SizeChanged += (_, _) => { if (IsVisible) PlaceNearTray(); };
        // The fill colour depends on the light or dark theme, so it is repainted when the theme
        // changes.
        ActualThemeVariantChanged += (_, _) => PaintBackground();
    }

    public void Toggle()
    {
        // Toggle alternates with the window's visibility, so a second tray click closes the
        // flyout. That click deactivates the flyout first, which has just hidden it.
        if (IsVisible || DateTime.UtcNow - _deactivatedAt < TimeSpan.FromMilliseconds(500)) { Hide(); return; }
        _page = Page.Main;                       // always open on the main page
        // The cursor at toggle time stands in for the tray icon's position; it picks both the
        // screen and the anchor point.
        _anchor = System.Windows.Forms.Cursor.Position;
        Refresh();
        // Refresh runs before Show so the content and pre-sized height exist before the first
        // paint; placement then runs last, once the window has a real size.
        Show();
        Activate();
        PlaceNearTray();
    }

    public void Refresh()
    {
        PaintBackground();
        // The settings grid runs 600 wide, but only while idle — while a recording is running
        // the flyout collapses straight back into the narrow recording page either way.
        var wide = _page == Page.Settings && _host.Phase == FlyoutPhase.Idle;
        var work = WorkAreaDip();
        Width = wide ? Math.Min(SettingsWidth, work.w) : MainWidth;
        var body = wide ? BuildSettingsPage() : BuildMainPage();
        // The width is set first because the pre-size measure in FitToWorkArea reads Width.
        FitToWorkArea(body, work.h);
        if (IsVisible) PlaceNearTray();
    }

    /// <summary>
    /// The bar is anchored above the icon, so it must also be capped to the available height —
    /// otherwise its bottom (Quit) can run past the screen bottom. The body sits in a
    /// ScrollViewer, so an over-tall bar scrolls instead of being cut off; the window height is
    /// snapped to the content so there's no empty gap below.
    /// </summary>
    private void FitToWorkArea(Control body, double maxHeight)
    {
        // Pre-size from an offscreen measure so the first paint isn't a zero-height sliver
        // (SnapToContent then refines against the live layout).
        double guess = 0;
        if (!IsVisible)
        {
            // Measured at the window width minus 12, the 6 px of border padding on each side; the
            // 16 added back is the 8 px top and bottom padding. Width is floored at 1 so a
            // zero-width window still measures.
            try { body.Measure(new Size(Math.Max(1, Width - 12), double.PositiveInfinity)); guess = body.DesiredSize.Height + 16; }
            catch (Exception ex) { FileLog.Write("flyout measure failed: " + ex.Message); }
        }
        if (!IsVisible) Height = guess > 40 && double.IsFinite(guess) ? Math.Min(Math.Max(guess, 120), maxHeight) : maxHeight;
        Content = new Border
        {
            Padding = new Avalonia.Thickness(6, 8),
            Child = new ScrollViewer { Content = body, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled },
        };
        // A visible window can be measured right away; a hidden one defers the snap until after
        // layout, and that deferred call does nothing if the window is still hidden.
        if (IsVisible) SnapToContent(body, maxHeight);
        else
            // Not yet shown: snap to the measured natural height once laid out — capped to the
            // work area, with the scroll viewer kicking in beyond that.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => SnapToContent(body, maxHeight));
    }

    /// <summary>Re-measure the mounted content and snap the window to it, capped at the
    /// work area, then re-place it. Visible windows only —
    /// Measure on an unmounted tree reads as infinite and picks the cap height.</summary>
    private void SnapToContent(Control body, double maxHeight)
    {
        // Measuring a tree that isn't mounted comes back infinite and would snap to the cap, so
        // hidden windows keep their pre-sized height.
        if (!IsVisible) return;
        try
        {
            // Forces a layout pass so DesiredSize reflects the mounted tree before it is read.
            // Unlike the pre-size, this path never raises the height to 120.
            UpdateLayout();
            var natural = body.DesiredSize.Height + 16;
            if (natural > 40 && double.IsFinite(natural)) Height = Math.Min(natural, maxHeight);
        }
        // A bad measure leaves the previous height — the flyout keeps its current shape rather
        // than crashing the app.
        catch (Exception ex) { FileLog.Write("flyout layout failed: " + ex.Message); }
        // The height may have changed, so the window is placed again.
        if (IsVisible) PlaceNearTray();
    }

    private (double w, double h) WorkAreaDip()
    {
        // Before the flyout has ever been toggled, _anchor is still the default point, so the live
        // cursor position picks the screen instead.
        var area = System.Windows.Forms.Screen.FromPoint(_anchor == default ? System.Windows.Forms.Cursor.Position : _anchor).WorkingArea;
        // Guards against a zero or unset RenderScaling so the division stays finite.
        double s = RenderScaling > 0.1 ? RenderScaling : 1;
        // WorkingArea is in device pixels; dividing by the render scaling gives DIPs, less a 16
        // margin. Example: 2560x1400 at 1.5 gives 1690.7x917.3. The floors of 280 and 160 keep a
        // tiny or bogus area from collapsing the window.
        return (Math.Max(280, area.Width / s - 16), Math.Max(160, area.Height / s - 16));
    }

    /// <summary>Refreshes the live elapsed-time label without rebuilding the window.</summary>
    public void UpdateElapsed(TimeSpan elapsed, bool paused) =>
        _elapsedText?.Text = paused
            ? Loc.T("Paused at {time}", ("time", $"{elapsed:m\\:ss}"))
            : Loc.T("Recording… {time}", ("time", $"{elapsed:m\\:ss}"));

    // --- Pages --------------------------------------------------------------------------

    private void PaintBackground()
    {
        var baseColor = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark
            ? Avalonia.Media.Color.FromRgb(32, 32, 36)
            : Avalonia.Media.Color.FromRgb(244, 246, 250);
        // Translucent fill over the blur — ~82% while blurring; fully opaque otherwise.
        var blurring = ActualTransparencyLevel == WindowTransparencyLevel.AcrylicBlur ||
                       ActualTransparencyLevel == WindowTransparencyLevel.Blur;
        // Opaque when no blur was granted, so text never sits over a see-through window.
        Background = new SolidColorBrush(baseColor, blurring ? 0.82 : 1);
    }

    /// <summary>Anchor under the tray icon (menu-bar flyout behaviour).</summary>
    private void PlaceNearTray()
    {
        var anchor = _anchor;
        var area = System.Windows.Forms.Screen.FromPoint(anchor).WorkingArea;
        double s = RenderScaling > 0.1 ? RenderScaling : 1;
        // Window sizes are in DIPs while Position and WorkingArea are in device pixels, so sizes
        // are scaled up before clamping.
        int w = (int)(Width * s);
        // Bounds may still be zero before the first layout; the declared Height and then a fixed
        // 420 DIPs stand in.
        int h = (int)(Bounds.Height * s);            // current height in device px
        if (h == 0) h = (int)(Height * s);
        if (h == 0) h = (int)(420 * s);
        // The max is never allowed below the min, so on a screen narrower than the flyout it pins
        // to the left margin rather than clamping with inverted bounds.
        int minX = area.Left + 8, maxX = Math.Max(minX, area.Right - w - 8);
        // Centres horizontally on the anchor. Example: anchor X 1800, width 474 px, area right
        // 1920 gives 1563, clamped to 1438 so the flyout stays 8 px inside the edge.
        int left = Math.Clamp(anchor.X - w / 2, minX, maxX);
        // Tray at the bottom → sit on the bottom edge; tray at the top → sit on the top edge.
        int above = area.Bottom - h - 12, below = area.Top + 12;
        // An anchor in the lower half of the working area means the tray is at the bottom, so the
        // flyout sits 12 px above the work-area bottom; otherwise it sits 12 px below the top.
        int top = anchor.Y > area.Top + area.Height / 2 ? above : below;
        int minY = area.Top + 8, maxY = Math.Max(minY, area.Bottom - h - 8);
        // A final clamp to 8 px inside the working area, with the max kept at or above the min for
        // a flyout taller than the screen.
        top = Math.Clamp(top, minY, maxY);
        Position = new PixelPoint(left, top);
    }

    private Control BuildMainPage()
    {
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(Header());
        panel.Children.Add(VsTheme.Hairline());

        // A claimed hotkey the app never received — said plainly in the one place a user will
        // look, instead of only burying a tooltip in the Customize window.
        if (_host.FailedHotKeys.Count > 0)
        {
            // Clicking the warning goes straight to the hotkey editor.
            var warn = Row("\uE7BA", Loc.T("Some hotkeys unavailable"), () => _host.CustomizeHotKeys());
            ToolTip.SetTip(warn, Loc.T("{hotkeys} couldn't be registered — another app owns that combination. Pick a different one under Customize Hotkeys.",
                ("hotkeys", string.Join(", ", _host.FailedHotKeys.Select(HotKeyCombos.TitleFor)))));
            panel.Children.Add(warn);
            panel.Children.Add(VsTheme.Hairline());
        }

        switch (_host.Phase)
        {
            case FlyoutPhase.Recording:
                _elapsedText = new TextBlock { FontSize = 20, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 10, 0, 6) };
                // Fills the label at once; later ticks only update its text through UpdateElapsed.
                UpdateElapsed(_host.Elapsed, _host.RecordingPaused);
                panel.Children.Add(_elapsedText);
                panel.Children.Add(Row("\uE71A", Loc.T("Stop Recording"), () => _host.StopRecording(), _host.HotKeyText(Hk.ToggleAreaRecording), accent: true));
                // Keeps the flyout open so the row's label can switch between pause and resume.
                panel.Children.Add(Row(_host.RecordingPaused ? "\uE768" : "\uE769", _host.RecordingPaused ? Loc.T("Resume Recording") : Loc.T("Pause Recording"), () => _host.TogglePauseRecording(), closeFlyout: false));
                panel.Children.Add(Row("\uE74D", Loc.T("Discard Recording"), () => _host.DiscardRecording()));
                break;
            case FlyoutPhase.Selecting:
                panel.Children.Add(Status(Loc.T("Drag to select an area (Esc to cancel)")));
                break;
            case FlyoutPhase.Processing:
                panel.Children.Add(Status(Loc.T("Finishing up…")));
                break;
            case FlyoutPhase.Uploading:
                panel.Children.Add(Status(Loc.T("Uploading…")));
                break;
            case FlyoutPhase.Idle:
                BuildIdleRows(panel);
                break;
        }

        // Outside Idle only Quit is offered, with no account line or version.
        if (_host.Phase != FlyoutPhase.Idle)
        {
            panel.Children.Add(VsTheme.Hairline());
            panel.Children.Add(Row(VsTheme.PowerGlyph, Loc.T("Quit CalleVio"), () => _host.Quit()));
        }
        else
        {
            panel.Children.Add(VsTheme.Hairline());
            // Non-clickable identity line — the way to tell which account the app is using.
            var who = _host.SignedInAs;
            if (who is not null)
            {
                var signedIn = VsTheme.Hint(Loc.T("Signed in as {name}", ("name", who)));
                signedIn.Margin = new Avalonia.Thickness(12, 2, 12, 2);
                panel.Children.Add(signedIn);
            }
            panel.Children.Add(Row(VsTheme.PowerGlyph, Loc.T("Quit CalleVio"), () => _host.Quit()));
            // Only the part before '+' is shown, dropping any build metadata suffix from
            // ProductVersion.
            var version = VsTheme.Hint(Loc.T("CalleVio {version}", ("version", System.Windows.Forms.Application.ProductVersion.Split('+')[0])));
            version.Margin = new Avalonia.Thickness(12, 2, 12, 6);
            panel.Children.Add(version);
        }
        return panel;
    }

    /// <summary>The idle page's capture and account rows, appended to a fresh <paramref name="panel"/>.</summary>
    private void BuildIdleRows(StackPanel panel)
    {
        if (_host.SignedInAs is null)
        {
            panel.Children.Add(Row("\uE77B", Loc.T("Sign In…"), () => _host.SignIn(), closeFlyout: true, accent: true));
            panel.Children.Add(VsTheme.Hairline());
        }

        // With more than one monitor, "full screen" becomes a per-display submenu so the user
        // can pick which one to record.
        var screens = System.Windows.Forms.Screen.AllScreens;
        if (screens.Length > 1)
        {
            var screensMenu = new MenuFlyout();
            foreach (var screen in screens)
            {
                screensMenu.Items.Add(Item(MonitorNames.For(screen), () => Act(() => _host.StartFullScreenRecording(screen))));
            }
            panel.Children.Add(SubmenuRow("\uE7F4", Loc.T("Record Full Screen"), screensMenu));
        }
        else
        {
            // With one monitor the primary screen is assumed; the null-forgiving operator relies
            // on at least one screen existing.
            panel.Children.Add(Row("\uE7F4", Loc.T("Record Full Screen"), () => _host.StartFullScreenRecording(System.Windows.Forms.Screen.PrimaryScreen!), _host.HotKeyText(Hk.ToggleFullScreenRecording), false));
        }
        panel.Children.Add(Row("\uE714", Loc.T("Record Selected Area…"), () => _host.StartAreaRecording(), _host.HotKeyText(Hk.ToggleAreaRecording), false));
        panel.Children.Add(Row("\uE737", Loc.T("Record GIF (10s)…"), () => _host.StartGifRecording(), _host.HotKeyText(Hk.GifRecording), false));
        // Shown only once a previous selection has been stored.
        if (_host.Settings.LastRecordScreenDeviceName is not null)
            panel.Children.Add(Row("\uE72C", Loc.T("Record Again (Last Selection)"), () => _host.QuickRecordLastSelection(), _host.HotKeyText(Hk.QuickRecord), false));
        // The 0 passed is no delay; the delayed variants pass 3, 5 or 10.
        panel.Children.Add(Row("\uE722", Loc.T("Screenshot Selected Area…"), () => _host.TakeScreenshot(0, false), _host.HotKeyText(Hk.Screenshot), false));
        panel.Children.Add(Row("\uE70F", Loc.T("Screenshot and Annotate…"), () => _host.TakeScreenshot(0, true), _host.HotKeyText(Hk.ScreenshotAnnotate), false));
        panel.Children.Add(Row("\uE8C8", Loc.T("Screenshot to Clipboard…"), () => _host.TakeScreenshotToClipboard(0), _host.HotKeyText(Hk.ScreenshotToClipboard), false));
        panel.Children.Add(Row("\uE8D2", Loc.T("Copy Text from Screen…"), () => _host.TakeScreenshotToText(), _host.HotKeyText(Hk.CopyTextFromScreen), false));
        var delayMenu = new MenuFlyout();
        delayMenu.Items.Add(Item(Loc.T("3 Seconds"), () => Act(() => _host.TakeScreenshot(3, false))));
        delayMenu.Items.Add(Item(Loc.T("5 Seconds"), () => Act(() => _host.TakeScreenshot(5, false))));
        delayMenu.Items.Add(Item(Loc.T("10 Seconds"), () => Act(() => _host.TakeScreenshot(10, false))));
        delayMenu.Items.Add(new Separator());
        delayMenu.Items.Add(Item(Loc.T("3 Seconds to Clipboard"), () => Act(() => _host.TakeScreenshotToClipboard(3))));
        delayMenu.Items.Add(Item(Loc.T("5 Seconds to Clipboard"), () => Act(() => _host.TakeScreenshotToClipboard(5))));
        delayMenu.Items.Add(Item(Loc.T("10 Seconds to Clipboard"), () => Act(() => _host.TakeScreenshotToClipboard(10))));
        panel.Children.Add(SubmenuRow("\uE823", Loc.T("Delayed Screenshot"), delayMenu, _host.HotKeyText(Hk.DelayedScreenshot)));
        // The tools get their own group, set off from the capture modes.
        panel.Children.Add(VsTheme.Hairline());
        panel.Children.Add(Row("\uE898", Loc.T("Upload Video File…"), () => _host.UploadExistingVideo(), closeFlyout: true, accent: false));
        var regionShare = Row("\uE8A7", Loc.T("Open Region Share"), () => _host.LaunchRegionShare(), closeFlyout: true, accent: false);
        ToolTip.SetTip(regionShare, Loc.T("A floating frame whose contents show live in a shareable window — share a screen region from the browser recorder, Zoom, or Teams."));
        panel.Children.Add(regionShare);
        panel.Children.Add(VsTheme.Hairline());
        if (_host.LastLink is { } last)
            panel.Children.Add(Row("\uE71B", Loc.T("Copy Last Link ({slug})", ("slug", last.Slug)), () => _host.CopyLastLink()));
        panel.Children.Add(Row("\uE774", Loc.T("My Videos"), () => _host.OpenMyVideos()));
        panel.Children.Add(Row("\uE8B7", Loc.T("Open Captures Folder"), () => _host.OpenCapturesFolder()));
        if (_host.PendingUpdateVersion is { } updateVersion)
        {
            panel.Children.Add(VsTheme.Hairline());
            panel.Children.Add(Row("\uE896", Loc.T("Install Update {version} & Restart", ("version", updateVersion)),
                () => _host.InstallUpdate(), accent: true));
        }
    }

    private Control BuildSettingsPage()
    {
        var panel = new StackPanel { Spacing = 2 };
        // The heading row doubles as the back button to the main page and keeps the flyout open.
        panel.Children.Add(Row("\uE72B", Loc.T("Settings"), () => { _page = Page.Main; Refresh(); }, closeFlyout: false));
        panel.Children.Add(VsTheme.Hairline());
        var compatibility = Toggle(Loc.T("Compatibility Capture Engine"), () => _host.Settings.CompatibilityCaptureMode, v => _host.Settings.CompatibilityCaptureMode = v);
        ToolTip.SetTip(compatibility, Loc.T("Use Windows Graphics Capture for every display. Turn on if recording a secondary monitor crashes CalleVio."));
        panel.Children.Add(Columns(
            Column(
                Toggle(Loc.T("Record Microphone"), () => _host.Settings.MicEnabled, v => _host.Settings.MicEnabled = v),
                Toggle(Loc.T("Record System Audio"), () => _host.Settings.SystemAudioEnabled, v => _host.Settings.SystemAudioEnabled = v),
                Toggle(Loc.T("Ask for Name After Capture"), () => _host.Settings.AskForCaptureName, v => _host.Settings.AskForCaptureName = v),
                Toggle(Loc.T("Ask Who Should Watch After Recording"), () => _host.Settings.AskForViewers, v => _host.Settings.AskForViewers = v)),
            Column(
                Toggle(Loc.T("Email me when someone starts a share"), () => _host.Settings.NotifyOnStart, v => _host.Settings.NotifyOnStart = v),
                Toggle(Loc.T("Annotate After Screenshot"), () => _host.Settings.AnnotateScreenshots, v => _host.Settings.AnnotateScreenshots = v),
                compatibility,
                Toggle(Loc.T("Launch at Login"), _host.IsLaunchAtLogin, v => _host.SetLaunchAtLogin(v), save: false))));
        panel.Children.Add(VsTheme.Hairline());
        // The camera bubble corner ("off" disables it); its device picker only shows while it's on.
        var corners = new[] { ("Off", "off"), ("Top Left", "tl"), ("Top Right", "tr"), ("Bottom Left", "bl"), ("Bottom Right", "br") };
        var cameraColumn = Column(
            ChoicePicker(Loc.T("Camera Bubble"),
                corners.Select(c => (c.Item2, Loc.T(c.Item1))),
                () => _host.Settings.CameraCorner,
                v => { _host.Settings.CameraCorner = v ?? "off"; _host.SaveSettings(); Avalonia.Threading.Dispatcher.UIThread.Post(Refresh); }));
        if (_host.Settings.CameraCorner != "off")
            cameraColumn.Children.Add(DevicePicker(Loc.T("Camera Device"),
                () => ScreenRecorderLib.Recorder.GetSystemVideoCaptureDevices().Select(d => (d.DeviceName, d.FriendlyName)),
                () => _host.Settings.CameraDeviceName,
                id => _host.Settings.CameraDeviceName = id));
        panel.Children.Add(Columns(
            Column(
                DevicePicker(Loc.T("Microphone Device"),
                    () => ScreenRecorderLib.Recorder.GetSystemAudioDevices(ScreenRecorderLib.AudioDeviceSource.InputDevices).Select(d => (d.DeviceName, d.FriendlyName)),
                    () => _host.Settings.MicDeviceName, id => _host.Settings.MicDeviceName = id)),
            cameraColumn));
        panel.Children.Add(ChoicePicker(Loc.T("Language"),
            new[] { ((string?)null, Loc.T("System Default")) }.Concat(Loc.Available),
            () => string.IsNullOrEmpty(_host.Settings.LanguageOverride) ? null : _host.Settings.LanguageOverride,
            v => _host.ChangeLanguage(v)));
        panel.Children.Add(VsTheme.Hairline());
        // The app-level links: Customize Hotkeys + Send Diagnostics on the left,
        // Check/Install for Updates on the right.
        Control updateRow = _host.UpdateChecking
            ? Status(Loc.T("Checking for Updates…"))
            : _host.PendingUpdateVersion is { } updateVersion
                ? Row("\uE896", Loc.T("Install Update {version} & Restart", ("version", updateVersion)), () => _host.InstallUpdate(), accent: true)
                : Row("\uE895", Loc.T("Check for Updates…"), () => _host.CheckForUpdates());
        panel.Children.Add(Columns(
            Column(
                Row("\uE765", Loc.T("Customize Hotkeys…"), () => _host.CustomizeHotKeys()),
                Row("\uEC61", Loc.T("Send Diagnostics"), () => _host.SendDiagnostics())),
            Column(updateRow)));
        panel.Children.Add(VsTheme.Hairline());
        // The account row: Sign Out (or Sign In) on the left, Quit to its right, under a
        // "Signed in as" caption when an account is active.
        var who = _host.SignedInAs;
        if (who is not null)
        {
            var signedIn = VsTheme.Hint(Loc.T("Signed in as {name}", ("name", who)));
            signedIn.Margin = new Avalonia.Thickness(12, 4, 12, 0);
            panel.Children.Add(signedIn);
            panel.Children.Add(Columns(
                Column(Row(VsTheme.PowerGlyph, Loc.T("Sign Out"), () => _host.SignOut())),
                Column(Row("\uE711", Loc.T("Quit CalleVio"), () => _host.Quit()))));
        }
        else
        {
            panel.Children.Add(Columns(
                Column(Row("\uE77B", Loc.T("Sign In…"), () => _host.SignIn())),
                Column(Row("\uE711", Loc.T("Quit CalleVio"), () => _host.Quit()))));
        }
        // Version on its own line at the foot.
        var ver = VsTheme.Hint(Loc.T("CalleVio {version}", ("version", System.Windows.Forms.Application.ProductVersion.Split('+')[0])));
        ver.Margin = new Avalonia.Thickness(12, 2, 12, 6);
        panel.Children.Add(ver);
        return panel;
    }

    /// <summary>A vertical group of <paramref name="children"/> (optionally just one but kept to stack like the pair).</summary>
    private static StackPanel Column(params Control[] children)
    {
        var panel = new StackPanel { Spacing = 2 };
        foreach (var c in children) panel.Children.Add(c);
        return panel;
    }

    /// <summary>
    /// Two columns separated by a gutter — the settings card's 600px spread, top-aligned.
    /// </summary>
    private static Control Columns(Control left, Control right)
    {
        var grid = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,12,*"),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
        };
        Avalonia.Controls.Grid.SetColumn(left, 0);
        Avalonia.Controls.Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    private Control Header()
    {
        // "CalleVio" with Vio in the brand accent.
        var title = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(12, 4, 0, 4) };
        title.Inlines!.Add(new Avalonia.Controls.Documents.Run("Calle"));
        title.Inlines.Add(new Avalonia.Controls.Documents.Run("Vio")
        {
            Foreground = new SolidColorBrush(ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark
                ? VsTheme.AccentDark : VsTheme.Accent),
        });

        // The window and settings glyph buttons on the title row — each a big, hoverable hit target.
        var grid = new Avalonia.Controls.Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,Auto,Auto") };
        Avalonia.Controls.Grid.SetColumn(title, 0); grid.Children.Add(title);
        var openBtn = IconButton("\uE737", Loc.T("Open CalleVio Window"), () => Act(() => _host.ShowControlPanel()));
        Avalonia.Controls.Grid.SetColumn(openBtn, 1); grid.Children.Add(openBtn);
        if (_host.Phase == FlyoutPhase.Idle)
        {
            // The cog switches between pages; it only exists while idle, which matches Refresh
            // only widening when idle.
            var cog = IconButton("\uE713", Loc.T("Settings"), () => { _page = _page == Page.Settings ? Page.Main : Page.Settings; Refresh(); });
            Avalonia.Controls.Grid.SetColumn(cog, 2); grid.Children.Add(cog);
        }
        return grid;
    }

    private static Control IconButton(string glyph, string tip, Action onClick)
    {
        var row = new Border
        {
            Width = 32, Height = 32, CornerRadius = new Avalonia.CornerRadius(6),
            Background = Brushes.Transparent,
            Child = VsTheme.Icon(glyph, 14),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
        ToolTip.SetTip(row, tip);
        HookHover(row);
        // Only left-button releases trigger; other buttons are ignored.
        row.PointerReleased += (_, e) => { if (e.InitialPressMouseButton == Avalonia.Input.MouseButton.Left) onClick(); };
        return row;
    }

    /// <summary>A muted, wrapping status line.</summary>
    private TextBlock Status(string text) => new()
    {
        Text = text, Opacity = 0.7, Margin = new Avalonia.Thickness(12, 8), TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>A clickable menu row (icon + title + optional hotkey), flyout-hover-styled.</summary>
    private Border Row(string glyph, string title, Action action, string? hotkey = null, bool accent = false, bool closeFlyout = true)
    {
        var grid = new Avalonia.Controls.Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("22,8,*,Auto") };
        var icon = VsTheme.Icon(glyph, 14); icon.Opacity = accent ? 1 : 0.75;
        if (accent) icon.Foreground = AccentBrush();
        var label = new TextBlock { Text = title, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        if (accent) { label.Foreground = AccentBrush(); label.FontWeight = FontWeight.SemiBold; }
        Avalonia.Controls.Grid.SetColumn(icon, 0);
        Avalonia.Controls.Grid.SetColumn(label, 2);
        grid.Children.Add(icon); grid.Children.Add(label);
        if (!string.IsNullOrEmpty(hotkey))
        {
            var key = new TextBlock { Text = hotkey, FontSize = 11, Opacity = 0.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(8, 0, 0, 0) };
            Avalonia.Controls.Grid.SetColumn(key, 3); grid.Children.Add(key);
        }
        var row = new Border { Child = grid, Padding = new Avalonia.Thickness(10, 7), CornerRadius = new Avalonia.CornerRadius(6), Background = Brushes.Transparent, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) };
        HookHover(row);
        row.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton != Avalonia.Input.MouseButton.Left) return;
            // Closing rows hide the flyout before running the action, so the flyout is off screen
            // before the action opens anything.
            if (closeFlyout) Act(action);
            else action();
        };
        return row;
    }

    /// <summary>A row that opens a submenu anchored to itself.</summary>
    private Control SubmenuRow(string glyph, string title, MenuFlyout submenu, string? hotkey = null)
    {
        Border? row = null;
        // Declared first so the lambda can capture the row it belongs to. An empty hotkey hides
        // the hotkey label, and the row stays open so the submenu has an anchor.
        row = Row(glyph, title, () => submenu.ShowAt(row!), hotkey ?? "", accent: false, closeFlyout: false);
        return row;
    }

    private static Avalonia.Controls.MenuItem Item(string header, Action onClick)
    {
        var item = new Avalonia.Controls.MenuItem { Header = header };
        item.Click += (_, _) => onClick();
        return item;
    }

    /// <summary>A label + on/off toggle, read via <paramref name="get"/> and stored via <paramref name="set"/>.</summary>
    private Control Toggle(string title, Func<bool> get, Action<bool> set, bool save = true)
    {
        var grid = new Avalonia.Controls.Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,Auto") };
        var label = new TextBlock { Text = title, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var toggle = new Avalonia.Controls.ToggleSwitch { IsChecked = get(), OnContent = null, OffContent = null, Margin = new Avalonia.Thickness(8, 0, 0, 0), MinWidth = 0 };
        // Fires only on user changes after the initial IsChecked, since the handler is attached
        // after IsChecked is set.
        toggle.IsCheckedChanged += (_, _) =>
        {
            set(toggle.IsChecked == true);
            if (save) _host.SaveSettings();
        };
        Avalonia.Controls.Grid.SetColumn(label, 0); Avalonia.Controls.Grid.SetColumn(toggle, 1);
        grid.Children.Add(label); grid.Children.Add(toggle);
        return new Border { Child = grid, Padding = new Avalonia.Thickness(12, 3) };
    }

    /// <summary>A label + a dropdown of <paramref name="choices"/> (value, caption), stored via <paramref name="choose"/>.</summary>
    private Control ChoicePicker(string title, IEnumerable<(string Value, string Caption)> choices, Func<string?> current, Action<string?> choose)
    {
        var list = choices.ToList();
        var combo = new Avalonia.Controls.ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, FontSize = 13 };
        foreach (var (_, caption) in list) combo.Items.Add(caption);
        var value = current();
        // If the current value isn't in the list, the first entry is selected.
        combo.SelectedIndex = Math.Max(0, list.FindIndex(c => c.Value == value));
        combo.SelectionChanged += (_, _) =>
        {
            // Raised only when the pick differs from the stored value, so setting the initial
            // index or reselecting the same item doesn't call choose.
            if (combo.SelectedIndex >= 0 && list[combo.SelectedIndex].Value != current()) choose(list[combo.SelectedIndex].Value);
        };
        return LabeledPicker(title, combo);
    }

    /// <summary>
    /// A dropdown of the system's capture devices (per ScreenRecorderLib), first item "System
    /// Default" (stored as null). The list is fetched right away only when a device is already
    /// chosen; otherwise lazily on first open, so the flyout's build doesn't scan the hardware
    /// on every refresh.
    /// </summary>
    private Control DevicePicker(string title, Func<IEnumerable<(string Id, string FriendlyName)>> devices, Func<string?> current, Action<string?> choose)
    {
        var combo = new Avalonia.Controls.ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, FontSize = 13 };
        var ids = new List<string?> { null };
        combo.Items.Add(Loc.T("System Default"));
        // Only System Default exists until Load runs.
        combo.SelectedIndex = 0; // the real device shows when the list loads

        var loaded = false;
        void Load()
        {
            if (loaded) return;
            // Set before enumerating, so a failing enumeration isn't retried on every open.
            loaded = true;
            try
            {
                foreach (var (id, friendlyName) in devices())
                {
                    ids.Add(id);
                    combo.Items.Add(friendlyName);
                }
                var value = current();
                var index = ids.FindIndex(i => i == value);
                // If the stored device is no longer present, the picker falls back to System
                // Default.
                combo.SelectedIndex = Math.Max(0, index);
            }
            // Device enumeration may be unsupported on some systems — the picker stays on
            // System Default, which is the same as "no choice made".
            catch (Exception ex) { FileLog.Write($"device enumeration failed ({title}): {ex.Message}"); }
        }
        if (current() is not null) Load();
        combo.DropDownOpened += (_, _) => Load();
        combo.SelectionChanged += (_, _) =>
        {
            // The bounds check guards against indexes from items added while the list was loading.
            if (combo.SelectedIndex >= 0 && combo.SelectedIndex < ids.Count && ids[combo.SelectedIndex] != current())
            {
                choose(ids[combo.SelectedIndex]);
                _host.SaveSettings();
            }
        };
        return LabeledPicker(title, combo);
    }

    /// <summary>Stacks a small caption above an option control, in a padded box like a toggle row.</summary>
    private static Control LabeledPicker(string title, Control picker) => new Border
    {
        Padding = new Avalonia.Thickness(12, 3),
        Child = new StackPanel
        {
            Spacing = 3,
            Children =
            {
                new TextBlock { Text = title, FontSize = 12, Opacity = 0.7 },
                picker,
            },
        },
    };

    private static void HookHover(Border row)
    {
        row.PointerEntered += (_, _) => row.Background = new SolidColorBrush(Avalonia.Media.Colors.Gray, 0.18);
        row.PointerExited += (_, _) => row.Background = Brushes.Transparent;
    }

    /// <summary>The brand accent for the window's theme — one slot, two paints.</summary>
    private IBrush AccentBrush() => new SolidColorBrush(
        ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark ? VsTheme.AccentDark : VsTheme.Accent);

    /// <summary>
    /// Hides the flyout before running the action.
    /// </summary>
    private void Act(Action action) { Hide(); action(); }

    private enum Page { Main, Settings }
}
