/*
 * Lets the user rebind each capture shortcut by focusing a field and pressing a new combination,
 * working on a private copy of the current bindings. The constructor builds one label and one key
 * field per HotKeyAction, KeyBox wires each field's focus and key events, and CaptureKey validates
 * each press and writes accepted combinations into _combos. KeyMap turns Avalonia keys and
 * modifiers into Windows Forms Keys values, which are joined with a bitwise OR. RunAsync's task
 * yields _combos only after Save; Cancel, Escape or closing the window yield null, so edits and
 * resets are dropped.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using HotKeyWindow = CalleVio.Win.HotKeyWindow;

namespace CalleVio.Win.Ui;

/// <summary>In-app editor for the capture shortcuts: rebind each one by pressing the new combination
/// into its key field.</summary>
internal sealed class HotKeyEditorWindow : Window
{
    private static readonly string DefaultHint = Loc.T("Click a field, then press the new combination (include Ctrl or Alt).");

    /// <summary>
    /// Working copy keyed by action; each value is a key code ORed with Control, Alt or Shift
    /// flags, and the whole dictionary is the result on Save.
    /// </summary>
    private readonly Dictionary<HotKeyWindow.HotKeyAction, System.Windows.Forms.Keys> _combos;
    /// <summary>
    /// Filled by KeyBox, one entry per action, so reset can rewrite each field's text and the
    /// Escape handler can tell whether any field has focus.
    /// </summary>
    private readonly Dictionary<HotKeyWindow.HotKeyAction, (Border Box, TextBlock Text)> _boxes = new();
    private readonly TextBlock _hint;
    /// <summary>
    /// Set only by Save; decides whether RunAsync returns _combos or null.
    /// </summary>
    private bool _saved;

    public HotKeyEditorWindow(IReadOnlyDictionary<HotKeyWindow.HotKeyAction, System.Windows.Forms.Keys> current)
    {
        // Copied so edits never touch the caller's dictionary; current must hold every
        // HotKeyAction, because KeyBox reads _combos for each one.
        _combos = current.ToDictionary(p => p.Key, p => p.Value);
        VsUi.Dialog(this, Loc.T("Customize Hotkeys"), false);
        _hint = VsTheme.Hint(DefaultHint);
        _hint.MaxWidth = 360;

        var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,12,Auto"), Margin = new Thickness(0, 8, 0, 0) };
        var row = 0;
        // One grid row per enum value: the label goes in column 0 and the key field in column 2,
        // with the fixed 12-unit column 1 as a gap.
        foreach (var action in Enum.GetValues<HotKeyWindow.HotKeyAction>())
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var label = new TextBlock { Text = HotKeyCombos.TitleFor(action), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(0, 6) };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            var box = KeyBox(action);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 2);
            grid.Children.Add(box);
            row++;
        }

        var reset = VsUi.SecondaryButton(Loc.T("Reset to Defaults"));
        var cancel = VsUi.SecondaryButton(Loc.T("Cancel"));
        var save = VsUi.PrimaryButton(Loc.T("Save"));
        // Reset only updates the working copy and the field texts; nothing is kept unless Save
        // follows.
        reset.Click += (_, _) =>
        {
            foreach (var action in Enum.GetValues<HotKeyWindow.HotKeyAction>())
            {
                _combos[action] = HotKeyCombos.DefaultFor(action);
                _boxes[action].Text.Text = HotKeyCombos.Format(_combos[action]);
            }
        };
        cancel.Click += (_, _) => Close();
        save.Click += (_, _) => { _saved = true; Close(); };

        Content = new Border
        {
            Padding = new Thickness(20, 16),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    _hint,
                    grid,
                    VsUi.ButtonRow(reset, cancel, save),
                },
            },
        };

        // Esc cancels, unless a key box has focus.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && !_boxes.Values.Any(b => b.Box.IsFocused)) Close();
        };
    }

    /// <summary>Shows the dialog; completes with the edited combos, or null when cancelled.</summary>
    public Task<IReadOnlyDictionary<HotKeyWindow.HotKeyAction, System.Windows.Forms.Keys>?> RunAsync()
    {
        var tcs = new TaskCompletionSource<IReadOnlyDictionary<HotKeyWindow.HotKeyAction, System.Windows.Forms.Keys>?>();
        Closed += (_, _) => tcs.TrySetResult(_saved ? _combos : null);
        Show();
        Activate();
        return tcs.Task;
    }

    /// <summary>
    /// Builds one focusable field for an action, registers it in _boxes and routes its key presses
    /// to CaptureKey; the border takes the accent colour while focused.
    /// </summary>
    private Control KeyBox(HotKeyWindow.HotKeyAction action)
    {
        var text = new TextBlock { Text = HotKeyCombos.Format(_combos[action]), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var box = new Border
        {
            Child = text,
            Width = 170,
            Height = 32,
            Padding = new Thickness(8, 0),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Gray, 0.5),
            Background = Avalonia.Media.Brushes.Transparent,
            Focusable = true,
            Cursor = new Cursor(StandardCursorType.Hand),
            Margin = new Thickness(0, 4),
        };

        // Focus on click so that the following key presses reach this field's handlers.
        box.PointerPressed += (_, _) => box.Focus();
        box.GotFocus += (_, _) => box.BorderBrush = new Avalonia.Media.SolidColorBrush(VsTheme.Accent);
        box.LostFocus += (_, _) => box.BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Gray, 0.5);

        box.KeyDown += (_, e) => CaptureKey(action, text, e);
        box.KeyUp += (_, e) =>
        {
            // A bare modifier press shows its name while held — letting one go restores the saved combo
            // instead of sticking on e.g. "Ctrl+".
            if (KeyMap.ToWinFormsKey(e.Key) == System.Windows.Forms.Keys.None && e.KeyModifiers == KeyModifiers.None)
                text.Text = HotKeyCombos.Format(_combos[action]);
        };

        _boxes[action] = (box, text);
        return box;
    }

    /// <summary>
    /// Handles each press in a field. Escape restores the field, chords with the Windows key are
    /// refused, and modifier-only presses show a pending prefix. Chords without Ctrl or Alt are
    /// refused, except a bare Print Screen, and anything else is stored.
    /// </summary>
    private void CaptureKey(HotKeyWindow.HotKeyAction action, TextBlock text, KeyEventArgs e)
    {
        // Marked handled so the press does not reach the window's own KeyDown handler, which would
        // otherwise close the dialog on Escape.
        e.Handled = true;
        if (e.Key == Key.Escape)
        {
            // Esc never binds here; it restores the saved combo.
            text.Text = HotKeyCombos.Format(_combos[action]);
            _hint.ClearValue(TextBlock.ForegroundProperty);
            _hint.Opacity = 0.65;
            _hint.Text = DefaultHint;
            return;
        }
        var key = KeyMap.ToWinFormsKey(e.Key);
        FileLog.Write($"hotkey editor: key {e.Key} mods {e.KeyModifiers} -> {key}");
        var mods = KeyMap.ToWinFormsModifiers(e.KeyModifiers);

        // Checked before the None test below: ToWinFormsKey maps LWin and RWin to None, so a bare
        // Windows key would otherwise just keep waiting.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Meta) || e.Key is Key.LWin or Key.RWin)
        {
            _hint.Foreground = new Avalonia.Media.SolidColorBrush(VsTheme.Danger);
            _hint.Opacity = 1;
            _hint.Text = Loc.T("That includes the Windows key (⌘ on a Mac keyboard). CalleVio hotkeys use Ctrl or Alt — on a Mac keyboard, Alt is the Option key.");
            return;
        }
        // Keys outside KeyMap's table also map to None, so they land here and are never stored.
        if (key == System.Windows.Forms.Keys.None || key == System.Windows.Forms.Keys.Escape)
        {
            // A bare modifier press keeps waiting (shows the held modifiers); Esc is reserved for cancel.
            if (mods != System.Windows.Forms.Keys.None)
            {
                var shown = HotKeyCombos.Format(mods);
                // If the formatted modifiers end in '?', that character is dropped; otherwise "+"
                // is added. An ellipsis then marks the combo as unfinished, so a formatted "Ctrl"
                // shows as "Ctrl+…".
                text.Text = (shown.EndsWith('?') ? shown.Substring(0, shown.Length - 1) : shown + "+") + "…";
            }
            return;
        }
        // Bare Print Screen is allowed; any other key needs Ctrl or Alt.
        if (key != System.Windows.Forms.Keys.PrintScreen && (mods & (System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Alt)) == 0)
        {
            _hint.Foreground = new Avalonia.Media.SolidColorBrush(VsTheme.Danger);
            _hint.Opacity = 1;
            _hint.Text = Loc.T("Include Ctrl or Alt so the shortcut can't fire while typing.");
            return;
        }

        // Keys holds modifier flags in bits above the key code, so the OR keeps both: Ctrl+Shift+S
        // is stored as Keys.S | Keys.Control | Keys.Shift.
        _combos[action] = key | mods;
        text.Text = HotKeyCombos.Format(key | mods);
        // Clearing the local foreground returns the hint from the danger colour to its styled
        // colour.
        _hint.ClearValue(TextBlock.ForegroundProperty);
        _hint.Opacity = 0.65;
        _hint.Text = DefaultHint;
        // Alt+Shift is the Windows keyboard-layout switch chord. Warn rather than block: the
        // combo is valid, just less friendly.
        if ((mods & (System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.Shift))
            == (System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.Shift)
            && System.Windows.Forms.InputLanguage.InstalledInputLanguages.Count > 1)
        {
            // Shown only when more than one input language is installed; the combo has already
            // been stored above.
            _hint.Foreground = new Avalonia.Media.SolidColorBrush(VsTheme.Danger);
            _hint.Opacity = 1;
            _hint.Text = Loc.T("Heads up: Alt+Shift also switches your keyboard language on this PC. Ctrl+Alt combinations avoid that.");
        }
    }
}

/// <summary>Avalonia → Windows Forms key translation for the editor's capture fields. Covers what a
/// human presses; combinations with unmapped keys are simply not rebound.</summary>
internal static class KeyMap
{
    /// <summary>
    /// Letters, digits, keypad digits and F1–F24 are mapped by offset, which relies on each range
    /// being contiguous and in the same order in both enums: Key.C is Key.A + 2, giving Keys.A + 2
    /// = Keys.C. Listed keys map one to one, and every other key, modifier keys included, gives
    /// None.
    /// </summary>
    public static System.Windows.Forms.Keys ToWinFormsKey(Key key)
    {
        if (key >= Key.A && key <= Key.Z) return System.Windows.Forms.Keys.A + (key - Key.A);
        if (key >= Key.D0 && key <= Key.D9) return System.Windows.Forms.Keys.D0 + (key - Key.D0);
        if (key >= Key.NumPad0 && key <= Key.NumPad9) return System.Windows.Forms.Keys.NumPad0 + (key - Key.NumPad0);
        if (key >= Key.F1 && key <= Key.F24) return System.Windows.Forms.Keys.F1 + (key - Key.F1);
        return key switch
        {
            Key.PrintScreen => System.Windows.Forms.Keys.PrintScreen,
            Key.Space => System.Windows.Forms.Keys.Space,
            Key.Left => System.Windows.Forms.Keys.Left,
            Key.Right => System.Windows.Forms.Keys.Right,
            Key.Up => System.Windows.Forms.Keys.Up,
            Key.Down => System.Windows.Forms.Keys.Down,
            Key.Back => System.Windows.Forms.Keys.Back,
            Key.Tab => System.Windows.Forms.Keys.Tab,
            Key.Escape => System.Windows.Forms.Keys.Escape,
            Key.Insert => System.Windows.Forms.Keys.Insert,
            Key.Delete => System.Windows.Forms.Keys.Delete,
            Key.Home => System.Windows.Forms.Keys.Home,
            Key.End => System.Windows.Forms.Keys.End,
            Key.PageUp => System.Windows.Forms.Keys.PageUp,
            Key.PageDown => System.Windows.Forms.Keys.PageDown,
            Key.Add => System.Windows.Forms.Keys.Add,
            Key.Subtract => System.Windows.Forms.Keys.Subtract,
            Key.Multiply => System.Windows.Forms.Keys.Multiply,
            Key.Divide => System.Windows.Forms.Keys.Divide,
            Key.Decimal => System.Windows.Forms.Keys.Decimal,
            Key.OemComma => System.Windows.Forms.Keys.Oemcomma,
            Key.OemPeriod => System.Windows.Forms.Keys.OemPeriod,
            Key.OemMinus => System.Windows.Forms.Keys.OemMinus,
            Key.OemPlus => System.Windows.Forms.Keys.Oemplus,
            Key.OemQuestion => System.Windows.Forms.Keys.OemQuestion,
            Key.OemSemicolon => System.Windows.Forms.Keys.OemSemicolon,
            Key.OemQuotes => System.Windows.Forms.Keys.OemQuotes,
            Key.OemOpenBrackets => System.Windows.Forms.Keys.OemOpenBrackets,
            Key.OemCloseBrackets => System.Windows.Forms.Keys.OemCloseBrackets,
            Key.OemPipe => System.Windows.Forms.Keys.OemPipe,
            Key.OemTilde => System.Windows.Forms.Keys.Oemtilde,
            _ => System.Windows.Forms.Keys.None,
        };
    }

    /// <summary>
    /// Only Control, Alt and Shift carry over; Meta has no counterpart here, which is why
    /// CaptureKey tests it on the raw Avalonia modifiers.
    /// </summary>
    public static System.Windows.Forms.Keys ToWinFormsModifiers(KeyModifiers mods)
    {
        var modifiers = System.Windows.Forms.Keys.None;
        if (mods.HasFlag(KeyModifiers.Control)) modifiers |= System.Windows.Forms.Keys.Control;
        if (mods.HasFlag(KeyModifiers.Alt)) modifiers |= System.Windows.Forms.Keys.Alt;
        if (mods.HasFlag(KeyModifiers.Shift)) modifiers |= System.Windows.Forms.Keys.Shift;
        return modifiers;
    }
}
