using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalleVio.Win
{
    /// <summary>
    /// Lets the user pick a screen region: every monitor is dimmed, the user drags a rectangle,
    /// and releasing the button returns the rectangle and the monitor it lies on.
    ///
    /// Uses a system-wide WH_MOUSE_LL low-level mouse hook. Hook callbacks are marshaled to the
    /// overlay's UI thread with BeginInvoke; if the hook cannot be installed the overlay's own
    /// mouse events are used instead.
    /// </summary>
    internal static class RegionSelector
    {
        private const int WhMouseLl = 14;
        private const int WmMouseMove = 0x0200;
        private const int WmLButtonDown = 0x0201;
        private const int WmLButtonUp = 0x0202;
        private const int WmRButtonDown = 0x0204;
        private const int WmRButtonUp = 0x0205;
    
        private delegate nint LowLevelMouseProc(int nCode, nint wParam, nint lParam);
    
        [StructLayout(LayoutKind.Sequential)]
        private struct PointApi
        {
            public int X;
            public int Y;
        }
    
        [StructLayout(LayoutKind.Sequential)]
        private struct MsllHookStruct
        {
            public PointApi pt;
            public uint mouseData;
            public uint flags;
            public uint time;
            public nint dwExtraInfo;
        }
    
        [DllImport("user32.dll", SetLastError = true)]
        private static extern nint SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, nint hMod, uint dwThreadId);
    
        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(nint hhk);
    
        [DllImport("user32.dll")]
        private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);
    
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern nint GetModuleHandle(string? lpModuleName);
    
        private static Action? _cancelPending;
    
        /// <summary>Cancels a pending selection, if any.</summary>
        public static void CancelPending() => _cancelPending?.Invoke();
    
        private static LowLevelMouseProc? _hookProc;   // keep alive for the hook's lifetime
        private static nint _hook;
    
        // Mouse state, mutated only on the UI thread (hook callbacks are marshaled there too).
        private static List<SelectionForm>? _forms;
        private static Point? _start;
        private static Rectangle _selection;
        private static Action<(Screen screen, Rectangle region)?>? _finish;
    
        public static Task<(Screen screen, Rectangle Region)?> SelectAsync()
        {
            var tcs = new TaskCompletionSource<(Screen screen, Rectangle region)?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var forms = new List<SelectionForm>();
            _forms = forms;
            _start = null;
            _selection = Rectangle.Empty;
    
            // Order matters: unhooking and clearing _finish first makes queued hook messages and
            // the FormClosing raised by Close do nothing. TrySetResult tolerates a second call.
            Action<(Screen screen, Rectangle region)?> finish = result =>
            {
                Unhook();
                _cancelPending = null;
                _finish = null;
                _forms = null;
                // Iterates the captured local list because _forms has already been cleared.
                foreach (var form in forms)
                {
                    form.Done = true;
                    form.Close();
                }
    
                tcs.TrySetResult(result);
            };
            _finish = finish;
    
            foreach (var screen in Screen.AllScreens)
            {
                var form = new SelectionForm(screen);
                forms.Add(form);
                form.Show();
            }
    
            // The form containing the cursor gets activation (keyboard focus for ESC still goes to
            // whichever form receives KeyDown first, but the drag itself comes from the hook).
            var cursor = Cursor.Position;
            // Falls back to the first monitor when the cursor lies on no monitor's bounds.
            var target = forms.FirstOrDefault(f => f.Bounds.Contains(cursor)) ?? forms.FirstOrDefault();
            target?.Activate();
    
            _cancelPending = () => finish(null);
    
            if (!Hook())
            {
                FileLog.Write("region selector: low-level mouse hook failed — falling back to overlay clicks");
            }
    
            return tcs.Task;
        }
    
        private static bool Hook()
        {
            // The delegate is stored in a static field so it cannot be collected while native code
            // still calls it.
            _hookProc = MouseProc;
            // Thread id 0 makes the hook global, so drags are seen on every monitor.
            _hook = SetWindowsHookEx(WhMouseLl, _hookProc, GetModuleHandle(null), 0);
            return _hook != IntPtr.Zero;
        }
    
        private static void Unhook()
        {
            if (_hook != IntPtr.Zero)
            {
                UnhookWindowsHookEx(_hook);
                _hook = IntPtr.Zero;
            }
    
            _hookProc = null;
        }
    
        private static nint MouseProc(int nCode, nint wParam, nint lParam)
        {
            // Negative nCode must be passed straight on without processing.
            if (nCode >= 0 && _finish != null && lParam != IntPtr.Zero)
            {
                var data = Marshal.PtrToStructure<MsllHookStruct>(lParam);
                var pt = new Point(data.pt.X, data.pt.Y);
                var msg = (int)wParam;
    
                // Marshal to the UI thread.
                var target = _forms?.FirstOrDefault();
                if (target is { IsHandleCreated: true })
                {
                    try
                    {
                        target.BeginInvoke(() => OnHookMouse(msg, pt));
                    }
                    catch (ObjectDisposedException)
                    {
                    }
    
                    // Moves still pass through so the cursor keeps moving. Button presses and
                    // releases return nonzero so they never reach the windows below.
                    if (msg is WmLButtonDown or WmLButtonUp or WmRButtonDown or WmRButtonUp)
                    {
                        return 1; // swallow interaction with the desktop underneath the overlay
                    }
                }
            }
    
            return CallNextHookEx(_hook, nCode, wParam, lParam);
        }
    
        /// <summary>Drag state machine. Runs on the UI thread.</summary>
        private static void OnHookMouse(int msg, Point pt)
        {
            if (_finish == null) return; // selection already finished while this message was queued
    
            switch (msg)
            {
                // A right click cancels on its release, so the hook is still there to swallow it.
                case WmRButtonUp:
                    _finish(null);
                    break;
                case WmLButtonDown:
                    _start = pt;
                    _selection = Rectangle.Empty;
                    InvalidateAll();
                    break;
                // Moves are ignored until a left press has set the start point.
                case WmMouseMove when _start is Point start:
                    _selection = Rectangle.FromLTRB(
                        Math.Min(start.X, pt.X), Math.Min(start.Y, pt.Y),
                        Math.Max(start.X, pt.X), Math.Max(start.Y, pt.Y));
                    InvalidateAll();
                    break;
                case WmLButtonUp:
                    // Copied before the start point is cleared. A release without a preceding move
                    // leaves it empty and therefore cancels.
                    var selection = _selection;
                    _start = null;
                    // Under 8 pixels in either direction, such as a plain click, counts as a
                    // cancel.
                    if (selection.Width < 8 || selection.Height < 8)
                    {
                        _finish(null);
                        break;
                    }
    
                    // A selection spanning monitors goes to the monitor holding its center. For X
                    // from 0 to 200 with a boundary at 150, center 100 picks the left one. The
                    // region itself is not clipped.
                    var center = new Point(selection.X + selection.Width / 2, selection.Y + selection.Height / 2);
                    var screen = Screen.FromPoint(center);
                    _finish((screen, selection));
                    break;
            }
        }
    
        private static void InvalidateAll()
        {
            if (_forms == null) return;
            foreach (var form in _forms)
            {
                // Each overlay gets only its own part of the selection. It is empty where they do
                // not overlap, and OnPaint then draws nothing.
                form.Selection = Rectangle.Intersect(_selection, form.Bounds);
                form.Invalidate();
            }
        }
    
        /// <summary>Full-screen dim overlay per monitor that only draws; mouse comes from the global hook.</summary>
        private sealed class SelectionForm : Form
        {
            private static readonly Color HoleColor = Color.Magenta;
    
            internal bool Done;
            internal Rectangle Selection;
    
            public SelectionForm(Screen screen)
            {
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                // The dim overlay must always match the screen exactly, so no auto scaling.
                AutoScaleMode = AutoScaleMode.None;
                Bounds = screen.Bounds;
                TopMost = true;
                ShowInTaskbar = false;
                BackColor = Color.Black;
                Opacity = 0.30;
                // Pixels painted in HoleColor become fully transparent, so the selected area is
                // shown undimmed.
                TransparencyKey = HoleColor;
                Cursor = Cursors.Cross;
                DoubleBuffered = true;
                KeyPreview = true;
            }
    
            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                // Make sure bounds are exactly the monitor's pixels once the handle exists.
                Bounds = Screen.FromHandle(Handle).Bounds;
            }
    
            protected override void WndProc(ref Message m)
            {
                // Answer DPI-change notifications ourselves to keep the overlay pinned to
                // its monitor's exact physical bounds.
                if (m.Msg == 0x02E0) // WM_DPICHANGED
                {
                    // Returning here skips the default DPI handling and re-reads the monitor's
                    // bounds instead.
                    m.Result = IntPtr.Zero;
                    Bounds = Screen.FromHandle(Handle).Bounds;
                    return;
                }
    
                base.WndProc(ref m);
            }
    
            protected override void OnKeyDown(KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape)
                {
                    _finish?.Invoke(null);
                }
    
                base.OnKeyDown(e);
            }
    
            // Click fallback if the low-level hook could not be installed.
            protected override void OnMouseDown(MouseEventArgs e)
            {
                // With the hook installed, input comes from MouseProc, so the overlay's own events
                // would handle it twice.
                if (_hook != IntPtr.Zero) return;
                // A right press cancels on its release: closing now would leave Mono holding the button.
                if (e.Button == MouseButtons.Right) return;
    
                // Converted to screen coordinates, the same space the hook reports.
                OnHookMouse(WmLButtonDown, PointToScreen(e.Location));
            }
    
            protected override void OnMouseMove(MouseEventArgs e)
            {
                if (_hook == IntPtr.Zero && _start != null) OnHookMouse(WmMouseMove, PointToScreen(e.Location));
            }
    
            protected override void OnMouseUp(MouseEventArgs e)
            {
                if (_hook != IntPtr.Zero) return;
                if (e.Button == MouseButtons.Right)
                {
                    _finish?.Invoke(null);
                    return;
                }
    
                OnHookMouse(WmLButtonUp, PointToScreen(e.Location));
            }
    
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                var sel = Selection;
                if (sel.IsEmpty) return;
    
                // Selection is in screen coordinates; paint window-relative.
                sel.Offset(-Bounds.X, -Bounds.Y);
    
                using (var holeBrush = new SolidBrush(HoleColor))
                {
                    e.Graphics.FillRectangle(holeBrush, sel);
                }
    
                using (var borderPen = new Pen(Color.FromArgb(7, 112, 252), 2))
                {
                    e.Graphics.DrawRectangle(borderPen, sel);
    
                    // Shows the size of this monitor's part of the selection, not of the whole.
                    var label = $"{sel.Width} × {sel.Height}";
                    var labelSize = e.Graphics.MeasureString(label, Font);
                    // Placed below the bottom-right corner, clamped to keep it off the left edge
                    // and above the bottom edge.
                    var labelPos = new PointF(
                        Math.Max(0, sel.Right - labelSize.Width - 8),
                        Math.Min(ClientSize.Height - labelSize.Height - 4, sel.Bottom + 8));
                    using var labelBack = new SolidBrush(Color.FromArgb(180, 0, 0, 0));
                    e.Graphics.FillRectangle(labelBack, labelPos.X - 4, labelPos.Y - 2, labelSize.Width + 8, labelSize.Height + 4);
                    e.Graphics.DrawString(label, Font, Brushes.White, labelPos);
                }
            }
    
            protected override void OnFormClosing(FormClosingEventArgs e)
            {
                // Done is false only when the close did not come from finish, for example Alt+F4.
                // That close cancels the selection.
                if (!Done)
                {
                    _finish?.Invoke(null);
                }
    
                base.OnFormClosing(e);
            }
        }
    }
}
