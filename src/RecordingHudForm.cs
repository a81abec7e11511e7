using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CalleVio.Win;

/// <summary>
/// The little floating toolbar shown while recording: elapsed time and pause / stop
/// buttons pinned to the bottom of the recorded display, always on top.
/// Shown without activation — clicking Stop must not steal focus from whatever the
/// doctor is working in — and excluded from the capture itself via
/// WDA_EXCLUDEFROMCAPTURE so it never shows up in the video.
/// </summary>
internal sealed class RecordingHudForm : Form
{
    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hWnd, uint affinity);

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern int SendMessage(nint hWnd, int msg, int wParam, int lParam);

    [DllImport("gdi32.dll")]
    private static extern nint CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);

    // WM_DPICHANGED: swallowed, the layout below is already in device pixels.
    private const int WmDpiChanged = 0x02E0;

    private readonly Screen _screen;
    private readonly Panel _dot;
    private readonly Label _time;
    private readonly Button _pause;
    private readonly Button _stop;
    private bool _paused;

    public event Action? StopClicked;
    public event Action? PauseToggleClicked;

    public RecordingHudForm(Screen screen)
    {
        _screen = screen;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        ShowInTaskbar = false;
        BackColor = Color.FromArgb(28, 28, 30);
        // No automatic scaling: sizes are converted to device pixels by hand.
        AutoScaleMode = AutoScaleMode.None;

        // Sized to content and rounded. Everything below is laid out in device pixels.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // Provisional spot only, since the size is not known yet; OnShown recenters it once
        // autosize has run.
        Location = new Point(screen.WorkingArea.Left + screen.WorkingArea.Width / 2, screen.WorkingArea.Bottom - 100);

        var row = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(LogicalToDeviceUnits(12), LogicalToDeviceUnits(7), LogicalToDeviceUnits(12), LogicalToDeviceUnits(7)),
        };

        // Every size goes through LogicalToDeviceUnits because the form does no automatic scaling
        // of its own.
        var dotSize = LogicalToDeviceUnits(10);
        _dot = new Panel
        {
            Size = new Size(dotSize, dotSize),
            BackColor = BackColor,
            Anchor = AnchorStyles.None,
            Margin = new Padding(0, 0, LogicalToDeviceUnits(8), 0),
        };
        _dot.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var brush = new SolidBrush(_paused ? Color.Orange : Color.Red);
            // One pixel is taken off each side so the antialiased edge stays inside the panel and
            // is not clipped.
            e.Graphics.FillEllipse(brush, 0, 0, _dot.Width - 1, _dot.Height - 1);
        };

        _time = new Label
        {
            Text = "0:00",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", LogicalToDeviceUnits(14), FontStyle.Bold, GraphicsUnit.Pixel),
            AutoSize = true,
            MinimumSize = new Size(LogicalToDeviceUnits(46), 0),
            Anchor = AnchorStyles.None,
            Margin = new Padding(0, 0, LogicalToDeviceUnits(10), 0),
        };

        _pause = HudButton("Pause");
        _pause.Click += (_, _) => PauseToggleClicked?.Invoke();
        _stop = HudButton("Stop");
        _stop.ForeColor = Color.FromArgb(255, 120, 120);
        _stop.Click += (_, _) => StopClicked?.Invoke();

        row.Controls.AddRange(new Control[] { _dot, _time, _pause, _stop });
        Controls.Add(row);

        // WM_NCLBUTTONDOWN on the caption.
        const int WmCaptionMouseDown = 0x00A1;
        const int HtCaption = 2;

        // The whole HUD is grabbable: press on any non-button part and drag it anywhere
        // on the screen. HTCAPTION makes Windows own the gesture (native move loop)
        // exactly like dragging a title bar — no position bookkeeping on our part.
        foreach (var draggable in new Control[] { this, row, _time })
        {
            // Only the form, the row and the time label are wired, so presses on the buttons still
            // click them.
            draggable.MouseDown += (_, e) =>
            {
                if (e.Button != MouseButtons.Left)
                {
                    return;
                }
                // The mouse capture taken by the press is released first; otherwise the caption
                // message would not start the native move loop.
                ReleaseCapture();
                SendMessage(Handle, WmCaptionMouseDown, HtCaption, 0);
            };
        }
    }

    private Button HudButton(string text)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            MinimumSize = new Size(LogicalToDeviceUnits(64), LogicalToDeviceUnits(26)),
            Padding = new Padding(LogicalToDeviceUnits(8), 0, LogicalToDeviceUnits(8), 0),
            Margin = new Padding(LogicalToDeviceUnits(3), 0, LogicalToDeviceUnits(3), 0),
            Anchor = AnchorStyles.None,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(58, 58, 62),
            TabStop = false,
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    /// <summary>Called by the recording window's timer loop, on the UI thread.</summary>
    public void SetElapsed(TimeSpan elapsed, bool paused)
    {
        // Whole minutes are not wrapped into hours: 75 minutes 5 seconds shows as "75:05".
        _time.Text = $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
        // The dot is repainted and the button relabelled only when the state flips, not on every
        // tick.
        if (_paused != paused)
        {
            _paused = paused;
            _dot.Invalidate();
            _pause.Text = paused ? "Resume" : "Pause";
        }
    }

    /// <summary>
    /// The HUD appears without taking focus from the window being recorded.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            const int wsExToolWindow = 0x00000080;
            var createParams = base.CreateParams;
            // WS_EX_TOOLWINDOW: never in the taskbar, and not an Alt+Tab target.
            createParams.ExStyle |= wsExToolWindow;
            return createParams;
        }
    }

    protected override void WndProc(ref Message m)
    {
        // The layout is already in device pixels, so letting the base handle this message would
        // scale it a second time.
        if (m.Msg == WmDpiChanged)
        {
            // Swallow, so the hand-scaled layout is not rescaled a second time.
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // This affinity only works once a handle exists, which is why it is set here. A failure is
        // logged and recording goes on, with the HUD possibly visible in the video.
        const uint WdaExcludeFromCapture = 0x00000011;
        // WDA_EXCLUDEFROMCAPTURE: the HUD is visible to the doctor, invisible to the recording.
        if (!SetWindowDisplayAffinity(Handle, WdaExcludeFromCapture))
        {
            FileLog.Write("recording HUD could not be excluded from capture");
        }
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // A real pill, even after times and labels grow: rounded corners off the current size.
        if (IsHandleCreated && Width > 0 && Height > 0)
        {
            var r = LogicalToDeviceUnits(20);
            // Region.FromHrgn copies the region, so its handle is deleted after it; setting Region
            // disposes the previous one.
            var pill = CreateRoundRectRgn(0, 0, Width, Height, r, r);
            Region = Region.FromHrgn(pill);
            DeleteObject(pill);
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Size is only final now that autosize has run: center the HUD at the bottom
        // of the working area.
        var area = _screen.WorkingArea;
        // Example: a 1920-wide working area and a 300-wide HUD give x = Left + 810, with the
        // bottom edge 16 logical pixels above the working area's bottom.
        Location = new Point(
            area.Left + (area.Width - Width) / 2,
            area.Bottom - Height - LogicalToDeviceUnits(16));
    }
}
