using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Sim;

namespace WelneRix.Audio
{
    /// <summary>The onboard sounds of a live flight: boarding and deboarding timing,
    /// the cabin PA slots by flight phase, the gate boarding calls and the cabin
    /// crew calls to the flight deck.</summary>
    public sealed class CabinAudio
    {
        // ----- the cabin crew -----
        /// <summary>The fixed lines, by line number.</summary>
        public static readonly string[] CrewWords = new[]
        {
            "Hi captain...",
            "I'll get the security checks started",
            "The security checks are complete",
            "Are we ready to board?",
            "Are we ready to start boarding?",
            "Okay, I'll let the gate know we're ready for boarding",
            "Okay, I'll tell them to wait on the boarding",
            "Okay, so we're refuelling with passengers on. I'll ask the cabin crew to arm the doors now.",
            "Ok, thanks.",
            "The cabin is ready for departure",
            "The cabin is secure for take off",
            "The cabin is secure for our arrival",
            "The cabin is secure for landing",
        };
        /// <summary>
        /// Indexed like CrewWords, and must stay in step with it.
        /// </summary>
        private static readonly string[] CrewTitles = new[]
        {
            "", "Cabin security search in progress", "Cabin security checks complete",
            "Ready to board?", "Ready to board?", "Boarding started", "Boarding on hold",
            "Refuelling with passengers on board", "Refuelling complete",
            "Cabin ready for departure", "Cabin secure for take-off", "Cabin secure for arrival",
            "Cabin secure for landing",
        };
        /// <summary>
        /// One flag per crew line, indexed like CrewWords.
        /// </summary>
        private readonly bool[] _cDone = new bool[13];
        private CrewVoice _crew;
        private bool _crewOn;
        private bool _cAsked;
        private bool _cOnHold;
        private bool _cYes;
        private bool _cGsxAsked;
        private bool _cRefuelling;
        private bool _cRefuelShown;
        private bool _cGearUpSeen;
        private double _cSecDoneAt, _cAskAt, _cGsxAskedAt, _cFuelRise;
        private double _cFuelRef = -1, _cPendingSince = -1;
        private double? _cReadyAt, _cTaxiSince, _cStoppedSince, _cDescSince, _cBoardAt;
        private readonly System.Collections.Generic.Queue<(int idx, CrewPrompt p)> _cQueue = new();

        /// <summary>Shows a crew box.</summary>
        public Action<CrewPrompt> CrewShow { get; set; } = _ => { };
        /// <summary>Hides the crew box.</summary>
        public Action CrewHide { get; set; } = () => { };
        /// <summary>Plays crew voice files as one message.</summary>
        public Action<IReadOnlyList<string>> CrewSay { get; set; } = files =>
            CrewVoices.Play(files, 0.3, Settings.Current.CrewVolume);
        /// <summary>True while a crew message is still playing.</summary>
        public Func<bool> CrewBusy { get; set; } = () => CrewVoices.Playing;
        /// <summary>Asks GSX to start boarding when the captain accepts.</summary>
        public Action RequestGsxBoarding { get; set; } = () => SimExtras.RequestGsxBoarding();

        internal static Func<GsxState> GsxForTest; // replaces the live GSX reading in tests

        /// <summary>True while the cabin crew are attached to a running flight.</summary>
        public bool CrewActive { get { lock (_gate) return _active && _crewOn; } }

        /// <summary>True while we're still waiting for the cabin to say they're ready.
        /// Boarding doesn't happen until then.</summary>
        private bool CrewHolding => _crewOn && _preboardTotal > 0 && (!_cYes || _cBoardAt.HasValue);

        /// <summary>What's happening, for the Status box. Null when there's nothing
        /// extra to say (the normal boarding or deboarding status shows instead).</summary>
        private string CrewStatus
        {
            get
            {
                // Null during the pre-boarding wait and whenever GSX is running. The usual status
                // shows then.
                if (!_crewOn || !_preboard || _preboardElapsed < _preboardTotal || GsxNow() != null) return null;
                if (_cBoardAt.HasValue) return "Boarding starts now";
                if (!_cYes && _cAsked)
                    return "Boarding: the cabin crew are waiting for your answer";
                if (!_cYes && _cDone[2]) return "Boarding on hold";
                return _cYes ? null : "Boarding: cabin security checks";
            }
        }

        /// <summary>Readies the cabin crew calls for this flight. Called from Begin.</summary>
        private void CrewBegin(CrewVoice crew, string mode, bool late)
        {
            Array.Clear(_cDone);
            _cQueue.Clear();
            _crew = crew;
            // A crew voice alone isn't enough. The setting must be on and the flight must carry
            // passengers.
            _crewOn = crew != null && Settings.Current.CrewOn && !_pack.Cargo && !_cargoLoad;
            _cAsked = _cOnHold = _cYes = _cGsxAsked = _cRefuelling = _cRefuelShown = _cGearUpSeen = false;
            _cAskAt = _cGsxAskedAt = _cFuelRise = 0;
            _cFuelRef = -1; _cPendingSince = -1;
            _cReadyAt = _cTaxiSince = _cStoppedSince = _cDescSince = _cBoardAt = null;
            // The security checks finish 4 to 6 minutes in, no sooner than 2 minutes
            // and no later than 25 s before the end of the wait.
            var askT = _preboardTotal > 0 ? _preboardTotal - 25 : 300;
            // Example: with the 15-minute wait askT is 875, so the checks finish at a random 240
            // to 360 s. With a 5-minute wait askT is 275, so they finish at 240 to 275 s. The 120
            // s floor wins over askT whenever the wait is under 145 s.
            _cSecDoneAt = Math.Max(120, Math.Min(240 + _rng.NextDouble() * 120, askT));
            // With no pre-boarding wait, the security checks and the boarding question never come.
            if (_preboardTotal <= 0) for (int i = 1; i <= 6; i++) _cDone[i] = true;
            if (_crewOn) Log.Info("Cabin crew calls: " + crew.Name
                + (late ? " (joined late)" : ""));
            // Clears a box left from the previous flight.
            CrewHide();
        }

        /// <summary>The flight ended: the crew stop calling.</summary>
        private void CrewStop()
        {
            // _cDone keeps its values until the next CrewBegin.
            _crewOn = false;
            _cQueue.Clear();
            CrewHide();
        }

