/*
 * Builds the parts of the main window that show finished flights: the list of previous flights,
 * one flight's detail page with its money and passenger reviews, PDF export of that page, and
 * taking an aircraft back from an AI crew. Clicking a history row leads to ShowHistoryFlight,
 * which fetches the flight summary, turns it into a FlightReport, renders it and then puts the
 * money panel inside the rendered details. Fields such as _historyFor, _historyLoaded and _pdfBusy
 * carry state between these async handlers, so that late responses are dropped and a second export
 * cannot start while one is running. PDF export writes HTML to disk, loads it in a hidden WebView2
 * and prints it to the chosen file.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using WelneRix.Audio;
using WelneRix.Core;
using WelneRix.Sim;
using Res = WelneRix.Ui.Theme;

namespace WelneRix.Ui;

public partial class MainWindow : Window
{
    // --- Money and reviews panel on the finished flight's own page ---
    private void RenderReviews(Border card, StackPanel host, JsonNode? r)
    {
        // Clearing first means a re-render replaces the old rows. A missing or empty reviews array
        // hides the whole card.
        host.Children.Clear();
        var reviews = r?["flight"]?["reviews"] as JsonArray;
        if (reviews == null || reviews.Count == 0) { card.Visibility = Visibility.Collapsed; return; }
        double sum = 0; int n = 0;
        foreach (var rev in reviews)
        {
            // A stars value that is missing or not an int counts as 0 but still counts towards n,
            // so it lowers the average.
            int st = 0; try { st = rev?["stars"]?.GetValue<int>() ?? 0; } catch { }
            sum += st; n++;
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            // The rating is clamped to 0..5 for drawing. For example, 7 draws five filled stars
            // and -2 draws five empty ones.
            row.Children.Add(new TextBlock
            {
                Text = new string('★', Math.Clamp(st, 0, 5)) + new string('☆', 5 - Math.Clamp(st, 0, 5)),
                Foreground = Res.Brush("Amber"), FontSize = 16,
            });
            // A review with no text still gets a row, showing just the quote marks.
            row.Children.Add(new TextBlock { Text = "“" + (rev?["text"]?.GetValue<string>()) + "”", FontSize = 14, TextWrapping = TextWrapping.Wrap });
            row.Children.Add(new TextBlock { Text = rev?["name"]?.GetValue<string>() ?? "", Style = (Style)FindResource("Dim"), FontSize = 12 });
            host.Children.Add(row);
        }
        // For example, stars 4 and 5 give "Average 4.5". The Math.Max guard only matters if n were
        // 0, which the early return already rules out.
        host.Children.Add(new TextBlock { Text = $"Average {sum / Math.Max(1, n):0.0} ★. Reviews add up to your airline's passenger rating, which nudges how many people book its flights.", Style = (Style)FindResource("Dim"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
        card.Visibility = Visibility.Visible;
    }

    private void RenderMoney(StackPanel host, JsonNode? r)
    {
        // The reviews card and its panel travel in the money panel's Tag as a tuple. A host
        // without that tuple gets no reviews. A failure in the reviews is logged and does not stop
        // the money from rendering.
        if (host.Tag is ValueTuple<Border, StackPanel> reviews)
        {
            try { RenderReviews(reviews.Item1, reviews.Item2, r); } catch (Exception ex) { Core.Log.Warn("Passenger reviews not shown", ex); }
        }
        host.Children.Clear();
        var dim = (Style)FindResource("Dim");
        string? pay0 = null;
        // A payout value that is not a string leaves pay0 null, which PayoutText turns into its
        // fallback message.
        try { pay0 = r?["payout"]?.GetValue<string>(); } catch { }
        var econ = r?["econ"] as JsonObject;
        if (econ == null)
        {
            // Nothing came back for this flight, so say which it is rather than show a gap.
            AddDimText(PayoutText(pay0, r), host, dim);
            return;
        }

        var good = Res.Brush("Good");
        var bad = Res.Brush("Bad");
        // Net profit drives the hero number. Zero or more gets a "+" prefix and the Good brush,
        // anything below zero gets the Bad brush.
        double profit = ReadDouble(econ["net"]);

        // Hero number first - profit is the whole point.
        var hero = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 12),
        };
        hero.Children.Add(new TextBlock
        {
            Text = "PROFIT  ", Style = (Style)FindResource("Label"),
            VerticalAlignment = VerticalAlignment.Center, FontSize = 13,
        });
        hero.Children.Add(new TextBlock
        {
            Text = (profit >= 0 ? "+" : "") + Eur(profit),
            FontSize = 30, FontWeight = FontWeights.Bold,
            Foreground = profit >= 0 ? good : bad,
        });
        // The profile is an optional extra label beside the profit and is left out when empty.
        var profile = econ["profile"]?.GetValue<string>();
        if (!string.IsNullOrEmpty(profile))
        {
            hero.Children.Add(new TextBlock
            {
                Text = "   " + profile, Style = dim, FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        host.Children.Add(hero);

        // Revenue and costs side by side read best as a ledger.
        var books = new Grid();
        books.ColumnDefinitions.Add(new ColumnDefinition());
        books.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        books.ColumnDefinitions.Add(new ColumnDefinition());
        var rev = MoneyGrid("REVENUE", econ["revenue"] as JsonArray, bad);
        var cost = MoneyGrid("COSTS & FEES", econ["costs"] as JsonArray, bad);
        Grid.SetColumn(cost, 2);
        books.Children.Add(rev);
        books.Children.Add(cost);
        host.Children.Add(books);

        // Landing is expected as a two-item array of [label, amount]. Any other shape skips the
        // row entirely. A null label shows as "Landing".
        if (econ["landing"] is JsonArray lb && lb.Count == 2)
        {
            var v = ReadDouble(lb[1]);
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            row.Children.Add(new TextBlock { Text = lb[0]?.GetValue<string>() ?? "Landing", FontWeight = FontWeights.SemiBold });
            row.Children.Add(new TextBlock
            {
                Text = "   " + (v >= 0 ? "+" : "") + Eur(v),
                Foreground = v >= 0 ? good : bad, FontWeight = FontWeights.SemiBold,
            });
            host.Children.Add(row);
        }

        // The landing amount is shown on its own line, but this note says it is already counted in
        // the profit, so it must not be added again.
        AddDimText("Taxes, fees and the landing bonus or penalty are all in the profit above. The same breakdown is posted in Discord.", host, dim);
    }

    // Everything that ends a Money panel without a number: paused, waiting on an admin, rejected,
    // nothing owed, or money still being worked out.
    private static string PayoutText(string? pay, JsonNode? r) => pay switch
    {
        "off" => "Payouts are paused right now - this flight pays out when they're switched back on.",
        "review" => "This flight is waiting for a SelvoDor admin or the airline's owner to review it. It pays out once it's accepted.",
        "rejected" => "This flight was rejected, so it doesn't pay out.",
        "none" => "This flight didn't pay out: " + (r?["payout_note"]?.GetValue<string>() ?? "no reason given") + ".",
        "pending" => "SelvoDor is still working out the money for this flight - it'll be in Discord in a minute.",
        "paid" => "Paid out - the details are in Discord.",
        _ => "Couldn't get the money details right now - they're in Discord.",
    };

    // --- Previous flights ---
    private void NavHistory_Click(object sender, RoutedEventArgs e)
    {
        // Signed-out users are sent to the login view instead of the history view.
        if (!Core.Api.SignedIn) { ShowView(LoginView); return; }
        // Opening the view always shows the list rather than whichever flight was last open.
        HistoryDetail.Visibility = Visibility.Collapsed;
        HistoryListPane.Visibility = Visibility.Visible;
        ShowView(HistoryView);
        // The list loads only once per session unless the refresh button calls LoadHistory again.
        // Both loads run without being awaited, so the view appears straight away.
        if (!_historyLoaded) _ = LoadHistory();
        if (_logbook == null) _ = LoadLogbookQuiet();
    }

    private void HistoryRefresh_Click(object sender, RoutedEventArgs e) => _ = LoadHistory();

    private async Task LoadHistory()
    {
        HistoryInfo.Text = "Loading your flights...";
        try
        {
            // 1000 is passed to the API call. Everything returned is mapped into HistoryRow items
            // for the grid.
            var arr = await Core.Api.MyCompletedFlightsAsync(1000);
            var rows = new List<HistoryRow>();
            foreach (var f in arr ?? new JsonArray())
            {
                if (f == null) continue;
                // Uses completed_at, or started_at when that is missing. The time is read as UTC
                // and kept in UTC. An unparseable or missing time shows "-" and gets an empty sort
                // key.
                var when = DateTime.TryParse(StrOf(f["completed_at"]) ?? StrOf(f["started_at"]),
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var d) ? d : (DateTime?)null;
                // A missing id becomes 0. The route prefers arrived_icao over arr_icao for the
                // destination.
                rows.Add(new HistoryRow
                {
                    Id = (int)(NumOf(f["id"]) ?? 0),
                    Airline = StrOf(f["airline"]), FlightNumber = StrOf(f["flight_number"]), Callsign = StrOf(f["callsign"]),
                    RouteText = StrOf(f["dep_icao"]) + " → " + (StrOf(f["arrived_icao"]) ?? StrOf(f["arr_icao"])),
                    Aircraft = (StrOf(f["registration"]) + "  " + StrOf(f["type_code"])).Trim(),
                    Date = when?.ToString("dd MMM yyyy HH:mm", CultureInfo.InvariantCulture) ?? "-",
                    SortKey = when?.ToString("o") ?? "",
                    Block = NumOf(f["block_minutes"]) is double bm ? $"{(int)bm / 60}:{(int)bm % 60:00}" : "-",
                    Landing = NumOf(f["landing_rate_fpm"]) is double lr ? $"{lr:0} fpm" : "-",
                });
            }
            // The handler is unhooked while the items are replaced and the selection cleared, so
            // that reset does not open a flight page.
            HistoryGrid.SelectionChanged -= HistoryGrid_SelectionChanged;
            HistoryGrid.ItemsSource = rows;
            HistoryGrid.SelectedItem = null;
            HistoryGrid.SelectionChanged += HistoryGrid_SelectionChanged;
            _historyLoaded = true;
            HistoryInfo.Text = rows.Count == 0
                ? "You haven't filed a flight yet. Once you do, it'll be here."
                : $"{rows.Count} flight{(rows.Count == 1 ? "" : "s")} filed. Click one to see everything about it, or to save it as a PDF.";
        }
        catch (ApiException ex) { HistoryInfo.Text = ex.Message; }
        catch (Exception ex)
        {
            HistoryInfo.Text = "Couldn't load your flights.";
            Core.Log.Warn("Previous flights failed", ex);
        }
    }

    /// <summary>
    /// async void because it is an event handler. Only a real HistoryRow selection opens a flight.
    /// </summary>
    private async void HistoryGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (HistoryGrid.SelectedItem is not HistoryRow r) return;
        await ShowHistoryFlight(r.Id);
    }

    private async Task ShowHistoryFlight(int id)
    {
        // _historyFor records the newest requested flight. Each await below is checked against it
        // so a slower earlier load cannot overwrite a later one.
        _historyFor = id;
        HistoryPanel.Children.Clear();
        // Buttons go in before loading so the user can go back even while the fetch is pending or
        // failing.
        HistoryPanel.Children.Add(HistoryButtons(id));
        HistoryPanel.Children.Add(new TextBlock { Text = "Loading the flight...", Style = (Style)FindResource("Dim") });
        HistoryListPane.Visibility = Visibility.Collapsed;
        HistoryDetail.Visibility = Visibility.Visible;
        HistoryDetail.ScrollToTop();
        try
        {
            var summary = await Core.Api.FlightSummaryAsync(id);
            if (_historyFor != id) return; // clicked another row while this one was loading
            var report = FlightReport.FromSummary(summary);
            HistoryPanel.Children.Clear();
            HistoryPanel.Children.Add(HistoryButtons(id));
            // RenderReport returns the panel for the flight's own details, and RenderMoney fills
            // that panel directly.
            var flightInfo = RenderReport(HistoryPanel, report, null);
            // The money goes inside the flight's own details, not below it.
            RenderMoney(flightInfo, summary);
            // The flight log card is added only when the report has events. Each event is shown as
            // a short UTC time and its label.
            if (report.Events.Count > 0)
            {
                var host = new StackPanel();
                foreach (var (t, label) in report.Events)
                {
                    host.Children.Add(new TextBlock
                    {
                        Text = UtcShort(t) + "   " + label, FontSize = 12.5, Margin = new Thickness(0, 1, 0, 1),
                        TextWrapping = TextWrapping.Wrap,
                    });
                }
                HistoryPanel.Children.Add(Card("Flight log", "times in UTC", host));
            }
        }
        catch (Exception ex)
        {
            // An error from a superseded request is dropped, as on success. ApiException messages
            // are shown as they are, and only other errors are logged.
            if (_historyFor != id) return;
            HistoryPanel.Children.Clear();
            HistoryPanel.Children.Add(HistoryButtons(id));
            HistoryPanel.Children.Add(new TextBlock
            {
                Text = ex is ApiException ae ? ae.Message : "Couldn't load this flight.",
                Style = (Style)FindResource("Dim"),
            });
            if (ex is not ApiException) Core.Log.Warn($"Previous flight {id} failed", ex);
        }
    }

    private StackPanel HistoryButtons(int id)
    {
        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        var back = new Button { Content = "← All flights", Margin = new Thickness(0, 0, 8, 0) };
        // Back only switches panes and scrolls the grid to the still-selected row. The detail
        // content stays until the next flight is opened.
        back.Click += (_, _) => { HistoryDetail.Visibility = Visibility.Collapsed; HistoryListPane.Visibility = Visibility.Visible; HistoryGrid.ScrollIntoView(HistoryGrid.SelectedItem); };
        var pdf = new Button { Content = "Save as PDF", Style = (Style)FindResource("GoldButton"), Margin = new Thickness(0, 0, 8, 0) };
        // The id is captured per page, so this button exports the flight it was built for.
        pdf.Click += async (_, _) => await SaveFlightPdf(id, pdf);
        var pax = new Button
        {
            Content = "Passengers",
            ToolTip = "Who was on board: names, seats, SelvoDor tiers, connections, fares, insurance and services",
        };
        pax.Click += (_, _) => OpenPassengers(id);
        bar.Children.Add(back); bar.Children.Add(pdf); bar.Children.Add(pax);
        return bar;
    }

    private void OpenPassengers(int id)
    {
        // The title comes from the grid row when it is still loaded, otherwise "flight {id}".
        var row = (HistoryGrid.ItemsSource as IEnumerable<HistoryRow>)?.FirstOrDefault(r => r.Id == id);
        new PaxWindow(this, id, row != null ? row.FlightNumber + "  " + row.RouteText : $"flight {id}").Show();
    }

    // --- AI traffic: if the aircraft you picked is flying with an AI crew, you can ask for it back.
    private async void CancelAi_Click(object sender, RoutedEventArgs e)
    {
        // Acts only when the selected aircraft is flagged as in use by an AI crew.
        if (AircraftBox.SelectedItem is not AircraftInfo a || !a.InUseByAi) return;
        var ok = MessageBox.Show(this,
            $"An AI crew is flying {a.Registration} right now. Cancel their flight so you can fly it?\n\n" +
            "Their flight is called off as if it never left, and the AI leaves the aircraft alone for the next couple of hours while you plan.",
            "Cancel AI flight", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (ok != MessageBoxResult.Yes) return;

        CancelAiButton.IsEnabled = false;
        try
        {
            var r = await Core.Api.CancelAiFlightAsync(a.Id);
            // Free the card immediately.
            a.InUse = false; a.InUseBy = null;
            var list = AircraftBox.ItemsSource as List<AircraftInfo>;
            AircraftBox.ItemsSource = null; AircraftBox.ItemsSource = list; AircraftBox.SelectedItem = a;

            // The hold falls back to 120 minutes if the reply lacks or mangles it. It is shown in
            // hours, for example 120 gives "2" and 90 gives "1.5".
            int held = 120;
            try { held = r?["held_minutes"]?.GetValue<int>() ?? 120; } catch { }
            // Each cancelled flight is shown as origin-destination. An empty list means the AI
            // flight had already finished.
            var flights = (r?["cancelled"] as JsonArray)?
                .Select(x => $"{x?["origin"]}-{x?["destination"]}").ToList() ?? new List<string>();
            // The plan is rechecked now that the aircraft counts as free.
            CheckPlan();
            PlanWarn.Text = (flights.Count > 0
                ? $"AI flight {string.Join(", ", flights)} cancelled. "
                : "The AI flight had already finished. ")
                + $"{a.Registration} is yours - the AI won't take it for the next {held / 60.0:0.#} hours.";
        }
        catch (ApiException ex)
        {
            MessageBox.Show(this, ex.Message, "Cancel AI flight", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { CancelAiButton.IsEnabled = true; }
    }

    // Save the pilot's own flight report as a PDF, printed with Chromium's own print-to-PDF.
    private async Task SaveFlightPdf(int flightId, Button button)
    {
        // _pdfBusy stops a second export, from any flight page, while one is running. It is reset
        // in finally on every exit path, including when the dialog is cancelled.
        if (_pdfBusy) return;
        _pdfBusy = true;
        var dlg = new SaveFileDialog { Filter = "PDF document (*.pdf)|*.pdf", DefaultExt = ".pdf" };
        if (button != null) button.IsEnabled = false;
        try
        {
            // The summary is fetched before the dialog so the suggested file name can use the
            // title, route and date.
            var report = FlightReport.FromSummary(await Core.Api.FlightSummaryAsync(flightId));
            // The date comes from block-off time, falling back to completion time, and to "flight"
            // if neither is known.
            var stamp = FlightReport.Utc(report.BlockOff ?? report.Completed)?.ToString("yyyy-MM-dd") ?? "flight";
            dlg.FileName = $"SelvoDor {report.Title} {report.Dep}-{report.Arr} {stamp}.pdf";
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (dlg.ShowDialog(this) != true) return;

            var html = BuildReportHtml(report, _pilot != null ? $"{_pilot.Name} ({_pilot.Username})" : null);
            var ok = await WritePdf(html, dlg.FileName);
            if (!ok)
            {
                MessageBox.Show(this, "Couldn't make the PDF.", "SelvoDor ACARS", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Opens the saved PDF in the system's default viewer. A failure to open it is ignored
            // because the file is already written.
            try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); } catch { }
        }
        catch (ApiException ex)
        {
            MessageBox.Show(this, ex.Message, "SelvoDor ACARS", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Core.Log.Warn("PDF export failed", ex);
            MessageBox.Show(this, "Couldn't make the PDF: " + ex.Message, "SelvoDor ACARS", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { if (button != null) button.IsEnabled = true; _pdfBusy = false; }
    }

    // The window's handle, for the hidden PDF renderer.
    private IntPtr Hwnd => new System.Windows.Interop.WindowInteropHelper(this).Handle;

    // Writes `html` to a temp file, renders it in a hidden WebView2 and prints that to `path`.
    private async Task<bool> WritePdf(string html, string path)
    {
        // The HTML always goes to the same report.html path under Reports. This works because
        // _pdfBusy lets only one export run at a time.
        var dir = Path.Combine(Log.AppDataDir, "Reports");
        Directory.CreateDirectory(dir);
        var htmlPath = Path.Combine(dir, "report.html");
        await File.WriteAllTextAsync(htmlPath, html, Encoding.UTF8);

        CoreWebView2Environment? env = null;
        // The environment is captured from inside the start callback because CreatePrintSettings
        // needs it later.
        var ctl = await WebEnv.StartAsync(async e =>
        {
            env = e;
            return await e.CreateCoreWebView2ControllerAsync(Hwnd);
        }, "PDF report");
        try
        {
            ctl.IsVisible = false; // render off-window
            var done = new TaskCompletionSource<bool>();
            // The page counts as loaded when navigation completes, and the result records whether
            // it succeeded.
            ctl.CoreWebView2.NavigationCompleted += (_, a) => done.TrySetResult(a.IsSuccess);
            ctl.CoreWebView2.Navigate(new Uri(htmlPath).AbsoluteUri);
            // Waits up to 20 seconds. A timeout or failed navigation returns false, and the caller
            // shows "Couldn't make the PDF."
            if (await Task.WhenAny(done.Task, Task.Delay(20000)) != done.Task || !done.Task.Result) return false;
            // Give the page a moment to paint before printing.
            await Task.Delay(400);

            var settings = env!.CreatePrintSettings();
            settings.Orientation = CoreWebView2PrintOrientation.Portrait;
            // A4 is 210 × 297 mm, which is 8.27 × 11.69 inches, the unit these settings use.
            settings.PageWidth = 8.27;   // A4 portrait, in inches
            settings.PageHeight = 11.69;
            settings.MarginTop = 0.55; settings.MarginBottom = 0.45; settings.MarginLeft = 0.6; settings.MarginRight = 0.6;
            // Backgrounds are printed so coloured styling in the HTML survives. The browser's own
            // header and footer are turned off.
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            return await ctl.CoreWebView2.PrintToPdfAsync(path, settings);
        }
        finally
        {
            // Runs on success, timeout and exception alike, so the hidden controller and the
            // temporary HTML file do not outlive the export.
            ctl.Close();
            try { File.Delete(htmlPath); } catch { }
        }
    }

    /// <summary>
    /// A null input becomes an empty string before encoding, so callers can pass optional fields
    /// straight into HTML.
    /// </summary>
    internal static string H(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// A null image passes through as null, so the caller can leave the image out.
    /// </summary>
    private static string? DataUri(byte[]? png) => png == null ? null : "data:image/png;base64," + Convert.ToBase64String(png);

    // The theme's typefaces for the self-contained HTML documents, referenced from the app's
    // own bundled .ttf files by their on-disk path so nothing is downloaded.
    private static string FontFaces()
    {
        var sb = new StringBuilder();
        // Each weight is mapped to its Poppins file. Files not found beside the app are skipped,
        // which leaves the CSS with fewer weights rather than failing.
        foreach (var (weight, file) in new[] { (400, "Regular"), (500, "Medium"), (600, "SemiBold"), (700, "Bold") })
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Ui", "Fonts", $"Poppins-{file}.ttf");
            if (!File.Exists(path)) continue;
            // The font's local path is turned into a file URI, so the page loads fonts from disk
            // the same way the report HTML itself is loaded.
            sb.Append($"@font-face{{font-family:Poppins;font-weight:{weight};src:url('{new Uri(path).AbsoluteUri}')}}");
        }
        return sb.ToString();
    }
}
