using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using WelneRix.Audio;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Sim;

namespace WelneRix.Live;

/// <summary>
/// ATC for the current flight.
///
/// This client:
///   1. Sends the server the flight state along with the radio stack and, once per
///      connect (and again every minute), the flight plan.
///   2. Pushes the pilot's microphone up while ATC is on and you're holding
///      push-to-talk.
///   3. Plays back the controller voices the server sends.
///
/// Push-to-talk is polled with the Windows key-state API (PttInput), not a WPF key
/// hook - so it works with the sim windows in focus.
///
/// ATC is on or off for a whole flight (FlightSession.AtcOn).
/// </summary>
public class AtcClient
{
    public static bool Available;
    public static AtcClient? Current { get; private set; }

    public bool ServerUp { get; private set; }
    public string Com1 { get; private set; } = "";       // what the sim says your COM1 is tuned to
    // COM2 when it's enabled in the settings and tuned to something other than Radio, else "".
    public string Com2 { get; private set; } = "";
    public string TuneFreq { get; private set; } = "";   // the real controller we've tuned in (their actual frequency)
  public string TuneName { get; private set; } = "";
    public string Phase { get; private set; } = "";
    public IReadOnlyList<AtcFreq> Freqs { get; private set; } = Array.Empty<AtcFreq>();  // the server's roster of stations
    public string PilotOnFreq { get; private set; } = "";
    public bool Receiving => _audio?.Receiving ?? false;
    // The roster entry whose HF list holds the HF set in the settings, or null.
    public AtcFreq? HfStation
    {
        get
        {
            var hf = (Core.Settings.Current.AtcHf ?? "").Trim();
            return hf.Length == 0 ? null :
                Freqs.FirstOrDefault(f => (f.Hf ?? "").Split(',').Contains(hf));
        }
    }
    // What the pilot transmits on: the HF station's frequency when one is set,
    // COM1 otherwise.
    public string Radio => HfStation?.Freq ?? Com1;
    public bool HasMic => _audio?.HasMic ?? false;
    public float MicLevel => _audio?.MicLevel ?? 0f;
    public List<string> RouteFixes()
    {
        var o = Session()?.Ofp;
        // With no OFP or no fixes, the result is an empty list.
        if (o?.Fixes == null) return new();
        // the OFP's fixes in order, without the departure and arrival airports
        return o.Fixes.Select(f => f.Ident)
            .Where(i => i != o.Origin && i != o.Destination).Distinct().ToList();
    }
    /// <summary>
    /// This returns a copy taken under the lock, so callers can enumerate it while other threads
    /// append.
    /// </summary>
    public IReadOnlyList<AtcLine> Lines { get { lock (_lines) return _lines.ToList(); } }
    public DateTime HeardAt { get; private set; }
    public int? FlagId { get; private set; }               // the last line the server flagged
    public DateTime SuggestAt { get; private set; }
    public IReadOnlyList<(string label, string say)> Suggest { get; private set; }
        = Array.Empty<(string, string)>();
    public string Heard { get; private set; } = "";        // your last transmission, shown on the strip
    public string FlagText { get; private set; } = "";      // the flagged line, so the pilot sees exactly it
    public string Notice { get; private set; } = "";        // last thing said or happened, shown on the strip
    public bool Talking { get; private set; }
    // The current transmission is on the ground crew's frequency (set when keying up).
    public bool CrewTalk { get; private set; }

    // ---- SELCAL: did an ATC call reach me? ----------------------------------
    // A SELCAL call addressed to this flight's callsign; the argument is the caller.
    public event Action<string>? SelcalCall;
    public event Action? Changed;

