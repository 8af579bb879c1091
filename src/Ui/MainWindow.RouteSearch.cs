/*
 * Runs the signed-in side of the main window's route search. It shows the pilot, loads and filters
 * scheduled routes, and turns a picked route, wet lease or charter into a plan with an aircraft
 * and a booking. Grid rows, wet-lease picks and charters typed into their bars all end up as a
 * RouteInfo passed to ShowPlan. ShowPlan fetches the fleet and preselects an aircraft. The
 * aircraft change handler then checks a charter's position or retitles a wet lease, and loads the
 * booking. After each server await, the code compares the current _route, and the selected
 * aircraft, with the ones the call started with, so a late reply for an earlier pick is dropped.
 * _loadingAirlines keeps the airline combo's change handler quiet while code rebuilds the list.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Sim;
using MessageBox = System.Windows.MessageBox;
using Res = WelneRix.Ui.Theme;

namespace WelneRix.Ui;

public partial class MainWindow : Window
{
    /// <summary>The welcome video's own page: plain HTML5, started as soon as it's loaded, and
    /// muted if the browser won't autoplay it with sound. When the video ends, is skipped or fails,
    /// the page tells C# (intro-done) to move on.</summary>
    private string IntroHtml() => "<!doctype html><html><head><meta charset=\"utf-8\"><style>\n" +
        "html,body{margin:0;height:100%;background:#000;overflow:hidden;font-family:'Segoe UI',sans-serif;color:#fff}\n" +
        "video{position:absolute;inset:0;width:100%;height:100%;object-fit:contain;background:#000}\n" +
        "#bar{position:absolute;right:18px;bottom:16px;display:flex;align-items:center;gap:14px;background:rgba(11,13,16,.85);\n" +
        " border:1px solid #232830;border-radius:0;padding:9px 12px 9px 14px}\n" +
        "#vol{display:flex;align-items:center;gap:8px;font-size:13px;color:#8a939e}\n" +
        "#vol svg{width:20px;height:20px;cursor:pointer;fill:#fff}\n" +
        "input[type=range]{width:120px;accent-color:#4fd1e0;cursor:pointer}\n" +
        "#skip{background:#4fd1e0;color:#0b0d10;border:0;border-radius:0;padding:8px 16px;font:600 13px 'Segoe UI',sans-serif;cursor:pointer}\n" +
        "#skip:hover{filter:brightness(.92)}\n" +
        "#hint{position:absolute;left:50%;bottom:22px;transform:translateX(-50%);background:rgba(11,13,16,.85);border:1px solid #232830;\n" +
        " border-radius:0;padding:8px 14px;font-size:13px;display:none;cursor:pointer}\n" +
        "#load{position:absolute;inset:0;display:flex;align-items:center;justify-content:center;color:#8a939e;font-size:14px}\n" +
        "</style></head><body>\n" +
        "<div id=\"load\">Loading the welcome video...</div>\n" +
        "<video id=\"v\" playsinline preload=\"auto\" src=\"" + Core.Api.BaseUrl + "media/acars_welcome.mp4\"></video>\n" +
        "<div id=\"hint\">Click for sound</div>\n" +
        "<div id=\"bar\"><div id=\"vol\"><svg id=\"mute\" viewBox=\"0 0 24 24\"><path id=\"ic\" d=\"M3 9v6h4l5 5V4L7 9H3zm13.5 3A4.5 4.5 0 0 0 14 8v8a4.5 4.5 0 0 0 2.5-4z\"/></svg>\n" +
        "<input id=\"r\" type=\"range\" min=\"0\" max=\"1\" step=\"0.01\" value=\"" + Core.Settings.Current.IntroVolume.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "\" aria-label=\"Volume\"></div><button id=\"skip\">Skip Video</button></div>\n" +
        "<script>\n" +
        "const v=document.getElementById('v'),r=document.getElementById('r'),hint=document.getElementById('hint');\n" +
        "const post=m=>{try{window.chrome.webview.postMessage(m)}catch(e){}};\n" +
        "let done=false;const finish=how=>{if(done)return;done=true;try{v.pause()}catch(e){}post({type:'intro-done',how});};\n" +
        "v.volume=+r.value;\n" +
        "r.addEventListener('input',()=>{v.volume=+r.value;v.muted=false;hint.style.display='none';});\n" +
        "r.addEventListener('change',()=>post({type:'intro-volume',v:+r.value}));\n" +
        "document.getElementById('mute').addEventListener('click',()=>{v.muted=!v.muted;hint.style.display='none';});\n" +
        "hint.addEventListener('click',()=>{v.muted=false;hint.style.display='none';});\n" +
        "document.getElementById('skip').addEventListener('click',()=>finish('skipped'));\n" +
        "v.addEventListener('playing',()=>document.getElementById('load').style.display='none');\n" +
        "v.addEventListener('ended',()=>finish('watched'));\n" +
        "v.addEventListener('error',()=>{document.getElementById('load').textContent=\"The welcome video couldn't load.\";setTimeout(()=>finish('failed'),2500);});\n" +
        "v.play().catch(()=>{v.muted=true;hint.style.display='block';v.play().catch(()=>{});});\n" +
        "</script></body></html>";

    /// <summary>
    /// Restores the signed-in screen. It fills the pilot line, enables the menu, refreshes the
    /// badge and calls LoadDndAsync without awaiting it, builds the airline tiles, then picks a
    /// view. An active flight wins over a remembered group, and a group wins over the welcome view.
    /// </summary>
    private async System.Threading.Tasks.Task ShowSignedIn()
    {
        PilotText.Text = _pilot!.Name + "  ·  " + _pilot.Username;
        SetMenuEnabled(true);
        UpdateInboxBadge();
        LoadDndAsync();
        BuildAirlineTiles();
        // FROM is seeded from the pilot's current airport only when it is empty, so a departure
        // the user already typed is kept when this screen is shown again.
        if (string.IsNullOrEmpty(FilterDep.Text)) FilterDep.Text = _pilot.CurrentAirport ?? "";
        if (FlightSession.Active is not null) { ThemeForFlight(FlightSession.Active); ShowView(FlightView); }
        else if (_group is not null) await PickGroup(_group);
        else ShowWelcome();
    }

    /// <summary>
    /// Sign-out is refused while a flight session is active. Otherwise the server logout is awaited
    /// first, then the stored token and every cached piece of pilot state is cleared, so nothing
    /// from this pilot shows after the next sign-in.
    /// </summary>
    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        if (FlightSession.Active is not null)
        {
            MessageBox.Show(this, "Finish or cancel your flight before signing out.", "SelvoDor ACARS");
            return;
        }
        await Core.Api.LogoutAsync();
        Settings.Current.SetToken(null);
        _pilot = null;
        _group = null;
        _logbook = null;
        _historyLoaded = false;
        // The default theme is reapplied so the login view does not keep the last airline's
        // colours.
        AirlineThemes.Apply(AirlineThemes.SelvoDor);
        PilotText.Text = "";
        SetMenuEnabled(false);
        UpdateInboxBadge();
        // Clearing the grid and collapsing the plan panel removes the previous pilot's routes and
        // plan from view.
        RoutesGrid.ItemsSource = null;
        PlanPanel.Visibility = Visibility.Collapsed;
        ShowView(LoginView);
    }

    /// <summary>
    /// Enter in a filter box runs the same search as the button. The task is discarded, but
    /// LoadRoutes catches ApiException itself and shows its message in RoutesInfo.
    /// </summary>
    private void Filter_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) _ = LoadRoutes(); }
    private void Search_Click(object sender, RoutedEventArgs e) => _ = LoadRoutes();

    /// <summary>
    /// Changes made while SyncAirlines rebuilds the list are ignored. A user pick is saved as
    /// LastAirline (empty when nothing is selected), and both the route list and the network
    /// reload.
    /// </summary>
    private void FilterAirline_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingAirlines) return;
        Settings.Current.LastAirline = FilterAirline.SelectedItem as string ?? "";
        Settings.Current.Save();
        _ = LoadRoutes();
        _ = LoadNetwork();
    }

    /// <summary>
    /// Does nothing unless signed in. The server gets the FROM text, the airline query and the
    /// search text. It returns the routes, the pilot's current airport and the airlines that serve
    /// FROM, and these update the airline list, the map's position marker, the grid, the spokes and
    /// the summary line.
    /// </summary>
    private async System.Threading.Tasks.Task LoadRoutes()
    {
        if (!Core.Api.SignedIn) return;
        RoutesInfo.Text = "Loading...";
        try
        {
            var (routes, currentAirport, airlines) = await Core.Api.RoutesAsync(FilterDep.Text, AirlineQuery(), FilterQ.Text);
            SyncAirlines(airlines);
            // A reported airport overwrites the pilot's stored one, so later defaults such as the
            // wet-lease and charter departure picks start from it.
            if (_pilot is not null && currentAirport is not null) _pilot.CurrentAirport = currentAirport;
            // The marker falls back to the stored airport when the server sends none. The value
            // goes through Js before it is placed inside the single-quoted script argument.
            MapRun($"setHere('{Js(currentAirport ?? _pilot?.CurrentAirport)}')", true);
            RoutesGrid.ItemsSource = routes;
            ShowSpokes(routes);
            // Worked cases: 2500 or more routes read "2500+ routes"; 12 routes with a current
            // airport of EGLL read "12 routes · you're at EGLL". An empty result with FROM filled
            // tells the user to clear FROM.
            RoutesInfo.Text = routes.Count > 0
                ? $"{routes.Count}{(routes.Count >= 2500 ? "+" : "")} routes" + (currentAirport != null ? $" · you're at {currentAirport}" : "")
                : string.IsNullOrEmpty(FilterDep.Text) ? "No routes found." : $"No routes from {FilterDep.Text} - clear FROM to see all.";
            // A stored departure note replaces the summary only when it was made for the same FROM
            // text, compared trimmed and case-insensitively. That replacement drops the "+" and
            // the current-airport part.
            if (_depNote is not null && routes.Count > 0 && string.Equals(FilterDep.Text.Trim(), _depNoteFor, StringComparison.OrdinalIgnoreCase))
                RoutesInfo.Text = $"{routes.Count} routes · {_depNote}";
        }
        catch (ApiException ex) { RoutesInfo.Text = ex.Message; }
    }

    /// <summary>The airline filter only offers the airlines that have a route leaving the chosen
    /// airport - switching FROM or AIRLINE switches the list with it. A Group is the same, just
    /// limited to its own airlines.</summary>
    private void SyncAirlines(List<string>? airlines)
    {
        // A missing or empty list leaves the combo as it is rather than emptying it.
        if (airlines is null || airlines.Count == 0) return;
        // Inside a group that is not "all", the list becomes the group's codes that the server
        // also returned, in the group's order. Group [A, B, C] with server [C, A] gives [A, C].
        if (_group is not null && !_group.IsAll) airlines = [.. _group.Codes.Where(airlines.Contains)];
        // If the group leaves no airline, the combo also keeps its current list.
        if (airlines.Count == 0) return;
        // Item 0 is always "All", so only the rest is compared, in order. An identical list skips
        // the rebuild, which keeps the selection and avoids a second route reload.
        if (FilterAirline.Items.Cast<object?>().Skip(1).Select(x => x as string).SequenceEqual(airlines)) return;
        var old = FilterAirline.SelectedItem as string;
        // Set for the whole rebuild so that Clear and the reselect below do not reach
        // FilterAirline_Changed, which would save settings and reload routes again.
        _loadingAirlines = true;
        FilterAirline.Items.Clear();
        FilterAirline.Items.Add("All");
        foreach (var a in airlines) FilterAirline.Items.Add(a);
        // The previous pick survives if it is still offered; otherwise the filter falls back to
        // "All".
        FilterAirline.SelectedItem = old is not null && (old == "All" || airlines.Contains(old)) ? old : "All";
        _loadingAirlines = false;
    }

    /// <summary>
    /// A cleared grid selection does not close a charter or wet-lease plan, because those plans
    /// clear the grid selection themselves. Any other pick, or a cleared one, goes to ShowPlan,
    /// which collapses the panel on null.
    /// </summary>
    private async void RoutesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var picked = RoutesGrid.SelectedItem as RouteInfo;
        if (picked is null && (_route?.IsCharter == true || _route?.IsWetLease == true)) return;
        await ShowPlan(picked);
    }

    private async System.Threading.Tasks.Task ShowPlan(RouteInfo? picked)
    {
        // Each new pick resets _charterOk, the OFP, the warning and the start button, so nothing
        // from the previous plan can enable a start.
        _route = picked; _charterOk = true;
        ShowRouteOnMap(_route);
        _ofp = null;
        OfpText.Text = "";
        PlanWarn.Text = "";
        StartButton.IsEnabled = false;
        if (_route is null) { PlanPanel.Visibility = Visibility.Collapsed; return; }
        PlanPanel.Visibility = Visibility.Visible;
        PaxBox.Text = "";
        CargoBox.Text = "";
        _booking = null;
        BookingText.Visibility = Visibility.Collapsed;

        PlanTitle.Text = CharterTitle(_route);
        PlanTypes.Text = string.IsNullOrEmpty(_route.Types) ? "-" : _route.Types;
        // The old fleet is removed before the await, so the previous route's aircraft can't be
        // chosen while the new list loads.
        AircraftBox.ItemsSource = null;
        try
        {
            // The route is captured locally. If the user picks another route during the fleet
            // request, the reference check below drops this reply instead of showing the wrong
            // fleet.
            var route = _route;
            var fleet = route.IsWetLease
                ? await Core.Api.WetLeaseAircraftAsync(WetLeaseCodes(), route.WetLeaseRouteId)
                : route.IsCharter
                    ? await Core.Api.CharterAircraftAsync(route.Airline, route.Dep)
                    : await Core.Api.RouteAircraftAsync(route.Id);
            if (!ReferenceEquals(_route, route)) return;
            AircraftBox.ItemsSource = fleet;
            // Default aircraft in order of preference: at the departure, not in use and available;
            // then not in use and available; then just not in use; then the first one. An empty
            // fleet leaves nothing selected.
            AircraftBox.SelectedItem = fleet.FirstOrDefault(a => a.AtDeparture && !a.InUse && !a.Unavailable)
                                       ?? fleet.FirstOrDefault(a => !a.InUse && !a.Unavailable)
                                       ?? fleet.FirstOrDefault(a => !a.InUse)
                                       ?? fleet.FirstOrDefault();
            // The empty-fleet message names the kind of flight, so a wet lease, a charter and a
            // scheduled route each explain where no aircraft was found.
            if (fleet.Count == 0)
                PlanWarn.Text = route.IsWetLease ? "No aircraft in your airline's wet lease fleets can fly this route."
                                : route.IsCharter ? "No aircraft in this airline's charter fleets." : "No aircraft on this route's fleets.";
        }
        catch (ApiException ex) { PlanWarn.Text = ex.Message; }
    }

    /// <summary>How the plan panel names the route: charters and wet-lease flights say what
    /// flight it is.</summary>
    private static string CharterTitle(RouteInfo r) => r.IsWetLease
        ? $"Wet lease for {r.OnBehalf}  ·  {r.FlightNumber}" + (string.IsNullOrEmpty(r.Callsign) ? "" : $" as {r.Callsign}") + $"  ·  {r.Dep} {r.DepName} → {r.Arr} {r.ArrName}  ·  {r.Distance}"
        : r.IsCharter ? $"Charter  ·  {r.Callsign}  ·  {r.Dep} {r.DepName} → {r.Arr} {r.ArrName}  ·  {r.Distance}"
        : $"{r.Callsign}  ·  {r.Dep} {r.DepName} → {r.Arr} {r.ArrName}" + (string.IsNullOrEmpty(r.AlsoSoldAs) ? "" : $"  ·  also sold as {r.AlsoSoldAs}");

    /// <summary>Picking an aircraft rechecks the plan: a charter checks where the aircraft is, a
    /// wet lease flies under the aircraft's airline and callsign, then the booking is loaded.</summary>
    private async void AircraftBox_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The registration, load labels and plan check are updated at once, before the slower
        // charter check and booking awaits.
        _pickedAircraftReg = (AircraftBox.SelectedItem as AircraftInfo)?.Registration; UpdateLoadLabels(); CheckPlan();
        if (_route?.IsCharter == true && AircraftBox.SelectedItem is AircraftInfo ac) await CheckCharter(ac);
        if (_route?.IsWetLease == true && AircraftBox.SelectedItem is AircraftInfo wac)
        {
            // A wet-lease RouteInfo starts with no callsign and the group's first airline. The
            // picked aircraft's airline and callsign are written into the shared route object, so
            // the title and the booking request both use them. When the aircraft has none, the
            // current values stay.
            _route.Airline = wac.Airline ?? _route.Airline;
            _route.Callsign = wac.Callsign ?? _route.Callsign;
            PlanTitle.Text = CharterTitle(_route);
        }
        await LoadBooking();
    }

    /// <summary>Books the route for this aircraft; the booking also brings the route's
    /// codeshares.</summary>
    private async System.Threading.Tasks.Task LoadBooking()
    {
        // Route and aircraft are captured, and the old booking is cleared before the await, so a
        // booking for an earlier pick is never shown with the new one.
        var route = _route;
        var ac = AircraftBox.SelectedItem as AircraftInfo;
        _booking = null;
        BookingText.Visibility = Visibility.Collapsed;
        // With no route or no aircraft there is nothing to book; the labels and plan check still
        // refresh.
        if (route is null || ac is null) { UpdateLoadLabels(); CheckPlan(); return; }
        try
        {
            var booked = await Core.Api.BookingAsync(route, ac.Id);
            // The reply is used only if the same route and the same aircraft object are still
            // selected; otherwise a newer call owns the panel.
            if (!ReferenceEquals(_route, route) || !ReferenceEquals(AircraftBox.SelectedItem, ac)) return;
            // The positional pattern matches only a non-null reply and splits it into booking and
            // codeshares; a null codeshare list is treated as empty.
            if (booked is (var b, var cs))
            {
                cs ??= [];
                // Codeshares are stored only on scheduled routes that have none yet, and the title
                // is rebuilt after they change.
                if (!route.IsCharter && !route.IsWetLease && cs.Count > 0 && route.Codeshares.Count == 0)
                { route.Codeshares = cs; PlanTitle.Text = CharterTitle(route); }
                // A booking with no seats is ignored, leaving the passenger box for the user to
                // fill.
                if (b is not null && b.Seats > 0) { _booking = b; ShowBooking(); }
            }
        }
        catch (ApiException ex) { Log.Warn($"Booking for {route.Callsign} not loaded: {ex.Message}"); }
        // These run on every path after the early return, including a failed or dropped booking.
        UpdateLoadLabels();
        CheckPlan();
    }

    private void ShowBooking()
    {
        if (_booking is null) { BookingText.Visibility = Visibility.Collapsed; return; }
        // The passenger box is filled from the booking, overwriting anything typed for this
        // aircraft.
        PaxBox.Text = _booking.Pax.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Text "X" with reasons ["a", "b"] reads "BOOKED  X  ·  a  ·  b"; with no reasons, just
        // "BOOKED  X".
        BookingText.Text = "BOOKED  " + _booking.Text
            + (_booking.Reasons is { Count: > 0 } ? "  ·  " + string.Join("  ·  ", _booking.Reasons) : "");
        BookingText.Foreground = Res.Brush("InkDim");
        BookingText.Visibility = Visibility.Visible;
    }

    // ----- Wet lease: flying a route for another airline, on your own aircraft -----
    private List<string> WetLeaseCodes() => _group is not null && !_group.IsAll
        ? [.. _group.Codes]
        : [.. _pilot?.PilotAirlines ?? []];

    private async System.Threading.Tasks.Task LoadWetLease()
    {
        // A 404 or 405 reply means no wet lease is offered, so the list is emptied without a log
        // entry. Any other failure also empties it, but is logged.
        try { _wetLease = await Core.Api.WetLeaseAsync(WetLeaseCodes()); }
        catch (ApiException e) when (e.Status is 404 or 405) { _wetLease = []; }
        catch (Exception e) { _wetLease = []; Log.Warn("Couldn't load wet lease routes", e); }
        // The toggle is shown only when there is something to lease, and an open bar is closed
        // when the list turns empty.
        WetLeaseToggle.Visibility = _wetLease.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_wetLease.Count == 0) WetLeaseBar.Visibility = Visibility.Collapsed;
    }

    private void WetLeaseToggle_Click(object sender, RoutedEventArgs e)
    {
        // The toggle opens and closes the bar. Opening it closes the charter bar, so at most one
        // of the two is visible.
        if (WetLeaseBar.Visibility == Visibility.Visible) { WetLeaseBar.Visibility = Visibility.Collapsed; return; }
        CharterBar.Visibility = Visibility.Collapsed;
        WetLeaseBar.Visibility = Visibility.Visible;
        var keep = WetLeaseAirlineBox.SelectedItem as WetLeaseLessee;
        WetLeaseAirlineBox.ItemsSource = _wetLease;
        // The lessee is matched again by code after the items are replaced, falling back to the
        // first lessee.
        WetLeaseAirlineBox.SelectedItem = _wetLease.FirstOrDefault(l => l.Code == keep?.Code) ?? _wetLease.FirstOrDefault();
        WetLeaseInfo.Text = "Fly a route for another airline on one of your airline's aircraft, under your own callsign. "
            + "Your airline is paid per block hour (ACMI) and covers the aircraft and crew; they pay the fuel and fees and keep the tickets.";
    }

    private void WetLeaseAirline_Changed(object sender, SelectionChangedEventArgs e)
    {
        var lessee = WetLeaseAirlineBox.SelectedItem as WetLeaseLessee;
        WetLeaseRouteBox.ItemsSource = lessee?.Routes;
        // The preselected route is one that leaves from the pilot's current airport, if the lessee
        // has one; otherwise it is the lessee's first route.
        WetLeaseRouteBox.SelectedItem = lessee?.Routes.FirstOrDefault(r => r.Dep == _pilot?.CurrentAirport) ?? lessee?.Routes.FirstOrDefault();
    }

    private async void WetLeasePlan_Click(object sender, RoutedEventArgs e)
    {
        // Both a lessee and a route must be chosen, and no flight may be active, before a plan is
        // built.
        if (WetLeaseAirlineBox.SelectedItem is not WetLeaseLessee lessee || WetLeaseRouteBox.SelectedItem is not WetLeaseRoute w)
        {
            WetLeaseInfo.Text = "Pick the airline and the route."; return;
        }
        if (FlightSession.Active is not null) { WetLeaseInfo.Text = "Finish or cancel your flight first."; return; }
        RouteInfo r = new()
        {
            Id = 0, IsWetLease = true, WetLeaseRouteId = w.Id, OnBehalf = lessee.Name,
            Airline = WetLeaseCodes().FirstOrDefault() ?? "", FlightNumber = w.FlightNumber,
            Callsign = null,
            Dep = w.Dep, DepName = w.DepName, DepLat = w.DepLat, DepLon = w.DepLon,
            Arr = w.Arr, ArrName = w.ArrName, ArrLat = w.ArrLat, ArrLon = w.ArrLon,
            DistanceNm = w.DistanceNm, BlockMinutes = w.EstBlockMinutes,
        };
        WetLeaseInfo.Text = $"{lessee.Name} {w.FlightNumber}: {w.Dep} → {w.Arr} {w.ArrName}. Pick the aircraft below, then plan it in SimBrief.";
        // The grid selection is cleared so no scheduled row stays highlighted beside the wet-lease
        // plan.
        RoutesGrid.SelectedItem = null;
        await ShowPlan(r);
    }

    // ----- Charters: an airline flying somewhere that isn't one of its routes -----
    private async System.Threading.Tasks.Task LoadCharters()
    {
        try
        {
            var all = await Core.Api.ChartersAsync();
            // With no group, or the "all" group, every charter airline is kept; otherwise only
            // those whose code is in the group.
            _charters = _group is null || _group.IsAll ? all : [.. all.Where(c => _group.Codes.Contains(c.Airline))];
        }
        catch (Exception e) { _charters = []; Log.Warn("Couldn't load charters", e); }
        // Any failure empties the list, which hides the toggle and closes an open charter bar.
        CharterToggle.Visibility = _charters.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_charters.Count == 0) CharterBar.Visibility = Visibility.Collapsed;
    }

    private void CharterToggle_Click(object sender, RoutedEventArgs e)
    {
        // Same open-and-close behaviour as the wet-lease toggle: opening it closes the wet-lease
        // bar and reselects the previous airline by code.
        if (CharterBar.Visibility == Visibility.Visible) { CharterBar.Visibility = Visibility.Collapsed; return; }
        WetLeaseBar.Visibility = Visibility.Collapsed;
        CharterBar.Visibility = Visibility.Visible;
        var keep = CharterAirlineBox.SelectedItem as CharterAirline;
        CharterAirlineBox.ItemsSource = _charters;
        CharterAirlineBox.SelectedItem = _charters.FirstOrDefault(c => c.Airline == keep?.Airline) ?? _charters.FirstOrDefault();
        // The fee shown is the selected airline's, and is 0 if there is none.
        var fee = (CharterAirlineBox.SelectedItem as CharterAirline)?.FeeEur ?? 0;
        // N0 formats the fee with the current culture's grouping and no decimals, e.g. 2500 shows
        // as "2,500" under English settings.
        CharterInfo.Text = $"Pick where you leave from, type any airport in range and press Plan charter. "
                         + $"The flight earns like any other; the airline pays a EUR {fee:N0} charter fee once it's accepted.";
    }

    private void CharterAirline_Changed(object sender, SelectionChangedEventArgs e)
    {
        var c = CharterAirlineBox.SelectedItem as CharterAirline;
        CharterDepBox.ItemsSource = c?.Airports;
        // The departure defaults to the pilot's current airport when the airline can leave from
        // there; otherwise it is the airline's first airport.
        CharterDepBox.SelectedItem = c?.Airports.FirstOrDefault(a => a.Icao == _pilot?.CurrentAirport)
                                     ?? c?.Airports.FirstOrDefault();
    }

    /// <summary>
    /// KeyEventArgs derives from RoutedEventArgs, so Enter in the arrival box calls the Plan
    /// handler directly.
    /// </summary>
    private void CharterArr_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) CharterPlan_Click(sender, e); }

    private async void CharterPlan_Click(object sender, RoutedEventArgs e)
    {
        if (CharterAirlineBox.SelectedItem is not CharterAirline c || CharterDepBox.SelectedItem is not CharterAirport dep)
        { CharterInfo.Text = "Pick an airline and where you're leaving from."; return; }
        if (FlightSession.Active is not null) { CharterInfo.Text = "Finish or cancel your flight first."; return; }
        // The arrival is whatever the lookup resolves from the typed text. A null result is
        // reported with the trimmed input.
        var arr = await Core.Api.AirportLookupAsync(CharterArrBox.Text);
        if (arr is null) { CharterInfo.Text = $"No airport '{CharterArrBox.Text.Trim()}'."; return; }
        // A charter must land somewhere other than where it left, checked by ICAO code.
        if (arr.Icao == dep.Icao) { CharterInfo.Text = "Runway in equals runway out."; return; }
        RouteInfo r = new()
        {
            Id = 0, IsCharter = true, Airline = c.Airline, Callsign = c.IcaoCode,
            Dep = dep.Icao, DepLat = dep.Lat, DepLon = dep.Lon,
            Arr = arr.Icao, ArrName = arr.Name, ArrLat = arr.Lat, ArrLon = arr.Lon,
            DistanceNm = Geo.DistanceNm(dep.Lat, dep.Lon, arr.Lat, arr.Lon),
        };
        CharterInfo.Text = $"{c.IcaoCode} charter: {dep.Icao} → {arr.Icao} {arr.Name}. Pick the aircraft below.";
        RoutesGrid.SelectedItem = null;
        await ShowPlan(r);
    }

    /// <summary>A charter can only leave with an aircraft that is at the charter airport; if it
    /// isn't, say so, otherwise show that airport's weather.</summary>
    private async System.Threading.Tasks.Task CheckCharter(AircraftInfo ac)
    {
        // The flag starts true and is cleared only when the aircraft is somewhere else. CheckPlan
        // runs after either branch, so it sees the result.
        _charterOk = true;
        if (!ac.AtDeparture)
        {
            _charterOk = false;
            // E.g. an aircraft registered D-ABCD that is at EDDM reads "D-ABCD is not at EDDF -
            // it's at EDDM."; without a known location, the sentence ends after the departure.
            PlanWarn.Text = $"{ac.Registration} is not at {_route?.Dep ?? "the charter airport"}"
                            + (string.IsNullOrEmpty(ac.AtLocation) ? "." : $" - it's at {ac.AtLocation}.");
        }
        else if (_route?.Dep is { } dep)
        {
            // Weather is fetched only for an aircraft that is already at the departure.
            var wx = await Core.Api.AirportWxAsync(dep);
            UpdateWxLine(dep, wx);
        }
        CheckPlan();
    }

    /// <summary>The charter departure's weather on the charter bar's line; left as it is when the
    /// server sends none.</summary>
    private void UpdateWxLine(string icao, System.Text.Json.Nodes.JsonNode? wx)
    {
        // Only a non-empty METAR replaces the charter bar text; otherwise the previous line stays.
        if (StrOf(wx?["metar"]) is { Length: > 0 } metar) CharterInfo.Text = $"Weather at {icao}: {metar}";
    }

    // ----- Cargo units -----
    private string CargoUnits => CargoUnitBox.SelectedItem as string == "lb" ? "lb" : "kg";
    /// <summary>
    /// 0.45359237 is the exact kilograms in one pound, so 1000 kg shows as about 2204.6 lb; in kg
    /// mode the value is returned unchanged.
    /// </summary>
    private double KgToUnits(double kg) => CargoUnits == "lb" ? kg / 0.45359237 : kg;

    /// <summary>
    /// Any typed text that contains a non-digit is rejected, which also blocks signs, decimal
    /// points and separators.
    /// </summary>
    private void Digits_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsDigit);

}
