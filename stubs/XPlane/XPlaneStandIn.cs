// Stand-in X-Plane (the simulator can't run here). It speaks X-Plane's UDP dataref protocol on
// 127.0.0.1: "RREF" subscriptions (frequency, index, dataref name) are answered at their
// frequency with (index, value) pairs taken from a flight script, "DREF" sets a value; and it
// answers the SelvoDor Traffic plugin's bridge: a SUT1 traffic frame gets a SUTS status, SUPB
// pushback commands get SUPS progress. Start it in-process with XPlaneStandIn.Start.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace XPlaneStub;

public sealed class XPlaneStandIn : IDisposable
{
    public const int BridgePort = 49601;
    const double Ft = 3.28084;

    /// <summary>Dataref name -> script key and the factor from the script's unit to X-Plane's.</summary>
    static readonly Dictionary<string, (string Key, double Scale)> Map = new()
    {
        ["sim/flightmodel/position/latitude"] = ("lat", 1),
        ["sim/flightmodel/position/longitude"] = ("lon", 1),
        ["sim/flightmodel/position/elevation"] = ("alt_ft", 1 / Ft),
        ["sim/flightmodel/position/y_agl"] = ("agl_ft", 1 / Ft),
        ["sim/flightmodel/position/groundspeed"] = ("gs_kt", 1 / 1.943844),
        ["sim/flightmodel/position/indicated_airspeed"] = ("ias_kt", 1),
        ["sim/flightmodel/position/vh_ind_fpm"] = ("vs_fpm", 1),
        ["sim/flightmodel/position/psi"] = ("hdg", 1),
        ["sim/flightmodel/position/theta"] = ("pitch", 1),
        ["sim/flightmodel/position/phi"] = ("bank", 1),
        ["sim/flightmodel/failures/onground_any"] = ("on_ground", 1),
        ["sim/time/paused"] = ("paused", 1),
        ["sim/cockpit2/controls/parking_brake_ratio"] = ("brake", 1),
        ["sim/cockpit/electrical/beacon_lights_on"] = ("beacon", 1),
        ["sim/flightmodel/weight/m_fuel_total"] = ("fuel_kg", 1),
        ["sim/flightmodel/forces/g_nrml"] = ("g", 1),
        ["sim/time/sim_speed"] = ("rate", 1),
        ["sim/flightmodel2/gear/deploy_ratio[0]"] = ("gear", 1),
        ["sim/flightmodel/controls/flaprat"] = ("flaps", 1),
        ["sim/cockpit/electrical/nav_lights_on"] = ("nav", 1),
        ["sim/cockpit/electrical/strobe_lights_on"] = ("strobe", 1),
        ["sim/cockpit/electrical/landing_lights_on"] = ("landing", 1),
        ["sim/cockpit/electrical/taxi_light_on"] = ("taxi", 1),
        ["sim/cockpit2/radios/actuators/com1_frequency_hz_833"] = ("com1", 1000),
        ["sim/cockpit/radios/transponder_code"] = ("squawk", 1),
        ["sim/cockpit2/gauges/indicators/altitude_ft_pilot"] = ("alt_ft", 1),
        ["sim/flightmodel2/position/pressure_altitude"] = ("alt_ft", 1),
        ["sim/flightmodel2/misc/door_open_ratio[0]"] = ("door", 1),
    };

    readonly FlightScript _script;
    readonly double _speed;
    readonly UdpClient _udp, _bridge;
    readonly CancellationTokenSource _cts = new();
    readonly object _gate = new();
    readonly Dictionary<(IPEndPoint To, int Index), (string Ref, int Hz, DateTime Next)> _subs = new();
    readonly Dictionary<string, double> _set = new();       // values written with DREF
    DateTime? _t0;
    (IPEndPoint To, DateTime End, string Text)? _push;
    DateTime _pushSaid;

    /// <summary>CSL models the stand-in's plugin reports as loaded.</summary>
    public int CslModels { get; set; } = 1;

    XPlaneStandIn(FlightScript script, int port, double speed, int bridgePort)
    {
        _script = script; _speed = speed;
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _bridge = new UdpClient(new IPEndPoint(IPAddress.Loopback, bridgePort));
    }

    /// <summary>Listen for dataref requests on 127.0.0.1:port and for the plugin bridge on
    /// 127.0.0.1:bridgePort, playing the script at the given speed from the first subscription.</summary>
    public static XPlaneStandIn Start(string scriptPath, int port = 49000, double speed = 1, int bridgePort = BridgePort)
    {
        var x = new XPlaneStandIn(FlightScript.Load(scriptPath), port, speed, bridgePort);
        foreach (var loop in new Action[] { x.Requests, x.Send, x.Bridge })
            new Thread(() => { try { loop(); } catch (ObjectDisposedException) { } }) { IsBackground = true }.Start();
        return x;
    }

    /// <summary>Where the script is, in script seconds.</summary>
    public double Time { get { lock (_gate) return _t0 is { } t ? (DateTime.UtcNow - t).TotalSeconds * _speed : 0; } }

    /// <summary>Jump to a point in the script (0: start again).</summary>
    public void Seek(double t) { lock (_gate) _t0 = DateTime.UtcNow.AddSeconds(-t / _speed); }

    public void Dispose()
    {
        _cts.Cancel();
        _udp.Dispose();
        _bridge.Dispose();
    }