    // ---- lifecycle -----------------------------------------------------------
    public static AtcClient Start(CallClient cc)
    {
        var a = new AtcClient { _cc = cc };
        // The newest instance replaces Current.
        Current = a;
        cc.AtcMessage += a.Handle;
        // The first ATC tick waits 2 s and the first push-to-talk poll waits 1 s. Both run on
        // thread-pool threads.
        a._tick = new Timer(_ => a.Tick(), null, 2000, 1000);   // ~1 Hz atc state
        a._ptt = new Timer(_ => a.PollPtt(), null, 1000, 20);   // ~50 Hz push-to-talk poll
        return a;
    }

    /// <summary>A non-networking instance for exercising the real path in a test:
    /// nothing is polled and nothing is sent over CallClient. What would be sent
    /// is recorded in <see cref="Sent"/> instead.</summary>
    public static AtcClient ForTest(Func<FlightSession?> session, Func<SimData?> sim)
    {
        // No timers are created, so Tick and Handle run only when a test calls them.
        var a = new AtcClient { NoDevices = true, Session = session, Sim = sim };
        Current = a;
        return a;
    }
    /// <summary>True for a non-networking test instance (<see cref="ForTest"/>).</summary>
    public bool NoDevices { get; init; }
    public List<object> Sent { get; } = new();
    public Func<FlightSession?> Session { get; init; } = () => FlightSession.Active;
    public Func<SimData?> Sim { get; init; } = () => SimManager.Current?.Last;

    public void Stop()
    {
        try { _tick?.Dispose(); } catch { }
        try { _ptt?.Dispose(); } catch { }
        StopAudio();
    }

    /// <summary>ATC is available <b>in this build</b> - the <see cref="Available"/> switch -
    /// <i>and</i> on for the current flight. Read live from the session, so turning it
    /// on or off mid-flight takes effect at once.</summary>
    public bool On => Available && Session()?.AtcOn == true;

    /// <summary>Turn ATC on or off for the current flight only. With no flight
    /// running there's nothing to turn it on for - the flight picker is where
    /// a flight begins.</summary>
    public void SetOn(bool on)
    {
        var s = Session();
        // This check runs before the session check, so turning ATC off still works in a build
        // where it is unavailable.
        if (on && !Available)
        {
            SetNotice("SelvoDor ATC is switched off until a future update.");
            return;
        }
        if (s == null)
        {
            SetNotice("Start a flight first - ATC is turned on per flight.");
            return;
        }
        if (s.AtcOn == on) return;
        s.AtcOn = on;
        // The session is saved only for a real instance, and a failed save is ignored.
        try { if (!NoDevices) s.SaveNow(); } catch { }   // the choice dies with the app otherwise
        Log.Info($"SelvoDor ATC (ALPHA) turned {(on ? "on" : "off")} for {s.Route?.Callsign}");
        SetNotice(on
            ? "ATC on. Tune COM1 to the frequency shown and call them with the ATC push-to-talk."
            : "ATC off for this flight.");
        Tick();   // push the new state to the server at once, not at the next tick
    }