        /// <summary>A call button was answered: here by the captain, or by the other
        /// pilot when remote.
        /// id: "yes" | "ready" | "notyet" | "closed" | "tell7" | "tell8".</summary>
        public void CrewButton(string id, bool remote = false)
        {
            bool shared = false;
            lock (_gate)
            {
                if (!_active || !_crewOn) return;
                Log.Info(remote ? "Cabin crew: the other pilot answered " + id
                                : "Cabin crew: captain pressed " + id);
                if (id == "yes" || id == "ready")
                {
                    if (_cYes || !_preboard) return;
                    var wasCalled = _cAsked || _cOnHold;
                    _cYes = true;
                    _cDone[3] = _cDone[4] = _cDone[6] = true;
                    // The other pilot answered before the cabin asked here, so there is nothing to
                    // echo. The "let the gate know" line is marked said without playing.
                    if (remote && !wasCalled) { _cDone[5] = true; CrewHide(); } // nothing for the cabin to repeat
                    else CrewNow(5, false, null, 6);           // "...let the gate know we're ready"
                    var gsx0 = GsxNow();
                    // With GSX running, boarding is requested only while its Boarding value is
                    // below 4. At 4 or more, Tick follows GSX instead. Without GSX, boarding
                    // starts through _cBoardAt a second later.
                    if (gsx0 != null && gsx0.Boarding < 4)
                    {
                        // This starts the 60 s fallback in CrewTick, for both local and remote
                        // answers.
                        _cGsxAsked = true; _cGsxAskedAt = _clock;
                        // Only a local answer asks GSX.
                        if (!remote)
                        {
                            Log.Info("Cabin crew: boarding requested from GSX");
                            try { RequestGsxBoarding(); }
                            catch (Exception e) { Log.Warn("GSX boarding request failed", e); }
                        }
                    }
                    else if (gsx0 == null) _cBoardAt = _clock + 1; // boarding begins "now"
                    // Only local answers are passed on, so an answer received from the other pilot
                    // is never sent back.
                    shared = !remote;
                }
                else if (id == "notyet")
                {
                    if (_cYes || !_preboard) return;
                    var wasCalled = _cAsked || _cOnHold;
                    _cAsked = false;
                    // The question comes back 5 minutes after a "not yet".
                    _cOnHold = true; _cAskAt = _clock + 300;
                    if (!remote || wasCalled) { _cDone[6] = true; CrewNow(6, false, new[] { "ready" }, 0, "Boarding on hold"); _cDone[6] = false; }
                    shared = !remote;
                }
                else if (id == "closed")
                {
                    if (_cYes || !_preboard || !_cAsked) return;
                    _cAsked = false;
                    // Closing the box without an answer brings the question back 2 minutes later.
                    _cAskAt = _clock + 120;
                }
                else if (id == "tell7")
                {
                    if (_cDone[7]) return;
                    // A remote "tell" only speaks here when this side already showed the
                    // refuelling box. Otherwise the line is marked said, and _cRefuelShown keeps
                    // CrewTick from showing the box later.
                    if (!remote || _cRefuelShown) CrewNow(7, false, null, 6);
                    else { _cDone[7] = true; _cRefuelShown = true; }
                    shared = !remote;
                }
                else if (id == "tell8")
                {
                    if (_cDone[8]) return;
                    // Answering the second box closes out the first one as well, so a later
                    // "tell7" is ignored.
                    _cDone[7] = true;          // the fuelling's already over
                    if (!remote || _cRefuelShown) CrewNow(8, false, null, 5);
                    else { _cDone[8] = true; _cRefuelShown = true; }
                    shared = !remote;
                }
            }
            // This runs after the lock is released, so CrewShared is never called while _gate is
            // held. "closed" is not in SharedAnswers and stays local.
            if (shared && SharedAnswers.Contains(id)) try { CrewShared(id); }
                catch (Exception e) { Log.Warn("Couldn't share the cabin crew answer", e); }
        }

        /// <summary>Passes a local answer on to the other pilot.</summary>
        public Action<string> CrewShared { get; set; } = _ => { };
        private static readonly HashSet<string> SharedAnswers = new() { "yes", "notyet", "ready", "tell7", "tell8" };

        /// <summary>Board Now was pressed while the crew had asked about boarding:
        /// they take it as a yes.</summary>
        private void CrewBoardNow()
        {
            if (!_crewOn || _cYes) return;
            // Board Now counts as a yes only after the question or the hold box was shown. Before
            // that, CrewBoardingStarted just marks the calls done.
            if (_cAsked || _cOnHold) { _cYes = true; CrewNow(5, false, null, 6); }
        }

        /// <summary>Boarding has begun: the pre-boarding calls are over, and an
        /// unanswered box clears.</summary>
        private void CrewBoardingStarted()
        {
            if (!_crewOn) return;
            // Taken before _cYes is set, so the box is hidden only if a question or hold box was
            // open and unanswered.
            bool hid = (_cAsked || _cOnHold) && !_cYes;
            for (int i = 1; i <= 6; i++) _cDone[i] = true;
            _cYes = true;
            if (hid) CrewHide();
        }

        /// <summary>Plays the line and shows its box. With buttons and no stated time,
        /// the box waits for the captain's answer.</summary>
        private void CrewNow(int line, bool prefix, string[] buttons = null, double autoClose = 8,
                             string title = null, bool gsxNote = false)
        {
            // The line is marked said before playing, so a playback that fails is not retried.
            _cDone[line] = true;
            var files = new List<string>();
            if (prefix && _crew.Files.TryGetValue(0, out var hi)) files.Add(hi);
            if (_crew.Files.TryGetValue(line, out var f)) files.Add(f);
            // The greeting file is only ever played in front of the line's own file. With no file
            // for the line nothing plays, even when the greeting exists, but the box still shows.
            if (files.Count > 0 && _crew.Files.ContainsKey(line))
                try { CrewSay(files); } catch (Exception e) { Log.Warn("Cabin crew call couldn't play", e); }
            Log.Info($"Cabin crew {line:00}: {CrewWords[line]}");
            var text = (prefix ? "Hi captain... " : "") + CrewWords[line];
            try
            {
                CrewShow(new CrewPrompt(_crew.Name, line, title ?? CrewTitles[line], text,
                    buttons ?? Array.Empty<string>(), gsxNote, autoClose));
            }
            catch (Exception e) { Log.Warn("Cabin crew box couldn't show", e); }
        }

        /// <summary>Only speak when nothing is playing, and don't badger the captain:
        /// checks run late or not at all rather than piling up.</summary>
        private bool CrewCanTalk(double maxWait = 240)
        {
            // Announcements and crew calls don't talk over each other.
            bool busy = CrewBusy() || _out.PaPlaying;
            // Every crew line shares the pending time, and it resets whenever nothing is playing.
            // After maxWait seconds of waiting (240 by default) a line may start over a PA, but
            // never over another crew message.
            if (!busy) { _cPendingSince = -1; return true; }
            if (_cPendingSince < 0) _cPendingSince = _clock;
            return !CrewBusy() && _clock - _cPendingSince > maxWait;
        }

