using System.Drawing;
using System.Windows.Forms;

namespace CalleVio.Win;

/// <summary>
/// Region Share (--region-share): a floating frame the user drags and resizes over any part of the
/// screen, and a normal window that shows what is inside the frame live, so a browser recorder,
/// Zoom or Teams can share that window. Closing either one ends the process.
/// </summary>
internal sealed class RegionShareWindow : Form
{
    private readonly RegionShareFrame _frame = new(new Rectangle(120, 120, 640, 360));
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 66 };
    private Bitmap? _shot;

    public RegionShareWindow()
    {
        Text = "CalleVio Region Share";
        Icon = BrandIcons.Idle;
        DoubleBuffered = true;
        ClientSize = _frame.CaptureArea.Size;
        StartPosition = FormStartPosition.Manual;
        Location = new Point(_frame.CaptureArea.Right + 24, _frame.CaptureArea.Top);
        _refresh.Tick += (_, _) => CaptureFrame();
        Shown += (_, _) => { _frame.Show(); _refresh.Start(); };
        _frame.Closed += Close;
        Loc.Apply(this);
    }

    /// <summary>Copies what is inside the frame; the window shows it scaled to fit.</summary>
    private void CaptureFrame()
    {
        var area = _frame.CaptureArea;
        var shot = new Bitmap(area.Width, area.Height);
        using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(area.Location, Point.Empty, area.Size);
        var old = _shot;
        _shot = shot;
        old?.Dispose();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Color.Black);
        if (_shot is not { } shot) return;
        var scale = Math.Min((float)ClientSize.Width / shot.Width, (float)ClientSize.Height / shot.Height);
        var size = new SizeF(shot.Width * scale, shot.Height * scale);
        e.Graphics.DrawImage(shot, new RectangleF((ClientSize.Width - size.Width) / 2, (ClientSize.Height - size.Height) / 2, size.Width, size.Height));
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _refresh.Stop();
        _frame.Close();
        base.OnFormClosed(e);
    }
}

/// <summary>
/// The floating frame: four edge windows around the shared area (no window with a hole, which not
/// every window system can show). Dragging the top or left edge moves it, the bottom or right edge
/// resizes it; Esc closes it.
/// </summary>
internal sealed class RegionShareFrame
{
    public const int Edge = 6;
    private const int MinSide = 80;
    private enum Side { Top, Bottom, Left, Right }

    private readonly Form[] _edges = new Form[4];
    private Point _pressedAt;
    private Rectangle _pressedArea;
    private bool _closed;

    public event Action? Closed;

    /// <summary>The screen rectangle inside the frame: what the share window shows.</summary>
    public Rectangle CaptureArea { get; private set; }

    public RegionShareFrame(Rectangle area)
    {
        CaptureArea = area;
        foreach (Side side in Enum.GetValues(typeof(Side)))
        {
            var edge = new EdgeForm
            {
                FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
                ShowInTaskbar = false, TopMost = true, KeyPreview = true, MinimumSize = new Size(1, 1),
                BackColor = Color.FromArgb(0, 120, 212),
                Cursor = side is Side.Bottom ? Cursors.SizeNS : side is Side.Right ? Cursors.SizeWE : Cursors.SizeAll,
            };
            // Focus too: Mono sends keys to the focused form, not to the one clicked, so Esc would miss the frame.
            edge.MouseDown += (_, _) => { _pressedAt = Cursor.Position; _pressedArea = CaptureArea; edge.Focus(); };
            edge.MouseMove += (_, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                CaptureArea = Dragged(_pressedArea, side, new Size(Cursor.Position.X - _pressedAt.X, Cursor.Position.Y - _pressedAt.Y));
                Place();
            };
            edge.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            edge.FormClosed += (_, _) => Close();
            _edges[(int)side] = edge;
        }
        Place();
    }

    /// <summary>The area after dragging one edge by delta from where the drag began.</summary>
    private static Rectangle Dragged(Rectangle start, Side side, Size delta) => side switch
    {
        Side.Bottom => new Rectangle(start.Location, new Size(start.Width, Math.Max(MinSide, start.Height + delta.Height))),
        Side.Right => new Rectangle(start.Location, new Size(Math.Max(MinSide, start.Width + delta.Width), start.Height)),
        _ => new Rectangle(start.Location + delta, start.Size),
    };

    private void Place()
    {
        var a = CaptureArea;
        _edges[(int)Side.Top].Bounds = new Rectangle(a.Left - Edge, a.Top - Edge, a.Width + 2 * Edge, Edge);
        _edges[(int)Side.Bottom].Bounds = new Rectangle(a.Left - Edge, a.Bottom, a.Width + 2 * Edge, Edge);
        _edges[(int)Side.Left].Bounds = new Rectangle(a.Left - Edge, a.Top, Edge, a.Height);
        _edges[(int)Side.Right].Bounds = new Rectangle(a.Right, a.Top, Edge, a.Height);
    }

    public void Show()
    {
        foreach (var edge in _edges) edge.Show();
    }

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        foreach (var edge in _edges) edge.Close();
        Closed?.Invoke();
    }
}