    // ---- per-tick ------------------------------------------------------------
    public void Tick()
    {
        try
        {
            bool up = On && (NoDevices || _cc?.Connected == true);
            if (!up)
            {
                // _wasOn turns the on/off state into edges. The off message, the pushback reset
                // and the clearing of the transcript and roster happen once per drop, not on every
                // tick.
                if (_wasOn)
                {
                    _wasOn = false;
                    Talking = false;
                    Send(new { t = "atc", on = 0 });     // tell the server; it stops handling this client
                    if (!NoDevices) Pushback.Current.Reset();
                    StopAudio();
                    lock (_lines) _lines.Clear();
                    Freqs = Array.Empty<AtcFreq>();
                    TuneName = PilotOnFreq = TuneFreq = "";
                    FlagId = null;
                    Changed?.Invoke();
                }
                return;                // not connected, or ATC is turned off
            }

            // Audio starts on the rising edge, before the sim and session checks, so it runs even
            // on ticks that send nothing.
            if (!_wasOn) { _wasOn = true; StartAudio(); }
            var d = Sim(); var s = Session();
            if (d == null || s == null) return;

            // the radios as the pilot has them set, and HF when one is in use
            Com1 = d.Com1Mhz > 0 ? FreqText(d.Com1Mhz) : "";
            _audio?.SetHf(HfStation != null, Core.Settings.Current.AtcHfStatic);
            var radio = Radio ?? "";
            var sr = SimExtras.Radio;
            var c2 = Core.Settings.Current.AtcCom2 && sr != null && sr.Com2Mhz > 0
                     ? FreqText(sr.Com2Mhz) : "";
            // COM2 is blanked when it equals the talk radio, so one frequency is never reported or
            // heard twice.
            Com2 = c2 == radio ? "" : c2;
            // a change of frequency flushes what was being heard on the old one
            if (radio != _heardOn)
            {
                // A frequency that moved off the talk radio keeps playing if COM2 is now tuned to
                // it. Only audio on a frequency no radio holds any more is flushed.
                if (_heardOn != null && _heardOn != Com2) _audio?.Flush(_heardOn);
                _heardOn = radio;
            }
            if (Com2 != _heardOn2)
            {
                // Same rule from COM2's side: the old COM2 frequency is kept when it has become
                // the talk radio.
                if (_heardOn2.Length > 0 && _heardOn2 != radio) _audio?.Flush(_heardOn2);
                _heardOn2 = Com2;
            }

            var send = State(s, d);
            var org = s.Ofp?.Origin ?? s.Route?.Dep ?? "";
            var dst = s.Ofp?.Destination ?? s.Route?.Arr ?? "";
            // approach data for both ends of the flight, once it's loaded
            SimApproaches.Want(dst); SimApproaches.Want(org);
            var apps = SimApproaches.ForState(dst, org);
            if (apps.Count > 0) send["apps"] = apps;

            // the flight plan goes up once per connection, and again every minute
            var gen = _cc?.Generation ?? 0;
            // _sentGen starts at -1, so the first tick always carries the flight plan. A new
            // connection generation resends it at once, and otherwise it is resent after 60 s.
            if (gen != _sentGen || DateTime.UtcNow - _fpSentAt > TimeSpan.FromSeconds(60))
            {
                send["fp"] = FlightPlan(s);
                _sentGen = gen;
                _fpSentAt = DateTime.UtcNow;
            }
            Send(send);
        }
        catch (Exception e) { Log.Warn("ATC update failed", e); }
    }

    /// <summary>atc_state: where the pilot is and what they're fitted with.</summary>
    public Dictionary<string, object?> State(FlightSession s, SimData d)
    {
        var send = new Dictionary<string, object?>
        {
            ["t"] = "atc", ["on"] = 1,
            ["freq"] = Radio,                 // the frequency in hand - HF when they're on it
            // COM2, if they're listening on a second frequency
            ["freq2"] = Com2,
            // the HF setting, only when it matches a station on the roster
            ["hf"] = HfStation != null ? Core.Settings.Current.AtcHf : "",
            // auto-respond, never for a test instance
            ["auto"] = !NoDevices && Core.Settings.Current.AtcAutoRespond ? 1 : 0,
            ["la"] = Math.Round(d.Lat, 6), ["lo"] = Math.Round(d.Lon, 6),
            // indicated altitude when the sim gives one, else true altitude
            ["alt"] = Math.Round(d.IndicatedAltFt != 0 ? d.IndicatedAltFt : d.AltFt),
            ["palt"] = Math.Round(d.PressureAltFt != 0 ? d.PressureAltFt : d.AltFt),
            ["agl"] = Math.Round(d.AglFt), ["gs"] = Math.Round(d.GsKt),
            ["hdg"] = Math.Round(d.Hdg), ["vs"] = Math.Round(d.VsFpm), ["ias"] = Math.Round(d.IasKt),
            ["gnd"] = d.OnGround ? 1 : 0,
            ["stage"] = Stage(s.Tracker?.S?.Phase.ToString() ?? ""),
            // the airline's radio telephony name; blank when there is none
            ["tel"] = Telephony(s.Route?.Airline),
            ["sq"] = d.Squawk is >= 0 and <= 7777 ? d.Squawk.ToString("0000") : "",
            ["ver"] = Program.Version,
            // off = this client doesn't ask for AI chatter
            ["ai"] = NoDevices || Core.Settings.Current.AtcHearAi ? 1 : 0,
            // the ground crew setting
            ["crew"] = NoDevices || Core.Settings.Current.GroundAgents ? 1 : 0,
            ["pb"] = d.ParkingBrake ? 1 : 0,
            ["push"] = NoDevices ? "" : Pushback.Current.Status,
        };
        return send;
    }

