/*
 * Streams live flight data from X-Plane over loopback UDP and tunes COM1. TryConnect binds the
 * listen port, sends one RREF subscription for each entry of Refs and waits for a first reply. It
 * then hands the socket to a background thread, which decodes replies into the shared _v array
 * under a lock on that array. Read copies the array under the same lock and converts it into a
 * SimData. Disconnect unsubscribes, clears _udp and disposes the client, and that is what ends the
 * receive thread.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using WelneRix.Core;

namespace WelneRix.Sim;

/// <summary>
/// X-Plane over its own UDP interface: each dataref is subscribed with an RREF request sent to
/// X-Plane (Settings.XPlanePort on this machine), and X-Plane streams the values back to the
/// socket the request came from (Settings.XPlaneListenPort). COM1 is set with a DREF packet.
/// </summary>
public sealed class XPlaneConnector : ISimConnector
{
    public string SimKey => "xplane";
    public string DisplayName => "X-Plane";
    /// <summary>Connected while values keep coming: three seconds without any is a lost sim.</summary>
    public bool IsConnected => _udp != null && (DateTime.UtcNow - _lastRx).TotalSeconds < 3;

    /// <summary>The datarefs read, the position in this list being the RREF index.</summary>
    static readonly string[] Refs =
    [
        "sim/flightmodel/position/latitude",                 // 0  degrees
        "sim/flightmodel/position/longitude",                // 1
        "sim/flightmodel/position/elevation",                // 2  m MSL
        "sim/flightmodel/position/y_agl",                    // 3  m
        "sim/flightmodel/position/groundspeed",              // 4  m/s
        "sim/flightmodel/position/indicated_airspeed",       // 5  kt
        "sim/flightmodel/position/vh_ind_fpm",               // 6  ft/min
        "sim/flightmodel/position/psi",                      // 7  true heading
        "sim/flightmodel/position/theta",                    // 8  pitch, nose up +
        "sim/flightmodel/position/phi",                      // 9  roll, right +
        "sim/flightmodel/failures/onground_any",             // 10
        "sim/time/paused",                                   // 11
        "sim/cockpit2/controls/parking_brake_ratio",         // 12
        "sim/cockpit/electrical/beacon_lights_on",           // 13
        "sim/flightmodel/engine/ENGN_running[0]",            // 14..17
        "sim/flightmodel/engine/ENGN_running[1]",
        "sim/flightmodel/engine/ENGN_running[2]",
        "sim/flightmodel/engine/ENGN_running[3]",
        "sim/flightmodel/weight/m_fuel_total",               // 18 kg
        "sim/flightmodel/forces/g_nrml",                     // 19
        "sim/time/sim_speed",                                // 20
        "sim/flightmodel2/gear/deploy_ratio[0]",             // 21 0..1
        "sim/flightmodel/controls/flaprat",                  // 22 0..1
        "sim/cockpit/electrical/nav_lights_on",              // 23
        "sim/cockpit/electrical/strobe_lights_on",           // 24
        "sim/cockpit/electrical/landing_lights_on",          // 25
        "sim/cockpit/electrical/taxi_light_on",              // 26
        Com1Ref,                                             // 27 kHz
        "sim/cockpit/radios/transponder_code",               // 28
        "sim/cockpit2/gauges/indicators/altitude_ft_pilot",  // 29
        "sim/flightmodel2/position/pressure_altitude",       // 30 ft
        "sim/flightmodel2/misc/door_open_ratio[0]",          // 31
        .. Enumerable.Range(0, 8).Select(i => $"sim/aircraft/view/acf_ICAO[{i}]"),   // 32..39 bytes
    ];
    const string Com1Ref = "sim/cockpit2/radios/actuators/com1_frequency_hz_833";
    const int Hz = 10;

    /// <summary>
    /// The latest value for each dataref, indexed like Refs. The receive thread writes it and Read
    /// copies it, both under a lock on this array. An entry stays 0 until X-Plane sends it.
    /// </summary>
    readonly float[] _v = new float[Refs.Length];
    UdpClient? _udp;
    IPEndPoint _xp = null!;
    DateTime _lastRx;

    public bool TryConnect()
    {
        var s = Settings.Current;
        try
        {
            // If the listen port is already taken, the bind throws SocketException, and the catch
            // below turns that into a false return.
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, s.XPlaneListenPort));
            // The timeout limits the wait for the first reply. In the receive loop it makes
            // Receive throw from time to time, so the loop can check _udp again.
            _udp.Client.ReceiveTimeout = 1500;
            _xp = new IPEndPoint(IPAddress.Loopback, s.XPlanePort);
            Subscribe(Hz);
            IPEndPoint? from = null;
            Take(_udp.Receive(ref from));          // no answer within the timeout: no X-Plane
        }
        catch (SocketException) { Disconnect(); return false; }
        // The thread keeps this exact client. When a later Disconnect or connect changes _udp, the
        // old thread's loop condition fails and the thread stops.
        var u = _udp;
        new Thread(() => Receive(u)) { IsBackground = true, Name = "X-Plane receive" }.Start();
        return true;
    }

    void Subscribe(int freq)
    {
        for (int i = 0; i < Refs.Length; i++)
        {
            // The packet is 413 zeroed bytes: the 5-byte header, the int frequency at offset 5,
            // the int index at 9 and the name from 13. The zero bytes left over end the name.
            var b = new byte[413];
            Encoding.ASCII.GetBytes("RREF\0").CopyTo(b, 0);
            BitConverter.GetBytes(freq).CopyTo(b, 5);
            BitConverter.GetBytes(i).CopyTo(b, 9);
            Encoding.ASCII.GetBytes(Refs[i]).CopyTo(b, 13);
            _udp!.Send(b, b.Length, _xp);
        }
    }

    void Receive(UdpClient u)
    {
        // A timeout just goes round the loop again, and a disposed client ends the thread.
        while (_udp == u)
        {
            try { IPEndPoint? from = null; Take(u.Receive(ref from)); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { return; }
        }
    }

    /// <summary>An RREF reply: "RREF" and one byte, then (int index, float value) pairs.</summary>
    void Take(byte[] p)
    {
        // Packets that are not RREF are dropped and leave _lastRx unchanged.
        if (p.Length < 5 || Encoding.ASCII.GetString(p, 0, 4) != "RREF") return;
        lock (_v)
            for (int o = 5; o + 8 <= p.Length; o += 8)
            {
                int i = BitConverter.ToInt32(p, o);
                // Indices outside Refs are skipped. A trailing fragment shorter than 8 bytes is
                // never read.
                if (i >= 0 && i < _v.Length) _v[i] = BitConverter.ToSingle(p, o + 4);
            }
        _lastRx = DateTime.UtcNow;
    }

    public SimData Read()
    {
        float[] v;
        // The copy lets the conversions below run without the receive thread changing values
        // halfway through.
        lock (_v) v = (float[])_v.Clone();
        const double Ft = 3.28084;
        // Elevation in metres becomes feet (1000 m gives 3280.84 ft) and ground speed in m/s
        // becomes knots (100 m/s gives about 194.4 kt). Lights is a bitmask of nav 1, beacon 2,
        // strobe 4, landing 8 and taxi 16, so nav plus landing gives 9. COM1 in kHz is divided by
        // 1000, so 118250 gives 118.25. The title is the ICAO floats read as characters, up to the
        // first value that is not above zero.
        return new SimData
        {
            T = DateTime.UtcNow,
            Lat = v[0], Lon = v[1], AltFt = v[2] * Ft, AglFt = v[3] * Ft,
            GsKt = v[4] * 1.943844, IasKt = v[5], VsFpm = v[6], Hdg = v[7], Pitch = v[8], Bank = v[9],
            OnGround = v[10] != 0, Paused = v[11] != 0, ParkingBrake = v[12] > 0.5, Beacon = v[13] != 0,
            EnginesRunning = v[14..18].Count(x => x != 0),
            FuelKg = v[18], GForce = v[19], SimRate = Math.Max(1, v[20]),
            Gear = v[21], Flaps = v[22],
            Lights = (v[23] != 0 ? 1 : 0) | (v[13] != 0 ? 2 : 0) | (v[24] != 0 ? 4 : 0)
                     | (v[25] != 0 ? 8 : 0) | (v[26] != 0 ? 16 : 0),
            Com1Mhz = v[27] / 1000.0, Squawk = (int)v[28],
            IndicatedAltFt = v[29], PressureAltFt = v[30], DoorOpen = v[31] > 0.1,
            AircraftTitle = new string(v[32..40].TakeWhile(c => c > 0).Select(c => (char)c).ToArray()),
        };
    }

    /// <summary>Tune COM1: a DREF packet, "DREF\0", the float value and the dataref's name.</summary>
    public bool SetCom1(double mhz)
    {
        if (_udp == null) return false;
        // The packet is 509 zeroed bytes: the header, the float value at offset 5 and the name
        // from offset 9. For example, 118.25 MHz is sent as 118250.
        var b = new byte[509];
        Encoding.ASCII.GetBytes("DREF\0").CopyTo(b, 0);
        BitConverter.GetBytes((float)Math.Round(mhz * 1000)).CopyTo(b, 5);
        Encoding.ASCII.GetBytes(Com1Ref).CopyTo(b, 9);
        try { _udp.Send(b, b.Length, _xp); return true; }
        catch (SocketException) { return false; }
    }

    public void Disconnect()
    {
        var u = _udp;
        if (u == null) return;
        // This has to run before _udp is cleared, because Subscribe sends through _udp.
        try { Subscribe(0); } catch { }        // frequency 0 ends X-Plane's stream
        // Once the client is disposed, the receive loop either sees that _udp has changed or gets
        // ObjectDisposedException, and it returns either way.
        _udp = null;
        u.Dispose();
    }
}
