using Microsoft.Win32;

namespace CalleVio.Win;

/// <summary>
/// callevio:// links: the scheme is registered for this program; a launch that carries a link
/// while another instance runs hands it over through protocol.url in the data folder.
/// </summary>
internal static class ProtocolActivation
{
    public const string Scheme = "callevio";

    public static string PendingPath => Path.Combine(Config.DataFolder, "protocol.url");

    /// <summary>Points HKCU\Software\Classes\callevio at this executable.</summary>
    public static void Register()
    {
        try
        {
            var exe = System.Windows.Forms.Application.ExecutablePath;
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
            key.SetValue("", "URL:CalleVio");
            key.SetValue("URL Protocol", "");
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch (Exception e)
        {
            FileLog.Write("protocol registration failed: " + e.Message);
        }
    }

    /// <summary>The callevio: link this process was started with, if any.</summary>
    public static string? CommandLineUrl() =>
        Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(a => a.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase));

    /// <summary>Hands a link to the running instance, which watches for this file.</summary>
    public static void HandOff(string url)
    {
        Directory.CreateDirectory(Config.DataFolder);
        File.WriteAllText(PendingPath, url);
    }

    /// <summary>callevio://record (any case, with or without a trailing slash or query).</summary>
    public static bool IsRecord(string? url) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
        && uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase)
        && uri.Host.Equals("record", StringComparison.OrdinalIgnoreCase)
        && uri.AbsolutePath.Trim('/').Length == 0;
}
