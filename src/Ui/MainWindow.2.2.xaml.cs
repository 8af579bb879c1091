/*
 * Shows the pilot's previous flights and acts on one of them. LoadHistory turns the
 * completed-flights JSON into grid rows. Picking a row makes ShowHistoryFlight fetch that flight's
 * summary, build a FlightReport and render it into HistoryPanel. _historyFor holds the flight last
 * asked for, so a late reply for an earlier click is dropped. The detail toolbar goes back to the
 * list, exports the report to PDF through a hidden WebView2, or opens the passenger window. The
 * same class also handles cancelling an AI crew's flight on the chosen aircraft, and has small
 * helpers that build the report HTML.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using WelneRix.Core;
using Microsoft.Web.WebView2.Core;

namespace WelneRix.Ui;

public partial class MainWindow : Window
{
    // ---------------------------------------------------------------- previous flights page

    private async Task LoadHistory()
    {
        // ApiException messages are shown to the user as they are, while any other failure is
        // logged and replaced by a generic line.
        HistoryInfo.Text = "Loading your flights...";
        try
        {
            var rows = await Api.MyCompletedFlightsAsync(1000);
            var list = new List<HistoryRow>();
            // A null reply is treated as an empty array, so the page shows the no-flights text
            // instead of failing.
            foreach (JsonNode? x in rows ?? new JsonArray())
            {
                if (x == null) continue;
                // Uses completed_at, or started_at when that is missing, and reads it as UTC. If
                // the time can't be parsed, stamp is null, so Date shows "-" and SortKey is empty.
                DateTime? stamp = DateTime.TryParse(Str(x["completed_at"]) ?? Str(x["started_at"]), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : null;

                // Id falls back to 0, arrived_icao wins over arr_icao, and Trim removes the gap
                // when registration or type is missing. Block 135 gives "2:15". A landing rate of
                // -182.4 gives "-182 fpm".
                list.Add(new HistoryRow
                {
                    Id = (int)(Num(x["id"]) ?? 0), Airline = Str(x["airline"]),
                    FlightNumber = Str(x["flight_number"]), Callsign = Str(x["callsign"]),
                    RouteText = Str(x["dep_icao"]) + " → " + (Str(x["arrived_icao"]) ?? Str(x["arr_icao"])),
                    Aircraft = (Str(x["registration"]) + "  " + Str(x["type_code"])).Trim(),
                    Date = stamp?.ToString("dd MMM yyyy HH:mm", CultureInfo.InvariantCulture) ?? "-",
                    SortKey = stamp?.ToString("o") ?? "",
                    Block = Num(x["block_minutes"]) is double bm ? $"{(int)bm / 60}:{(int)bm % 60:00}" : "-",
                    Landing = Num(x["landing_rate_fpm"]) is double vs ? $"{vs:0} fpm" : "-",
                });
            }

            // The handler is detached while ItemsSource and SelectedItem are replaced, so those
            // assignments don't open a flight by themselves.
            HistoryGrid.SelectionChanged -= HistoryGrid_SelectionChanged;
            HistoryGrid.ItemsSource = list;
            HistoryGrid.SelectedItem = null;   // so picking the same flight again still re-opens it
            HistoryGrid.SelectionChanged += HistoryGrid_SelectionChanged;
            // Set only after a load that succeeded.
            _historyLoaded = true;
            HistoryInfo.Text = list.Count == 0 ? "You haven't filed a flight yet. Once you do, it'll be here."
                : $"{list.Count} flight{(list.Count == 1 ? "" : "s")} filed. Click one to see everything about it, or to save it as a PDF.";
        }
        catch (ApiException ex) { HistoryInfo.Text = ex.Message; }
        catch (Exception ex) { HistoryInfo.Text = "Couldn't load your flights."; Log.Warn("Previous flights failed", ex); }
    }

    /// <summary>
    /// A cleared selection gives null here and is ignored. ShowHistoryFlight catches its own
    /// errors, which matters because this handler is async void.
    /// </summary>
    private async void HistoryGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (HistoryGrid.SelectedItem is not HistoryRow row) return;
        await ShowHistoryFlight(row.Id);
    }

    private async Task ShowHistoryFlight(int id)
    {
        // Recorded before any await, so replies from earlier clicks can tell they are out of date.
        _historyFor = id;
        HistoryPanel.Children.Clear();
        // The button bar comes before the loading text, so Back and the exports work while the
        // summary loads.
        HistoryPanel.Children.Add(HistoryButtons(id));
        HistoryPanel.Children.Add(new TextBlock { Text = "Loading the flight...", Style = (Style)FindResource("Dim") });
        HistoryListPane.Visibility = Visibility.Collapsed;
        HistoryDetail.Visibility = Visibility.Visible;
        HistoryDetail.ScrollToTop();
        try
        {
            JsonNode? log = await Api.FlightSummaryAsync(id);
            if (_historyFor != id) return;                 // clicked away while it loaded
            FlightReport r = FlightReport.FromSummary(log);
            HistoryPanel.Children.Clear();
            HistoryPanel.Children.Add(HistoryButtons(id));
            // RenderMoney gets the panel returned by RenderReport together with the raw summary
            // JSON.
            StackPanel report = RenderReport(HistoryPanel, r, null);
            RenderMoney(report, log);
            // The flight-log card is added only when there are events. Each line is the time from
            // UtcShort followed by the event text.
            if (r.Events.Count > 0)
            {
                var evts = new StackPanel();
                foreach (var ev in r.Events)
                    evts.Children.Add(new TextBlock { Text = UtcShort(ev.Item1) + "   " + ev.Item2,
                        FontSize = 12.5, Margin = new Thickness(0, 1, 0, 1), TextWrapping = TextWrapping.Wrap });
                HistoryPanel.Children.Add(Card("Flight log", "times in UTC", evts));
            }
        }
        catch (Exception ex)
        {
            // Errors from a load that was superseded are dropped too, so they can't replace the
            // newer flight's panel.
            if (_historyFor != id) return;
            HistoryPanel.Children.Clear();
            HistoryPanel.Children.Add(HistoryButtons(id));
            HistoryPanel.Children.Add(new TextBlock
            {
                Text = ex is ApiException ae ? ae.Message : "Couldn't load this flight.",
                Style = (Style)FindResource("Dim")
            });
            // ApiException text is meant for the user and is not logged. Anything else is logged
            // with the flight id.
            if (ex is not ApiException)
                Log.Warn($"Previous flight {id} failed", ex);
        }
    }

    /// <summary>
    /// Rebuilt on every render. Each button's handler captures id.
    /// </summary>
    private StackPanel HistoryButtons(int id)
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        var back = new Button { Content = "← All flights", Margin = new Thickness(0, 0, 8, 0) };
        // Going back only swaps which pane is visible, with no reload. The selection is cleared
        // with the handler detached, so the same row can be clicked again.
        back.Click += (_, _) =>
        {
            HistoryDetail.Visibility = Visibility.Collapsed;
            HistoryListPane.Visibility = Visibility.Visible;            // keeps the grid as it was
            HistoryGrid.SelectionChanged -= HistoryGrid_SelectionChanged;
            HistoryGrid.SelectedItem = null;
            HistoryGrid.SelectionChanged += HistoryGrid_SelectionChanged;
        };
        var pdf = new Button { Content = "Save as PDF", Style = (Style)FindResource("GoldButton"),
                               Margin = new Thickness(0, 0, 8, 0) };
        pdf.Click += async (_, _) => await SaveFlightPdf(id, pdf);
        var pax = new Button { Content = "Passengers", ToolTip = "Who was on board: names, seats, SelvoDor tiers, connections, fares, insurance and services" };
        pax.Click += (_, _) =>
        {
            // The passenger window title uses the grid row's flight number and route when the row
            // is found, otherwise "flight {id}".
            var row = (HistoryGrid.ItemsSource as IEnumerable<HistoryRow>)?.FirstOrDefault(r => r.Id == id);
            new PaxWindow(this, id, row != null ? row.FlightNumber + "  " + row.RouteText : $"flight {id}").Show();
        };
        bar.Children.Add(back); bar.Children.Add(pdf); bar.Children.Add(pax);
        return bar;
    }

    async Task SaveFlightPdf(int flightId, Button? button)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "PDF document (*.pdf)|*.pdf", DefaultExt = ".pdf" };
        // button may be null. When given, it stays disabled for the whole export and is re-enabled
        // in finally on every path, including a cancelled dialog.
        if (button != null) button.IsEnabled = false;
        try
        {
            var r = FlightReport.FromSummary(await Api.FlightSummaryAsync(flightId));
            // The date in the file name comes from block-off, or from completion when there is
            // none. If neither exists it becomes "flight".
            string stamp = FlightReport.Utc(r.BlockOff ?? r.Completed)?.ToString("yyyy-MM-dd") ?? "flight";
            dlg.FileName = $"SelvoDor {r.Title} {r.Dep}-{r.Arr} {stamp}.pdf";
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (dlg.ShowDialog(this) != true) return;

            // The pilot's name and username go into the report only when a pilot is set.
            string? who = _pilot != null ? $"{_pilot.Name} ({_pilot.Username})" : null;
            if (!await WritePdf(BuildReportHtml(r, who), dlg.FileName))
            { System.Windows.MessageBox.Show(this, "Couldn't make the PDF.", "SelvoDor ACARS", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // Opening the finished PDF in the default viewer is best-effort, and a failure here is
            // ignored.
            try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); } catch { }
        }
        catch (ApiException ex) { System.Windows.MessageBox.Show(this, ex.Message, "SelvoDor ACARS", MessageBoxButton.OK, MessageBoxImage.Warning); }
        catch (Exception ex) { Log.Warn("PDF export failed", ex); System.Windows.MessageBox.Show(this, "Couldn't make the PDF: " + ex.Message, "SelvoDor ACARS", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { if (button != null) button.IsEnabled = true; }
    }

    // The report HTML is loaded into a hidden WebView2 and printed straight to an A4 PDF.
    private async Task<bool> WritePdf(string html, string path)
    {
        string dir = System.IO.Path.Combine(Log.AppDataDir, "Reports");
        Directory.CreateDirectory(dir);
        // WebView2 loads the report from this file through a file URI. The finally block below
        // deletes it.
        string htmlPath = System.IO.Path.Combine(dir, "report.html");
        await File.WriteAllTextAsync(htmlPath, html, Encoding.UTF8);
        // WebView2 keeps its user data under the app data folder. The controller is parented to
        // this window but never shown.
        var env = await CoreWebView2Environment.CreateAsync(null, System.IO.Path.Combine(Log.AppDataDir, "WebView2"));
        var ctl = await env.CreateCoreWebView2ControllerAsync(new WindowInteropHelper(this).Handle);
        try
        {
            ctl.IsVisible = false;
            var done = new TaskCompletionSource<bool>();
            // TrySetResult keeps only the first NavigationCompleted result, even if the event
            // fires again.
            ctl.CoreWebView2.NavigationCompleted += (_, a) => done.TrySetResult(a.IsSuccess);
            ctl.CoreWebView2.Navigate(new Uri(htmlPath).AbsoluteUri);
            // Waits at most 20 seconds. A timeout or failed navigation returns false, so the
            // caller shows the "Couldn't make the PDF" box.
            if (await Task.WhenAny(done.Task, Task.Delay(20000)) != done.Task || !done.Task.Result) return false;
            // Gives the loaded page 400 ms before printing.
            await Task.Delay(400);
            var settings = env.CreatePrintSettings();
            settings.Orientation = CoreWebView2PrintOrientation.Portrait;
            // 8.27 × 11.69 inches is A4. The margins are in inches as well.
            settings.PageWidth = 8.27;
            settings.PageHeight = 11.69;
            settings.MarginTop = 0.55;
            settings.MarginBottom = 0.45;
            settings.MarginLeft = 0.6;
            settings.MarginRight = 0.6;
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            return await ctl.CoreWebView2.PrintToPdfAsync(path, settings);
        }
        finally
        {
            // The controller is closed and the temporary HTML removed whether printing succeeded,
            // failed or timed out.
            ctl.Close();
            try { File.Delete(htmlPath); } catch { }
        }
    }

    private async void CancelAi_Click(object sender, RoutedEventArgs e)
    {
        // Only acts on an aircraft flagged as in use by AI, and only after the user confirms with
        // Yes.
        if (AircraftBox.SelectedItem is not AircraftInfo ac || !ac.InUseByAi) return;
        var ask = System.Windows.MessageBox.Show(this,
            "An AI crew is flying " + ac.Registration + " right now. Cancel their flight so you can fly it?\n\n" +
            "Their flight is called off as if it never left, and the AI leaves the aircraft alone for the next couple of hours while you plan.",
            "Cancel AI flight", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (ask != MessageBoxResult.Yes) return;

        CancelAiButton.IsEnabled = false;
        try
        {
            JsonNode? result = await Api.CancelAiFlightAsync(ac.Id);
            // Mark it free right away and rebind so the list stops greying it out.
            ac.InUse = false; ac.InUseBy = null;
            var rows = AircraftBox.ItemsSource as List<AircraftInfo>;
            AircraftBox.ItemsSource = null; AircraftBox.ItemsSource = rows;
            AircraftBox.SelectedItem = ac;
            // held falls back to 120 minutes if the value is missing or not an int. It is shown in
            // hours: 120 gives "2" and 90 gives "1.5".
            int held = 120;
            try { held = result?["held_minutes"]?.GetValue<int>() ?? 120; } catch { }
            // Each cancelled flight becomes "origin-destination". An empty list produces the
            // "already finished" wording.
            List<string> cancelled = result?["cancelled"] is JsonArray a
                ? a.Select(x => $"{x?["origin"]}-{x?["destination"]}").ToList()
                : new List<string>();
            CheckPlan();
            PlanWarn.Text = (cancelled.Count > 0 ? "AI flight " + string.Join(", ", cancelled) + " cancelled. " : "The AI flight had already finished. ")
                + $"{ac.Registration} is yours - the AI won't take it for the next {held / 60.0:0.#} hours.";
        }
        catch (ApiException ex) { System.Windows.MessageBox.Show(this, ex.Message, "Cancel AI flight", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { CancelAiButton.IsEnabled = true; }
    }
}

public partial class MainWindow
{
    /// <summary>
    /// Null becomes an empty string, then it is HTML-encoded for safe placement in the report
    /// markup.
    /// </summary>
    internal static string H(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Null bytes give null, so a caller can leave the image out.
    /// </summary>
    static string? DataUri(byte[]? png) => png != null ? "data:image/png;base64," + Convert.ToBase64String(png) : null;

    // Poppins is bundled (Ui/Fonts) - reference the files next to the app, so
    // PDFs and the screen carry the exact same face.
    static string FontFaces()
    {
        // Writes an @font-face only for the weight files that exist, so missing files are skipped.
        // If none exist the CSS is empty.
        var css = new StringBuilder();
        foreach (var (weight, name) in new[] { (400, "Regular"), (500, "Medium"), (600, "SemiBold"), (700, "Bold") })
        {
            string path = System.IO.Path.Combine(System.AppContext.BaseDirectory, "Ui", "Fonts",
                "Poppins-" + name + ".ttf");
            if (File.Exists(path)) css.Append($"@font-face{{font-family:Poppins;font-weight:{weight};src:url('{new Uri(path).AbsoluteUri}')}}");
        }
        return css.ToString();
    }
}
