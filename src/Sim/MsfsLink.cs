using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;
using WelneRix.Core;
namespace WelneRix.Sim;

/// <summary>
/// The MSFS side over SimConnect: GSX (Ground Service X) state and boarding
/// control, the COM radios, pushback control and airport approach lookups.
///
/// One worker thread owns the connection for its entire life: open, receive,
/// data requests, commands, close. Fields read from other threads are
/// snapshots; everything that writes goes through the worker's command queue.
/// </summary>
public sealed class MsfsLink
{
    /// <summary>
    /// Written only on the worker, in OnData and Close. Volatile so the Push getter and queued
    /// commands see the latest reference.
    /// </summary>
    volatile GsxState _gsx;
    volatile PushState _push;
    // Approach lookups: one OPEN AIRPORT / APPROACH query per airport.
    readonly System.Collections.Generic.Dictionary<uint, (string icao,
        System.Collections.Generic.Dictionary<string, string> kinds,
        System.Collections.Generic.Dictionary<string, int> faf)> _appReq = new();
    uint _appNext = 100;
    System.DateTime _nextOpen = System.DateTime.MinValue;   // backoff while no sim
    readonly System.Collections.Generic.HashSet<Def> _refused = new();
    // Commands run ON the worker thread between receive waits.
    readonly object _cmd = new();
    readonly System.Collections.Generic.Queue<System.Action<SimConnect>> _todo = new();

    public MsfsLink()
    {
    }

    // MSFS closed under us: flag it so the loop closes the connection.
    void OnQuit(SimConnect s, SIMCONNECT_RECV d)
    {
        Log.Info("MSFS closed (link)");
        _quit = true;
    }
    public static MsfsLink Current { get; private set; }
    /// <summary>
    /// Returns null once the last sample is 3 s old or more, so callers never steer from stale
    /// data. Samples come every 7th visual frame (interval 6).
    /// </summary>
    public PushState Push => _push is { } s && (System.DateTime.UtcNow - s.At).TotalSeconds < 3 ? s : null;

    public bool Connected => _sc != null;

    public static MsfsLink Start()
    {
        Current = new MsfsLink { _cts = new() };
        var me = Current;
        // Route the passenger count and boarding requests into GSX's own commands.
        SimExtras.SetGsxPassengers = pax => me.SetGsxPassengers(pax);
        SimExtras.RequestGsxBoarding = () => me.RequestGsxBoarding();
        // If the supervised loop dies, the connection is closed, and a missing-file error marks
        // the DLL as missing so the loop stays idle.
        Supervisor.Run("MSFS link", ct => me.Loop(ct), me._cts.Token,
            ex => { try { me.Close(); } catch { } if (MissingFiles(ex)) me._missingDll = true; },
            MissingFiles);
        return Current;
    }

    /// <summary>Stop the worker and close the connection.</summary>
    public void Stop()
    {
        // Cancels only. The loop then exits and closes the connection itself.
        try { _cts?.Cancel(); } catch { }
    }

    // A missing or mismatched DLL won't fix itself; note it once rather than
    // retrying forever.
    static bool MissingFiles(System.Exception ex) =>
        ex is System.DllNotFoundException or System.BadImageFormatException
        or System.IO.FileNotFoundException or System.TypeLoadException;
    System.Threading.CancellationTokenSource _cts;
    bool _missingDll;

    /// <summary>True while the link should be connected: a sim is connected
    /// and it is MSFS.</summary>
    static bool Wanted => (SimManager.Current?.Connected ?? false) && SimManager.Current.SimKey == "msfs";

    void Do(System.Action<SimConnect> a)
    {
        // Do is called from any thread; the queue is only drained on the worker.
        lock (_cmd) _todo.Enqueue(a);
    }

    /// <summary>Set GSX's own passenger count.</summary>
    public void SetGsxPassengers(int pax)
    {
        // Zero or negative counts are ignored.
        if (pax <= 0) return;
        Do(sc =>
        {
            var g = _gsx;
            // Don't re-seed a headcount once boarding has started — that would
            // fight GSX mid-operation.
            if (g is { Boarding: >= 4 }) return;
            sc.SetDataOnSimObject(Def.GsxPax, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_DATA_SET_FLAG.DEFAULT, (double)pax);
            Log.Info($"GSX: passenger count set to {pax}");
        });
    }

