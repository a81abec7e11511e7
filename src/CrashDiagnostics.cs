using System.Diagnostics;

namespace CalleVio.Win;

/// <summary>Copies the OS's own account of a crash (the Application event log) into CalleVio.log.</summary>
internal static class CrashDiagnostics
{
    private static readonly string[] CrashSources = { "Application Error", "Windows Error Reporting", ".NET Runtime" };

    public static void LogWindowsErrorReport(DateTime sinceUtc)
    {
        try
        {
            using var log = new EventLog("Application");
            var found = 0;
            foreach (EventLogEntry entry in log.Entries)
            {
                if (entry.TimeGenerated.ToUniversalTime() < sinceUtc || !CrashSources.Contains(entry.Source)) continue;
                FileLog.Write($"event log {entry.Source} {entry.TimeGenerated:O}: {entry.Message}");
                found++;
            }
            if (found == 0) FileLog.Write("event log: no crash report since " + sinceUtc.ToString("O"));
        }
        catch (Exception e)
        {
            FileLog.Write("event log unreadable: " + e.Message);
        }
    }
}
