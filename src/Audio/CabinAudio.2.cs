using System.IO;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Sim;

namespace WelneRix.Audio;

/// <summary>Everything the passengers hear — PA, boarding and deboarding ambience — driven off the
/// flight. One instance, always running, always quiet unless a flight is on.</summary>
public sealed class CabinAudio
{
    private readonly IAudioOut _out;
    private readonly object _gate = new();
    private readonly Random _rng = new();

    // ---- the active flight's voice pack (and optional airport gate announcements)
    private AudioPack _pack = AudioPack.Empty;
    private GatePack _gp = GatePack.Empty;
    private readonly Queue<List<string>> _gq = new();   // expanded gate phraseLists, played in order
    private readonly bool[] _gGroup = new bool[5];      // index 1..4
    private int _groups;                                // 2, 3 or 4, sized by pax
    private double _paAt = -1e9;                        // clock time the last PA phrase started
    private const double PaSpeechSec = 45;              // give the PA room to finish
    private bool _gateOver;                             // gate announcements are finished for this flight

    /// <summary>The one running instance. Null until <see cref="Init"/>.</summary>
    public static CabinAudio? Current { get; private set; }

    public static void Init(IAudioOut output)
    {
        Current = new CabinAudio(output);
        AudioPack.PruneCache();
        GatePack.CleanUpAtStart();
    }

    public CabinAudio(IAudioOut output) => _out = output;

    public static double BoardingSeconds(int pax, string mode) => mode switch
    {
        "instant" => 0,
        "fast"    => Math.Max(60, Math.Max(180, pax / 15.0 * 60) / 3),
        _         => Math.Max(180, pax / 15.0 * 60),   // real: ~15 pax/min, 3 min at least
    };

    /// <summary>How long the pre-boarding stage runs before boarding starts. It can be paused, and
    /// <see cref="BoardNow"/> skips the rest of it; “instant” skips it along with boarding.</summary>
    public static double PreBoardingSeconds(string mode) => mode switch
    {
        "instant" => 0,
        "fast"    => 300,
        _         => 900,
    };

    /// <summary>Real ≈ 25 pax/min, “fast” = a third of that time. Empty → 2 min.</summary>
    public static double DeboardingSeconds(int pax, string mode) => mode switch
    {
        "instant" => 0,
        "fast"    => Math.Max(60, Math.Max(120, pax / 25.0 * 60) / 3),
        _         => Math.Max(120, pax / 25.0 * 60),
    };

    /// <summary>Load the flight's voice pack and, if enabled, its gate announcements side by side, then
    /// begin. A gate pack that fails to load is simply left out.</summary>
    public async Task StartFlightAsync(FlightSession s, bool resumed)
    {
        try
        {
            Task<AudioPack> load = AudioPack.LoadAsync(s.FlightId);
            // A flight with no tracker state yet counts as preflight. Gate files are built for
            // pre-boarding only when boarding is not instant.
            var preboardFlight = s.Tracker?.S == null || s.Tracker.S.Phase == Phase.Preflight;
            Task<GatePack> gateTask = Settings.Current.GateOn
                ? GatePack.LoadAsync(s.FlightId, preboardFlight && Settings.Current.BoardingMode != "instant")
                : Task.FromResult(GatePack.Empty);
            AudioPack pack = await load;
            GatePack gate;            // the gate is not worth missing the cabin for
            try { gate = await gateTask; }
            catch (Exception ex) { Log.Warn("Gate announcements couldn't load", ex); gate = GatePack.Empty; }
            // The flight may have ended or been replaced during the loads; a stale session must
            // not restart the audio.
            if (!ReferenceEquals(FlightSession.Active, s)) return;   // ended while we waited
            // Passenger count comes from the flight plan if it is positive, else 85% of the pack's
            // maximum (for 180 that is 153), else 150.
            int pax = s.Ofp?.Pax is > 0 ? s.Ofp.Pax!.Value
                    : pack.MaxPax is > 0 ? (int)Math.Round(pack.MaxPax.Value * 0.85)   // configured load, ~85%
                    : 150;
            Begin(pack, pax, Settings.Current.BoardingMode, resumed, s.Tracker?.S,
                  SimManager.Current?.Last, s.StartedAt, s.Ofp?.OriginElevFt, s.Ofp?.DestElevFt,
                  gate);
        }
        catch (Exception ex) { Log.Warn("Onboard audio couldn't start", ex); }
    }