    /// <summary>Open GSX's menu and pick "Request Boarding" — generic MSFS
    /// SimConnect, works for any aircraft GSX serves.</summary>
    public void RequestGsxBoarding()
    {
        Do(sc =>
        {
            var g = _gsx;
            if (g is { Boarding: >= 4 }) return;  // already boarding/boarded
            // Step 1: open the menu; Step 2: choose "Request boarding" (id 3).
            sc.SetDataOnSimObject(Def.GsxMenuOpen, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_DATA_SET_FLAG.DEFAULT, 1d);
            Log.Info("GSX: menu opened for boarding");
        });
        // GSX needs a moment between menu-open and the choice, so the choice
        // goes as a second deferred command rather than back-to-back queue
        // entries.
        System.Threading.Tasks.Task.Delay(1500).ContinueWith(_ =>
            Do(sc =>
            {
                var g = _gsx;
                // Checked again because boarding can have started during the 1.5 s wait.
                if (g is { Boarding: >= 4 }) return;  // boarding already under way
                sc.SetDataOnSimObject(Def.GsxMenuChoice, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    SIMCONNECT_DATA_SET_FLAG.DEFAULT, 3d);
                Log.Info("GSX: boarding requested");
            }));
    }

    //--- Pushback control -----------------------------------------------------
    /// <summary>Attach the tug and start pushing — MSFS's own pushback.</summary>
    public void PushStart() => Do(sc =>
    {
        var p = _push;
        // State 3 means not pushing. A null snapshot, meaning no data yet or data older than the
        // last close, lets the event through.
        if (p is { State: not 3 }) return;   // already pushing
        sc.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, Ev.TogglePushback,
            0, Grp.Highest, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        Log.Info("Pushback: tug attached, pushing");
    });

    /// <summary>Steer the pushed/towed aircraft onto this true heading.</summary>
    public void PushSteer(double tugHdgTrue) => Do(sc =>
    {
        // Client-event params are UINT32 scaled 0–4294967295 over a full circle.
        uint p = (uint)System.Math.Round((tugHdgTrue % 360 + 360) % 360 / 360 * 4294967295.0);
        sc.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, Ev.TugHeading,
            p, Grp.Highest, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
    });

    /// <summary>Disconnect the tug and stop.</summary>
    public void PushStop() => Do(sc =>
    {
        var p = _push;
        if (p is { State: 3 }) return;   // not pushing — TOGGLE_PUSHBACK would attach
        sc.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, Ev.TogglePushback,
            0, Grp.Highest, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        Log.Info("Pushback: tug disconnected");
    });

    /// <summary>
    /// Ask the sim for an airport's approaches and their runways: OPEN AIRPORT /
    /// close, then for each approach OPEN APPROACH / close. Results land in
    /// SimApproaches via the OnFacility* handlers.
    /// </summary>
    public void RequestApproaches(string icao) => Do(sc =>
    {
        // Ids start at 100, clear of the Req data-request ids 1–3. _appReq is only touched on the
        // worker thread, by this command and by the handlers fired from ReceiveMessage, so it
        // needs no lock.
        uint req = _appNext++;
        _appReq[req] = (icao, new(), new());
        sc.RequestFacilityData(Def.Apps, (Req)req, icao, "");
    });

    /// <summary>MSFS approach type -> our airport.json kind.</summary>
    static string MsfsKind(int t) => t switch
    {
        4 => "ILS",
        5 or 6 or 7 or 11 => "LOC",
        1 or 10 => "RNAV",
        2 or 8 => "VOR",
        3 or 9 => "NDB",
        _ => null,
    };

    static string RunwayName(int num, int des)
    {
        // Only runways 1–36 are named. For example, 9 with designator 1 gives "09L", and 0 or 37
        // gives null.
        if (num <= 0 || num > 36) return null;
        string dir = des switch { 1 => "L", 2 => "R", 3 => "C", _ => "" };
        return num.ToString("00") + dir;
    }

    void OnFacility(SimConnect s, SIMCONNECT_RECV_FACILITY_DATA d)
    {
        if (!_appReq.TryGetValue(d.UserRequestId, out var r)) return;
        // Only APPROACH datasets carry runway, type and FAF. Empty payloads are ignored.
        if (d.Type != (uint)SIMCONNECT_FACILITY_DATA_TYPE.APPROACH || d.Data == null || d.Data.Length == 0) return;
        if (d.Data[0] is not ApproachFac a) return;
        string rwy = RunwayName(a.RunwayNumber, a.RunwayDesignator);
        string kind = MsfsKind(a.Type);
        SimApproaches.AddTo(r.kinds, rwy, kind);
        // Metres to feet, rounded to the nearest hundred. For example, 600 m is 1968.5 ft, which
        // becomes 19.685 hundreds, rounds to 20 and gives 2000 ft.
        int faf = (int)System.Math.Round(a.FafAltitudeM * 3.28084 / 100) * 100;   // m -> ft, hundreds
        // FAF altitudes of 300 ft or less, or 20000 ft or more, are dropped. Kept values are keyed
        // "runway|kind" so OnFacilityEnd can match them to the kind chosen for each runway.
        if (rwy != null && kind != null && faf > 300 && faf < 20000) r.faf[rwy + "|" + kind] = faf;
    }