        private void CrewTick(SimData d)
        {
            if (!_crewOn) return;
            var gsx = GsxNow();

            // ---------- joined late: just tidy the states up, say nothing ----------
            if (_silent)
            {
                // When joining late, every pre-boarding call counts as said once boarding has
                // begun, slot 2 is done, or no pre-boarding wait is running.
                if (_boarding || _done[1] || !_preboard) { for (int i = 1; i <= 6; i++) _cDone[i] = true; }
                else
                {
                    // Partway through the wait, the first security line counts as said after 90 s.
                    // The second counts as said 30 s after its planned time.
                    if (_preboardElapsed > 90) _cDone[1] = true;
                    if (_preboardElapsed > _cSecDoneAt + 30) _cDone[2] = true;
                }
                if (_blockOff || _phase != Flight.Phase.Preflight) _cDone[7] = _cDone[8] = _cDone[9] = true;
                if (_phase > Flight.Phase.Pushback) _cDone[10] = true;
                // This reads as (descent below 10,000 ft) or any phase past descent.
                if (_phase == Flight.Phase.Descent && d.AltFt < 10000 || _phase > Flight.Phase.Descent) _cDone[11] = true;
                if (_phase > Flight.Phase.Approach || _landed) _cDone[11] = _cDone[12] = true;
                return;
            }

            // ---------- before boarding: the security checks and the boarding question ----------
            if (_preboard && !_cYes)
            {
                // The first security line comes a minute into the wait.
                if (!_cDone[1] && _preboardElapsed >= 60 && CrewCanTalk())
                    CrewNow(1, true);
                else if (_cDone[1] && !_cDone[2] && _preboardElapsed >= _cSecDoneAt && CrewCanTalk())
                    CrewNow(2, true);
                else if (_cDone[2] && !_cAsked && _preboardElapsed >= _preboardTotal && _clock >= _cAskAt && CrewCanTalk())
                {
                    // Set before CrewNow so the question is not asked again on the next tick while
                    // the box is up.
                    _cAsked = true;
                    // One of the two question wordings is picked at random. Both carry "yes" and
                    // "not yet".
                    int q = _rng.Next(2) == 0 ? 3 : 4;
                    CrewNow(q, true, new[] { "yes", "notyet" }, 0, null,
                        Settings.Current.GsxSync && gsx != null);
                }
            }

            // Boarding starts a moment after the yes, once the crew have finished talking.
            if (_cBoardAt is { } b && _preboard && _clock >= b
                && (!CrewBusy() || _clock - b > 10))
            {
                // Boarding starts once the crew voice has finished, or 10 s after the planned time
                // even if it hasn't.
                _cBoardAt = null;
                BeginBoardingPhase();
            }

            // GSX was asked to start boarding but didn't: don't hold the flight up forever.
            if (_cGsxAsked && _preboard && _clock - _cGsxAskedAt > 60)
            {
                // Cleared first so this fallback runs once, 60 s after the request.
                _cGsxAsked = false;
                Log.Info("Cabin crew: GSX didn't start boarding - boarding begins anyway");
                BeginBoardingPhase();
            }

            var onBoard = _boarding || _done[2];

            // Refuelling: fuel rising at the gate while passengers are on board.
            if (d.OnGround && !_blockOff && _phase == Flight.Phase.Preflight)
            {
                // The reference follows the fuel down whenever it drops more than 5 kg below it.
                // Only a rise of over 30 kg counts as refuelling. Example: with a reference of
                // 5000 kg, a reading of 5031 kg means refuelling is seen, and the reference
                // becomes 5031.
                if (_cFuelRef < 0 || d.FuelKg < _cFuelRef - 5) _cFuelRef = d.FuelKg;
                else if (d.FuelKg > _cFuelRef + 30)
                {
                    _cFuelRef = d.FuelKg;
                    _cFuelRise = _clock;
                    if (!_cRefuelling) { _cRefuelling = true; Log.Info("Cabin crew: refuelling seen"); }
                }
                // The box shows at most once per flight, and only with passengers on board. It is
                // also never shown once a remote answer has marked it shown.
                if (_cRefuelling && onBoard && !_cRefuelShown && !_cDone[7])
                {
                    _cRefuelShown = true;
                    try
                    {
                        CrewShow(new CrewPrompt(_crew.Name, 7, CrewTitles[7], "Fuel's going in with passengers on board.",
                            new[] { "tell7" }, false, 0));
                    }
                    catch (Exception e) { Log.Warn("Cabin crew box couldn't show", e); }
                }
                // Refuelling counts as over 45 s after the last 30 kg rise.
                if (_cRefuelling && _clock - _cFuelRise > 45)
                {
                    _cRefuelling = false;
                    // The "refuelling complete" box only follows a refuelling box that was shown.
                    if (_cRefuelShown && !_cDone[8])
                    {
                        _cDone[7] = true;
                        try
                        {
                            CrewShow(new CrewPrompt(_crew.Name, 8, CrewTitles[8], "The refuelling has finished.",
                                new[] { "tell8" }, false, 0));
                        }
                        catch (Exception e) { Log.Warn("Cabin crew box couldn't show", e); }
                    }
                }
            }

            // Cabin ready for departure: after the safety PA, the beacon or block-off.
            if (!_cDone[9] && _done[2] && !_tookOff)
            {
                // The time is set 20 s after the safety PA or the beacon, or at once from
                // block-off. It is set only once, so later triggers don't move it.
                if (_cReadyAt == null && (_done[3] || d.Beacon || _blockOff))
                    _cReadyAt = _blockOff ? _clock : _clock + 20;
                if (_cReadyAt is { } r && _clock >= r && CrewCanTalk()) CrewNow(9, true);
            }

            // Secure for take-off: after 90 s of taxiing, or once held still 5 s after 30 s.
            if (!_cDone[10])
            {
                if (_phase == Flight.Phase.TaxiOut)
                {
                    _cTaxiSince ??= _clock;
                    if (d.GsKt < 1) _cStoppedSince ??= _clock; else _cStoppedSince = null;
                    // Being stopped for 5 s counts as lined up only after at least 30 s of
                    // taxiing.
                    bool lined = _cStoppedSince is { } s && _clock - s >= 5 && _clock - _cTaxiSince.Value >= 30;
                    // Waits at most 60 s for a PA to finish, rather than the usual 240.
                    if ((_clock - _cTaxiSince.Value >= 90 || lined) && CrewCanTalk(60))
                    {
                        // The cabin-ready line is skipped if it hasn't been said by now.
                        _cDone[9] = true;
                        CrewNow(10, true);
                    }
                }
                else if (_phase > Flight.Phase.Pushback) { _cDone[9] = _cDone[10] = true; }
            }

            // Arrival and landing lines. The landing line waits for the gear to come
            // down when it was seen up, else for 2000 ft above the ground.
            if (!d.OnGround && d.Gear < 0.5) _cGearUpSeen = true;
            if (!_cDone[11] && _tookOff && !d.OnGround && _phase is Flight.Phase.Descent or Flight.Phase.Approach)
            {
                _cDescSince ??= _clock;
                // The arrival line comes below 10,000 ft, or after 10 minutes in descent or
                // approach, whichever comes first.
                if (d.AltFt < 10000 || _clock - _cDescSince.Value >= 600)
                    if (CrewCanTalk()) { CrewNow(11, true); }
            }
            // This only applies below 6000 ft AGL. Then it needs the gear fully down (over 0.9) if
            // the gear was seen up in flight, otherwise a height below 2000 ft AGL. It waits at
            // most 20 s for a PA.
            if (!_cDone[12] && _tookOff && !d.OnGround && _phase is Flight.Phase.Descent or Flight.Phase.Approach
                && d.AglFt < 6000 && ((_cGearUpSeen ? d.Gear > 0.9 : d.AglFt < 2000)) && CrewCanTalk(20))
            { _cDone[11] = true; CrewNow(12, true); }
            if (_landed) { _cDone[11] = _cDone[12] = true; }
        }