    /// <summary>Start onboard audio for a flight. A flight already under way (resumed, past preflight or
    /// airborne) joins late: the PAs already due are marked done and the first reading stays quiet.</summary>
    public void Begin(AudioPack pack, int pax, string mode, bool resumed, TrackerState? s, SimData? now,
                      DateTime startedAtUtc, double? depElevFt, double? destElevFt, GatePack? gate = null)
    {
        lock (_gate)
        {
            _out.StopAll();
            Array.Clear(_done);
            Array.Clear(_pick);
            _pack = pack ?? AudioPack.Empty;
            var oldGp = _gp;
            _gp = gate ?? GatePack.Empty;
            // Cargo flights carry no passengers, so gate calls are dropped even when a gate pack
            // was loaded.
            if (_pack.Cargo) _gp = GatePack.Empty;
            // Deletes files the old gate pack used that the new one does not share. The comparison
            // ignores case, so the same path in different casing is kept.
            GatePack.DeleteLater(oldGp.AllFiles.Except(_gp.AllFiles, StringComparer.OrdinalIgnoreCase));
            _gDepFilesPending = false;
            _gq.Clear();
            _gIntro = _gExpl = _gFinal = _gNovaOthers = false;
            Array.Clear(_gGroup);
            // Boarding-call groups scale with load: up to 80 pax gives 2 groups, 81 to 180 gives
            // 3, and more than 180 gives 4. Only indices 1 up to this count of _gGroup are used.
            _groups = pax <= 80 ? 2 : pax <= 180 ? 3 : 4;
            _paAt = -1e9;
            _slot1Held = false;
            _gateOver = !_gp.Usable || mode == "instant";
            _active = true;
            _filed = false;
            _silent = false;
            _atGateAsked = false;
            _clock = 0;
            _lastT = null;
            _boardTotal = _pack.Cargo ? 0 : BoardingSeconds(pax, mode);
            _deboardTotal = _pack.Cargo ? 0 : DeboardingSeconds(pax, mode);
            _boardElapsed = _deboardElapsed = 0;
            _boarding = _deboarding = _deboardStarted = _waitSlot2 = false;
            _preboard = _preboardPaused = false;
            // Pre-boarding only exists when there is boarding to precede; zero boarding time means
            // zero pre-boarding.
            _preboardTotal = _boardTotal > 0 ? PreBoardingSeconds(mode) : 0;
            _preboardElapsed = 0;
            _safetyAt = _slowSince = _atGateAt = _doorOpenSince = _filedAt = null;
            _hadReading = _beaconPrev = _beaconSeen = _doorSeen = _tookOff = _landed = _blockOff = false;
            _phase = s?.Phase ?? Phase.Preflight;
            _maxAlt = 0;
            _depElev = null;
            _depElevPlan = depElevFt;
            _destElev = destElevFt;

            bool preflight = s is null || s.Phase == Phase.Preflight;
            // Resumed, past preflight or already off the ground counts as late. Gate intro and
            // explainer are then treated as aired, and past preflight the gate calls end entirely.
            bool late = resumed || !preflight || (now is not null && !now.OnGround);
            if (late) _gIntro = _gExpl = true;
            if (late && !preflight) _gateOver = true;
            Log.Info($"Onboard audio: {pax} pax, boarding {_boardTotal / 60:0.#} min ({mode}){(late ? ", joined late" : "")}");
            if (!late)
            {
                if (_boardTotal > 0)
                {
                    _preboard = _preboardTotal > 0;
                    if (!_preboard) BeginBoardingPhase();
                }
                else { Play(1); _done[2] = true; }
                return;
            }
            if (preflight)
            {
                // Rebuilds where a resumed preflight should be from the wall time since the
                // session started. With 900 s pre-boarding and 600 s boarding, 1000 s lands 100 s
                // into boarding.
                double since = Math.Max(0, ((now?.T ?? DateTime.UtcNow) - startedAtUtc).TotalSeconds);
                if (_boardTotal > 0 && since < _preboardTotal) { _preboard = true; _preboardElapsed = since; }
                else if (_boardTotal > 0 && since < _preboardTotal + _boardTotal)
                {
                    _done[1] = true;
                    StartBoarding(since - _preboardTotal);
                }
                else _done[1] = _done[2] = true;
            }
            else _done[1] = _done[2] = _done[3] = true;
            // Set last, so only the late-join branch silences the first Tick. Play and
            // KickDeadline then mark their stages done without making any sound.
            _silent = true;
        }
    }

