/*
 * Maps each hotkey action to a default combo, a localized title and its integer field in Settings,
 * and turns combos into display text. FromSettings builds a dictionary with all nine actions from
 * the stored ints, and ApplyTo writes such a dictionary back. HotKeyWindow.Register consumes the
 * same Keys values, splitting them into modifier flags and a key code, and logs failures using
 * Format. Titles go through Loc.T, whose translation table is loaded once.
 */
using System.Windows.Forms;
using static CalleVio.Win.HotKeyWindow;

namespace CalleVio.Win;

/// <summary>Maps the <see cref="HotKeyAction"/> enum to defaults, titles, and Settings persistence — shared by Settings UI and first-run setup.</summary>
internal static class HotKeyCombos
{
    /// <summary>
    /// Defaults are Alt+Shift plus a digit. Any other action gets Keys.None, whose key code is 0,
    /// so Register reports it as failed.
    /// </summary>
    public static Keys DefaultFor(HotKeyAction action) => action switch
    {
        HotKeyAction.Screenshot => Keys.Alt | Keys.Shift | Keys.D5,
        HotKeyAction.ToggleAreaRecording => Keys.Alt | Keys.Shift | Keys.D6,
        HotKeyAction.ToggleFullScreenRecording => Keys.Alt | Keys.Shift | Keys.D7,
        HotKeyAction.ScreenshotToClipboard => Keys.Alt | Keys.Shift | Keys.D8,
        HotKeyAction.QuickRecord => Keys.Alt | Keys.Shift | Keys.D9,
        HotKeyAction.DelayedScreenshot => Keys.Alt | Keys.Shift | Keys.D0,
        HotKeyAction.ScreenshotAnnotate => Keys.Alt | Keys.Shift | Keys.D4,
        HotKeyAction.GifRecording => Keys.Alt | Keys.Shift | Keys.D1,
        HotKeyAction.CopyTextFromScreen => Keys.Alt | Keys.Shift | Keys.D2,
        _ => Keys.None,
    };

    /// <summary>
    /// An action without an entry falls back to its enum name, untranslated.
    /// </summary>
    public static string TitleFor(HotKeyAction action) => action switch
    {
        HotKeyAction.Screenshot => Loc.T("Screenshot Selected Area"),
        HotKeyAction.ToggleAreaRecording => Loc.T("Record Selected Area"),
        HotKeyAction.ToggleFullScreenRecording => Loc.T("Record Full Screen"),
        HotKeyAction.ScreenshotToClipboard => Loc.T("Screenshot to Clipboard"),
        HotKeyAction.QuickRecord => Loc.T("Record Again (Last Selection)"),
        HotKeyAction.DelayedScreenshot => Loc.T("Delayed Screenshot"),
        HotKeyAction.ScreenshotAnnotate => Loc.T("Screenshot and Annotate"),
        HotKeyAction.GifRecording => Loc.T("Record GIF (10s)"),
        HotKeyAction.CopyTextFromScreen => Loc.T("Copy Text from Screen"),
        _ => action.ToString(),
    };

    /// <summary>
    /// Each stored int holds modifier flags and key code in one value, so the cast restores the
    /// full combo, e.g. Alt|Shift|D5.
    /// </summary>
    public static Dictionary<HotKeyAction, Keys> FromSettings(Settings settings) => new()
    {
        [HotKeyAction.Screenshot] = (Keys)settings.HotKeyScreenshot,
        [HotKeyAction.ToggleAreaRecording] = (Keys)settings.HotKeyAreaRecording,
        [HotKeyAction.ToggleFullScreenRecording] = (Keys)settings.HotKeyFullScreenRecording,
        [HotKeyAction.ScreenshotToClipboard] = (Keys)settings.HotKeyScreenshotToClipboard,
        [HotKeyAction.QuickRecord] = (Keys)settings.HotKeyQuickRecord,
        [HotKeyAction.DelayedScreenshot] = (Keys)settings.HotKeyDelayedScreenshot,
        [HotKeyAction.ScreenshotAnnotate] = (Keys)settings.HotKeyScreenshotAnnotate,
        [HotKeyAction.GifRecording] = (Keys)settings.HotKeyGifRecording,
        [HotKeyAction.CopyTextFromScreen] = (Keys)settings.HotKeyCopyTextFromScreen,
    };

    /// <summary>Writes the combos back to Settings — the caller saves.</summary>
    public static void ApplyTo(Settings settings, IReadOnlyDictionary<HotKeyAction, Keys> combos)
    {
        // The indexer throws KeyNotFoundException if an action is missing, and fields assigned
        // before that point stay changed.
        settings.HotKeyScreenshot = (int)combos[HotKeyAction.Screenshot];
        settings.HotKeyAreaRecording = (int)combos[HotKeyAction.ToggleAreaRecording];
        settings.HotKeyFullScreenRecording = (int)combos[HotKeyAction.ToggleFullScreenRecording];
        settings.HotKeyScreenshotToClipboard = (int)combos[HotKeyAction.ScreenshotToClipboard];
        settings.HotKeyQuickRecord = (int)combos[HotKeyAction.QuickRecord];
        settings.HotKeyDelayedScreenshot = (int)combos[HotKeyAction.DelayedScreenshot];
        settings.HotKeyScreenshotAnnotate = (int)combos[HotKeyAction.ScreenshotAnnotate];
        settings.HotKeyGifRecording = (int)combos[HotKeyAction.GifRecording];
        settings.HotKeyCopyTextFromScreen = (int)combos[HotKeyAction.CopyTextFromScreen];
    }

    /// <summary>"Ctrl+Alt+1"-style display string for a combo.</summary>
    public static string Format(Keys keys)
    {
        // Capacity four covers up to three modifiers plus the key. Modifiers always appear in
        // Ctrl, Alt, Shift order.
        var parts = new List<string>(4);
        if (keys.HasFlag(Keys.Control)) parts.Add("Ctrl");
        if (keys.HasFlag(Keys.Alt)) parts.Add("Alt");
        if (keys.HasFlag(Keys.Shift)) parts.Add("Shift");
        // The KeyCode mask strips the modifier bits: Alt|Shift|D5 becomes D5, giving
        // "Alt+Shift+5".
        parts.Add(KeyName(keys & Keys.KeyCode));
        return string.Join("+", parts);
    }

    /// <summary>
    /// Digits are offset from '0': D5 - D0 = 5, giving '5'. NumPad3 becomes "Num3", None shows "?",
    /// and other keys use their enum name, e.g. "F1".
    /// </summary>
    private static string KeyName(Keys key) => key switch
    {
        >= Keys.D0 and <= Keys.D9 => ((char)('0' + (key - Keys.D0))).ToString(),
        >= Keys.NumPad0 and <= Keys.NumPad9 => "Num" + (key - Keys.NumPad0),
        Keys.None => "?",
        _ => key.ToString(),
    };
}
