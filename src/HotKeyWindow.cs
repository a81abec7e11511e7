using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CalleVio.Win;

/// <summary>
/// A hidden window that owns the global hotkeys and raises an event on WM_HOTKEY.
/// </summary>
internal sealed class HotKeyWindow : Form
{
    public enum HotKeyAction
    {
        /// <summary>
        /// These values are the RegisterHotKey ids, and WndProc casts WParam back to this enum, so
        /// each value must stay unique. UnregisterAll walks this enum, so any new member is covered
        /// there automatically.
        /// </summary>
        ToggleAreaRecording = 1,
        ToggleFullScreenRecording = 2,
        Screenshot = 3,
        ScreenshotToClipboard = 4,
        QuickRecord = 5,
        DelayedScreenshot = 6,
        ScreenshotAnnotate = 7,
        GifRecording = 8,
        CopyTextFromScreen = 9,
    }

    private const int WmHotkey = 0x0312;

    public event Action<HotKeyAction>? HotKeyPressed;

    /// <summary>Actions whose combo was occupied by another app at last Register — shown in the Settings panel.</summary>
    public IReadOnlyList<HotKeyAction> Failed => _failed;

    private readonly List<HotKeyAction> _failed = new();
    private IReadOnlyDictionary<HotKeyAction, Keys>? _current; // kept for the timer retry

    public HotKeyWindow()
    {
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        Opacity = 0;
        // Reading Handle creates the native window now, so RegisterHotKey has a valid hWnd even
        // though the form is never shown.
        _ = Handle; // force handle creation
    }

    /// <summary>Registers (or re-registers) all shortcuts. Unregisters first, so it's safe for live rebinding.
    /// Failures are remembered (combo occupied by another app) so a retry can pick them up.</summary>
    public List<HotKeyAction> Register(IReadOnlyDictionary<HotKeyAction, Keys> combos)
    {
        // This is stored before registering so that handle re-creation and RetryFailed reuse the
        // latest combos.
        _current = combos;
        // Existing ids are released first because RegisterHotKey fails when an id is already
        // registered on this window, which would otherwise report a rebind as a conflict.
        UnregisterAll();
        var failed = new List<HotKeyAction>();
        foreach (var (action, keys) in combos)
        {
            uint modifiers = 0;
            if (keys.HasFlag(Keys.Alt)) modifiers |= 0x0001; // MOD_ALT
            if (keys.HasFlag(Keys.Control)) modifiers |= 0x0002; // MOD_CONTROL
            if (keys.HasFlag(Keys.Shift)) modifiers |= 0x0004; // MOD_SHIFT
            uint vk = (uint)(keys & Keys.KeyCode);
            // A combo with no key code is counted as failed without calling the API, so it also
            // shows up in Failed.
            if (vk == 0 || !RegisterHotKey(Handle, (int)action, modifiers, vk))
            {
                failed.Add(action);
                FileLog.Write($"hotkey {HotKeyCombos.Format(keys)} for {action} could not be registered (in use by another app)");
            }
        }
        // The list is replaced rather than appended to, so Failed reflects only the most recent
        // registration.
        _failed.Clear();
        _failed.AddRange(failed);
        return failed;
    }

    /// <summary>Tries to take over the combos still held elsewhere — called by the retry timer, never touches the ones already bound.</summary>
    public List<HotKeyAction> RetryFailed()
    {
        if (_failed.Count == 0 || _current is null) return new List<HotKeyAction>();
        var recovered = new List<HotKeyAction>();
        // This iterates over a copy because successful entries are removed from _failed inside the
        // loop.
        foreach (var action in _failed.ToList())
        {
            if (!_current.TryGetValue(action, out var keys)) continue;
            uint modifiers = 0;
            if (keys.HasFlag(Keys.Alt)) modifiers |= 0x0001;
            if (keys.HasFlag(Keys.Control)) modifiers |= 0x0002;
            if (keys.HasFlag(Keys.Shift)) modifiers |= 0x0004;
            uint vk = (uint)(keys & Keys.KeyCode);
            // Entries with no key code are skipped and stay in _failed, so every retry passes over
            // them again.
            if (vk == 0) continue;
            if (RegisterHotKey(Handle, (int)action, modifiers, vk))
            {
                _failed.Remove(action);
                recovered.Add(action);
                FileLog.Write($"hotkey {HotKeyCombos.Format(keys)} for {action} recovered — the other app released it");
            }
        }
        return recovered;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Re-register the current combos when the native handle is (re)created.
        if (_current is not null) Register(_current);
    }

    public void UnregisterAll()
    {
        foreach (HotKeyAction action in Enum.GetValues<HotKeyAction>())
        {
            UnregisterHotKey(Handle, (int)action);
        }
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmHotkey)
        {
            // WParam holds the id that was passed to RegisterHotKey, which is the action value.
            HotKeyPressed?.Invoke((HotKeyAction)m.WParam.ToInt32());
        }

        // The base handler still runs after the event fires, so normal message processing is kept.
        base.WndProc(ref m);
    }

    /// <summary>
    /// Visibility is forced to false even when Show is called, which keeps the window hidden.
    /// </summary>
    protected override void SetVisibleCore(bool value) => base.SetVisibleCore(false);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            UnregisterAll();
        }

        base.Dispose(disposing);
    }

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);
}
