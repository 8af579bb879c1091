using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using System.Runtime.InteropServices;
using WelneRix.Core;

namespace WelneRix.Ui;

/// <summary>One WebView2 environment per application. All instances must share a single one.
/// https://learn.microsoft.com/en-us/microsoft-edge/webview2/concepts/user-data-folder</summary>
public static class WebEnv
{
    private static readonly object Gate = new();
    private static Task<CoreWebView2Environment> _env;

    /// <summary>The shared environment, created once over the one user data folder. A creation that
    /// failed or was cancelled is started afresh on the next call.</summary>
    public static Task<CoreWebView2Environment> GetAsync()
    {
        lock (Gate)
        {
            // A pending or finished task is shared, so concurrent callers await the same creation.
            if (_env == null || _env.IsFaulted || _env.IsCanceled)
                _env = CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Log.AppDataDir, "WebView2"),
                    new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
            return _env;
        }
    }

    /// <summary>Busy over the shared user data folder: nothing is wrong, and retrying alone does not
    /// end it. Drop the environment so the next attempt creates one afresh.</summary>
    private static bool Busy(Exception ex) =>
        ex is COMException c && (c.HResult == -2147024726 || c.HResult == -2147467260);

    public static async Task<T> StartAsync<T>(Func<CoreWebView2Environment, Task<T>> start, string what)
    {
        for (var attempt = 1; ; attempt++)
        {
            // Creation and start are both inside the try, so a busy failure from either is
            // retried.
            try { return await start(await GetAsync()); }
            catch (Exception ex) when (attempt < 5 && Busy(ex))
            {
                Log.Info($"{what}: WebView2 busy (0x{ex.HResult:X8}), trying again");
                // Cleared under the lock so the next GetAsync creates a new environment.
                lock (Gate) _env = null;
                // Waits 1500, 3000, 4500, then 6000 ms; a fifth busy failure is rethrown.
                await Task.Delay(1500 * attempt);
            }
        }
    }

    public static Task StartAsync(Func<CoreWebView2Environment, Task> start, string what) =>
        StartAsync<bool>(async env => { await start(env); return true; }, what);
}
