namespace CalleVio.Win;

/// <summary>Append-only diagnostics log in the app's data folder.
/// Write() is best-effort (never throws); <see cref="OnWrite"/> is invoked
/// with each new line.</summary>
static class FileLog
{
    private static readonly object Gate = new();
    private static readonly string LogPath = System.IO.Path.Combine(Config.DataFolder, "CalleVio.log");

    public static string Path => LogPath;
    public static Action<string>? OnWrite;

    public static void Write(string message)
    {
        try
        {
            // Serializes appends and reads within this process.
            lock (Gate)
            {
                Directory.CreateDirectory(Config.DataFolder);
                File.AppendAllText(LogPath, $"{DateTime.Now:O} {message}{Environment.NewLine}");
            }
            // Runs outside the lock with the message as passed, without the timestamp; the catch
            // below swallows any exception the handler throws.
            OnWrite?.Invoke(message);
        }
        catch { /* logging must never break the app */ }
    }

    /// <summary>The tail of the log for display.</summary>
    public static string Tail(int maxBytes = 160_000)
    {
        try
        {
            lock (Gate)
            {
                if (!File.Exists(LogPath)) return "";
                FileInfo info = new(LogPath);
                if (info.Length == 0) return "";
                using FileStream stream = File.Open(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Keeps only the last maxBytes, so the first returned line may start mid-line.
                if (info.Length > maxBytes) stream.Seek(-maxBytes, SeekOrigin.End);
                using StreamReader reader = new(stream);
                return reader.ReadToEnd();
            }
        }
        catch { return ""; }
    }
}
