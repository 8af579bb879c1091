using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using WelneRix.Audio;
using Velopack;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Ofp;
using WelneRix.Sim;
using WelneRix.Voice;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace WelneRix.Ui;

public partial class MainWindow : Window
{
    private void UpdateBoardingBar()
    {
        var cab = CabinAudio.Current;
        var status = cab?.Status;
        var timerRunning = cab?.PreBoarding == true;
        var boardingRunning = cab?.BoardingInProgress == true;
        BoardingBar.Visibility = status is null ? Visibility.Collapsed : Visibility.Visible;
        // Past this return cab is non-null, because status is read from it; that is what lets the
        // "!" uses below hold.
        if (status is null) return;
        BoardingText.Text = status;
        BoardPauseButton.Visibility = timerRunning ? Visibility.Visible : Visibility.Collapsed;
        BoardPauseButton.Content = cab!.PreBoardingPaused ? "Resume boarding timer" : "Pause boarding timer";
        BoardNowButton.Visibility = timerRunning ? Visibility.Visible : Visibility.Collapsed;
        BoardFinishButton.Visibility = boardingRunning ? Visibility.Visible : Visibility.Collapsed;
        BoardFinishButton.Content = cab!.CargoLoading ? "Finish loading now" : "Finish boarding now";
    }

    private void BoardPause_Click(object sender, RoutedEventArgs e)
    {
        var cab = CabinAudio.Current;
        if (cab is null) return;
        // This toggles the pause, so the action shared next reads the state after the toggle.
        cab.SetBoardingTimerPaused(!cab.PreBoardingPaused);
        ShareAction(cab.PreBoardingPaused ? "board_pause" : "board_resume");
        UpdateBoardingBar();
    }

    private void BoardNow_Click(object sender, RoutedEventArgs e)
    {
        CabinAudio.Current?.BoardNow();
        ShareAction("board_now");
        UpdateBoardingBar();
    }

    private void BoardFinish_Click(object sender, RoutedEventArgs e)
    {
        CabinAudio.Current?.FinishBoardingNow();
        ShareAction("board_finish");
        UpdateBoardingBar();
    }

    /// <summary>
    /// Once the pilot has parked at the destination gate and shut down, files the PIREP
    /// on their behalf - no button to hunt for.
    /// </summary>
    private void CheckAutoFile()
    {
        var session = FlightSession.Active;
        // _filing stops a second filing while one is awaiting, and _autoFileRetryAt is pushed out
        // by failed attempts so this per-update check backs off instead of retrying at once.
        if (session is null || _filing || DateTime.UtcNow < _autoFileRetryAt) return;
        if (!session.Tracker.AutoFileReady) return;
        Log.Info($"Flight {session.FlightId}: parked at {session.Tracker.S.ArrivalIcao} and shut down " +
            $"({(session.Tracker.S.BeaconSeen ? "beacon off" : "engines off, no beacon reported")}) - ending the flight");
        // Fire-and-forget is fine here because FilePirep catches its own errors and clears _filing
        // in its finally block.
        _ = FilePirep(auto: true);
    }

    private async void FilePirep_Click(object sender, RoutedEventArgs e) => await FilePirep();

