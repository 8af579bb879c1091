/*
 * Runs the main window: it restores settings, starts the sim link, signs the pilot back in, offers
 * to resume a saved flight and switches between content views. Two embedded browser panes are
 * used. The map is started on load, and the flight bag is started the first time its view is
 * shown. Each pane serves pages only from a local virtual host and sends other links to the system
 * browser. Map scripts go through MapRun, which queues them until the map page has loaded and then
 * replays them. A one-second timer refreshes the status bar, the plane on the map, the plan check
 * and the flight view. Cached network and spoke scripts are replayed whenever the routes view
 * comes back.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using WelneRix.Audio;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Sim;

namespace WelneRix.Ui;

public partial class MainWindow : Window
{
    /// <summary>
    /// Ticks every four seconds.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _crewTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private DateTime _nextIdlePoll = DateTime.MinValue;
    private DateTime _crewPausedUntil = DateTime.MinValue;
    /// <summary>
    /// Holds integer ids and ignores duplicates, so adding an id twice changes nothing.
    /// </summary>
    private readonly HashSet<int> _invitesDone = new();
    /// <summary>
    /// Drives the once-a-second refresh that is wired up in the constructor.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly List<string> _mapPending = new();     // map JS waiting for the page to load
    private DateTime _lastMapPos = DateTime.MinValue;       // throttles plane / track updates
    /// <summary>
    /// Starts empty so lookups work before any charter data is assigned.
    /// </summary>
    private List<CharterAirline> _charters = new();
    private bool _charterOk = true;
    /// <summary>
    /// Ticks every ten seconds.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _planTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    private DateTime _autoFileRetryAt = DateTime.MinValue;
    private DateTime _volumeSaveAt = DateTime.MinValue;

    public MainWindow()
    {
        InitializeComponent();
        // never taller / wider than the screen, whatever resolution Windows is using
        var area = SystemParameters.WorkArea;
        // Clamps the designed size to the work area less 40 pixels. For example, with a
        // 1040-pixel-high work area a 1100-pixel window becomes 1000 pixels high.
        Width = Math.Min(Width, area.Width - 40);
        Height = Math.Min(Height, area.Height - 40);

        // Settings must be loaded before any of the fields below read Settings.Current.
        Settings.Load();
        VersionText.Text = $"v{Program.Version}";
        LoginUser.Text = Settings.Current.Username;
        SimBriefBox.Text = Settings.Current.SimBriefId;
        XpPortBox.Text = Settings.Current.XPlanePort.ToString();
        (Settings.Current.SimMode == "fsuipc" ? SimFsuipc
            : Settings.Current.SimMode == "xplane" ? (System.Windows.Controls.Primitives.ToggleButton)SimXplane
            : SimAuto).IsChecked = true;

        LoadAudioSettings();
        InitCrew();

        // The flag is held true only while the unit box is filled and given its starting
        // selection.
        _loadingUnits = true;
        CargoUnitBox.Items.Add("kg");
        CargoUnitBox.Items.Add("lb");
        // Any stored value other than "lb" shows as "kg".
        CargoUnitBox.SelectedItem = Settings.Current.CargoUnits == "lb" ? "lb" : "kg";
        _loadingUnits = false;

        var sim = SimManager.Start();

        // the cabin speaks as the plane flies - a failure here shouldn't stop ACARS
        try { CabinAudio.Init(new AudioEngine()); }
        catch (Exception ex) { Log.Warn("Onboard audio unavailable", ex); }
        // This handler is not marshalled to the dispatcher, so it runs on whichever thread raises
        // Data. Both null-conditionals let it run when audio failed to start or no flight is
        // active.
        sim.Data += d => CabinAudio.Current?.Tick(d, FlightSession.Active?.Tracker?.S);
        // Connection changes can come from a background thread, so the status bar update is posted
        // to the UI thread.
        sim.ConnectionChanged += (_, _) => Dispatcher.InvokeAsync(UpdateStatusBar);
        AirlineThemes.Changed += () => MapRun(AirlineThemes.MapJs(AirlineThemes.Current));
        // Re-enables the menu, refreshes the flight and status views, and rebuilds the info view
        // only if it is showing. All of this is posted to the UI thread.
        FlightSession.ActiveChanged += () => Dispatcher.InvokeAsync(() =>
        {
            SetMenuEnabled(_menuOn);
            UpdateFlightView();
            UpdateStatusBar();
            if (InfoView.Visibility == Visibility.Visible) UpdateInfoView();
        });

        _timer.Tick += (_, _) =>
        {
            UpdateStatusBar();
            UpdateMapAircraft();
            // The plan is only checked while the plan panel inside the routes view is on screen.
            if (RoutesView.Visibility == Visibility.Visible && PlanPanel.Visibility == Visibility.Visible) CheckPlan();
            if (FlightView.Visibility == Visibility.Visible) UpdateFlightView();
            CheckAutoFile();
        };
        _timer.Start();

        Loaded += OnLoaded;
        Closing += OnClosing;
        ContentRendered += (_, _) =>
        {
            // Shows the intro only on the first ContentRendered, because the flag stops repeats.
            if (!_introShown) { _introShown = true; Splash.Show(this); }
        };
        ShowView(LoginView);
        // The window starts on the sign-in view with the menu disabled until sign-in succeeds.
        SetMenuEnabled(false);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Not awaited: the map loads in parallel with the startup checks, and it catches its own
        // errors.
        InitMapAsync();
        try
        {
            // crash reports from a previous run
            if (Crash.Unsent().Length > 0)
            {
                var send = MessageBox.Show(this,
                    "SelvoDor ACARS closed unexpectedly last time. Send the crash report to SelvoDor?",
                    "SelvoDor ACARS", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // Yes uploads the stored reports; No discards them, so the question is asked once
                // per crash.
                if (send == MessageBoxResult.Yes) await Crash.SendUnsentAsync(); else Crash.DiscardUnsent();
            }

            // outdated version?
            try
            {
                var cfg = await Api.ConfigAsync();
                var minVer = cfg?["min_version"]?.GetValue<string>();
                // Version compares each part as a number, so 4.9 counts as older than 4.10, which
                // a plain string comparison would get wrong.
                if (minVer != null && new Version(Program.Version) < new Version(minVer))
                {
                    MessageBox.Show(this,
                        $"This version of SelvoDor ACARS ({Program.Version}) is too old. Version {minVer} or newer is needed - updating now.",
                        "Update needed", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Item2 of the tuple is the message that is shown to the user.
                    UpdateText.Text = (await Updater.CheckAsync(true)).Item2;
                }
            }
            catch (ApiException ex) { Log.Warn($"Config check failed: {ex.Message}"); }

            var token = Settings.Current.GetToken();
            if (!string.IsNullOrEmpty(token))
            {
                // The stored token is set on the API before MeAsync, so the profile request is
                // made with it.
                Api.Token = token;
                try
                {
                    _pilot = await Api.MeAsync();
                    await ShowSignedIn();
                }
                catch (ApiException ex) when (ex.Status == 401 || ex.Status == 403)
                {
                    // A rejected token is cleared both in memory and in settings so the next start
                    // does not retry it. A 403 shows the server's own message.
                    Api.Token = null;
                    Settings.Current.SetToken(null);
                    LoginError.Text = ex.Status == 403 ? ex.Message : "Your sign-in has expired - please sign in again.";
                }
                catch (ApiException ex)
                {
                    // no connection - carry on with a cached pilot so the sim bits still work
                    LoginError.Text = "";
                    // Builds a minimal pilot from the saved username so the signed-in views can
                    // open while offline. The connection error is shown in the routes view.
                    _pilot = new PilotInfo { Username = Settings.Current.Username, Name = Settings.Current.Username };
                    await ShowSignedIn();
                    RoutesInfo.Text = ex.Message;
                }
            }

            // a saved flight always comes back
            var saved = FlightSession.LoadSaved();
            if (saved != null)
            {
                // The warning is only informational, and the saved flight is offered for resume
                // either way.
                if (!Api.SignedIn)
                {
                    MessageBox.Show(this,
                        $"You have an unfinished flight ({saved.Route.Callsign}). Sign in to carry on with it.",
                        "SelvoDor ACARS", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                ResumeSaved(saved);
            }

            // check for updates in the background
            _ = Task.Run(async () =>
            {
                var (available, msg) = await Updater.CheckAsync(silent: false);
                await Dispatcher.InvokeAsync(() =>
                {
                    UpdateText.Text = msg;
                    // Installing restarts the app, so the install is only offered when no flight
                    // is active.
                    if (available && FlightSession.Active == null &&
                        MessageBox.Show(this, msg + " Install it now? ACARS will restart.",
                            "SelvoDor ACARS", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        _ = Updater.CheckAsync(silent: true); // re-check applies it
                    }
                });
            });
        }
        catch (Exception ex) { Crash.Handle(ex, "startup", fatal: false); }
    }

    private void ResumeSaved(FlightSession saved)
    {
        // The saved flight is resumed in both branches. On No it is then passed to CancelActive,
        // which cancels it.
        var res = MessageBox.Show(this,
            $"Carry on with your flight {saved.Route.Callsign} ({saved.Route.Dep} → {saved.Route.Arr})?\n\n" +
            "Yes: keep tracking it.\nNo: cancel it.",
            "Unfinished flight", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (res == MessageBoxResult.Yes)
        {
            saved.Resume();
            ThemeForFlight(saved);
            ShowView(FlightView);
        }
        else
        {
            saved.Resume();
            CancelActive(silent: false);
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Closing with an active flight asks first. Answering No sets Cancel and keeps the window
        // open.
        var f = FlightSession.Active;
        if (f != null)
        {
            if (MessageBox.Show(this,
                    "A flight is in progress. Close anyway?\n\nIt's saved - open ACARS again and you can carry on where you left off.",
                    "SelvoDor ACARS", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // Persists the flight so that LoadSaved at the next start can offer to resume it.
            f.SaveNow();
        }
        // Stops the sim connection on every close that goes ahead.
        SimManager.Current?.Stop();
    }

    private void ShowView(FrameworkElement view)
    {
        FrameworkElement[] views = { LoginView, WelcomeView, RoutesView, FlightView, InfoView, SettingsView, EfbView, SummaryView, PlannerView, HistoryView };
        // Exactly one of the listed views is visible afterwards. A view not in this array leaves
        // them all collapsed.
        foreach (var v in views) v.Visibility = ReferenceEquals(v, view) ? Visibility.Visible : Visibility.Collapsed;
        NavFlight.Tag = ReferenceEquals(view, FlightView) ? "active" : null;
        NavInfo.Tag = ReferenceEquals(view, InfoView) ? "active" : null;
        // The routes button stays highlighted for the welcome and planner views too, because they
        // belong to the booking flow.
        NavRoutes.Tag = ReferenceEquals(view, RoutesView) || ReferenceEquals(view, WelcomeView) || ReferenceEquals(view, PlannerView) ? "active" : null;
        UpdateAirlineBar(view);
        NavSettings.Tag = ReferenceEquals(view, SettingsView) ? "active" : null;
        NavEfb.Tag = ReferenceEquals(view, EfbView) ? "active" : null;
        NavHistory.Tag = ReferenceEquals(view, HistoryView) ? "active" : null;

        // The flight bag browser is created lazily, only on its first visit, and the flag stops it
        // starting twice.
        if (ReferenceEquals(view, EfbView) && !_efbStarted) { _efbStarted = true; _ = InitEfbAsync(); }

        // The map only belongs to ACARS: show it in the booking and flight views, hide it
        // elsewhere so each content pane keeps full room.
        bool booking = ReferenceEquals(view, RoutesView) || ReferenceEquals(view, FlightView) || ReferenceEquals(view, InfoView);
        // A zero-width column together with the collapsed pane gives the whole row to the content
        // view.
        MapCol.Width = booking ? new GridLength(0.62, GridUnitType.Star) : new GridLength(0);
        MapPane.Visibility = booking ? Visibility.Visible : Visibility.Collapsed;

        if (ReferenceEquals(view, FlightView) || ReferenceEquals(view, InfoView))
        {
            MapRun("setMode('flight')");
            if (ReferenceEquals(view, FlightView)) UpdateFlightView(); else UpdateInfoView();
            // With no active flight, only the info view falls back to the selected route; the
            // flight view clears the route instead.
            var r = FlightSession.Active?.Route ?? (ReferenceEquals(view, InfoView) ? _route : null);
            ShowRouteOnMap(r);
            // Resetting the throttle lets the next timer tick draw the plane at once instead of
            // waiting up to three seconds.
            _lastMapPos = DateTime.MinValue;
        }
        else if (ReferenceEquals(view, RoutesView))
        {
            MapRun("setMode('routes')");
            if (_networkJs != null) MapRun(_networkJs);
            // The cached spoke call is replayed with its last argument forced to false, so coming
            // back to this view does not signal a changed departure.
            if (_spokesJs != null) MapRun(_spokesJs.Replace(",true)", ",false)"));
            ShowRouteOnMap(_route);
        }
    }

    private void NavEfb_Click(object sender, RoutedEventArgs e) => ShowView(EfbView);

    // ------------------------------------------------------------------ EFB

    private async Task InitEfbAsync()
    {
        try
        {
            // user data goes in the app-data folder (Program Files can't be written to)
            var env = await CoreWebView2Environment.CreateAsync(null, System.IO.Path.Combine(Log.AppDataDir, "WebView2"));
            await Efb.EnsureCoreWebView2Async(env);
            var core = Efb.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // Maps the local host name onto the Ui folder beside the executable, so the page loads
            // from disk under an https address.
            core.SetVirtualHostNameToFolderMapping("acars.efb",
                System.IO.Path.Combine(AppContext.BaseDirectory, "Ui"),
                CoreWebView2HostResourceAccessKind.Allow);
            core.NewWindowRequested += (_, a) => { a.Handled = true; OpenExternal(a.Uri); };
            core.NavigationStarting += (_, a) =>
            {
                // Any navigation outside the local host is cancelled and handed to OpenExternal,
                // which opens only http and https addresses.
                if (!a.Uri.StartsWith("https://acars.efb/", StringComparison.OrdinalIgnoreCase))
                { a.Cancel = true; OpenExternal(a.Uri); }
            };
            core.WebMessageReceived += OnEfbMessage;
            core.Navigate("https://acars.efb/efb.html");
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Without the runtime the browser control is hidden and a note takes its place; the
            // rest of the window keeps working.
            Efb.Visibility = Visibility.Collapsed;
            EfbNote.Text = "The EFB needs the Microsoft Edge WebView2 Runtime (free from Microsoft).";
            EfbNote.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Efb.Visibility = Visibility.Collapsed;
            EfbNote.Text = "The EFB couldn't start.";
            EfbNote.Visibility = Visibility.Visible;
            Log.Warn("EFB failed to start", ex);
        }
    }

    // ------------------------------------------------------------------ map (WebView2)
    private async Task InitMapAsync()
    {
        try
        {
            var env = await CoreWebView2Environment.CreateAsync(null, System.IO.Path.Combine(Log.AppDataDir, "WebView2"));
            await Map.EnsureCoreWebView2Async(env);
            var core = Map.CoreWebView2;
            // Unlike the flight bag, the map also turns off the default context menus.
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.SetVirtualHostNameToFolderMapping("acars.map",
                System.IO.Path.Combine(AppContext.BaseDirectory, "Ui"),
                CoreWebView2HostResourceAccessKind.Allow);

            // links that try to open a new window go to the real browser
            core.NewWindowRequested += (_, a) => { a.Handled = true; OpenExternal(a.Uri); };
            // the map page is ours; anything else that navigates away opens externally
            core.NavigationStarting += (_, a) =>
            {
                if (!a.Uri.StartsWith("https://acars.map/", StringComparison.OrdinalIgnoreCase))
                { a.Cancel = true; OpenExternal(a.Uri); }
            };
            // clicks on the map
            core.WebMessageReceived += OnMapMessage;
            // once the page is ready, replay anything that was waiting
            core.NavigationCompleted += (_, a) =>
            {
                // On a failed load the ready flag stays false, so later scripts keep queuing in
                // the capped pending list instead of running.
                if (!a.IsSuccess) { Log.Warn($"Map page failed to load: {a.WebErrorStatus}"); return; }
                _mapReady = true;
                // Pending scripts run in the order they were queued. The list is then emptied so
                // they cannot run twice.
                foreach (var js in _mapPending) _ = Map.ExecuteScriptAsync(js);
                _mapPending.Clear();
            };
            core.Navigate("https://acars.map/map.html");
        }
        catch (WebView2RuntimeNotFoundException)
        {
            Map.Visibility = Visibility.Collapsed;
            MapNote.Text = "The map needs the Microsoft Edge WebView2 Runtime (free from Microsoft). Everything else works without it.";
            MapNote.Visibility = Visibility.Visible;
            Log.Warn("WebView2 runtime not installed - map disabled");
        }
        catch (Exception ex)
        {
            Map.Visibility = Visibility.Collapsed;
            MapNote.Text = "The map couldn't start.";
            MapNote.Visibility = Visibility.Visible;
            Log.Warn("Map failed to start", ex);
        }
    }

    private async void OnMapMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // The page posts JSON objects; a message without a type or icao field yields null here
            // rather than throwing.
            var msg = JsonNode.Parse(e.WebMessageAsJson);
            var type = msg?["type"]?.GetValue<string>();
            var icao = msg?["icao"]?.GetValue<string>();
            // Clicks are ignored unless the routes view is showing, because the types below act on
            // its filters and grid.
            if (string.IsNullOrEmpty(icao) || RoutesView.Visibility != Visibility.Visible) return;

            if (type == "teleport") { await Teleport(icao); return; }
            // Filters the routes to the clicked departure airport and clears the text search
            // before reloading.
            if (type == "airport") { FilterDep.Text = icao; FilterQ.Text = ""; await LoadRoutes(); return; }
            if (type == "dest")
            {
                // a destination on the network map highlights the booking it belongs to
                if (RoutesGrid.ItemsSource is List<RouteInfo> rs)
                {
                    // Selects the first listed route that arrives at the clicked airport; when
                    // none matches, nothing changes.
                    var match = rs.FirstOrDefault(x => x.Arr == icao);
                    if (match != null)
                    {
                        RoutesGrid.SelectedItem = match;
                        RoutesGrid.ScrollIntoView(match);
                    }
                }
            }
        }
        catch (Exception ex) { Log.Warn("Map click failed", ex); }
    }

    private async Task Teleport(string icao)
    {
        if (FlightSession.Active != null)
        {
            // Tells the page the teleport did not happen before showing the reason.
            MapRun("teleportFailed()");
            MessageBox.Show(this, "Finish or cancel your flight before teleporting.", "SelvoDor ACARS");
            return;
        }
        try
        {
            // If the server returns no airport, the requested code is used as the new location.
            var airport = await Api.TeleportAsync(icao) ?? icao;
            if (_pilot != null) _pilot.CurrentAirport = airport;
            Log.Info($"Teleported to {airport}");
            MapRun($"setHere('{Js(airport)}')");
            FilterDep.Text = airport;
            FilterQ.Text = "";
            await LoadRoutes();
        }
        catch (ApiException ex)
        {
            MapRun("teleportFailed()");
            MessageBox.Show(this, ex.Message, "SelvoDor ACARS");
        }
    }

    private async Task LoadNetwork()
    {
        try
        {
            var data = await Api.NetworkAsync(AirlineQuery());
            // Kept as a ready-made call so that ShowView can replay it each time the routes view
            // returns.
            _networkJs = "showNetwork(" + JsonSerializer.Serialize(data, Api.Json) + ")";
            if (RoutesView.Visibility == Visibility.Visible) MapRun(_networkJs);
        }
        catch (Exception ex) { Log.Warn("Couldn't load the airport map", ex); }
    }

    private void ShowSpokes(List<RouteInfo> routes)
    {
        var dep = FilterDep.Text.Trim().ToUpperInvariant();
        // only when filtered to one departure - otherwise it would be every route in the network
        var home = routes.FirstOrDefault(r => r.Dep == dep && r.DepLat != null);
        if (dep.Length == 0 || home == null)
        {
            _spokesJs = null; _spokesDep = null;
            MapRun("clearSpokes()");
            return;
        }
        // Groups routes by arrival airport so each destination gets one spoke. For example, two
        // routes to LFPG and one to EHAM give two entries, with n of 2 and 1.
        var dests = routes.Where(r => r.Dep == dep && r.ArrLat != null && r.ArrLon != null)
            .GroupBy(r => r.Arr)
            .Select(g => new { icao = g.Key, name = g.First().ArrName, lat = g.First().ArrLat, lon = g.First().ArrLon, n = g.Count() })
            .ToList();
        // The last argument is true only when the departure differs from the previous call.
        var changed = _spokesDep != dep; _spokesDep = dep;
        _spokesJs = $"showSpokes('{Js(dep)}',{N(home.DepLat!.Value)},{N(home.DepLon!.Value)}," +
                    JsonSerializer.Serialize(dests) + "," + (changed ? "true" : "false") + ")";
        if (RoutesView.Visibility == Visibility.Visible) MapRun(_spokesJs);
    }

    private static void OpenExternal(string uri)
    {
        // Only http and https addresses are opened, and any failure to start the browser is
        // swallowed.
        if (uri != null && (uri.StartsWith("https://") || uri.StartsWith("http://")))
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
            catch { }
        }
    }

    // ------------------------------------------------------------------ map helpers
    private void MapRun(string js, bool queueIfNotReady = true)
    {
        if (_mapReady) { _ = Map.ExecuteScriptAsync(js); return; }
        if (!queueIfNotReady) return;
        // The queue is capped: once it holds more than 20 scripts the oldest is dropped before
        // adding, so at most 21 wait for the page.
        if (_mapPending.Count > 20) _mapPending.RemoveAt(0);
        _mapPending.Add(js);
    }

    /// <summary>
    /// Strips backslashes and single quotes so the value cannot end the single-quoted literal it is
    /// placed in. For example, O'Hare becomes OHare.
    /// </summary>
    private static string Js(string s) => (s ?? "").Replace("\\", "").Replace("'", "");
    /// <summary>
    /// Uses the invariant culture so the decimal separator is always a dot, since a comma would
    /// split the script's argument list. Values keep at most five decimals; for example, 51.4700223
    /// becomes "51.47002".
    /// </summary>
    private static string N(double v) => v.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);

    private void ShowRouteOnMap(RouteInfo? r)
    {
        // Draws the route only when all four coordinates are known. A null route clears the map,
        // and a route without coordinates clears it with an explanatory message.
        if (r?.DepLat != null && r.DepLon != null && r.ArrLat != null && r.ArrLon != null)
            MapRun($"showRoute('{Js(r.Dep)}',{N(r.DepLat.Value)},{N(r.DepLon.Value)},'{Js(r.Arr)}',{N(r.ArrLat.Value)},{N(r.ArrLon.Value)})");
        else if (r == null)
            MapRun("clearRoute()");
        else
            MapRun("clearRoute('No map position for this route yet')");
    }

    // Keep the aircraft (when live) and the actual flown track on the map.
    private void UpdateMapAircraft()
    {
        var flight = FlightSession.Active;
        if (flight == null)
        {
            // _mapFlightId is reset to zero and the track is cleared once when the flight ends,
            // not on every tick.
            if (_mapFlightId != 0) { _mapFlightId = 0; MapRun("clearTrack()"); }
            // with no flight being tracked, still put your plane on the map from the live sim
            var simD = SimManager.Current?.Connected == true ? SimManager.Current.Last : null;
            bool visibleS = FlightView.Visibility == Visibility.Visible || InfoView.Visibility == Visibility.Visible;
            // Shows the plane at most every three seconds, only while the flight or info view is
            // on screen.
            if (simD != null && visibleS && _mapReady && (DateTime.UtcNow - _lastMapPos).TotalSeconds >= 3)
            {
                // Skips a fix whose latitude and longitude are both within 0.0001 of zero, which
                // is treated as having no position.
                if (Math.Abs(simD.Lat) > 0.0001 || Math.Abs(simD.Lon) > 0.0001)
                {
                    _lastMapPos = DateTime.UtcNow;
                    // Position updates are never queued, so the page never replays old positions
                    // once it loads.
                    MapRun($"showPlane({N(simD.Lat)},{N(simD.Lon)},{N(simD.Hdg)},true)", queueIfNotReady: false);
                }
            }
            return;
        }
        // A new flight id clears the previous flight's track, and in the flight view it also
        // redraws that flight's route.
        if (_mapFlightId != flight.FlightId)
        {
            _mapFlightId = flight.FlightId;
            MapRun("clearTrack()");
            if (FlightView.Visibility == Visibility.Visible) ShowRouteOnMap(flight.Route);
        }
        var d = flight.Tracker.Last;
        if (d == null || !_mapReady || (DateTime.UtcNow - _lastMapPos).TotalSeconds < 3) return;
        if (Math.Abs(d.Lat) < 0.0001 && Math.Abs(d.Lon) < 0.0001) return;
        _lastMapPos = DateTime.UtcNow;
        bool visible = FlightView.Visibility == Visibility.Visible || InfoView.Visibility == Visibility.Visible;
        // Sends the position with a visibility flag, so the track keeps updating even while
        // another view is open.
        MapRun($"setAircraft({N(d.Lat)},{N(d.Lon)},{N(d.Hdg)},{(visible ? "true" : "false")})", queueIfNotReady: false);
    }
}
