using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using WelneRix.Audio;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Live;
using WelneRix.Sim;
using Res = WelneRix.Ui.Theme;

namespace WelneRix.Ui;

public partial class MainWindow : Window
{
    // Search an airport on the map and go there.
    private async Task PickAirport(string icao)
    {
        // Picks are ignored silently while a flight is active.
        if (FlightSession.Active != null) return;   // never switch routes mid-flight
        var here = _pilot?.CurrentAirport;

        // Your own airport (or none yet): switch the filter to it so you can
        // see the routes you can fly, and centre the map on it.
        if (string.IsNullOrEmpty(here) || string.Equals(icao, here, StringComparison.OrdinalIgnoreCase))
        {
            FilterDep.Text = icao;
            FilterQ.Text = "";
            await LoadRoutes();
            MapRun($"pickInfo('{Js(icao)}','here',0)");
            return;
        }

        List<RouteInfo>? match = null;
        try
        {
            // The requested airport is passed as the third argument so the server can narrow the
            // list. The third tuple value is unused here.
            var (routes, serverHere, _) = await Api.RoutesAsync(here, AirlineQuery(), icao);
            // Trust the server's idea of where you are - the client's value
            // can be stale.
            if (!string.IsNullOrEmpty(serverHere)) here = serverHere!;
            match = routes
                .Where(r => string.Equals(r.Dep, here, StringComparison.OrdinalIgnoreCase)
                         && string.Equals(r.Arr, icao, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        catch (ApiException ex) { Log.Info($"Map pick {icao}: {ex.Message}"); }

        // An API failure lands here too and is reported to the map as 'none'.
        if (match == null || match.Count == 0)
        {
            MapRun($"pickInfo('{Js(icao)}','none',0)");
            return;
        }

        // There's at least one from here - point the list at us so it's right
        // behind the panel, then select the route on the map too.
        if (!string.Equals(FilterDep.Text.Trim(), here, StringComparison.OrdinalIgnoreCase) ||
            FilterQ.Text.Length > 0)
        {
            FilterDep.Text = here;
            FilterQ.Text = "";
            await LoadRoutes();
        }
        if (RoutesGrid.ItemsSource is List<RouteInfo> rows)
        {
            // Matched with plain ==, which is case-sensitive, against the reloaded rows. If no row
            // matches, nothing is selected but the map still reports the reach.
            var pick = rows.FirstOrDefault(x => x.Dep == match[0].Dep && x.Arr == match[0].Arr);
            if (pick != null) { RoutesGrid.SelectedItem = pick; RoutesGrid.ScrollIntoView(pick); }
        }
        MapRun($"pickInfo('{Js(icao)}','reach',{match!.Count})");
    }

    private async Task Teleport(string icao)
    {
        // Never move the aircraft mid-flight - the flight's track and brief
        // would contradict where the plane says it is.
        if (FlightSession.Active != null)
        {
            MapRun("teleportFailed()");
            MessageBox.Show(this, "Finish or cancel your flight before teleporting.", "SelvoDor ACARS");
            return;
        }
        try
        {
            // A null reply from the server falls back to the requested airport.
            var here = await Api.TeleportAsync(icao) ?? icao;
            if (_pilot != null) _pilot.CurrentAirport = here;
            Log.Info($"Teleported to {here}");
            MapRun($"setHere('{Js(here)}')");
            FilterDep.Text = here; FilterQ.Text = "";
            await LoadRoutes();
        }
        catch (ApiException ex)
        {
            // 409 = already busy - usually an open flight of yours left behind,
            // so offer to clear it rather than leave you stuck.
            if (ex.Status == 409 && await OfferCancelLeftover(fromTeleport: true))
            {
                // Retries after the leftover flight is cancelled. Each retry needs another Yes in
                // the dialog, so a repeated 409 cannot loop without the user.
                await Teleport(icao);
                return;
            }
            MapRun("teleportFailed()");
            MessageBox.Show(this, ex.Message, "SelvoDor ACARS");
        }
    }

    // A flight of yours that's still open on the server but that this app
    // can't carry on would refuse everything with "already busy".
    // Offer to cancel it, cleanly, rather than leaving you stuck.
    private async Task<bool> OfferCancelLeftover(bool fromTeleport)
    {
        // Returning false makes the caller show the failure as usual.
        if (FlightSession.Active != null || !Api.SignedIn) return false; // never behind a live flight
        JsonNode? active;
        try
        {
            active = (await Api.MyFlightsAsync())?.FirstOrDefault(x => (string?)x?["status"] == "active");
        }
        catch (Exception ex)
        { Log.Warn("Couldn't check for an unfinished flight", ex); return false; }
        if (active == null) return false;

        // A missing or zero id means there is nothing that can be cancelled.
        var id = (int?)active["id"] ?? 0;
        if (id == 0) return false;
        var cs = (string?)active["callsign"] ?? "";
        var dep = (string?)active["dep_icao"] ?? "";
        var arr = (string?)active["arr_icao"] ?? "";
        // started_at is read as UTC and shown in local time. If it is missing or unparseable, the
        // "on ..." clause is left out.
        var started = DateTime.TryParse(
            (string?)active["started_at"], CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var s)
            ? " on " + s.ToLocalTime().ToString("ddd d MMM, HH:mm") : "";

        var ask = $"Your flight {cs} ({dep} → {arr}), started{started}, is still open on SelvoDor, but this app can't carry it on "
                + "any more.\n\nCancel it now? Nothing is filed for it."
                + (fromTeleport ? "" : "\n\nUntil it's cancelled you can't teleport.");
        if (MessageBox.Show(this, ask, "Unfinished flight", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return false;
        try
        {
            await Api.CancelFlightAsync(id);
            Log.Info($"Cancelled the leftover flight {id} ({cs} {dep}-{arr})");
            return true;
        }
        catch (Exception ex)
        { MessageBox.Show(this, ex.Message, "SelvoDor ACARS"); return false; }
    }

    // Dots for every airport that has routes, whatever route's selected -
    // kept so the map can be redrawn.
    private async Task LoadNetwork()
    {
        try
        {
            _networkJs = "showNetwork(" + JsonSerializer.Serialize(await Api.NetworkAsync(AirlineQuery()), Api.Json) + ")";
            // The script is kept in the field even when not run, so the map can be redrawn later.
            if (RoutesView.Visibility == Visibility.Visible) MapRun(_networkJs);
        }
        catch (Exception ex) { Log.Warn("Couldn't load the airport map", ex); }
    }

    // Every route FROM this airport that you can fly, with the destination's
    // map position.
    private void ShowSpokes(List<RouteInfo> routes)
    {
        // Upper-cased and then compared with ==, so only routes whose Dep is upper case match.
        var dep = FilterDep.Text.Trim().ToUpperInvariant();
        var depAirport = routes.FirstOrDefault(r => r.Dep == dep && r.DepLat != null);
        // The spokes and their departure are forgotten, so the next departure shown counts as
        // moved.
        if (dep.Length == 0 || depAirport == null)
        {
            _spokesJs = null; _spokesDep = null;
            MapRun("clearSpokes()");
            return;
        }
        var list = routes
            .Where(r => r.Dep == dep && r.ArrLat != null && r.ArrLon != null)
            .GroupBy(r => r.Arr)            // one dot per destination
            .Select(g => new { icao = g.Key, name = g.First().ArrName, lat = g.First().ArrLat, lon = g.First().ArrLon, count = g.Count() })
            .ToList();
        // The last argument is true only when the departure differs from the one last shown.
        var moved = _spokesDep != dep;
        _spokesDep = dep;
        _spokesJs = $"showSpokes('{Js(dep)}',{N(depAirport.DepLat!.Value)},{N(depAirport.DepLon!.Value)}," +
                    $"{JsonSerializer.Serialize(list)},{(moved ? "true" : "false")})";
        if (RoutesView.Visibility == Visibility.Visible) MapRun(_spokesJs);
    }

    private static void OpenExternal(string? uri)
    {
        // Only http and https addresses are opened. A failure to start the handler is ignored.
        if (uri == null || (!uri.StartsWith("https://") && !uri.StartsWith("http://"))) return;
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); } catch { }
    }

    // If the map script isn't up yet, queue the call and replay it once it's
    // ready rather than dropping it.
    private void MapRun(string js, bool queueIfNotReady = true)
    {
        if (_mapReady) { Map.ExecuteScriptAsync(js); return; }
        if (queueIfNotReady)
        {
            // When more than 20 calls are waiting, the oldest is dropped before the new one is
            // added, so at most 21 are held for replay.
            if (_mapPending.Count > 20) _mapPending.RemoveAt(0);
            _mapPending.Add(js);
        }
    }

    /// <summary>
    /// Backslashes and single quotes are removed so the value can't end the '...' literal it is
    /// pasted into. For example, A'B\C becomes ABC. Map code therefore receives identifiers without
    /// those characters.
    /// </summary>
    private static string Js(string s) => (s ?? "").Replace("\\", "").Replace("'", "");
    /// <summary>
    /// Uses the invariant culture so the decimal separator is always a dot, because a comma would
    /// split the JS argument list. Keeps up to five decimals: 51.4700223 gives "51.47002" and 3.0
    /// gives "3".
    /// </summary>
    private static string N(double v) => v.ToString("0.#####", CultureInfo.InvariantCulture);

    private void ShowRouteOnMap(RouteInfo? r)
    {
        MapRun("clearFiled()");   // back to the straight line for a new route
        if (r == null) { MapRun("clearRoute()"); return; }
        // The active flight's filed route when there is one - otherwise the
        // straight line.
        var f = FlightSession.Active?.Route == r ? FlightSession.Active?.Ofp : null;
        if (f?.Fixes is { Count: > 0 } fixes && r.DepLat is { } dLat && r.DepLon is { } dLon)
        {
            // Points run departure, then the filed fixes, then arrival. A fix named like the
            // departure is skipped and the arrival is added only if the last fix isn't it. For
            // example, fixes DEP, FIX1, FIX2 give DEP, FIX1, FIX2, ARR.
            var pts = new List<object> { new { id = r.Dep, lat = dLat, lon = dLon } };
            foreach (var fx in fixes)
                if (!string.Equals(fx.Ident, r.Dep, StringComparison.OrdinalIgnoreCase))
                    pts.Add(new { id = fx.Ident, lat = fx.Lat, lon = fx.Lon });
            if (!string.Equals(fixes[^1].Ident, r.Arr, StringComparison.OrdinalIgnoreCase)
                && r.ArrLat is { } aLat && r.ArrLon is { } aLon)
                pts.Add(new { id = r.Arr, lat = aLat, lon = aLon });
            // A filed line needs at least two points. Otherwise this falls through to the straight
            // line below.
            if (pts.Count >= 2)
            {
                MapRun($"showFiled({JsonSerializer.Serialize(pts)},true)");
                return;
            }
        }
        if (r.DepLat is { } a && r.DepLon is { } b && r.ArrLat is { } c && r.ArrLon is { } d)
            MapRun($"showRoute('{Js(r.Dep)}',{N(a)},{N(b)},'{Js(r.Arr)}',{N(c)},{N(d)})");
        else
            MapRun("clearRoute('No map position for this route yet')");
    }

    // Keep the flown-track ghost in step with the active flight, and keep the
    // aircraft marker on the map whether or not you're mid-flight.
    private void UpdateMapAircraft()
    {
        var s = FlightSession.Active;
        if (s == null)
        {
            if (_mapFlightId != 0)
            {
                _mapFlightId = 0;
                MapRun("clearTrack()");
            }
            // Not flying - still show where the sim says you are, if it's on,
            // and keep following it as you move.
            var idle = SimManager.Current;
            var p = idle?.Connected == true ? idle.Last : null;
            if (p != null && (FlightView.Visibility == Visibility.Visible || InfoView.Visibility == Visibility.Visible) && _mapReady
                && (DateTime.UtcNow - _lastMapPos).TotalSeconds >= 3
                && (Math.Abs(p.Lat) > 1e-4 || Math.Abs(p.Lon) > 1e-4))
            {
                _lastMapPos = DateTime.UtcNow;
                // Not queued: a position is stale within seconds and the next tick sends a newer
                // one.
                MapRun($"showPlane({N(p.Lat)},{N(p.Lon)},{N(p.Hdg)},true)", queueIfNotReady: false);
            }
            return;
        }
        // FlightId changing is what marks a new flight. _mapFlightId 0 means no flight is drawn.
        if (_mapFlightId != s.FlightId)        // a new flight - start a fresh ghost
        {
            _mapFlightId = s.FlightId;
            MapRun("clearTrack()");
            // The route is redrawn only while the flight view is up. Other views draw their own.
            if (FlightView.Visibility == Visibility.Visible) ShowRouteOnMap(s.Route);
        }
        var fix = s.Tracker.Last;
        if (fix == null || !_mapReady || (DateTime.UtcNow - _lastMapPos).TotalSeconds < 3) return;
        if (Math.Abs(fix.Lat) < 1e-4 && Math.Abs(fix.Lon) < 1e-4) return;  // no position yet
        _lastMapPos = DateTime.UtcNow;
        bool show = FlightView.Visibility == Visibility.Visible || InfoView.Visibility == Visibility.Visible;
        MapRun($"setAircraft({N(fix.Lat)},{N(fix.Lon)},{N(fix.Hdg)},{(show ? "true" : "false")})", queueIfNotReady: false);
    }

    // New pilot message window.
    private void CommMessage_Click(object sender, RoutedEventArgs e) => PilotMessageWindow.Compose();

    private void CommCall_Click(object sender, RoutedEventArgs e) => CallWindow.Open();

    // ATC & Weather - only while the service is available. Keep this guarded
    // even though the button is disabled too, so nothing walks around the gate.
    private void NavAtc_Click(object sender, RoutedEventArgs e)
    {
        if (!AtcClient.Available) return;
        if (Settings.Current.AtcCompact) CompactAtcWindow.Open(); else AtcWindow.Open();
    }

    private void NavComm_Click(object sender, RoutedEventArgs e)
    {
        if (!Api.SignedIn) { ShowView(LoginView); return; }
        ShowView(CommView);
    }

    // Do Not Disturb, as the portal holds it.
    private void ShowDnd(bool on)
    {
        _dnd = on;
        DndText.Text = CommDndTitle.Text = on ? "Do Not Disturb: On" : "Do Not Disturb: Off";
        // Gold when on, muted when off - so on-or-off is readable at a glance.
        DndPill.Foreground = on ? Res.Brush("Gold") : Res.Brush("InkDim");
        DndPill.BorderBrush = on ? Res.Brush("Gold") : Res.Brush("Edge");
    }

    private async void Dnd_Click(object sender, RoutedEventArgs e)
    {
        // Both toggles are disabled during the request so a second click can't flip the state
        // twice.
        DndPill.IsEnabled = CommDnd.IsEnabled = false;
        try
        {
            // The value the server returns is shown, not the one requested.
            ShowDnd(await Api.DoNotDisturbAsync(!_dnd));
            Log.Info("Do Not Disturb " + (_dnd ? "on" : "off"));
        }
        catch (ApiException ex) when (ex.Status is 404 or 405)
        {
            // The portal doesn't know this option yet - say so, clearly.
            MessageBox.Show(this, "SelvoDor's server doesn't have Do Not Disturb yet.",
                "SelvoDor ACARS");
        }
        catch (ApiException ex)
        {
            // Any other refusal - show the server's own message.
            MessageBox.Show(this, ex.Message, "Do Not Disturb", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { DndPill.IsEnabled = CommDnd.IsEnabled = _menuOn; }
    }

    // Pick up the portal's own value once signed in.
    private async Task LoadDndAsync()
    {
        try { ShowDnd(await Api.DoNotDisturbAsync()); }
        catch (Exception ex)
        { Log.Info("Do Not Disturb state not loaded: " + ex.Message); }
    }

    // A boarding call for the flight that's live right now. The manifest
    // popup only shows if that flight is still the live one once the call
    // has played.
    private void ManifestCall(int pax)
    {
        var s = FlightSession.Active;
        if (s == null) return;
        // Infants and callsign are read before the sound plays, so the popup shows this flight's
        // values even if the session changes meanwhile.
        var infants = ManifestPopup.Infants(s.FlightId);
        var cs = s.Route?.Callsign;
        Log.Info("Passenger manifest: " + ManifestPopup.Text(pax, infants));
        // The completion callback is passed onto the UI thread before it touches the popup.
        Sounds.Play("PAXMANIFEST", () => Dispatcher.InvokeAsync(() =>
        {
            // Only if this flight is still the live one - a flight that
            // finished, cancelled or closed while the call was playing must
            // not get a light box over whatever you're doing now.
            if (ReferenceEquals(FlightSession.Active, s)) ManifestPopup.Display(cs, pax, infants);
        }));
    }

    private void SetMenuEnabled(bool on)
    {
        _menuOn = on;
        // Flight, profile, messages and Do Not Disturb stay grey until you
        // sign in, and go grey again when you sign out.
        NavFlight.IsEnabled = NavProfile.IsEnabled = NavComm.IsEnabled =
            DndPill.IsEnabled = CommDnd.IsEnabled = on;
        DndPill.Visibility = on ? Visibility.Visible : Visibility.Collapsed;   // pill is hidden until you're signed in
        NavSettings.IsEnabled = true;         // settings are always available
        NavEfb.IsEnabled = on;                // EFB is locked until you sign in
        NavAtc.IsEnabled = on && AtcClient.Available;  // and locked out while ATC's closed
        if (!AtcClient.Available)
        {
            NavAtc.ToolTip = "SelvoDor ATC is switched off until a future update";
            ToolTipService.SetShowOnDisabled(NavAtc, true);
            AtcOffTag.Visibility = Visibility.Visible;
        }
        // Signed out while you were in the EFB - it's all sign-in-only now,
        // so there's nowhere left to stay.
        if (!on && EfbView.Visibility == Visibility.Visible)
            ShowView(LoginView);
        // A live flight keeps you off the route list, the welcome screen and
        // the planner until you finish or cancel.
        var mid = FlightSession.Active != null;
        // Tell the map now, without waiting for a view switch.
        MapRun($"setFlying({(mid ? "true" : "false")})");
        NavRoutes.IsEnabled = on && !mid;
        NavRoutes.ToolTip = mid ? "Finish or cancel your current flight first" : null;
        ToolTipService.SetShowOnDisabled(NavRoutes, true);
        if (mid && (RoutesView.Visibility == Visibility.Visible
                    || WelcomeView.Visibility == Visibility.Visible
                    || PlannerView.Visibility == Visibility.Visible))
            ShowView(FlightView);
        // Passing null makes it find the visible view itself.
        UpdateAirlineBar(null);
    }

    // Change Airline works on whatever screen you're on, so keep its button and
    // the name caption tidied up from ShowView.
    private void UpdateAirlineBar(FrameworkElement? view)
    {
        // The first visible view in this order is used; if none is visible, view is null.
        view ??= new FrameworkElement[] { LoginView, WelcomeView, RoutesView, FlightView,
                                          InfoView, SettingsView, EfbView, SummaryView,
                                          PlannerView }.FirstOrDefault(v => v.Visibility == Visibility.Visible);
        var pinned = Api.SignedIn && _pilot != null
                     && view != WelcomeView && view != LoginView;
        var mid = FlightSession.Active != null;
        ChangeAirlineButton.Visibility = pinned ? Visibility.Visible : Visibility.Collapsed;
        // Changing airline has to wait until the current flight's been
        // finished or cancelled.
        ChangeAirlineButton.IsEnabled = !mid;
        ChangeAirlineButton.ToolTip = mid ? "Finish or cancel your flight first" : "Back to the airline list";
        ToolTipService.SetShowOnDisabled(ChangeAirlineButton, true);
        // Flying, the caption shows the airline you're flying for.
        var group = mid ? AirlineThemes.For(FlightSession.Active!.Route!.Airline) : _group;
        // For the all-airlines group in flight, the route's own airline name is shown.
        AirlineText.Text = !pinned || group == null ? ""
            : group.IsAll
                ? (mid ? FlightSession.Active!.Route!.Airline : "All airlines")
                : group.Name;
    }

    private static string FirstName(PilotInfo? p)
    {
        var n = (p?.Name ?? p?.Username ?? "").Trim();
        // Username is used only when Name is null, so an empty Name gives "there". Otherwise the
        // first word is returned.
        return n.Length == 0 ? "there" : n.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
    }

    // The portal's entry for this key in its upcoming list, if any.
    private JsonNode? UpcomingEntry(string key)
        => _upcoming is JsonArray a
            ? a.FirstOrDefault(u => string.Equals((string?)u?["key"], key, StringComparison.OrdinalIgnoreCase))
            : null;

    // Not ready yet: by the portal's list when it sent one, otherwise by the
    // built-in list.
    private bool ComingSoon(string key)
        => _upcoming is JsonArray
            ? UpcomingEntry(key) is { } u && (bool?)u["ready"] != true
            : KnownUpcoming.Contains(key, StringComparer.OrdinalIgnoreCase);

    // The airlines still being onboarded, as this version knows them.
    private static readonly string[] KnownUpcoming = { "IDH" };

    // The portal's take on what isn't ready yet. A private copy is kept so
    // later changes to the config don't reach into it.
    private void SetUpcoming(JsonNode? up)
    {
        // Anything but an array is ignored and the previous list is kept.
        if (up is not JsonArray) return;
        var json = up.ToJsonString();
        // Compared as JSON text, so an identical refresh does nothing and tiles aren't rebuilt.
        if (json == _upcomingJson) return;
        var first = _upcomingJson == null;
        _upcoming = up.DeepClone();
        _upcomingJson = json;
        // A refresh of the list means what's ready has changed - rebuild the
        // tiles rather than leaving last time's wording behind.
        if (!first && AirlineTiles.Children.Count > 0) BuildAirlineTiles();
    }

    // Fetch the portal config again and pick up its upcoming list.
    private async Task RefreshUpcoming()
    {
        try
        {
            var cfg = await Api.ConfigAsync();
            SetUpcoming(cfg?["upcoming"]);
        }
        catch (Exception ex) { Log.Warn("Airline list refresh failed: " + ex.Message); }
    }

    // Every airline's own tile, with the template tiles slotted into the same
    // grid so it reads as one strip.
    private void BuildAirlineTiles()
    {
        AirlineTiles.Children.Clear();
        foreach (var g in AirlineThemes.Groups.Append(AirlineThemes.SelvoDor))
        {
            // The template tiles go just before the all-airlines tile.
            if (g.IsAll) foreach (var t in AirlineThemes.Templates.Values) AirlineTiles.Children.Add(TemplateTile(t));
            // The all-airlines tile is never shown as coming soon.
            if (g.IsAll ? false : ComingSoon(g.Key)) AirlineTiles.Children.Add(ComingSoonTile(g.Name, g.LogoCode));
            else AirlineTiles.Children.Add(AirlineTile(g));
        }
    }

    // A template airline's tile takes its name, codes and radio from the
    // portal's upcoming list; without a ready entry and at least one code it
    // shows as coming soon.
    private UIElement TemplateTile(AirlineGroup t)
    {
        var u = UpcomingEntry(t.Key);
        // Blank codes in the portal's list are skipped.
        var codes = (u?["codes"] as JsonArray)?.Select(c => (string?)c)
            .Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c!).ToArray() ?? Array.Empty<string>();
        // A template needs a portal entry, ready, with at least one non-blank code. In that case
        // "name" is expected to be present.
        if (ComingSoon(t.Key) || u == null || codes.Length == 0) return ComingSoonTile(t.Name, t.LogoCode);
        return AirlineTile(AirlineThemes.Open(t, (string)u["name"]!, codes, (string?)u["radio"]));
    }
}