    // ---- PA schedule: slot-i-of-4 phrase across the whole flight ---------------------------------
    public static readonly string[] SlotNames =
        { "", "Boarding", "Boarding complete", "Safety", "Takeoff", "Descent", "Approach", "After landing", "At gate" };
    private readonly bool[] _done = new bool[9];        // 1..8
    private readonly string?[] _pick = new string?[9];
    private bool _slot1Held;            // PA 1 is waiting for the gate boarding calls
    private double _slot1HeldAt;
    private bool _gDepFilesPending;
    // Gate announcement stages, each queued at most once.
    private bool _gIntro, _gExpl, _gFinal, _gNovaOthers;

    // ---- boarding / deboarding music -------------------------------------------------------------
    private double _boardTotal, _boardElapsed, _deboardTotal, _deboardElapsed;
    private bool _boarding, _deboarding, _deboardStarted;
    private bool _waitSlot2;            // PA 2 is airing; the safety countdown starts once it ends
    // ---- optional pre-boarding window: silent and pausable; boarding starts when the pilot taps
    // Board Now or when the window runs out.
    private bool _preboard, _preboardPaused;
    private double _preboardTotal, _preboardElapsed;
    private double _clock;
    private DateTime? _lastT;

    private bool _active;
    private bool _silent;                               // joined a flight in progress: the first reading stays quiet
    private double? _safetyAt;                          // when the safety PA is due
    private double? _slowSince, _atGateAt, _doorOpenSince, _filedAt;
    private bool _filed, _atGateAsked;

    // ---- what the sim has shown during this flight
    private bool _hadReading, _beaconPrev, _beaconSeen, _doorSeen;
    private bool _tookOff, _landed, _blockOff;
    private Phase _phase;
    private double _maxAlt;
    private double? _depElev, _depElevPlan, _destElev;

    /// <summary>The flight was filed: counts as being at the gate, and the audio winds down once
    /// deboarding is over (or 30 minutes later).</summary>
    public void Filed() { lock (_gate) { if (_active) { _filed = true; _filedAt = _clock; _atGateAsked = true; } } }

    /// <summary>The pilot confirmed being at the gate. Calling it again, or with no flight running,
    /// does nothing more.</summary>
    public void AtGateNow() { lock (_gate) { if (_active) _atGateAsked = true; } }

    public void Stop()
    {
        lock (_gate)
        {
            if (!_active) return;
            _active = false;
            _boarding = _deboarding = _preboard = false;
            _gq.Clear(); _out.StopAll(); GatePack.DeleteLater(_gp.AllFiles);
        }
    }

