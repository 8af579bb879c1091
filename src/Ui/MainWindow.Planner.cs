/*
 * The route screen's load entry, its SimBrief flight planner and the live flight panel. Pax and
 * cargo entries are filled, limited and clamped against the selected aircraft, the booking and the
 * route's airline. The planner is an embedded WebView2 page kept to SimBrief and its sign-in
 * services. After planning, a timer and page-load events poll SimBrief for a new OFP on the
 * pending route. A matching OFP goes into `_ofp`, and `CheckPlan` then decides whether Start can
 * be pressed. `UpdateFlightView` redraws the active session's panel from its tracker snapshots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Sim;
using Res = WelneRix.Ui.Theme;

namespace WelneRix.Ui;

public partial class MainWindow : Window
{
    private void CargoUnit_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skipped while the unit list is being filled, so filling the list can't convert the cargo
        // figure or rewrite settings.
        if (_loadingUnits) return;
        // Converts the figure already typed into the new unit, only when a previous unit was
        // deselected. CargoUnits already holds the new unit: switching to lb turns 1000 kg into
        // 1000 / 0.45359237 = 2204.6, shown as 2205. Switching back gives 2205 × 0.45359237 =
        // 1000.2, shown as 1000. Text with a decimal point fails the Integer parse and is left as
        // typed.
        if (double.TryParse(CargoBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var old)
            && e.RemovedItems.Count > 0)
            CargoBox.Text = Math.Round(CargoUnits == "lb" ? old / 0.45359237 : old * 0.45359237)
                .ToString(CultureInfo.InvariantCulture);
        Settings.Current.CargoUnits = CargoUnits;
        Settings.Current.Save();
        UpdateLoadLabels();
    }

    /// <summary>
    /// Routes of airline "NVO" carry no cargo; this hides the cargo entry and forces cargo to zero
    /// in ChosenLoad.
    /// </summary>
    private bool NoCargo => _route?.Airline == "NVO";

    // ---- loading --------------------------------------------------------

    private void UpdateLoadLabels()
    {
        CargoPanel.Visibility = NoCargo ? Visibility.Collapsed : Visibility.Visible;
        if (NoCargo) CargoBox.Text = "";
        RandomLoadButton.Visibility = _route?.Airline == "NVO"
            ? Visibility.Collapsed : Visibility.Visible;
        var ac = AircraftBox.SelectedItem as AircraftInfo;
        // Freighter aircraft and the airlines "SHC" and "EFC" carry no passengers, so the pax box
        // is disabled and set to 0.
        bool freighter = ac?.IsFreighter == true || _route?.Airline is "SHC" or "EFC";
        PaxBox.IsEnabled = !freighter;
        if (freighter) PaxBox.Text = "0";
        // With a booking, the pax count is fixed to the booked figure and made read-only.
        // Freighters are exempt because they stay at 0.
        bool lock_ = _booking != null && !freighter;
        PaxBox.IsReadOnly = lock_;
        if (lock_) PaxBox.Text = _booking!.Pax.ToString(CultureInfo.InvariantCulture);
        PaxLabel.Text = freighter ? "PASSENGERS (freighter)"
                      : lock_     ? $"PASSENGERS (booked, {_booking!.Seats} seats)"
                      : ac?.MaxPax is > 0 and int m ? $"PASSENGERS (max {m})" : "PASSENGERS";

        // The limit is shown in the chosen cargo unit; with no known positive freight limit the
        // label stays plain.
        CargoLabel.Text = ac?.MaxFreightKg is > 0 and double f
            ? $"CARGO (max {KgToUnits(f):#,0} {CargoUnits})" : "CARGO";
    }

    private void RandomLoad_Click(object sender, RoutedEventArgs e)
    {
        var ac = AircraftBox.SelectedItem as AircraftInfo;
        if (ac == null) return;
        // Pax follows the same order of precedence as ChosenLoad: freighter 0, then booked pax,
        // then a random share of the seats. Aircraft with no positive MaxPax keep whatever was
        // typed.
        if (ac.IsFreighter) PaxBox.Text = "0";
        else if (_booking != null) PaxBox.Text = _booking.Pax.ToString(CultureInfo.InvariantCulture);
        else if (ac.MaxPax is > 0 and int maxP)
            PaxBox.Text = ((int)Math.Round(maxP * F(0.72, 0.97))).ToString(CultureInfo.InvariantCulture);

        if (ac.MaxFreightKg is > 0 and double maxC && !NoCargo)
        {
            // Freighters get 55–95% of the freight limit and passenger aircraft 10–35%. The value
            // is in kg until converted for display.
            double kg = maxC * (ac.IsFreighter ? F(0.55, 0.95) : F(0.10, 0.35));
            CargoBox.Text = (Math.Round(KgToUnits(kg) / 10) * 10)
                .ToString(CultureInfo.InvariantCulture);       // round to a tidy 10
        }

        // Uniform value in [lo, hi) from the shared LoadRng.
        double F(double lo, double hi) => lo + LoadRng.NextDouble() * (hi - lo);
    }

    /// <summary>What will actually be loaded (booked pax override, freighters none),
    /// after clamping to the aircraft's operating limits.</summary>
    private (int? Pax, double? Cargo) ChosenLoad()
    {
        var ac = AircraftBox.SelectedItem as AircraftInfo;
        int? pax = int.TryParse(PaxBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : null;
        double? cargo = double.TryParse(CargoBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var c) ? c : null;

        // This repeats UpdateLoadLabels' rules on the parsed values, so the result holds even if
        // the boxes were edited around the UI state.
        if (ac?.IsFreighter == true || _route?.Airline is "SHC" or "EFC") pax = 0;
        else if (_booking != null) pax = _booking.Pax;      // booked loads are exact, not randomised
        if (NoCargo) cargo = 0;

        // Over-limit entries are clamped and written back to the box so the user sees the figure
        // that was actually used. Empty or unparsable text stays null and is not clamped.
        if (pax is int wanted && ac?.MaxPax is > 0 and int maxPax && wanted > maxPax)
        { pax = maxPax; PaxBox.Text = maxPax.ToString(CultureInfo.InvariantCulture); }
        // Cargo is compared in display units against the converted kg limit and floored. For
        // example, a 5000 kg limit shown in lb is 11023.1, clamped to 11023.
        if (cargo is double want && ac?.MaxFreightKg is > 0 and double maxC && want > KgToUnits(maxC))
        { cargo = Math.Floor(KgToUnits(maxC)); CargoBox.Text = cargo.Value.ToString(CultureInfo.InvariantCulture); }

        return (pax, cargo);
    }

    // ---- flight planner -------------------------------------------------

    /// <summary>Radio callsign for this airline, null if unknown.</summary>
    private static string? RadioCallsign(string airline)
    {
        var theme = AirlineThemes.For(airline);
        // The theme's IsAll case yields null, so callers add no callsign remark.
        return theme.IsAll ? null : theme.RadioName;
    }

    /// <summary>One shared SimBrief session, kept in its own area away from the dispatch pages.</summary>
    private async Task<bool> EnsurePlannerAsync()
    {
        // The WebView2 environment is created once; later calls return straight away.
        if (_plannerReady) return true;
        try
        {
            // The browser profile lives in its own WebView2 folder under the app data directory.
            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                null, Path.Combine(Log.AppDataDir, "WebView2"));
            await Planner.EnsureCoreWebView2Async(env);

            var wv = Planner.CoreWebView2;
            wv.Settings.AreDevToolsEnabled = false;
            wv.Settings.IsStatusBarEnabled = false;
            // Pop-ups and navigations to hosts outside PlannerHost are blocked in the view and
            // opened externally instead.
            wv.NewWindowRequested += (_, a) => { if (!PlannerHost(a.Uri)) { a.Handled = true; OpenExternal(a.Uri); } };
            wv.NavigationStarting += (_, a) => { if (!PlannerHost(a.Uri)) { a.Cancel = true; OpenExternal(a.Uri); } };
            // Each finished page load while a plan is pending triggers a check 1.5 s later, so a
            // freshly generated OFP is picked up soon after SimBrief shows it.
            wv.NavigationCompleted += (_, _) => { if (_planRoute != null) _ = CheckPlannedOfp(1500); };
            _plannerReady = true;
            Planner.Visibility = Visibility.Visible;
            PlannerNote.Visibility = Visibility.Collapsed;
            return true;
        }
        catch (Exception ex)
        {
            // On any start-up failure the view is hidden, a note is shown and false is returned. A
            // missing WebView2 runtime gets its own wording.
            Planner.Visibility = Visibility.Collapsed;
            PlannerNote.Text = ex is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException
                ? "Flight planning in the app needs the Microsoft Edge WebView2 Runtime (free from Microsoft). SimBrief has opened in your browser instead."
                : "Flight planning couldn't start in the app, so SimBrief has opened in your browser instead.";
            PlannerNote.Visibility = Visibility.Visible;
            Log.Warn("Planner failed to start", ex);
            return false;
        }
    }

    /// <summary>Only SimBrief (and the small services it loads - login, captcha, sign-in pages).</summary>
    private static bool PlannerHost(string uri)
    {
        // Relative or unparsable URIs are treated as outside hosts.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return false;
        // about:, data: and blob: URIs are pages created inside the view itself, so they stay in
        // it.
        if (u.Scheme is "about" or "data" or "blob") return true;
        if (u.Scheme != "https") return false;
        var host = u.Host.ToLowerInvariant();
        return new[] { "simbrief.com", "navigraph.com", "google.com", "gstatic.com", "recaptcha.net",
                       "hcaptcha.com", "apple.com", "facebook.com", "microsoftonline.com", "live.com",
                       "discord.com", "cloudflare.com" }.Any(d => host == d || host.EndsWith("." + d));
    }

    private void PlanTimer_Tick(object? sender, EventArgs e)
    {
        // Polling ends once nothing is pending or 45 minutes have passed since planning began.
        if (_planRoute == null || (DateTime.UtcNow - _planSince).TotalMinutes > 45) { _planTimer.Stop(); return; }
        // After the first 10 minutes, polling continues only while the planner view is open.
        if (PlannerView.Visibility != Visibility.Visible && (DateTime.UtcNow - _planSince).TotalMinutes >= 10) return;
        _ = CheckPlannedOfp();
    }

    /// <summary>Fetch the latest SimBrief OFP and hand it to the route screen if it's a plan we just
    /// made; otherwise say what it is. Manual checks report what they find, automatic ones stay quiet.</summary>
    private async void PlannerLoad_Click(object sender, RoutedEventArgs e) => await CheckPlannedOfp(0, manual: true);

    private void PlannerBack_Click(object sender, RoutedEventArgs e) => ShowView(RoutesView);

    private void PlannerBrowser_Click(object sender, RoutedEventArgs e)
    {
        try { if (_planUrl != null) SimBrief.OpenInBrowser(_planUrl); }
        catch (Exception ex) { Log.Warn("Open SimBrief failed", ex); }
    }

    private void Vatsim_Click(object sender, RoutedEventArgs e)
    {
        var cs = RadioCallsign(_route?.Airline);
        OpenExternal(SimBrief.WithVatsimRemark(_ofp?.VatsimPrefileUrl,
            cs != null ? "Virtual airline callsign is " + cs : null));
    }

    private async Task CheckPlannedOfp(int delayMs = 0, bool manual = false)
    {
        // The pending route is captured before any await, so the later ReferenceEquals test can
        // tell whether it changed meanwhile.
        var route = _planRoute;
        // The `_planChecking` flag keeps timer ticks, page-load checks and the Load button from
        // running overlapping fetches. Only manual checks explain a missing Pilot ID.
        if (route == null || _planChecking || string.IsNullOrWhiteSpace(Settings.Current.SimBriefId))
        {
            if (manual && string.IsNullOrWhiteSpace(Settings.Current.SimBriefId))
                PlannerStatus.Text = "Add your SimBrief Pilot ID in Settings first.";
            return;
        }
        _planChecking = true;
        try
        {
            if (delayMs > 0) await Task.Delay(delayMs);

            var ofp = await SimBrief.FetchLatestAsync(Settings.Current.SimBriefId, !manual);
            bool samePlan = string.Equals(ofp.Origin, route.Dep, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(ofp.Destination, route.Arr, StringComparison.OrdinalIgnoreCase);
            // Automatic checks accept only an OFP generated since planning began, and one without
            // a timestamp counts as DateTime.MinValue, so it never qualifies. Manual checks accept
            // any OFP for the same departure and arrival.
            bool done = samePlan && (manual || (ofp.GeneratedAt ?? DateTime.MinValue) >= _planSince);
            if (!done)
            {
                if (manual) PlannerStatus.Text = samePlan
                    ? "That's an older OFP - press Generate Flight in SimBrief first."
                    : $"Your latest SimBrief OFP is {ofp.Origin} → {ofp.Destination}, not {route.Dep} → {route.Arr}.";
                return;
            }

            // Only if we're still waiting on this exact route.
            if (!ReferenceEquals(_route, route) || FlightSession.Active != null) { _planRoute = null; return; }

            Log.Info($"OFP for {route.Callsign} picked up from the planner: {ofp.Origin}-{ofp.Destination} {ofp.AircraftIcao}");
            _ofp = ofp;
            _planRoute = null;
            _planTimer.Stop();
            OfpText.Text = "OFP: " + ofp.Summary;
            PlanWarn.Text = "";
            PlannerStatus.Text = "OFP loaded - taking you back to the route...";
            // Re-evaluates the Start button and warnings against the new OFP.
            CheckPlan();
            await Task.Delay(1200);
            // The short pause lets the status message be read. The view switches back only if the
            // user is still on the planner.
            if (PlannerView.Visibility == Visibility.Visible) ShowView(RoutesView);
        }
        catch (Exception ex)
        {
            // Automatic checks fail silently and are retried by the next tick or page load.
            if (manual) PlannerStatus.Text = ex.Message;
        }
        finally { _planChecking = false; }
    }

    /// <summary>Pull the latest OFP straight from SimBrief for this route - no credentials needed.</summary>
    private async void LoadOfp_Click(object sender, RoutedEventArgs e)
    {
        if (_route == null) return;
        if (string.IsNullOrWhiteSpace(Settings.Current.SimBriefId))
        {
            MessageBox.Show(this, "Add your SimBrief Pilot ID in Settings first.", "SelvoDor ACARS");
            NavSettings_Click(sender, e);
            return;
        }
        LoadOfpButton.IsEnabled = false;
        PlanWarn.Text = "";
        OfpText.Text = "Fetching your latest OFP from SimBrief...";
        try
        {
            var ofp = await SimBrief.FetchLatestAsync(Settings.Current.SimBriefId, false);
            // An OFP for different airports is rejected and clears any earlier OFP, so Start can't
            // be enabled with it.
            if (!string.Equals(ofp.Origin, _route.Dep, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(ofp.Destination, _route.Arr, StringComparison.OrdinalIgnoreCase))
            {
                _ofp = null;
                OfpText.Text = "";
                PlanWarn.Text = $"Your latest SimBrief OFP is {ofp.Origin} → {ofp.Destination}, not {_route.Dep} → {_route.Arr}. " +
                                "Press Plan in SimBrief, generate it, then Load OFP again.";
                return;
            }
            _ofp = ofp;
            OfpText.Text = "OFP: " + ofp.Summary;
        }
        catch (Exception ex)
        {
            OfpText.Text = "";
            PlanWarn.Text = ex.Message;
        }
        finally
        {
            LoadOfpButton.IsEnabled = true;
            // Runs on every path, including the mismatch return and failures, so the button state
            // and warnings always reflect the current `_ofp`.
            CheckPlan();
        }
    }

    private void CheckPlan()
    {
        var ac = AircraftBox.SelectedItem as AircraftInfo;
        var problems = new List<string>();
        // Whether the aircraft is in use by the AI or by another pilot is reported as a single
        // message, with the AI case taking precedence.
        if (ac?.InUseByAi == true)
            problems.Add($"An AI crew is flying {ac.Registration} right now - press Cancel AI flight to take it, or pick another aircraft.");
        else if (ac?.InUse == true)
            problems.Add($"{ac.Registration} is being flown by another pilot right now.");

        if (ac?.Grounded == true) problems.Add($"{ac.Registration} is grounded by a defect until the airline sends it to maintenance - pick another aircraft.");
        else if (ac?.InMaintenance == true) problems.Add($"{ac.Registration} is in maintenance{(DateTime.TryParse(ac.TechUntil, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var mt) ? $" until {mt:HH:mm}Z" : "")} - pick another aircraft.");

        // The tech log is hidden while the aircraft is in maintenance and is shown red when the
        // aircraft is grounded.
        if (ac?.Defects is { Count: > 0 } defects && !ac.InMaintenance)
        {
            TechText.Visibility = Visibility.Visible;
            TechText.Foreground = Res.Brush(ac.Grounded ? "Bad" : "InkDim");
            TechText.Text = "TECH LOG  " + string.Join("   ·   ", ac.Defects.Select(d => d.Text));
        }
        else TechText.Visibility = Visibility.Collapsed;
        CancelAiButton.Visibility = ac?.InUseByAi == true && FlightSession.Active == null
            ? Visibility.Visible : Visibility.Collapsed;
        if (ac != null)
        {
            // An aircraft type mismatch is flagged only when the OFP states a type.
            if (_ofp?.AircraftIcao != null && !string.Equals(_ofp.AircraftIcao, ac.TypeCode, StringComparison.OrdinalIgnoreCase))
                problems.Add($"The OFP is for a {_ofp.AircraftIcao} but {ac.Registration} is a {ac.TypeCode}.");
        }

        bool simOk = SimManager.Current?.Connected == true;
        // The charter message appears only once an OFP is loaded, but Start is blocked by
        // `_charterOk` either way.
        if ((_route?.IsCharter ?? false) && !_charterOk && _ofp != null)
            problems.Add("This aircraft can't fly the charter - pick another.");
        // A pax mismatch counts only when an OFP is loaded and the aircraft isn't a freighter.
        // With no booking, the outcome rests on Booking.OfpMatches.
        bool okPax = _ofp == null || ac?.IsFreighter == true || Booking.OfpMatches(_ofp.Pax, _booking);
        if (!okPax)
            problems.Add($"Your OFP has {(_ofp!.Pax.HasValue ? _ofp.Pax.Value.ToString(CultureInfo.InvariantCulture) : "no")} passengers, but " +
                         $"{_booking!.Pax} are booked. Press 1 · Go to flight planning and generate the flight again - ACARS fills in {_booking.Pax} for you.");
        // PlanWarn is left alone when there is no OFP and no problem, so a message set by
        // LoadOfp_Click, such as a route mismatch, stays visible.
        if (_ofp != null || problems.Count > 0)
            PlanWarn.Text = string.Join("  ", problems);
        // Start needs a route, an OFP, a free and available aircraft, no active session, a
        // connected sim and matching pax. Charters additionally need `_charterOk`.
        StartButton.IsEnabled = _route != null && _ofp != null && ac != null && !ac.InUse && !ac.Unavailable
                                && FlightSession.Active == null && simOk && okPax && (!_route.IsCharter || _charterOk);
        VatsimButton.Visibility = _ofp?.VatsimPrefileUrl != null
            ? Visibility.Visible : Visibility.Collapsed;

        if (_ofp != null && _route != null && FlightSession.Active == null)
        {
            ReadyText.Visibility = Visibility.Visible;
            ReadyText.Text = simOk
                ? $"Ready - {SimManager.Current!.DisplayName} found. Press 3 · Start flight when you're at the gate."
                : "OFP loaded - waiting for your simulator (MSFS / P3D with FSUIPC, or X-Plane)...";
            ReadyText.Foreground = Res.Brush(simOk ? "Good" : "InkDim");
        }
        else ReadyText.Visibility = Visibility.Collapsed;
    }

    /// <summary>Ask before switching to another callsign than the one on the booking.</summary>
    private string? AskNewCallsign(string? suggested)
    {
        // With no alternative callsign there is nothing to offer, so the user is told and null is
        // returned.
        if (string.IsNullOrEmpty(suggested))
        {
            MessageBox.Show(this, "Someone is already using the callsign used on this route, and there's no " +
                "free one to switch to. Try again shortly.", "Callsign in use", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        var r = MessageBox.Show(this,
            "Someone is already using the callsign used on this route. Your callsign will now be " +
            suggested + ".\n\nUse it in your aircraft, on the network and for Hoppie too.",
            "Callsign in use", MessageBoxButton.OKCancel, MessageBoxImage.Information);
        // Null means the user declined and the callsign must not change.
        return r == MessageBoxResult.OK ? suggested : null;
    }

    private void UpdateFlightView()
    {
        var session = FlightSession.Active;
        NoFlightPanel.Visibility = session == null ? Visibility.Visible : Visibility.Collapsed;
        FlightPanel.Visibility = session == null ? Visibility.Collapsed : Visibility.Visible;
        // Without a session only the placeholder panel is shown, and nothing else is read.
        if (session == null) return;

        var t = session.Tracker.S;
        // Uses the tracker's latest sample, falling back to the simulator's own last sample before
        // the tracker has one.
        var sim = session.Tracker.Last ?? SimManager.Current?.Last;
        // Times are shown as HH:mmZ, or "-" when FlightReport.Utc gives no value.
        string T(DateTime? x) => FlightReport.Utc(x) is DateTime u ? u.ToString("HH:mm") + "Z" : "-";

        FCallsign.Text = session.Route.Callsign;
        FLogo.Source = AirlineLogos.Get(session.Route.Airline);
        FLogoChip.Visibility = FLogo.Source != null ? Visibility.Visible : Visibility.Collapsed;
        FRoute.Text = session.Route.Dep + " → " + session.Route.Arr;
        FPhase.Text = FlightTracker.PhaseName(t.Phase)?.ToUpperInvariant() ?? "";
        // A null stand hides the chip; an empty stand means no specific stand was assigned.
        FStand.Text = session.Stand == null ? ""
            : session.Stand == "" ? session.Route.Arr + " ANY FREE STAND"
            : session.Route.Arr + " STAND " + session.Stand.ToUpperInvariant();
        FStandChip.Visibility = session.Stand == null ? Visibility.Collapsed : Visibility.Visible;
        FAircraft.Text = $"{session.Aircraft?.Registration} {session.Aircraft?.TypeCode}  ·  {sim?.AircraftTitle}  ·  flight #{session.FlightId}";
        FOnBehalf.Text = string.IsNullOrEmpty(session.Route.OnBehalf)
            ? "" : "Operating on behalf of " + session.Route.OnBehalf + "  ·  " + session.Route.FlightNumber;
        FOnBehalf.Visibility = string.IsNullOrEmpty(session.Route.OnBehalf)
            ? Visibility.Collapsed : Visibility.Visible;

        VAlt.Text = sim != null ? $"{sim.AltFt:#,0} ft" : "-";
        VGs.Text = sim != null ? $"{sim.GsKt:0} kt" : "-";
        // The sign is always shown except at zero: 1500 shows "+1,500", -700 shows "-700" and 0
        // shows "0".
        VVs.Text = sim != null ? $"{sim.VsFpm:+#,0;-#,0;0} fpm" : "-";
        VFuel.Text = sim != null ? $"{sim.FuelKg:#,0} kg" : "-";
        VDist.Text = $"{t.DistanceNm:0} nm";
        VOff.Text = T(t.BlockOff);
        VTo.Text = T(t.Takeoff);
        VLdg.Text = T(t.Landing);
        // For example, -180 fpm with two bounces shows "-180 fpm (2 bounces)", and with one bounce
        // "bounce" has no "s".
        VRate.Text = t.LandingRateFpm is { } r
            ? $"{r:0} fpm" + (t.Bounces > 0 ? $" ({t.Bounces} bounce{(t.Bounces > 1 ? "s" : "")})" : "")
            : "-";
        VOn.Text = T(t.BlockOn);

        var events = session.Tracker.EventsSnapshot();
        // The list is rebuilt, newest first, only when the event count changes, which avoids
        // resetting it on every refresh.
        if (EventsList.Items.Count != events.Count)
            EventsList.ItemsSource = events.AsEnumerable().Reverse()
                .Select(x => $"{FlightReport.Utc(x.T):HH:mm:ss}Z   {x.Text}").ToList();

        var flags = session.Tracker.FlagsSnapshot();
        if (FlagsList.Items.Count != flags.Count) FlagsList.ItemsSource = flags;

        // Filing stays disabled while a filing is already in progress.
        FileButton.IsEnabled = session.Tracker.ReadyToFile && !_filing;
        FileHint.Text = session.Tracker.AutoFileHint
                        ?? "Your flight ends itself once you're parked at your destination with the beacon off, or press End flight.";
        UpdateBoardingBar();
        UpdateCrewBar();
    }
}
