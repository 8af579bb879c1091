using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using WelneRix.Core;
using WelneRix.Flight;

namespace WelneRix.Ui;

public partial class MainWindow : Window
{
    // The menu only lets you move while you're signed in.
    private void SetMenuEnabled(bool on)
    {
        _menuOn = on;
        NavFlight.IsEnabled = NavInfo.IsEnabled = NavHistory.IsEnabled = on;
        NavSettings.IsEnabled = true;
        NavEfb.IsEnabled = true;
        // Browse Routes is locked while a flight is in progress - always fly the assigned route.
        bool locked = FlightSession.Active != null;
        NavRoutes.IsEnabled = on && !locked;
        NavRoutes.ToolTip = locked ? "Finish or cancel your current flight first" : null;
        ToolTipService.SetShowOnDisabled(NavRoutes, true);
        if (locked && (RoutesView.Visibility == Visibility.Visible ||
                       WelcomeView.Visibility == Visibility.Visible ||
                       PlannerView.Visibility == Visibility.Visible))
            ShowView(FlightView);   // can't get out of a flight except by cancelling it
        UpdateAirlineBar();
    }

    // Keep the airline bar in step with whichever screen is showing.
    private void UpdateAirlineBar(FrameworkElement view = null)
    {
        if (view == null)
            view = new FrameworkElement[] { LoginView, WelcomeView, RoutesView, FlightView, InfoView, SettingsView, EfbView, SummaryView, PlannerView }
                .FirstOrDefault(v => v.Visibility == Visibility.Visible);
        // only show the airline bar once signed in - login and welcome are clean fullscreen screens
        bool show = Api.SignedIn && _pilot != null && view != WelcomeView && view != LoginView;
        // a live flight is pinned to its own airline, so the switcher is locked off until it's done
        bool locked = FlightSession.Active != null;
        ChangeAirlineButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ChangeAirlineButton.IsEnabled = !locked;
        ChangeAirlineButton.ToolTip = locked ? "Finish or cancel your flight first" : "Back to the airline list";
        ToolTipService.SetShowOnDisabled(ChangeAirlineButton, true);
        var group = locked ? AirlineThemes.For(FlightSession.Active.Route.Airline) : _group;
        AirlineText.Text = !show || group is null ? "" : group.IsAll ? (locked ? FlightSession.Active.Route.Airline : "All airlines") : group.Name;
    }

