/*
 * Shows a small borderless, topmost recording strip that opens without taking focus. It holds a
 * status dot, an elapsed-time label, an optional no-audio warning and Pause/Resume, Stop and
 * Discard buttons. The buttons only raise events, so the owner does the actual work and reports
 * back through SetElapsed. SetElapsed updates the timer and restyles the dot and pause label when
 * the paused state flips. Once opened, the window asks Windows to keep it out of screen capture.
 * It then places itself beside the recorded region or at the bottom of the screen, and re-places
 * itself after size changes until the user drags it.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace CalleVio.Win.Ui;

// Always-on-top mini control while recording:
// red dot + elapsed timer, Pause/Resume, Stop, Discard. Excluded from capture so
// it never appears in the video. Pill bottom-centre of the recorded screen.
internal sealed class RecordingHudWindow : Window
{
    private readonly System.Windows.Forms.Screen _screen;
    /// <summary>
    /// Null means the whole screen is recorded. When set, it is placed against the working area's
    /// pixel coordinates.
    /// </summary>
    private readonly System.Drawing.Rectangle? _region;
    private readonly Ellipse _dot;
    private readonly TextBlock _time;
    private readonly Button _pause;
    /// <summary>
    /// Last paused state applied to the dot and button. It starts false to match the initial red
    /// dot and Pause label.
    /// </summary>
    private bool _paused;
    /// <summary>
    /// Set on the first drag and never cleared. From then on PlaceNearRegion leaves the window
    /// where the user put it.
    /// </summary>
    private bool _dragged;

    public RecordingHudWindow(System.Windows.Forms.Screen screen, System.Drawing.Rectangle? region = null, bool noAudio = false)
    {
        _screen = screen;
        _region = region;
        AvaloniaBoot.Start();
        SystemDecorations = SystemDecorations.None;
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Background = Brushes.Transparent;
        if (Loc.IsRtl) FlowDirection = FlowDirection.RightToLeft;

        _dot = new Ellipse { Width = 10, Height = 10, Fill = Brushes.Red, VerticalAlignment = VerticalAlignment.Center };
        _time = new TextBlock
        {
            Text = "0:00",
            Foreground = Brushes.White,
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            MinWidth = 46,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The null-conditional invoke makes a click with no subscriber a no-op.
        _pause = HudButton(Loc.T("Pause"), Brushes.White, () => PauseToggleClicked?.Invoke());
        var stop = HudButton(Loc.T("Stop"), new SolidColorBrush(Color.FromRgb(255, 120, 120)), () => StopClicked?.Invoke());
        var discard = HudButton(Loc.T("Discard"), new SolidColorBrush(Color.FromRgb(170, 170, 175)), () => DiscardClicked?.Invoke());

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(_dot);
        row.Children.Add(_time);
        if (noAudio)
        {
            // System audio couldn't start — this take would be silent. Say so up
            // front rather than discovering it at playback.
            row.Children.Add(new TextBlock
            {
                Text = Loc.T("No audio"),
                Foreground = Brushes.Orange,
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        row.Children.Add(_pause);
        row.Children.Add(stop);
        row.Children.Add(discard);

        var pill = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(28, 28, 30)),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(14, 7),
            Child = row,
        };
        Content = pill;
        // The whole strip drags the window (buttons keep their own clicks).
        pill.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(pill).Properties.IsLeftButtonPressed && e.Source is not Button)
            {
                _dragged = true;
                BeginMoveDrag(e);
            }
        };
        // Provisional spot used before the content has been measured. Its left edge sits at the
        // horizontal centre. PlaceNearRegion replaces it on Opened.
        Position = new PixelPoint(screen.WorkingArea.Left + screen.WorkingArea.Width / 2, screen.WorkingArea.Bottom - 120);
        Opened += (_, _) =>
        {
            Win32Ui.RoundCorners(this);
            Win32Ui.HideBorder(this);
            ExcludeFromCapture();
            PlaceNearRegion();
        };
        // With SizeToContent, swapping Pause for Resume can change the width, so this keeps the
        // strip centred.
        SizeChanged += (_, _) => PlaceNearRegion();
    }

    public event Action? StopClicked;
    public event Action? PauseToggleClicked;
    public event Action? DiscardClicked;

    public void SetElapsed(TimeSpan elapsed, bool paused)
    {
        // Whole minutes are never rolled into hours. For example, 75 s shows as "1:15" and 3905 s
        // as "65:05".
        _time.Text = $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
        // Restyling runs only when the paused state changes, not on every timer tick.
        if (_paused == paused) return;
        _paused = paused;
        _dot.Fill = paused ? Brushes.Orange : Brushes.Red;
        _pause.Content = paused ? Loc.T("Resume") : Loc.T("Pause");
    }

    private Button HudButton(string text, IBrush foreground, Action onClick)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 64,
            Height = 26,
            Padding = new Thickness(8, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Foreground = foreground,
            Background = new SolidColorBrush(Color.FromRgb(58, 58, 62)),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(13),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A non-solid brush falls back to white. The button's own text colour is passed as the
        // hover palette's default foreground.
        var tint = (foreground as SolidColorBrush)?.Color ?? Colors.White;
        VsUi.HoverPalette(button, Color.FromRgb(74, 74, 79), Color.FromRgb(49, 49, 53), defaultForeground: tint);
        button.Click += (_, _) => onClick();
        return button;
    }

    // Keep the recorder out of its own video (Win10 2004+; older builds may
    // decline, in which case the HUD simply shows in the capture).
    private void ExcludeFromCapture()
    {
        var handle = TryGetPlatformHandle();
        // If there is no native handle or the call returns false, the failure is only logged and
        // recording continues.
        if (handle == null || !SetWindowDisplayAffinity(handle.Handle, WDA_EXCLUDEFROMCAPTURE))
            FileLog.Write("recording HUD could not be excluded from capture");
    }

    // Bottom-centre of the region being recorded, or of the screen.
    private void PlaceNearRegion()
    {
        // Skipped once dragged, and before layout has given the window a real size.
        if (_dragged || Bounds.Width <= 0 || Bounds.Height <= 0) return;
        var wa = _screen.WorkingArea;
        // Bounds is in device-independent units, but Position is in pixels. For example, width 300
        // at scaling 1.5 becomes 450 px.
        var scale = DesktopScaling > 0 ? DesktopScaling : 1.0;
        var w = (int)(Bounds.Width * scale);
        var h = (int)(Bounds.Height * scale);
        var gap = (int)(12 * scale);
        var margin = (int)(8 * scale);
        int x, y;
        if (_region is { } c)
        {
            x = c.Left + (c.Width - w) / 2;
            y = c.Bottom + gap;
            // If there is no room below the region, the strip moves above it. For example, with
            // region Top 100 and Bottom 1000, work-area bottom 1040, h 60, gap 12 and margin 8, y
            // starts at 1012. Since 1072 > 1032, y becomes 100 − 60 − 12 = 28.
            if (y + h > wa.Bottom - margin) y = c.Top - h - gap;
        }
        else
        {
            x = wa.Left + (wa.Width - w) / 2;
            y = wa.Bottom - h - (int)(16 * scale);
        }
        // Math.Max keeps the upper bound at or above the lower one, so Math.Clamp cannot throw. A
        // strip wider than the working area ends up pinned at the left margin.
        x = Math.Clamp(x, wa.Left + margin, Math.Max(wa.Left + margin, wa.Right - w - margin));
        y = Math.Clamp(y, wa.Top + margin, Math.Max(wa.Top + margin, wa.Bottom - h - margin));
        Position = new PixelPoint(x, y);
    }

    private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hWnd, uint affinity);
}