        // ----- the cabin audio -----
        public static CabinAudio Current { get; private set; }
        public static void Init(IAudioOut output)
        {
            Current = new CabinAudio(output);
            AudioPack.PruneCache();
            GatePack.CleanUpAtStart();
        }

        private readonly IAudioOut _out;
        private readonly object _gate = new();
        private readonly Random _rng = new();
        private AudioPack _pack = AudioPack.Empty;
        private GatePack _gp = GatePack.Empty;
        private readonly Queue<List<string>> _gq = new();

        private bool _active, _silent, _filed, _atGateAsked;
        private bool _gIntro, _gExpl, _gFinal, _gNovaOthers, _gateOver;
        private readonly bool[] _gGroup = new bool[5];
        private int _groups;
        private bool _slot1Held, _gDepFilesPending;
        private double _slot1HeldAt;

        /// <summary>How long a playing PA holds off the gate calls at most.</summary>
        private const double PaSpeechSec = 45;
        /// <summary>When the last cabin PA started.</summary>
        private double _paAt = -1e9;

        private double _clock;
        private DateTime? _lastT;

        private double _boardTotal, _boardElapsed;
        private double _deboardTotal, _deboardElapsed;
        private bool _boarding, _deboarding, _deboardStarted, _waitSlot2;

        /// <summary>Pre-boarding: a wait before boarding proper. While GSX is running
        /// it drives the boarding and we follow it. Board Now ends the wait early.</summary>
        private bool _preboard, _preboardPaused;
        private double _preboardTotal, _preboardElapsed;

        /// <summary>
        /// Slots 1 to 8, indexed like SlotNames. Index 0 is unused.
        /// </summary>
        private readonly bool[] _done = new bool[9];
        // The file picked for each slot.
        private readonly string[] _pick = new string[9];

        // What the aircraft has done so far.
        private double? _safetyAt, _slowSince, _atGateAt, _doorOpenSince, _filedAt;
        private bool _hadReading, _beaconPrev, _beaconSeen, _doorSeen;
        private bool _tookOff, _landed, _blockOff;
        private Flight.Phase _phase = Flight.Phase.Preflight;
        private double _maxAlt;
        private double? _depElev, _depElevPlan, _destElev;
        private bool _cargoLoad, _gsxPaxSent, _gsxBoard, _gsxDeboard;

        /// <summary>The loadmaster's call once the cargo is loaded.</summary>
        public Action LoadmasterCall { get; set; } = () => Sounds.Play("Loadmaster");

        private int _pax;

        /// <summary>Plays the passenger manifest: how many are on board.</summary>
        public Action<int> ManifestCall { get; set; }
        public CabinAudio(IAudioOut output) => _out = output;
        // The GSX state while syncing is on and GSX is running, else null.
        private static GsxState GsxNow()
        {
            if (!Settings.Current.GsxSync) return null;
            var g = GsxForTest != null ? GsxForTest() : WelneRix.Sim.SimExtras.Gsx;
            return g == null || !g.Running ? null : g;
        }

        /// <summary>Cargo loading time by mode, in seconds: 25 min normally, a third
        /// of that 'fast', none at 'instant'.</summary>
        public static double CargoLoadingSeconds(string mode) => mode switch
        {
            "instant" => 0, "fast" => 500, _ => 1500
        };

        /// <summary>Boarding time for a pax count: ~15/min 'normal', 3x that 'fast'
        /// (but never below a minute), instant at 'instant'.</summary>
        public static double BoardingSeconds(int pax, string mode) => mode switch
        {
            "instant" => 0,
            "fast" => Math.Max(60, Math.Max(180, pax / 15.0 * 60) / 3),
            _ => Math.Max(180, pax / 15.0 * 60)
        };

        /// <summary>The wait before boarding proper, in seconds: 15 min normally,
        /// 5 min 'fast', none at 'instant'.</summary>
        public static double PreBoardingSeconds(string mode) => mode switch
        {
            "instant" => 0, "fast" => 300, _ => 900
        };

        /// <summary>Deboarding: about 25/min, 3x that 'fast'; instant at 'instant'.</summary>
        public static double DeboardingSeconds(int pax, string mode) => mode switch
        {
            "instant" => 0,
            "fast" => Math.Max(60, Math.Max(120, pax / 25.0 * 60) / 3),
            _ => Math.Max(120, pax / 25.0 * 60)
        };

        /// <summary>Readies the pack for a flight and starts the boarding sounds.</summary>
        public async System.Threading.Tasks.Task StartFlightAsync(FlightSession s, bool resumed)
        {
            try
            {
                var packTask = AudioPack.LoadAsync(s.FlightId);
                var fresh = s.Tracker?.S == null || s.Tracker.S.Phase == Flight.Phase.Preflight;
                var gateTask = Settings.Current.GateOn
                    ? GatePack.LoadAsync(s.FlightId, fresh && Settings.Current.BoardingMode != "instant")
                    : System.Threading.Tasks.Task.FromResult(GatePack.Empty);
                var pack = await packTask;
                GatePack gate;
                try { gate = await gateTask; }
                catch (Exception e) { Log.Warn("Gate announcements couldn't load", e); gate = GatePack.Empty; }
                // Another flight may have started while loading; this load is then dropped.
                if (FlightSession.Active != s) return;
                // Example: with no planned count and a pack MaxPax of 180, pax is round(180 ×
                // 0.85) = 153. With neither, it is 150.
                int pax = s.Ofp?.Pax is > 0 and var planned ? planned
                        : pack.MaxPax is > 0 and var top ? (int)Math.Round(top * 0.85)
                        : 150;
                // Airlines whose flights load cargo instead of passengers.
                bool cargoLoad = CargoLoadAirlines.Contains(s.Route?.Airline ?? "");
                // The cabin crew voices, when the crew calls are on.
                CrewVoice crew = null;
                if (Settings.Current.CrewOn && !cargoLoad && !pack.Cargo)
                {
                    try { crew = await CrewVoices.PickAsync(Settings.Current.CrewVoice, s.FlightId); }
                    catch (Exception e) { Log.Warn("Cabin crew voices couldn't load", e); }
                }
                if (FlightSession.Active != s) return;
                Begin(pack, pax, Settings.Current.BoardingMode, resumed, s.Tracker?.S,
                      SimManager.Current?.Last, s.StartedAt, s.Ofp?.OriginElevFt, s.Ofp?.DestElevFt,
                      gate, cargoLoad, crew);
            }
            catch (Exception e) { Log.Warn("Onboard audio couldn't start", e); }
        }