    // ---- the ground crew -------------------------------------------------------
    // The ground crew's frequency from the roster, or "" when there's none.
    public string CrewFreq => Freqs.FirstOrDefault(f => f.Role == "CREW")?.Freq ?? "";

    // True when the pilot is transmitting on the crew's frequency. COM1 falls back
    // to the sim's own reading when the radio state has none.
    public bool TalkingToCrew(SimData? d, RadioState? r)
    {
        var crew = CrewFreq;
        if (crew.Length == 0 || (!NoDevices && !Core.Settings.Current.GroundAgents)) return false;
        // The radio state's COM1 wins when it is above zero, with the sim's reading as the
        // fallback. COM2 comes only from the radio state.
        double on1 = r?.Com1Mhz is > 0 and var m ? m : d?.Com1Mhz ?? 0;
        double on2 = r?.Com2Mhz is > 0 and var m2 ? m2 : 0;
        bool c1 = on1 > 0 && FreqText(on1) == crew;
        bool c2 = on2 > 0 && FreqText(on2) == crew;
        // whichever transmitter is keyed decides; with none keyed, COM1's tuning does
        if (r is { Tx1: var tx1, Tx2: var tx2 } && (tx1 || tx2))
            return (tx1 && c1) || (tx2 && c2);
        return c1;
    }

    // ---- the flight plan -----------------------------------------------------
    public static Dictionary<string, object?> FlightPlan(FlightSession s)
    {
        var o = s.Ofp; var rt = s.Route;
        // the aircraft type, from the OFP or else the aircraft profile
        var type = o?.AircraftIcao ?? s.Aircraft?.TypeCode ?? "";
        return new Dictionary<string, object?>
        {
            ["dep"] = o?.Origin ?? rt?.Dep ?? "",
            ["arr"] = o?.Destination ?? rt?.Arr ?? "",
            ["type"] = type,
            ["wake"] = o?.Wake ?? GuessWake(type),
            ["cruise"] = o?.CruiseAltFt?.ToString() ?? "",
            ["route"] = o?.Route ?? "",
            ["sid"] = o?.Sid ?? "", ["star"] = o?.Star ?? "",
            ["dep_rwy"] = o?.DepRunway ?? "", ["arr_rwy"] = o?.ArrRunway ?? "",
            ["alt"] = o?.Alternate ?? "",
            ["fixes"] = (o?.Fixes ?? new()).Take(150).Select(f => new object[] { f.Ident, Math.Round(f.Lat, 5), Math.Round(f.Lon, 5), f.SidStar ? 1 : 0 }).ToList(),
            ["mv"] = o?.MagVar ?? 0,
            ["mv_arr"] = o?.MagVarArr ?? o?.MagVar ?? 0,
            // transition altitude and level at both ends, from the OFP
            ["dep_ta"] = o?.TransAltDep ?? 0,
            ["dep_tl"] = o?.TransLevelDep ?? 0,
            ["selcal"] = o?.Selcal ?? "",
            ["arr_ta"] = o?.TransAltArr ?? 0,
            ["arr_tl"] = o?.TransLevelArr ?? 0,
        };
    }

