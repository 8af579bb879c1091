/*
 * Drives the end of a flight in the main window: the boarding bar and its buttons, automatic or
 * manual PIREP filing, cancelling or leaving a flight, and the post-flight summary. Filing shares
 * two fields with CheckAutoFile: _filing blocks overlapping attempts, and _autoFileRetryAt delays
 * the next automatic attempt by one minute when offline or five minutes after any other failure. A
 * successful filing opens the summary, which records its flight id in _summaryFor and starts
 * LoadSummaryMoney. That poll drops its result if a different summary is showing by then. Small
 * static formatters turn minutes, euros and landing rates into display text.
 */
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
using WelneRix.Sim;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace WelneRix.Ui;

public partial class MainWindow : Window
{
    /// <summary>
    /// Hides the whole bar when there is no cabin audio or it reports no status. Pause and
    /// board-now appear only while the pre-boarding timer runs, and finish appears only while
    /// boarding is in progress.
    /// </summary>
    private void UpdateBoardingBar()
    {
        var cab = CabinAudio.Current;
        var status = cab?.Status;
        var timerRunning = cab?.PreBoarding == true;
        var boardingRunning = cab?.BoardingInProgress == true;
        BoardingBar.Visibility = status is null ? Visibility.Collapsed : Visibility.Visible;
        if (status is null) return;
        BoardingText.Text = status;
        BoardPauseButton.Visibility = timerRunning ? Visibility.Visible : Visibility.Collapsed;
        // cab cannot be null here, because a null cab would have given a null status and returned
        // above.
        BoardPauseButton.Content = cab!.PreBoardingPaused ? "Resume boarding timer" : "Pause boarding timer";
        BoardNowButton.Visibility = timerRunning ? Visibility.Visible : Visibility.Collapsed;
        BoardFinishButton.Visibility = boardingRunning ? Visibility.Visible : Visibility.Collapsed;
        BoardFinishButton.Content = cab!.CargoLoading ? "Finish loading now" : "Finish boarding now";
    }

    private void BoardPause_Click(object sender, RoutedEventArgs e)
    {
        var cab = CabinAudio.Current;
        if (cab is null) return;
        // Toggles the pause, so the shared action reads the new state: a timer that was running
        // becomes paused and sends "board_pause".
        cab.SetBoardingTimerPaused(!cab.PreBoardingPaused);
        ShareAction(cab.PreBoardingPaused ? "board_pause" : "board_resume");
        UpdateBoardingBar();
    }

    private void BoardNow_Click(object sender, RoutedEventArgs e)
    {
        // The action is still shared and the bar refreshed when there is no cabin audio.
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
        // Skips when there is no flight, a filing is already running, or a failed attempt's
        // back-off has not expired.
        if (session is null || _filing || DateTime.UtcNow < _autoFileRetryAt) return;
        if (!session.Tracker.AutoFileReady) return;
        Log.Info($"Flight {session.FlightId}: parked at {session.Tracker.S.ArrivalIcao} and shut down " +
            $"({(session.Tracker.S.BeaconSeen ? "beacon off" : "engines off, no beacon reported")}) - ending the flight");
        // Not awaited; FilePirep handles its own exceptions and clears _filing itself.
        _ = FilePirep(auto: true);
    }

    private async void FilePirep_Click(object sender, RoutedEventArgs e) => await FilePirep();

