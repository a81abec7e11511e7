using System.Globalization;
using System.Text.Json;
using System.Windows.Forms;

namespace CalleVio.Win;

/// <summary>English strings are the msgids; each locales/{culture}.json is a
/// msgid→msgstr dictionary. The LanguageOverride setting picks the locale,
/// otherwise the OS UI culture is used.</summary>
public static class Loc
{
    // Loaded once; lookup falls back to the English text when no translation exists.
    private static readonly Dictionary<string, string> Table = Load();

    /// <summary>
    /// An unknown msgid returns the English text unchanged, so a missing translation never yields
    /// an empty label.
    /// </summary>
    public static string T(string english) => Table.TryGetValue(english, out var v) ? v : english;

    /// <summary>Translates and then fills {name} placeholders with the given values.</summary>
    public static string T(string english, params (string Key, string Value)[] args)
    {
        var s = T(english);
        // Placeholders are filled after translation, so a translated string must keep the same
        // {name} tokens. Tokens that are not supplied are left as literal text.
        foreach (var (k, v) in args) s = s.Replace("{" + k + "}", v);
        return s;
    }

    /// <summary>True while a right-to-left locale (Arabic/Hebrew) drives the UI.</summary>
    public static bool IsRtl { get; private set; }

    // Mirrors a form's layout when the UI language is right-to-left.
    public static void Apply(Form form)
    {
        // This only switches forms to right-to-left; it never reverts a form to left-to-right.
        if (IsRtl) { form.RightToLeft = RightToLeft.Yes; form.RightToLeftLayout = true; }
    }

    public static readonly (string Code, string Name)[] Available =
    {
        ("en", "English"),
        ("ar-SA", "العربية"),
        ("de-DE", "Deutsch"),
        ("es-ES", "Español"),
        ("fr-FR", "Français"),
        ("he-IL", "עברית"),
        ("it-IT", "Italiano"),
        ("ja-JP", "日本語"),
        ("pt-BR", "Português (Brasil)"),
        ("hi-IN", "हिन्दी"),
    };

    private static Dictionary<string, string> Load()
    {
        try
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "locales");
            // With no locales folder the table stays empty, so the UI falls back to English.
            if (!Directory.Exists(dir)) return new();
            var available = Directory.GetFiles(dir, "*.json")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(n => n is not null).Select(n => n!).ToList();
            // precedence: LanguageOverride setting -> OS locale
            string ui = CultureInfo.CurrentUICulture.Name;
            try
            {
                // "" = Auto -> fall through to OS locale.
                var settings = Path.Combine(Config.DataFolder, "settings.json");
                if (File.Exists(settings))
                {
                    // Any parse or read failure is swallowed, and the OS culture stays in effect.
                    var root = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(settings));
                    if (root.TryGetProperty("LanguageOverride", out var o)
                        && o.ValueKind == JsonValueKind.String
                        && !string.IsNullOrEmpty(o.GetString()))
                        ui = o.GetString()!;
                }
            }
            catch { }
            // exact culture first, then the same base language
            string? picked = available.FirstOrDefault(c => c.Equals(ui, StringComparison.OrdinalIgnoreCase))
                ?? available.FirstOrDefault(c => c.Split('-')[0].Equals(ui.Split('-')[0], StringComparison.OrdinalIgnoreCase));
            // English is served from the msgids themselves, so "en" or no matching file loads
            // nothing.
            if (picked is null || picked.Equals("en", StringComparison.OrdinalIgnoreCase)) return new();
            // IsRtl is set only here, during Load, so it never changes while the app runs.
            IsRtl = picked.StartsWith("ar", StringComparison.OrdinalIgnoreCase) || picked.StartsWith("he", StringComparison.OrdinalIgnoreCase);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(
                       File.ReadAllText(Path.Combine(dir, picked + ".json"))) ?? new();
        }
        catch
        {
            return new();
        }
    }
}
