using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;

namespace CalleVio.Win.Ui;

/// <summary>
/// One-time Avalonia bootstrap.
///
/// The tray UI owns the message loop, so Avalonia is configured with
/// AppBuilder.SetupWithoutStarting() instead of its blocking Start().
/// A message filter is installed so key messages reach Avalonia windows.
/// </summary>
internal static class AvaloniaBoot
{
    private static bool _started;

    public static void Start()
    {
        // Repeat calls return here, so setup and the filter happen only once.
        if (_started) return;
        _started = true;
        AppBuilder.Configure<VsApp>()
            .UsePlatformDetect()
            .SetupWithoutStarting();

        // Avalonia has no native WinForms host. This filter forwards key
        // messages for visible Avalonia HWNDs through Windows' normal
        // TranslateMessage/DispatchMessage path so WinForms cannot swallow
        // TextBox shortcuts before Avalonia sees them.
        System.Windows.Forms.Application.AddMessageFilter(new AvaloniaKeyMessageFilter());

        // Where the two don't share one message queue (X11), Avalonia's dispatcher is run in short
        // slices from the Windows Forms loop, so its windows draw and posted work runs.
        // Avalonia installs its SynchronizationContext on this thread (at setup and in every slice);
        // Windows Forms code that awaits must resume through its own.
        var windowsForms = new System.Windows.Forms.WindowsFormsSynchronizationContext();
        SynchronizationContext.SetSynchronizationContext(windowsForms);
        var pump = new System.Windows.Forms.Timer { Interval = 10 };
        pump.Tick += Slice;
        pump.Start();

        void Slice(object? sender, EventArgs e)
        {
            // Mono ticks no timer again while its Tick runs, yet keeps waking up for it, so a
            // Windows Forms modal loop entered from an Avalonia handler (a file dialog opened from
            // the flyout) would spin and hold Avalonia still, its windows' last changes unsent,
            // until it returned. The ticking timer rests for the slice, and a timer of the slice's
            // own keeps the slices going inside such a loop.
            var ticking = (System.Windows.Forms.Timer)sender!;
            ticking.Stop();
            using var nested = new System.Windows.Forms.Timer { Interval = 10 };
            nested.Tick += Slice;
            nested.Start();
            try
            {
                // The slice ends on Avalonia's own timer, so an idle Avalonia loop wakes up for it.
                var slice = new Avalonia.Threading.DispatcherFrame();
                Avalonia.Threading.DispatcherTimer.RunOnce(() => slice.Continue = false, TimeSpan.FromMilliseconds(5));
                Avalonia.Threading.Dispatcher.UIThread.PushFrame(slice);
                SynchronizationContext.SetSynchronizationContext(windowsForms);
            }
            finally { ticking.Start(); }
        }
    }

    private sealed class AvaloniaKeyMessageFilter : System.Windows.Forms.IMessageFilter
    {
        private const int WmKeyFirst = 0x0100;
        private const int WmKeyLast = 0x0109;

        private readonly Dictionary<nint, bool> _classCache = new();

        public bool PreFilterMessage(ref System.Windows.Forms.Message m)
        {
            // Only the key range (0x0100–0x0109) for Avalonia windows is handled; everything else
            // returns false and WinForms processes it as usual.
            if (m.Msg < WmKeyFirst || m.Msg > WmKeyLast || !IsAvaloniaWindow(m.HWnd))
                return false;

            var msg = new NativeMessage
            {
                hwnd = m.HWnd,
                message = unchecked((uint)m.Msg),
                wParam = m.WParam,
                lParam = m.LParam,
            };
            // TranslateMessage posts the WM_CHAR messages that text input depends on. Returning
            // true afterwards stops WinForms from dispatching the same message a second time.
            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
            return true;
        }

        private bool IsAvaloniaWindow(nint hwnd)
        {
            if (hwnd == IntPtr.Zero) return false;
            if (_classCache.TryGetValue(hwnd, out var cached)) return cached;

            // A class name longer than 63 characters is cut short, which still leaves the prefix
            // to compare.
            var name = new System.Text.StringBuilder(64);
            GetClassName(hwnd, name, name.Capacity);
            var result = name.ToString().StartsWith("Avalonia", StringComparison.Ordinal);
            // Clearing the whole cache keeps it bounded; handles are then looked up again through
            // GetClassName.
            if (_classCache.Count > 256)
                _classCache.Clear();
            _classCache[hwnd] = result;
            return result;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool TranslateMessage(ref NativeMessage lpMsg);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern nint DispatchMessage(ref NativeMessage lpMsg);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetClassName(nint hWnd, System.Text.StringBuilder lpClassName, int nMaxCount);

        /// <summary>
        /// Field order and types must match the Win32 MSG layout; time and point stay zero.
        /// </summary>
        private struct NativeMessage
        {
            public nint hwnd;
            public uint message;
            public nint wParam;
            public nint lParam;
            public uint time;
            public int ptX;
            public int ptY;
        }
    }
}

public sealed class VsApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        VsTheme.Install(this);
    }

}
