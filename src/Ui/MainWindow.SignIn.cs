/*
 * Carries the main window from sign-in to route browsing: the sign-in form, an optional welcome
 * video in an embedded WebView2, the welcome screen with one tile per airline group, and the first
 * setup of the routes view. Login_Click stores the pilot and token and awaits ShowSignedIn. On a
 * first sign-in with no active flight, it plays the video only if the pilot has no flights yet.
 * The video hands back through FinishIntro to the view saved in _afterIntro, else the flight view,
 * else the welcome screen. A tile click runs PickGroup, which themes the app, refills the airline
 * filter, chooses a starting FROM airport and then loads the route data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WelneRix.Core;
using WelneRix.Flight;
using Res = WelneRix.Ui.Theme;

namespace WelneRix.Ui;

public partial class MainWindow
{
    // The icons across the top of the app: what to do when each is clicked.
    private void NavFlight_Click(object sender, RoutedEventArgs e) => ShowView(FlightView);
    private void NavInfo_Click(object sender, RoutedEventArgs e) => ShowView(InfoView);
    private void NavSettings_Click(object sender, RoutedEventArgs e)
    {
        // The account line needs both the API's signed-in flag and a held pilot record; if either
        // is missing it falls back to "Not signed in".
        AccountText.Text = Api.SignedIn && _pilot != null
            ? $"Signed in as {_pilot.Name} ({_pilot.Username}) · flies {string.Join(", ", _pilot.PilotAirlines)}"
            : "Not signed in";
        // The voice load is started and its task discarded, so Settings opens without waiting for
        // it.
        if (Api.SignedIn)
            _ = LoadCrewVoicesAsync();   // quietly top up the crew voice clips
        ShowView(SettingsView);
    }

    // Sign-in.

    private void LoginPin_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in the PIN box reuses the button handler, passing the key event args as the routed
        // args they derive from.
        if (e.Key == System.Windows.Input.Key.Enter) Login_Click(sender, e);
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        // Both fields are trimmed, so whitespace-only input counts as empty and stops here before
        // any network call.
        string user = LoginUser.Text.Trim();
        string pin = LoginPin.Password.Trim();
        if (user.Length == 0 || pin.Length == 0)
        {
            LoginError.Text = "Enter your username and PIN.";
            return;
        }

        // The button stays disabled while the call is awaited, so a second click can't start a
        // second sign-in; the finally block re-enables it on every outcome.
        LoginButton.IsEnabled = false;
        LoginError.Text = "";
        try
        {
            // The username and token are saved to Settings only after LoginAsync returns, and
            // _pilot is set before ShowSignedIn runs.
            _pilot = await Api.LoginAsync(user, pin);
            Settings.Current.Username = _pilot.Username;
            Settings.Current.SetToken(Api.Token);
            // The PIN is cleared only on success; after a failure it stays in the box for a retry.
            LoginPin.Clear();
            await ShowSignedIn();
            // The video is considered only on a first sign-in with no flight session running, so
            // it never covers an active flight.
            if (Api.FirstSignIn && FlightSession.Active == null)
                await MaybeShowIntroAsync();
        }
        catch (ApiException ex)
        {
            // An ApiException's message is shown as it stands; any other failure gets generic text
            // and goes to the log.
            LoginError.Text = ex.Message;
        }
        catch (Exception ex)
        {
            LoginError.Text = "Something went wrong signing in.";
            Log.Error("Sign-in failed", ex);
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    // A new pilot's first sign-in on a fresh install plays the welcome video.
    private async Task MaybeShowIntroAsync()
    {
        try
        {
            // A null or empty flight list plays the video; any failure here is only logged, and no
            // video plays.
            var flights = await Api.MyFlightsAsync();
            if (flights != null && flights.Count > 0) return;   // an old friend
            Log.Info("New pilot: showing the welcome video");
            // Passing null sends FinishIntro to the flight view or the welcome screen rather than
            // a fixed view.
            await ShowIntroAsync(null);
        }
        catch (Exception ex) { Log.Warn("Welcome video check failed", ex); }
    }

    // The video again, from Settings.
    private void WatchIntro_Click(object sender, RoutedEventArgs e)
    {
        // From Settings the video returns to SettingsView; the task is not awaited.
        _ = ShowIntroAsync(SettingsView);
    }

    // Plays the welcome video full-screen, and goes back to the app when it ends.
    private async Task ShowIntroAsync(FrameworkElement? afterwards)
    {
        // The return view is stored first, because FinishIntro can be reached from the catch below
        // or from the page's done message.
        _afterIntro = afterwards;
        ShowView(IntroView);
        try
        {
            // WebView2 setup runs once per window, and the flag is raised before the await; later
            // plays only reload the page.
            if (!_introStarted)
            {
                _introStarted = true;
                await WebEnv.StartAsync(env => IntroWeb.EnsureCoreWebView2Async(env), "Welcome video");
                var web = IntroWeb.CoreWebView2;
                // Dev tools, status bar and default context menu are turned off on the embedded
                // view.
                web.Settings.AreDevToolsEnabled = false;
                web.Settings.IsStatusBarEnabled = false;
                web.Settings.AreDefaultContextMenusEnabled = false;
                // The page never opens windows of its own...
                web.NewWindowRequested += (_, a) => { a.Handled = true; };
                // ...it only reports volume changes and when it's over.
                web.WebMessageReceived += OnIntroMessage;
            }
            // Each play hides the note and shows the view again, undoing what an earlier failed
            // start left visible.
            IntroNote.Visibility = Visibility.Collapsed;
            IntroWeb.Visibility = Visibility.Visible;
            // The page is loaded from the string IntroHtml returns, fresh on every play.
            IntroWeb.CoreWebView2.NavigateToString(IntroHtml());
        }
        catch (Exception ex)
        {
            Log.Warn("Welcome video couldn't start", ex);
            IntroWeb.Visibility = Visibility.Collapsed;
            // A missing WebView2 runtime gets its own message; any other failure gets the generic
            // one.
            IntroNote.Text = ex is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException
                ? "The welcome video needs the Microsoft Edge WebView2 Runtime (free from Microsoft)."
                : "The welcome video couldn't start.";
            IntroNote.Visibility = Visibility.Visible;
            // The message stays up for 2.5 seconds before the app moves on.
            await Task.Delay(2500);
            FinishIntro();
        }
    }

    private void OnIntroMessage(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Messages are JSON objects with a "type"; any other type is ignored, and a parse
            // error is only logged.
            var msg = JsonNode.Parse(e.WebMessageAsJson);
            string? type = msg?["type"]?.GetValue<string>();
            if (type == "intro-volume")
            {
                // Volume is clamped to 0..1 and defaults to 0.8 when "v" is missing: 1.4 is stored
                // as 1 and -0.2 as 0. Settings are saved on every such message.
                Settings.Current.IntroVolume = Math.Clamp(msg!["v"]?.GetValue<double>() ?? 0.8, 0, 1);
                Settings.Current.Save();
            }
            else if (type == "intro-done")
            {
                // The optional "how" field is logged, falling back to "done".
                Log.Info("Welcome video " + (msg?["how"]?.GetValue<string>() ?? "done"));
                FinishIntro();
            }
        }
        catch (Exception ex) { Log.Warn("Welcome video message failed", ex); }
    }

    private void FinishIntro()
    {
        // Nothing happens unless the video view is on screen, so a second done message, or the
        // delayed catch path after the pilot has left, doesn't switch views.
        if (IntroView.Visibility != Visibility.Visible) return;
        var back = _afterIntro;
        // The stored return view is cleared, so it is used once.
        _afterIntro = null;
        if (back != null) ShowView(back);
        else if (FlightSession.Active != null) ShowView(FlightView);
        else ShowWelcome();
    }

    private void StopIntro()
    {
        // Pauses the page element with id "v"; the script swallows its own errors, and the
        // returned task is not awaited.
        try { IntroWeb?.CoreWebView2?.ExecuteScriptAsync("try{document.getElementById('v').pause()}catch(e){}"); }
        catch { }
    }

    // The welcome screen: one tile per airline.

    private void ShowWelcome()
    {
        AirlineThemes.Apply(AirlineThemes.SelvoDor);   // back to the neutral theme
        HelloText.Text = "Hello " + FirstName(_pilot) + "!";
        // Tiles are built only while the panel is empty, so later visits reuse them.
        if (AirlineTiles.Children.Count == 0) BuildAirlineTiles();
        ShowView(WelcomeView);
        RefreshUpcoming();
        // The last-flight card loads in the background; the welcome screen is shown before it
        // arrives.
        _ = LoadLastFlight();
    }

    // The tiles: one per pilot airline, one "explore all routes", and the ones
    // that aren't onboard yet, greyed out and marked Coming Soon.
    private Button AirlineTile(AirlineGroup g)
    {
        // The group's accent colour is used for the fallback name text and the tile border.
        var accent = new System.Windows.Media.SolidColorBrush(AirlineThemes.ColorOf(g.Accent));
        var stack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        // The "all" group shows the SelvoDor logo; with no logo found, the name is shown in
        // uppercase accent text instead.
        var source = g.IsAll ? AirlineLogos.Get("SelvoDor") : AirlineLogos.Get(g.LogoCode);
        if (source != null)
        {
            var logo = new Image
            {
                Source = source,
                Height = 40,
                MaxWidth = 130,
                Stretch = System.Windows.Media.Stretch.Uniform,
            };
            // High-quality scaling is set because logos are drawn down to 40 px tall.
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(logo, System.Windows.Media.BitmapScalingMode.HighQuality);
            // A plate behind it, so a transparent logo reads in the dark app.
            stack.Children.Add(new Border
            {
                Background = System.Windows.Media.Brushes.White,
                CornerRadius = new CornerRadius(0),
                Padding = new Thickness(10, 6, 10, 6),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Child = logo,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 8, ShadowDepth = 1.5, Direction = 270, Opacity = 0.55 },
            });
        }
        else
        {
            stack.Children.Add(new TextBlock
            {
                Text = g.Name.ToUpperInvariant(),
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = accent,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 6),
            });
        }
        // The name line is trimmed with an ellipsis, and its tooltip gives the full name; the
        // "all" tile has no tooltip.
        stack.Children.Add(new TextBlock
        {
            Text = g.IsAll ? "Explore All Routes" : g.Name,
            FontSize = 14.5,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = g.IsAll ? null : g.Name,
        });
        // Groups with several codes show CodesText, a single code is shown as it is, and no codes
        // gives an empty line.
        stack.Children.Add(new TextBlock
        {
            Text = g.IsAll ? "every SelvoDor airline"
                  : (g.Codes.Length > 1 ? g.CodesText : g.Codes.FirstOrDefault() ?? ""),
            FontSize = 11,
            Foreground = Res.Brush("InkDim"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        });
        // Tag carries the group, and the click awaits PickGroup for it.
        var b = new Button
        {
            Style = (Style)FindResource("AirlineTile"),
            Content = stack,
            Tag = g,
            Background = Res.Brush("RowA"),
            BorderBrush = accent,
        };
        b.Click += async (_, _) => await PickGroup(g);
        return b;
    }

    // A tile that's being onboarded. Same weight as the real ones but greyed and
    // switched off, so a pilot sees who's next without it looking clickable.
    private UIElement ComingSoonTile(string name, string logoCode)
    {
        var stack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        // Only a BitmapSource can be converted; any other image type, or none, leaves just the
        // name and "Coming Soon".
        if (AirlineLogos.Get(logoCode) is System.Windows.Media.Imaging.BitmapSource full)
        {
            // The logo in greyscale so the text colour does the work, and it
            // stops reading as a working link.
            var grey = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                full, System.Windows.Media.PixelFormats.Gray8, null, 0);
            grey.Freeze();
            var logo = new Image
            {
                Source = grey,
                Height = 40,
                MaxWidth = 130,
                Stretch = System.Windows.Media.Stretch.Uniform,
            };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(logo, System.Windows.Media.BitmapScalingMode.HighQuality);
            // A near-black plate instead of the white one used on live tiles.
            stack.Children.Add(new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 24, 24)),
                CornerRadius = new CornerRadius(0),
                Padding = new Thickness(10, 6, 10, 6),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Child = logo,
            });
        }
        stack.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Coming Soon",
            FontSize = 11,
            Foreground = Res.Brush("InkDim"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        });
        // Disabled, half-opaque and given no Click handler, so the tile can't be chosen.
        var b = new Button
        {
            Style = (Style)FindResource("AirlineTile"),
            Content = stack,
            IsEnabled = false,
            Opacity = 0.5,
            Background = Res.Brush("RowA"),
            BorderBrush = Res.Brush("Edge"),
            ToolTip = name + " is coming soon",
        };
        // WPF hides tooltips on disabled elements by default; this keeps the "coming soon" tip.
        ToolTipService.SetShowOnDisabled(b, true);
        return b;
    }

    // The last SelvoDor flight on the welcome screen: number, route, date, and
    // how it went.
    private async Task LoadLastFlight()
    {
        try
        {
            var flights = await Api.MyFlightsAsync();
            // Takes the first entry whose status is "completed", in the order the API returns
            // them; with none, the card is hidden.
            var last = flights?.FirstOrDefault(f => f?["status"]?.GetValue<string>() == "completed");
            if (last == null) { LastFlightCard.Visibility = Visibility.Collapsed; return; }
            // A missing id throws here, and the catch then hides the card.
            int id = last["id"]!.GetValue<int>();

            var detail = await Api.FlightSummaryAsync(id);
            var f = detail?["flight"];
            // Without a "flight" object the method returns and leaves the card as it was.
            if (f == null) return;

            var grid = LastFlightGrid;
            // The grid is rebuilt on every load: logo, a stretching text column, and three
            // auto-width stat columns.
            grid.Children.Clear();
            grid.ColumnDefinitions.Clear();
            foreach (var w in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto })
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = w });

            var dim = (Style)FindResource("Dim");
            var l = (Style)FindResource("Label");

            // Sets the column before adding, so each element lands in its slot.
            void Put(UIElement element, int column)
            {
                Grid.SetColumn(element, column);
                grid.Children.Add(element);
            }

            // A cell of the row: a small caption over the value.
            StackPanel Stat(string caption, string value, System.Windows.Media.Brush? brush = null)
            {
                var cell = new StackPanel
                {
                    Margin = new Thickness(24, 0, 0, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
                cell.Children.Add(new TextBlock { Text = caption, Style = l });
                var text = new TextBlock { Text = value, FontSize = 16, FontWeight = FontWeights.SemiBold };
                if (brush != null) text.Foreground = brush;
                cell.Children.Add(text);
                return cell;
            }

            // The airline's logo, to mark whose flight this was.
            if (AirlineLogos.Get(StrOf(f["airline"])) is System.Windows.Media.ImageSource al)
            {
                var plate = new Border
                {
                    Background = System.Windows.Media.Brushes.White,
                    CornerRadius = new CornerRadius(0),
                    Padding = new Thickness(6, 4, 6, 4),
                    Margin = new Thickness(0, 0, 18, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Child = new Image { Source = al, Height = 26, MaxWidth = 130 },
                };
                Put(plate, 0);
            }

            // Which flight, what for, and what happened in it.
            var left = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            left.Children.Add(new TextBlock { Text = "YOUR LAST FLIGHT", Style = l });
            var num = new TextBlock { FontSize = 18, TextTrimming = TextTrimming.CharacterEllipsis };
            // The flight number falls back to the callsign, then to "-".
            num.Inlines.Add(new System.Windows.Documents.Run(StrOf(f["flight_number"]) ?? StrOf(f["callsign"]) ?? "-") { FontWeight = FontWeights.Bold });
            num.Inlines.Add(new System.Windows.Documents.Run("   from " + StrOf(f["dep"]) + " to " + StrOf(f["arr"])));
            left.Children.Add(num);
            // The date (the server's UTC timestamp, shown in this PC's time).
            string? when = DateTime.TryParse(StrOf(last["completed_at"]), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var done)
                ? done.ToLocalTime().ToString("d MMM, HH:mm") : null;
            // A plain-text crew entry is read as that pilot's username.
            var crew = (f["crew"] as JsonArray ?? new JsonArray()).Select(c => c is JsonObject ? c : new JsonObject { ["username"] = StrOf(c) }).ToList();
            // Matching on the pilot's username ignores case.
            var meOn = crew.FirstOrDefault(c => string.Equals(StrOf(c?["username"]), _pilot?.Username, StringComparison.OrdinalIgnoreCase));
            var withYou = crew.Where(c => !string.Equals(StrOf(c?["username"]), _pilot?.Username, StringComparison.OrdinalIgnoreCase)).Select(c => StrOf(c?["username"])).ToList();
            // The role line appears only with more than one crew member and the pilot among them,
            // e.g. "<role> with <other usernames>".
            string? whereYou = crew.Count > 1 && meOn != null
                ? StrOf(meOn["role"]) + " with " + string.Join(", ", withYou)
                : null;

            // Parts are joined with dots and blank ones dropped; registration and type are
            // trimmed, so one missing leaves no stray space.
            left.Children.Add(new TextBlock
            {
                Text = string.Join("  ·  ", new[]
                {
                    StrOf(f["dep_name"]) + " to " + StrOf(f["arr_name"]),
                    ((StrOf(f["registration"]) + " " + StrOf(f["type_code"])).Trim()),
                    whereYou,
                    when,
                }.Where(x => !string.IsNullOrWhiteSpace(x))),
                Style = dim,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            Put(left, 1);

            // The flying itself.
            Put(Stat("FLIGHT TIME", Hm(NumOf(f["flight_minutes"]) ?? NumOf(f["block_minutes"]))), 2);
            // The landing rate rounds to whole fpm, so -142.6 shows as "-143 fpm"; a missing rate
            // shows "-".
            Put(Stat("LANDING", NumOf(f["landing_rate_fpm"]) is double fpm ? $"{fpm:0} fpm" : "-"), 3);

            // How it went commercially: green = profit.
            double? net = NumOf(detail!["econ"]?["net"]);
            string payout = StrOf(detail["payout"]) ?? "";
            var profit = net is double n
                ? Stat("PROFIT", (n >= 0 ? "+" : "") + Eur(n), Res.Brush(n >= 0 ? "Good" : "Bad"))
                : Stat("PROFIT", payout switch
                {
                    "off" => "Payouts paused",
                    "review" => "In review",
                    "pending" => "Working it out...",
                    "rejected" or "none" => "Not paid",
                    _ => "In Discord",
                });
            Put(profit, 4);
            LastFlightCard.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            LastFlightCard.Visibility = Visibility.Collapsed;   // never block the welcome
            Log.Warn("Couldn't load the last flight", ex);
        }
    }

    // Quits the airline in use; mid-flight it just takes you back to the flight.
    private void ChangeAirline_Click(object sender, RoutedEventArgs e)
    {
        // With a flight active, the button returns to it instead of the welcome screen.
        if (FlightSession.Active != null) { ShowView(FlightView); return; }
        ShowWelcome();
    }

    private async Task PickGroup(AirlineGroup g)
    {
        // The group is stored first, so AirlineQuery and the Routes nav button see it.
        _group = g;
        AirlineThemes.Apply(g);          // the app takes on this airline's colours
        RoutesTitle.Text = g.IsAll ? "All routes" : g.Name + " routes";
        // The flag is raised for the whole refill and "All" selection, and lowered once the
        // dropdown is settled.
        _loadingAirlines = true;
        FilterAirline.Items.Clear();
        FilterAirline.Items.Add("All");
        // The "all" group lists the pilot's airlines (none if no pilot is held); any other group
        // lists its own codes.
        foreach (var code in g.IsAll ? _pilot?.PilotAirlines ?? new List<string>() : g.Codes.ToList())
            FilterAirline.Items.Add(code);
        FilterAirline.SelectedItem = "All";
        // The filter is shown only when there is more than one airline to choose between.
        AirlineFilterBox.Visibility = g.IsAll || g.Codes.Length > 1
            ? Visibility.Visible : Visibility.Collapsed;
        _loadingAirlines = false;

        // The selection, chosen route, plan panel and spokes airport are cleared, so nothing
        // carries over from the previous airline.
        RoutesGrid.SelectedItem = null;
        _route = null;
        PlanPanel.Visibility = Visibility.Collapsed;
        _spokesDep = null;

        ShowView(RoutesView);
        // FROM is settled before the loads that follow; network, charters and wet lease are called
        // without await, and routes last.
        await PickStartAirport(g);
        LoadNetwork();
        LoadCharters();
        LoadWetLease();
        await LoadRoutes();
    }

    // Works out what to show in FROM the first time an airline's routes are shown. Quite often
    // the airline doesn't fly from where the pilot is right now, and pre-filling routes that
    // can't be flown from there is no help. So: use where the pilot is if the airline has
    // flights from there, otherwise show its busiest departure airport and say what's happened.
    // You can always clear FROM to see every route.
    private async Task PickStartAirport(AirlineGroup? g)
    {
        // The note and its airport are reset, search is cleared, and FROM defaults to the pilot's
        // current airport in uppercase.
        _depNote = _depNoteFor = null;
        FilterQ.Text = "";
        string here = (_pilot?.CurrentAirport ?? "").Trim().ToUpperInvariant();
        FilterDep.Text = here;
        if (g == null || g.IsAll) return;   // across every airline, only Search matches
        try
        {
            var net = await Api.NetworkAsync(g.Query);
            // An empty network, or any departures from the pilot's airport (matched ignoring
            // case), keeps FROM as it is.
            if (net.Count == 0 || net.Any(a => a.Departures > 0
                && string.Equals(a.Icao, here, StringComparison.OrdinalIgnoreCase)))
                return;   // nothing to compare with, or they fly from where they are
            // The busiest airport has the most departures, with ties going to the alphabetically
            // first ICAO code.
            var hub = net.Where(a => a.Departures > 0)
                .OrderByDescending(a => a.Departures)
                .ThenBy(a => a.Icao)            // stable, if two tie
                .FirstOrDefault();
            if (hub == null) return;            // nothing listed as a departure airport yet
            FilterDep.Text = hub.Icao;
            // The note is paired with the airport it was written for.
            _depNoteFor = hub.Icao;
            // The wording depends on whether the pilot has a current airport at all.
            _depNote = !string.IsNullOrEmpty(here)
                ? $"{g.Name} doesn't fly from {here}, where you are - showing {hub.Icao}, its busiest airport (clear FROM to see every route)"
                : $"Showing {hub.Icao}, {g.Name}'s busiest airport - clear FROM to see every route";
            Log.Info($"Routes for {g.Name}: not flown from {(here.Length > 0 ? here : "(nowhere yet)")}, showing {hub.Icao}");
        }
        catch (Exception ex) { Log.Warn("Couldn't check where the airline flies from", ex); }
    }

    // The airline for a searching query: the pilot's pick in the dropdown, else all of them.
    private string? AirlineQuery()
    {
        // The dropdown's code is used unless it is empty or "All".
        if (FilterAirline.SelectedItem is string a && !string.IsNullOrEmpty(a) && a != "All")
            return a;
        // Otherwise the group's query is used, or null when no group is picked.
        return _group?.Query;
    }

    // The app wears the airline it's flying.
    private void ThemeForFlight(FlightSession? s)
    {
        // With no route, the theme is left unchanged.
        if (s?.Route == null) return;
        AirlineThemes.Apply(AirlineThemes.For(s.Route.Airline));
        UpdateAirlineBar(null);
    }

    // Routes.

    private void NavRoutes_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in order: an active flight wins, then sign-in, then a chosen airline.
        if (FlightSession.Active != null) { ShowView(FlightView); return; }
        if (!Api.SignedIn) { ShowView(LoginView); return; }
        if (_group == null) { ShowWelcome(); return; }        // choose an airline first
        AirlineThemes.Apply(_group);
        ShowView(RoutesView);
    }
}
