/*
 * Handles two-pilot shared flights and draws a logged flight's report. The crew bar is redrawn by
 * UpdateCrewBar from FlightSession.Active, the tracker's phase and the window fields _crewLine and
 * _crewKey. The invite, swap and remove handlers call the Api, update the session's crew and then
 * redraw the bar. Cabin actions go both ways: ShareAction sends a kind string in the background,
 * and DoSharedAction applies a kind received from the other pilot. RenderReport adds the report to
 * a given panel and returns the fee panel, whose Tag holds a hidden verdict card that callers can
 * fill later.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using WelneRix.Audio;
using WelneRix.Core;
using WelneRix.Flight;
using Res = WelneRix.Ui.Theme;

namespace WelneRix.Ui;

public partial class MainWindow
{
    // ---- crew ---------------------------------------------------------
    // The captain invites a second pilot by their pilot ID, as PF or PM,
    // while the flight is still at the gate.

    /// <summary>Note on the flight what a crew change means: somebody joined
    /// (as PF or PM), somebody left, or the roles were swapped. The captain's app
    /// plays a sound when somebody joins.</summary>
    private void NoteCrewChange(FlightSession s, List<CrewMember> before, List<CrewMember> now)
    {
        // A join is a username in the new list that is missing from the old one, compared with
        // case-sensitive ==, so a member whose role changed is not counted as joining.
        foreach (var n in now.Where(n => !before.Any(b => b.Username == n.Username)))
        {
            s.Tracker.Note(n.Username + Named(n.Name) + " joined as " + n.Role);
            // Only the captain's side (not IsCrew) plays the sound; a failure to play is swallowed
            // so the note is always written.
            if (!s.IsCrew)
            {
                try { System.Media.SystemSounds.Asterisk.Play(); }
                catch { }
            }
        }
        foreach (var o in before.Where(o => !now.Any(b => b.Username == o.Username)))
            s.Tracker.Note(o.Username + " left the flight");
        // A swap needs more than one member, the same count before and after, and a username whose
        // role changed. For example, A:PF,B:PM becoming A:PM,B:PF notes "Roles swapped: A PM, B
        // PF". A join that also changes roles changes the count, so it gives no swap note.
        if (now.Count > 1 && before.Count == now.Count
            && now.Any(c => before.Any(b => b.Username == c.Username && b.Role != c.Role)))
            s.Tracker.Note("Roles swapped: " + string.Join(", ", now.Select(c => c.Username + " " + c.Role)));
    }

    // ---- shared actions (cabin crew today) ----------------------------

    /// <summary>Mirror a cabin-crew button or boarding control on our cabin, when
    /// the other pilot presses it. Cabin state only.</summary>
    private void DoSharedAction(FlightSession s, string kind, string by)
    {
        // The cabin may be null; every call below uses ?., so the tracker note and log are still
        // written without a cabin.
        var cabin = CabinAudio.Current;
        switch (kind)
        {
            case "board_now": cabin?.BoardNow(); s.Tracker.Note(by + " started boarding"); break;
            case "board_finish":
                cabin?.FinishBoardingNow();
                // CargoLoading is read after FinishBoardingNow, so the note picks cargo or
                // passengers from the cabin's state at that moment.
                s.Tracker.Note(cabin?.CargoLoading == true ? by + " finished loading the cargo" : by + " finished boarding");
                break;
            case "board_pause": cabin?.SetBoardingTimerPaused(true); s.Tracker.Note(by + " paused the boarding timer"); break;
            case "board_resume": cabin?.SetBoardingTimerPaused(false); s.Tracker.Note(by + " restarted the boarding timer"); break;
            // The slice drops the prefix, so "crew_yes" becomes "yes" and "crew_ready" becomes
            // "ready". Both are passed on with true, and both write the same note.
            case "crew_yes": case "crew_ready": cabin?.CrewButton(kind["crew_".Length..], true); s.Tracker.Note(by + " told the cabin crew to start boarding"); break;
            case "crew_notyet": cabin?.CrewButton("notyet", true); s.Tracker.Note(by + " told the cabin crew to hold the boarding"); break;
            // These two change the cabin without writing a tracker note.
            case "crew_tell7": case "crew_tell8": cabin?.CrewButton(kind["crew_".Length..], true); break;
            // Unknown kinds return here, before the log line and the boarding-bar refresh, so they
            // are ignored silently.
            default: return;
        }
        Log.Info($"Flight {s.FlightId}: shared action {kind} from {by}");
        UpdateBoardingBar();
    }

    /// <summary>We pressed it: tell the other pilot's app (best-effort - the button
    /// still did its job on our own panel if this fails).</summary>
    private void ShareAction(string kind)
    {
        var s = FlightSession.Active;
        // Sends only on a flight with crew. s is captured before Task.Run, so the request targets
        // this flight even if the active session changes meanwhile. The task is not awaited, and
        // its errors are only logged.
        if (s?.HasCrew != true) return;
        _ = Task.Run(async () =>
        {
            try { await Api.CrewActionAsync(s.FlightId, kind); }
            catch (Exception ex) { Log.Warn("Couldn't share " + kind + " with the crew", ex); }
        });
    }

    private void UpdateCrewBar()
    {
        var s = FlightSession.Active;
        if (s is null) { CrewBar.Visibility = Visibility.Collapsed; return; }
        var phase = s.Tracker.S.Phase;
        // The invite panel shows only in Preflight, and swapping is allowed through TaxiOut. Both
        // depend on the order of the Phase values.
        var beforeFlight = phase == Phase.Preflight;    // at the gate: swap freely, invite
        var swapOk = phase <= Phase.TaxiOut;
        // A pending _crewLine keeps the bar visible after pushback, so an invite status or error
        // message can still be read.
        var visible = s.HasCrew || s.IsCrew || beforeFlight || _crewLine != null;
        CrewBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) return;

        if (s.HasCrew)
        {
            CrewTitle.Text = "CREW  ·  SHARED FLIGHT";
            CrewText.Text = string.Join("      ", s.Crew.Select(c => c.Display));
            CrewInvitePanel.Visibility = Visibility.Collapsed;
            CrewButtons.Visibility = Visibility.Visible;
            CrewSwapButton.IsEnabled = swapOk;
            CrewSwapButton.ToolTip = swapOk ? "Swap who's flying and who's monitoring (until take-off)" : "PF and PM are locked after take-off";
            // Only the captain (not IsCrew) gets the remove button.
            CrewRemoveButton.Visibility = s.IsCrew ? Visibility.Collapsed : Visibility.Visible;
        }
        else if (s.IsCrew)
        {
            CrewTitle.Text = "CREW  ·  SHARED FLIGHT";
            // IsCrew without HasCrew: this pilot has joined but no crew list has arrived yet.
            CrewText.Text = $"Joined {s.Captain}'s flight as {s.MyRole} - connecting...";
            CrewInvitePanel.Visibility = Visibility.Collapsed;
            CrewButtons.Visibility = Visibility.Collapsed;
        }
        else
        {
            CrewTitle.Text = "CREW";
            CrewInvitePanel.Visibility = beforeFlight ? Visibility.Visible : Visibility.Collapsed;
            CrewButtons.Visibility = Visibility.Collapsed;
            // A message in _crewLine replaces the default hint text.
            CrewText.Text = _crewLine ?? (beforeFlight
                ? "Feeling lonely? Invite someone! Pilot ID can be found on the top right of the client."
                : "Invites close at pushback.");
        }
    }

    /// <summary>
    /// Enter in the ID box goes through the same handler and guards as the button.
    /// </summary>
    private void CrewId_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) CrewInvite_Click(sender, e); }

    private async void CrewInvite_Click(object sender, RoutedEventArgs e)
    {
        var s = FlightSession.Active;
        // The IsEnabled check drops a second Enter or click while an invite request is still
        // running.
        if (s is null || s.IsCrew || !CrewInviteButton.IsEnabled) return;
        // Input is trimmed and upper-cased, so " smu0002 " becomes "SMU0002". Anything shorter
        // than two characters is rejected, and the self-check below ignores case.
        var who = CrewIdBox.Text.Trim().ToUpperInvariant();
        if (who.Length < 2) { _crewLine = "Type their SelvoDor ID first, e.g. SMU0002."; UpdateCrewBar(); return; }
        if (string.Equals(who, _pilot?.Username, StringComparison.OrdinalIgnoreCase))
        { _crewLine = "That's you - type the other pilot's SelvoDor ID."; UpdateCrewBar(); return; }

        // Index 1 means PF; any other selection, including none (-1), sends PM.
        var role = CrewRoleBox.SelectedIndex == 1 ? "PF" : "PM";
        CrewInviteButton.IsEnabled = false;
        try
        {
            var resp = await Api.CrewInviteAsync(s.FlightId, who, role, s.Ofp);
            // The username returned by the server is preferred, with the typed ID as the fallback.
            _invitedUser = Str(resp["username"]) ?? who;
            // Seconds are turned into whole minutes with integer division, defaulting to 600 s (10
            // min). For example, 90 s shows as 1 min.
            var mins = ((int?)resp["expires_in_s"] ?? 600) / 60;
            _crewLine = $"Invite sent to {_invitedUser}{Named(Str(resp["name"]))} as {role} - " +
                        $"waiting for them to join (it expires in {mins} min)...";
            s.Tracker.Note("Invited " + _invitedUser + " as " + role);
            // The box is cleared only on success, so the typed ID stays for a retry after an
            // error.
            CrewIdBox.Text = "";
        }
        catch (ApiException ex) { _crewLine = Sentence(ex.Message); }
        catch (Exception ex) { _crewLine = ex.Message; }
        finally { CrewInviteButton.IsEnabled = true; UpdateCrewBar(); }
    }

    private async void CrewSwap_Click(object sender, RoutedEventArgs e)
    {
        var s = FlightSession.Active;
        if (s is null || !s.HasCrew) return;
        CrewSwapButton.IsEnabled = false;
        try
        {
            var resp = await Api.CrewSwapAsync(s.FlightId);
            var crew = CrewMember.List(resp["crew"]);
            // The change is noted before s.Crew is replaced, because NoteCrewChange compares the
            // old list with the new one.
            NoteCrewChange(s, s.Crew, crew);
            s.Crew = crew;
            // _crewKey is rebuilt as username:role pairs joined by "|", e.g. "AB1:PF|CD2:PM".
            _crewKey = string.Join("|", crew.Select(c => c.Username + ":" + c.Role));
            // MyRole becomes null if our username is not in the returned crew.
            s.MyRole = crew.FirstOrDefault(c => string.Equals(c.Username, _pilot?.Username, StringComparison.OrdinalIgnoreCase))?.Role;
        }
        catch (ApiException ex) { MessageBox.Show(this, Sentence(ex.Message), "SelvoDor ACARS"); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "SelvoDor ACARS"); }
        finally { UpdateCrewBar(); }
    }

    private async void CrewRemove_Click(object sender, RoutedEventArgs e)
    {
        var s = FlightSession.Active;
        if (s is null || s.IsCrew) return;
        // Picks the first non-captain member to name in the prompt and the note.
        var other = s.Crew.FirstOrDefault(c => !c.Captain)?.Username ?? "the other pilot";
        if (MessageBox.Show(this, "Take " + other + " off this flight? Their ACARS stops following it and they won't be credited for it.", "SelvoDor ACARS",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await Api.CrewLeaveAsync(s.FlightId);
            s.Tracker.Note("Took " + other + " off the flight");
            // The local list is trimmed to the captain entries without waiting for a new crew
            // list.
            s.Crew = s.Crew.Where(c => c.Captain).ToList();
            s.MyRole = null;
            _crewKey = _crewLine = null;
        }
        catch (ApiException ex) { MessageBox.Show(this, Sentence(ex.Message), "SelvoDor ACARS"); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "SelvoDor ACARS"); }
        // Runs after a successful leave and after any caught exception.
        UpdateCrewBar();
    }

    // ---- flights tab ----------------------------------------------------
    private static string Utc(DateTime? x) => FlightReport.Utc(x) is {} d ? d.ToString("HH:mm") + " UTC" : "-";
    /// <summary>
    /// Returns null rather than "-" when there is no time, so the identifier line drops it and
    /// tiles get no sub-line. Day and month names use the invariant culture.
    /// </summary>
    private static string UtcDay(DateTime? x) => FlightReport.Utc(x) is {} d ? d.ToString("ddd d MMM yyyy", CultureInfo.InvariantCulture) : null;
    private static string UtcShort(DateTime? x) => FlightReport.Utc(x) is {} d ? d.ToString("HH:mm") : "-";

    /// <summary>One logged flight: the flight log followed by its fee calculation,
    /// so the report and the bill read as one page. Returns the panel that holds
    /// the fee lines; its Tag carries the passenger-verdict card and its body.</summary>
    private StackPanel RenderReport(StackPanel panel, FlightReport r, string badge)
    {
        // Headline: flight / route / one status pill.
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        // The airline logo is placed on a white plate and only when one is found.
        if (AirlineLogos.Get(r.Airline) is { } logo)
            head.Children.Add(new Border { Background = Brushes.White, CornerRadius = new CornerRadius(0),
                Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new Image { Source = logo, Height = 26, MaxWidth = 150 } });
        head.Children.Add(new TextBlock { Text = r.Callsign ?? r.Title, FontSize = 28, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        head.Children.Add(new TextBlock { Text = r.Dep + " → " + r.Arr, FontSize = 18, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        if (badge != null) head.Children.Add(new Border
        {
            BorderBrush = Res.Brush("Gold"), BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = badge.ToUpperInvariant(), Foreground = Res.Brush("Gold"), FontWeight = FontWeights.Medium, FontSize = 12.5 },
        });
        panel.Children.Add(head);
        // Blank parts are left out of this line. The flight number appears only when it differs
        // from the callsign. The bottom margin is 6 when a wet-lease or crew line follows,
        // otherwise 16.
        panel.Children.Add(new TextBlock        // a second line of identifiers, quiet
        {
            Text = string.Join("  ·  ", new[] { r.FlightNumber != null && r.FlightNumber != r.Callsign ? r.FlightNumber : null,
                r.Codeshares.Count > 0 ? "also sold as " + string.Join(" / ", r.Codeshares) : null,
                (r.Registration + " " + r.TypeCode).Trim(),
                r.DepName + " to " + r.ArrName,
                UtcDay(r.BlockOff ?? r.Completed),
                $"flight #{r.FlightId}" }.Where(x => !string.IsNullOrWhiteSpace(x))),
            Style = (Style)FindResource("Dim"), FontSize = 13,
            Margin = new Thickness(0, 0, 0, r.Crew.Count > 0 || !string.IsNullOrEmpty(r.OnBehalf) ? 6 : 16),
        });
        if (!string.IsNullOrEmpty(r.OnBehalf))
            panel.Children.Add(new TextBlock        // a wet lease: flown on someone else's behalf
            {
                Text = "Operating on behalf of " + r.OnBehalf +
                       (r.FlightNumber != null ? "  ·  " + r.FlightNumber : "") + "  ·  wet lease",
                FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = Res.Brush("Gold"), Margin = new Thickness(0, 0, 0, r.Crew.Count > 0 ? 6 : 16),
            });
        if (r.Crew.Count > 0)
            panel.Children.Add(new TextBlock        // the other pilot on a shared flight
            {
                Text = "Shared flight  ·  " + string.Join("   ·   ", r.Crew),
                FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = Res.Brush("Gold"), Margin = new Thickness(0, 0, 0, 16),
            });

        // The log, tile by tile.
        var grid = new UniformGrid { Columns = 4 };
        // A missing time shows as "-", e.g. "- → 14:05 UTC".
        grid.Children.Add(StatTile("BLOCK TIME", Hm(r.BlockMinutes), UtcShort(r.BlockOff) + " → " + UtcShort(r.BlockOn) + " UTC"));
        grid.Children.Add(StatTile("AIR TIME", Hm(r.AirMinutes), UtcShort(r.Takeoff) + " → " + UtcShort(r.Landing) + " UTC"));
        // LandingWord's text may be empty; empty parts are filtered out when the sub-line is
        // joined.
        var landing = new List<string> { LandingWord(r.LandingRateFpm) };
        if (r.LandingG is double gG) landing.Add($"{gG:0.00} G");
        // Bounces are pluralised from 2 upwards: "1 bounce", "3 bounces".
        if (r.Bounces > 0) landing.Add($"{r.Bounces} bounce{(r.Bounces > 1 ? "s" : "")}");
        grid.Children.Add(StatTile("LANDING RATE", r.LandingRateFpm is double f ? $"{f:0} fpm" : "-", string.Join("  ·  ", landing.Where(x => x != ""))));
        grid.Children.Add(StatTile("FUEL USED", r.FuelUsedKg is double g ? $"{g:#,0} kg" : "-",
            r.PlannedFuelKg is double pf ? $"{r.PlannedFuelLabel} {pf:#,0} kg" : null));
        grid.Children.Add(StatTile("OFF BLOCK", Utc(r.BlockOff), UtcDay(r.BlockOff)));
        grid.Children.Add(StatTile("TAKE-OFF", Utc(r.Takeoff), UtcDay(r.Takeoff)));
        grid.Children.Add(StatTile("LANDING", Utc(r.Landing), UtcDay(r.Landing)));
        grid.Children.Add(StatTile("ON BLOCK", Utc(r.BlockOn), UtcDay(r.BlockOn)));
        grid.Children.Add(StatTile("DISTANCE", r.DistanceNm is double di ? $"{di:#,0} nm" : "-",
            r.PlannedDistanceNm is double pd ? $"planned {pd:#,0} nm" : null));
        // Altitude is shown in hundreds of feet: 35,049 ft gives 350.49, rounded to "FL350". The
        // planned value uses integer division, so 34,900 gives "FL349". A maximum of 0 or less
        // shows "-".
        grid.Children.Add(StatTile("MAX ALTITUDE", r.MaxAltFt is double ma && ma > 0 ? $"FL{Math.Round(ma / 100):000}" : "-",
            r.PlannedAltFt is int pa ? $"planned FL{pa / 100:000}" : null));
        var fill = new List<string>();
        // Load factor needs seats above zero to avoid dividing by zero: 150 passengers in 180
        // seats shows "83% of 180 seats".
        if (r.Seats is int se && se > 0 && r.Pax is int pp) fill.Add($"{pp * 100.0 / se:0}% of {se} seats");
        if (r.CargoKg is double cg && cg > 0) fill.Add($"{cg:#,0} kg cargo");
        grid.Children.Add(StatTile("PASSENGERS", r.Pax is int p ? p.ToString("#,0") : "-", fill.Count > 0 ? string.Join("  ·  ", fill) : null));
        // Pauses of 60 s or more show in minutes, e.g. 600 s gives "10 min". A known pause under a
        // minute shows "No", and a missing value shows "-".
        grid.Children.Add(StatTile("PAUSED", r.PausedSeconds is double ps && ps >= 60 ? $"{ps / 60:0} min" : r.PausedSeconds is not null ? "No" : "-",
            r.MaxSimRate is double msr ? $"sim rate up to x{msr:0.#}" : null));
        panel.Children.Add(grid);

        // This fee panel is the return value; callers fill it with the fee lines.
        var fees = new StackPanel();
        panel.Children.Add(Card("Profit & fees", null, fees));

        // What the passengers said; hidden until there is a verdict to show. Kept
        // right under the fees so the payout and the passenger score read together.
        var verdictBody = new StackPanel();
        var verdict = Card("What passengers said", null, verdictBody);
        verdict.Visibility = Visibility.Collapsed;
        panel.Children.Add(verdict);
        // The Tag is a (card, body) tuple, so callers can later fill the verdict body and make the
        // collapsed card visible.
        fees.Tag = (verdict, verdictBody);

        // The flags card is added only when the report has flags.
        if (r.Flags.Count > 0)
        {
            var lines = new StackPanel();
            foreach (var flag in r.Flags) lines.Children.Add(new TextBlock { Text = "•  " + flag, Foreground = Res.Brush("Amber"), TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(Card("Flags", "for SelvoDor staff to look at", lines));
        }
        return fees;
    }
}