    void Requests()
    {
        while (!_cts.IsCancellationRequested)
        {
            IPEndPoint? from = null;
            byte[] p;
            try { p = _udp.Receive(ref from); } catch (SocketException) { continue; }
            // Only RREF and DREF packets are acted on here, and any other packet is dropped
            // without a reply. Real X-Plane also takes other commands on this port, such as CMND.
            var head = Encoding.ASCII.GetString(p, 0, Math.Min(4, p.Length));
            lock (_gate)
                if (head == "RREF" && p.Length >= 13)
                {
                    int hz = BitConverter.ToInt32(p, 5), index = BitConverter.ToInt32(p, 9);
                    if (hz <= 0) { _subs.Remove((from, index)); continue; }
                    _subs[(from, index)] = (Name(p, 13), hz, DateTime.UtcNow);
                    _t0 ??= DateTime.UtcNow;
                }
                else if (head == "DREF" && p.Length >= 9)
                    _set[Name(p, 9)] = BitConverter.ToSingle(p, 5);
        }
    }

    static string Name(byte[] p, int at) => Encoding.ASCII.GetString(p, at, p.Length - at).Split('\0')[0];

    double Value(string dataref, Dictionary<string, double> v, string title)
    {
        // A value written with DREF wins over the script for that exact dataref name from then on.
        // X-Plane instead applies the write to the running simulation.
        if (_set.TryGetValue(dataref, out var s)) return s;
        double Get(string k) => v.TryGetValue(k, out var x) ? x : 0;
        if (Map.TryGetValue(dataref, out var m)) return Get(m.Key) * m.Scale;
        // The engine-running and aircraft-ICAO arrays are made up from the script's engine count
        // and the aircraft title, not from an aircraft model. With engines 2, indices 0 and 1 read
        // 1 and index 2 reads 0. Character i of the title is sent as its code, and positions past
        // the end read 0.
        var i = dataref.IndexOf('[') is var b and > 0 ? int.Parse(dataref[(b + 1)..^1]) : -1;
        if (dataref.StartsWith("sim/flightmodel/engine/ENGN_running[")) return Get("engines") > i ? 1 : 0;
        if (dataref.StartsWith("sim/aircraft/view/acf_ICAO[")) return i < title.Length ? title[i] : 0;
        // Any dataref not handled above reads as 0 here, where X-Plane would send its real value.
        return 0;
    }

    /// <summary>Every 20 ms, the subscriptions that are due, one RREF packet per subscriber.</summary>
    void Send()
    {
        while (!_cts.IsCancellationRequested)
        {
            Thread.Sleep(20);
            var now = DateTime.UtcNow;
            var packets = new Dictionary<IPEndPoint, List<byte>>();
            lock (_gate)
            {
                var (v, title) = _script.At(_t0 is { } t ? (now - t).TotalSeconds * _speed : 0);
                foreach (var (k, s) in _subs.Where(x => x.Value.Next <= now).ToList())
                {
                    _subs[k] = s with { Next = now.AddSeconds(1.0 / s.Hz) };
                    if (!packets.TryGetValue(k.To, out var b)) packets[k.To] = b = [.. "RREF\0"u8];
                    b.AddRange(BitConverter.GetBytes(k.Index));
                    b.AddRange(BitConverter.GetBytes((float)Value(s.Ref, v, title)));
                }
            }
            foreach (var (to, b) in packets)
                try { _udp.Send(b.ToArray(), b.Count, to); } catch (SocketException) { }
        }
    }

    /// <summary>The traffic plugin's bridge: SUT1 frames and SUPB pushback commands.</summary>
    void Bridge()
    {
        _bridge.Client.ReceiveTimeout = 250;
        while (!_cts.IsCancellationRequested)
        {
            IPEndPoint? from = null;
            string msg = "";
            try { msg = Encoding.UTF8.GetString(_bridge.Receive(ref from)); } catch (SocketException) { }
            var f = msg.Trim().Split('|');
            if (msg.StartsWith("SUT1"))
            {
                int placed = msg.Split('\n').Count(l => l.StartsWith("A|"));
                Say(from!, $"SUTS|1|{CslModels}|{placed}|1|Stand-in CSL");
            }
            else if (f is ["SUPB", "start", var tail, var hdg, var straight, var radius, ..])
            {
                double H(string s) => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
                double turn = 0;
                lock (_gate)
                    if (tail != "straight")
                    {
                        var now = _script.At(_t0 is { } t ? (DateTime.UtcNow - t).TotalSeconds * _speed : 0).V;
                        turn = Math.Abs((H(hdg) - now.GetValueOrDefault("hdg") + 540) % 360 - 180) * Math.PI / 180;
                    }
                // the tug pushes at 2 m/s: the straight leg, then the arc round to the heading
                var secs = (H(straight) + H(radius) * turn) / 2 / _speed;
                _push = (from!, DateTime.UtcNow.AddSeconds(secs), $"on heading {H(hdg):000}");
                _pushSaid = DateTime.MinValue;
            }
            else if (f is ["SUPB", "stop", ..] && _push is { } p)
            {
                _push = null;
                Say(p.To, "SUPS|stopped|tug|stopped by the pilot");
            }
            if (_push is { } q && DateTime.UtcNow >= q.End) { _push = null; Say(q.To, $"SUPS|done|tug|{q.Text}"); }
            else if (_push is { } r && (DateTime.UtcNow - _pushSaid).TotalSeconds >= 1)
            { _pushSaid = DateTime.UtcNow; Say(r.To, "SUPS|pushing|tug|"); }
        }
    }

    void Say(IPEndPoint to, string s)
    {
        var b = Encoding.UTF8.GetBytes(s);
        try { _bridge.Send(b, b.Length, to); } catch (SocketException) { }
    }
}
