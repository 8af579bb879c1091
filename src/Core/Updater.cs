using Velopack;

namespace WelneRix.Core;

/// <summary>Update checks against the SelvoDor release feed - checks run in the background, updates install with the user's say-so. No-ops quietly when the app wasn't installed with a SelvoDor ACARS Setup.exe.</summary>
public static class Updater
{
    public const string FeedUrl = "https://updates.acars-feed.example/acars/releases";

    /// <returns>(updateAvailable, detail) - detail explains the outcome / error in plain words.</returns>
    public static async Task<(bool updateAvailable, string detail)> CheckAsync(bool apply)
    {
        try
        {
            var mgr = new UpdateManager(FeedUrl);
            // Without a Setup.exe install, no check is made.
            if (!mgr.IsInstalled) return (false, "Updates work once SelvoDor ACARS is installed with its Setup.exe.");
            var info = await mgr.CheckForUpdatesAsync();
            // Null means no newer release is on the feed.
            if (info == null) return (false, "You're on the latest version (" + Program.Version + ").");
            var v = info.TargetFullRelease.Version.ToString();
            if (!apply) return (true, "Version " + v + " is available.");
            Log.Info("Downloading update " + v);
            await mgr.DownloadUpdatesAsync(info);
            Log.Info("Applying update " + v + " and restarting");
            Log.Flush();
            // This exits the process, so the log is flushed before it runs.
            mgr.ApplyUpdatesAndRestart(info.TargetFullRelease);
            return (true, "Restarting to finish the update...");
        }
        catch (Exception ex)
        {
            // Any failure, network included, returns false with a generic message; the details
            // only go to the log.
            Log.Warn("Update check failed", ex);
            return (false, "Couldn't check for updates right now.");
        }
    }
}
