/*
 * Turns a stream of simulator samples into flight phases, events, flags and landing figures, all
 * kept in a TrackerState, and queues position points for upload. Feed is the entry point for
 * samples. Under one lock it handles pause time, sim-rate and position-jump checks, in-flight fuel
 * checks, then a switch on the current phase that may call Liftoff, Touchdown or SetPhase, and
 * finally it queues a point. The session's threads read through accessors that take the same lock:
 * PendingSnapshot, Confirmed, StateJson, BuildPirep and the ShutDown family. SetPhase records an
 * event, forces a position point and raises PhaseChanged.
 */
using System.Text.Json;
using WelneRix.Sim;

namespace WelneRix.Flight;

/// <summary>The flight state machine: turns simulator samples into phases and events,
/// and hands positions to the upload queue.</summary>
public class FlightTracker
{
    /// <summary>
    /// All persisted flight state; on resume it is the saved state passed into the constructor.
    /// </summary>
    public TrackerState S { get; }
    /// <summary>
    /// Guards S, Pending and the per-sample fields below; the public methods and properties that
    /// take it share this one lock.
    /// </summary>
    readonly object _gate = new();
    public List<PositionPoint> Pending { get; } = new();
    DateTime _lastPoint = DateTime.MinValue;
    /// <summary>
    /// Samples from the last 3 seconds, used by Touchdown for vertical speed and g-force.
    /// </summary>
    readonly Queue<SimData> _recent = new();
    readonly string? _dest, _altn;
    readonly double? _destLat, _destLon, _altnLat, _altnLon;
    SimData? _last, _lastActive;
    /// <summary>
    /// Start times of the current airborne, ground, stopped, paused and candidate-phase spans; each
    /// resets to null when its condition ends.
    /// </summary>
    DateTime? _airborneSince, _groundSince, _stoppedSince, _pausedSince, _candidateSince;
    bool _bouncing;
    /// <summary>
    /// While set, Feed keeps raising LandingG up to this time.
    /// </summary>
    DateTime? _touchdownWindowEnd;
    bool _touchdownRefined;
    int _ignoreJumpsUntilCount;
    /// <summary>
    /// The phase Hold is timing; it only matters while _candidateSince is set.
    /// </summary>
    Phase _candidate = Phase.Preflight;

    public event Action<Phase>? PhaseChanged;

    public FlightTracker(TrackerState? state, string? dest, double? destLat = null, double? destLon = null,
                         string? altn = null, double? altnLat = null, double? altnLon = null)
    {
        S = state ?? new();
        _dest = dest; _destLat = destLat; _destLon = destLon; _altn = altn; _altnLat = altnLat; _altnLon = altnLon;
        _ignoreJumpsUntilCount = 8;   // skip jump checks for the first samples after re-attach
    }

    void Event(DateTime t, string text)
    {
        S.Events.Add(new FlightEvent { T = t, Text = text });
        // Keeps at most 300 events, dropping the oldest.
        if (S.Events.Count > 300) S.Events.RemoveAt(0);
    }

    void Flag(string text)
    {
        // The same text is stored once. Flags that embed a number, such as a jump distance, are
        // stored again for each different value.
        if (!S.Flags.Contains(text)) S.Flags.Add(text);
    }

    /// <summary>
    /// Does nothing if already in phase p. Otherwise it clears the candidate timer, logs the reason
    /// or the phase name, forces a point from the latest sample so the track marks the change, and
    /// then notifies listeners.
    /// </summary>
    void SetPhase(Phase p, DateTime t, string? why = null)
    {
        if (S.Phase == p) return;
        S.Phase = p;
        _candidateSince = null;
        Event(t, why ?? PhaseName(p));
        AddPoint(_last, force: true);
        PhaseChanged?.Invoke(p);
    }