    public string? Status
    {
        get
        {
            lock (_gate)
            {
                if (!_active) return null;
                if (_preboard) return $"Boarding starts in {Math.Max(1, Math.Ceiling((_preboardTotal - _preboardElapsed) / 60)):0} min" + (_preboardPaused ? " (timer paused)" : "");
                if (_boarding) return $"Boarding: {Math.Max(1, Math.Ceiling((_boardTotal - _boardElapsed) / 60)):0} min left";
                if (_deboarding) return $"Deboarding: {Math.Max(1, Math.Ceiling((_deboardTotal - _deboardElapsed) / 60)):0} min left";
                return null;
            }
        }
    }

    /// <summary>Boarding finish/skip only applies while music is boarding, not during pre-boarding.</summary>
    public bool BoardingInProgress
    {
        get { lock (_gate) return _active && _boarding; }
    }

    /// <summary>The pre-boarding countdown is running.</summary>
    public bool PreBoarding
    {
        get { lock (_gate) return _active && _preboard; }
    }

    public bool PreBoardingPaused
    {
        get { lock (_gate) return _active && _preboard && _preboardPaused; }
    }

    public void SetBoardingTimerPaused(bool paused)
    {
        lock (_gate)
        {
            if (!_active || !_preboard || _preboardPaused == paused) return;
            _preboardPaused = paused;
            Log.Info(paused ? "Boarding timer paused" : "Boarding timer resumed");
        }
    }

    /// <summary>Skip the rest of the pre-boarding clock and start PA 1 + boarding music now.</summary>
    public void BoardNow()
    {
        lock (_gate)
        {
            if (!_active || !_preboard) return;
            Log.Info("Board now pressed");
            BeginBoardingPhase();
        }
    }

    /// <summary>Shorten/complete boarding like “clock = 0” — hands off to the normal door-closed path.
    /// Boarding only (not the pre-boarding window; Board Now starts that properly).</summary>
    public void FinishBoardingNow()
    {
        lock (_gate)
        {
            if (!_active || !_boarding) return;
            Log.Info("Finish boarding now pressed");
            EndBoarding(completed: true);
        }
    }

    /// <summary>End pre-boarding and start boarding: with gate announcements PA 1 waits for the boarding
    /// calls, otherwise it plays now.</summary>
    private void BeginBoardingPhase()
    {
        _preboard = _preboardPaused = false;
        if (_gp.Usable && !_gateOver && !_silent)
        {
            _slot1Held = true;                 // PA 1 waits for the gate calls
            _slot1HeldAt = _clock;
        }
        else Play(1);                          // no gate announcements
        StartBoarding(0);
    }

    private void StartBoarding(double elapsed)
    {
        _boarding = true; _boardElapsed = elapsed;
        if (_pack.Boarding.Count > 0) _out.StartAmbiance(_pack.Boarding[_rng.Next(_pack.Boarding.Count)]);
    }

    private void EndBoarding(bool completed)
    {
        _boarding = false;
        _out.StopAmbiance();
        // Only a completed boarding airs PA 2. Boarding cut short by departure marks PA 2 done
        // silently.
        if (completed && !_done[2])
        {
            // If PA 2 airs, only start the safety countdown once that clip has finished (Tick sets it).
            if (Play(2)) { _waitSlot2 = true; return; }
            _safetyAt = _clock + 30;
        }
        else _done[2] = true;
    }

    // Start PA slot n, marking every earlier slot done too. One phrasing per slot is picked and kept for
    // the flight. Returns whether anything actually began, so a caller waiting on the clip finishing
    // (PA 2 → safety brief) doesn’t wait on a missing one.
    private bool Play(int n)
    {
        // Marking every earlier slot done keeps PAs in order: a late-triggered slot suppresses all
        // earlier ones for good.
        for (int i = 1; i <= n; i++) _done[i] = true;                        // never go backwards
        if (_silent) return false;                                           // joined late: no PA
        if (!_pack.Slots.TryGetValue(n, out var opts) || opts.Count == 0) return false;
        // The phrasing is chosen once and kept, so a replayed slot repeats the same clip within a
        // flight.
        _pick[n] ??= opts[_rng.Next(opts.Count)];
        _out.PlayPa(_pick[n]!);
        _paAt = _clock;
        Log.Info($"Cabin PA {n}: {SlotNames[n]}");
        return true;
    }

