/*
 * Builds the main window's start-up path and its page switching. The constructor restores saved
 * settings into the controls, starts the sim link, traffic and call services, wires cabin audio
 * and session events, and starts a one-second timer for status, map, plan and auto-file checks.
 * After layout, OnLoaded starts the map web view, deals with leftover crash reports, checks the
 * server config and minimum version, restores the stored sign-in, offers to resume an unfinished
 * flight, then checks for updates in the background. ShowView is the one switch between pages: it
 * shows one view, collapses the rest, and sets menu highlights, sub-tabs and where the map sits.
 * Script calls held in _mapPending are replayed once the map page reports a successful load.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using WelneRix.Audio;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Live;
using WelneRix.Sim;

namespace WelneRix.Ui;

public partial class MainWindow : Window
{
    private readonly DispatcherTimer _crewTimer = new() { Interval = System.TimeSpan.FromSeconds(4) };
    /// <summary>
    /// MinValue is earlier than any real time, so a due-time check against this value passes at
    /// once until a real time is stored.
    /// </summary>
    private DateTime _nextIdlePoll = DateTime.MinValue;
    private DateTime _crewPausedUntil = DateTime.MinValue;
    private readonly HashSet<int> _invitesDone = [];
    /// <summary>
    /// Drives the once-a-second refresh wired in the constructor and is started there.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = System.TimeSpan.FromSeconds(1) };
    private readonly List<string> _mapPending = [];   // map calls queued until the page has loaded
    private DateTime _lastMapPos = DateTime.MinValue;

    private List<CharterAirline> _charters = [];
    private List<WetLeaseLessee> _wetLease = [];
    private bool _charterOk = true;

    private int _planCallsignRoute = -1;
    private readonly DispatcherTimer _planTimer = new() { Interval = System.TimeSpan.FromSeconds(10) };
    private DateTime _autoFileRetryAt = DateTime.MinValue;

    private DateTime _crewSaveAt = DateTime.MinValue;
    private DateTime _volumeSaveAt = DateTime.MinValue;

    private PilotInfo? _pilot;
    private AirlineGroup? _group;
    private RouteInfo? _route, _planRoute;          // the route on the plan panel; the one the planner is out for
    private Ofp? _ofp;
    private Booking? _booking;
    private System.Text.Json.Nodes.JsonNode? _logbook, _upcoming;
    private CallAudio? _micTest;
    private PttCapture? _pttCapture;
    private DispatcherTimer? _pttCaptureTimer;
    /// <summary>
    /// These ints start at 0 until code assigns them.
    /// </summary>
    private int _pttCaptureSlot, _mapFlightId, _summaryFor, _historyFor;
    private DateTime _pttCaptureUntil, _planSince;
    private StackPanel? _moneyHost;
    private FrameworkElement? _afterIntro;
    private Snow? _snow;
    private string? _spokesJs, _spokesDep, _networkJs, _planUrl, _depNote, _depNoteFor, _upcomingJson, _infoKey, _planCallsign, _pickedAircraftReg;
    private bool _loadingAudio, _loadingCalls, _loadingAirlines, _loadingUnits, _pdfBusy, _filing, _mapReady, _menuOn, _historyLoaded, _dnd,
        _xpLabelsReady, _plannerReady, _planChecking, _introStarted, _introShown, _efbStarted, _crewHooked;

    public MainWindow()
    {
        InitializeComponent();

        // Never open taller than the screen's visible work area, so the window frame
        // and its grip are always reachable (the design layout itself is unchanged).
        var work = SystemParameters.WorkArea;
        // Example: a 1200-pixel design height on a 1040-pixel work area becomes 1000, leaving 40
        // pixels spare. A smaller design size is kept as it is.
        Width = System.Math.Min(Width, work.Width - 40d);
        Height = System.Math.Min(Height, work.Height - 40d);

        // Settings must be loaded before any of the lines below read Settings.Current.
        Settings.Load();
        VersionText.Text = "v" + Program.Version;
        LoginUser.Text = Settings.Current.Username;
        SimBriefBox.Text = Settings.Current.SimBriefId;
        XpPortBox.Text = Settings.Current.XPlanePort.ToString();
        (Settings.Current.SimMode == "fsuipc" ? SimFsuipc : Settings.Current.SimMode == "xplane" ? SimXplane : SimAuto).IsChecked = true;

        // Audio settings are loaded before the crew, comm and cabin audio setup further down.
        LoadAudioSettings();
        ChristmasPanel.Visibility = Splash.ChristmasSeason ? Visibility.Visible : Visibility.Collapsed;
        ChristmasIntroBox.IsChecked = Settings.Current.ChristmasIntro;

        InitCrew();
        InitComm();
        // The flag is raised only while the unit list is filled and preset, so code that reacts to
        // a selection change can tell this setup apart from a user choice.
        _loadingUnits = true;
        CargoUnitBox.Items.Add("kg");
        CargoUnitBox.Items.Add("lb");
        // Any stored value other than "lb", including an empty or unknown one, falls back to kg.
        CargoUnitBox.SelectedItem = Settings.Current.CargoUnits == "lb" ? "lb" : "kg";
        _loadingUnits = false;

        // The sim instance returned here is the one whose Data and ConnectionChanged events are
        // wired below.
        var sim = SimManager.Start();
        StartLiveTraffic();
        StartCalls();

        // If audio setup throws, only a warning is logged and start-up carries on without cabin
        // audio. The Data handler below uses a null-conditional call, so a missing
        // CabinAudio.Current is tolerated.
        try
        {
            CabinAudio.Init(new AudioEngine());
            CabinAudio.Current!.ManifestCall = ManifestCall;
            var cabin = CabinAudio.Current!;
            // Each callback goes through Dispatcher.InvokeAsync, so popups and sharing run on the
            // window's thread whichever thread raises them.
            cabin.CrewShow = p => Dispatcher.InvokeAsync(() => CrewPopup.Show(cabin, this, p));
            cabin.CrewHide = () => Dispatcher.InvokeAsync(CrewPopup.CloseOpen);
            cabin.CrewShared = id => Dispatcher.InvokeAsync(() => ShareAction("crew_" + id));
        }
        catch (System.Exception ex) { Log.Warn("Onboard audio unavailable", ex); }

        // No dispatcher hop is made here, so Tick runs on whichever thread raises Data. The
        // tracker state is passed as null when no flight is active.
        sim.Data += d =>
        {
            CabinAudio.Current?.Tick(d, FlightSession.Active?.Tracker?.S);
        };
        sim.ConnectionChanged += (_, _) => Dispatcher.InvokeAsync(UpdateStatusBar);
        AirlineThemes.Changed += () => MapRun(AirlineThemes.MapJs(AirlineThemes.Current), true);
        // A flight starting or ending re-applies the current menu state and refreshes the flight
        // view and status bar. The info view is refreshed only if it is the page on screen.
        FlightSession.ActiveChanged += () => Dispatcher.InvokeAsync(() =>
        {
            SetMenuEnabled(_menuOn);
            UpdateFlightView();
            UpdateStatusBar();
            if (InfoView.Visibility == Visibility.Visible) UpdateInfoView();
        });

        // Each tick refreshes status and map. The plan check runs only while both the routes view
        // and its plan panel are visible, and the flight view refreshes only while it is shown.
        _timer.Tick += (_, _) =>
        {
            UpdateStatusBar();
            UpdateMapAircraft();
            if (RoutesView.Visibility == Visibility.Visible && PlanPanel.Visibility == Visibility.Visible)
                CheckPlan();
            if (FlightView.Visibility == Visibility.Visible)
                UpdateFlightView();
            CheckAutoFile();
        };
        _timer.Start();

        // Network and dialog work waits for Loaded, so the constructor returns quickly.
        Loaded += OnLoaded;
        Closing += OnClosing;
        ContentRendered += (_, _) =>
        {
            // ContentRendered can fire more than once, and _introShown keeps the splash to a
            // single showing.
            if (!_introShown) { _introShown = true; Splash.Show(this); }
        };
        // Start on the login page with the menu disabled. Signing in or resuming a flight moves on
        // from here.
        ShowView(LoginView);
        SetMenuEnabled(false);
    }

    /// <summary>
    /// Runs after the window has loaded. The steps below run in order: crash report, config and
    /// version check, sign-in restore, saved-flight resume, then the update check.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Start the map's web engine as early as possible.
        _ = InitMapAsync();
        try
        {
            // A leftover report is either sent or discarded, so the question does not come back
            // next time.
            if (Crash.Unsent().Length > 0)
            {
                if (MessageBox.Show(this,
                    "SelvoDor ACARS closed unexpectedly last time. Send the crash report to SelvoDor?",
                    "SelvoDor ACARS", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) await Crash.SendUnsentAsync();
                else Crash.DiscardUnsent();
            }

            // Only ApiException is caught here, so a failed config fetch still lets the stored
            // sign-in be restored below.
            try
            {
                var cfg = await Api.ConfigAsync();
                SetUpcoming(cfg?["upcoming"]);
                var minVer = cfg?["min_version"]?.GetValue<string>();
                // Version compares part by part as numbers. Example: minimum "1.9.2" against
                // program "1.10.0" compares 10 with 9, so the program is not too old, although a
                // plain string compare would say it is.
                if (minVer != null && new Version(Program.Version) < new Version(minVer))
                {
                    MessageBox.Show(this, $"This version of SelvoDor ACARS ({Program.Version}) is too old. Version {minVer} or newer is needed - updating now.",
                        "Update needed", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Passing true asks the updater to install. Item2 is the message half of the
                    // (available, message) tuple it returns.
                    UpdateText.Text = (await Updater.CheckAsync(true)).Item2;
                }
            }
            catch (ApiException ex) { Log.Warn("Config check failed: " + ex.Message); }

            var token = Settings.Current.GetToken();
            // Without a stored token, the login page stays up.
            if (!string.IsNullOrEmpty(token))
            {
                Api.Token = token;
                try
                {
                    _pilot = await Api.MeAsync();
                    await ShowSignedIn();
                }
                catch (ApiException ex) when (ex.Status == 401 || ex.Status == 403)
                {
                    // Token no longer valid or refused - stay on Login.
                    Api.Token = null;
                    Settings.Current.SetToken(null);
                    // A 403 shows the server's own message. A 401 shows a generic expiry notice.
                    LoginError.Text = ex.Status == 403 ? ex.Message : "Your sign-in has expired - please sign in again.";
                }
                catch (ApiException ex)
                {
                    // Server problem (deploy in progress, hiccup, timeout): keep them
                    // signed in - don't drop to Login and force a needless re-login.
                    LoginError.Text = "";
                    _pilot = new PilotInfo { Username = Settings.Current.Username, Name = Settings.Current.Username };
                    await ShowSignedIn();
                    RoutesInfo.Text = ex.Message;
                }
            }

            // Resume a flight left unfinished (closed window, PC off).
            var saved = FlightSession.LoadSaved();
            // A saved flight is offered even when not signed in; the message only adds a prompt to
            // sign in first.
            if (saved != null)
            {
                if (!Api.SignedIn)
                    MessageBox.Show(this, $"You have an unfinished flight ({saved.Route.Callsign}). Sign in to carry on with it.",
                        "SelvoDor ACARS", MessageBoxButton.OK, MessageBoxImage.Information);
                ResumeSaved(saved);
            }
            else if (Api.SignedIn)
            {
                OfferCancelLeftover(false);
            }

            // Check for updates - then ask whether to install, rather than surprising
            // someone who is mid-flight by replacing the program while they're flying.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                var (available, msg) = await Updater.CheckAsync(false);
                await Dispatcher.InvokeAsync(() =>
                {
                    UpdateText.Text = msg;
                    // The install prompt is skipped while a flight is active. The update message
                    // is still shown in UpdateText either way.
                    if (available && FlightSession.Active == null &&
                        MessageBox.Show(this, msg + " Install it now? ACARS will restart.",
                            "SelvoDor ACARS", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                        _ = Updater.CheckAsync(true);
                });
            });
        }
        catch (System.Exception ex)
        {
            // Must never throw out of an async void handler - it'd take the
            // whole app down.
            Crash.Handle(ex, "startup", false);
        }
    }

    /// <summary>Resume a saved flight when the app starts.</summary>
    private void ResumeSaved(FlightSession saved)
    {
        // Both answers call Resume first: keeping it continues tracking, while cancelling needs it
        // to be the active session for CancelActive to act on it.
        var keep = MessageBox.Show(this,
            $"Carry on with your flight {saved.Route.Callsign} ({saved.Route.Dep} → {saved.Route.Arr})?" +
            "\n\nYes: keep tracking it.\nNo: cancel it.",
            "Unfinished flight", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (keep == MessageBoxResult.Yes)
        {
            saved.Resume();
            // The theme is applied before the flight view is shown.
            ThemeForFlight(saved);
            ShowView(FlightView);
        }
        else
        {
            // Pass it through the session first, so CancelActive finds it.
            saved.Resume();
            CancelActive(false);
        }
    }

    /// <summary>
    /// Runs before the window closes. Answering anything but Yes cancels the close and leaves every
    /// service running.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        var session = FlightSession.Active;
        if (session != null)
        {
            if (MessageBox.Show(this,
                "A flight is in progress. Close anyway?\n\nIt's saved - open ACARS again and you can carry on where you left off.",
                "SelvoDor ACARS", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            { e.Cancel = true; return; }
            // The flight is saved before the services below stop, so it can be offered again on
            // the next start.
            session.SaveNow();
        }
        SimManager.Current?.Stop();
        // Each of these stops is wrapped on its own, so one that throws does not keep the services
        // after it from being stopped.
        try { MsfsTraffic.Current?.Stop(); } catch { }
        try { ParkedTraffic.Current?.Stop(); } catch { }
        try { XPlaneTraffic.Current?.Stop(); } catch { }
        LiveClient.Current?.Stop();
        try { AtcClient.Current?.Stop(); } catch { }
        try { CallClient.Current?.Stop(); } catch { }
    }

    /// <summary>
    /// The snow animation is created on first use and only runs while the welcome page is on
    /// screen, in season, with the Christmas intro setting on. ShowView calls this on every switch,
    /// so leaving the welcome page stops it.
    /// </summary>
    private void UpdateSnow()
    {
        try
        {
            _snow ??= new Snow(SnowCanvas);
            _snow.Run(WelcomeView.Visibility == Visibility.Visible && Splash.ChristmasSeason
                      && Settings.Current.ChristmasIntro);
        }
        catch (System.Exception ex) { Log.Warn("Snow failed", ex); }
    }

    // --- View switching ---------------------------------------------------------

    private void ShowView(FrameworkElement view)
    {
        // Every listed view except the chosen one is collapsed. A view missing from this list
        // would be left as it was.
        foreach (var v in new FrameworkElement[] { LoginView, WelcomeView, RoutesView, FlightView, InfoView, SettingsView,
            EfbView, SummaryView, PlannerView, HistoryView, LogbookView, IntroView, CommView })
            v.Visibility = ReferenceEquals(v, view) ? Visibility.Visible : Visibility.Collapsed;
        // The intro is stopped whenever any other page is shown.
        if (!ReferenceEquals(view, IntroView)) StopIntro();
        UpdateSnow();

        // Menu highlight: Flight covers the inflight pages, Route plan covers planning.
        NavFlight.Tag = ReferenceEquals(view, FlightView) || ReferenceEquals(view, InfoView) || ReferenceEquals(view, SummaryView) ? "active" : null;
        NavRoutes.Tag = ReferenceEquals(view, RoutesView) || ReferenceEquals(view, WelcomeView) || ReferenceEquals(view, PlannerView) ? "active" : null;
        UpdateAirlineBar(view);
        NavSettings.Tag = ReferenceEquals(view, SettingsView) ? "active" : null;
        NavEfb.Tag = ReferenceEquals(view, EfbView) ? "active" : null;
        NavComm.Tag = ReferenceEquals(view, CommView) ? "active" : null;
        NavProfile.Tag = ReferenceEquals(view, HistoryView) || ReferenceEquals(view, LogbookView) ? "active" : null;

        ShowSectionHead(view);
        if (ReferenceEquals(view, CommView))
        {
            // Rebuild from the stored log each open, so a message that arrived while
            // Comm wasn't the page on screen (say, mid-flight) is always there.
            RenderInbox();
            Inbox.MarkAllRead();
        }
        // The EFB web view is started only the first time its page is opened. _efbStarted stops a
        // second start.
        if (ReferenceEquals(view, EfbView) && !_efbStarted) { _efbStarted = true; _ = InitEfbAsync(); }
        // Routes places the map on top, flight and info place it at the side, and every other page
        // hides it.
        PlaceMap(ReferenceEquals(view, RoutesView) ? "top" : ReferenceEquals(view, FlightView) || ReferenceEquals(view, InfoView) ? "side" : "none");
        if (ReferenceEquals(view, FlightView) || ReferenceEquals(view, InfoView))
        {
            MapRun("setMode('flight')", true);
            if (ReferenceEquals(view, FlightView)) UpdateFlightView(); else UpdateInfoView();
            // An active flight's route wins. Without one, the info page falls back to the selected
            // route, and the flight page passes null.
            var rt = FlightSession.Active?.Route ?? (ReferenceEquals(view, InfoView) ? _route : null);
            ShowRouteOnMap(rt);
            // Setting this to MinValue marks the last map position update as long ago.
            _lastMapPos = DateTime.MinValue;
        }
        else if (ReferenceEquals(view, RoutesView))
        {
            MapRun("setMode('routes')", true);
            if (_networkJs is not null) MapRun(_networkJs, true);
            // The stored spokes script is replayed with its final true argument swapped for false.
            if (_spokesJs is not null) MapRun(_spokesJs.Replace(",true)", ",false)"), true);
            ShowRouteOnMap(_route);
        }
    }

    /// The map sits above the content ("top"), beside it ("side") or is hidden ("none").
    private void PlaceMap(string where)
    {
        // Row 2 holds the page content and always gets one star of height, so the map row's star
        // value is a ratio to it.
        var content = ContentGrid.RowDefinitions[2];
        content.Height = new GridLength(1, GridUnitType.Star);
        MapPane.Visibility = where == "none" ? Visibility.Collapsed : Visibility.Visible;
        if (where == "top")
        {
            MapCol.Width = new GridLength(0);
            Grid.SetRow(MapPane, 0);
            Grid.SetRowSpan(MapPane, 1);
            Grid.SetColumn(MapPane, 0);
            Grid.SetColumnSpan(MapPane, 2);
            MapPane.BorderThickness = new Thickness(0);
            // The saved ratio is clamped to 0.25–3. Example: a stored 5 becomes 3, so the map
            // takes three parts of height to the content's one.
            var ratio = System.Math.Clamp(Settings.Current.MapTopRatio, 0.25, 3d);
            MapRow.Height = new GridLength(ratio, GridUnitType.Star);
            MapRow.MinHeight = 160;
            content.MinHeight = 200;
            SplitRow.Height = new GridLength(6);
            MapSplitter.Visibility = Visibility.Visible;
            return;
        }
        // Side and none share this layout: the map row and splitter collapse and the map spans
        // rows 0–2 in column 1.
        MapRow.Height = new GridLength(0);
        MapRow.MinHeight = 0;
        content.MinHeight = 0;
        SplitRow.Height = new GridLength(0);
        MapSplitter.Visibility = Visibility.Collapsed;
        Grid.SetRow(MapPane, 0);
        Grid.SetRowSpan(MapPane, 3);
        Grid.SetColumn(MapPane, 1);
        Grid.SetColumnSpan(MapPane, 1);
        MapPane.BorderThickness = new Thickness(1, 0, 0, 0);
        // Side gives the map column 0.62 star. None collapses that column as well as hiding the
        // pane.
        MapCol.Width = where == "side" ? new GridLength(0.62, GridUnitType.Star) : new GridLength(0);
    }

    private void MapSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // The ratio saved is map height over content height. Example: a 300-pixel map above 600
        // pixels of content stores 0.5.
        var below = ContentGrid.RowDefinitions[2].ActualHeight;
        // A content height under one pixel would make the division meaningless, so nothing is
        // saved then.
        if (below < 1) return;
        Settings.Current.MapTopRatio = System.Math.Clamp(MapRow.ActualHeight / below, 0.25, 3d);
        Settings.Current.Save();
    }

    private void ShowSectionHead(FrameworkElement view)
    {
        // Tab adds a sub-tab button that is marked active when on is set, and runs go on click.
        void Tab(string text, bool on, Action go)
        {
            var b = new Button { Content = text, Style = (Style)FindResource("SubTab"), Tag = on ? "active" : null };
            b.Click += (_, _) => go();
            SubTabs.Children.Add(b);
        }

        // The tabs are rebuilt on every view switch, so no tab is left over from the previous
        // page.
        SubTabs.Children.Clear();
        ProfileCard.Visibility = Visibility.Collapsed;
        if (ReferenceEquals(view, FlightView) || ReferenceEquals(view, InfoView))
        {
            Tab("Live flight", ReferenceEquals(view, FlightView), () => ShowView(FlightView));
            Tab("Flight info", ReferenceEquals(view, InfoView), () => ShowView(InfoView));
        }
        else if (ReferenceEquals(view, LogbookView) || ReferenceEquals(view, HistoryView))
        {
            ProfileCard.Visibility = Visibility.Visible;
            RenderProfileCard();
            // These handlers are called with null sender and args, so they must not read either.
            Tab("Logbook", ReferenceEquals(view, LogbookView), () => NavLogbook_Click(null!, null!));
            Tab("Previous flights", ReferenceEquals(view, HistoryView), () => NavHistory_Click(null!, null!));
        }
        // The section head shows only for pages that added tabs; every other page hides it.
        SectionHead.Visibility = SubTabs.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // --- Navigation --------------------------------------------------------------

    private void NavProfile_Click(object sender, RoutedEventArgs e) => NavLogbook_Click(sender, e);
    private void NavEfb_Click(object sender, RoutedEventArgs e) { ShowView(EfbView); PostEfbPilotInfo(); }

    /// Tell the EFB who's flying and in which aircraft.
    private void PostEfbPilotInfo()
    {
        try
        {
            // Nothing is sent until the EFB web view exists and a pilot is signed in.
            if (Efb?.CoreWebView2 == null || !Api.SignedIn || _pilot == null) return;
            // The registration comes from the active flight's aircraft, then from the aircraft
            // picker, and is empty if neither has one.
            var registration = FlightSession.Active?.Aircraft?.Registration
                            ?? (AircraftBox.SelectedItem as AircraftInfo)?.Registration ?? "";
            Efb.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(new
            { type = "pilot-info", name = _pilot.Name ?? "", username = _pilot.Username ?? "", reg = registration }));
        }
        catch (System.Exception ex) { Log.Warn("EFB pilot info failed", ex); }
    }

    /// <summary>
    /// The EFB web view serves the bundled Ui folder from a virtual host. Any navigation outside
    /// that origin is cancelled and opened externally instead.
    /// </summary>
    private async Task InitEfbAsync()
    {
        try
        {
            await WebEnv.StartAsync(env => Efb.EnsureCoreWebView2Async(env), "EFB");
            var c = Efb.CoreWebView2;
            c.Settings.AreDevToolsEnabled = false;
            c.Settings.IsStatusBarEnabled = false;
            c.SetVirtualHostNameToFolderMapping("acars.efb", Path.Combine(AppContext.BaseDirectory, "Ui"), CoreWebView2HostResourceAccessKind.Allow);
            c.NewWindowRequested += (_, a) => { a.Handled = true; OpenExternal(a.Uri); };
            c.NavigationStarting += (_, a) =>
            {
                if (!a.Uri.StartsWith("https://acars.efb/", StringComparison.OrdinalIgnoreCase)) { a.Cancel = true; OpenExternal(a.Uri); }
            };
            c.WebMessageReceived += Efb_WebMessageReceived;
            c.Navigate("https://acars.efb/efb.html");
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Without the runtime, the EFB is hidden and a note explains why. Other failures are
            // also logged.
            Efb.Visibility = Visibility.Collapsed;
            EfbNote.Text = "The EFB needs the Microsoft Edge WebView2 Runtime (free from Microsoft).";
            EfbNote.Visibility = Visibility.Visible;
        }
        catch (System.Exception ex)
        {
            Efb.Visibility = Visibility.Collapsed;
            EfbNote.Text = "The EFB couldn't start.";
            EfbNote.Visibility = Visibility.Visible;
            Log.Warn("EFB failed to start", ex);
        }
    }

    /// Start the map's WebView2 and load the bundled map page.
    private async Task InitMapAsync()
    {
        try
        {
            // The map follows the same pattern as the EFB, and adds the default context menus
            // turned off and layer and click messages from the page.
            await WebEnv.StartAsync(env => Map.EnsureCoreWebView2Async(env), "Map");
            var c = Map.CoreWebView2;
            c.Settings.AreDefaultContextMenusEnabled = false;
            c.Settings.AreDevToolsEnabled = false;
            c.Settings.IsStatusBarEnabled = false;
            // bundled UI files come from a fixed https origin
            c.SetVirtualHostNameToFolderMapping("acars.map", Path.Combine(AppContext.BaseDirectory, "Ui"), CoreWebView2HostResourceAccessKind.Allow);
            c.NewWindowRequested += (_, a) => { a.Handled = true; OpenExternal(a.Uri); };
            // Click/layer messages from map.html.
            c.WebMessageReceived += OnMapMessage;
            // Only our own pages may load; anything else opens in the user's browser.
            c.NavigationStarting += (_, a) =>
            {
                if (!a.Uri.StartsWith("https://acars.map/", StringComparison.OrdinalIgnoreCase))
                { a.Cancel = true; OpenExternal(a.Uri); }
            };
            // This runs after every navigation. A failed load leaves _mapReady false, so script
            // calls keep waiting in the queue.
            c.NavigationCompleted += (_, a) =>
            {
                if (!a.IsSuccess) { Log.Warn($"Map page failed to load: {a.WebErrorStatus}"); return; }
                _mapReady = true;
                // On load, the saved layer and the flying state are applied before the queued
                // calls are replayed.
                _ = Map.ExecuteScriptAsync($"setMapLayer('{Js(Settings.Current.MapLayer)}');setFlying({(FlightSession.Active != null ? "true" : "false")})");
                foreach (var js in _mapPending) _ = Map.ExecuteScriptAsync(js);
                // The queue is cleared after replay, so a later navigation does not run the same
                // calls twice.
                _mapPending.Clear();
            };
            c.Navigate("https://acars.map/map.html");
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Only the map is disabled here. The rest of the window works without the runtime.
            Map.Visibility = Visibility.Collapsed;
            MapNote.Text = "The map needs the Microsoft Edge WebView2 Runtime (free from Microsoft). Everything else works without it.";
            MapNote.Visibility = Visibility.Visible;
            Log.Warn("WebView2 runtime not installed - map disabled");
        }
        catch (System.Exception ex)
        {
            Map.Visibility = Visibility.Collapsed;
            MapNote.Text = "The map couldn't start.";
            MapNote.Visibility = Visibility.Visible;
            Log.Warn("Map failed to start", ex);
        }
    }

    /// <summary>
    /// Map messages arrive as JSON with a type field. This handler is async void, so every step is
    /// inside the try block.
    /// </summary>
    private async void OnMapMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            var msg = System.Text.Json.Nodes.JsonNode.Parse(e.WebMessageAsJson);
            var type = msg?["type"]?.GetValue<string>();
            if (type == "layer")
            {
                // A missing layer id is stored as "dark".
                Settings.Current.MapLayer = msg?["id"]?.GetValue<string>() ?? "dark";
                Settings.Current.Save();
                return;
            }
            var icao = msg?["icao"]?.GetValue<string>();
            // Every other message type needs an airport code and is ignored unless the routes page
            // is on screen.
            if (string.IsNullOrEmpty(icao) || RoutesView.Visibility != Visibility.Visible) return;
            if (type == "teleport") { await Teleport(icao); return; }
            if (type == "airport") { await PickAirport(icao); return; }
            if (type == "dest")
            {
                // The first route arriving at the clicked airport is selected and scrolled into
                // view. Nothing happens if the grid is not bound to a List<RouteInfo> or no route
                // matches.
                if (RoutesGrid.ItemsSource is List<RouteInfo> list &&
                    list.FirstOrDefault(r => r.Arr == icao) is { } row)
                {
                    RoutesGrid.SelectedItem = row;
                    RoutesGrid.ScrollIntoView(row);
                }
            }
        }
        catch (System.Exception ex) { Log.Warn("Map click failed", ex); }
    }
}
