/*
 * Checks the locale tables against the source. Every literal passed to Loc.T under src must be a
 * key in each locale JSON file, with the same set of {name} placeholders. Loc.T fills the
 * placeholders it is given and leaves any others as written.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using CalleVio.Win;

namespace CalleVio.Tests;

public class LocTests
{
    [Fact]
    public void Every_msgid_in_the_code_is_in_every_locale_with_its_placeholders()
    {
        // The regex captures the first string literal given to Loc.T, escapes included. Wrapping
        // it in quotes and reading it as a JSON string turns an escape such as \" into the
        // character the key really holds.
        var ids = Directory.GetFiles(Path.Combine(TestHome.Repo, "src"), "*.cs", SearchOption.AllDirectories)
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"Loc\.T\(\s*""((?:[^""\\]|\\.)*)""").Cast<Match>())
            .Select(m => JsonSerializer.Deserialize<string>("\"" + m.Groups[1].Value + "\"")!)
            .Distinct().ToList();
        // Guards against a broken regex silently finding nothing.
        Assert.True(ids.Count > 200);
        var locales = Directory.GetFiles(Path.Combine(TestHome.Repo, "src", "locales"), "*.json");
        // Exactly one entry of Loc.Available has no JSON file.
        Assert.Equal(Loc.Available.Length - 1, locales.Length);
        foreach (var file in locales)
        {
            var table = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))!;
            foreach (var id in ids)
            {
                Assert.True(table.TryGetValue(id, out var text), $"{Path.GetFileName(file)} lacks \"{id}\"");
                Assert.Equal(Placeholders(id), Placeholders(text!));
            }
        }
    }

    [Fact]
    public void Placeholders_are_filled_and_unknown_text_stays_english() =>
        Assert.Equal("Signed in as Ana {other}", Loc.T("Signed in as {name} {other}", ("name", "Ana")));

    /// <summary>
    /// Placeholders are sorted before joining, so a translation may reorder them: "{b} then {a}"
    /// and "{a} then {b}" both give "{a},{b}".
    /// </summary>
    private static string Placeholders(string s) =>
        string.Join(",", Regex.Matches(s, @"\{[a-zA-Z]+\}").Cast<Match>().Select(m => m.Value).OrderBy(v => v));
}