    public static string PhaseName(Phase p) => p switch
    {
        Phase.Preflight => "Pre-flight", Phase.Pushback => "Pushback", Phase.TaxiOut => "Taxi out",
        Phase.TakeoffRoll => "Take-off roll", Phase.Climb => "Climb", Phase.Cruise => "Cruise",
        Phase.Descent => "Descent", Phase.Approach => "Approach", Phase.Landed => "Landed",
        Phase.TaxiIn => "Taxi in", Phase.OnBlock => "On block", _ => p.ToString()
    };

    public static double DistNm(double lat1, double lon1, double lat2, double lon2)
    {
        double Rad(double d) => d * Math.PI / 180;
        double dLat = Rad(lat2 - lat1), dLon = Rad(lon2 - lon1);
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                   Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Haversine distance on a sphere of radius 3440.065 nm. Math.Min keeps Asin's input at or
        // below 1 when rounding pushes it just over.
        return 3440.065 * 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    void AddPoint(SimData? d, bool force = false)
    {
        if (d == null) return;
        // On the ground a point every 15 s, below 10000 ft every 10 s, above that every 30 s. A
        // sample 12 s after the last point is queued at 8000 ft but not at 12000 ft.
        double interval = d.OnGround ? 15 : (d.AltFt < 10000 ? 10 : 30);
        if (!force && (d.T - _lastPoint).TotalSeconds < interval) return;
        _lastPoint = d.T;
        Pending.Add(new PositionPoint
        {
            Seq = S.NextSeq++, T = d.T, Lat = d.Lat, Lon = d.Lon, AltFt = d.AltFt, AglFt = d.AglFt,
            GsKt = d.GsKt, IasKt = d.IasKt, VsFpm = d.VsFpm, Hdg = d.Hdg,
            Phase = PhaseName(S.Phase), FuelKg = d.FuelKg
        });
        // Keeps the newest 20000 points; older ones are dropped unsent.
        if (Pending.Count > 20000) Pending.RemoveRange(0, Pending.Count - 20000);
    }

    /// <summary>
    /// Debounce: true only once the same candidate phase has been asked for continuously for the
    /// given seconds. A different candidate restarts the clock; callers clear _candidateSince when
    /// the condition lapses.
    /// </summary>
    bool Hold(Phase p, DateTime t, double seconds)
    {
        if (_candidate != p || _candidateSince == null) { _candidate = p; _candidateSince = t; }
        return (t - _candidateSince!.Value).TotalSeconds >= seconds;
    }

    public SimData? Last { get { lock (_gate) return _last; } }

    public void Feed(SimData d) { lock (_gate) FeedLocked(d); }

    void FeedLocked(SimData d)
    {
        var t = d.T;
        var prev = _last;
        // _last and _recent are updated even for paused samples, before the pause check returns.
        _last = d;
        _recent.Enqueue(d);
        while (_recent.Count > 0 && (t - _recent.Peek().T).TotalSeconds > 3) _recent.Dequeue();

        // While paused, nothing else is processed for the sample.
        if (d.Paused) { _pausedSince ??= t; return; }
        // On unpause the paused span is added to PausedSeconds, with an event if it lasted 30 s or
        // more. _lastActive is cleared, so the gap is counted neither as accelerated time nor as a
        // position jump.
        if (_pausedSince != null) { var ps = (t - _pausedSince.Value).TotalSeconds; S.PausedSeconds += ps; if (ps >= 30) Event(t, $"Paused for {Math.Round(ps / 60, 1)} min"); _pausedSince = null; _lastActive = null; }

        // The first title seen is taken as is. After block off, a different non-empty title raises
        // a flag, with the title cut to 40 characters.
        if (S.AircraftTitle == null) S.AircraftTitle = d.AircraftTitle;
        else if (S.BlockOff != null && !string.IsNullOrEmpty(d.AircraftTitle) && d.AircraftTitle != S.AircraftTitle)
        { Flag($"aircraft changed to \"{Trunc(d.AircraftTitle!, 40)}\""); S.AircraftTitle = d.AircraftTitle; }

        // Slew and beacon only count after block off.
        if (d.Slew && S.BlockOff != null) Flag("slew mode used");
        if (d.Beacon && S.BlockOff != null) S.BeaconSeen = true;

        // The time since the previous active sample counts as accelerated when the rate is above
        // 1.05. For example, 10 s between samples at x4 adds 10 s.
        if (d.SimRate > 1.05 && _lastActive != null)
        {
            S.AccelSeconds += (t - _lastActive.T).TotalSeconds;
            S.MaxSimRate = Math.Max(S.MaxSimRate, d.SimRate);
        }

        // position jump detection
        if (_lastActive != null && _ignoreJumpsUntilCount <= 0)
        {
            double dt = (t - _lastActive.T).TotalSeconds;
            double dist = DistNm(_lastActive.Lat, _lastActive.Lon, d.Lat, d.Lon);
            double speedMax = Math.Max(_lastActive.GsKt, d.GsKt) * Math.Max(1, d.SimRate);
            double allowed = speedMax * dt / 3600.0 * 2 + 1.0;
            // For samples 5 s apart at 300 kt and x1, allowed = 300 × 5 / 3600 × 2 + 1 ≈ 1.83 nm,
            // so a 3 nm move is flagged. Nothing under 1.5 nm is ever flagged. Moves that are not
            // flagged add to DistanceNm, but only between block off and block on and only when
            // samples are under 10 s apart.
            if (dist > allowed && dist > 1.5)
            {
                Flag($"position jumped {dist:0} nm");
                Event(t, $"Position jump of {dist:0.0} nm");
            }
            else if (S.BlockOff != null && S.BlockOn == null && dt < 10)
                S.DistanceNm += dist;
        }
        // Jump checks are skipped for the first eight active samples after construction.
        if (_ignoreJumpsUntilCount > 0) _ignoreJumpsUntilCount--;
        _lastActive = d;

        if (!d.OnGround) S.MaxAltFt = Math.Max(S.MaxAltFt, d.AltFt);

        // refuelled in the air
        if (!d.OnGround && S.Takeoff != null && (int)S.Phase >= (int)Phase.Climb && (int)S.Phase <= (int)Phase.Approach)
        {
            // Relies on Climb through Approach being consecutive in Phase. The lowest airborne
            // fuel is tracked, and a rise of more than 150 kg above it raises a flag and resets
            // the minimum. For example, a minimum of 4000 kg and a sample of 4200 kg flags +200
            // kg.
            S.MinFuelAirborneKg = Math.Min(S.MinFuelAirborneKg ?? d.FuelKg, d.FuelKg);
            if (d.FuelKg - S.MinFuelAirborneKg > 150)
            {
                Flag($"fuel added in flight (+{(d.FuelKg - S.MinFuelAirborneKg):0} kg)");
                S.MinFuelAirborneKg = d.FuelKg;
            }
        }

        if (_touchdownWindowEnd != null)
        {
            // For 2 s after touchdown, the highest g-force seen goes into LandingG.
            S.LandingG = Math.Max(S.LandingG ?? 0, d.GForce);
            if (t >= _touchdownWindowEnd.Value) _touchdownWindowEnd = null;
        }

        // airborne / ground timers
        if (d.OnGround) { _groundSince ??= t; _airborneSince = null; }
        else { _airborneSince ??= t; _groundSince = null; }

        // Stopped means 1.5 kt or less, while leaving Preflight needs more than 2.5 kt; the speeds
        // between are a dead band.
        bool stopped = d.GsKt <= 1.5;
        if (!stopped) _stoppedSince = null; else _stoppedSince ??= t;

        switch (S.Phase)
        {
            case Phase.Preflight:
                // Starting airborne above 50 ft AGL sets block off and take-off to the same moment
                // and goes straight to Climb.
                if (!d.OnGround && d.AglFt > 50)
                {
                    Flag("flight started in the air");
                    S.Takeoff = S.BlockOff = t; S.FuelAtBlockOffKg = d.FuelKg;
                    SetPhase(Phase.Climb, t);
                    break;
                }
                if (!stopped && d.GsKt > 2.5)
                { S.BlockOff = t; S.FuelAtBlockOffKg = d.FuelKg; Event(t, $"Block off, fuel {d.FuelKg:0} kg"); SetPhase(d.EnginesRunning == 0 ? Phase.Pushback : Phase.TaxiOut, t); }
                break;
            case Phase.Pushback:
                // Engines running above 5 kt means taxi. Without engines, above 30 kt goes
                // straight to the take-off roll.
                if (d.EnginesRunning > 0 && d.GsKt > 5) SetPhase(Phase.TaxiOut, t);
                else if (d.GsKt > 30) SetPhase(Phase.TakeoffRoll, t);
                break;
            case Phase.TaxiOut:
                if (!d.OnGround && d.AglFt > 10) Liftoff(d);
                else if (d.GsKt > 40 && d.IasKt > 40) SetPhase(Phase.TakeoffRoll, t);
                break;
            case Phase.TakeoffRoll:
                if (!d.OnGround && d.AglFt > 10) Liftoff(d);
                else if (d.GsKt < 25) SetPhase(Phase.TaxiOut, t, "Rejected take-off / back to taxi");
                break;
            case Phase.Climb:
            case Phase.Cruise:
            case Phase.Descent:
            case Phase.Approach:
                if (d.OnGround)
                {
                    // Ground contact counts as a touchdown only more than 20 s after take-off.
                    // With no take-off time recorded, the 999 fallback always passes.
                    if (_airborneSinceTakeoff(t) > 20) Touchdown(d, prev);
                    break;
                }
                Phase p2 = S.Phase;
                if (S.Phase == Phase.Approach)
                {
                    // Climbing faster than 500 fpm above 1000 ft AGL for 10 s counts as a
                    // go-around; any other sample resets the timer.
                    if (d.VsFpm > 500 && d.AglFt > 1000) { if (Hold(Phase.Climb, t, 10)) SetPhase(Phase.Climb, t, "Go-around"); }
                    else _candidateSince = null;
                    break;
                }
                // The checks are tried in order. Approach needs less than 3000 ft AGL, a descent
                // faster than 200 fpm, and more than 3 min since take-off. Cruise needs level
                // flight within 300 fpm above 5000 ft and within 1500 ft of the highest altitude;
                // with a maximum of 36000 ft, level at 35000 ft is Cruise but level at 20000 ft
                // keeps the current phase.
                if (d.AglFt < 3000 && d.VsFpm < -200 && S.Takeoff != null && (t - S.Takeoff.Value).TotalMinutes > 3) p2 = Phase.Approach;
                else if (d.VsFpm > 400) p2 = Phase.Climb;
                else if (d.VsFpm < -400) p2 = Phase.Descent;
                else if (Math.Abs(d.VsFpm) < 300 && d.AltFt > 5000 && d.AltFt > S.MaxAltFt - 1500) p2 = Phase.Cruise;
                // The new phase must hold 5 s for Approach and 15 s otherwise. A sample that
                // matches the current phase clears the timer.
                if (p2 != S.Phase && Hold(p2, t, p2 == Phase.Approach ? 5 : 15)) SetPhase(p2, t);
                else if (p2 == S.Phase) _candidateSince = null;
                break;
            case Phase.Landed:
                // Going above 3 ft AGL starts a bounce. More than 20 s airborne is a touch and go,
                // which clears the landing figures and returns to Climb.
                if (!d.OnGround && d.AglFt > 3)
                {
                    if (!_bouncing) { _bouncing = true; }
                    if (_airborneSince != null && (t - _airborneSince.Value).TotalSeconds > 20)
                    {
                        // touch and go
                        _bouncing = false;
                        S.Landing = null; S.LandingRateFpm = null; S.LandingG = null; S.Bounces = 0;
                        SetPhase(Phase.Climb, t, "Touch and go");
                    }
                }
                else if (d.OnGround && _bouncing)
                {
                    // Touching down again after a bounce counts one bounce. Once firmly down below
                    // 40 kt, the phase moves to taxi-in.
                    _bouncing = false; S.Bounces++;
                    Event(t, $"Bounce {S.Bounces}");
                }
                else if (d.OnGround && d.GsKt < 40) SetPhase(Phase.TaxiIn, t);
                break;
            case Phase.TaxiIn:
                // Block on needs the aircraft stopped for at least 5 s, with the parking brake set
                // or every engine off.
                if (stopped && (d.ParkingBrake || d.EnginesRunning == 0) && _stoppedSince != null && (t - _stoppedSince.Value).TotalSeconds >= 5)
                {
                    S.BlockOn = t; S.FuelAtBlockOnKg = d.FuelKg;
                    S.ParkLat = d.Lat; S.ParkLon = d.Lon; S.ParkHdg = d.Hdg; S.ParkAltFt = d.AltFt;
                    S.ArrivalIcao = WhereParked(d);
                    Event(t, $"Block on, fuel {d.FuelKg:0} kg" + (S.ArrivalIcao != null ? $" at {S.ArrivalIcao}" : ""));
                    SetPhase(Phase.OnBlock, t);
                }
                break;
            case Phase.OnBlock:
                // Moving above 3 kt with engines running clears BlockOn, so block time runs on
                // until the next stop.
                if (!stopped && d.GsKt > 3 && d.EnginesRunning > 0)
                {
                    // moved again: reopen block time
                    S.BlockOn = null;
                    SetPhase(Phase.TaxiIn, t, "Moving again");
                }
                break;
        }

        // late landing-rate refinement from the touchdown to ~4 s after
        if (d.TouchdownRefined && d.TouchdownVsFpm is double tv && !_touchdownRefined
            && S.Landing != null && (t - S.Landing.Value).TotalSeconds <= 4)
        {
            // A touchdown rate from the sim that arrives within 4 s of Landing replaces the first
            // estimate once, and the last Touchdown event is rewritten to match.
            _touchdownRefined = true;
            S.LandingRateFpm = Math.Round(tv);
            var ev = S.Events.LastOrDefault(e => e.Text.StartsWith("Touchdown "));
            if (ev != null) ev.Text = $"Touchdown {S.LandingRateFpm:0} fpm";
        }

        // shut down tracking
        bool shutDownNow = S.BeaconSeen ? !d.Beacon : d.EnginesRunning == 0;
        // Shut down means the beacon is off if a beacon was seen after block off, and otherwise
        // that no engine is running; it only counts while on block and stopped.
        if (S.Phase == Phase.OnBlock && stopped && shutDownNow)
            _shutDownSince ??= t;
        else _shutDownSince = null;

        // AtGate becomes true after 3 s of shutdown with a beacon, or 5 s without one.
        S.AtGate = S.Phase == Phase.OnBlock && S.BlockOn != null && _shutDownSince != null && (t - _shutDownSince.Value).TotalSeconds >= ShutDownHold;

        // The regular, interval-limited point, queued after any forced point from SetPhase.
        AddPoint(d);
    }

    double _airborneSinceTakeoff(DateTime t) => S.Takeoff != null ? (t - S.Takeoff.Value).TotalSeconds : 999;

    void Liftoff(SimData d)
    {
        // The fuel at lift-off becomes the starting minimum for the in-flight refuel check.
        S.Takeoff = d.T;
        S.MinFuelAirborneKg = d.FuelKg;
        Event(d.T, $"Take-off at {d.IasKt:0} kt");
        SetPhase(Phase.Climb, d.T);
    }

    /// <summary>
    /// Uses the sim's touchdown rate when present and not near zero. Otherwise it takes the most
    /// negative vertical speed among airborne samples from the last 2 s, or prev's if there are
    /// none; airborne samples of -180 and -240 fpm give -240. LandingG starts as the peak of the
    /// 3-second window.
    /// </summary>
    void Touchdown(SimData d, SimData? prev)
    {
        S.Landing = d.T;
        double vs = d.TouchdownVsFpm ?? 0;
        if (d.TouchdownVsFpm == null || Math.Abs(vs) < 1)
            vs = _recent.Where(x => !x.OnGround && (d.T - x.T).TotalSeconds <= 2).Select(x => x.VsFpm).DefaultIfEmpty(prev?.VsFpm ?? 0).Min();
        S.LandingRateFpm = Math.Round(vs);
        // If the sim already marked the rate as refined, the later refinement step is skipped.
        _touchdownRefined = d.TouchdownRefined;
        S.LandingG = _recent.Select(x => x.GForce).DefaultIfEmpty(d.GForce).Max();
        _touchdownWindowEnd = d.T.AddSeconds(2);
        S.Bounces = 0; _bouncing = false;
        Event(d.T, $"Touchdown {S.LandingRateFpm:0} fpm");
        SetPhase(Phase.Landed, d.T, "Landed");
    }

    string? WhereParked(SimData d)
    {
        // Parking within 5 nm of the destination or, failing that, the alternate gives that
        // airport's code.
        if (_destLat != null && _destLon != null && DistNm(d.Lat, d.Lon, _destLat.Value, _destLon.Value) <= 5) return _dest;
        if (_altnLat != null && _altnLon != null && DistNm(d.Lat, d.Lon, _altnLat.Value, _altnLon.Value) <= 5) return _altn;
        // Otherwise, if destination coordinates are known, the distance is flagged. The null
        // result blocks auto-filing.
        if (_destLat != null && _destLon != null) Flag($"parked {DistNm(d.Lat, d.Lon, _destLat.Value, _destLon.Value):0} nm from {_dest}");
        return null;
    }

    static string Trunc(string s, int n) => s.Length <= n ? s : s[..n];

    public bool ReadyToFile => S.Phase == Phase.OnBlock && S.BlockOn != null;

    /// <summary>
    /// In seconds; also used for AtGate.
    /// </summary>
    double ShutDownHold => S.BeaconSeen ? 3 : 5;
    DateTime? _shutDownSince;

    /// <summary>True once the aircraft has been parked and shut down for a few
    /// seconds - the point where the flight can file itself.</summary>
    public bool ShutDown
    {
        // Measured against the latest sample's time, not the wall clock, so no time passes while
        // no samples arrive.
        get { lock (_gate) return ReadyToFile && _shutDownSince != null && _last != null && (_last.T - _shutDownSince.Value).TotalSeconds >= ShutDownHold; }
    }

    public bool AutoFileReady { get { lock (_gate) return S.ArrivalIcao != null && ShutDown; } }

    public string? AutoFileHint { get { lock (_gate) return BuildAutoFileHint(); } }

    string? BuildAutoFileHint()
    {
        if (!ReadyToFile) return null;
        if (S.ArrivalIcao == null) return "You're not at your destination or alternate - press End flight when you're ready.";
        // With a beacon reported, turning it off ends the flight; without one, shutting down the
        // engines does.
        if (S.BeaconSeen) return _last?.Beacon == true
            ? $"Parked at {S.ArrivalIcao} - switch off the beacon (or press End flight) and your flight ends itself."
            : "Ending the flight...";
        return _last?.EnginesRunning > 0
            ? $"Parked at {S.ArrivalIcao} - this aircraft doesn't report its beacon, so press End flight (or shut down the engines)."
            : "Ending the flight...";
    }

    public Dictionary<string, object?> BuildPirep(string simKey)
    {
        lock (_gate) return BuildPirepLocked(simKey);
    }

    Dictionary<string, object?> BuildPirepLocked(string simKey)
    {
        // The same flag list as FlagsSnapshot, including the sim-rate flag once more than 30 s
        // were accelerated.
        var flags = new List<string>(S.Flags);
        if (S.AccelSeconds > 30) flags.Add($"sim rate up to x{S.MaxSimRate:0.#} for {S.AccelSeconds / 60:0} min");
        // Only set when both readings exist; 8000 kg at block off and 5200 kg at block on give
        // 2800.
        double? fuelUsed = S.FuelAtBlockOffKg != null && S.FuelAtBlockOnKg != null ? Math.Round(S.FuelAtBlockOffKg.Value - S.FuelAtBlockOnKg.Value) : null;
        return new Dictionary<string, object?>
        {
            ["client_version"] = Program.Version,
            ["sim"] = simKey,
            ["aircraft_title"] = S.AircraftTitle,
            ["block_off"] = IsoUtc(S.BlockOff),
            ["takeoff"] = IsoUtc(S.Takeoff),
            ["landing"] = IsoUtc(S.Landing),
            ["block_on"] = IsoUtc(S.BlockOn),
            ["landing_rate_fpm"] = S.LandingRateFpm,
            ["landing_g"] = S.LandingG != null ? Math.Round(S.LandingG.Value, 2) : null,
            ["bounces"] = S.Bounces,
            ["fuel_start_kg"] = S.FuelAtBlockOffKg != null ? Math.Round(S.FuelAtBlockOffKg.Value) : null,
            ["fuel_end_kg"] = S.FuelAtBlockOnKg != null ? Math.Round(S.FuelAtBlockOnKg.Value) : null,
            ["fuel_used_kg"] = fuelUsed,
            ["distance_nm"] = Math.Round(S.DistanceNm, 1),
            ["max_alt_ft"] = Math.Round(S.MaxAltFt),
            ["arrival_icao"] = S.ArrivalIcao,
            ["parked"] = S.ArrivalIcao != null && S.ParkLat != null ? new Dictionary<string, object?>
                { ["lat"] = Math.Round(S.ParkLat.Value, 6), ["lon"] = Math.Round(S.ParkLon!.Value, 6), ["hdg"] = S.ParkHdg, ["alt_ft"] = S.ParkAltFt } : null,
            ["block_minutes"] = S.BlockOff != null && S.BlockOn != null ? Math.Round((S.BlockOn.Value - S.BlockOff.Value).TotalMinutes, 1) : null,
            ["flight_minutes"] = S.Takeoff != null && S.Landing != null ? Math.Round((S.Landing.Value - S.Takeoff.Value).TotalMinutes, 1) : null,
            ["flags"] = flags,
            ["events"] = S.Events.Select(e => new Dictionary<string, object?> { ["t"] = IsoUtc(e.T), ["text"] = e.Text })
                .Append(new Dictionary<string, object?> { ["t"] = IsoUtc(DateTime.UtcNow), ["text"] = $"Paused {S.PausedSeconds / 60:0} min in total" })
                .ToList()
        };
    }

    public List<PositionPoint> PendingSnapshot(int max)
    {
        // A copy of the oldest queued points, up to max, so the caller can use it outside the
        // lock.
        lock (_gate) return Pending.Take(max).ToList();
    }

    public void Confirmed(int maxSeq)
    {
        // Removes every point up to and including maxSeq, however many batches that spans.
        lock (_gate) Pending.RemoveAll(p => p.Seq <= maxSeq);
    }

    public int PendingCount { get { lock (_gate) return Pending.Count; } }

    public List<FlightEvent> EventsSnapshot()
    {
        lock (_gate) return S.Events.ToList();
    }

    public void Note(string text)
    {
        // Manual notes share the 300-event cap.
        lock (_gate) Event(DateTime.UtcNow, text);
    }

    public List<string> FlagsSnapshot()
    {
        lock (_gate)
        {
            var flags = new List<string>(S.Flags);
            if (S.AccelSeconds > 30) flags.Add($"sim rate up to x{S.MaxSimRate:0.#} for {S.AccelSeconds / 60:0} min");
            return flags;
        }
    }

    public string StateJson()
    {
        // Serialised under the lock, so the copy matches one sample boundary.
        lock (_gate) return JsonSerializer.Serialize(S);
    }

    /// <summary>
    /// The trailing Z is added as text and the time is not converted, so the value passed in is
    /// expected to be UTC already.
    /// </summary>
    internal static string? IsoUtc(DateTime? x) => x == null ? null : x.Value.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
}