    // ---- helpers -------------------------------------------------------------
    // The phase name comes in PascalCase ("ClimbOut"); the server speaks
    // snake_case ("climb_out").
    public static string Stage(string phase)
        => Regex.Replace(phase ?? "", "(?<=[a-z])([A-Z])", "_$1").ToLowerInvariant();

    // Formats a frequency in MHz with three decimals; a reading ending in x20 or
    // x70 kHz is moved 5 kHz up onto the 25 kHz channel.
    public static string FreqText(double mhz)
    {
        // For example, 118.02 becomes 118020 kHz, and 118020 % 100 is 20, so the text is
        // "118.025". A value of 121.5 stays "121.500".
        int khz = (int)Math.Round(mhz * 1000);
        if (khz % 100 is 20 or 70) khz += 5;   // climb to the next channel up
        return (khz / 1000.0).ToString("0.000", CultureInfo.InvariantCulture);
    }

    // A guess at the wake category from the type code, for when the OFP gives none:
    // Super for the A380, Heavy for the listed widebodies, Medium otherwise.
    static string GuessWake(string icao)
    {
        icao = (icao ?? "").ToUpperInvariant();
        if (icao == "A388" || icao == "A380") return "J";     // Airbus A380
        // This is a prefix match, so "B744" or "A306" counts as Heavy.
        if (Regex.IsMatch(icao, "^(B74|B77|B78|A33|A34|A35|B76|MD11|IL96|A30|DC10|L101|AN12|C5)")) return "H";
        return "M";
    }

    // The airline's radio telephony name, or "" for the all-airlines group.
    static string Telephony(string? airline)
    {
        // A failed theme lookup gives "", the same as no telephony name.
        try { var g = WelneRix.Ui.AirlineThemes.For(airline); return g.IsAll ? "" : g.RadioName; }
        catch { return ""; }
    }

    // The window's own push-to-talk button, alongside the keys.
    public void UiTalk(bool down) { _uiTalk = down; PollPtt(); }

    void PollPtt()
    {
        // Runs from the 20 ms timer and from UiTalk, so only one pass at a time.
        if (!Monitor.TryEnter(_pttGate)) return; try
        {
            if (NoDevices) return;
        // Push-to-talk only counts while ATC is on and the radio is tuned.
        var set = Core.Settings.Current;
        if (!(_wasOn && !string.IsNullOrEmpty(Radio)
                && (_uiTalk || ((set.AtcPtt1 + set.AtcPtt2).Length > 0
                    && PttInput.AnyHeld(set.AtcPtt1, set.AtcPtt2)))))
        {
            if (Talking)
            {
                if (_releaseAt == DateTime.MaxValue) _releaseAt = DateTime.UtcNow.AddMilliseconds(200);
                else if (DateTime.UtcNow >= _releaseAt) { _releaseAt = DateTime.MaxValue; SetTalking(false); }
            }
            return;
        }
        _releaseAt = DateTime.MaxValue;
        if (!Talking) SetTalking(true);
        }
        catch (Exception ex) { Log.Warn("ATC push-to-talk check failed", ex); }
        finally { Monitor.Exit(_pttGate); }
    }

    void SetTalking(bool on)
    {
        Talking = on;
        // The crew check is made only on key-up. CrewTalk keeps that value after release until the
        // next key-up.
        if (on) CrewTalk = TalkingToCrew(Sim(), SimExtras.Radio);
        if (_audio != null) _audio.Transmitting = on;
        // keying up on the crew's frequency says so; everything else is the plain
        // push-to-talk message
        if (on && CrewTalk) Send(new { t = "atc_ptt", on = 1, ch = "crew" });
        else Send(new { t = "atc_ptt", on = on ? 1 : 0 });
        Changed?.Invoke();
    }

