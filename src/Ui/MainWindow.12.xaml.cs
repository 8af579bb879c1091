/*
 * Runs the crew bar for shared flights, sends crew invite, swap and remove requests to the API,
 * builds the flight report with its money breakdown, and opens the history view. Each crew handler
 * reads FlightSession.Active, calls the API, writes the session's Crew and MyRole and the window
 * fields _crewLine and _crewKey, then calls UpdateCrewBar, which redraws the bar from that state.
 * RenderReport lays out the header, stat tiles and flags and hands back an empty panel inside the
 * "Profit & fees" card. RenderMoney later fills that panel from a JSON response and clears it
 * first, so it can be called again with newer data.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Sim;

namespace WelneRix.Ui;

public partial class MainWindow : Window
{
    // ── Crew ───────────────────────────────────────────────────────────────────────────────────────────────
    private void UpdateCrewBar()
    {
        var f = FlightSession.Active;
        if (f == null) { CrewBar.Visibility = Visibility.Collapsed; return; }

        // Invites open only in Preflight, while swapping stays open through Taxi and Takeoff, so
        // the bar can offer a swap after it has stopped offering invites.
        var phase = f.Tracker.S.Phase;
        var canInvite = phase == Phase.Preflight;
        var canSwap = phase is Phase.Preflight or Phase.Taxi or Phase.Takeoff;
        // After preflight the bar stays up if there is a crew, if this pilot joined as crew, or if
        // a status line is waiting, so an invite result or error is not hidden when the phase
        // moves on.
        var show = f.HasCrew || f.IsCrew || canInvite || _crewLine != null;
        CrewBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;

        // Three states: captain with a crew list, joined as crew but the list has not arrived yet,
        // or flying alone.
        if (f.HasCrew)
        {
            CrewTitle.Text = "CREW  ·  SHARED FLIGHT";
            CrewText.Text = string.Join("      ", f.Crew.Select(c => c.Display));
            CrewInvitePanel.Visibility = Visibility.Collapsed;
            CrewButtons.Visibility = Visibility.Visible;
            CrewSwapButton.IsEnabled = canSwap;
            CrewSwapButton.ToolTip = canSwap ? "Swap who's flying and who's monitoring (until take-off)" : "PF and PM are locked after take-off";
            // Only the captain side gets the remove button, which matches the IsCrew guard in
            // CrewRemove_Click.
            CrewRemoveButton.Visibility = f.IsCrew ? Visibility.Collapsed : Visibility.Visible;
        }
        else if (f.IsCrew)
        {
            CrewTitle.Text = "CREW  ·  SHARED FLIGHT";
            CrewText.Text = $"Joined {f.Captain}'s flight as {f.MyRole} - connecting...";
            CrewInvitePanel.Visibility = Visibility.Collapsed;
            CrewButtons.Visibility = Visibility.Collapsed;
        }
        else
        {
            CrewTitle.Text = "CREW";
            CrewInvitePanel.Visibility = canInvite ? Visibility.Visible : Visibility.Collapsed;
            CrewButtons.Visibility = Visibility.Collapsed;
            // A pending status line wins over the default prompt and stays until a handler sets
            // _crewLine to null.
            CrewText.Text = _crewLine
                ?? (canInvite
                    ? "Feeling lonely? Invite someone! Pilot ID can be found on the top right of the client."
                    : "Invites close at pushback.");
        }
    }

    private void CrewId_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter goes down the same path as the button, so the IsEnabled check there also blocks a
        // second invite while one is still awaiting the API.
        if (e.Key == Key.Enter) CrewInvite_Click(sender, e);
    }

    private async void CrewInvite_Click(object sender, RoutedEventArgs e)
    {
        var f = FlightSession.Active;
        if (f == null || f.IsCrew || !CrewInviteButton.IsEnabled) return;
        // Normalised before checking, e.g. " ab12 " becomes "AB12", so the self-check and the
        // request use one form.
        var who = CrewIdBox.Text.Trim().ToUpperInvariant();
        // Anything under two characters is refused locally without calling the API.
        if (who.Length < 2) { _crewLine = "Type their SelvoDor ID first, e.g. SMU0002."; UpdateCrewBar(); return; }
        if (string.Equals(who, _pilot?.Username, StringComparison.OrdinalIgnoreCase))
        { _crewLine = "That's you - type the other pilot's SelvoDor ID."; UpdateCrewBar(); return; }
        // Index 1 means PF and every other index, including -1 for no selection, means PM.
        var role = CrewRoleBox.SelectedIndex == 1 ? "PF" : "PM";
        CrewInviteButton.IsEnabled = false;
        try
        {
            var res = await Api.CrewInviteAsync(f.FlightId, who, role, f.Ofp);
            // The username the server returns is preferred over what was typed.
            _invitedUser = Str(res["username"]) ?? who;
            // When expires_in_s is missing it falls back to 600 s, which is 10 min; integer
            // division drops the remainder, e.g. 90 s shows as 1 min.
            var mins = ((int?)res["expires_in_s"] ?? 600) / 60;
            _crewLine = $"Invite sent to {_invitedUser}{Named(Str(res["name"]))} as {role} - waiting for them to join (it expires in {mins} min)...";
            f.Tracker.Note($"Invited {_invitedUser} as {role}");
            // The box is cleared only on success, so after an error the typed ID is still there to
            // retry.
            CrewIdBox.Text = "";
        }
        catch (ApiException ex) { _crewLine = Sentence(ex.Message); }
        catch (Exception ex) { _crewLine = ex.Message; }
        finally { CrewInviteButton.IsEnabled = true; UpdateCrewBar(); }
    }

    private async void CrewSwap_Click(object sender, RoutedEventArgs e)
    {
        var f = FlightSession.Active;
        if (f == null || !f.HasCrew) return;
        // The finally block's UpdateCrewBar sets the button's state again from the current phase.
        CrewSwapButton.IsEnabled = false;
        try
        {
            var crew = CrewMember.List((await Api.CrewSwapAsync(f.FlightId))["crew"]);
            // The old and new lists must both be passed before f.Crew is replaced, or the change
            // could not be told apart.
            NoteCrewChange(f, f.Crew, crew);
            f.Crew = crew;
            // One username:role pair per member, joined by "|", e.g. "AB12:PF|CD34:PM".
            _crewKey = string.Join("|", crew.Select(c => c.Username + ":" + c.Role));
            // The signed-in pilot's role is matched without regard to case; with no match MyRole
            // becomes null.
            f.MyRole = crew.FirstOrDefault(c => string.Equals(c.Username, _pilot?.Username, StringComparison.OrdinalIgnoreCase))?.Role;
        }
        catch (ApiException ex) { MessageBox.Show(this, Sentence(ex.Message), "SelvoDor ACARS"); }
        finally { UpdateCrewBar(); }
    }

    private async void CrewRemove_Click(object sender, RoutedEventArgs e)
    {
        var f = FlightSession.Active;
        if (f == null || f.IsCrew) return;
        // The first member who is not captain is named in the prompt, with a generic phrase when
        // there is none.
        var other = f.Crew.FirstOrDefault(c => !c.Captain)?.Username ?? "the other pilot";
        if (MessageBox.Show(this, $"Take {other} off this flight? Their ACARS stops following it and they won't be credited for it.",
            "SelvoDor ACARS", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // Local state changes only after the API call returns; an ApiException skips straight
            // to the message box and leaves the crew as it was.
            await Api.CrewLeaveAsync(f.FlightId);
            f.Tracker.Note($"Took {other} off the flight");
            // Only captain entries are kept.
            f.Crew = f.Crew.Where(c => c.Captain).ToList();
            f.MyRole = null; _crewKey = null; _crewLine = null;
        }
        catch (ApiException ex) { MessageBox.Show(this, Sentence(ex.Message), "SelvoDor ACARS"); }
        // The bar is redrawn after success and after an ApiException.
        UpdateCrewBar();
    }

    /// <summary>
    /// Shows "HH:mm UTC" from the converted time, or "-" when there is none.
    /// </summary>
    private static string Utc(DateTime? x) => FlightReport.Utc(x) is { } d ? d.ToString("HH:mm") + " UTC" : "-";
    /// <summary>
    /// Weekday, day, month and year in invariant culture; null rather than "-" lets the subline
    /// drop the entry.
    /// </summary>
    private static string? UtcDay(DateTime? x) => FlightReport.Utc(x) is { } d ? d.ToString("ddd d MMM yyyy", CultureInfo.InvariantCulture) : null;
    private static string UtcShort(DateTime? x) => FlightReport.Utc(x) is { } d ? d.ToString("HH:mm") : "-";

    // ── The report ─────────────────────────────────────────────────────────────────────────────────────────
    private StackPanel RenderReport(StackPanel panel, FlightReport r, string? badge)
    {
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };

        // Airline logo
        if (AirlineLogos.Get(r.Airline) is { } logo)
            head.Children.Add(new Border { Background = Brushes.White, CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new Image { Source = logo, Height = 26, MaxWidth = 150 } });

        // Falls back to the title when there is no callsign.
        head.Children.Add(new TextBlock { Text = r.Callsign ?? r.Title, FontSize = 26, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
        head.Children.Add(new TextBlock { Text = r.Dep + " → " + r.Arr, FontSize = 18, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        if (badge != null)
            head.Children.Add(new Border { Background = (Brush)FindResource("Gold"), CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 3, 12, 3),
                Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = badge, Foreground = new SolidColorBrush(AirlineThemes.ColorOf("#031121")), FontWeight = FontWeights.SemiBold } });
        panel.Children.Add(head);

        // Subline under the title: flight number, aircraft, airports, date and flight id.
        panel.Children.Add(new TextBlock
        {
            Text = string.Join("  ·  ", new[] { r.FlightNumber != null && r.FlightNumber != r.Callsign ? r.FlightNumber : null, (r.Registration + " " + r.TypeCode).Trim(), r.DepName + " to " + r.ArrName, UtcDay(r.BlockOff ?? r.Completed), $"flight #{r.FlightId}" }.Where(x => !string.IsNullOrWhiteSpace(x))),
            Style = (Style)FindResource("Dim"), FontSize = 13, Margin = new Thickness(0, 0, 0, r.Crew.Count > 0 ? 6 : 16)
        });

        // The subline above shows the flight number only when it differs from the callsign and
        // drops blank entries. Its bottom margin shrinks to 6 when this crew row follows, so the
        // 16 px gap still sits above the stats.
        if (r.Crew.Count > 0)
            panel.Children.Add(new TextBlock
            {
                Text = "Shared flight  ·  " + string.Join("   ·   ", r.Crew),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("Gold"),
                Margin = new Thickness(0, 0, 0, 16)
            });

        // Stats, all times in UTC.
        var grid = new UniformGrid { Columns = 4 };
        // Twelve tiles in four columns give three rows: durations, landing and fuel; the four
        // event times; then distance, altitude, passengers and pauses.
        grid.Children.Add(StatTile("BLOCK TIME", Hm(r.BlockMinutes),
            $"{UtcShort(r.BlockOff)} → {UtcShort(r.BlockOn)} UTC"));
        grid.Children.Add(StatTile("AIR TIME", Hm(r.AirMinutes),
            $"{UtcShort(r.Takeoff)} → {UtcShort(r.Landing)} UTC"));
        var verdict = new List<string> { LandingWord(r.LandingRateFpm) };
        if (r.LandingG is { } g) verdict.Add($"{g:0.00} G");
        // One bounce reads "1 bounce", two or more read e.g. "2 bounces".
        if (r.Bounces > 0) verdict.Add($"{r.Bounces} bounce{(r.Bounces > 1 ? "s" : "")}");
        // Empty strings are filtered out so a blank landing word leaves no stray separator.
        grid.Children.Add(StatTile("LANDING RATE", r.LandingRateFpm is { } rr ? $"{rr:0} fpm" : "-",
            string.Join("  ·  ", verdict.Where(x => x != ""))));
        grid.Children.Add(StatTile("FUEL USED", r.FuelUsedKg is { } fu ? $"{fu:#,0} kg" : "-",
            r.PlannedFuelKg is { } pf ? $"{r.PlannedFuelLabel} {pf:#,0} kg" : null));

        grid.Children.Add(StatTile("OFF BLOCK", Utc(r.BlockOff), UtcDay(r.BlockOff)));
        grid.Children.Add(StatTile("TAKE-OFF", Utc(r.Takeoff), UtcDay(r.Takeoff)));
        grid.Children.Add(StatTile("LANDING", Utc(r.Landing), UtcDay(r.Landing)));
        grid.Children.Add(StatTile("ON BLOCK", Utc(r.BlockOn), UtcDay(r.BlockOn)));

        grid.Children.Add(StatTile("DISTANCE", r.DistanceNm is { } nm ? $"{nm:#,0} nm" : "-",
            r.PlannedDistanceNm is { } pn ? $"planned {pn:#,0} nm" : null));
        // Actual altitude is rounded to hundreds, e.g. 34,960 ft gives 349.6, then 350, then
        // "FL350"; zero or missing shows "-".
        grid.Children.Add(StatTile("MAX ALTITUDE", r.MaxAltFt is { } alt && alt > 0 ? $"FL{Math.Round(alt / 100.0):000}" : "-",
            r.PlannedAltFt is { } fl ? $"planned FL{fl / 100:000}" : null));
        grid.Children.Add(StatTile("PASSENGERS", r.Pax is { } p ? p.ToString("#,0") : "-",
            r.CargoKg is { } c && c > 0 ? $"{c:#,0} kg cargo" : null));
        // A pause of 60 s or more shows in minutes, e.g. 200 s gives "3 min"; a recorded pause
        // under 60 s shows "No" and a missing value "-".
        grid.Children.Add(StatTile("PAUSED", r.PausedSeconds is { } sec && sec >= 60 ? $"{sec / 60.0:0} min" : (r.PausedSeconds is not null ? "No" : "-"),
            r.MaxSimRate is { } mr ? $"sim rate up to x{mr:0.#}" : null));

        panel.Children.Add(grid);

        // What it paid.
        var money = new StackPanel();
        // The card is added now with an empty panel, which is returned so the caller can fill it
        // once the money arrives.
        panel.Children.Add(Card("Profit & fees", null, money));

        if (r.Flags.Count > 0)
        {
            var flagList = new StackPanel();
            foreach (var f in r.Flags) flagList.Children.Add(new TextBlock { Text = "•  " + f, Foreground = (Brush)FindResource("Gold"), TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(Card("Flags", "for SelvoDor staff to look at", flagList));
        }
        return money;
    }

    // The API worked the money out server-side. The app just draws what it was handed.
    private void RenderMoney(StackPanel host, JsonNode? r)
    {
        // Clearing first lets a later response replace an earlier one in the same panel.
        host.Children.Clear();
        var dim = (Style)FindResource("Dim");

        string? pay = null;
        // GetValue throws when payout is not a string; the throw is swallowed, leaving pay null,
        // which PayoutText turns into its fallback message.
        try { pay = r?["payout"]?.GetValue<string>(); } catch { }

        // Without an econ object only a one-line payout status is drawn.
        if (r?["econ"] is not JsonObject econ)
        {
            Note(PayoutText(pay, r));
            return;
        }

        var good = (Brush)FindResource("Good");
        var bad = (Brush)FindResource("Bad");

        var net = Dbl(econ["net"]);
        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        top.Children.Add(new TextBlock { Text = "PROFIT  ", Style = (Style)FindResource("Label"), VerticalAlignment = VerticalAlignment.Center, FontSize = 13 });
        // Zero counts as profit, showing "+" in the Good colour.
        top.Children.Add(new TextBlock
        {
            Text = (net >= 0 ? "+" : "") + Eur(net),
            FontSize = 30,
            FontWeight = FontWeights.Bold,
            Foreground = net >= 0 ? good : bad
        });
        if (econ["profile"]?.GetValue<string>() is { Length: > 0 } prof)
            top.Children.Add(new TextBlock { Text = "   " + prof, Style = dim, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        host.Children.Add(top);

        // Revenue sits in column 0, a 40 px gap in column 1, and costs in column 2.
        var cols = new Grid();
        cols.ColumnDefinitions.Add(new ColumnDefinition());
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        cols.ColumnDefinitions.Add(new ColumnDefinition());
        var rev = MoneyPanel("REVENUE", econ["revenue"] as JsonArray);
        var costs = MoneyPanel("COSTS & FEES", econ["costs"] as JsonArray);
        Grid.SetColumn(costs, 2);
        cols.Children.Add(rev);
        cols.Children.Add(costs);
        host.Children.Add(cols);

        // The landing entry must be a two-item array of label and amount; any other shape is
        // skipped.
        if (econ["landing"] is JsonArray ld && ld.Count == 2)
        {
            var v = Dbl(ld[1]);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            row.Children.Add(new TextBlock { Text = ld[0]?.GetValue<string>() ?? "Landing", FontWeight = FontWeights.SemiBold });
            row.Children.Add(new TextBlock { Text = "   " + (v >= 0 ? "+" : "") + Eur(v), Foreground = v >= 0 ? good : bad, FontWeight = FontWeights.SemiBold });
            host.Children.Add(row);
        }

        Note("Taxes, fees and the landing bonus or penalty are all in the profit above. The same breakdown is posted in Discord.");
    }

    /// <summary>
    /// A null or unknown status falls to the last message; "none" appends the server's payout_note.
    /// </summary>
    private static string PayoutText(string? pay, JsonNode? r) => pay switch
    {
        "off" => "Payouts are paused right now - this flight pays out when they're switched back on.",
        "review" => "This flight is waiting for a SelvoDor admin or the airline's owner to review it. It pays out once it's accepted.",
        "rejected" => "This flight was rejected, so it doesn't pay out.",
        "none" => "This flight didn't pay out: " + (r?["payout_note"]?.GetValue<string>() ?? "no reason given") + ".",
        "pending" => "SelvoDor is still working out the money for this flight - it'll be in Discord in a minute.",
        "paid" => "Paid out - the details are in Discord.",
        _ => "Couldn't get the money details right now - they're in Discord."
    };

    // ── History ────────────────────────────────────────────────────────────────────────────────────────────
    private void NavHistory_Click(object sender, RoutedEventArgs e)
    {
        // Signed-out users are sent to the login view instead.
        if (!Api.SignedIn) { ShowView(LoginView); return; }
        // Every visit starts on the list, hiding any detail that was left open.
        HistoryDetail.Visibility = Visibility.Collapsed;
        HistoryListPane.Visibility = Visibility.Visible;
        ShowView(HistoryView);
        // The list loads on the first visit only, unless _historyLoaded is cleared; the refresh
        // button forces a reload.
        if (!_historyLoaded) LoadHistory();
    }

    private void HistoryRefresh_Click(object sender, RoutedEventArgs e) => LoadHistory();
}
