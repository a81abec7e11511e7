namespace CalleVio.Win;

/// <summary>
/// Sends the log tail to support: on request, and by itself after a failure shows up in the log
/// (at most once an hour, so a failing loop doesn't flood support).
/// </summary>
internal static class Diagnostics
{
    private static readonly TimeSpan AutomaticGap = TimeSpan.FromHours(1);
    private static DateTime _lastAutomatic = DateTime.MinValue;

    /// <summary>The app's sender: true for an automatic send; answers null when sent, else why not.</summary>
    public static Func<bool, Task<string?>>? SendAsync;

    /// <summary>Watches each log line; a failure triggers an automatic send.</summary>
    public static void Observe(string line)
    {
        if (!line.Contains(" failed") || line.StartsWith("diagnostics") || SendAsync is not { } send) return;
        lock (typeof(Diagnostics))
        {
            if (DateTime.UtcNow - _lastAutomatic < AutomaticGap) return;
            _lastAutomatic = DateTime.UtcNow;
        }
        Task.Run(() => send(true));
    }

    /// <summary>Runs the upload; null when it went through, else the reason it didn't.</summary>
    public static async Task<string?> SendAsyncSafe(bool automatic, Func<Task> upload)
    {
        try
        {
            await upload();
            FileLog.Write(automatic ? "diagnostics sent automatically" : "diagnostics sent");
            return null;
        }
        catch (Exception e)
        {
            FileLog.Write("diagnostics not sent: " + e.Message);
            return e.Message;
        }
    }
}