    /// <summary>Driven by each telemetry reading. A null reading does nothing.</summary>
    public void Tick(SimData? d, TrackerState? s)
    {
        if (d is null) return;
        lock (_gate)
        {
            if (!_active) return;
            if (d.Paused) { _out.SetPaused(true); _lastT = null; return; }
            _out.SetPaused(false);
            // dt is clamped to 0..2 s so a stall, a skipped reading or a clock jump never advances
            // the timers by more than 2 s. The first reading after a pause adds nothing, because
            // _lastT was cleared.
            double dt = _lastT is { } p ? Math.Clamp((d.T - p).TotalSeconds, 0, 2) : 0;
            _lastT = d.T;
            _clock += dt;

            bool beaconOnEdge = _hadReading && d.Beacon && !_beaconPrev;
            _beaconPrev = d.Beacon; _hadReading = true;
            if (d.Beacon) _beaconSeen = true;
            if (d.DoorOpen) _doorSeen = true;
            if (s is not null)
            {
                _phase = s.Phase;
                _blockOff = s.BlockOff is not null;
                _maxAlt = Math.Max(_maxAlt, s.MaxAltFt);
                if (s.Takeoff is not null) _tookOff = true;
                if (s.Landing is not null) _landed = true;
                else if (_landed && s.Phase is >= Phase.Takeoff and <= Phase.Descent) { _landed = false; _slowSince = null; } // go-around
            }
            if (!d.OnGround) _maxAlt = Math.Max(_maxAlt, d.AltFt);
            // Field elevation is taken only on the ground before takeoff, as altitude minus AGL.
            // The planned elevation is the fallback.
            if (d.OnGround && !_tookOff) _depElev = d.AltFt - d.AglFt;       // departure field elevation from the sim
            double? depElev = _depElev ?? _depElevPlan;  // the airport data fills in if the sim can’t say
            if (_preboard && !_preboardPaused)
            {
                _preboardElapsed += dt;
                if (_preboardElapsed >= _preboardTotal) BeginBoardingPhase();
            }
            if (_boarding)
            {
                _boardElapsed += dt;
                if (_boardElapsed >= _boardTotal) EndBoarding(completed: true);
            }
            if (_waitSlot2 && !_out.PaPlaying) { _waitSlot2 = false; _safetyAt = _clock + 30; }

            // ---- PA 3 (safety): once the beacon comes on, the aircraft moves, or the safety delay
            // runs out. Boarding still running is stopped; skipped if already airborne.
            if (!_done[3] && (beaconOnEdge || _blockOff || _tookOff || _safetyAt is { } sa && _clock >= sa))
            {
                _preboard = false;
                if (_boarding) EndBoarding(completed: false);
                if (!_tookOff) Play(3); else _done[3] = true;
            }
            // PA 4 fires 3000 ft above the departure field, or above ground if no elevation is
            // known.
            if (!_done[4] && _tookOff && !d.OnGround && (depElev is { } de ? d.AltFt - de : d.AglFt) >= 3000)
            {
                _preboard = false;
                if (_boarding) EndBoarding(completed: false);   // veto: going flying while boarding
                Play(4);
            }
            // PA 5 below FL180 in cruise or descent — at once if the flight never got that high.
            if (!_done[5] && _tookOff && !d.OnGround && _phase is Phase.Enroute or Phase.Descent
                && (d.AltFt < 18000 || _maxAlt < 18000)) Play(5);
            if (!_done[6] && _done[5] && !d.OnGround && _phase is Phase.Enroute or Phase.Descent
                && (_destElev is { } de2 ? d.AltFt - de2 : d.AglFt) < 5000) Play(6);
            // PA 7: landed and below 30 kt for 15 s.
            if (_landed && !_done[7] && d.OnGround)
            {
                // The 15 s timer starts at the first reading under 30 kt and is not reset by
                // speeding up again.
                if (d.GsKt < 30) _slowSince ??= _clock;
                if (_slowSince is { } t && _clock - t >= 15) Play(7);
            }
            if (_landed && !_done[8] && d.OnGround)
            {
                if (_atGateAsked || s?.AtGate == true) { Play(8); _atGateAt = _clock; }
            }

            GateTick(beaconOnEdge);

            // ---- joined late after landing: no deboarding
            if (_silent && _landed) _deboardStarted = true;
            // GsKt under 1 means the aircraft is stopped; door timing only counts while it is
            // stationary.
            if (_landed && !_deboardStarted && d.OnGround && d.GsKt < 1)
            {
                if (d.DoorOpen) _doorOpenSince ??= _clock; else _doorOpenSince = null;
                // once: door open for 10 s and PA 8 at least 10 s ago — or, if no door was ever seen
                // open, 30 s after PA 8
                double sinceGate = _atGateAt is { } g ? _clock - g : -1;
                bool open = _done[8] && sinceGate >= 0
                            && (_doorOpenSince is { } ds && _clock - ds >= 10 && sinceGate >= 10
                                || !_doorSeen && sinceGate >= 30);
                if (open)
                {
                    _deboardStarted = true;
                    if (_deboardTotal > 0 && _pack.Deboarding.Count > 0)
                    {
                        _deboarding = true; _deboardElapsed = 0;
                        _out.StartAmbiance(_pack.Deboarding[_rng.Next(_pack.Deboarding.Count)]);
                        Log.Info($"Deboarding ({_deboardTotal / 60:0.#} min)");
                    }
                }
            }
            if (_deboarding)
            {
                _deboardElapsed += dt;
                if (_deboardElapsed >= _deboardTotal) { _deboarding = false; _out.StopAmbiance(); }
            }

            // This must run after every PA and gate check above, so that everything already due on
            // the first late reading is marked done without airing.
            _silent = false;                                                 // quiet only for the first reading
            // Audio ends after filing once deboarding has run, or 1800 s (30 min) after filing if
            // deboarding never starts.
            if (_filed && !_deboarding && (_deboardStarted || _clock - (_filedAt ?? _clock) > 1800))
            {
                _active = false;                                             // wrapped up: stay silent until the next flight
                GatePack.DeleteLater(_gp.AllFiles);
            }
        }
    }

