/*
 * Runs one live flight on the client. It starts or joins the flight through Api, feeds the
 * simulator's Data event into a FlightTracker, and sends the tracker's queued positions to the
 * server every 20 seconds from a background loop. The static Active property and ActiveChanged
 * event publish the session the rest of the program sees: Begin sets them and End clears them.
 * Progress is written as JSON to one file in the app data folder, so LoadSaved and Resume can
 * rebuild the tracker after a restart. FileAsync, CancelAsync and Discard each end the session
 * through End, which unhooks the simulator, stops the upload loop and deletes the saved file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using WelneRix.Core;
using WelneRix.Sim;

namespace WelneRix.Flight;

/// <summary>A crew member read from the shared flight.</summary>
public class CrewMember
{
    public string Username { get; set; }
    public string Name { get; set; }
    public string Role { get; set; }
    public bool Captain { get; set; }
    /// <summary>
    /// Empty parts and their separators are left out. For example, Username "abc" with an empty
    /// Name and Role "FO" gives "abc · FO".
    /// </summary>
    public string Display => Username + (string.IsNullOrEmpty(Name) ? "" : $" ({Name})")
                                      + (string.IsNullOrEmpty(Role) ? "" : $" · {Role}");

    public static List<CrewMember> List(JsonNode n)
    {
        // Any node that is not a JSON array, including null, gives an empty list. A malformed
        // array is logged and also gives an empty list, so reading the crew never throws.
        try { return n is JsonArray a ? a.Deserialize<List<CrewMember>>(Api.Json) ?? new() : new(); }
        catch (Exception ex) { Log.Warn("Crew list unreadable", ex); return new(); }
    }
}

/// <summary>A live flight: start it on SelvoDor, feed positions from the simulator, file when reviewed.</summary>
public class FlightSession
{
    /// <summary>The currently connected flight.</summary>
    public static FlightSession? Active { get; private set; }
    /// <summary>
    /// Raised after Begin publishes a session and after every End, whether or not End changed
    /// Active.
    /// </summary>
    public static event Action? ActiveChanged;

    public int FlightId { get; set; }
    public RouteInfo Route { get; set; } = null!;
    public AircraftInfo? Aircraft { get; set; }
    public Ofp? Ofp { get; set; }
    public CargoManifest? Cargo { get; set; }
    /// <summary>
    /// The simulator the flight started on; FileAsync passes it into the PIREP.
    /// </summary>
    public string SimKey { get; set; } = "";
    public DateTime StartedAt { get; set; }
    /// <summary>
    /// State and Unsent are only non-null while Save serialises the session, and between LoadSaved
    /// and Resume. Save resets them in its finally block, and Resume hands them to Begin and then
    /// clears them.
    /// </summary>
    public TrackerState? State { get; set; }
    public List<PositionPoint>? Unsent { get; set; }

    /// <summary>True when this pilot joined someone else's flight.</summary>
    public bool IsCrew { get; set; }
    /// <summary>The captain's username (the pilot who started the flight).</summary>
    public string Captain { get; set; } = "";
    /// <summary>This pilot's role on the flight.</summary>
    public string MyRole { get; set; } = "";
    /// <summary>The last crew action id known when the flight was joined.</summary>
    public int CrewSince { get; set; }
    /// <summary>The whole crew on the flight.</summary>
    [JsonIgnore] public List<CrewMember> Crew { get; set; } = new();
    /// <summary>
    /// True only when at least two crew members were read from the shared flight.
    /// </summary>
    [JsonIgnore] public bool HasCrew => Crew.Count > 1;

    /// <summary>
    /// Created in Begin and null before it, which SaveNow checks.
    /// </summary>
    [JsonIgnore] public FlightTracker Tracker { get; private set; } = null!;
    /// <summary>
    /// Adds the size of every posted batch, whatever the server confirmed.
    /// </summary>
    [JsonIgnore] public int SentPoints { get; private set; }
    [JsonIgnore] public string UploadStatus { get; private set; } = "";
    /// <summary>
    /// Stops the UploadLoop started in Begin; End cancels it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Throttle stamp for SaveSoon. Save updates it before writing, even if the write then fails.
    /// </summary>
    private DateTime _lastSave = DateTime.MinValue;
    /// <summary>
    /// Holds at most one flight. Writes go to a ".tmp" sibling first and then replace this file.
    /// </summary>
    private static readonly string SavePath = Path.Combine(Log.AppDataDir, "current_flight.json");
    // One upload at a time, so no position is sent twice.
    private readonly SemaphoreSlim _uploadLock = new(1, 1);

    /// <summary>Start a flight on SelvoDor for a pilot-picked route.</summary>
    public static async Task<FlightSession> StartAsync(RouteInfo route, AircraftInfo? aircraft, Ofp? ofp)
    {
        var sim = SimManager.Current;
        // Checked before the server call so no flight is started on SelvoDor while the simulator
        // is down.
        if (sim == null || !sim.Connected)
            throw new InvalidOperationException("Start your simulator first (and FSUIPC for MSFS/P3D).");

        // The response's flight_id becomes FlightId below, and an optional cargo_manifest becomes
        // Cargo.
        var res = await Api.StartFlightAsync(route, aircraft?.Id, sim.SimKey, sim.Last?.AircraftTitle, ofp);
        // A charter takes the callsign and flight number SelvoDor answers with.
        if (route.IsCharter)
        {
            // Each field keeps the route's own value when the server leaves it out.
            route.Callsign = res["callsign"]?.GetValue<string>() ?? route.Callsign;
            route.FlightNumber = res["flight_number"]?.GetValue<string>() ?? route.FlightNumber;
        }
        var s = new FlightSession
        {
            FlightId = (int)res["flight_id"]!,
            Route = route,
            Aircraft = aircraft,
            Ofp = ofp,
            SimKey = sim.SimKey,
            StartedAt = DateTime.UtcNow,
        };
        // A missing or non-object cargo_manifest leaves Cargo null. An unreadable one is logged
        // and also leaves it null, so the flight still starts.
        try { s.Cargo = res["cargo_manifest"] is JsonObject o ? o.Deserialize<CargoManifest>(Api.Json) : null; }
        catch (Exception ex) { Log.Warn("Cargo manifest unreadable", ex); }
        Log.Info($"Flight {s.FlightId} started: {route.Callsign} {route.Dep}-{route.Arr} on {aircraft?.Registration} ({sim.DisplayName})");
        // A fresh state with no queued positions. Begin also publishes the session as Active and
        // writes the first save.
        s.Begin(new TrackerState(), null);
        // Not awaited, so StartAsync returns without waiting for the cabin audio.
        Audio.CabinAudio.Current?.StartFlightAsync(s, resumed: false);
        return s;
    }

    /// <summary>Join someone else's flight the captain picked on SelvoDor - same tracker here, flagged as crew.</summary>
    public static FlightSession Join(JsonNode r)
    {
        // Same simulator check as StartAsync. Nothing is sent to the server here, because r
        // already holds its answer.
        var sim = SimManager.Current;
        if (sim == null || !sim.Connected)
            throw new InvalidOperationException("Start your simulator first (and FSUIPC for MSFS/P3D).");

        // A missing route throws. Aircraft, OFP and cargo go through jm, which turns a missing or
        // unreadable object into null. CrewSince falls back to 0 when last_action_id is absent.
        var s = new FlightSession
        {
            FlightId = (int)r["flight_id"]!,
            Route = jm<RouteInfo>(r["route"]) ?? throw new InvalidOperationException("SelvoDor didn't send the flight's route."),
            Aircraft = jm<AircraftInfo>(r["aircraft"]),
            Ofp = jm<Ofp>(r["ofp"]),
            Cargo = jm<CargoManifest>(r["cargo_manifest"]),
            SimKey = sim.SimKey,
            StartedAt = DateTime.UtcNow,
            IsCrew = true,
            Captain = (string)r["captain"]!,
            MyRole = (string)r["role"]!,
            CrewSince = (int?)r["last_action_id"] ?? 0,
        };
        s.Crew = CrewMember.List(r["crew"]);
        Log.Info($"Joined {s.Captain}'s flight {s.FlightId} ({s.Route.Callsign} {s.Route.Dep}-{s.Route.Arr}) as {s.MyRole}");
        s.Begin(new TrackerState(), null);
        // Runs after Begin because Tracker only exists once Begin has built it.
        s.Tracker.Note($"Joined {s.Captain}'s flight as {s.MyRole}");
        Audio.CabinAudio.Current?.StartFlightAsync(s, resumed: false);
        return s;
    }

    /// <summary>
    /// The start path shared by StartAsync, Join and Resume. It builds the tracker with the OFP's
    /// destination and alternate coordinates, requeues positions saved from an earlier run, hooks
    /// the simulator, and starts the upload loop. Only after that does it publish Active.
    /// </summary>
    private void Begin(TrackerState state, List<PositionPoint>? unsent)
    {
        Tracker = new FlightTracker(state, Route.Arr,
            Ofp?.DestLat, Ofp?.DestLon, Ofp?.Alternate, Ofp?.AltnLat, Ofp?.AltnLon);
        // The saved backlog goes back into the queue, so the next flush sends it first.
        if (unsent != null) Tracker.Pending.AddRange(unsent);
        // Every phase change saves at once, skipping the 30-second throttle.
        Tracker.PhaseChanged += p => { Log.Info($"Flight {FlightId}: {FlightTracker.PhaseName(p)}"); SaveSoon(force: true); };
        // Requires SimManager.Current to be set; StartAsync and Join check this before calling.
        SimManager.Current!.Data += OnData;
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => UploadLoop(_cts.Token));
        Active = this;
        // Saved straight away, so a restart right after the start can still offer to resume.
        Save();
        ActiveChanged?.Invoke();
    }

    // ---------- live ----------

    private void OnData(SimData d)
    {
        // Runs on whichever thread raises Data. The tracker locks internally, and SaveSoon limits
        // disk writes to one every 30 seconds.
        Tracker.Feed(d);
        SaveSoon();
    }

    private void SaveSoon(bool force = false)
    {
        // With the last save at 12:00:00, a sample at 12:00:20 returns here and one at 12:00:31
        // saves. force skips the check.
        if (!force && (DateTime.UtcNow - _lastSave).TotalSeconds < 30) return;
        Save();
    }

    /// <summary>
    /// Copies the tracker's state and up to 20000 queued positions into State and Unsent, then
    /// serialises the whole session. Writing to a temporary file and moving it over SavePath leaves
    /// the previous file in place if the write fails.
    /// </summary>
    private void Save()
    {
        _lastSave = DateTime.UtcNow;
        try
        {
            // Round-tripping StateJson gives a separate TrackerState, taken under the tracker's
            // lock, for the serialiser to read.
            State = JsonSerializer.Deserialize<TrackerState>(Tracker.StateJson())!;
            Unsent = Tracker.PendingSnapshot(20000);
            var tmp = SavePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this));
            File.Move(tmp, SavePath, overwrite: true);
        }
        catch (Exception ex) { Log.Warn("Couldn't save the flight in progress", ex); }
        finally { State = null; Unsent = null; }
    }

    /// <summary>The flight saved to disk, for the "resume" prompt on start-up.</summary>
    public static FlightSession? LoadSaved()
    {
        try
        {
            // A missing file just means there is nothing to resume; that case is not an error.
            if (!File.Exists(SavePath)) return null;
            var s = JsonSerializer.Deserialize<FlightSession>(File.ReadAllText(SavePath));
            // A file with FlightId 0 or no route is deleted and not offered for resume.
            if (s == null || s.FlightId == 0 || s.Route == null) { DeleteSaved(); return null; }
            // A flight started more than 23 hours ago is deleted rather than resumed.
            if (DateTime.UtcNow - s.StartedAt > TimeSpan.FromHours(23)) { DeleteSaved(); return null; }
            return s;
        }
        catch (Exception ex)
        {
            Log.Warn("Saved flight unreadable - discarding it", ex);
            DeleteSaved();
            return null;
        }
    }

    public void Resume()
    {
        // Expects a session from LoadSaved, whose State and Unsent were read from the file.
        Log.Info($"Resuming flight {FlightId} ({Route.Callsign}) in phase {State?.Phase}");
        // Without saved state the tracker starts from a fresh TrackerState. Either way, a resume
        // event is added before the tracker is built.
        var st = State ?? new TrackerState();
        st.Events.Add(new FlightEvent { T = DateTime.UtcNow, Text = "ACARS restarted - flight resumed" });
        var unsent = Unsent;
        // Cleared before Begin; later saves fill and clear them again themselves.
        State = null; Unsent = null;
        Begin(st, unsent);
        Audio.CabinAudio.Current?.StartFlightAsync(this, resumed: true);
    }

    private static void DeleteSaved()
    {
        // Failures are ignored, and File.Delete does not throw for a file that is not there.
        try { File.Delete(SavePath); } catch { }
    }

    // ---------- upload ----------

    private async Task UploadLoop(CancellationToken ct)
    {
        // Waits 20 seconds and then flushes, until cancelled. Cancelling during the delay throws,
        // and the catch ends the loop.
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(20), ct); }
            catch { break; }
            await FlushAsync(ct);
        }
    }

    /// <summary>Send queued positions now. Safe to call any time; no-op if there's nothing or it's offline.</summary>
    public async Task<bool> FlushAsync(CancellationToken ct = default)
    {
        // One upload at a time: the tick and the "Send" button must not send the same positions in parallel.
        if (!await _uploadLock.WaitAsync(0, ct)) return false;
        // The lock is taken with a zero timeout. If an upload is already running, this call
        // returns false at once instead of waiting.
        try
        {
            // Send in batches of up to 500 positions, at most 50 batches per call.
            var round = 0;
            // This allows up to 50 × 500 = 25000 positions per call. With 1200 queued and each
            // batch confirmed, the rounds send 500, 500 and 200, and the short batch ends the
            // call.
            while (round < 50)
            {
                var batch = Tracker.PendingSnapshot(500);
                if (batch.Count == 0) { UploadStatus = "Up to date"; return true; }
                // The returned number is used as a sequence cut-off: Confirmed drops every queued
                // point whose Seq is at or below it. A non-int answer leaves the queue untouched.
                var accepted = await Api.PostPositionsAsync(FlightId, batch.Select(p => p.ForServer()), ct);
                if (accepted is int n) Tracker.Confirmed(n);
                SentPoints += batch.Count;
                UploadStatus = $"Sent {DateTime.Now:HH:mm:ss}";
                // A short batch means the snapshot held the whole queue. The result is true only
                // if nothing is left queued.
                if (batch.Count < 500) return Tracker.PendingCount == 0;
                round++;
            }
            // Reached after 50 full batches; the rest waits for the next tick.
            return false;
        }
        catch (ApiException ex) when (ex.Status == 409)
        {
            // The upload loop keeps running, so the next tick will post again.
            UploadStatus = "SelvoDor says this flight is no longer active";
            Log.Warn($"Flight {FlightId}: server says flight is not active ({ex.Message})");
            return false;
        }
        catch (ApiException ex)
        {
            // Offline errors show how many positions are still queued; other API errors show their
            // message.
            UploadStatus = ex.IsOffline ? $"Offline - {Tracker.PendingCount} positions waiting" : ex.Message;
            return false;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex)
        {
            Log.Warn("Position upload failed", ex);
            UploadStatus = "Upload problem - will retry";
            return false;
        }
        finally { _uploadLock.Release(); }
    }

    // ---------- finish ----------

    /// <summary>Flush, file the PIREP, and return SelvoDor's answer.</summary>
    public async Task<JsonNode> FileAsync(bool force = false)
    {
        // force skips the parked check.
        if (!force && !Tracker.ReadyToFile)
            throw new InvalidOperationException("Park the aircraft first (stopped, parking brake set or engines off).");

        // The flush result is not checked, so filing goes ahead even if positions remain queued.
        await FlushAsync();
        var pirep = Tracker.BuildPirep(SimKey);
        // If filing throws, End is not reached and the session stays active, so the pilot can file
        // again.
        var res = await Api.FilePirepAsync(FlightId, pirep);
        Log.Info($"Flight {FlightId} filed: landing {Tracker.S.LandingRateFpm} fpm, flags: {string.Join("; ", Tracker.FlagsSnapshot())}");
        Audio.CabinAudio.Current?.Filed();
        End();
        return res;
    }

    public async Task CancelAsync()
    {
        // 404 and 409 still let the local session end. Other errors propagate and leave it active.
        try { await Api.CancelFlightAsync(FlightId); }
        catch (ApiException ex) when (ex.Status is 404 or 409) { /* already gone / filed */ }
        Log.Info($"Flight {FlightId} cancelled");
        Audio.CabinAudio.Current?.Stop();
        End();
    }

    /// <summary>Drop the local session without telling SelvoDor.</summary>
    public void Discard()
    {
        Log.Info($"Flight {FlightId} discarded locally");
        Audio.CabinAudio.Current?.Stop();
        End();
    }

    private void End()
    {
        // Each step is wrapped so that a failure here cannot stop the saved file from being
        // deleted.
        try { if (SimManager.Current != null) SimManager.Current.Data -= OnData; } catch { }
        try { _cts?.Cancel(); } catch { }
        DeleteSaved();
        // Active is cleared only if it still points at this session, but ActiveChanged is raised
        // in every case.
        if (Active == this) Active = null;
        ActiveChanged?.Invoke();
    }

    /// <summary>
    /// Does nothing before Begin has created the tracker.
    /// </summary>
    public void SaveNow() { if (Tracker != null) Save(); }

    /// <summary>Deserialise one of the shared flight's objects, logging (not throwing) if SelvoDor changed its shape.</summary>
    internal static T? jm<T>(JsonNode? n) where T : class
    {
        // Null and non-object nodes give null without logging.
        try { return n is JsonObject o ? o.Deserialize<T>(Api.Json) : null; }
        catch (Exception ex) { Log.Warn("Shared flight: " + typeof(T).Name + " unreadable", ex); return null; }
    }
}
