/*
 * Shows two kinds of short-lived feedback window that never take focus: a white flash that fades
 * out over a captured rectangle, and a dark toast near the bottom-right of a screen's working area
 * with an optional thumbnail and detail line. Both build on PassiveForm, which adds the
 * no-activate, tool-window and click-through styles. Toasts share one static reference, so showing
 * a new toast closes the one before it. Fades run on Windows Forms timers on the UI thread, and an
 * exception while building or showing a toast is written to FileLog and not rethrown.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace CalleVio.Win;

/// <summary>Brief on-screen confirmations for saved captures.</summary>
static class CaptureFeedback
{
    /// <summary>
    /// Extended window styles that PassiveForm ORs into CreateParams: click-through, tool window
    /// (kept out of the taskbar and Alt+Tab), and no activation when shown or clicked.
    /// </summary>
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);

    /// <summary>
    /// Covers the region with a 75% opaque white form and lowers its opacity by 0.08 every 30 ms.
    /// Starting from 0.75 it takes about ten ticks, roughly 300 ms, to reach 0.02, and then the
    /// timer and the form are both disposed.
    /// </summary>
    public static void Flash(Rectangle region)
    {
        PassiveForm flash = new()
        {
            Bounds = region,
            BackColor = Color.White,
            Opacity = 0.75
        };
        System.Windows.Forms.Timer timer = new() { Interval = 30 };
        timer.Tick += (_, _) =>
        {
            flash.Opacity -= 0.08;
            if (flash.Opacity <= 0.02)
            {
                timer.Dispose();
                // Dispose, not Close: Mono ignores Close on a form that the annotation editor's modal loop disabled.
                flash.Dispose();
            }
        };
        flash.Show();
        timer.Start();
    }

    /// <summary>
    /// Shows a text toast with no detail line, held for 2.5 s before it fades. Any exception is
    /// logged and not passed back to the caller.
    /// </summary>
    public static void Toast(string message, string? imagePath, Screen screen)
    {
        try { new ToastForm(message, null, imagePath, screen).ShowToast(2500); }
        catch (Exception ex) { FileLog.Write("toast failed: " + ex.Message); }
    }

    /// <summary>Message with a detail line (command, link), shown for holdMs before fading.</summary>
    public static void LinkToast(string message, string url, string? imagePath, Screen screen, int holdMs)
    {
        try { new ToastForm(message, url, imagePath, screen).ShowToast(holdMs); }
        catch (Exception ex) { FileLog.Write("link toast failed: " + ex.Message); }
    }

    /// <summary>Passive floating window: never takes focus, click-through.</summary>
    private class PassiveForm : Form
    {
        public PassiveForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ShowInTaskbar = false;
        }

        protected override bool ShowWithoutActivation => true;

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

    private sealed class ToastForm : PassiveForm
    {
        /// <summary>
        /// The toast now on screen, shared by all instances; ShowToast closes it before taking its
        /// place.
        /// </summary>
        private static ToastForm? _active;
        private System.Windows.Forms.Timer? _timer;

        public ToastForm(string message, string? detail, string? imagePath, Screen screen)
        {
            BackColor = Color.FromArgb(24, 24, 26);
            // Text starts at x 16 for a text-only toast, or at 118 once the 96 px thumbnail at x
            // 12 is added, which leaves a 10 px gap.
            int left = 16;
            if (imagePath != null && File.Exists(imagePath))
            {
                try
                {
                    PictureBox picture = new()
                    {
                        Location = new Point(12, 12),
                        Size = new Size(96, 54),
                        SizeMode = PictureBoxSizeMode.Zoom
                    };
                    using Bitmap loaded = new(imagePath);
                    // Copy the downscaled image so the file handle is released.
                    picture.Image = new Bitmap(loaded, ScaledThumb(loaded.Size, picture.Size));
                    Controls.Add(picture);
                    left = 118;
                }
                catch { /* text-only toast */ }
            }
            Label label = new()
            {
                Text = message,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                AutoSize = true,
                BackColor = Color.Transparent
            };
            Controls.Add(label);
            Label? detailLabel = null;
            if (detail != null)
            {
                detailLabel = new Label
                {
                    Text = detail,
                    ForeColor = Color.FromArgb(176, 180, 188),
                    Font = new Font("Segoe UI", 9f),
                    AutoSize = true,
                    BackColor = Color.Transparent
                };
                Controls.Add(detailLabel);
            }
            // Width fits the wider of the two labels plus 16 px of right padding. Height is fixed
            // at 78 and the text block is centred in it, so 40 px of text starts at y 19.
            int width = left + Math.Max(label.PreferredWidth, detailLabel?.PreferredWidth ?? 0) + 16;
            int height = 78;
            int textHeight = label.PreferredHeight + (detailLabel?.PreferredHeight ?? 0);
            label.Location = new Point(left, (height - textHeight) / 2);
            if (detailLabel != null) detailLabel.Location = new Point(left, label.Location.Y + label.PreferredHeight);
            Rectangle working = screen.WorkingArea;
            // Places the toast 24 px in from the bottom-right corner of the target screen's
            // working area.
            Bounds = new Rectangle(working.Right - width - 24, working.Bottom - height - 24, width, height);
        }

        public void ShowToast(int holdMs)
        {
            _active?.Close();
            _active = this;
            FormClosed += (_, _) =>
            {
                _timer?.Dispose();
                // Clears the shared reference only if no newer toast has already replaced it.
                if (_active == this) _active = null;
            };
            Show();
            // Region.FromHrgn copies the region, so its handle is deleted after it.
            var rounded = CreateRoundRectRgn(0, 0, Width, Height, 16, 16);
            Region = Region.FromHrgn(rounded);
            DeleteObject(rounded);
            // The first tick comes after holdMs. It then switches the interval to 30 ms, and each
            // tick lowers opacity by 0.1, so from full opacity the fade takes about ten ticks
            // before Close.
            _timer = new System.Windows.Forms.Timer { Interval = holdMs };
            _timer.Tick += (_, _) =>
            {
                _timer.Interval = 30;
                Opacity -= 0.1;
                if (Opacity <= 0.02) Close();
            };
            _timer.Start();
        }

        private static Size ScaledThumb(Size source, Size box)
        {
            // Uniform fit-inside scale: 1920x1080 into 96x54 gives 0.05 and 96x54, and 1000x2000
            // gives 0.027 and 27x54. Math.Max keeps each side at least 1 px for extreme aspect
            // ratios.
            float scale = Math.Min((float)box.Width / source.Width, (float)box.Height / source.Height);
            return new Size(Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)));
        }
    }
}
