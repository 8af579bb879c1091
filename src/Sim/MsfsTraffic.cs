using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;
using WelneRix.Core;
using WelneRix.Live;

namespace WelneRix.Sim;

/// <summary>
/// Live traffic shown INSIDE Flight Simulator itself: each nearby aircraft (the live flights,
/// then the parked traffic) is spawned as an AI aircraft at its real position, with its real
/// attitude (pitch/bank/heading), lights, gear, flaps and transponder, and its pose refreshed
/// as it flies. SimConnect AICreateNonATCAircraft: MSFS places the object, and it is frozen
/// so the sim doesn't fly it on its own.
///
/// The aircraft's ground level is read from MSFS itself (STATIC CG TO GROUND + GROUND
/// ALTITUDE) and used for aircraft on the ground, so they sit on their wheels.
/// </summary>
public class MsfsTraffic
{
    public static MsfsTraffic? Current { get; private set; }
    /// <summary>
    /// Only aircraft MSFS has given an object id count; creates still pending are left out.
    /// </summary>
    public int Drawn => _objs.Values.Count(o => o.ObjectId != 0);
    public string Status { get; private set; } = "";

    /// <summary>
    /// Model titles that never make good traffic (complex add-on aircraft not made for
    /// AI use) - checked case-insensitively as substrings so every variant of the same
    /// title is skipped.
    /// </summary>
    private static readonly string[] NeverUse = { "fenix", "pmdg", "inibuilds", "leonardo", "maddog",
        "a32nx", "fbw", "flybywire", "headwind", "aerosoft", "justflight", "just flight", "blacksquare", "fslabs" };

    /// <summary>Used when no installed model matches - stock models every install has.</summary>
    private static readonly string[] FallbackTitles = { "Airbus A320 Neo Asobo", "Airbus A320neo", "Boeing 737 MAX 8", "Asobo A320 Neo" };

    /// <summary>
    /// Request id ranges are kept apart: create ids run from CreateBase up to GroundBase,
    /// ground-level reads use GroundBase up to RemoveBase, and removals use RemoveBase.
    /// </summary>
    private enum Req : uint { Enum = 1, SimState = 2, CreateBase = 10000, GroundBase = 20000000, RemoveBase = 30000000 }

    private class Obj
    {
        public int TrafficId;
        public uint ReqId, ObjectId;
        public string Title = "", Livery = "";
        public DateTime CreatedAt;
        public double? GroundAlt, CgToGround;
        public DateTime NextXpdr;
        // when a parked aircraft's position was last sent
        public DateTime ParkedMovedAt;
        public int LastLights = -1, LastGear = -1, LastFlapsPct = -1;
    }
    private readonly Dictionary<int, Obj> _objs = new();
    private readonly Dictionary<uint, Obj> _byReq = new();
    private readonly Dictionary<uint, Obj> _bySend = new();
    private readonly Dictionary<uint, Def> _setSends = new();
    private readonly HashSet<Def> _disabled = new();      // data sets MSFS refused once - stop trying
    private readonly HashSet<string> _badTitles = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(string title, string livery)> _models = new();
    private uint _nextReq = 10000;
    private DateTime _nextOpen = DateTime.MinValue;
    private bool _modelsDone, _useEx1;
    private SimConnect? _sc;
    private EventWaitHandle? _evt;
    private CancellationTokenSource? _cts;
    private bool _missingDll;
    private bool _quit;

    public static MsfsTraffic Start()
    {
        Current = new MsfsTraffic { _cts = new CancellationTokenSource() };
        var me = Current;
        Supervisor.Run("Live traffic (MSFS)", ct => me.Loop(ct), me._cts.Token, ex =>
        {
            if (MissingFiles(ex))
            {
                me.Status = "Live traffic for MSFS isn't available";
            }
            else
            {
                try { me.Close(); } catch { }
            }
        }, MissingFiles);
        return Current;
    }

    public void Stop() { try { _cts?.Cancel(); } catch { } }

    private static bool MissingFiles(Exception ex) => ex is DllNotFoundException or BadImageFormatException
        or System.IO.FileNotFoundException or TypeLoadException;

    private static bool Wanted => (SimManager.Current?.Connected ?? false) && SimManager.Current!.SimKey == "msfs"
        && ((LiveClient.EffectiveMode != "off" && LiveClient.Current != null) || ParkedTraffic.Wanted);

