using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using WelneRix.Audio;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Sim;

namespace WelneRix.Ui;

public partial class MainWindow : Window
{
    private void CheckPlan()
    {
        var ac = AircraftBox.SelectedItem as AircraftInfo;
        var warns = new List<string>();
        if (ac?.InUseByAi == true)
            warns.Add($"An AI crew is flying {ac.Registration} right now - press Cancel AI flight to take it, or pick another aircraft.");
        else if (ac?.InUse == true)
            warns.Add($"{ac.Registration} is being flown by another pilot right now.");
        if (ac?.Grounded == true)
            warns.Add($"{ac.Registration} is grounded by a defect until the airline sends it to maintenance - pick another aircraft.");
        else if (ac?.InMaintenance == true)
        {
            // TechUntil is read as UTC and shown as HH:mm Z; if it doesn't parse, the time is
            // simply left out.
            var until = DateTime.TryParse(ac.TechUntil, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var u) ? $" until {u:HH:mm}Z" : "";
            warns.Add($"{ac.Registration} is in maintenance{until} - pick another aircraft.");
        }

        // Fault messages are shown even on a grounded aircraft. Only the
        // maintenance state overrides them.
        if (ac?.Defects?.Count > 0 && !ac.InMaintenance)
        {
            TechText.Visibility = Visibility.Visible;
            // A grounded aircraft shows its defects in the "Bad" colour; otherwise they are dim.
            TechText.Foreground = (Brush)FindResource(ac.Grounded ? "Bad" : "InkDim");
            TechText.Text = "TECH LOG  " + string.Join("   ·   ", ac.Defects.Select(d => d.Text));
        }
        else TechText.Visibility = Visibility.Collapsed;

        // Only while no flight of ours is running.
        CancelAiButton.Visibility = ac?.InUseByAi == true && FlightSession.Active == null
            ? Visibility.Visible : Visibility.Collapsed;

        // The OFP type and the aircraft type code are compared ignoring case; no warning when the
        // OFP gives no type.
        if (ac is not null && _ofp?.AircraftIcao is { } planT &&
            !string.Equals(planT, ac.TypeCode, StringComparison.OrdinalIgnoreCase))
            warns.Add($"The OFP is for a {_ofp.AircraftIcao} but {ac.Registration} is a {ac.TypeCode}.");

        bool connected = SimManager.Current?.Connected == true;
        // Only warns once an OFP is loaded, so choosing a charter route alone doesn't warn before
        // any plan exists.
        if (_route?.IsCharter == true && !_charterOk && _ofp is not null)
            warns.Add("This aircraft can't fly the charter - pick another.");

        // PlanWarn is left untouched when there is no OFP and nothing to warn about, so an earlier
        // text can remain.
        if (_ofp is not null || warns.Count > 0)
            PlanWarn.Text = string.Join("  ", warns);

        // Start needs a route, OFP, a free and available aircraft, no running flight and a
        // connected sim; a charter also needs _charterOk.
        StartButton.IsEnabled = _route is not null && _ofp is not null && ac is not null
            && !ac.InUse && !ac.Unavailable
            && FlightSession.Active == null && connected
            && (_route?.IsCharter != true || _charterOk);

        VatsimButton.Visibility = _ofp?.VatsimPrefileUrl is not null
            ? Visibility.Visible : Visibility.Collapsed;

        if (_ofp is not null && _route is not null && FlightSession.Active == null)
        {
            ReadyText.Visibility = Visibility.Visible;
            ReadyText.Text = connected
                ? $"Ready - {SimManager.Current!.DisplayName} found. Press 3 · Start flight when you're at the gate."
                : "OFP loaded - waiting for your simulator (MSFS / P3D with FSUIPC, or X-Plane)...";
            ReadyText.Foreground = (Brush)FindResource(connected ? "Good" : "InkDim");
        }
        else ReadyText.Visibility = Visibility.Collapsed;
    }

    // --- starting and watching a flight -------------------------------------