    // Type instead of (or over) the microphone.
    public void Reply(string text)
    {
        if (!_wasOn) { SetNotice("Turn ATC on for this flight first."); return; }
        if (string.IsNullOrEmpty(Radio)) { SetNotice("Tune COM1 first."); return; }
        Send(new { t = "atc_text", text });
        AddLine(new AtcLine(DateTime.UtcNow, "You", text, "me"));
    }

    // The pilot disputes the last flagged line, optionally in their own words;
    // staff see it with the flight.
    public void Dispute(string note = "")
    {
        if (FlagId is not { } id) return;
        Send(new { t = "atc_dispute", flag = id, note = note ?? "" });
        SetNotice("Sent to SelvoDor: you say you were doing it right. Staff will look at it with the flight.");
        // Clearing the flag means one dispute per flagged line, and a repeated call does nothing
        // until the server flags another.
        FlagId = null; Changed?.Invoke();
    }

    public void Report(string note = "")
    {
        if (!_wasOn) { SetNotice("Turn ATC on for this flight first."); return; }
        Send(new { t = "atc_report", note = note ?? "" });
        SetNotice("Sent to SelvoDor staff with the last few minutes of radio - thanks.");
        Changed?.Invoke();
    }

    // ---- inbound -------------------------------------------------------------
    /// <summary>One relay message as text, handled as the socket path hands it on.</summary>
    public void Rx(string json) { using var doc = JsonDocument.Parse(json); Handle(doc.RootElement); }

