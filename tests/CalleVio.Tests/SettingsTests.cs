/*
 * Checks that a customised hotkey, the microphone toggle and the compatibility display list
 * survive Settings.Save and Settings.Load. It also checks that the default hotkeys are nine
 * distinct Alt+Shift+digit combinations, formatted as text.
 */
using System.Windows.Forms;
using CalleVio.Win;
using static CalleVio.Win.HotKeyWindow;

namespace CalleVio.Tests;

public class SettingsTests
{
    [Fact]
    public void A_customized_hotkey_and_toggles_survive_save_and_load()
    {
        var settings = new Settings();
        var combos = HotKeyCombos.FromSettings(settings);
        // Only the Screenshot combo is changed; ApplyTo writes the whole map back into the
        // settings.
        combos[HotKeyAction.Screenshot] = Keys.Control | Keys.Alt | Keys.S;
        HotKeyCombos.ApplyTo(settings, combos);
        settings.MicEnabled = true;
        settings.CompatibilityCaptureDisplays.Add("Display 0");
        settings.Save();

        var loaded = Settings.Load();
        Assert.Equal("Ctrl+Alt+S", HotKeyCombos.Format(HotKeyCombos.FromSettings(loaded)[HotKeyAction.Screenshot]));
        // An action left untouched keeps its default after the round trip.
        Assert.Equal(Keys.Alt | Keys.Shift | Keys.D6, HotKeyCombos.FromSettings(loaded)[HotKeyAction.ToggleAreaRecording]);
        Assert.True(loaded.MicEnabled);
        Assert.Equal(new[] { "Display 0" }, loaded.CompatibilityCaptureDisplays);
    }

    [Fact]
    public void Defaults_give_nine_distinct_alt_shift_digits()
    {
        var combos = HotKeyCombos.FromSettings(new Settings());
        Assert.Equal(9, combos.Values.Distinct().Count());
        Assert.Equal("Alt+Shift+5", HotKeyCombos.Format(combos[HotKeyAction.Screenshot]));
        // A combination with modifiers but no key is formatted with "?" in place of the key.
        Assert.Equal("Alt+Shift+?", HotKeyCombos.Format(Keys.Alt | Keys.Shift));
    }
}