    private async void StartFlight_Click(object s, RoutedEventArgs e)
    {
        if (_route is null || _ofp is null) return;
        if (FlightSession.Active is not null)
        {
            MessageBox.Show(this, "You already have a flight in progress.", "SelvoDor ACARS");
            return;
        }
        if (SimManager.Current?.Connected != true)
        {
            MessageBox.Show(this, "No simulator found. Start MSFS/P3D with FSUIPC, or X-Plane, and load your aircraft at the gate.",
                "SelvoDor ACARS", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var data = SimManager.Current.Last;
        // Starting airborne is allowed but needs the pilot's explicit Yes; any other answer
        // aborts.
        if (data is not null && !data.OnGround &&
            MessageBox.Show(this, "Your aircraft is in the air. Flights should start at the gate - start anyway? (It will be flagged.)",
                "SelvoDor ACARS", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // A pilot who left the sim on after the last flight would otherwise start
        // their next one from where they last parked.
        if (_ofp.OriginLat is { } oLat && _ofp.OriginLon is { } oLon &&
            data is not null && FlightTracker.DistNm(data.Lat, data.Lon, oLat, oLon) > 5 &&
            MessageBox.Show(this, $"You don't seem to be at {_route.Dep} in the sim. Start anyway?",
                "SelvoDor ACARS", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Disabled during the start call to stop a double start; CheckPlan in finally sets it back
        // from the real state.
        StartButton.IsEnabled = false;
        try
        {
            await FlightSession.StartAsync(_route, AircraftBox.SelectedItem as AircraftInfo, _ofp);
            ThemeForFlight(FlightSession.Active);
            ShowView(FlightView);
        }
        catch (ApiException ex) when (ex.Status == 426)
        {
            MessageBox.Show(this, ex.Message, "Update needed");
            var (_, verb) = await Updater.CheckAsync(force: true);
            UpdateText.Text = verb;
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Couldn't start the flight", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { CheckPlan(); }
    }

    private void UpdateFlightView()
    {
        // Local helper: formats a time as UTC HH:mm with a Z suffix, or "-" when there is none.
        string T(DateTime? x) => FlightReport.Utc(x) is { } utc ? utc.ToString("HH:mm") + "Z" : "-";
        var flight = FlightSession.Active;
        NoFlightPanel.Visibility = flight is null ? Visibility.Visible : Visibility.Collapsed;
        FlightPanel.Visibility = flight is null ? Visibility.Collapsed : Visibility.Visible;
        if (flight is null) return;

        var snap = flight.Tracker.S;
        // Falls back to the sim's latest data when the tracker has no sample yet.
        var data = flight.Tracker.Last ?? SimManager.Current?.Last;
        FCallsign.Text = flight.Route.Callsign;
        var flightLogo = AirlineLogos.Get(flight.Route.Airline);
        FLogo.Source = flightLogo;
        FLogoChip.Visibility = flightLogo is null ? Visibility.Collapsed : Visibility.Visible;
        FRoute.Text = $"{flight.Route.Dep} → {flight.Route.Arr}";
        FPhase.Text = FlightTracker.PhaseName(snap.Phase);
        FAircraft.Text = $"{flight.Aircraft?.Registration} {flight.Aircraft?.TypeCode}  ·  {data?.AircraftTitle}  ·  flight #{flight.FlightId}";
        VAlt.Text = data is null ? "-" : $"{data.AltFt:#,0} ft";
        VGs.Text = data is null ? "-" : $"{data.GsKt:0} kt";
        VVs.Text = data is null ? "-" : $"{data.VsFpm:+#,0;-#,0;0} fpm";
        VFuel.Text = data is null ? "-" : $"{data.FuelKg:#,0} kg";
        VDist.Text = $"{snap.DistanceNm:0} nm";
        VOff.Text = T(snap.BlockOff);
        VTo.Text = T(snap.Takeoff);
        VLdg.Text = T(snap.Landing);
        VRate.Text = snap.LandingRateFpm is { } lr
            ? $"{lr:0} fpm" + (snap.Bounces > 0 ? $" ({snap.Bounces} bounce{(snap.Bounces > 1 ? "s" : "")})" : "")
            : "-";
        VOn.Text = T(snap.BlockOn);
        var events = flight.Tracker.EventsSnapshot();
        // The lists are rebuilt only when their counts change, so they aren't reset on every
        // refresh. Events are shown newest first.
        if (EventsList.Items.Count != events.Count)
            EventsList.ItemsSource = events.AsEnumerable().Reverse()
                .Select(x => $"{FlightReport.Utc(x.T):HH:mm:ss}Z   {x.Text}").ToList();
        var flags = flight.Tracker.FlagsSnapshot();
        if (FlagsList.Items.Count != flags.Count) FlagsList.ItemsSource = flags;
        FileButton.IsEnabled = flight.Tracker.ReadyToFile && !_filing;
        FileHint.Text = flight.Tracker.AutoFileHint ?? "Your flight ends itself once you're parked at your destination with the beacon off, or press End flight.";
        UpdateBoardingBar();
        UpdateCrewBar();
    }

    private void UpdateBoardingBar()
    {
        var audio = CabinAudio.Current;
        var s = audio?.Status;
        var pre = audio?.PreBoarding == true;
        var board = audio?.BoardingInProgress == true;
        BoardingBar.Visibility = s is null ? Visibility.Collapsed : Visibility.Visible;
        if (s is null) return;
        BoardingText.Text = s;
        BoardPauseButton.Visibility = pre ? Visibility.Visible : Visibility.Collapsed;
        // audio can't be null here, since s was non-null above.
        BoardPauseButton.Content = audio!.PreBoardingPaused ? "Resume boarding timer" : "Pause boarding timer";
        BoardNowButton.Visibility = pre ? Visibility.Visible : Visibility.Collapsed;
        BoardFinishButton.Visibility = board ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BoardPause_Click(object s, RoutedEventArgs e)
    {
        if (CabinAudio.Current is not { } audio) return;
        // Toggles the pause; the action shared afterwards reads the new state, so it reports what
        // just happened.
        audio.SetBoardingTimerPaused(!audio.PreBoardingPaused);
        ShareAction(audio.PreBoardingPaused ? "board_pause" : "board_resume");
        UpdateBoardingBar();
    }
    private void BoardNow_Click(object s, RoutedEventArgs e)
    {
        CabinAudio.Current?.BoardNow();
        ShareAction("board_now");
        UpdateBoardingBar();
    }
    private void BoardFinish_Click(object s, RoutedEventArgs e)
    {
        CabinAudio.Current?.FinishBoardingNow();
        ShareAction("board_finish");
        UpdateBoardingBar();
    }

    private void CheckAutoFile()
    {
        var f = FlightSession.Active;
        // Called repeatedly; _autoFileRetryAt spaces out retries after a failed file (1 min
        // offline, 5 min on other errors) so a parked aircraft doesn't re-file on every tick.
        if (f is null || _filing || DateTime.UtcNow < _autoFileRetryAt || !f.Tracker.AutoFileReady) return;
        Log.Info($"Flight {f.FlightId}: parked at {f.Tracker.S.ArrivalIcao} and shut down " +
            $"({(f.Tracker.S.BeaconSeen ? "beacon off" : "engines off, no beacon reported")}) - ending the flight");
        // Fire-and-forget: FilePirep handles its own errors and resets _filing in finally.
        _ = FilePirep(auto: true);
    }

    private async void FilePirep_Click(object s, RoutedEventArgs e) => await FilePirep(auto: false);

    private async Task FilePirep(bool auto, bool force = false)
    {
        var f = FlightSession.Active;
        // _filing guards against the button and the auto-file check both filing the same flight at
        // once.
        if (f is null || _filing) return;
        _filing = true;
        FileButton.IsEnabled = false;
        // Only tell the cabin we're at the gate when the tracker says the flight can be filed, not
        // on a forced or early file.
        if (f.Tracker.ReadyToFile) CabinAudio.Current?.AtGateNow();
        try
        {
            var result = await f.FileAsync(force);
            // The pilot's current airport becomes where the tracker saw them land, falling back to
            // the planned arrival if no arrival was recorded.
            if (_pilot is not null) _pilot.CurrentAirport = f.Tracker.S.ArrivalIcao ?? f.Route.Arr;
            FilterDep.Text = _pilot?.CurrentAirport ?? "";

            SetMenuEnabled(true);
            ShowSummary(f, result);
        }
        catch (ApiException ex) when (ex.IsOffline)
        {
            // Nothing's wrong with the flight - keep it and file when we're back online.
            _autoFileRetryAt = DateTime.UtcNow.AddMinutes(1);
            // An automatic file stays silent while offline; only a file the pilot pressed shows
            // the message.
            if (!auto)
                MessageBox.Show(this, ex.Message + "\n\nYour flight is saved - it will be filed as soon as you're back online.",
                    "Not filed yet", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            _autoFileRetryAt = DateTime.UtcNow.AddMinutes(5);
            MessageBox.Show(this, ex.Message, "Couldn't file the PIREP", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _filing = false; UpdateFlightView(); }
    }

    private async void CancelFlight_Click(object s, RoutedEventArgs e) => await CancelActive(ask: true);

    private void Passengers_Click(object s, RoutedEventArgs e)
    {
        // Only for a flight the server has given an id above zero.
        if (FlightSession.Active is not { FlightId: > 0 } flight) return;

        new PaxWindow(this, flight.FlightId, $"{flight.Route?.FlightNumber ?? flight.Route?.Callsign}  {flight.Route?.Dep} → {flight.Route?.Arr}").Show();
    }

    // Cancel the running flight and reset everything, back to routes (or the welcome).
    private async Task CancelActive(bool ask)
    {
        var f = FlightSession.Active;
        if (f is null) return;
        var msg = f.IsCrew ? $"Leave {f.Captain}'s flight {f.Route.Callsign}? It carries on for them, but you won't be credited for it."
            : f.HasCrew ? $"Cancel flight {f.Route.Callsign}? Nothing will be filed - for you or the rest of the crew."
            : $"Cancel flight {f.Route.Callsign}? Nothing will be filed.";
        if (ask && MessageBox.Show(this, msg, "SelvoDor ACARS", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // CancelAsync files nothing. If offline or unauthorised (401), the flight is dropped
        // locally instead.
        try { await f.CancelAsync(); }                  // nothing gets filed
        catch (ApiException ex) when (ex.IsOffline || ex.Status == 401) { f.Discard(); }  // server may still hold it; best effort
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "SelvoDor ACARS"); }
        UpdateFlightView();
        CheckPlan();
        // If they're signed in, go back to routes.
        if (FlightSession.Active is null && Api.SignedIn) { SetMenuEnabled(true); BackToRoutes(); }
    }

    // Back to the route list, themed for the current (or last) airline.
    private void BackToRoutes()
    {
        if (_group is null) { ShowWelcome(); return; }
        AirlineThemes.Apply(_group);
        ShowView(RoutesView);
        LoadRoutes();
    }

    // --- flight summary --------------------------------------------------------

    private static string Hm(double? minutes)
    {
        // Null or negative minutes show "-". Example: 125.4 rounds to 125, shown as "2h 05m".
        if (minutes is null or < 0) return "-";
        int m = (int)Math.Round(minutes.Value);
        return $"{m / 60}h {m % 60:00}m";
    }
    /// <summary>
    /// Sign goes before the symbol with invariant digits, e.g. -1234.5 becomes "-€1,234.50".
    /// </summary>
    private static string Eur(double v) => (v < 0 ? "-" : "") + "€" + Math.Abs(v).ToString("#,0.00", CultureInfo.InvariantCulture);

    // A friendlier word for how the landing felt, alongside the raw fpm figure.
    private static string LandingWord(double? fpm) => fpm is double f
        ? (Math.Abs(f) < 100 ? "Butter" : Math.Abs(f) < 240 ? "Smooth" : Math.Abs(f) < 400 ? "Firm" : Math.Abs(f) < 600 ? "Hard" : "Very hard")
        : "";

    // One value in a card on the summary screen.
    private Border StatTile(string label, string value, string? sub = null)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = label, Style = (Style)FindResource("Label") });
        stack.Children.Add(new TextBlock { Text = value, FontSize = 22, FontWeight = FontWeights.SemiBold });
        if (!string.IsNullOrEmpty(sub))
            stack.Children.Add(new TextBlock { Text = sub, Style = (Style)FindResource("Dim"), Margin = new Thickness(0, 2, 0, 0) });
        var card = new Border { Style = (Style)FindResource("Card"), Child = stack };
        card.Margin = new Thickness(0, 0, 10, 10);
        return card;
    }

    private void ShowSummary(FlightSession f, JsonNode? fileResult)
    {
        _summaryFor = f.FlightId;
        ThemeForFlight(f);            // the summary takes the flight's airline, like the route list
        SummaryPanel.Children.Clear();
        var r = FlightReport.FromSession(f);

        _moneyHost = RenderReport(SummaryPanel, r, "Flight complete");
        // Placeholder that RenderMoney is expected to replace once the server's figures come back.
        _moneyHost!.Children.Add(new TextBlock { Text = "Working out this flight's revenue and costs...", Style = (Style)FindResource("Dim"), FontSize = 13 });

        // The server's note - surface it, but not "Accepted."
        string? note = fileResult?["note"]?.GetValue<string>();
        if (!string.IsNullOrEmpty(note) && note != "Accepted.")
            SummaryPanel.Children.Add(new TextBlock { Text = note, Style = (Style)FindResource("Dim"), FontSize = 13, Margin = new Thickness(0, 0, 0, 12) });

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 10) };
        var done = new Button { Content = "Done", Style = (Style)FindResource("GoldButton") };
        done.Click += (_, _) => BackToRoutes();
        var pdf = new Button { Content = "Save as PDF" };
        // The id is copied so the PDF button keeps this flight even if the session changes later.
        int id = f.FlightId;
        pdf.Click += async (_, _) => await SaveFlightPdf(id, pdf);
        var again = new Button { Content = "Change airline" };
        again.Click += (_, _) => ShowWelcome();
        actions.Children.Add(done);
        actions.Children.Add(pdf);
        actions.Children.Add(again);
        SummaryPanel.Children.Add(actions);

        _historyLoaded = false;   // the history list is now out of date
        ShowView(SummaryView);
        // Fire-and-forget; LoadSummaryMoney handles its own errors and stops once this summary is
        // left.
        _ = LoadSummaryMoney(f.FlightId);
    }

    // The money figures are worked out on the server after payout; poll briefly.
    private async Task LoadSummaryMoney(int flightId)
    {
        JsonNode? summary = null;
        // Polls at most 20 times, 3 s apart, so about a minute at most; stops early once "payout"
        // is anything but "pending". If every attempt throws a transient error, summary stays null
        // and RenderMoney gets null.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                summary = await Api.FlightSummaryAsync(flightId);
                if (summary?["payout"]?.GetValue<string>() != "pending") break;
            }
            catch (ApiException ex) when (ex.Status == 404) { summary = null; break; }
            catch (ApiException) { /* transient - retry */ }
            // _summaryFor changes when another summary is shown, so an older poll stops here
            // instead of drawing money into the wrong screen.
            if (_summaryFor != flightId) return;     // they've moved on
            await Task.Delay(3000);
        }
        // Checked again after the loop because the last delay or request may have finished after
        // the pilot left this summary.
        if (_summaryFor != flightId || _moneyHost is null) return;
        RenderMoney(_moneyHost, summary);
    }
}