    public void Handle(JsonElement m)
    {
        switch (Str(m, "t"))
        {
            case "atc_status":
                ServerUp = Num(m, "up") > 0;
                Changed?.Invoke();
                break;
            case "atc_rx":
                var ffrom = Str(m, "from"); var ftxt = Str(m, "text"); var fkind = Str(m, "kind");
                var ffreq = Str(m, "freq");
                var faud = B64(Str(m, "audio")) is { Length: > 0 } q ? q : null;
                var fselcal = Str(m, "selcal");
                // heard on COM2 only, not on the radio we talk on
                var dcom2 = ffreq.Length > 0 && ffreq == Com2 && ffreq != Radio;
                if (fselcal.Length == 4 && !NoDevices && !dcom2) _audio?.Selcal(fselcal);
                // Controller audio is played whichever radio it came in on, and AtcAudio is given
                // the frequency.
                if (faud != null && !NoDevices) _audio?.Controller(ffrom, faud, ffreq);
                if (ftxt.Length > 0) AddLine(new AtcLine(DateTime.UtcNow,
                    dcom2 ? ffrom + " (COM2)" : ffrom, ftxt, fkind == "" ? "atc" : fkind));
                // SELCAL alert: a call addressed to this flight's own callsign
                if (fselcal.Length == 4 && !dcom2
                    && SameCallsign(Str(m, "to")))
                {
                    Log.Info($"SELCAL {fselcal} from {ffrom}");
                    SelcalCall?.Invoke(ffrom);
                }
                break;
            case "atc_crew_push":
                var phd = Num(m, "hdg"); var pst = Num(m, "straight_m"); var pcu = Num(m, "radius_m");
                if (!NoDevices) Pushback.Current.Start(phd, Str(m, "tail"), pst, pcu);
                SetNotice("Ground crew: pushing back.");
                Changed?.Invoke();
                break;
            case "atc_crew_stop":
                if (!NoDevices) Pushback.Current.Stop();
                Changed?.Invoke();
                break;
            case "atc_tune":
                // the server asks us to tune a station: HF is kept in the settings,
                // VHF goes onto COM1 when the sim lets the app set it
                var tfr = Str(m, "freq"); var thf = Str(m, "hf"); var tnm = Str(m, "name");
                // An HF frequency takes precedence. A message that carries both an HF and a VHF
                // frequency only sets HF.
                if (thf.Length > 0)
                {
                    Core.Settings.Current.AtcHf = thf;
                    try { Core.Settings.Current.Save(); } catch { }
                    SetNotice($"HF set to {thf} for {tnm}.");
                }
                else if (tfr.Length > 0)
                {
                    // back on VHF: clear the HF setting now, so the next state
                    // reports freq as VHF again
                    if (Core.Settings.Current.AtcHf.Length > 0)
                    {
                        Core.Settings.Current.AtcHf = "";
                        try { Core.Settings.Current.Save(); } catch { }
                    }
                    // This is always false for a test instance, so the notice asks the pilot to
                    // tune by hand.
                    bool ok = !NoDevices && double.TryParse(tfr, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var mhz) && SimManager.Current?.SetCom1(mhz) == true;
                    SetNotice(ok ? $"COM1 set to {tfr} ({tnm})." : $"Set COM1 to {tfr} ({tnm}) - this aircraft's radio can't be set by the app.");
                }
                Changed?.Invoke();
                break;
            case "atc_vox":
                // another pilot's voice on a frequency: start/stop edges and audio
                var vfrom = Str(m, "from"); var vfreq = Str(m, "freq");
                var vcom2 = vfreq.Length > 0 && vfreq == Com2 && vfreq != Radio;
                if (m.TryGetProperty("on", out var von))
                {
                    var buzz = Num(m, "on") > 0;
                    // A start edge on COM2 is ignored, but a stop edge always clears PilotOnFreq
                    // if it names that pilot, whichever radio it came on.
                    if (buzz && !vcom2) PilotOnFreq = vfrom;       // only for the radio we talk on, not COM2
                    else if (!buzz)
                    {
                        if (PilotOnFreq == vfrom) PilotOnFreq = "";
                        _audio?.PilotDone(vfrom, vfreq);
                    }
                    Changed?.Invoke();
                }
                // Audio may come with or without an on/off edge, so it is handled apart from the
                // edge.
                var pilAud = B64(Str(m, "a"));
                if (pilAud != null && !NoDevices) _audio?.Pilot(vfrom, pilAud, vfreq);   // gain + "on frequency" handled in AtcAudio
                break;
            case "atc_freqs":
                var list = new List<AtcFreq>();
                // A missing or non-array list empties the roster.
                if (m.TryGetProperty("list", out var lel) && lel.ValueKind == JsonValueKind.Array)
                    foreach (var e in lel.EnumerateArray())
                        // hf is per entry: the station's HF frequencies, comma-separated
                        list.Add(new AtcFreq(Str(e, "name"), Str(e, "freq"), Str(e, "role"), Bool(e, "real"), Str(e, "why"), Bool(e, "active"), Str(e, "hf")));
                Freqs = list;
                TuneFreq = Str(m, "tune"); TuneName = Str(m, "tune_name"); Phase = Str(m, "phase");
                Changed?.Invoke();
                break;
            case "atc_heard":
                Heard = Str(m, "text"); HeardAt = DateTime.UtcNow;
                if (Num(m, "silent") > 0)
                {
                    AddLine(new AtcLine(DateTime.UtcNow, "You", "(nothing - your microphone sent silence)", "me"));
                    SetNotice("ATC got silence from your microphone. Check which microphone is picked in Settings → Calls, and try \"Test microphone\" there.");
                }
                else AddLine(new AtcLine(DateTime.UtcNow, "You", Heard.Length > 0 ? Heard : "(ATC couldn't make it out)", "me"));
                break;
            case "atc_flag":
                // Num yields 0 when the id is missing or not a number, so such a flag is stored as
                // id 0.
                FlagId = (int)Num(m, "id"); FlagText = Str(m, "text");
                WelneRix.Core.Log.Info($"ATC flagged: {FlagText}");
                Changed?.Invoke();
                break;
            case "atc_dispute_ok":
                SetNotice("SelvoDor has your report - thanks.");
                break;
            case "atc_report_ok":
                SetNotice("SelvoDor has your report - thanks.");
                break;
            case "atc_suggest":
                var sugg = new List<(string, string)>();
                if (m.TryGetProperty("items", out var el) && el.ValueKind == JsonValueKind.Array)
                    foreach (var x in el.EnumerateArray())
                    {
                        // An item lacking either a label or a text is dropped.
                        var lb = Str(x, "label"); var say = Str(x, "say");
                        if (lb.Length > 0 && say.Length > 0) sugg.Add((lb, say));
                    }
                Suggest = sugg; SuggestAt = DateTime.UtcNow; Changed?.Invoke();
                break;
        }
    }

