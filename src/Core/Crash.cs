/*
 * Turns an unhandled exception into a logged error and a redacted text report in the crashes
 * folder under the app data folder. Later code can list those reports, send them or discard them.
 * Handle runs when the failure happens, and SendUnsentAsync or DiscardUnsent deal with the saved
 * reports at a later start.
 */
using System.IO;
namespace WelneRix.Core;

/// <summary>Crash reports: written to disk when they happen, offered for sending at the next start.</summary>
public static class Crash
{
    private static string Dir => Path.Combine(Log.AppDataDir, "crashes");

    public static void Handle(Exception? ex, string where, bool fatal)
    {
        Log.Error($"Unhandled exception ({where}{(fatal ? ", fatal" : "")})", ex);
        try
        {
            Directory.CreateDirectory(Dir);
            // Any failure while writing the report is swallowed, so handling one crash can never
            // throw a second exception.
            File.WriteAllText(Path.Combine(Dir, $"crash-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.txt"), Log.Redact(
                $"{Program.AppName} {Program.Version} on {Environment.OSVersion}, .NET {Environment.Version}\n" +
                $"Where: {where}, fatal: {fatal}, at {DateTime.UtcNow:u}\n\n{ex}"));
        }
        catch { }
        Log.Flush();
    }

    public static string[] Unsent() =>
        Directory.Exists(Dir) ? Directory.GetFiles(Dir, "crash-*.txt").OrderBy(f => f).ToArray() : [];

    /// <summary>Sends each saved report; one that the server took is removed.</summary>
    public static async Task SendUnsentAsync()
    {
        foreach (var f in Unsent())
        {
            try { if (await Api.SendReportAsync("crash", File.ReadAllText(f))) File.Delete(f); }
            catch (Exception ex) { Log.Warn("Crash report not sent", ex); }
        }
    }

    public static void DiscardUnsent()
    {
        foreach (var f in Unsent()) try { File.Delete(f); } catch { }
    }
}