        // Airline codes whose flights load cargo instead of passengers.
        public static readonly HashSet<string> CargoLoadAirlines =
            new(StringComparer.OrdinalIgnoreCase) { "EFC", "SHC" };

        /// <summary>Sets the flight going. s is where a resumed or joined flight has
        /// got to (null for new flights), now the last sim reading.</summary>
        public void Begin(AudioPack pack, int pax, string mode, bool resumed,
                          TrackerState s, SimData now, DateTime startedAtUtc,
                          double? depElevFt, double? destElevFt,
                          GatePack gate = null, bool cargoLoad = false,
                          CrewVoice crew = null)
        {
            lock (_gate)
            {
                // Whatever was playing for the last flight is stopped before any state is reset.
                _out.StopAll();
                Array.Clear(_done);
                Array.Clear(_pick);
                _pack = pack ?? AudioPack.Empty;
                var oldGate = _gp;
                _gp = gate ?? GatePack.Empty;
                _cargoLoad = cargoLoad;
                _pax = pax;
                if (_pack.Cargo || cargoLoad) _gp = GatePack.Empty; // no gate calls for freighters
                // Tidy away a previous flight's gate files once nothing's playing them.
                GatePack.DeleteLater(oldGate.AllFiles.Except(_gp.AllFiles, StringComparer.OrdinalIgnoreCase));
                _gDepFilesPending = false;
                _gq.Clear(); _gIntro = _gExpl = _gNovaOthers = _gFinal = false;
                Array.Clear(_gGroup);
                // Example: 80 pax gives 2 groups, 150 gives 3 and 200 gives 4. _gGroup has room
                // for groups 1 to 4.
                _groups = pax <= 80 ? 2 : pax <= 180 ? 3 : 4;
                _paAt = -1e9; _slot1Held = false;
                // Instant boarding or an unusable gate pack skips the gate calls altogether.
                _gateOver = !_gp.Usable || mode == "instant";
                _active = true;
                _filed = false;
                _silent = false;
                _atGateAsked = false;
                _gsxPaxSent = _gsxBoard = _gsxDeboard = false;

                _clock = 0;
                _lastT = null;
                // Example in normal mode: 150 pax board in max(180, 150 / 15 × 60) = 600 s, and
                // 'fast' gives 200 s. Cargo loading ignores the pax count, and a freighter pack
                // has no boarding time at all.
                _boardTotal = cargoLoad ? CargoLoadingSeconds(mode)
                            : _pack.Cargo ? 0 : BoardingSeconds(pax, mode);
                // Example: 150 pax deboard in max(120, 150 / 25 × 60) = 360 s normally, or 120 s
                // 'fast'.
                _deboardTotal = (_pack.Cargo || cargoLoad) ? 0 : DeboardingSeconds(pax, mode);
                _boardElapsed = _deboardElapsed = 0;
                _boarding = _deboarding = _deboardStarted = _waitSlot2 = false;
                _preboard = false; _preboardPaused = false;
                // Only passenger boarding has a pre-boarding wait. Cargo loading starts straight
                // away.
                _preboardTotal = _boardTotal > 0 && !cargoLoad ? PreBoardingSeconds(mode) : 0;
                _preboardElapsed = 0;

                _filedAt = _doorOpenSince = _atGateAt = _slowSince = _safetyAt = null;
                _blockOff = _landed = _tookOff = _doorSeen = _beaconSeen = _beaconPrev = _hadReading = false;
                _phase = s?.Phase ?? Flight.Phase.Preflight;
                _maxAlt = 0; _depElev = null; _depElevPlan = depElevFt; _destElev = destElevFt;

                // A resume, a tracker past preflight or an aircraft in the air all count as
                // joining late.
                bool arrived = resumed || s is { Phase: not Flight.Phase.Preflight }
                               || (now?.OnGround == false);
                if (arrived) { _gExpl = true; _gIntro = true; } // nothing to board
                // Only a tracker past preflight retires the gate calls. A resume still at
                // preflight can still hear them.
                if (arrived && s is { Phase: not Flight.Phase.Preflight }) _gateOver = true; // the gate's long past
                CrewBegin(crew, mode, arrived);
                Log.Info(cargoLoad
                    ? $"Cargo loading {_boardTotal / 60:0.#} min ({mode}){(arrived ? ", joined late" : "")}"
                    : $"Onboard audio: {pax} pax, boarding {_boardTotal / 60:0.#} min ({mode})"
                    + (arrived ? ", joined late" : ""));

                if (!arrived)
                {
                    if (_boardTotal > 0)
                    {
                        // The pre-boarding wait comes first, when there is one.
                        _preboard = _preboardTotal > 0;
                        if (!_preboard) BeginBoardingPhase();
                    }
                    else { if (cargoLoad) _done[1] = true; else Play(1); _done[2] = true; if (!cargoLoad && !_pack.Cargo) Manifest(); }
                    return;
                }

                // Joining late: aim at where they are, no replaying what's past.
                if (s == null || s.Phase == Flight.Phase.Preflight)
                {
                    // How far through the boarding window we are, by the sim clock.
                    double sinceBell = Math.Max(0,
                        ((now?.T ?? DateTime.UtcNow) - startedAtUtc).TotalSeconds);
                    // Example: with a 900 s wait and 600 s of boarding, joining 1000 s after the
                    // start resumes boarding 100 s in. Past 1500 s, both boarding slots count as
                    // done.
                    if (_boardTotal > 0 && sinceBell < _preboardTotal)
                    { _preboard = true; _preboardElapsed = sinceBell; }
                    else if (_boardTotal > 0 && sinceBell < _preboardTotal + _boardTotal)
                    { _done[1] = true; StartBoarding(sinceBell - _preboardTotal); }
                    else { _done[1] = _done[2] = true; }
                }
                else { _done[1] = _done[2] = _done[3] = true; }
                // Cleared at the end of the next Tick, so one pass of state tidying runs silently.
                _silent = true; // clear the clock states once and say nothing
            }
        }

        /// <summary>The flight was filed: the audio ends once deboarding is over,
        /// or 30 minutes on.</summary>
        public void Filed()
        {
            lock (_gate)
            {
                if (!_active) return;
                _filed = true;
                _filedAt = _clock;
                _atGateAsked = true; // filing implies we're at the gate
            }
        }

        /// <summary>The pilot says we're at the gate.</summary>
        public void AtGateNow()
        {
            lock (_gate) { if (_active) _atGateAsked = true; }
        }

        public void Stop()
        {
            lock (_gate)
            {
                if (!_active) return;
                _active = false;
                _boarding = _deboarding = _preboard = false;
                _gq.Clear();
                _out.StopAll();
                CrewStop();
                GatePack.DeleteLater(_gp.AllFiles);
            }
        }

