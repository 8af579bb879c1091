/*
 * Drives the route planning side of the main window. Picking a route fills the plan panel, fetches
 * that route's aircraft and preselects one, while the charter bar picks a charter airline and
 * departure airport. The load boxes hold passengers and cargo in kg or lb, and are converted,
 * randomised and capped against the selected aircraft. SimBrief planning builds a dispatch URL and
 * opens it in an embedded WebView2 that is held to a host allow-list, then looks for a matching
 * OFP: on each finished page load, on a slow timer, or on request. The shared fields _route,
 * _planRoute, _planSince, _ofp and _planChecking tie these steps together, and _planRoute must be
 * set before any check can accept an OFP.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using WelneRix.Core;
using WelneRix.Flight;

namespace WelneRix.Ui;

public partial class MainWindow
{
    // ----- plan panel -----

    private async Task ShowPlan(RouteInfo? picked)
    {
        // Every call clears the loaded OFP, the warnings and the Start button first, so an OFP for
        // one route never carries over to a different pick.
        _route = picked;
        _charterOk = true;
        ShowRouteOnMap(_route);
        _ofp = null;
        OfpText.Text = "";
        PlanWarn.Text = "";
        StartButton.IsEnabled = false;

        if (_route is null)
        {
            PlanPanel.Visibility = Visibility.Collapsed;
            return;
        }

        PlanPanel.Visibility = Visibility.Visible;
        PaxBox.Text = "";
        CargoBox.Text = "";
        PlanTitle.Text = CharterTitle(_route);
        PlanTypes.Text = string.IsNullOrEmpty(_route.Types) ? "-" : _route.Types;
        AircraftBox.ItemsSource = null;

        try
        {
            // The route is captured before awaiting, so if another route is picked while the
            // request runs, the reference check drops the stale aircraft list.
            var route = _route;
            var aircraft = route.IsCharter
                ? await Api.CharterAircraftAsync(route.Airline, route.Dep)
                : await Api.RouteAircraftAsync(route.Id);
            if (!ReferenceEquals(_route, route))
                return;

            // The fallback goes on past the comment below: an aircraft not in use even if
            // unavailable, then simply the first one. For example, with [A in use, B unavailable]
            // B is selected, and the selection is null only for an empty list.
            AircraftBox.ItemsSource = aircraft;
            // Prefer a free aircraft at the departure, then any free one.
            AircraftBox.SelectedItem =
                aircraft.FirstOrDefault(a => a.AtDeparture && !a.InUse && !a.Unavailable)
                ?? aircraft.FirstOrDefault(a => !a.InUse && !a.Unavailable)
                ?? aircraft.FirstOrDefault(a => !a.InUse) ?? aircraft.FirstOrDefault();
            // An empty list leaves SelectedItem null, so the warning is the only hint the pilot
            // gets.
            if (aircraft.Count == 0)
                PlanWarn.Text = route.IsCharter
                    ? "No aircraft in this airline's charter fleets."
                    : "No aircraft on this route's fleets.";
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught here, and the aircraft box stays empty with the message
            // shown.
            PlanWarn.Text = ex.Message;
        }
    }

    /// <summary>
    /// Charter titles add a Charter prefix and the distance, while scheduled routes show only
    /// callsign and airports.
    /// </summary>
    private static string CharterTitle(RouteInfo r) => r.IsCharter
        ? $"Charter  ·  {r.Callsign}  ·  {r.Dep} {r.DepName} → {r.Arr} {r.ArrName}  ·  {r.Distance}"
        : $"{r.Callsign}  ·  {r.Dep} {r.DepName} → {r.Arr} {r.ArrName}";

    /// <summary>
    /// Labels and the plan check refresh on every selection, and the charter check is awaited only
    /// for charter routes with an aircraft selected.
    /// </summary>
    private async void AircraftBox_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateLoadLabels();
        CheckPlan();
        if (_route?.IsCharter == true && AircraftBox.SelectedItem is AircraftInfo ac)
            await CheckCharter(ac);
    }

    // ----- charters -----

    private async Task LoadCharters()
    {
        try
        {
            var all = await Api.ChartersAsync();
            // With a specific airline group chosen, only charters whose airline code is in that
            // group are kept; no group or the all-airlines group keeps the full list.
            _charters = _group != null && !_group.IsAll
                ? all.Where(c => _group.Codes.Contains(c.Airline)).ToList()
                : all;
        }
        catch (Exception ex)
        {
            // Any failure leaves an empty list, which hides the charter toggle below instead of
            // leaving stale charters.
            _charters = new();
            Log.Warn("Couldn't load charters", ex);
        }
        CharterToggle.Visibility = _charters.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_charters.Count == 0)
            CharterBar.Visibility = Visibility.Collapsed;
    }

    private void CharterToggle_Click(object sender, RoutedEventArgs e)
    {
        // The button toggles the bar, and only opening it rebinds and refreshes the lists.
        if (CharterBar.Visibility == Visibility.Visible)
        {
            CharterBar.Visibility = Visibility.Collapsed;
            return;
        }

        CharterBar.Visibility = Visibility.Visible;
        // The current airline is read before the items source is replaced, so the same airline
        // code can be reselected in the refreshed list.
        var keep = CharterAirlineBox.SelectedItem as CharterAirline;
        CharterAirlineBox.ItemsSource = _charters;
        CharterAirlineBox.SelectedItem = _charters.FirstOrDefault(c => c.Airline == keep?.Airline) ?? _charters.FirstOrDefault();
        // The fee shown is the selected airline's fee.
        var fee = (CharterAirlineBox.SelectedItem as CharterAirline)?.FeeEur ?? 0;
        CharterInfo.Text = "Pick where you leave from, type any airport in range and press Plan charter. " +
                           $"The flight earns like any other; the airline pays a EUR {fee:N0} charter fee once it's accepted.";
    }

    private void CharterAirline_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var ch = CharterAirlineBox.SelectedItem as CharterAirline;
        // The departure list follows the chosen airline and prefers the pilot's current airport,
        // falling back to the first airport.
        CharterDepBox.ItemsSource = ch?.Airports;
        CharterDepBox.SelectedItem = ch?.Airports?.FirstOrDefault(a => a.Icao == _pilot?.CurrentAirport)
                                     ?? ch?.Airports?.FirstOrDefault();
    }

    private void CharterArr_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in the arrival box acts exactly like the Plan charter button.
        if (e.Key == System.Windows.Input.Key.Enter)
            CharterPlan_Click(sender, e);
    }

    // ----- load entry: kg or lb, independent of the planning portal's own units -----

    /// <summary>"lb" or "kg" - what the Cargo box is in.</summary>
    private string CargoUnits =>
        CargoUnitBox.SelectedItem as string == "lb" ? "lb" : "kg";

    /// <summary>Cargo arrives as kg; shown and typed in the chosen unit.</summary>
    private double KgToUnits(double kg) =>
        CargoUnits == "lb" ? kg / 0.45359237 : kg;

    /// <summary>
    /// Only digit characters are accepted while typing, which keeps signs and decimal separators
    /// out of the load boxes.
    /// </summary>
    private void Digits_PreviewTextInput(object sender,
        System.Windows.Input.TextCompositionEventArgs e) =>
        e.Handled = !e.Text.All(char.IsDigit);

    /// <summary>Convert the typed value instead of just relabelling it.</summary>
    private void CargoUnit_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // While units are being loaded, a change is neither converted nor saved.
        if (_loadingUnits)
            return;
        // CargoUnits already gives the new unit, so switching to lb divides kg by 0.45359237
        // (kilograms per pound) and switching back multiplies. For example, 1000 kg becomes 2205
        // lb, and 2205 lb becomes 1000 kg again after rounding.
        if (double.TryParse(CargoBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var typed)
            && e.RemovedItems.Count > 0)   // ignore the programmatic select during load
        {
            var converted = CargoUnits == "lb" ? typed / 0.45359237 : typed * 0.45359237;
            CargoBox.Text = Math.Round(converted).ToString(CultureInfo.InvariantCulture);
        }
        // The unit is saved on every change that gets past the loading guard.
        Settings.Current.CargoUnits = CargoUnits;
        Settings.Current.Save();
        UpdateLoadLabels();
    }

    /// <summary>Passenger and cargo labels show the selected aircraft's limits;
    /// freighters and the SHC/EFC airlines carry no passengers.</summary>
    private void UpdateLoadLabels()
    {
        var ac = AircraftBox.SelectedItem as AircraftInfo;
        // A freighter or an SHC/EFC route forces zero passengers and locks the box, the same rule
        // that ChosenLoad applies.
        var forceFreighter = ac?.IsFreighter == true || _route?.Airline is "SHC" or "EFC";
        PaxBox.IsEnabled = !forceFreighter;
        if (forceFreighter)
            PaxBox.Text = "0";
        PaxLabel.Text = forceFreighter
            ? "PASSENGERS (freighter)"
            : ac?.MaxPax is { } pax and > 0 ? $"PASSENGERS (max {pax})" : "PASSENGERS";
        // The hold limit comes in kg and is shown in the chosen unit, for example 20000 kg shows
        // as 44,092 lb.
        CargoLabel.Text = ac?.MaxFreightKg is { } freight and > 0
            ? $"CARGO (max {KgToUnits(freight):#,0} {CargoUnits})"
            : "CARGO";
    }

    /// <summary>A random load - pax 72-97% of the cabin, cargo 10-35% of the hold
    /// (55-95% on freighters), rounded to tens in the chosen unit.</summary>
    private void RandomLoad_Click(object sender, RoutedEventArgs e)
    {
        if (AircraftBox.SelectedItem is not AircraftInfo ac)
            return;
        if (ac.IsFreighter)
            PaxBox.Text = "0";
        else if (ac.MaxPax is { } cabin and > 0)
            PaxBox.Text = ((int)Math.Round(cabin * F(0.72, 0.97)))
                .ToString(CultureInfo.InvariantCulture);
        // Cargo is rounded to tens after conversion. A 20000 kg hold at factor 0.2 gives 4000 kg,
        // or 8818.5 lb, which becomes 8820 lb.
        if (ac.MaxFreightKg is { } hold and > 0)
            CargoBox.Text = (Math.Round(KgToUnits(hold * (ac.IsFreighter ? F(0.55, 0.95) : F(0.1, 0.35))) / 10) * 10)
                .ToString(CultureInfo.InvariantCulture);

        // F returns a uniform value from lo up to hi.
        double F(double lo, double hi) => lo + LoadRng.NextDouble() * (hi - lo);
    }

    /// <summary>The load typed in the boxes, capped at the aircraft's limits.
    /// Blank or unparseable boxes give null.</summary>
    private (int? Pax, double? Cargo) ChosenLoad()
    {
        var ac = AircraftBox.SelectedItem as AircraftInfo;
        // Only plain integers parse, and anything else becomes null and is passed on as no load.
        int? pax = int.TryParse(PaxBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p)
            ? p : null;
        double? cargo = double.TryParse(CargoBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var c)
            ? c : null;
        if (ac?.IsFreighter == true || _route?.Airline is "SHC" or "EFC")
            pax = 0;
        // A capped value is written back to its box, so the pilot sees the figure that is actually
        // used.
        if (pax is > 0 && ac?.MaxPax is { } paxMax and > 0 && pax.Value > paxMax)
        {
            pax = paxMax;
            PaxBox.Text = paxMax.ToString(CultureInfo.InvariantCulture);
        }
        // Cargo is compared in the chosen unit and floored, so the capped value stays within the
        // limit, for example 44092.45 lb becomes 44092.
        if (cargo is > 0 && ac?.MaxFreightKg is { } freightMax and > 0
            && cargo.Value > KgToUnits(freightMax))
        {
            cargo = Math.Floor(KgToUnits(freightMax));
            CargoBox.Text = cargo.Value.ToString(CultureInfo.InvariantCulture);
        }
        return (pax, cargo);
    }

    private static string? RadioCallsign(string? airline)
    {
        // The airline group's radio name; none for the all-airlines group.
        var group = AirlineThemes.For(airline);
        return group.IsAll ? null : group.RadioName;
    }

    private async void PlanSimBrief_Click(object sender, RoutedEventArgs e)
    {
        if (_route is not { } route)
            return;
        // The virtual-airline callsign rides along as a remark in the SimBrief form.
        var radio = RadioCallsign(route.Airline);
        var load = ChosenLoad();

        _planUrl = SimBrief.DispatchUrl(route, AircraftBox.SelectedItem as AircraftInfo,
            _pilot?.Name,
            radio != null ? "Virtual airline callsign is " + radio : null,
            load.Pax,
            load.Cargo,
            CargoUnits);
        _planRoute = route;
        // Setting the start a minute early lets an OFP stamped up to a minute before the click
        // still count as fresh in the automatic checks.
        _planSince = DateTime.UtcNow.AddMinutes(-1);
        PlannerTitle.Text = $"Flight planning  ·  {route.Callsign}  ·  {route.Dep} → {route.Arr}";
        PlannerStatus.Text = string.IsNullOrWhiteSpace(Settings.Current.SimBriefId)
            ? "Add your SimBrief Pilot ID in Settings so ACARS can pick up the OFP by itself."
            : "Pick your aircraft profile in SimBrief and press Generate Flight - ACARS picks up the OFP by itself.";
        ShowView(PlannerView);

        // When the in-app planner cannot start, the pilot is sent to the system browser and no
        // polling starts.
        if (!await EnsurePlannerAsync())
        {
            // No in-app browser available - fall back to the real browser.
            try { SimBrief.OpenInBrowser(_planUrl); } catch { }
            return;
        }

        Planner.CoreWebView2.Navigate(_planUrl);
        // Removing the handler before adding it keeps a single Tick subscription, however many
        // times planning is started.
        if (!_planTimer.IsEnabled)
        {
            _planTimer.Tick -= PlanTimer_Tick;
            _planTimer.Tick += PlanTimer_Tick;
            _planTimer.Start();
        }
    }

    /// <summary>Brings up the in-app WebView2 planner on first use. SimBrief sits behind
    /// Cloudflare, a Google sign-in and an hCaptcha, all of which have to work in here.</summary>
    private async Task<bool> EnsurePlannerAsync()
    {
        if (_plannerReady)
            return true;
        try
        {
            // The WebView2 user data folder sits under the app's data directory, so the planner's
            // cookies and sign-ins persist between runs.
            var env = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Log.AppDataDir, "WebView2"));
            await Planner.EnsureCoreWebView2Async(env);
            var core = Planner.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // A Google sign-in can try to open a popup window.
            core.NewWindowRequested += (_, a) =>
            {
                // Popups to allowed hosts go on to WebView2's default handling, and all others
                // open externally instead.
                if (!PlannerHost(a.Uri))
                {
                    a.Handled = true;
                    OpenExternal(a.Uri);
                }
            };
            // Anything that isn't planning/sign-in/captcha goes to the real browser.
            core.NavigationStarting += (_, a) =>
            {
                if (!PlannerHost(a.Uri))
                {
                    a.Cancel = true;
                    OpenExternal(a.Uri);
                }
            };
            // Look for the new OFP whenever the planner finishes loading a page.
            core.NavigationCompleted += async (_, _) =>
            {
                // After each page load, the check waits 1.5 s, and only while a plan is pending.
                if (_planRoute != null)
                    await CheckPlannedOfp(1500);
            };
            _plannerReady = true;
            Planner.Visibility = Visibility.Visible;
            // The "planner didn't load" banner belongs to the failure path only.
            PlannerNote.Visibility = Visibility.Collapsed;
            return true;
        }
        catch (Exception ex)
        {
            // The failure path hides the browser and explains why SimBrief opened outside the app.
            Planner.Visibility = Visibility.Collapsed;
            PlannerNote.Text = ex is WebView2RuntimeNotFoundException
                ? "Flight planning in the app needs the Microsoft Edge WebView2 Runtime (free from Microsoft). SimBrief has opened in your browser instead."
                : "Flight planning couldn't start in the app, so SimBrief has opened in your browser instead.";
            PlannerNote.Visibility = Visibility.Visible;
            Log.Warn("Planner failed to start", ex);
            return false;
        }
    }

    private static bool PlannerHost(string? uri)
    {
        // Unparseable or relative URIs count as outside the planner, so both handlers send them to
        // OpenExternal.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u))
            return false;
        // Internal schemes used by the pages themselves stay in the planner.
        if (u.Scheme is "about" or "data" or "blob")
            return true;
        if (u.Scheme != "https")
            return false;
        var host = u.Host.ToLowerInvariant();
        // A host matches only exactly or as a subdomain after a dot, so a host such as
        // xsimbrief.com does not match simbrief.com.
        return new[] { "simbrief.com", "navigraph.com", "google.com", "gstatic.com",
                       "recaptcha.net", "hcaptcha.com", "apple.com", "facebook.com",
                       "microsoftonline.com", "live.com", "discord.com", "cloudflare.com" }
            .Any(d => host == d || host.EndsWith("." + d));
    }

    /// <summary>Slow background poll while the planning panel is open.</summary>
    private async void PlanTimer_Tick(object? sender, EventArgs e)
    {
        // The timer stops once planning is cleared or after 45 minutes, and it checks only while
        // the planner is visible or within the first 10 minutes. For example, at minute 20 with
        // the routes view showing, a tick does nothing.
        if (_planRoute == null || (DateTime.UtcNow - _planSince).TotalMinutes > 45)
            _planTimer.Stop();
        else if (PlannerView.Visibility == Visibility.Visible || (DateTime.UtcNow - _planSince).TotalMinutes < 10)
            await CheckPlannedOfp();
    }

    private async void PlannerLoad_Click(object sender, RoutedEventArgs e) =>
        await CheckPlannedOfp(manual: true);

    private void PlannerBack_Click(object sender, RoutedEventArgs e) => ShowView(RoutesView);

    private void PlannerBrowser_Click(object sender, RoutedEventArgs e)
    {
        try { if (_planUrl != null) SimBrief.OpenInBrowser(_planUrl); } catch (Exception ex) { Log.Warn("Open SimBrief failed", ex); }
    }

    private void Vatsim_Click(object sender, RoutedEventArgs e)
    {
        // Prefile on VATSIM with the virtual-airline callsign as a remark.
        var radio = RadioCallsign(_route?.Airline);
        OpenExternal(SimBrief.WithVatsimRemark(_ofp?.VatsimPrefileUrl,
            radio != null ? "Virtual airline callsign is " + radio : null));
    }

    /// <summary>Picks up the pilot's latest SimBrief OFP for the route being planned.
    /// A manual load takes any OFP for the route; the automatic checks want one
    /// generated since planning started.</summary>
    private async Task CheckPlannedOfp(int delayMs = 0, bool manual = false)
    {
        var route = _planRoute;
        // _planChecking keeps the timer, page-load and manual checks from overlapping, and a
        // manual load only reports a missing Pilot ID.
        if (route == null || _planChecking || string.IsNullOrWhiteSpace(Settings.Current.SimBriefId))
        {
            if (manual && string.IsNullOrWhiteSpace(Settings.Current.SimBriefId))
                PlannerStatus.Text = "Add your SimBrief Pilot ID in Settings first.";
            return;
        }
        _planChecking = true;
        try
        {
            // SimBrief needs a moment after its result page appears before the
            // latest OFP reflects it.
            if (delayMs > 0)
                await Task.Delay(delayMs);
            var ofp = await SimBrief.FetchLatestAsync(Settings.Current.SimBriefId, !manual);
            var routeOk = string.Equals(ofp.Origin, route.Dep, StringComparison.OrdinalIgnoreCase)
                          && string.Equals(ofp.Destination, route.Arr, StringComparison.OrdinalIgnoreCase);
            // A missing GeneratedAt counts as MinValue, so automatic checks never accept such an
            // OFP, while manual loads do.
            var fresh = manual || (ofp.GeneratedAt ?? DateTime.MinValue) >= _planSince;
            if (!routeOk || !fresh)
            {
                if (manual)
                    PlannerStatus.Text = routeOk
                        ? "That's an older OFP - press Generate Flight in SimBrief first."
                        : $"Your latest SimBrief OFP is {ofp.Origin} → {ofp.Destination}, not {route.Dep} → {route.Arr}.";
                return;
            }

            // If another route is now picked or a flight is running, the plan is dropped, which
            // also stops the timer on its next tick.
            if (!ReferenceEquals(_route, route) || FlightSession.Active != null)
            {
                _planRoute = null;
                return;
            }
            Log.Info($"OFP for {route.Callsign} picked up from the planner: {ofp.Origin}-{ofp.Destination} {ofp.AircraftIcao}");
            _ofp = ofp;
            _planRoute = null;
            // Success ends planning: the pending route is cleared, polling stops and CheckPlan
            // re-evaluates the panel.
            _planTimer.Stop();
            OfpText.Text = "OFP: " + ofp.Summary;
            PlanWarn.Text = "";
            PlannerStatus.Text = "OFP loaded - taking you back to the route...";
            CheckPlan();
            // After a short pause the view switches back, but only if the pilot is still on the
            // planner.
            await Task.Delay(1200);
            if (PlannerView.Visibility == Visibility.Visible)
                ShowView(RoutesView);
        }
        catch (Exception ex)
        {
            // Errors from automatic checks are silent, and only manual loads show them.
            if (manual)
                PlannerStatus.Text = ex.Message;
        }
        finally
        {
            _planChecking = false;
        }
    }

    private async void LoadOfp_Click(object sender, RoutedEventArgs e)
    {
        if (_route == null) return;
        if (string.IsNullOrWhiteSpace(Settings.Current.SimBriefId))
        {
            System.Windows.MessageBox.Show(this, "Add your SimBrief Pilot ID in Settings first.", "SelvoDor ACARS");
            NavSettings_Click(sender, e);
            return;
        }

        LoadOfpButton.IsEnabled = false;
        PlanWarn.Text = "";
        OfpText.Text = "Fetching your latest OFP from SimBrief...";
        try
        {
            // This load matches only origin and destination and has no freshness test, so any
            // older OFP for the route is accepted.
            var ofp = await SimBrief.FetchLatestAsync(Settings.Current.SimBriefId, false);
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
            // On every outcome the button comes back and CheckPlan re-runs with the new _ofp,
            // which may be null.
            LoadOfpButton.IsEnabled = true;
            CheckPlan();
        }
    }
}