    /// <summary>
    /// auto only silences the offline dialog, and force is passed through to the session's filing
    /// call.
    /// </summary>
    private async Task FilePirep(bool auto = false, bool force = false)
    {
        var session = FlightSession.Active;
        if (session is null || _filing) return;
        // Set before the first await so a click or auto-file tick arriving meanwhile returns at
        // the check above; the finally block clears it.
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
            // The departure filter follows the pilot's new airport, and is blanked when there is
            // no pilot.
            FilterDep.Text = _pilot?.CurrentAirport ?? "";
            SetMenuEnabled(true);
            ShowSummary(session, result);
        }
        catch (ApiException ex) when (ex.IsOffline)
        {
            // Keep the flight and retry - don't wait for the next aircraft reading.
            _autoFileRetryAt = DateTime.UtcNow.AddMinutes(1);
            // Automatic filings stay silent while offline; CheckAutoFile tries again once the
            // one-minute back-off passes.
            if (!auto)
                MessageBox.Show(this, ex.Message + "\n\nYour flight is saved - it will be filed as soon as you're back online.",
                    "Not filed yet", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            // Hold off a while so a rejected or failed filing loop doesn't hammer the API.
            _autoFileRetryAt = DateTime.UtcNow.AddMinutes(5);
            // Unlike the offline case, this dialog also appears for automatic filings.
            MessageBox.Show(this, ex.Message, "Couldn't file the PIREP", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _filing = false; UpdateFlightView(); }
    }

    private async void CancelFlight_Click(object sender, RoutedEventArgs e) => await CancelActive(ask: true);

    private void Passengers_Click(object sender, RoutedEventArgs e)
    {
        var session = FlightSession.Active;
        // Only opens for a flight with a positive id.
        if (session is null || session.FlightId <= 0) return;
        // The window title uses the flight number, or the callsign when there is none.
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
        // With ask false the flight is cancelled without confirmation.
        if (ask && MessageBox.Show(this, prompt, "SelvoDor ACARS", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // When offline or answered with 401, the session is discarded locally so it stops being
        // active; any other error leaves it active and shows the message.
        try { await session.CancelAsync(); }
        catch (ApiException ex) when (ex.IsOffline || ex.Status == 401) { session.Discard(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "SelvoDor ACARS"); }
        UpdateFlightView(); CheckPlan();
        // Returns to the route list only if no flight is active any more and the pilot is still
        // signed in.
        if (FlightSession.Active is null && Api.SignedIn) { SetMenuEnabled(true); BackToRoutes(); }
    }

    private void BackToRoutes()
    {
        // With no airline group selected there are no routes to show, so the welcome view opens.
        if (_group is null) { ShowWelcome(); return; }
        AirlineThemes.Apply(_group);
        ShowView(RoutesView); LoadRoutes();
    }

    private static string Hm(double? minutes)
    {
        // Null or negative minutes give "-". Example: 125.6 rounds to 126, giving "2h 06m".
        if (minutes is not { } m || m < 0) return "-";
        var total = (int)Math.Round(m);
        return $"{total / 60}h {total % 60:00}m";
    }

    /// <summary>
    /// Uses the invariant culture, so -1234.5 always becomes "-€1,234.50" whatever the system
    /// locale.
    /// </summary>
    private static string Eur(double v) =>
        (v < 0 ? "-" : "") + "€" + Math.Abs(v).ToString("#,0.00", CultureInfo.InvariantCulture);

    private static string LandingWord(double? fpm)
    {
        if (fpm is not { } rate) return "";
        // Uses the absolute rate, so -250 and 250 both give "Firm". A value exactly on a boundary
        // falls into the next band: 100 is "Smooth".
        return Math.Abs(rate) switch
        {
            < 100 => "Butter",
            < 240 => "Smooth",
            < 400 => "Firm",
            < 600 => "Hard",
            _ => "Very hard",
        };
    }

    /// <summary>
    /// Builds a card with a label, a large value and an optional dimmer sub-line, with a right and
    /// bottom margin for laying cards side by side.
    /// </summary>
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
        // LoadSummaryMoney compares this id to decide whether its result still belongs on screen.
        _summaryFor = s.FlightId;
        ThemeForFlight(s);
        SummaryPanel.Children.Clear();
        // RenderReport returns the panel for the money section; it holds a placeholder until the
        // poll replaces it.
        _moneyHost = RenderReport(SummaryPanel, FlightReport.FromSession(s), "Flight complete");
        _moneyHost.Children.Add(new TextBlock { Text = "Working out this flight's revenue and costs...", Style = (Style)FindResource("Dim"), FontSize = 13 });

        var note = fileResult?["note"]?.GetValue<string>();
        // The plain "Accepted." note is not shown; any other non-empty note is.
        if (!string.IsNullOrEmpty(note) && note != "Accepted.")
            SummaryPanel.Children.Add(new TextBlock { Text = note, Style = (Style)FindResource("Dim"), FontSize = 13, Margin = new Thickness(0, 0, 0, 12) });

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 10) };
        var done = new Button { Content = "Done", Style = (Style)FindResource("GoldButton") };
        done.Click += (_, _) => BackToRoutes();
        var pdf = new Button { Content = "Save as PDF" };
        // Copied into a local so the PDF button always saves this flight, whatever the session
        // holds later.
        var id = s.FlightId;
        pdf.Click += async (_, _) => await SaveFlightPdf(id, pdf);
        var other = new Button { Content = "Change airline" };
        other.Click += (_, _) => ShowWelcome();
        actions.Children.Add(done); actions.Children.Add(pdf); actions.Children.Add(other);
        SummaryPanel.Children.Add(actions);

        _historyLoaded = false;
        ShowView(SummaryView);
        // Not awaited, so the summary appears at once and the figures arrive later.
        _ = LoadSummaryMoney(s.FlightId);
    }

    /// <summary>Polls for the revenue/cost breakdown - it's queued after filing and can take
    /// a beat. Fills in the held placeholder.</summary>
    private async Task LoadSummaryMoney(int flightId)
    {
        JsonNode? summary = null;
        // Tries at most 20 times, 3 seconds apart, so about a minute in all.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                summary = await Api.FlightSummaryAsync(flightId);
                // Stops on any payout other than "pending", including a missing one.
                if (summary?["payout"]?.GetValue<string>() != "pending") break; // got it (or nothing owed)
            }
            catch (ApiException ex) when (ex.Status == 404) { summary = null; break; }
            catch (ApiException) { }
            // Checked before waiting so a pilot who has left this summary doesn't keep the poll
            // running.
            if (_summaryFor != flightId) return; // the pilot moved on
            await Task.Delay(3000);
        }
        // If every attempt came back pending, the last pending summary is rendered.
        if (_summaryFor != flightId || _moneyHost is null) return;
        RenderMoney(_moneyHost, summary);
    }
}