    // Just the first name, for the greeting.
    private static string FirstName(PilotInfo p)
    {
        var n = (p?.Name) ?? p?.Username ?? "";
        var t = n.Trim();
        return t.Length > 0 ? t.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0] : "there";
    }

    // One tile per airline group to choose from, then a final tile that opens every route.
    private void BuildAirlineTiles()
    {
        AirlineTiles.Children.Clear();
        var tiles = AirlineThemes.Groups.Append(AirlineThemes.SelvoDor);
        foreach (var g in tiles)
        {
            var accent = new SolidColorBrush(AirlineThemes.ColorOf(g.Accent));
            var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            var logo = g.IsAll ? AirlineLogos.Get("SelvoDor") : AirlineLogos.Get(g.LogoCode);
            if (logo != null)
            {
                var img = new Image { Source = logo, Height = 40, MaxWidth = 130, Stretch = Stretch.Uniform };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                content.Children.Add(new Border       // white chip behind the logo
                {
                    Background = Brushes.White, CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 6, 10, 6), HorizontalAlignment = HorizontalAlignment.Center,
                    Child = img
                });
            }
            else
                content.Children.Add(new TextBlock    // no logo: the name as text
                {
                    Text = g.Name.ToUpperInvariant(), FontSize = 24, FontWeight = FontWeights.Bold,
                    Foreground = accent, HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 6, 0, 6)
                });
            // Shown only for a real airline group, so the "All" tile does not repeat its name
            // under the logo.
            content.Children.Add(new TextBlock
            {
                Text = g.IsAll ? "Explore All Routes" : g.Name,
                FontSize = 15, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0)
            });
            // A group with one code shows just that code; several codes use CodesText; an empty
            // Codes array gives a blank line.
            content.Children.Add(new TextBlock
            {
                Text = g.IsAll ? "every SelvoDor airline" : (g.Codes.Length > 1 ? g.CodesText : g.Codes.FirstOrDefault() ?? ""),
                FontSize = 11, Foreground = (Brush)FindResource("InkDim"),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            var b = new Button
            {
                Style = (Style)FindResource("AirlineTile"), Content = content, Tag = g,
                Background = new SolidColorBrush(AirlineThemes.ColorOf(g.Bar)),     // each airline its own colour
                BorderBrush = accent       // the logo colour, for the hover border
            };
            // Captures this loop's g, so each tile opens its own group.
            b.Click += async (_, _) => await PickGroup(g);
            AirlineTiles.Children.Add(b);
        }
    }

    private void ShowWelcome()
    {
        AirlineThemes.Apply(AirlineThemes.SelvoDor);
        HelloText.Text = "Hello " + FirstName(_pilot) + "!";
        // Tiles are built once and reused; ShowSignedIn rebuilds them, and this only covers an
        // empty panel.
        if (AirlineTiles.Children.Count == 0) BuildAirlineTiles();
        ShowView(WelcomeView);
        // Fire and forget, so the welcome screen shows at once while the card fills in later.
        // Errors are caught inside LoadLastFlight.
        _ = LoadLastFlight();
    }

    // "Your last flight" - a card under the airline buttons showing the most recent
    // completed flight and what it paid. Hidden if there isn't one or it won't load.
    private async Task LoadLastFlight()
    {
        try
        {
            var flights = await Api.MyFlightsAsync();
            // Takes the first completed flight in the order the server returns, so "last" relies
            // on that list being newest first.
            var last = flights?.FirstOrDefault(f => (string)f?["status"] == "completed");
            // Only the no-completed-flight case hides the card here. A missing summary below
            // returns early and leaves the card as it was.
            if (last == null) { LastFlightCard.Visibility = Visibility.Collapsed; return; }
            var detail = await Api.FlightSummaryAsync((int)last["id"]);
            var f = detail?["flight"];
            if (f == null) return;

            // A Grid with an Auto column for the logo, a Star one for the text and
            // Auto ones for the figures, so the row fills the card.
            var g = LastFlightGrid;
            // The grid is rebuilt from scratch on every welcome visit, so old pieces and columns
            // must go first or they would pile up.
            g.Children.Clear();
            g.ColumnDefinitions.Clear();
            foreach (var width in new GridLength[] { GridLength.Auto, new GridLength(1, GridUnitType.Star),
                                                     GridLength.Auto, GridLength.Auto, GridLength.Auto })
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            var dim = (Style)FindResource("Dim");
            var label = (Style)FindResource("Label");

            // one piece of the card in its column
            void Put(UIElement el, int col)
            {
                Grid.SetColumn(el, col);
                g.Children.Add(el);
            }

            // label over value
            StackPanel Stat(string t, string value, Brush brush)
            {
                var sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                sp.Children.Add(new TextBlock { Text = t, Style = label });
                var tb = new TextBlock { Text = value };
                if (brush != null) tb.Foreground = brush;
                sp.Children.Add(tb);
                return sp;
            }

            // The airline's logo up front, when there is one.
            var logo = AirlineLogos.Get(Str(f["airline"]));
            if (logo != null)
            {
                Put(new Border
                {
                    Background = Brushes.White, CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 18, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new Image { Source = logo, Height = 26, MaxWidth = 130 }
                }, 0);
            }

            var main = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            main.Children.Add(new TextBlock { Text = "YOUR LAST FLIGHT", Style = label });
            var headline = new TextBlock { FontSize = 18, TextTrimming = TextTrimming.CharacterEllipsis };
            headline.Inlines.Add(new Run(Str(f["flight_number"]) ?? Str(f["callsign"]) ?? "-") { FontWeight = FontWeights.Bold });
            headline.Inlines.Add(new Run("   from " + Str(f["dep"]) + " to " + Str(f["arr"])));
            main.Children.Add(headline);
            // The timestamp is read as UTC when it has no zone and then shown in local time; if it
            // won't parse, the time part is dropped from the line.
            string when = DateTime.TryParse(Str(last["completed_at"]),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var dt)
                ? dt.ToLocalTime().ToString("d MMM, HH:mm") : null;
            var crew = (f["crew"] as JsonArray)?.ToList() ?? new List<JsonNode>();
            // The pilot is matched by username, ignoring case. If the pilot is not found, no crew
            // label is shown.
            var me = crew.FirstOrDefault(c => string.Equals(Str(c?["username"]), _pilot?.Username, StringComparison.OrdinalIgnoreCase));
            var others = crew.Where(c => c != me).Select(c => Str(c?["username"])).ToList();
            // A crew label appears only for a shared flight that includes this pilot, e.g.
            // "Captain with anna, ben".
            string crewLabel = crew.Count > 1 && me != null ? $"{Str(me["role"])} with {string.Join(", ", others)}" : null;
            main.Children.Add(new TextBlock
            {
                Text = string.Join("  ·  ", new[]
                       { Str(f["dep_name"]) + " to " + Str(f["arr_name"]),
                         (Str(f["registration"]) + " " + Str(f["type_code"])).Trim(),
                         crewLabel, when }.Where(x => !string.IsNullOrWhiteSpace(x))),
                Style = dim, TextTrimming = TextTrimming.CharacterEllipsis
            });
            Put(main, 1);
            // Flight minutes win; block minutes are used only when there are no flight minutes.
            Put(Stat("FLIGHT TIME", Hm(Num(f["flight_minutes"]) ?? Num(f["block_minutes"])), null), 2);
            Put(Stat("LANDING",
                Num(f["landing_rate_fpm"]) is double rate ? $"{rate:0} fpm" : "-", null), 3);
            var net = Num(detail["econ"]?["net"]);
            var pstate = Str(detail["payout"]);
            // No profit figure: show where the payout stands instead.
            var money = net is double n
                ? Stat("PROFIT", (n >= 0 ? "+" : "") + Eur(n), (Brush)FindResource(n >= 0 ? "Good" : "Bad"))
                : Stat("PROFIT", pstate switch
                    {
                        "off" => "Payouts paused", "review" => "In review",
                        "pending" => "Working it out...", "rejected" or "none" => "Not paid",
                        _ => "In Discord"
                    }, null);
            Put(money, 4);
            LastFlightCard.Visibility = Visibility.Visible;
        }
        catch (Exception ex) { LastFlightCard.Visibility = Visibility.Collapsed; Log.Warn("Couldn't load the last flight", ex); }
    }

    // "Change Airline" - back to the airline list.
    private void ChangeAirline_Click(object sender, RoutedEventArgs e)
    {
        // A live flight is pinned to its own airline - this opens the flight instead.
        if (FlightSession.Active != null) { ShowView(FlightView); return; }
        ShowWelcome();
    }

    // Opens the routes of the chosen airline group.
    private async Task PickGroup(AirlineGroup g)
    {
        _group = g;
        AirlineThemes.Apply(g);
        RoutesTitle.Text = g.IsAll ? "All routes" : g.Name + " routes";
        // Stops FilterAirline_Changed from saving and reloading while the list is refilled below.
        _loadingAirlines = true;
        FilterAirline.Items.Clear(); FilterAirline.Items.Add("All");
        // All routes: the pilot's own airlines; otherwise the group's codes.
        foreach (var code in g.IsAll ? _pilot?.PilotAirlines ?? new List<string>() : g.Codes.ToList())
            FilterAirline.Items.Add(code);
        FilterAirline.SelectedItem = "All";
        // The filter is useful only when there is more than one airline to pick from.
        AirlineFilterBox.Visibility = g.IsAll || g.Codes.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
        _loadingAirlines = false;
        // Clears the old group's selection and plan so they don't carry over into the new group.
        RoutesGrid.SelectedItem = null; _route = null; PlanPanel.Visibility = Visibility.Collapsed; _spokesDep = null;
        ShowView(RoutesView);
        LoadNetwork();
        LoadCharters();
        // Only the routes load is awaited; the network and charter loads run on their own.
        await LoadRoutes();
    }

    private string AirlineQuery() =>
        FilterAirline.SelectedItem is string s && !string.IsNullOrEmpty(s) && s != "All" ? s : _group?.Query;

    // A live flight repaints the app in its airline's colours.
    private void ThemeForFlight(FlightSession s)
    {
        if (s?.Route == null) return;
        AirlineThemes.Apply(AirlineThemes.For(s.Route.Airline));
        UpdateAirlineBar();
    }

    private void NavFlight_Click(object sender, RoutedEventArgs e) => ShowView(FlightView);
    private void NavInfo_Click(object sender, RoutedEventArgs e) => ShowView(InfoView);

    // "Browse routes" lands on the most recently used airline group, or Welcome
    // if none is remembered yet. A live flight pins you to its own airline instead.
    private void NavRoutes_Click(object sender, RoutedEventArgs e)
    {
        if (FlightSession.Active != null) { ShowView(FlightView); return; }
        // Signed out means no routes, so this goes back to login.
        if (!Api.SignedIn) { ShowView(LoginView); return; }
        if (_group == null) { ShowWelcome(); return; }
        AirlineThemes.Apply(_group);
        ShowView(RoutesView);
    }

    private void NavSettings_Click(object sender, RoutedEventArgs e)
    {
        AccountText.Text = Api.SignedIn && _pilot != null
            ? $"Signed in as {_pilot.Name} ({_pilot.Username}) · flies {string.Join(", ", _pilot.PilotAirlines)}"
            : "Not signed in";
        ShowView(SettingsView);
    }

    // --- Login ---
    private void LoginPin_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Return) Login_Click(sender, e);
    }

    /// <summary>
    /// async void is needed for the click handler; the catches below keep sign-in errors from
    /// escaping to the dispatcher.
    /// </summary>
    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        var user = LoginUser.Text.Trim();
        var pwd = LoginPin.Password.Trim();
        if (user.Length == 0 || pwd.Length == 0) { LoginError.Text = "Enter your username and PIN."; return; }
        LoginButton.IsEnabled = false; LoginError.Text = "";
        try
        {
            _pilot = await Api.LoginAsync(user, pwd);
            // The username and token are stored only after a successful login, so a failed try
            // leaves the saved session as it was.
            Settings.Current.Username = _pilot.Username;
            Settings.Current.SetToken(Api.Token);
            // The PIN is cleared only on success, so after a failed attempt it can be fixed and
            // retried.
            LoginPin.Clear();
            await ShowSignedIn();
        }
        catch (ApiException ex) { LoginError.Text = ex.Message; }
        catch (Exception ex) { LoginError.Text = "Something went wrong signing in."; Log.Error("Sign-in failed", ex); }
        finally { LoginButton.IsEnabled = true; }
    }

    private async Task ShowSignedIn()
    {
        PilotText.Text = _pilot.Name + "  ·  " + _pilot.Username;
        SetMenuEnabled(true);
        // Rebuilt on every sign-in, so a different pilot doesn't see the previous tiles.
        BuildAirlineTiles();   // only now that it's signed in
        if (string.IsNullOrEmpty(FilterDep.Text)) FilterDep.Text = _pilot.CurrentAirport ?? "";

        // A flight already in progress wins over the remembered group, which wins over the welcome
        // screen.
        if (FlightSession.Active != null) { ThemeForFlight(FlightSession.Active); ShowView(FlightView); }
        else if (_group != null) await PickGroup(_group);
        else ShowWelcome();
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // Signing out during a flight is refused, because the flight is tied to this session.
        if (FlightSession.Active != null) { MessageBox.Show(this, "Finish or cancel your flight before signing out.", "SelvoDor ACARS"); return; }
        // The local token is cleared only after the logout call returns; if that call throws, the
        // saved token stays.
        await Api.LogoutAsync();
        Settings.Current.SetToken(null);
        _pilot = null;
        _group = null;
        AirlineThemes.Apply(AirlineThemes.SelvoDor);
        PilotText.Text = "";
        // Also refreshes the airline bar, which hides now that _pilot is null.
        SetMenuEnabled(false);
        RoutesGrid.ItemsSource = null; PlanPanel.Visibility = Visibility.Collapsed;
        ShowView(LoginView);
    }

    // --- Routes ---
    // Enter on any search box runs the search.
    private void Filter_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // The task isn't awaited; LoadRoutes catches ApiException itself, so other errors are not
        // handled here.
        if (e.Key == System.Windows.Input.Key.Return) LoadRoutes();
    }

    private void Search_Click(object sender, RoutedEventArgs e) => LoadRoutes();

    private void FilterAirline_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Changes made by code while the list is filled are ignored, so only the pilot's own picks
        // are saved.
        if (_loadingAirlines) return;
        Settings.Current.LastAirline = FilterAirline.SelectedItem as string ?? "";   // remember the airline choice
        Settings.Current.Save();
        LoadRoutes();
        LoadNetwork();   // the airline map follows the airline filter
    }

    private async Task LoadRoutes()
    {
        if (!Api.SignedIn) return;
        RoutesInfo.Text = "Loading...";
        try
        {
            // An empty FROM box searches every departure; the server may also report where the
            // pilot is now.
            var (routes, here, airlines) = await Api.RoutesAsync(FilterDep.Text, AirlineQuery(), FilterQ.Text);
            SyncAirlines(airlines);
            if (_pilot != null && here != null) _pilot.CurrentAirport = here;
            // Js escapes the airport for the script string literal; with no known airport it
            // passes the Js result of null.
            MapRun("setHere('" + Js(here ?? _pilot?.CurrentAirport) + "')", true);
            RoutesGrid.ItemsSource = routes;
            ShowSpokes(routes);
            RoutesInfo.Text = routes.Count == 0
                ? (string.IsNullOrEmpty(FilterDep.Text) ? "No routes found." : "No routes from " + FilterDep.Text + " - clear FROM to see all.")
                : $"{routes.Count}{(routes.Count >= 2500 ? "+" : "")} routes" + (here != null ? " · you're at " + here : "");
        }
        catch (ApiException ex) { RoutesInfo.Text = ex.Message; }
    }

    // The airline filter comes from the server - only show airlines that actually
    // fly routes in this group.
    private void SyncAirlines(List<string> airlines)
    {
        if (airlines == null || airlines.Count == 0) return;
        // For a single group, keep the group's own order and only the codes the server returned,
        // e.g. group [A, B, C] with server [C, A] gives [A, C].
        if (_group is { IsAll: false }) airlines = _group.Codes.Where(airlines.Contains).ToList();
        if (airlines.Count == 0) return;
        // Skip(1) leaves out the "All" entry so only the airline codes are compared.
        var current = Enumerable.Cast<object>(FilterAirline.Items).Skip(1).Select(x => x as string).ToList();
        // No rebuild when nothing changed, so the dropdown doesn't flicker and the selection
        // doesn't reset.
        if (current.SequenceEqual(airlines)) return;
        var sel = FilterAirline.SelectedItem as string;   // keep the pilot's choice across a rebuild
        _loadingAirlines = true;
        FilterAirline.Items.Clear();
        FilterAirline.Items.Add("All");
        foreach (var a in airlines) FilterAirline.Items.Add(a);
        // If the old choice is gone from the new list, the filter falls back to "All".
        FilterAirline.SelectedItem = sel != null && (sel == "All" || airlines.Contains(sel)) ? sel : "All";
        _loadingAirlines = false;
    }

    private async void RoutesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var r = RoutesGrid.SelectedItem as RouteInfo;
        // a charter's plan stays when the grid selection clears
        if (r == null && (_route?.IsCharter ?? false)) return;
        await ShowPlan(r);
    }
}