        /// <summary>A short status line for the Status box, or null when there's nothing to say.</summary>
        public string Status
        {
            get
            {
                lock (_gate)
                {
                    if (!_active) return null;
                    var g = GsxNow();
                    if (_preboard && g != null)
                        return _cargoLoad ? "Cargo: waiting for GSX" : "Boarding: waiting for GSX";
                    if (_boarding && _gsxBoard && g != null)
                        return _cargoLoad || _pack.Cargo
                            ? $"Loading cargo with GSX: {g.CargoBoardPct:0}%"
                            : g.Pax > 0 ? $"Boarding with GSX: {g.Boarded} of {g.Pax} on board"
                                        : "Boarding with GSX";
                    var crewStatus = CrewStatus;
                    if (crewStatus != null) return crewStatus;
                    if (_deboarding && _gsxDeboard && g != null)
                        return g.Pax > 0 ? $"Deboarding with GSX: {g.Deboarded} of {g.Pax} off"
                                         : "Deboarding with GSX";
                    if (_preboard) return $"Boarding starts in {Math.Max(1, Math.Ceiling(
                        (_preboardTotal - _preboardElapsed) / 60)):0} min"
                        + (_preboardPaused ? " (timer paused)" : "");
                    if (_boarding) return $"{(_cargoLoad ? "Loading cargo" : "Boarding")}: {Math.Max(1, Math.Ceiling(
                        (_boardTotal - _boardElapsed) / 60)):0} min left";
                    if (_deboarding) return $"Deboarding: {Math.Max(1, Math.Ceiling(
                        (_deboardTotal - _deboardElapsed) / 60)):0} min left";
                    return null;
                }
            }
        }

        public bool BoardingInProgress { get { lock (_gate) return _active && _boarding; } }
        public bool CargoLoading { get { lock (_gate) return _active && _cargoLoad; } }
        public bool PreBoarding { get { lock (_gate) return _active && _preboard; } }
        public bool PreBoardingPaused { get { lock (_gate) return _active && _preboard && _preboardPaused; } }
        public void SetBoardingTimerPaused(bool paused)
        {
            lock (_gate)
            {
                if (!_active || !_preboard || _preboardPaused == paused) return;
                _preboardPaused = paused;
                Log.Info(paused ? "Boarding timer paused" : "Boarding timer resumed");
            }
        }

        /// <summary>Button: ends the pre-boarding wait now, without waiting on GSX.</summary>
        public void BoardNow()
        {
            lock (_gate)
            {
                if (!_active || !_preboard) return;
                Log.Info("Board now pressed");
                CrewBoardNow();
                BeginBoardingPhase();
            }
        }

        /// <summary>Button: ends boarding now and plays the 'all pax aboard' PA.</summary>
        public void FinishBoardingNow()
        {
            lock (_gate)
            {
                if (!_active || !_boarding) return;
                Log.Info("Finish boarding now pressed");
                EndBoarding(completed: true);
            }
        }

        private void BeginBoardingPhase()
        {
            _preboard = _preboardPaused = false;
            // Cargo loading marks slot 1 done without playing it.
            if (_cargoLoad) _done[1] = true; // no 'welcome aboard'
            else if (_gp.Usable && !_gateOver && !_silent)
            {
                // The gate calls go first: hold slot 1 until group 1 has been called.
                _slot1Held = true; _slot1HeldAt = _clock;
            }
            else Play(1);
            StartBoarding(0);
            // This runs after StartBoarding, so the crew calls also close when boarding starts
            // without a yes.
            CrewBoardingStarted();
        }

        private void StartBoarding(double elapsed)
        {
            _boarding = true;
            _boardElapsed = elapsed;
            // No boarding music for cargo loading.
            if (!_cargoLoad && _pack.Boarding.Count > 0)
                _out.StartAmbiance(_pack.Boarding[_rng.Next(_pack.Boarding.Count)]);
        }

        private void EndBoarding(bool completed)
        {
            _boarding = false;
            _out.StopAmbiance();
            if (_cargoLoad)
            {
                if (completed && !_done[2] && !_silent)
                {
                    Log.Info("Cargo loaded: loadmaster call");
                    try { LoadmasterCall?.Invoke(); }
                    catch (Exception e) { Log.Warn("Loadmaster call failed", e); }
                    _safetyAt = _clock + 30;
                }
                _done[2] = true;
                return;
            }
            if (completed && !_done[2])
            {
                // Play returns false when the slot has no file or during a late-join pass. The
                // safety PA is then timed from now.
                if (Play(2)) _waitSlot2 = true;   // the safety PA waits for it to finish
                else _safetyAt = _clock + 30;     // the safety PA comes 30 s later
                if (!_silent) Manifest();
            }
            else _done[2] = true;
        }

        private void Manifest()
        {
            if (_pax <= 0) return;
            Log.Info("Boarding complete: passenger manifest call");
            try { ManifestCall?.Invoke(_pax); } catch (Exception e) { Log.Warn("Manifest call failed", e); }
        }

        /// <summary>Marks the slots up to n spoken and plays one of slot n's files.</summary>
        private bool Play(int n)
        {
            // Playing slot n marks every earlier slot said, so a skipped earlier slot never plays
            // afterwards. During a late-join pass nothing is heard.
            for (int i = 1; i <= n; i++) _done[i] = true;
            if (_silent) return false;
            if (!_pack.Slots.TryGetValue(n, out var files) || files.Count == 0) return false;
            // The pick is kept until the next Begin, so a slot always uses the same file within a
            // flight.
            _pick[n] ??= files[_rng.Next(files.Count)];
            _out.PlayPa(_pick[n]);
            _paAt = _clock;
            Log.Info($"Cabin PA {n}: {SlotNames[n]}");
            return true;
        }

        public static readonly string[] SlotNames = { "", "Boarding", "Boarding complete",
            "Safety", "Takeoff", "Descent", "Approach", "After landing", "At gate" };

        public void Tick(SimData d, TrackerState s)
        {
            if (d == null) return;
            lock (_gate)
            {
                if (!_active) return;
                // Dropping _lastT means the first tick after a pause adds no time.
                if (d.Paused) { _out.SetPaused(true); _lastT = null; return; }
                _out.SetPaused(false);

                // Small sim-time steps only, so time skipping doesn't fire every slot at once.
                double dt = _lastT is { } last ? Math.Clamp((d.T - last).TotalSeconds, 0, 2) : 0;
                _lastT = d.T;
                // dt is clamped to 0 to 2 s. Example: a 10-minute sim-time jump adds 2 s, and a
                // clock going backwards adds nothing.
                _clock += dt;

                // The beacon coming on ends boarding and brings the safety PA.
                bool beaconOnEdge = _hadReading && d.Beacon && !_beaconPrev;
                _beaconPrev = d.Beacon;
                // Set after the edge check, so a beacon already on at the first reading is not an
                // edge.
                _hadReading = true;
                if (d.Beacon) _beaconSeen = true;
                if (d.DoorOpen) _doorSeen = true;
                if (s != null)
                {
                    _phase = s.Phase;
                    _blockOff = s.BlockOff is not null;
                    _maxAlt = Math.Max(_maxAlt, s.MaxAltFt);
                    if (s.Takeoff is not null) _tookOff = true;
                    if (s.Landing is not null) _landed = true;
                    // A refly resets the tracker: clear the landing note (so the
                    // next landing is heard) but keep the slots already played.
                    else if (_landed && s.Phase is >= Flight.Phase.TakeoffRoll and <= Flight.Phase.Approach)
                    { _landed = false; _slowSince = null; }
                }
                if (!d.OnGround) _maxAlt = Math.Max(_maxAlt, d.AltFt);
                if (d.OnGround && !_tookOff) _depElev = d.AltFt - d.AglFt;
                var gsx = _tookOff ? null : GsxNow();   // after takeoff GSX no longer counts

                // Send the passenger count to GSX once, before it starts boarding,
                // and not for a cargo flight.
                if (gsx != null && !_gsxPaxSent && _pax > 0 && !_cargoLoad
                    && !_pack.Cargo && gsx.Boarding < 4)
                {
                    // The count is sent once per flight, even if GSX restarts later.
                    _gsxPaxSent = true;
                    SimExtras.SetGsxPassengers(_pax);
                }

                // Pre-boarding: with GSX running the timer only counts, and boarding
                // begins when GSX boards.
                if (_preboard && gsx != null)
                {
                    // With GSX, the timer stops at the full wait and only drives the status and
                    // the crew calls. Boarding waits for GSX.
                    if (!_preboardPaused) _preboardElapsed = Math.Min(_preboardTotal, _preboardElapsed + dt);
                    if (gsx.Boarding >= 5)
                    {
                        Log.Info("GSX is boarding: boarding begins");
                        BeginBoardingPhase();
                    }
                }
                else if (_preboard && !_preboardPaused)
                {
                    // Counts on past the wait, up to an hour, while the crew hold boarding.
                    _preboardElapsed = Math.Min(_preboardTotal + 3600, _preboardElapsed + dt);
                    // With the crew calls on, boarding waits until the captain says yes.
                    // Without them, boarding goes ahead.
                    if (_preboardElapsed >= _preboardTotal && !CrewHolding) BeginBoardingPhase();
                }

                // While GSX is boarding the plane, follow it: progress comes from the
                // passenger count, the end when GSX ends boarding.
                if (_boarding && gsx != null && gsx.Boarding >= 4)
                {
                    if (!_gsxBoard) { _gsxBoard = true; Log.Info("Boarding follows GSX"); }
                    // This is -1 when GSX reports no passenger count, and progress then isn't
                    // moved.
                    double frac = _cargoLoad || _pack.Cargo ? gsx.CargoBoardPct / 100
                                : gsx.Pax > 0 ? (double)gsx.Boarded / gsx.Pax : -1;
                    // Progress is capped at 98% and never moves back, so the timer never ends
                    // boarding here. The end comes only from GSX's Boarding value of 6.
                    if (frac >= 0) _boardElapsed = Math.Max(_boardElapsed,
                        Math.Min(0.98, frac) * _boardTotal);
                    if (gsx.Boarding == 6) { Log.Info("GSX finished boarding"); EndBoarding(completed: true); }
                }
                else if (_boarding)
                {
                    _boardElapsed += dt;
                    if (_boardElapsed >= _boardTotal) EndBoarding(completed: true);
                }

                // The safety PA comes 30 s after the boarding-complete PA has finished,
                // or at once when the beacon comes on or the aircraft leaves.
                if (_waitSlot2 && !_out.PaPlaying) { _waitSlot2 = false; _safetyAt = _clock + 30; }
                // This reads as beacon edge, block-off, takeoff, or the safety time reached.
                if (!_done[3] && (beaconOnEdge || _blockOff || _tookOff || _safetyAt is { } sa && _clock >= sa))
                {
                    _preboard = false;
                    if (_boarding) EndBoarding(completed: false);
                    // After takeoff, the safety PA is marked done without playing.
                    if (!_tookOff) Play(3); else _done[3] = true;
                }

                // After takeoff: climbing past ~3000 ft above where we left.
                if (!_done[4] && _tookOff && !d.OnGround
                    && (_depElev ?? _depElevPlan ?? (d.AltFt - d.AglFt)) is { } depE && d.AltFt - depE >= 3000)
                { _preboard = false; if (_boarding) EndBoarding(false); Play(4); }

                // Descent: below 18000 ft, or at once when the flight stayed lower.
                if (!_done[5] && _tookOff && !d.OnGround && _phase is Flight.Phase.Descent or Flight.Phase.Approach
                    && (d.AltFt < 18000 || _maxAlt < 18000))
                    Play(5);

                // Approach: within 5000 ft of the field elevation.
                if (!_done[6] && _done[5] && !d.OnGround && _phase is Flight.Phase.Descent or Flight.Phase.Approach
                    && (_destElev ?? (d.AltFt - d.AglFt)) is { } dstE && d.AltFt - dstE < 5000)
                    Play(6);

                // After landing: on the ground and below 30 kt for 15 s.
                if (_landed && !_done[7] && d.OnGround)
                {
                    if (d.GsKt < 30) _slowSince ??= _clock;
                    // Speeding up again doesn't clear _slowSince, so the 15 s run from the first
                    // time below 30 kt.
                    if (_slowSince is { } slow && _clock - slow >= 15) Play(7);
                }

                // At the gate: the tracker says so, or the pilot did.
                if (_landed && !_done[8] && d.OnGround
                    && (_atGateAsked || s?.AtGate == true))
                {
                    Play(8);
                    _atGateAt = _clock;
                }

                GateTick(beaconOnEdge);

                // Joined after landing: no deboarding.
                if (_silent && _landed) _deboardStarted = true;

                // GSX is deboarding the plane: follow it and retire our own timer.
                var gsxNow = _landed && d.OnGround ? GsxNow() : null;
                // Set even when there is no deboarding time, so the door timer below doesn't start
                // deboarding again.
                if (_landed && !_deboardStarted && d.OnGround && d.GsKt < 1
                    && gsxNow is { Deboarding: >= 5 })
                {
                    _deboardStarted = true;
                    if (_deboardTotal > 0)
                    {
                        _deboarding = true; _deboardElapsed = 0;
                        if (_pack.Deboarding.Count > 0)
                            _out.StartAmbiance(_pack.Deboarding[_rng.Next(_pack.Deboarding.Count)]);
                        Log.Info("GSX is deboarding: deboarding begins");
                    }
                }

                // When the cabin doors are being opened at the gate. Without the door sensor
                // mapped, give up on it after a while and start on our own timer.
                if (_landed && !_deboardStarted && d.OnGround && d.GsKt < 1)
                {
                    if (d.DoorOpen) _doorOpenSince ??= _clock; else _doorOpenSince = null;
                    // This is -1 until the at-gate PA has played, which blocks the door timer.
                    double sinceGate = _atGateAt is { } ga ? _clock - ga : -1;
                    // A door open 10 s, at least 10 s after the at-gate PA; or 30 s
                    // after it when no door was ever seen open.
                    if (_done[8] && sinceGate >= 0 &&
                        ((_doorOpenSince is { } stopped && _clock - stopped >= 10 && sinceGate >= 10)
                         || (!_doorSeen && sinceGate >= 30)))
                    {
                        _deboardStarted = true;
                        // Deboarding is timed only when there are deboarding sounds. Otherwise it
                        // is marked started and nothing runs.
                        if (_deboardTotal > 0 && _pack.Deboarding.Count > 0)
                        {
                            _deboarding = true;
                            _deboardElapsed = 0;
                            _out.StartAmbiance(_pack.Deboarding[_rng.Next(_pack.Deboarding.Count)]);
                            Log.Info($"Deboarding ({_deboardTotal / 60:0.#} min)");
                        }
                    }
                }

                if (_deboarding && gsxNow is { Deboarding: >= 5 })
                {
                    if (!_gsxDeboard) { _gsxDeboard = true; Log.Info("Deboarding follows GSX"); }
                    // Progress from the deboarded count.
                    if (gsxNow.Pax > 0) _deboardElapsed = Math.Max(_deboardElapsed,
                        Math.Min(0.98, (double)gsxNow.Deboarded / gsxNow.Pax) * _deboardTotal);
                    if (gsxNow.Deboarding == 6) { _deboarding = false; _out.StopAmbiance(); Log.Info("GSX finished deboarding"); }
                }
                else if (_deboarding)
                {
                    _deboardElapsed += dt;
                    if (_deboardElapsed >= _deboardTotal) { _deboarding = false; _out.StopAmbiance(); }
                }

                CrewTick(d);
                // Cleared after the crew tick so the late-join tidy-up runs exactly once.
                _silent = false;

                // Finish once the flight is filed and deboarding is over, or 30 minutes after filing.
                if (_filed && !_deboarding && (_deboardStarted || _clock - (_filedAt ?? _clock) > 1800))
                {
                    // With no deboarding after filing, the audio ends 1800 s (30 min) later.
                    _active = false;
                    GatePack.DeleteLater(_gp.AllFiles);
                }
            }
        }

        private void GateTick(bool beaconOnEdge)
        {
            if (!_gp.Usable) return;
            // Slot 1 is held until group 1 has been called and played, the gate
            // calls are over, or 90 s have passed.
            if (_slot1Held && ((_gGroup[1] && _gq.Count == 0 && !_out.GatePlaying)
                               || _gateOver || _clock - _slot1HeldAt > 90))
            { _slot1Held = false; if (!_done[1]) Play(1); }
            if (!_gateOver)
            {
                // Any of these means the doors are closed. Queued calls are dropped, but a call
                // already playing finishes.
                if (_done[3] || beaconOnEdge || _blockOff || _tookOff || _landed)
                {
                    _gateOver = true;            // the doors are closed; retire the calls
                    // A gate call may still be playing: delete its files once it's done.
                    _gDepFilesPending = true;
                    _gq.Clear();
                    Log.Info("Gate announcements: doors closed");
                }
                else
                {
                    // Max(1, …) avoids dividing by zero when there is no boarding time.
                    var frac = _boarding ? _boardElapsed / Math.Max(1, _boardTotal)
                               : _done[2] ? 1.0 : 0.0;
                    bool brd = _boarding || _done[2];

                    // The intro goes out 25 s in; once boarding has begun it is skipped.
                    if (brd && !_gIntro) _gIntro = true;
                    // The intro only goes out during the pre-boarding wait, at 25 s on the flight
                    // clock.
                    Any(ref _gIntro, _clock >= 25, _gp.Intro, "intro");

                    if (_gp.Nova)
                    {
                        // The NOVA explainer follows the intro: once boarding begins,
                        // two minutes before it, or 90 s in.
                        Any(ref _gExpl, _gIntro && (brd
                            || _preboard && _preboardTotal - _preboardElapsed <= 120
                            || _clock >= 90 && !_preboard), _gp.NovaExplainer, "NOVA boarding explainer");
                    }
                    else _gExpl = true;

                    if (_gp.Nova)
                    {
                        // Priority boarding as boarding begins.
                        Any(ref _gGroup[1], brd, _gp.NovaPriority, "NOVA priority boarding");
                        // All other passengers from 35% boarded.
                        Any(ref _gNovaOthers, brd && (frac >= 0.35 || _done[2]), _gp.NovaOthers,
                            "NOVA all other passengers");
                    }
                    else
                    {
                        // Group 1 as boarding begins, the rest spread over the boarding.
                        Any(ref _gGroup[1], brd, () => _gp.Group(1), "group 1");
                        // Group 2 is called at 15% boarded, group 3 at 35% and group 4 at 55%. The
                        // final call comes at 75%.
                        for (int g = 2; g <= _groups; g++)
                        {
                            int gg = g;
                            // Boarding already over: no call for the later groups.
                            if (_done[2] && !_boarding && !_gGroup[gg]) _gGroup[gg] = true;
                            else Any(ref _gGroup[gg], brd && frac >= 0.15 + (gg - 2) * 0.2,
                                () => _gp.Group(gg), $"group {gg}");
                        }
                    }
                    Any(ref _gFinal, brd && frac >= 0.75, _gp.FinalCall, "final call");
                }
            }
            if (_gDepFilesPending && !_out.GatePlaying)
            { _gDepFilesPending = false; GatePack.DeleteLater(_gp.AllFiles); }
            // Gate calls play one at a time, never during a late-join pass, and not while a PA
            // started under 45 s ago is still playing.
            if (_silent || _gq.Count == 0 || _out.GatePlaying || PaTalking) return;
            _out.PlayGate(_gq.Dequeue());
        }

        /// <summary>
        /// A PA older than PaSpeechSec no longer holds the gate calls, even if it is still playing.
        /// </summary>
        private bool PaTalking => _out.PaPlaying && _clock - _paAt < PaSpeechSec;

        private void Any(ref bool flag, bool when, Func<List<string>> build, string what)
        {
            if (flag || !when) return;
            // The flag is set even when silent or when no files come back, so each call is tried
            // only once.
            flag = true;
            if (_silent) return;
            var files = build();
            if (files.Count == 0) return;
            _gq.Enqueue(files);
            Log.Info("Gate announcement: " + what);
        }

        /// <summary>Plays the flight's gate intro as a preview. False when there's
        /// none to play.</summary>
        public static bool PlayGateSample()
        {
            // The preview needs the AudioEngine output. With any other output this returns false.
            var core = Current?._out as AudioEngine;
            var c = Current;
            if (c == null) return false;
            List<string> files;
            lock (c._gate) files = c._gp.Intro();
            // Every file must exist on disk.
            if (core == null || files == null || files.Count == 0 || !files.All(File.Exists))
                return false;
            core.PreviewGate(files);
            return true;
        }

        /// <summary>Whether a cabin PA slot has been spoken yet.</summary>
        public bool Done(int n) { lock (_gate) return _done[n]; }
        /// <summary>True while the cabin audio is attached to a running flight.</summary>
        public bool Active { get { lock (_gate) return _active; } }
    }
}
