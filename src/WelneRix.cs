/*
 * Starts the app: after the installer hook and logging are set up, a --selftest argument runs the
 * flight self-test and exits with its code. Otherwise crash handlers are hooked, an App carrying
 * the shared theme runs MainWindow, and the log is flushed on the way out.
 */
using System;
using System.Windows;
using WelneRix.Core;
using WelneRix.Ui;

namespace WelneRix;

public static class Program
{
    public const string AppName = "SelvoDor's ACARS System";
    public const string Badge   = "CLOSED BETA · INVITE ONLY";
    public static string Version
    {
        get
        {
            var v = typeof(Program).Assembly.GetName().Version;
            return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    [STAThread]
    public static int Main(string[] args)
    {
        Velopack.VelopackApp.Build().Run();   // Velopack hook flags, if you're installed...
        Log.Init();
        Log.Info($"{AppName} {Version} starting on {Environment.OSVersion}, .NET {Environment.Version}");

        // This returns before any crash handler or window exists.
        if (args.Length >= 1 && args[0] == "--selftest")
        {
            var code = WelneRix.Flight.SelfTest.Run(args.Length >= 2 ? args[1] : "selftest.txt");
            Log.Info($"Self-test finished with code {code}");
            return code;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Crash.Handle(e.ExceptionObject as Exception, "AppDomain", e.IsTerminating);

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error("Unobserved task exception", e.Exception);
            e.SetObserved();
        };

        var app = new App();
        app.DispatcherUnhandledException += (_, e) =>
        {
            // Marking it handled keeps the app running after a UI-thread exception.
            e.Handled = true;
            Crash.Handle(e.Exception, "UI", false);
        };

        try
        {
            return app.Run(new MainWindow());
        }
        catch (Exception e)
        {
            Crash.Handle(e, "Main", true);
            return 1;
        }
        finally
        {
            Log.Info("Exiting");
            // This runs on every exit path, including a crash thrown out of Run.
            Log.Flush();
        }
    }
}

public class App : Application
{
    public App()
    {
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        // AirlineThemes.Apply writes its brushes into Resources itself, which WPF searches before
        // these merged dictionaries.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/WelneRix;component/Ui/Theme.xaml", UriKind.Absolute),
        });
    }
}