    // ---- gate announcements: queued as boarding progresses, aired when no PA is talking ----------

    private void GateTick(bool beaconOnEdge)
    {
        if (!_gp.Usable) return;
        // PA 1 waits until group 1 has been called and every queued call has aired, the gate phase is
        // over, or 90 s have passed.
        if (_slot1Held)
        {
            // PA 1 is released after group 1 is called and the queue has drained, when the gate
            // phase ends, or after a 90 s cap, so it cannot wait forever.
            if (_gGroup[1] && _gq.Count == 0 && !_out.GatePlaying || _gateOver || _clock - _slot1HeldAt > 90)
            { _slot1Held = false; if (!_done[1]) Play(1); }
        }
        if (!_gateOver)
        {
            // Stop the boarding calls once the aircraft is leaving.
            if (_done[3] | beaconOnEdge || _blockOff || _tookOff || _landed)
            {
                // The queue is cleared, but file deletion waits until the airing gate clip stops.
                _gateOver = true; _gDepFilesPending = true; _gq.Clear();   // files can’t truncate an airing clip
                Log.Info("Gate announcements: doors closed");
            }
            else
            {
                // frac is boarding progress from 0 to 1. It is 1 once PA 2 is done, and 0 before
                // boarding. The Math.Max guards against dividing by zero.
                double frac = _boarding ? _boardElapsed / Math.Max(1, _boardTotal) : _done[2] ? 1 : 0;
                bool boarding = _boarding || _done[2];
                // The intro airs 25 s in, unless boarding has already begun.
                if (boarding && !_gIntro) _gIntro = true;
                KickDeadline(ref _gIntro, _clock >= 25, _gp.Intro, "intro");
                // NOVA packs explain the boarding order after the intro.
                if (_gp.Nova) KickDeadline(ref _gExpl, _gIntro
                                                      && (boarding || _preboard
                                                          && _preboardTotal - _preboardElapsed <= 120
                                                          || _clock >= 90 && !_preboard),
                                 _gp.NovaExplainer, "NOVA boarding explainer");
                else _gExpl = true;
                if (_gp.Nova)
                {
                    KickDeadline(ref _gGroup[1], boarding, _gp.NovaPriority, "NOVA priority boarding");
                    KickDeadline(ref _gNovaOthers, boarding && (frac >= .35 || _done[2]),
                        _gp.NovaOthers, "NOVA all other passengers");
                }
                else
                {
                    // Group 1 as boarding starts; later groups spread over boarding, dropped once it is over.
                    KickDeadline(ref _gGroup[1], boarding, () => _gp.Group(1), "group 1");
                    for (int k = 2; k <= _groups; k++)
                    {
                        int g = k;
                        // Groups not yet called when boarding has ended are marked done unaired,
                        // rather than queued late.
                        if (_done[2] && !_boarding && !_gGroup[g])
                            _gGroup[g] = true;
                        else
                        {
                            // Group thresholds step by 0.2 from 0.15: group 2 at 15%, group 3 at
                            // 35%, group 4 at 55%. The final call comes at 75%.
                            KickDeadline(ref _gGroup[g], boarding && frac >= .15 + (g - 2) * .2,
                                         () => _gp.Group(g), $"group {g}");
                        }
                    }
                }
                KickDeadline(ref _gFinal, boarding && frac >= .75, _gp.FinalCall, "final call");
            }
        }
        // Gate files are deleted once the last clip has finished.
        if (_gDepFilesPending && !_out.GatePlaying) { _gDepFilesPending = false; GatePack.DeleteLater(_gp.AllFiles); }
        // Gate clips never overlap each other or a PA that is still talking. They are dequeued one
        // per tick.
        if (_silent || _gq.Count == 0 || _out.GatePlaying || PaTalking) return;
        _out.PlayGate(_gq.Dequeue());
    }

