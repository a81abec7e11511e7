using System.Runtime.InteropServices;
using Velopack;

namespace CalleVio.Win;

/// <summary>Where a manual "Check for updates…" run landed.</summary>
public enum UpdateCheckOutcome
{
    /// <summary>A newer version is downloaded and staged.</summary>
    Staged,
    /// <summary>No pending update and a fresh check found nothing newer — already on the latest.</summary>
    UpToDate,
    /// <summary>An update had already been staged this session.</summary>
    AlreadyStaged,
    /// <summary>Somebody else is already checking (e.g. the background one is mid-download).</summary>
    Busy,
    /// <summary>This build isn't Velopack-installed (a dev build), so there's nothing to update to.</summary>
    NotInstalled,
    /// <summary>The check or the download blew up — logged. No "up to date" lie.</summary>
    Failed,
}

/// <summary>
/// In-app updates, Velopack flavour. A found update is downloaded and staged; it only
/// takes over when <see cref="ApplyAndRestart"/> is called.
/// </summary>
internal sealed class UpdateService
{
    private const string FeedUrl = "https://updates.example/releases/win";

    private UpdateManager? _manager;
    private UpdateInfo? _pending;
    private int _checking;

    /// <summary>Raised after a fresh update has finished downloading and is staged.</summary>
    public event Action? UpdateReady;

    /// <summary>Version string of the staged update, to show in the menu; <c>null</c> if nothing's waiting.</summary>
    public string? PendingVersion => _pending?.TargetFullRelease.Version.ToString();

    /// <summary>True while a check is mid-flight.</summary>
    public bool IsChecking => _checking == 1;

    /// <summary>
    /// Checks the feed. Every failure path is swallowed and logged — see <see cref="UpdateCheckOutcome.Failed"/>.
    /// </summary>
    public async Task<UpdateCheckOutcome> CheckAsync()
    {
        // Read outside the gate, so a check racing with one that is just staging can still get
        // past it; the gate then returns Busy or a fresh check runs.
        if (_pending is not null)
        {
            // Already have one staged.
            return UpdateCheckOutcome.AlreadyStaged;
        }

        // Only one check runs at a time: the first caller flips 0 to 1 and later callers get Busy
        // instead of starting a second download.
        if (Interlocked.CompareExchange(ref _checking, 1, 0) != 0) { return UpdateCheckOutcome.Busy; }
        try
        {
            // Channel follows the process architecture so an arm64 box never pulls an x64
            // release by mistake, or vice versa.
            var arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64";
            // A new manager is built on each check; only the one that staged the update is kept
            // for applying it.
            var manager = new UpdateManager(FeedUrl, new UpdateOptions { ExplicitChannel = arch });
            if (!manager.IsInstalled)
            {
                // Running out of a build folder or a plain `dotnet run`: nothing sensible to update to.
                FileLog.Write("update check skipped (not a Velopack install — dev build)");
                return UpdateCheckOutcome.NotInstalled;
            }

            var info = await manager.CheckForUpdatesAsync();
            if (info is null) { return UpdateCheckOutcome.UpToDate; }

            await manager.DownloadUpdatesAsync(info);
            // Set only after the download completes, so a failed download leaves nothing pending
            // and the next check starts over.
            _manager = manager;
            _pending = info;
            FileLog.Write($"update downloaded and staged: {info.TargetFullRelease.Version}");
            UpdateReady?.Invoke();
            return UpdateCheckOutcome.Staged;
        }
        catch (Exception ex)
        {
            // Only the message is logged, not the stack trace.
            FileLog.Write("update check failed: " + ex.Message);
            return UpdateCheckOutcome.Failed;
        }
        finally
        {
            // Cleared in finally so every exit, including the not-installed, up-to-date and failed
            // returns, frees the gate for the next check.
            Interlocked.Exchange(ref _checking, 0);
        }
    }

    /// <summary>Applies the staged update and relaunches. No-op if nothing is pending.</summary>
    public void ApplyAndRestart()
    {
        // Both fields must be set; they are only ever assigned together after a successful
        // download.
        if (_manager is not { } manager || _pending is not { } info) { return; }
        FileLog.Write($"applying update {info.TargetFullRelease.Version}");
        manager.ApplyUpdatesAndRestart(info.TargetFullRelease);
    }
}