    private async Task FilePirep(bool auto = false, bool force = false)
    {
        var session = FlightSession.Active;
        if (session is null || _filing) return;
        // Set before the first await. Manual and auto filing both run on the UI thread, so the
        // check above and this assignment cannot interleave.
        _filing = true;
        FileButton.IsEnabled = false;
        // Ending the flight at the gate is a farewell.
        if (session.Tracker.ReadyToFile) CabinAudio.Current?.AtGateNow();
        try
        {
            var result = await session.FileAsync(force);
            // Force-ending away from the arrival gate leaves you between gates; otherwise
            // S.ArrivalIcao is right for every ending - direct, divert, or divert-then-land.
            if (_pilot is not null) _pilot.CurrentAirport = session.Tracker.S.ArrivalIcao ?? session.Route.Arr;
            FilterDep.Text = _pilot?.CurrentAirport ?? "";
            SetMenuEnabled(true);
            ShowSummary(session, result);
        }
        catch (ApiException ex) when (ex.IsOffline)
        {
            // Keep the flight and retry - don't wait for the next aircraft reading.
            _autoFileRetryAt = DateTime.UtcNow.AddMinutes(1);
            // An automatic filing retries quietly about a minute later; only a manual press gets
            // the offline message.
            if (!auto)
                MessageBox.Show(this, ex.Message + "\n\nYour flight is saved - it will be filed as soon as you're back online.",
                    "Not filed yet", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            // Hold off a while so a rejected or failed filing loop doesn't hammer the API.
            _autoFileRetryAt = DateTime.UtcNow.AddMinutes(5);
            // This box appears for automatic and manual filings alike.
            MessageBox.Show(this, ex.Message, "Couldn't file the PIREP", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _filing = false; UpdateFlightView(); }
    }

    private async void CancelFlight_Click(object sender, RoutedEventArgs e) => await CancelActive(ask: true);

    private void Passengers_Click(object sender, RoutedEventArgs e)
    {
        var session = FlightSession.Active;
        // The passenger window needs a positive flight id; without one nothing opens.
        if (session is null || session.FlightId <= 0) return;
        new PaxWindow(this, session.FlightId, $"{session.Route?.FlightNumber ?? session.Route?.Callsign}  {session.Route?.Dep} → {session.Route?.Arr}").Show();
    }

    private async Task CancelActive(bool ask)
    {
        var session = FlightSession.Active;
        if (session is null) return;
        // A crew joiner's "cancel" just leaves their seat - the captain's flight goes on.
        var prompt = session.IsCrew ? $"Leave {session.Captain}'s flight {session.Route.Callsign}? It carries on for them, but you won't be credited for it."
            : session.HasCrew ? $"Cancel flight {session.Route.Callsign}? Nothing will be filed - for you or the rest of the crew."
            : $"Cancel flight {session.Route.Callsign}? Nothing will be filed.";
        // Any answer but Yes aborts. Passing ask: false skips the prompt entirely.
        if (ask && MessageBox.Show(this, prompt, "SelvoDor ACARS", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // If the server can't be reached or the sign-in has expired, the session is dropped
        // locally. Any other error leaves the flight active.
        try { await session.CancelAsync(); }
        catch (ApiException ex) when (ex.IsOffline || ex.Status == 401) { session.Discard(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "SelvoDor ACARS"); }
        UpdateFlightView(); CheckPlan();
        // Only leaves the flight view when the session is really gone and the pilot is still
        // signed in.
        if (FlightSession.Active is null && Api.SignedIn) { SetMenuEnabled(true); BackToRoutes(); }
    }

    private void BackToRoutes()
    {
        // With no airline group chosen there are no routes to show, so this falls back to the
        // welcome screen.
        if (_group is null) { ShowWelcome(); return; }
        AirlineThemes.Apply(_group);
        ShowView(RoutesView); LoadRoutes();
    }

    private static string Hm(double? minutes)
    {
        // Null or negative minutes show "-". Rounds to whole minutes, so 125.6 gives 126, which
        // shows as "2h 06m".
        if (minutes is not { } m || m < 0) return "-";
        var total = (int)Math.Round(m);
        return $"{total / 60}h {total % 60:00}m";
    }

    private static string Eur(double v) =>
        (v < 0 ? "-" : "") + "€" + Math.Abs(v).ToString("#,0.00", CultureInfo.InvariantCulture);

    private static string LandingWord(double? fpm)
    {
        if (fpm is not { } rate) return "";
        // Bands apply to the absolute rate, and each upper bound is exclusive, so -250 is "Firm"
        // and exactly 100 is "Smooth".
        return Math.Abs(rate) switch
        {
            < 100 => "Butter",
            < 240 => "Smooth",
            < 400 => "Firm",
            < 600 => "Hard",
            _ => "Very hard",
        };
    }

    private Border StatTile(string label, string value, string? sub = null)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = label, Style = (Style)FindResource("Label") });
        panel.Children.Add(new TextBlock { Text = value, FontSize = 22, FontWeight = FontWeights.SemiBold });
        if (!string.IsNullOrEmpty(sub))
            panel.Children.Add(new TextBlock { Text = sub, Style = (Style)FindResource("Dim"), Margin = new Thickness(0, 2, 0, 0) });
        return new Border { Style = (Style)FindResource("Card"), Child = panel, Margin = new Thickness(0, 0, 10, 10) };
    }

    // -------------------------------------------------------------------- summary view

    private void ShowSummary(FlightSession s, JsonNode? fileResult)
    {
        // Set first so a LoadSummaryMoney still polling for an earlier flight sees the change and
        // stops.
        _summaryFor = s.FlightId;
        ThemeForFlight(s);
        SummaryPanel.Children.Clear();
        // The returned host holds the placeholder until RenderMoney fills it in.
        _moneyHost = RenderReport(SummaryPanel, FlightReport.FromSession(s), "Flight complete");
        _moneyHost.Children.Add(new TextBlock { Text = "Working out this flight's revenue and costs...", Style = (Style)FindResource("Dim"), FontSize = 13 });

        var note = fileResult?["note"]?.GetValue<string>();
        // A plain "Accepted." note is not shown; any other note is.
        if (!string.IsNullOrEmpty(note) && note != "Accepted.")
            SummaryPanel.Children.Add(new TextBlock { Text = note, Style = (Style)FindResource("Dim"), FontSize = 13, Margin = new Thickness(0, 0, 0, 12) });

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 10) };
        var done = new Button { Content = "Done", Style = (Style)FindResource("GoldButton") };
        done.Click += (_, _) => BackToRoutes();
        var pdf = new Button { Content = "Save as PDF" };
        // Captured so the PDF button keeps this flight's id after the session changes.
        var id = s.FlightId;
        pdf.Click += async (_, _) => await SaveFlightPdf(id, pdf);
        var other = new Button { Content = "Change airline" };
        other.Click += (_, _) => ShowWelcome();
        actions.Children.Add(done); actions.Children.Add(pdf); actions.Children.Add(other);
        SummaryPanel.Children.Add(actions);