    private void Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // _missingDll is never cleared, so once the SimConnect files are missing this loop
                // only sleeps until cancelled.
                if (!Wanted || _missingDll) { Close(); Thread.Sleep(2000); continue; }
                if (_sc == null)
                {
                    if (DateTime.UtcNow < _nextOpen) { Thread.Sleep(500); continue; }
                    // The retry time is set before Open, so a failed connect waits 10 s before the
                    // next attempt.
                    _nextOpen = DateTime.UtcNow.AddSeconds(10);
                    if (!Open()) continue;
                }
                // Waits only for what is left of a ~33 ms frame, e.g. 10 ms after the last render
                // it waits 23 ms and never less than 1, so messages are pumped between renders
                // without busy-spinning.
                int wait = Math.Max(1, 33 - (int)(DateTime.UtcNow - _lastRender).TotalMilliseconds);
                // ReceiveMessage runs the On* handlers on this loop thread, so the dictionaries
                // shared with Render are only touched from one thread.
                if (_evt!.WaitOne(wait)) _sc?.ReceiveMessage();
                if (_sc != null && (DateTime.UtcNow - _lastRender).TotalMilliseconds >= 30)
                {
                    _lastRender = DateTime.UtcNow;
                    Render();
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException
                or System.IO.FileNotFoundException or TypeLoadException)
            {
                _missingDll = true;
                Status = "SimConnect isn't installed with this copy of SelvoDor ACARS";
                Log.Warn("Live traffic in MSFS unavailable - SimConnect files missing", ex);
            }
            catch (COMException ex) { Log.Info("SimConnect (traffic) closed: " + ex.Message); Close(); }
            catch (Exception ex) { Log.Warn("Live traffic (MSFS) error", ex); Close(); Thread.Sleep(1000); }
        }
        Close();
    }

    // ---------- connection ----------

    private bool _inFlight = true;       // assume yes until MSFS says otherwise
    private bool _stateKnown;           // have we heard the sim state yet
    private DateTime _lastRender = DateTime.MinValue;
    private int _loggedExceptions;
    private DateTime _exceptionLogWindow = DateTime.MinValue;
    private DateTime _modelsAskedAt = DateTime.MinValue;

    private bool Open()
    {
        try
        {
            if (_evt == null) _evt = new EventWaitHandle(false, EventResetMode.AutoReset);
            _sc = new SimConnect("SelvoDor ACARS traffic", IntPtr.Zero, 0, _evt, 0);
        }
        catch (COMException) { _sc = null; return false; }

        _sc.OnRecvOpen += (s, d) => Log.Info($"SimConnect (traffic) open: {d.szApplicationName} {d.dwApplicationVersionMajor}.{d.dwApplicationVersionMinor}");
        _sc.OnRecvQuit += (s, d) => { Log.Info("MSFS closed (traffic)"); _quit = true; };
        _sc.OnRecvException += OnException;
        _sc.OnRecvAssignedObjectId += OnAssigned;
        _sc.OnRecvSimobjectData += OnData;
        _sc.OnRecvEnumerateSimobjectAndLiveryList += OnModels;

        // The order of AddToDataDefinition calls must match the field order of the struct
        // registered after them, because the data is marshalled sequentially with no padding.
        _sc.AddToDataDefinition(Def.Pos, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        _sc.AddToDataDefinition(Def.Pos, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        _sc.AddToDataDefinition(Def.Pos, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        _sc.AddToDataDefinition(Def.Pos, "PLANE PITCH DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        _sc.AddToDataDefinition(Def.Pos, "PLANE BANK DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        _sc.AddToDataDefinition(Def.Pos, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        _sc.RegisterDataDefineStruct<PosData>(Def.Pos);
        _sc.AddToDataDefinition(Def.Ground, "GROUND ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        _sc.AddToDataDefinition(Def.Ground, "STATIC CG TO GROUND", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        _sc.RegisterDataDefineStruct<GroundData>(Def.Ground);
        // This order must match both LightsData's fields and the bits read in Move: Nav 1, Beacon
        // 2, Strobe 4, Landing 8, Taxi 16.
        foreach (var light in new[] { "LIGHT NAV", "LIGHT BEACON", "LIGHT STROBE", "LIGHT LANDING", "LIGHT TAXI" })
            _sc.AddToDataDefinition(Def.Lights, light, "Bool", SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
        _sc.RegisterDataDefineStruct<LightsData>(Def.Lights);
        _sc.AddToDataDefinition(Def.Gear, "GEAR HANDLE POSITION", "Bool", SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
        _sc.RegisterDataDefineStruct<GearData>(Def.Gear);
        _sc.AddToDataDefinition(Def.Flaps, "TRAILING EDGE FLAPS LEFT PERCENT", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        _sc.AddToDataDefinition(Def.Flaps, "TRAILING EDGE FLAPS RIGHT PERCENT", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        _sc.RegisterDataDefineStruct<FlapsData>(Def.Flaps);
        _sc.AddToDataDefinition(Def.Xpdr, "TRANSPONDER STATE:1", "Enum", SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
        _sc.AddToDataDefinition(Def.Xpdr, "TRANSPONDER CODE:1", "BCO16", SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
        _sc.RegisterDataDefineStruct<XpdrData>(Def.Xpdr);

        // events that hold each AI aircraft where we put it (position, altitude and attitude
        // are set by us every frame) and that control its engines
        _sc.MapClientEventToSimEvent(Ev.FreezeLatLon, "FREEZE_LATITUDE_LONGITUDE_SET");
        _sc.MapClientEventToSimEvent(Ev.FreezeAlt, "FREEZE_ALTITUDE_SET");
        _sc.MapClientEventToSimEvent(Ev.FreezeAtt, "FREEZE_ATTITUDE_SET");
        _sc.MapClientEventToSimEvent(Ev.EngineAutoStart, "ENGINE_AUTO_START");
        _sc.OnRecvEvent += OnSimEvent;
        _sc.SubscribeToSystemEvent(Ev.SimStart, "SimStart");
        _sc.SubscribeToSystemEvent(Ev.SimStop, "SimStop");
        // Each new connection starts out assuming the menus until a state reply or sim event says
        // otherwise.
        _inFlight = false;          // until MSFS says a world is loaded
        _stateKnown = false;
        _sc.OnRecvSystemState += (_, st) =>
        {
            if (st.dwRequestID != (uint)Req.SimState) return;
            _stateKnown = true;
            _inFlight = st.dwInteger == 1;
            Log.Info("Live traffic: MSFS is " + (_inFlight ? "in a flight" : "in the menus"));
        };
        _sc.RequestSystemState(Req.SimState, "Sim");

        // installed models and liveries - aircraft are picked from these
        _models.Clear();
        _modelsDone = false;
        _useEx1 = false;
        // If the list can't be asked for, the models are marked done so Render doesn't wait the 6
        // s for them.
        try { _sc.EnumerateSimObjectsAndLiveries(Req.Enum, SIMCONNECT_SIMOBJECT_TYPE.AIRCRAFT); }
        catch (Exception ex) { Log.Info("Installed-aircraft list not available (" + ex.Message + ") - using default models"); _modelsDone = true; }
        _modelsAskedAt = DateTime.UtcNow;

        _quit = false;
        Status = "Connected to MSFS";
        Log.Info("Live traffic: SimConnect connected");
        return true;
    }

    private void Close()
    {
        if (_sc != null)
        {
            try
            {
                // Spawned aircraft are removed before disposing so they don't stay behind in the
                // sim.
                foreach (var o in _objs.Values.Where(o => o.ObjectId != 0))
                    _sc.AIRemoveObject(o.ObjectId, Req.RemoveBase);
            }
            catch { }
            try { _sc.Dispose(); } catch { }
            Log.Info("Live traffic: SimConnect closed");
        }
        _sc = null;
        // Object ids and packet ids only mean something on one connection, so every map tied to
        // them is cleared; _badTitles is kept across reconnects.
        _objs.Clear(); _byReq.Clear(); _bySend.Clear(); _setSends.Clear(); _disabled.Clear(); _posSends.Clear();
        if (!_missingDll) Status = "";
    }

    // ---------- drawing ----------

    private readonly Dictionary<uint, Obj> _posSends = new();

    private void Render()
    {
        if (_quit) { Close(); return; }
        // Falls back to assuming a flight 5 s after connecting if no state reply or sim event has
        // come.
        if (!_inFlight && !_stateKnown && (DateTime.UtcNow - _modelsAskedAt).TotalSeconds > 5)
        {
            // MSFS didn't say either way - assume a flight rather than drawing nothing
            _stateKnown = true; _inFlight = true;
        }
        if (!_inFlight) { Status = "Waiting for a flight in MSFS"; return; }
        // Creation waits up to 6 s for the installed-model list, then goes ahead with whatever has
        // arrived.
        if (!_modelsDone && (DateTime.UtcNow - _modelsAskedAt).TotalSeconds < 6) return;
        _modelsDone = true;
        var now = DateTime.UtcNow;
        var snap = (LiveClient.EffectiveMode != "off" ? LiveClient.Current?.Store.Snapshot(now) : null)
                   ?? new List<(TrafficSample S, TrafficPose P)>();
        // the parked traffic is added after the live flights
        snap.AddRange(ParkedTraffic.Current?.Snapshot(now, snap) ?? new List<(TrafficSample, TrafficPose)>());
        var ids = new HashSet<int>(snap.Select(x => x.Item1.Id));

        // ToList is needed because Remove changes _objs while it is being walked.
        foreach (var o in _objs.Values.Where(o => !ids.Contains(o.TrafficId)).ToList()) Remove(o);
        int createdThisFrame = 0;
        foreach (var (s, p) in snap)
        {
            if (!_objs.TryGetValue(s.Id, out var o))
            {
                // a few new ones a frame - a busy sky all at once is a hitch
                if (createdThisFrame < 2) { Create(s, p); createdThisFrame++; }
                continue;
            }
            if (o.ObjectId == 0)
            {
                // A create still unanswered after 15 s counts as a refused model. The next frame
                // creates it again with another title, and a late object id is removed in
                // OnAssigned because its request id is gone.
                if ((now - o.CreatedAt).TotalSeconds > 15) { _badTitles.Add(o.Title); Forget(o); }
                continue;
            }
            Move(o, s, p);
        }
        Status = $"Drawing {Drawn} aircraft";
    }

    private void Create(TrafficSample s, TrafficPose p)
    {
        var (title, livery) = PickModel(s.Type, s.Callsign);
        // A null title means every fallback was refused too; the aircraft is skipped and tried
        // again next frame.
        if (title == null) return;              // no usable model installed
        // request ids count up and wrap before the range used for ground-level requests
        uint id = _nextReq++;
        if (_nextReq >= (uint)Req.GroundBase) _nextReq = 10000;
        var o = new Obj { TrafficId = s.Id, ReqId = id, Title = title, Livery = livery, CreatedAt = DateTime.UtcNow };
        // PITCH/BANK: MSFS's signs are the mirror of the traffic data's - nose up reads
        // nose down otherwise.
        var d = new SIMCONNECT_DATA_INITPOSITION
        {
            Latitude = p.Lat, Longitude = p.Lon, Altitude = p.AltFt,
            Pitch = -p.Pitch, Bank = -p.Bank, Heading = p.Hdg,
            OnGround = s.OnGround ? (uint)1 : 0,
            Airspeed = (uint)Math.Max(0, Math.Round(s.GsKt))
        };
        // A blank callsign gets the fixed ATC id "SIMU".
        var atc = string.IsNullOrWhiteSpace(s.Callsign) ? "SIMU" : s.Callsign;
        // The livery-aware call is used only when the enumeration reported liveries.
        if (_useEx1 && !string.IsNullOrEmpty(livery))
            _sc!.AICreateNonATCAircraft_EX1(title, livery, atc, d, (Req)id);
        else
            _sc!.AICreateNonATCAircraft(title, atc, d, (Req)id);
        // The packet id lets OnException tie a refused create back to this aircraft.
        uint send = _sc.GetLastSentPacketID();
        _objs[s.Id] = o; _byReq[id] = o; _bySend[send] = o;
        // When the map reaches its cap it is cleared outright, so a refusal for a create sent
        // before the clear is no longer matched.
        if (_bySend.Count > 500) _bySend.Clear();
        // ground level comes back in OnData and positions are refreshed from the next frame
    }

    private void Move(Obj o, TrafficSample s, TrafficPose p)
    {
        // Parked aircraft whose ground level is known are re-sent at most every 5 s; until the
        // ground level arrives they are sent every frame.
        if (s.Parked && o.GroundAlt.HasValue && (DateTime.UtcNow - o.ParkedMovedAt).TotalSeconds < 5) return;
        if (s.Parked && o.GroundAlt.HasValue) o.ParkedMovedAt = DateTime.UtcNow;
        double alt = p.AltFt;
        if (o.GroundAlt is double ground)
        {
            var cg = o.CgToGround ?? 0;
            var onWheelsAlt = ground + cg;
            if (s.OnGround) alt = onWheelsAlt;
            else if (s.AglFt < 500)
            {
                // low over the ground the height above it is put onto the wheels' level,
                // blended off toward the reported altitude up to 500 ft AGL
                double alg = onWheelsAlt + Math.Max(0, s.AglFt + (p.AltFt - s.AltFt));
                double blend = Math.Clamp(s.AglFt / 500, 0, 1);
                alt = Math.Max(onWheelsAlt, alg * (1 - blend) + p.AltFt * blend);
            }
            else if (alt < onWheelsAlt) alt = onWheelsAlt;
        }
        // Pitch and bank are negated here for the same reason as at creation.
        _sc!.SetDataOnSimObject(Def.Pos, o.ObjectId, SIMCONNECT_DATA_SET_FLAG.DEFAULT,
            new PosData { Lat = p.Lat, Lon = p.Lon, Alt = alt, Pitch = -p.Pitch, Bank = -p.Bank, Hdg = p.Hdg });
        // Same clearing cap as _bySend: an old refused position send may go unmatched.
        if (_posSends.Count > 4000) _posSends.Clear();
        _posSends[_sc.GetLastSentPacketID()] = o;

        if (s.Lights != o.LastLights && !_disabled.Contains(Def.Lights))
        {
            o.LastLights = s.Lights;
            SetOptional(Def.Lights, o.ObjectId, new LightsData
            {
                Nav = (s.Lights & 1) != 0 ? 1 : 0, Beacon = (s.Lights & 2) != 0 ? 1 : 0,
                Strobe = (s.Lights & 4) != 0 ? 1 : 0, Landing = (s.Lights & 8) != 0 ? 1 : 0,
                Taxi = (s.Lights & 16) != 0 ? 1 : 0
            });
        }
        // Gear counts as down from half extension upward.
        int gear = s.Gear >= 0.5 ? 1 : 0;
        if (gear != o.LastGear && !_disabled.Contains(Def.Gear))
        {
            o.LastGear = gear;
            SetOptional(Def.Gear, o.ObjectId, new GearData { Down = gear });
        }
        // flaps in 5 % steps - only a change of step gets sent
        int flapsPct = (int)Math.Round(Math.Clamp(s.Flaps, 0, 1) * 20) * 5;
        // transponder state and code, sent again every 30 s
        if (DateTime.UtcNow >= o.NextXpdr && !_disabled.Contains(Def.Xpdr))
        {
            o.NextXpdr = DateTime.UtcNow.AddSeconds(30);
            SetOptional(Def.Xpdr, o.ObjectId, new XpdrData { State = 4, Code = 8192 });
        }
        if (flapsPct != o.LastFlapsPct && !_disabled.Contains(Def.Flaps))
        {
            o.LastFlapsPct = flapsPct;
            // The unit is "percent over 100", so 35 % is sent as 0.35.
            SetOptional(Def.Flaps, o.ObjectId, new FlapsData { Left = flapsPct / 100.0, Right = flapsPct / 100.0 });
        }
    }

    // A refused optional data set (a control MSFS won't take for an AI aircraft) isn't
    // fatal - it's remembered per kind of set and never sent again.
    private void SetOptional(Def def, uint obj, object data)
    {
        _sc!.SetDataOnSimObject(def, obj, SIMCONNECT_DATA_SET_FLAG.DEFAULT, data);
        if (_setSends.Count > 2000) _setSends.Clear();
        uint send = _sc.GetLastSentPacketID();
        _setSends[send] = def;
    }

    private void Remove(Obj o)
    {
        if (o.ObjectId != 0) { try { _sc!.AIRemoveObject(o.ObjectId, Req.RemoveBase); } catch { } }
        Forget(o);
    }
    /// <summary>
    /// Only the bookkeeping is dropped; Remove is the path that also asks MSFS to delete the
    /// object.
    /// </summary>
    private void Forget(Obj o) { _objs.Remove(o.TrafficId); _byReq.Remove(o.ReqId); }

    // ---------- MSFS callbacks ----------

    private void OnAssigned(SimConnect sender, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID d)
    {
        // Unknown request ids belong to creates already forgotten after a timeout, a refusal or a
        // removal.
        if (!_byReq.TryGetValue(d.dwRequestID, out var o))
        {
            // an object we've already given up on - must not keep it alive
            try { sender.AIRemoveObject(d.dwObjectID, Req.RemoveBase); } catch { }
            return;
        }
        o.ObjectId = d.dwObjectID;
        // the sim must never move an aircraft we're drawing ourselves. Then find out where
        // its wheels are - see the class comment.
        sender.TransmitClientEvent(o.ObjectId, Ev.FreezeLatLon, 1, Grp.Highest, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        sender.TransmitClientEvent(o.ObjectId, Ev.FreezeAlt, 1, Grp.Highest, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        sender.TransmitClientEvent(o.ObjectId, Ev.FreezeAtt, 1, Grp.Highest, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        sender.TransmitClientEvent(o.ObjectId, Ev.EngineAutoStart, 0, Grp.Highest, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        // The ground request id is 20,000,000 plus the object id modulo 1,000,000, e.g. object
        // 1234567 gives 20,234,567, which stays inside the range OnData accepts; OnData then
        // matches by object id, not by request id.
        sender.RequestDataOnSimObject((Req)(20_000_000 + o.ObjectId % 1_000_000), Def.Ground, o.ObjectId,
            SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
    }

    private void OnData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA d)
    {
        // Only ground-level replies are handled; the ids from 20,000,000 up to 30,000,000 are kept
        // apart from the create and remove ids.
        if (d.dwRequestID < 20_000_000 || d.dwRequestID >= 30_000_000) return;
        var o = _objs.Values.FirstOrDefault(x => x.ObjectId == d.dwObjectID);
        if (o == null || d.dwData == null || d.dwData.Length == 0) return;
        // Only the Ground definition is requested under this id range, so the payload is
        // GroundData.
        var g = (GroundData)d.dwData[0];
        o.GroundAlt = g.GroundAlt;
        o.CgToGround = g.CgToGround;
    }

    private void OnException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION d)
    {
        // The refused title is blacklisted and the entry forgotten, so the next frame picks
        // another model for this aircraft.
        if (_bySend.TryGetValue(d.dwSendID, out var o))
        {
            Log.Warn($"Live traffic: MSFS couldn't create \"{o.Title}\" ({(SIMCONNECT_EXCEPTION)d.dwException}) - trying another model");
            _badTitles.Add(o.Title);
            Forget(o); _bySend.Remove(d.dwSendID);
            return;
        }
        // a position update MSFS refused - the aircraft is forgotten and created again
        if (_posSends.TryGetValue(d.dwSendID, out var po))
        {
            _posSends.Remove(d.dwSendID);
            // only if it's still the object held for that aircraft
            if (_objs.TryGetValue(po.TrafficId, out var held) && held == po) Forget(po);
            return;
        }
        // a refused optional control set is remembered and skipped from now on (quiet -
        // these can come back many times)
        if (_setSends.TryGetValue(d.dwSendID, out var def))
        {
            _setSends.Remove(d.dwSendID);
            // UNRECOGNIZED_ID isn't counted as the set kind being refused, so it never disables
            // that kind.
            if (d.dwException == (uint)SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID) return;
            if (_disabled.Add(def)) Log.Info($"Live traffic: MSFS won't let AI aircraft have their {def} set - skipping that");
            return;
        }
        // At most 5 unmatched exceptions are logged per one-minute window.
        if (DateTime.UtcNow > _exceptionLogWindow) { _exceptionLogWindow = DateTime.UtcNow.AddMinutes(1); _loggedExceptions = 0; }
        if (++_loggedExceptions <= 5)
            Log.Info($"SimConnect (traffic) exception {(SIMCONNECT_EXCEPTION)d.dwException} on packet {d.dwSendID}");
    }

    private void OnSimEvent(SimConnect sender, SIMCONNECT_RECV_EVENT d)
    {
        _stateKnown = true;     // the event tells us the state too
        if (d.uEventID == (uint)Ev.SimStop && _inFlight)      // left the flight
        {
            _inFlight = false;
            _objs.Clear(); _byReq.Clear(); _bySend.Clear(); _posSends.Clear();
            Log.Info("Live traffic: flight ended in MSFS - traffic paused");
        }
        else if (d.uEventID == (uint)Ev.SimStart && !_inFlight)
        {
            _inFlight = true;
            Log.Info("Live traffic: flight started in MSFS - drawing traffic");
        }
    }

    private void OnModels(SimConnect sender, SIMCONNECT_RECV_ENUMERATE_SIMOBJECT_AND_LIVERY_LIST d)
    {
        if (d.rgData != null)
            foreach (var item in d.rgData)
                if (item is SIMCONNECT_ENUMERATE_SIMOBJECT_LIVERY e && !string.IsNullOrWhiteSpace(e.AircraftTitle))
                    _models.Add((e.AircraftTitle, e.LiveryName ?? ""));
        // Entries arrive in pages; the last page completes the list.
        if (d.dwEntryNumber + 1 >= d.dwOutOf)
        {
            _modelsDone = true;
            _useEx1 = _models.Any(m => !string.IsNullOrEmpty(m.livery));
            Log.Info($"Live traffic: {_models.Count} installed aircraft/liveries found " +
                     $"({_models.Count(m => m.title.Contains("FSLTL", StringComparison.OrdinalIgnoreCase))} FSLTL)");
        }
    }

    // ---------- model matching ----------

    /// <summary>
    /// Picks an installed model that looks right for the aircraft we're drawing - never one
    /// of the add-on aircraft in NeverUse and never a title MSFS has refused. FSLTL models
    /// are preferred, then Asobo's own, then any match; the same callsign always gets the
    /// same pick.
    /// </summary>
    private (string?, string?) PickModel(string type, string callsign)
    {
        var pool = _models.Where(m => !_badTitles.Contains(m.title)
            && !NeverUse.Any(n => m.title.Contains(n, StringComparison.OrdinalIgnoreCase))).ToList();
        // Keywords are tried in order, and the first one with any match decides the pick.
        foreach (var key in ModelMatch.Keywords(type))
        {
            var exact = pool.Where(m => ModelMatch.TitleMatches(m.title, key)).ToList();
            if (exact.Count == 0) continue;
            var fslTL = exact.Where(m => m.title.Contains("FSLTL", StringComparison.OrdinalIgnoreCase)).ToList();
            if (fslTL.Count == 0) fslTL = exact.Where(m => m.title.Contains("Asobo", StringComparison.OrdinalIgnoreCase)).ToList();
            if (fslTL.Count == 0) fslTL = exact;
            // The same callsign and type give the same index as long as the candidate list doesn't
            // change.
            int h = StableHash(callsign + type);
            // The hash is cast to uint so a negative value still gives a valid index.
            return fslTL[(int)((uint)h % (uint)fslTL.Count)];
        }
        // nothing matched - a stock model MSFS hasn't refused
        var any = FallbackTitles.FirstOrDefault(t => !_badTitles.Contains(t));
        return (any, null);
    }

    private static int StableHash(string s)
    {
        // Overflow wraps on purpose. Example: "AB" gives 23 × 31 + 65 = 778, then 778 × 31 + 66 =
        // 24184.
        unchecked { int h = 23; foreach (char c in s ?? "") h = h * 31 + c; return h; }
    }

    /// <summary>
    /// These values are both SimConnect definition ids and the kinds recorded in _disabled.
    /// </summary>
    private enum Def : uint { Pos = 1, Ground = 2, Lights = 3, Gear = 4, Flaps = 5, Xpdr = 6 }

    private enum Ev : uint { FreezeLatLon = 1, FreezeAlt = 2, FreezeAtt = 3, EngineAutoStart = 4, SimStart = 10, SimStop = 11 }

    private enum Grp : uint { Highest = 1 }

    /// <summary>
    /// Sequential layout with Pack = 1 so the bytes line up with the data definition entries, in
    /// the same order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct PosData
    {
        public double Lat, Lon, Alt, Pitch, Bank, Hdg;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct GroundData
    {
        public double GroundAlt, CgToGround;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct LightsData
    {
        public int Nav, Beacon, Strobe, Landing, Taxi;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct GearData
    {
        public int Down;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct FlapsData
    {
        public double Left, Right;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct XpdrData
    {
        public int State, Code;
    }
}