    bool SameCallsign(string? cs)
    {
        // Callsigns are compared in upper case with everything but letters and digits removed, so
        // "ABC 123" matches "abc123". An empty "to" never matches.
        string K(string? x) => Regex.Replace((x ?? "").ToUpperInvariant(), "[^A-Z0-9]", "");
        var us = Session()?.Route?.Callsign ?? "";
        return cs.Length > 0 && K(cs) == K(us);
    }

    // ---- small things --------------------------------------------------------
    // Appended from the timers and CallClient's receive loop and read by the UI:
    // always used under its own lock.
    private readonly List<AtcLine> _lines = new();

    void AddLine(AtcLine l)
    {
        // The transcript holds at most 200 lines, dropping the oldest. The events fire outside the
        // lock.
        lock (_lines) { _lines.Add(l); if (_lines.Count > 200) _lines.RemoveRange(0, _lines.Count - 200); }
        LineHeard?.Invoke(l);
        Changed?.Invoke();
    }
    public event Action<AtcLine>? LineHeard;
    void SetNotice(string n) { Notice = n ?? ""; Changed?.Invoke(); }

    // ---- audio ---------------------------------------------------------------
    void StartAudio()
    {
        StopAudio();
        if (NoDevices) return;
        var a = new AtcAudio();
        a.Captured += f => _cc?.SendAtcAudio(f);
        // A failed start is shown as the notice, and the instance is still kept in _audio.
        try { a.Start(); }
        catch (Exception e) { SetNotice(e.Message); }
        _audio = a;
    }

    void StopAudio()
    {
        // The field is cleared before Dispose, so code that reads _audio afterwards sees null
        // rather than a disposed instance.
        var a = _audio; _audio = null;
        try { a?.Dispose(); } catch { }
    }

    bool _uiTalk;                    // the window's push-to-talk button, alongside keys
    bool _wasOn;
    string? _heardOn;                // the radio last heard on, so a change is flushed (AtcAudio.Flush)
    string _heardOn2 = "";           // COM2's own, same thing again
    readonly object _pttGate = new(); // push-to-talk poll runs from UiTalk and the 50 Hz timer concurrently
    /// <summary>
    /// Unarmed while it holds MaxValue. The first poll that finds the key up sets a time 200 ms
    /// ahead, and only a poll at or past that time ends the transmission. A key pressed again
    /// before then disarms it, so a brief drop in the key state never cuts the transmission.
    /// </summary>
    DateTime _releaseAt = DateTime.MaxValue;   // keeps the key down 200 ms past release (see PollPtt)
    int _sentGen = -1;
    DateTime _fpSentAt = DateTime.MinValue;   // the flight plan is re-sent every minute even without a reconnect

    AtcAudio? _audio;
    Timer? _tick, _ptt;

    async Task Send(object o)
    {
        if (NoDevices) { lock (Sent) Sent.Add(o); return; }
        var cc = _cc;
        if (cc != null) await cc.SendAtc(o);
    }
    CallClient? _cc;

    // ---- JSON helpers --------------------------------------------------------
    static byte[]? B64(string? s) { if (string.IsNullOrEmpty(s)) return null; try { return Convert.FromBase64String(s); } catch { return null; } }
    /// <summary>
    /// Missing keys, wrong JSON types and non-object elements all give 0, false or "" rather than
    /// throwing.
    /// </summary>
    static double Num(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d : 0;
    static bool Bool(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && d != 0));
    static string Str(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