        _historyLoaded = false;
        ShowView(SummaryView);
        _ = LoadSummaryMoney(s.FlightId);
    }

    /// <summary>Polls for the revenue/cost breakdown - it's queued after filing and can take
    /// a beat. Fills in the held placeholder.</summary>
    private async Task LoadSummaryMoney(int flightId)
    {
        JsonNode? summary = null;
        // Up to 20 tries, 3 s apart, gives roughly a minute of waiting plus request time.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            // A 404 ends polling with no summary. Other API errors are retried, and anything else
            // escapes the fire-and-forget task.
            try
            {
                summary = await Api.FlightSummaryAsync(flightId);
                // Any payout value other than "pending", including a missing one, ends the
                // polling.
                if (summary?["payout"]?.GetValue<string>() != "pending") break; // got it (or nothing owed)
            }
            catch (ApiException ex) when (ex.Status == 404) { summary = null; break; }
            catch (ApiException) { }
            if (_summaryFor != flightId) return; // the pilot moved on
            await Task.Delay(3000);
        }
        // If all 20 tries come back pending, the last pending summary is rendered as it is.
        if (_summaryFor != flightId || _moneyHost is null) return;
        RenderMoney(_moneyHost, summary);
    }

    // -------------------------------------------------------------------- info view

    private void UpdateInfoView()
    {
        string Kg(double? v) => v is null ? "-" : $"{v:#,0} kg";
        // Shadows the static Hm. It takes whole minutes without rounding: 125 gives "02:05".
        string Hm(int? ac) => ac is null ? "-" : $"{ac.Value / 60:00}:{ac.Value % 60:00}";
        // Gives a 24-hour time with a " UTC" suffix, or just "-" when the time is null.
        string Z(DateTime? t) => (t is null ? "-" : t.Value.ToString("HH:mm")) + (t is null ? "" : " UTC");

        var s = FlightSession.Active;
        // With no active flight, this shows the OFP, route and aircraft picked in Routes.
        var ofp = s?.Ofp ?? _ofp;
        var route = s?.Route ?? _route;
        var aircraft = s?.Aircraft ?? AircraftBox.SelectedItem as AircraftInfo;

        // Rebuilding the panel on every update would flicker it, so rebuild only when the
        // content actually changes.
        var key = $"{s?.FlightId}|{ofp?.FetchedAt.Ticks}|{route?.Id}|{aircraft?.Id}|{s?.Cargo?.Type}";
        // Also rebuilds when the key matches but the panel has been emptied.
        if (key == _infoKey && InfoPanel.Children.Count > 0) return;
        _infoKey = key;
        InfoPanel.Children.Clear();

        if (ofp is null)
        {
            InfoPanel.Children.Add(new TextBlock { Text = "Flight info", Style = (Style)FindResource("H1") });
            InfoPanel.Children.Add(new TextBlock { Style = (Style)FindResource("Dim"), FontSize = 13,
                Text = "Pick a route and press 2 · Load OFP in Routes - the flight details and OFP will show up here." });
            return;
        }

        var title = $"{ofp.Callsign ?? route?.Callsign}  ·  {ofp.Origin} → {ofp.Destination}";
        InfoPanel.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("H1") });
        if (s is null)
            InfoPanel.Children.Add(new TextBlock { Text = "Not started yet - this is the OFP you loaded in Routes.",
                Style = (Style)FindResource("Dim"), Margin = new Thickness(0, -6, 0, 10) });

        InfoPanel.Children.Add(InfoSection("Flight Info", null,
            ("Flight Number", ofp.FlightNumber ?? route?.FlightNumber),
            ("Callsign", ofp.Callsign ?? route?.Callsign),
            ("Departure", ofp.Origin),
            ("Arrival", ofp.Destination),
            ("Alternate", ofp.Alternate ?? "-"),
            ("Aircraft", ofp.AircraftIcao ?? aircraft?.TypeCode),
            ("Date", ofp.SchedOut?.ToString("dd MMM yy") ?? "-"),
            ("Departure", Z(ofp.SchedOut)),
            ("Arrival", Z(ofp.SchedIn)),
            ("Air Time", Hm(ofp.EstEnrouteMinutes)),
            ("Block Time", Hm(ofp.EstBlockMinutes)),
            ("Airframe", aircraft?.Registration ?? ofp.Registration ?? "-")));

        InfoPanel.Children.Add(InfoSection("Flight Plan Summary", null,
            ("Altitude", ofp.CruiseAltFt is null ? "-" : $"{ofp.CruiseAltFt:#,0} ft"),
            ("Cruise", ofp.CostIndex is null ? "-" : "CI " + ofp.CostIndex),
            ("Distance", (ofp.RouteDistanceNm ?? ofp.AirDistanceNm) is null ? "-" : $"{(ofp.RouteDistanceNm ?? ofp.AirDistanceNm)!.Value:#,0} nm"),
            ("Wind", ofp.AvgWind ?? "-"),
            ("Wind Comp", ofp.WindComp ?? "-"),
            ("ISA Dev", ofp.IsaDev ?? "-"),
            ("Release", ofp.Release ?? "-"),
            ("AIRAC", ofp.Airac ?? "-"),
            ("OFP Layout", ofp.OfpLayout ?? "-"),
            ("Units", ofp.Units ?? "-"),
            ("Navlog", string.IsNullOrEmpty(ofp.OfpText) ? "No" : "Yes"),
            ("ETOPS", ofp.Etops ? "Yes" : "No")));

        InfoPanel.Children.Add(InfoSection("Load Sheet", "All weights in kg",
            ("Burn", Kg(ofp.TripFuelKg)),
            ("Passengers", ofp.Pax?.ToString() ?? "-"),
            ("OEW", Kg(ofp.OewKg)),
            ("EZFW", Kg(ofp.ZfwKg)),
            ("ETOW", Kg(ofp.EstTowKg)),
            ("ELW", Kg(ofp.EstLdwKg)),
            ("Block Fuel", Kg(ofp.BlockFuelKg)),
            ("Baggage", Kg(ofp.BagWeightKg) + (ofp.BagCount is { } bc ? $" ({bc} bags)" : "")),
            ("Payload", Kg(ofp.PayloadKg)),
            ("MZFW", Kg(ofp.MaxZfwKg)),
            ("MTOW", Kg(ofp.MaxTowKg)),
            ("MLW", Kg(ofp.MaxLdwKg))));

        InfoPanel.Children.Add(InfoSection("Fuel", null,
            ("Taxi", Kg(ofp.TaxiFuelKg)),
            ("Trip", Kg(ofp.TripFuelKg)),
            ("Contingency", Kg(ofp.ContingencyFuelKg)),
            ("Alternate", Kg(ofp.AltnFuelKg)),
            ("Reserve", Kg(ofp.ReserveFuelKg)),
            ("Extra", Kg(ofp.ExtraFuelKg)),
            ("Ramp", Kg(ofp.BlockFuelKg)),
            ("Take-off", Kg(ofp.TakeoffFuelKg)),
            ("Landing", Kg(ofp.LandingFuelKg))));

        InfoPanel.Children.Add(CargoSection(ofp, s));

        if (!string.IsNullOrWhiteSpace(ofp.Route))
            InfoPanel.Children.Add(TextSection("Route", ofp.Route!, mono: true, autoStretch: true));
        if (!string.IsNullOrWhiteSpace(ofp.OfpText))
            InfoPanel.Children.Add(TextSection("OFP", ofp.OfpText!, mono: true, autoStretch: false));
    }

    private Border Card(string title, string? note, UIElement body)
    {
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        header.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        if (note is not null)
            header.Children.Add(new TextBlock
            {
                Text = "  ·  " + note,
                Style = (Style)FindResource("Dim"),
                VerticalAlignment = VerticalAlignment.Center,
            });

        var panel = new StackPanel();
        panel.Children.Add(header);
        panel.Children.Add(body);
        return new Border { Style = (Style)FindResource("Card"), Child = panel };
    }

    private Border InfoSection(string title, string? note, params (string Label, string? Value)[] cells)
    {
        // Cells fill six to a row in argument order, so the 13 Flight Info cells take three rows.
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 6 };
        foreach (var (label, value) in cells)
        {
            var cell = new StackPanel { Margin = new Thickness(4, 0, 4, 12), HorizontalAlignment = HorizontalAlignment.Center };
            cell.Children.Add(new TextBlock { Text = label, Style = (Style)FindResource("Label"), HorizontalAlignment = HorizontalAlignment.Center });
            cell.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(value) ? "-" : value,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            grid.Children.Add(cell);
        }
        return Card(title, note, grid);
    }
}
