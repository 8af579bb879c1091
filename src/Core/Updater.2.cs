using Velopack;

namespace WelneRix.Core;

/// <summary>Self-update via Velopack. The manager's ApplyUpdatesAndRestart stops this process,
/// swaps the files and relaunches.</summary>
public static class Updater
{
    public const string FeedUrl = "https://updates.example/acars/releases";

    /// <summary>apply=false just checks for a newer version; apply=true downloads
    /// + restarts. Returns (updateFound, message). Installed builds only.</summary>
    public static async Task<(bool Found, string Msg)> CheckAsync(bool apply)
    {
        try
        {
            var mgr = new UpdateManager(FeedUrl);
            // Runs that were not started from a Velopack install cannot update, so they stop here
            // before contacting the feed.
            if (!mgr.IsInstalled) return (false, "Updates work once SelvoDor ACARS is installed with its Setup.exe.");
            var info = await mgr.CheckForUpdatesAsync();
            if (info is null) return (false, $"You're on the latest version ({Program.Version}).");
            string v = info.TargetFullRelease.Version.ToString();
            if (!apply) return (true, $"Version {v} is available.");
            Log.Info("Downloading update " + v);
            await mgr.DownloadUpdatesAsync(info);
            Log.Info("Applying update " + v + " and restarting");
            // Logs are flushed before the process is stopped, so the "applying" line is not lost.
            Log.Flush();
            mgr.ApplyUpdatesAndRestart(info.TargetFullRelease);   // normally doesn't return
            // This return is reached only if ApplyUpdatesAndRestart returns instead of ending the
            // process.
            return (true, "Restarting to finish the update...");
        }
        catch (Exception ex)
        {
            Log.Warn("Update check failed", ex);
            return (false, "Couldn't check for updates right now.");
        }
    }
}
