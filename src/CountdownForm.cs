/*
 * Shows a borderless circular window that counts down before a capture, placed either in the
 * centre of the target area or near its top-right corner. RunAsync shows the form, registers
 * Escape as a hotkey so the countdown can be cancelled while the window has no focus, then lowers
 * the digit once per second and repaints. WndProc sets the cancel flag that the loop polls. The
 * finally block unregisters the hotkey and closes the form on every exit path, and the final size
 * and position are set in OnHandleCreated.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace CalleVio.Win;

/// <summary>Circular passive countdown shown before capture, centered in the target area.</summary>
internal sealed class CountdownForm : Form
{
    private const int BaseDiameter = 170;
    private const int WmHotkey = 0x0312;
    private const int WmDpiChanged = 0x02E0;
    private const int EscapeHotKeyId = 100;
    private const uint VkEscape = 0x1B;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private readonly Rectangle _area;
    private readonly int _seconds;
    private readonly bool _atCorner;
    private readonly bool _showCountdownNumber;
    private string _count;
    private bool _cancelled;

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateEllipticRgn(int left, int top, int right, int bottom);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private int _diameter = BaseDiameter;

    /// <summary>
    /// Seconds below 1 become 1. The bounds set here are provisional; OnHandleCreated replaces them
    /// with the final size and position.
    /// </summary>
    public CountdownForm(Rectangle area, int seconds = 3, bool atCorner = false, bool showCountdownNumber = true)
    {
        _area = area;
        _seconds = Math.Max(1, seconds);
        _atCorner = atCorner;
        _showCountdownNumber = showCountdownNumber;
        _count = _seconds.ToString();
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        ShowInTaskbar = false;
        BackColor = Color.FromArgb(20, 20, 22);
        DoubleBuffered = true;
        Bounds = new Rectangle(area.Left + area.Width / 2, area.Top + area.Height / 2,
                               BaseDiameter, BaseDiameter);
    }

    /// <summary>Counts down; returns true to proceed, false when escape cancels.</summary>
    public async Task<bool> RunAsync()
    {
        Show();
        // Escape with no modifiers is registered against this window's handle, so WM_HOTKEY
        // reaches WndProc even though the form never takes focus.
        RegisterHotKey(Handle, EscapeHotKeyId, 0, VkEscape);
        try
        {
            // The cancel flag is checked before each digit and after each 200 ms slice, so Escape
            // stops the countdown within about 200 ms. Three seconds means 15 slices.
            for (int count = _seconds; count >= 1; count--)
            {
                if (_cancelled) return false;
                _count = count.ToString();
                Invalidate();
                // Responsive in 200 ms slices, total = _seconds seconds.
                for (int slice = 0; slice < 5; slice++)
                {
                    await Task.Delay(200);
                    if (_cancelled) return false;
                }
            }
            return true;
        }
        finally
        {
            UnregisterHotKey(Handle, EscapeHotKeyId);
            Close();
        }
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmHotkey && m.WParam.ToInt32() == EscapeHotKeyId) _cancelled = true;
        // WM_DPICHANGED is marked as handled and not passed to the base form, so the bounds set in
        // OnHandleCreated stay as they are.
        if (m.Msg == WmDpiChanged)
        {
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // With DeviceDpi fixed at 96 the diameter stays 170. For a 1920x1080 area at 0,0, the
        // corner placement is 1738,12 and the centred one is 875,455. Math.Max stops the corner
        // circle from starting left of an area narrower than itself.
        _diameter = BaseDiameter * DeviceDpi / 96;
        Bounds = _atCorner
            ? new Rectangle(Math.Max(_area.Left, _area.Right - _diameter - 12), _area.Top + 12, _diameter, _diameter)
            : new Rectangle(
                _area.Left + (_area.Width - _diameter) / 2,
                _area.Top + (_area.Height - _diameter) / 2,
                _diameter, _diameter);
        // Region.FromHrgn copies the region, so its handle is deleted after it.
        var circle = CreateEllipticRgn(0, 0, _diameter, _diameter);
        Region = Region.FromHrgn(circle);
        DeleteObject(circle);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (!_showCountdownNumber) return;
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using FontFamily family = new("Segoe UI");
        using System.Drawing.Drawing2D.GraphicsPath path = new();
        // Glyph size is 52% of the diameter, about 88 units at 170. The path's measured bounds
        // then centre the digit exactly, because glyph outlines are offset from the origin.
        path.AddString(_count, family, (int)FontStyle.Bold, _diameter * 0.52f,
                       PointF.Empty, StringFormat.GenericDefault);
        RectangleF bounds = path.GetBounds();
        g.TranslateTransform((_diameter - bounds.Width) / 2 - bounds.X,
                             (_diameter - bounds.Height) / 2 - bounds.Y);
        g.FillPath(Brushes.White, path);
    }

    protected override bool ShowWithoutActivation => true;

    // Mono's Windows Forms has no DeviceDpi and does no DPI scaling: one device pixel per logical one.
    private new int DeviceDpi => 96;

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            cp.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE;
            return cp;
        }
    }
}