    /// <summary>A PA is still on the air — gate announcements yield.</summary>
    private bool PaTalking => _out.PaPlaying && _clock - _paAt < PaSpeechSec;

    /// <summary>Settings preview: play the gate intro. Returns whether something played.</summary>
    public static bool PlayGateSample()
    {
        if (Current?._out is not AudioEngine eng) return false;
        List<string> lines;
        var cab = Current;
        if (cab is null) return false;
        lock (cab._gate) lines = cab._gp.Intro();
        // The preview is refused if any file is missing, so a partial announcement never plays.
        if (lines is null || lines.Count == 0 || lines.Any(f => !File.Exists(f))) return false;
        eng.PreviewGate(lines);
        return true;
    }

    /// <summary>Queue a gate announcement once, when its moment comes. While joined late it is marked
    /// done without airing.</summary>
    private void KickDeadline(ref bool flag, bool when, Func<List<string>> build, string what)
    {
        // The flag is set before building the announcement, so each stage is queued at most once,
        // even if it builds no lines or runs while silent.
        if (flag || !when) return;
        flag = true;
        if (_silent) return;
        var lines = build();
        if (lines.Count > 0) { _gq.Enqueue(lines); Log.Info($"Gate announcement: {what}"); }
    }
    /// <summary>Whether onboard audio is running for a flight.</summary>
    public bool Active { get { lock (_gate) return _active; } }

    /// <summary>Whether PA slot <paramref name="n"/> (1–8) has been played yet.</summary>
    public bool Done(int n) { lock (_gate) return _done[n]; }
}
