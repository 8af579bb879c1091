/*
 * Holds the single flight in progress: it starts or joins a flight on the server, feeds every sim
 * sample into a FlightTracker, uploads queued positions from a background loop, and writes itself
 * to a JSON file so a relaunch can resume. StartAsync, Join and Resume all finish in Begin, which
 * builds the tracker, subscribes to sim data, starts the upload loop and publishes the session as
 * Active. FileAsync, CancelAsync and Discard all finish in End, which undoes that wiring, deletes
 * the save file and clears Active. State and Unsent carry data only while Save serializes, and
 * between LoadSaved and Resume. The remaining types are plain data for crew, remarks, position
 * samples and the tracker's persisted state.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using WelneRix.Core;
using WelneRix.Sim;

namespace WelneRix.Flight;

/// <summary>
/// The one flight in progress: tracker + an uploader that posts queued positions
/// about every 20 seconds. Persists to disk so a restart can carry on.
/// </summary>
public class FlightSession
{
    public int FlightId { get; set; }
    public RouteInfo Route { get; set; } = null!;
    public AircraftInfo? Aircraft { get; set; }
    public Ofp? Ofp { get; set; }
    public CargoManifest? Cargo { get; set; }
    public string SimKey { get; set; } = null!;
    public DateTime StartedAt { get; set; }
    /// <summary>
    /// Set only transiently: Save fills these for serialization and clears them in its finally
    /// block, while a session from LoadSaved holds the restored copies until Resume passes them to
    /// Begin.
    /// </summary>
    public TrackerState? State { get; set; }
    public List<PositionPoint>? Unsent { get; set; }
    /// <summary>
    /// Only ever grows, because MessagesSeen ignores any id at or below the current value.
    /// </summary>
    public int LastMessageId { get; set; }
    /// <summary>
    /// Once-per-flight guard for AskForStandAsync. It is persisted, so a resumed flight does not
    /// ask again after a success. A failed request resets it to false.
    /// </summary>
    public bool StandAsked { get; set; }
    public string? Stand { get; set; }
    public bool AtcOn { get; set; }

    /// <summary>
    /// Begin sets this. End clears it only if it still points at this instance, and raises
    /// ActiveChanged either way.
    /// </summary>
    public static FlightSession? Active { get; private set; }
    public static event Action? ActiveChanged;

    [JsonIgnore]
    public FlightTracker Tracker { get; private set; } = null!;
    [JsonIgnore]
    public int SentPoints { get; private set; }

    // === Joined (crew) flights ===
    public bool IsCrew { get; set; }
    public string? Captain { get; set; }
    /// <summary>This client's own duty ("Captain", "Copilot", "Cabin crew", "Dispatch"…).</summary>
    public string? MyRole { get; set; }
    [JsonIgnore]
    public List<CrewMember> Crew { get; set; } = new();
    /// <summary>Highest crew action id already seen, as given in the join reply.</summary>
    public int CrewSince { get; set; }
    [JsonIgnore]
    public bool HasCrew => Crew.Count > 1;

    [JsonIgnore]
    public string UploadStatus { get; private set; } = "";

    private CancellationTokenSource? _cts;
    private DateTime _lastSave = DateTime.MinValue;
    /// <summary>
    /// Single-slot lock. FlushAsync takes it with a zero timeout, so a flush that overlaps a
    /// running one returns false at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _uploadLock = new(1, 1);
    private static readonly string SavePath = Path.Combine(Log.AppDataDir, "current_flight.json");
    /// <summary>
    /// Pushed 60 seconds ahead after a failed stand request; until then AskForStandAsync returns
    /// without doing anything.
    /// </summary>
    private DateTime _standRetryAt = DateTime.MinValue;

    // ---------------------------------------------------------------- start

    private static string NoSimText =>
        Platform.IsMac ? "Start X-Plane first." : "Start your simulator first (and FSUIPC for MSFS/P3D).";

    /// <summary>Start a flight: create it on SelvoDor, wire up tracking & uploading.</summary>
    public static async Task<FlightSession> StartAsync(RouteInfo route, AircraftInfo? aircraft,
        Ofp? ofp, string? callsign = null)
    {
        var sim = SimManager.Current;
        if (sim is null || !sim.Connected)
            throw new InvalidOperationException(NoSimText);

        var resp = await Api.StartFlightAsync(route, aircraft?.Id, sim.SimKey,
            sim.Last?.AircraftTitle, ofp, callsign);

        // The route object is mutated (callsign / wet-lease info): deep-copy via JSON
        // round trip so later edits don't leak into the saved session.
        route = JsonSerializer.Deserialize<RouteInfo>(
            JsonSerializer.Serialize(route))!;
        // The server's callsign wins, and the copied route value stays only if the reply lacks
        // one. Charter and wet-lease flights also take the server's flight number.
        route.Callsign = resp["callsign"]?.GetValue<string>() ?? route.Callsign;
        if (route.IsCharter || route.IsWetLease)
            route.FlightNumber = resp["flight_number"]?.GetValue<string>() ?? route.FlightNumber;
        if (route.IsWetLease)
        {
            // The airline falls back first to the aircraft's airline, then to the route's own
            // value.
            route.Airline = resp["airline"]?.GetValue<string>() ?? aircraft?.Airline ?? route.Airline;
            route.OnBehalf = resp["on_behalf"]?.GetValue<string>() ?? route.OnBehalf;
        }

        var flight = new FlightSession
        {
            FlightId = (int)resp["flight_id"]!,
            Route = route,
            Aircraft = aircraft,
            Ofp = ofp,
            SimKey = sim.SimKey,
            StartedAt = DateTime.UtcNow,
        };
        // An unreadable manifest only logs a warning, and the flight still starts with Cargo null.
        try { flight.Cargo = resp["cargo_manifest"] is JsonObject cm ? JsonSerializer.Deserialize<CargoManifest>(cm, Api.Json) : null; }
        catch (Exception ex) { Log.Warn("Cargo manifest unreadable", ex); }
        Log.Info($"Flight {flight.FlightId} started: {route.Callsign} {route.Dep}-{route.Arr} on {aircraft?.Registration} ({sim.DisplayName})");
        // Starts with an empty tracker state and no queued points. Begin also writes the first
        // save file.
        flight.Begin(new TrackerState(), null);
        Audio.CabinAudio.Current?.StartFlightAsync(flight, resumed: false); // begin the cabin bed
        return flight;
    }

    /// <summary>Join a flight someone else started, from SelvoDor's reply. This client
    /// tracks from its own sim and follows the shared crew list.</summary>
    public static FlightSession Join(JsonNode r)
    {
        var sim = SimManager.Current;
        if (sim is null || !sim.Connected)
            throw new InvalidOperationException(NoSimText);

        // Route is the only required part. Aircraft, OFP and cargo come back null if missing or
        // unreadable, and CrewSince defaults to 0.
        var flight = new FlightSession
        {
            FlightId = (int)r["flight_id"]!,
            Route = FromJson<RouteInfo>(r["route"]) ?? throw new InvalidOperationException("SelvoDor didn't send the flight's route."),
            Aircraft = FromJson<AircraftInfo>(r["aircraft"]),
            Ofp = FromJson<Ofp>(r["ofp"]),
            Cargo = FromJson<CargoManifest>(r["cargo_manifest"]),   // joined crew see the same manifest
            SimKey = sim.SimKey,
            StartedAt = DateTime.UtcNow,
            IsCrew = true,
            Captain = (string?)r["captain"],
            MyRole = (string?)r["role"],                   // this client's own duty
            CrewSince = (int?)r["last_action_id"] ?? 0,
        };
        flight.Crew = CrewMember.List(r["crew"]);
        Log.Info($"Joined {flight.Captain}'s flight {flight.FlightId} ({flight.Route.Callsign} {flight.Route.Dep}-{flight.Route.Arr}) as {flight.MyRole}");
        flight.Begin(new TrackerState(), null);
        // Must come after Begin, because the tracker is created there.
        flight.Tracker.Note($"Joined {flight.Captain}'s flight as {flight.MyRole}");
        Audio.CabinAudio.Current?.StartFlightAsync(flight, resumed: false);
        return flight;
    }
    /// <summary>
    /// Returns null both for a node that is not a JSON object and for one that fails to
    /// deserialize. Only the failure is logged.
    /// </summary>
    internal static T? FromJson<T>(JsonNode? n) where T : class
    { try { return n is JsonObject o ? JsonSerializer.Deserialize<T>(o, Api.Json) : null; }
      catch (Exception ex) { Log.Warn("Shared flight: " + typeof(T).Name + " unreadable", ex); return null; } }

    private void Begin(TrackerState state, List<PositionPoint>? unsent)
    {
        // Destination and alternate coordinates come from the OFP when there is one; otherwise
        // they are passed as null.
        Tracker = new FlightTracker(state, Route.Arr, Ofp?.DestLat, Ofp?.DestLon,
                                    Ofp?.Alternate, Ofp?.AltnLat, Ofp?.AltnLon);
        // Restored unsent points go back into the queue, so the upload loop sends them after a
        // resume.
        if (unsent is not null) Tracker.Pending.AddRange(unsent);
        // Every phase change forces an immediate save. Entering Approach or Landed also asks for a
        // stand, which AskForStandAsync limits to once per flight.
        Tracker.PhaseChanged += p =>
        {
            Log.Info($"Flight {FlightId}: {FlightTracker.PhaseName(p)}");
            SaveSoon(force: true);
            if (p is Phase.Approach or Phase.Landed)
                _ = AskForStandAsync();                  // tell SelvoDor which stand we'll park at
        };
        SimManager.Current!.Data += OnData;
        _cts = new CancellationTokenSource();
        // Runs on the thread pool until End cancels this token source.
        _ = Task.Run(() => UploadLoop(_cts.Token));
        Active = this;
        Save();
        ActiveChanged?.Invoke();
    }

    /// <summary>Once per flight, send the destination's suitable stands (from the
    /// scenery) to SelvoDor and note the stand it picks. Retries after a pause.</summary>
    private async Task AskForStandAsync()
    {
        // StandAsked is set before any await, so a second trigger from OnData or PhaseChanged
        // during the request returns here instead of starting another scan.
        if (StandAsked || DateTime.UtcNow < _standRetryAt) return;   // don't hammer the scenery scan
        StandAsked = true;
        try
        {
            bool cargo = string.Equals(Aircraft?.Role, "cargo", StringComparison.OrdinalIgnoreCase);
            var cands = await Task.Run(() => StandFinder.Candidates(Route.Arr, Aircraft?.TypeCode, cargo, FlightId));
            var resp = await Api.StandAsync(FlightId, cands);
            // An empty string records that the request was answered without a specific stand,
            // including a null reply or a reply with no "stand" field; null means no answer yet.
            Stand = resp?["stand"]?.GetValue<string>() ?? "";
            Log.Info($"Arrival stand at {Route.Arr}: {(Stand == "" ? "any free stand" : Stand)} " +
                     $"({cands.Count} suitable in the scenery)");
            Tracker.Note(Stand == "" ? "Arrival stand: any free stand at " + Route.Arr
                                     : "Arrival stand: " + Stand + " at " + Route.Arr);
            Save();
        }
        catch (Exception ex)
        {
            // Reopens the guard, but the 60-second retry time makes every trigger before then
            // return early.
            StandAsked = false;                          // try again shortly
            _standRetryAt = DateTime.UtcNow.AddSeconds(60);
            Log.Warn("Arrival stand request failed", ex);
        }
    }

    /// <summary>Remember the highest SelvoDor message already offered, so a relaunch
    /// doesn't pop up messages that were already dealt with.</summary>
    public void MessagesSeen(int lastId)
    {
        if (lastId <= LastMessageId) return;
        LastMessageId = lastId;
        Save();
    }

    private void OnData(SimData d)
    {
        Tracker.Feed(d);
        // Asks for a stand once airborne in Descent or Approach and within 5000 ft of the
        // destination elevation when the OFP gives one, otherwise within 5000 ft AGL. Example:
        // DestElevFt 1200 and AltFt 6000 give 4800, so the request fires.
        if (!StandAsked && !d.OnGround &&
            Tracker.S.Phase is Phase.Descent or Phase.Approach &&
            (Ofp?.DestElevFt is double elev ? d.AltFt - elev : d.AglFt) <= 5000)
            _ = AskForStandAsync();
        SaveSoon();
    }

    private void SaveSoon(bool force = false)
    {
        // Unforced saves are throttled to one per 30 seconds. Example: a save 12 s ago means
        // OnData skips this one.
        if (!force && (DateTime.UtcNow - _lastSave).TotalSeconds < 30) return;
        Save();
    }

    private void Save()
    {
        // Stamped before the write, so a failed attempt still counts toward the 30-second
        // throttle.
        _lastSave = DateTime.UtcNow;
        try
        {
            // Deserializing the tracker's JSON gives a separate TrackerState object to serialize,
            // apart from the live one.
            State = JsonSerializer.Deserialize<TrackerState>(Tracker.StateJson());
            // At most 20000 pending points go into the file.
            Unsent = Tracker.PendingSnapshot(20000);
            // Writes a temp file and then moves it over the old one, so an interrupted write
            // leaves the previous save in place.
            var tmp = SavePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this));
            File.Move(tmp, SavePath, overwrite: true);
        }
        catch (Exception ex) { Log.Warn("Couldn't save the flight in progress", ex); }
        finally { State = null; Unsent = null; } // serialized copies only
    }

    public static FlightSession? LoadSaved()
    {
        try
        {
            if (!File.Exists(SavePath)) return null;
            var s = JsonSerializer.Deserialize<FlightSession>(File.ReadAllText(SavePath));
            // A save with no flight id, no route, or a start more than 23 hours ago is deleted
            // rather than resumed.
            if (s is null || s.FlightId == 0 || s.Route is null ||
                DateTime.UtcNow - s.StartedAt > TimeSpan.FromHours(23))
            { DeleteSaved(); return null; }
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
        Log.Info($"Resuming flight {FlightId} ({Route.Callsign}) in phase {State?.Phase}");
        var st = State ?? new TrackerState();
        // Adds a remark so the PIREP shows that the flight was resumed after a restart.
        st.Events.Add(new FlightEvent { T = DateTime.UtcNow, Text = "ACARS restarted - flight resumed" });
        // The restored data is taken before the fields are cleared. This keeps them empty outside
        // Save, which would overwrite and null them anyway during Begin.
        var queued = Unsent;
        State = null;
        Unsent = null;
        Begin(st, queued);
        Audio.CabinAudio.Current?.StartFlightAsync(this, resumed: true);
    }

    private static void DeleteSaved()
    { try { File.Delete(SavePath); } catch { } }

    // ---------------------------------------------------------------- upload

    private async Task UploadLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Cancellation during the wait ends the loop. Each flush follows a 20-second wait, so
            // the first upload comes 20 s after Begin.
            try { await Task.Delay(TimeSpan.FromSeconds(20), ct); }
            catch { break; }
            await FlushAsync(ct);
        }
    }

    /// <summary>Post everything not yet confirmed. Harmless to call anytime.</summary>
    public async Task<bool> FlushAsync(CancellationToken ct = default)
    {
        if (!await _uploadLock.WaitAsync(0, ct)) return false;
        try
        {
            // Sends batches of up to 500 points for at most 50 rounds, which is 25000 points per
            // call.
            for (int round = 0; round < 50; round++)
            {
                var batch = Tracker.PendingSnapshot(500);
                if (batch.Count == 0) { UploadStatus = "Up to date"; return true; }

                var newCount = await Api.PostPositionsAsync(FlightId,
                    batch.Select(p => p.ForServer()), ct);
                // The server's count is passed to the tracker only when the reply includes one.
                if (newCount is int c) Tracker.Confirmed(c);
                SentPoints += batch.Count;
                UploadStatus = $"Sent {DateTime.Now:HH:mm:ss}";
                // A batch smaller than 500 means the snapshot held everything pending. The call
                // succeeds only if nothing was queued meanwhile.
                if (batch.Count < 500) return Tracker.PendingCount == 0;
            }
            // Reached only after 50 full batches; the leftover points wait for the next cycle.
            return false;
        }
        catch (ApiException ex) when (ex.Status == 409)
        {
            UploadStatus = "SelvoDor says this flight is no longer active";
            Log.Warn($"Flight {FlightId}: server says flight is not active ({ex.Message})");
            return false;
        }
        catch (ApiException ex)
        {
            // When offline, the status shows how many positions are still queued.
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

    /// <summary>File the PIREP; returns SelvoDor's reply.</summary>
    public async Task<JsonNode> FileAsync(bool force = false)
    {
        // Passing force skips the parked check.
        if (!force && !Tracker.ReadyToFile)
            throw new InvalidOperationException("Park the aircraft first (stopped, parking brake set or engines off).");

        // The flush result is ignored, so the PIREP is filed even if some points did not upload.
        await FlushAsync();
        var pirep = Tracker.BuildPirep(SimKey);
        var resp = await Api.FilePirepAsync(FlightId, pirep);
        Log.Info($"Flight {FlightId} filed: landing {Tracker.S.LandingRateFpm} fpm, " +
                 $"flags: {string.Join("; ", Tracker.FlagsSnapshot())}");
        Audio.CabinAudio.Current?.Filed();   // once, here — before End()
        // Reached only if filing succeeded. If FilePirepAsync throws, the session stays active and
        // saved.
        End();
        return resp;
    }

    public async Task CancelAsync()
    {
        // 404 and 409 count as already gone. Any other error propagates, and End is then not
        // reached.
        try { await Api.CancelFlightAsync(FlightId); }
        catch (ApiException ex) when (ex.Status is 404 or 409) { }
        Log.Info($"Flight {FlightId} cancelled");
        Audio.CabinAudio.Current?.Stop();
        End();
    }

    public void Discard()
    {
        // Gave up without filing/cancelling (flight stays open on SelvoDor).
        Log.Info($"Flight {FlightId} discarded locally");
        Audio.CabinAudio.Current?.Stop();
        End();
    }

    private void End()
    {
        try { if (SimManager.Current is not null) SimManager.Current.Data -= OnData; } catch { }
        try { _cts?.Cancel(); } catch { }
        DeleteSaved();
        // Clears Active only if it is still this session; listeners are notified either way.
        if (Active == this) Active = null;
        ActiveChanged?.Invoke();
    }

    /// <summary>
    /// Does nothing before Begin has created the tracker.
    /// </summary>
    public void SaveNow() { if (Tracker is not null) Save(); }
}

/// <summary>One crew member of a shared flight: username, name, role and captain flag.</summary>
public class CrewMember
{
    public string Username { get; set; } = null!;
    public string? Name { get; set; }
    public string? Role { get; set; }
    public bool Captain { get; set; }
    /// <summary>
    /// Appends the name in parentheses and the role after a middle dot, each only if non-empty.
    /// Example: Username "abc", empty Name and Role "Dispatch" give "abc · Dispatch".
    /// </summary>
    public string Display => Username + (string.IsNullOrEmpty(Name) ? "" : $" ({Name})")
                                      + (string.IsNullOrEmpty(Role) ? "" : $" · {Role}");
    /// <summary>
    /// Returns an empty list for anything that is not a JSON array, and for an unreadable array
    /// after logging a warning.
    /// </summary>
    public static List<CrewMember> List(JsonNode? n)
    { try { return n is JsonArray a ? JsonSerializer.Deserialize<List<CrewMember>>(a, Api.Json) ?? new() : new(); }
      catch (Exception ex) { Log.Warn("Crew list unreadable", ex); return new(); } }
}

/// <summary>A timestamped note added to the PIREP remarks.</summary>
public class FlightEvent
{
    public DateTime T { get; set; }
    public string Text { get; set; } = null!;
}

/// <summary>One position sample.</summary>
public class PositionPoint
{
    public int Seq { get; set; }
    public DateTime T { get; set; }          // UTC
    public double Lat { get; set; }
    public double Lon { get; set; }
    public double AltFt { get; set; }
    public double AglFt { get; set; }
    public double GsKt { get; set; }
    public double IasKt { get; set; }
    public double VsFpm { get; set; }
    public double Hdg { get; set; }
    public string Phase { get; set; } = null!;
    public double FuelKg { get; set; }

    /// <summary>
    /// Latitude and longitude are rounded to 6 decimals and every other number to a whole value.
    /// Example: VsFpm -712.6 is sent as -713.
    /// </summary>
    public Dictionary<string, object?> ForServer() => new()
    {
        ["seq"] = Seq,
        ["t"] = FlightTracker.IsoUtc(T),
        ["lat"] = Math.Round(Lat, 6),
        ["lon"] = Math.Round(Lon, 6),
        ["alt_ft"] = Math.Round(AltFt),
        ["agl_ft"] = Math.Round(AglFt),
        ["gs_kt"] = Math.Round(GsKt),
        ["ias_kt"] = Math.Round(IasKt),
        ["vs_fpm"] = Math.Round(VsFpm),
        ["hdg"] = Math.Round(Hdg),
        ["phase"] = Phase,
        ["fuel_kg"] = Math.Round(FuelKg),
    };
}

/// <summary>The tracker's persisted state for one flight.</summary>
public class TrackerState
{
    public Phase Phase { get; set; }
    public DateTime? BlockOff { get; set; }
    public DateTime? Takeoff { get; set; }
    public DateTime? Landing { get; set; }
    public DateTime? BlockOn { get; set; }
    public double? LandingRateFpm { get; set; }
    public double? LandingG { get; set; }
    public int Bounces { get; set; }
    public double? FuelAtBlockOffKg { get; set; }
    public double? FuelAtBlockOnKg { get; set; }
    public double? MinFuelAirborneKg { get; set; }
    public double DistanceNm { get; set; }
    public double MaxAltFt { get; set; }
    public double PausedSeconds { get; set; }
    public double AccelSeconds { get; set; }
    public string? AircraftTitle { get; set; }
    public string? ArrivalIcao { get; set; }
    public bool BeaconSeen { get; set; }
    public double? ParkLat { get; set; }
    public double? ParkLon { get; set; }
    public double? ParkHdg { get; set; }
    public double? ParkAltFt { get; set; }
    /// <summary>
    /// Not serialized, so it reads false after a restart until the tracker sets it again.
    /// </summary>
    [JsonIgnore]
    public bool AtGate { get; set; }
    public double MaxSimRate { get; set; } = 1;
    public List<string> Flags { get; set; } = new();
    public List<FlightEvent> Events { get; set; } = new();
    /// <summary>
    /// Starts at 1 and is saved with the rest of the state, so numbering carries across a resume.
    /// </summary>
    public int NextSeq { get; set; } = 1;
}
