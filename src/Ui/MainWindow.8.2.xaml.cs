using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Sim;

namespace WelneRix.Ui;

public partial class MainWindow : Window
{
    private async void SendLogs_Click(object sender, RoutedEventArgs e)
    {
        SendLogsButton.IsEnabled = false;
        try
        {
            // Flush first so the latest buffered lines are in the file before it is read.
            Log.Flush();
            // Names sort by timestamp order, so descending then Take(2) keeps the two newest logs,
            // and Reverse puts them back oldest first.
            var files = Directory.GetFiles(Log.LogDir, "acars-*.log")
                .OrderByDescending(f => f)
                .Take(2)
                .Reverse()
                .ToList();
            var parts = new List<string> { $"SelvoDor ACARS {Program.Version}, Windows {Environment.OSVersion.Version}, sim: {SimManager.Current?.Describe()}" };
            foreach (var f in files)
            {
                // FileShare.ReadWrite lets this open the current log while the logger still holds
                // it for writing.
                using var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var sr = new StreamReader(fs);
                parts.Add($"===== {Path.GetFileName(f)} =====");
                parts.Add(await sr.ReadToEndAsync());
            }
            var ok = await Api.SendReportAsync("logs", string.Join(Environment.NewLine, parts));
            LogsText.Text = ok
                ? $"Logs sent at {DateTime.Now:HH:mm}. Thanks - let the SelvoDor team know what happened."
                : "Couldn't send the logs right now - try again in a bit.";
        }
        catch (Exception ex)
        {
            LogsText.Text = "Couldn't read the logs.";
            Log.Warn("Send logs failed", ex);
        }
        finally { SendLogsButton.IsEnabled = true; }
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        UpdateText.Text = "Checking...";
        var (available, msg) = await Updater.CheckAsync(false);
        UpdateText.Text = msg;
        // Installing restarts the app, so it is only offered when no flight session is active.
        if (available && FlightSession.Active == null && MessageBox.Show(this, $"{msg} Install it now? ACARS will restart.",
            "SelvoDor ACARS", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // The second check with true performs the download and install; its message replaces
            // the first.
            var (_, dl) = await Updater.CheckAsync(true);
            UpdateText.Text = dl;
        }
    }

    private static readonly Random LoadRng = new();

    private void AddDimText(string text, Panel host, Style dim) { host.Children.Add(new TextBlock { Text = text, Style = dim, FontSize = 13, TextWrapping = TextWrapping.Wrap }); }

    internal static double ReadDouble(JsonNode? n)
    {
        // Missing nodes and values that cannot convert to double both yield 0.
        try { return n != null ? n.GetValue<double>() : 0; }
        catch { return 0; }
    }
}
