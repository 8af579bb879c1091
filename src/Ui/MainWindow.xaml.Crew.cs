/*
 * Keeps a shared-cockpit flight in step with the server by polling from a timer. PollCrew asks the
 * server for open invites and, when a flight is active, its crew state. ShowInvite turns the first
 * unanswered invite into a banner, whose Accept and Decline handlers answer it and, on accept, end
 * any current flight and join the invited one. ApplyCrewState applies the server's view of the
 * flight: removal or cancellation, crew changes, the captain's pending-invite line, new shared
 * actions and completion. Answered invite ids and the last action id seen are what keep each
 * invite and action from being handled twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using WelneRix.Audio;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Sim;

namespace WelneRix.Ui;

// Shared cockpit on a route flight: a second pilot joins as PM or PF.
public partial class MainWindow
{
    /// <summary>
    /// Minimum gap between idle polls, those with no crew, no crew role and no pending invite of
    /// our own.
    /// </summary>
    private const int CrewPollSeconds = 8;

    /// <summary>
    /// Set while a poll is awaiting the server, so a timer tick that arrives meanwhile returns at
    /// once instead of overlapping it.
    /// </summary>
    private bool _crewPolling;
    private int _inviteShown;     // invite id on the banner
    private int _crewFlight;      // flight the crew list was captured for
    private string _crewKey;      // who's aboard, to spot changes
    /// <summary>
    /// Username of the pending invite we sent; null once they join, decline or the invite lapses.
    /// </summary>
    private string _invitedUser;
    private string _crewLine;     // the Your flight card's crew line

    // ===== setup before a crewed flight =====

    private void InitCrew()
    {
        CrewRoleBox.Items.Add("as PM");
        CrewRoleBox.Items.Add("as PF");
        CrewRoleBox.SelectedIndex = 0;
        // Each tick runs PollCrew without the now flag, so idle throttling applies.
        _crewTimer.Tick += async (_, _) => await PollCrew();
        _crewTimer.Start();
    }

    /// <summary>
    /// Returns null or empty unchanged; otherwise capitalises the first letter and adds a full stop
    /// unless one ends it, so "flight is full" becomes "Flight is full.".
    /// </summary>
    private static string Sentence(string msg) => string.IsNullOrEmpty(msg) ? msg
        : char.ToUpperInvariant(msg[0]) + msg[1..] + (msg.EndsWith(".") ? "" : ".");

    // ===== the heartbeat =====

    private async Task PollCrew(bool now = false)
    {
        if (_crewPolling || !Api.SignedIn || DateTime.UtcNow < _crewPausedUntil) return;
        FlightSession s = FlightSession.Active;
        // With no active session this comparison is always unequal, so the cached crew fields are
        // cleared on every such poll.
        if (s?.FlightId != _crewFlight) { _crewFlight = s?.FlightId ?? 0; _crewKey = null; _invitedUser = null; _crewLine = null; }

        // With no crew and no open invite of our own, ask at most once every CrewPollSeconds.
        bool want = s != null && (s.HasCrew || s.IsCrew || _invitedUser != null);
        if (!now && !want && DateTime.UtcNow < _nextIdlePoll) return;
        // Pushed forward on every poll that gets past the checks above, wanted or not.
        _nextIdlePoll = DateTime.UtcNow.AddSeconds(CrewPollSeconds);

        _crewPolling = true;
        try
        {
            // Sends the last shared-action id seen, zero without a session.
            JsonNode r = await Api.CrewPollAsync(s?.FlightId, s?.CrewSince ?? 0);
            ShowInvite(r?["invites"] as JsonArray, s);
            // The session is checked against Active again because it may have changed while the
            // request was awaited.
            if (s != null && s == FlightSession.Active && r?["flight"] is JsonObject f)
                await ApplyCrewState(s, f);
        }
        catch (ApiException ex) when (ex.Status is 404 or 405) { _crewPausedUntil = DateTime.UtcNow.AddMinutes(10); } // too old or gone, stop asking for a while
        catch (ApiException) { /* transient */ }
        catch (Exception ex) { Log.Warn("Crew check failed", ex); }
        finally { _crewPolling = false; }
    }

    private void ShowInvite(JsonArray invites, FlightSession s)
    {
        // Skips invites already answered here and any invite for the flight we are already on.
        JsonNode invite = invites?.FirstOrDefault(i => i?["invite_id"] != null && !_invitesDone.Contains((int)i!["invite_id"])
            && ((int?)i!["flight_id"]) != s?.FlightId);
        if (invite == null)
        {
            // Hides the banner only when one is showing.
            if (_inviteShown != 0) { _inviteShown = 0; InviteBanner.Visibility = Visibility.Collapsed; }
            return;
        }
        int id = (int)invite["invite_id"];
        // The title, detail, sound and log run once per invite, not on every poll that returns it.
        if (id != _inviteShown)
        {
            _inviteShown = id;
            string from = Str(invite["from"]), name = Str(invite["from_name"]);
            InviteTitle.Text = $"{from}{(string.IsNullOrEmpty(name) ? "" : " (" + name + ")")} invites you to join their flight!";
            InviteDetail.Text = $"{Str(invite["callsign"])}  {Str(invite["dep"])} → {Str(invite["arr"])}  ·  {Str(invite["registration"])} {Str(invite["type_code"])}  ·  you'd be {Str(invite["role"])}"
                + "  ·  load in at the same stand and aircraft first";
            InviteBanner.Visibility = Visibility.Visible;
            try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
            Log.Info($"Shared flight invite {id} from {from} for {Str(invite["callsign"])} as {Str(invite["role"])}");
        }
    }

    private async void InviteAccept_Click(object sender, RoutedEventArgs e)
    {
        // Captured before the dialogs, since a poll may change or clear _inviteShown while a
        // message box is open.
        int id = _inviteShown;
        if (id == 0) return;
        if (SimManager.Current?.Connected != true)
        {
            MessageBox.Show(this, "Load into the sim first - same airport, stand and aircraft as the pilot who invited you - then press Join flight.\n\nThe invite stays open for a few minutes.", "SelvoDor ACARS", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        FlightSession cur = FlightSession.Active;
        if (cur != null && MessageBox.Show(this, $"Joining ends your current flight {cur.Route.Callsign}. Join anyway?", "SelvoDor ACARS", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // Both buttons stay disabled until the answer finishes, so one invite can't be answered
        // twice.
        InviteAcceptButton.IsEnabled = InviteDeclineButton.IsEnabled = false;
        try
        {
            JsonNode r = await Api.CrewAnswerAsync(id, true);
            // Marked done before joining, so later polls don't show the invite again even if the
            // join fails.
            _invitesDone.Add(id); _inviteShown = 0; InviteBanner.Visibility = Visibility.Collapsed;
            cur?.Discard();
            FlightSession s;
            // If building the session fails, the server is told we left that flight, then the
            // error goes to the general catch below.
            try { s = FlightSession.Join(r); }
            catch { if (r?["flight_id"] is { } fid) _ = Api.CrewLeaveAsync((int)fid); throw; }
            _crewFlight = s.FlightId; _crewKey = null; _invitedUser = null; _crewLine = null;
            ThemeForFlight(s);
            ShowView(FlightView);
            SimData st = SimManager.Current?.Last;
            // Warns only when sim data and both departure coordinates exist and we are more than 5
            // nm from the departure point.
            if (st is not null && s.Route.DepLat is { } dl && s.Route.DepLon is { } dlon && FlightTracker.DistNm(st.Lat, st.Lon, dl, dlon) > 5)
                MessageBox.Show(this, $"You don't seem to be at {s.Route.Dep} in the sim. Load in at the same stand as {s.Captain} before pushback.", "SelvoDor ACARS", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        catch (ApiException ex)
        {
            // 404 or 409 close the invite for good; other errors leave the banner up so Join can
            // be tried again.
            if (ex.Status is 404 or 409) { _invitesDone.Add(id); _inviteShown = 0; InviteBanner.Visibility = Visibility.Collapsed; }
            MessageBox.Show(this, Sentence(ex.Message), "Couldn't join the flight", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Couldn't join the flight", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { InviteAcceptButton.IsEnabled = InviteDeclineButton.IsEnabled = true; }
    }

    private async void InviteDecline_Click(object sender, RoutedEventArgs e)
    {
        int id = _inviteShown;
        if (id == 0) return;
        // The banner is closed before the server hears back; a failed decline is only logged.
        _invitesDone.Add(id); _inviteShown = 0; InviteBanner.Visibility = Visibility.Collapsed;
        try { await Api.CrewAnswerAsync(id, false); } catch (ApiException ex) { Log.Warn("Declining the invite: " + ex.Message); }
    }

    // ===== applying the flight as the server sees it =====

    private async Task ApplyCrewState(FlightSession s, JsonObject f)
    {
        string status = Str(f["status"]);
        if (status == "not_member") // they took us off
        {
            // Only a crew member is dropped here; the captain's own session ignores this status.
            if (!s.IsCrew) return;
            Log.Info($"Flight {s.FlightId}: no longer on {s.Captain}'s flight");
            s.Discard();
            MessageBox.Show(this, $"You're no longer on {s.Captain}'s flight {s.Route.Callsign} - they took the crew off it.", "SelvoDor ACARS", MessageBoxButton.OK, MessageBoxImage.Information);
            SetMenuEnabled(true);
            BackToRoutes();
            return;
        }
        if (s.IsCrew && (status == "cancelled" || status == "abandoned"))
        {
            Log.Info($"Flight {s.FlightId}: {s.Captain} cancelled it");
            s.Discard();
            MessageBox.Show(this, $"{s.Captain} cancelled the flight {s.Route.Callsign}.", "SelvoDor ACARS", MessageBoxButton.OK, MessageBoxImage.Information);
            SetMenuEnabled(true);
            BackToRoutes();
            return;
        }

        // Crew list: notice arrivals and departures as flight-log notes.
        List<CrewMember> crew = CrewMember.List(f["crew"]);
        // The key is like "alice:PM|bob:PF"; the first poll for a flight only records it, so no
        // notes appear for the crew already aboard.
        string key = string.Join("|", crew.Select(c => c.Username + ":" + c.Role));
        if (_crewKey != null && key != _crewKey) NoteCrewChange(s, s.Crew, crew);
        _crewKey = key;
        s.Crew = crew;
        // Our entry is matched by username, ignoring case.
        CrewMember mine = crew.FirstOrDefault(c => string.Equals(c.Username, _pilot?.Username, StringComparison.OrdinalIgnoreCase));
        // With only one pilot listed there is no role to hold, so MyRole is null.
        s.MyRole = crew.Count > 1 ? mine?.Role : null;

        if (!s.IsCrew)
        {
            // On the captain's side the first pending invite drives the crew line; when it
            // disappears and nobody joined, the line says so.
            if (f["invited"] is JsonArray inv && inv.FirstOrDefault() is { } o)
            {
                _invitedUser = Str(o["username"]);
                _crewLine = $"Invite sent to {_invitedUser}{Named(Str(o["name"]))} as {Str(o["role"])} - waiting for them to join...";
            }
            else if (_invitedUser != null)
            {
                if (!s.HasCrew) _crewLine = _invitedUser + " didn't join - they said no or the invite ran out. You can invite again.";
                _invitedUser = null;
            }
        }

        // Shared actions newer than the last one seen.
        if (f["actions"] is JsonArray actions)
            foreach (JsonNode a in actions)
            {
                // Ids at or below CrewSince are skipped. With CrewSince 12 and ids 11, 13, 14, 11
                // is skipped, 13 and 14 run, and CrewSince ends at 14.
                if (a?["id"] is not { } idNode) continue;
                int id = (int)idNode;
                if (id <= s.CrewSince) continue;
                s.CrewSince = id;
                DoSharedAction(s, Str(a["kind"]), Str(a["by"]));
            }

        // The flight was filed elsewhere, so clean up here too.
        if (status == "completed" && FlightSession.Active == s && !_filing)
        {
            Log.Info($"Flight {s.FlightId}: ended by the other pilot");
            await FilePirep(auto: true, force: true);
        }

        // Runs after every applied state except removal or cancellation, which return early.
        UpdateCrewBar();
    }

    /// <summary>
    /// Same suffix format the invite banner builds inline: " (name)" or nothing.
    /// </summary>
    private static string Named(string name) => string.IsNullOrEmpty(name) ? "" : " (" + name + ")";
}