    void OnFacilityEnd(SimConnect s, SIMCONNECT_RECV_FACILITY_DATA_END d)
    {
        // Remove ends the request, so any later data carrying this id fails the lookup in
        // OnFacility and is ignored.
        if (!_appReq.Remove(d.RequestId, out var r)) return;
        var faf = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object>>();
        // A runway gets a FAF only if one was recorded for the same runway and the kind now stored
        // for it in r.kinds. Runways with no matching entry are passed on without "faf".
        foreach (var k in r.kinds)
            if (r.faf.TryGetValue(k.Key + "|" + k.Value, out int f))
                faf[k.Key] = new System.Collections.Generic.Dictionary<string, object> { ["faf"] = f };
        SimApproaches.Set(r.icao, r.kinds, faf);
    }

    void Loop(System.Threading.CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (!Wanted || _missingDll)
                {
                    // Sim gone (or never used): close, then wait for the next one.
                    Close();
                    Thread.Sleep(2000);
                    continue;
                }
                if (_sc == null)
                {
                    // Reconnect backoff: poll every 500 ms until the deadline.
                    if (System.DateTime.UtcNow < _nextOpen) { Thread.Sleep(500); continue; }
                    // The deadline is set before Open, so a failed open also waits 10 s before the
                    // next try.
                    _nextOpen = System.DateTime.UtcNow.AddSeconds(10);
                    if (!Open()) continue;
                }
                // Let any message in flight land.
                if (_evt.WaitOne(100))
                    _sc?.ReceiveMessage();
                // _quit is set by OnQuit from inside ReceiveMessage above.
                if (_quit) { Close(); continue; }
                // Drain queued commands on this thread.
                while (true)
                {
                    System.Action<SimConnect> cmd;
                    lock (_cmd)
                    {
                        if (_todo.Count == 0) break;
                        cmd = _todo.Dequeue();
                    }
                    // A failing command is logged and skipped. The rest of the queue still runs on
                    // the same connection.
                    try { if (_sc != null) cmd(_sc); }
                    catch (COMException e)
                    {
                        Log.Info($"MSFS link: a command failed ({e.Message})");
                    }
                }
            }
            catch (System.Exception e) when (MissingFiles(e))
            {
                // _missingDll is never cleared, so from here on the loop only closes and sleeps.
                _missingDll = true;
                Log.Warn("MSFS link unavailable - SimConnect files missing", e);
            }
            catch (COMException e)
            {
                Log.Info($"MSFS link closed: {e.Message}");
                Close();
            }
            catch (System.Exception e)
            {
                Log.Warn("MSFS link error", e);
                Close();
                Thread.Sleep(1000);
            }
        }
        // Runs on cancellation, so Stop always ends with the connection disposed.
        Close();
    }

    bool Open()
    {
        try
        {
            // One wait handle is reused across reconnects.
            _evt ??= new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset);
            _sc = new SimConnect("SelvoDor ACARS link", System.IntPtr.Zero, 0, _evt, 0);
        }
        catch (COMException)
        {
            _sc = null;
            return false;
        }
        _sc.OnRecvQuit += OnQuit;
        _sc.OnRecvException += (s, d) =>
            Log.Info($"MSFS link: SimConnect exception {(SIMCONNECT_EXCEPTION)d.dwException}" +
                     $" (packet {d.dwSendID})");
        _sc.OnRecvSimobjectData += OnData;
        // GSX's own L:vars, read every second.
        foreach (var v in new[] { "FSDT_GSX_COUATL_STARTED", "FSDT_GSX_BOARDING_STATE",
                                  "FSDT_GSX_DEBOARDING_STATE", "FSDT_GSX_NUMPASSENGERS",
                                  "FSDT_GSX_NUMPASSENGERS_BOARDING_TOTAL",
                                  "FSDT_GSX_NUMPASSENGERS_DEBOARDING_TOTAL",
                                  "FSDT_GSX_BOARDING_CARGO_PERCENT",
                                  "FSDT_GSX_DEBOARDING_CARGO_PERCENT",
                                  "FSDT_GSX_DEPARTURE_STATE" })
            _sc.AddToDataDefinition(Def.Gsx, "L:" + v, "Number",
                SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        // The struct is bound after the definitions are added. GsxData's fields must stay in the
        // same order as the L:var list above.
        _sc.RegisterDataDefineStruct<GsxData>(Def.Gsx);
        _sc.AddToDataDefinition(Def.GsxPax, "L:FSDT_GSX_NUMPASSENGERS", "Number",
            SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        _sc.AddToDataDefinition(Def.GsxMenuOpen, "L:FSDT_GSX_MENU_OPEN", "Number",
            SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        _sc.AddToDataDefinition(Def.GsxMenuChoice, "L:FSDT_GSX_MENU_CHOICE", "Number",
            SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        _sc.RequestDataOnSimObject(Req.Gsx, Def.Gsx, SimConnect.SIMCONNECT_OBJECT_ID_USER,
            SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
        // COM radios: active frequencies and transmit selection.
        foreach (var v in new[] { ("COM ACTIVE FREQUENCY:1", "MHz", SIMCONNECT_DATATYPE.FLOAT64),
                                  ("COM ACTIVE FREQUENCY:2", "MHz", SIMCONNECT_DATATYPE.FLOAT64),
                                  ("COM TRANSMIT:1", "Bool", SIMCONNECT_DATATYPE.INT32),
                                  ("COM TRANSMIT:2", "Bool", SIMCONNECT_DATATYPE.INT32) })
            _sc.AddToDataDefinition(Def.Radio, v.Item1, v.Item2, v.Item3, 0f, SimConnect.SIMCONNECT_UNUSED);
        // RadioData's field order and types must match the four entries above.
        _sc.RegisterDataDefineStruct<RadioData>(Def.Radio);
        _sc.RequestDataOnSimObject(Req.Radio, Def.Radio, SimConnect.SIMCONNECT_OBJECT_ID_USER,
            SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
        // Pushback — state, attached, heading, ground speed and position.
        _sc.AddToDataDefinition(Def.Push, "PUSHBACK STATE", "Enum", SIMCONNECT_DATATYPE.INT32, 0f, SimConnect.SIMCONNECT_UNUSED);
        _sc.AddToDataDefinition(Def.Push, "PUSHBACK ATTACHED", "Bool", SIMCONNECT_DATATYPE.INT32, 0f, SimConnect.SIMCONNECT_UNUSED);
        _sc.AddToDataDefinition(Def.Push, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        _sc.AddToDataDefinition(Def.Push, "GROUND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        _sc.AddToDataDefinition(Def.Push, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        _sc.AddToDataDefinition(Def.Push, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        // PushData's field order must match these six AddToDataDefinition calls: two INT32s, then
        // four FLOAT64s.
        _sc.RegisterDataDefineStruct<PushData>(Def.Push);
        _sc.RequestDataOnSimObject(Req.Push, Def.Push, SimConnect.SIMCONNECT_OBJECT_ID_USER,
            SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 6, 0);
        // If the facility API can't be registered, the link still connects. It then just has no
        // approach data.
        try
        {
            // Airport approach lookup: OPEN AIRPORT returns APPROACH datasets,
            // one per approach.
            _sc.AddToFacilityDefinition(Def.Apps, "OPEN AIRPORT");
            _sc.AddToFacilityDefinition(Def.Apps, "LATITUDE");
            _sc.AddToFacilityDefinition(Def.Apps, "OPEN APPROACH");
            _sc.AddToFacilityDefinition(Def.Apps, "TYPE");
            _sc.AddToFacilityDefinition(Def.Apps, "RUNWAY_NUMBER");
            _sc.AddToFacilityDefinition(Def.Apps, "RUNWAY_DESIGNATOR");
            _sc.AddToFacilityDefinition(Def.Apps, "FAF_ALTITUDE");
            _sc.AddToFacilityDefinition(Def.Apps, "CLOSE APPROACH");
            _sc.AddToFacilityDefinition(Def.Apps, "CLOSE AIRPORT");
            // AIRPORT datasets arrive too and are skipped by OnFacility's type check.
            _sc.RegisterFacilityDataDefineStruct<AirportFac>(SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT);
            _sc.RegisterFacilityDataDefineStruct<ApproachFac>(SIMCONNECT_FACILITY_DATA_TYPE.APPROACH);
            _sc.OnRecvFacilityData += OnFacility;
            _sc.OnRecvFacilityDataEnd += OnFacilityEnd;
        }
        catch (System.Exception e)
        {
            Log.Info("MSFS link: no airport approach data from this MSFS (" + e.Message + ")");
        }
        _sc.MapClientEventToSimEvent(Ev.TogglePushback, "TOGGLE_PUSHBACK");
        _sc.MapClientEventToSimEvent(Ev.TugHeading, "KEY_TUG_HEADING");
        _sc.MapClientEventToSimEvent(Ev.TugSpeed, "KEY_TUG_SPEED");
        _sc.SetNotificationGroupPriority(Grp.Highest, SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST);
        // Reset on each successful open so a quit from the previous session doesn't close this
        // one.
        _quit = false;
        Log.Info("MSFS link: SimConnect connected (GSX, radios, pushback)");
        return true;
    }

    void OnData(SimConnect s, SIMCONNECT_RECV_SIMOBJECT_DATA d)
    {
        var now = System.DateTime.UtcNow;
        switch ((Req)d.dwRequestID)
        {
            case Req.Gsx:
                var g = (GsxData)d.dwData[0];
                // GSX is present once Couatl has started or boarding/deboarding
                // is under way.
                bool present = g.Couatl > 0.5 || g.Boarding >= 1 || g.Deboarding >= 1;
                var cur = new GsxState(present, (int)g.Boarding, (int)g.Deboarding,
                    (int)g.Pax, (int)g.Boarded, (int)g.Deboarded,
                    g.CargoBoardPct, g.CargoDeboardPct, (int)g.Departure, now);
                var prev = _gsx;
                _gsx = cur;
                SimExtras.Gsx = cur;
                if (present && !_gsxSeen) { _gsxSeen = true; Log.Info("GSX detected"); }
                // Logged only on a change, and never for the first sample after a connect, because
                // prev is null then.
                if (prev != null && (prev.Boarding != cur.Boarding || prev.Deboarding != cur.Deboarding))
                    Log.Info($"GSX: boarding state {cur.Boarding}, deboarding state {cur.Deboarding}" +
                             $" ({cur.Boarded}/{cur.Pax} boarded, {cur.Deboarded} off)");
                break;

            case Req.Radio:
                var r = (RadioData)d.dwData[0];
                SimExtras.Radio = new RadioState(r.Com1, r.Com2, r.Tx1 != 0, r.Tx2 != 0, now);
                break;

            case Req.Push:
                var pu = (PushData)d.dwData[0];
                _push = new PushState(pu.State, pu.Attached != 0, pu.Hdg, pu.GsKt, pu.Lat, pu.Lon, now);
                break;
        }
    }

    bool _quit, _gsxSeen;
    System.Threading.EventWaitHandle _evt;

    void Close()
    {
        if (_sc != null)
        {
            try { _sc.Dispose(); } catch { }
            Log.Info("MSFS link: SimConnect closed");
        }
        _sc = null;
        // Snapshots are cleared so readers see no data rather than the last values from a dead
        // connection.
        _gsx = null;
        _push = null;
        SimExtras.Gsx = null;
        SimExtras.Radio = null;
        // Pending commands are dropped, not carried over to the next connection.
        lock (_cmd) _todo.Clear();
    }

    SimConnect _sc;

    public sealed record PushState(int State, bool Attached, double HdgTrue, double GsKt,
        double Lat, double Lon, System.DateTime At);

    // Field order as registered.
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    struct PushData { public int State, Attached; public double Hdg, GsKt, Lat, Lon; }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    struct GsxData { public double Couatl, Boarding, Deboarding, Pax, Boarded, Deboarded,
        CargoBoardPct, CargoDeboardPct, Departure; }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    struct RadioData { public double Com1, Com2; public int Tx1, Tx2; }

    // Facility data layouts. AIRPORT: Lat. APPROACH: TYPE, RUNWAY_NUMBER 0-36,
    // RUNWAY_DESIGNATOR (1=L, 2=R, 3=C), FAF_ALTITUDE in metres. Field order as
    // registered.
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    struct AirportFac { public double Lat; }
    /// <summary>
    /// Pack = 1 with this field order mirrors the APPROACH fields in Def.Apps: TYPE, RUNWAY_NUMBER,
    /// RUNWAY_DESIGNATOR, FAF_ALTITUDE.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    struct ApproachFac { public int Type, RunwayNumber, RunwayDesignator; public float FafAltitudeM; }

    /// <summary>
    /// These values identify definitions to SimConnect, so each must stay distinct.
    /// </summary>
    enum Def : uint { Gsx = 1, GsxPax = 2, Radio = 3, Push = 4, Apps = 5,
                      GsxMenuOpen = 6, GsxMenuChoice = 7 }
    /// <summary>
    /// These must stay below 100, where approach request ids begin.
    /// </summary>
    enum Req : uint { Gsx = 1, Radio = 2, Push = 3 }
    enum Ev : uint { TogglePushback = 1, TugHeading = 2, TugSpeed = 3, ParkingBrakeSet = 4 }
    enum Grp : uint { Highest = 1 }
}
