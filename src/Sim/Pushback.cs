namespace WelneRix.Sim;

using WelneRix.Core;

/// <summary>
/// Push back off the stand, straight for a given distance and then swinging
/// round to the departure runway's heading. Runs in whichever sim is connected:
/// MSFS through the SimConnect link, X-Plane through its plugin.
/// </summary>
public sealed class Pushback
{
    /// <summary>
    /// One shared instance; Start, Stop and the timer callbacks all work on it.
    /// </summary>
    public static Pushback Current { get; } = new();

    /// <summary>
    /// Guards every field below, because timer callbacks run on pool threads while Start and Stop
    /// come from elsewhere.
    /// </summary>
    readonly object _gate = new();
    string _status = "";
    string _tail = "straight";
    int _sign = 1;
    DateTime _flipAt = DateTime.MinValue;

    public string Status { get { lock (_gate) return _status; } }

    /// <param name="targetHdgTrue">Magnetic runway heading + the current magnetic variation</param>
    /// <param name="tail">which way the tail rotates: "left" or "right"</param>
    /// <param name="straightM">metres to reverse before turning</param>
    /// <param name="radiusM">turning radius</param>
    public void Start(double targetHdgTrue, string tail, double straightM, double radiusM)
    {
        lock (_gate)
        {
            StopTimer();
            // Normalises to [0, 360): -10 gives 350, 725 gives 5.
            _target = ((targetHdgTrue % 360) + 360) % 360;
            // Any other value means reverse only, with no turn.
            _tail = tail is "left" or "right" ? tail : "straight";
            // Straight leg is held to 0-200 m and the radius to 8-60 m.
            _straight = Math.Clamp(straightM, 0, 200);
            _radius = Math.Clamp(radiusM, 8, 60);
            _t0 = DateTime.UtcNow;
            // A null start position makes the first MSFS tick with data record it and request the
            // tug.
            _la0 = _lo0 = _hdg0 = null;
            _turning = _attached = _flipped = false;
            _sign = 1;

            var sim = SimManager.Current?.SimKey;
            Log.Info($"Pushback: {_tail}, {_straight:0} m straight back then to {_target:000}° ({sim})");

            // The first MSFS tick fires after 300 ms, then every 200 ms.
            if (sim == "msfs" && MsfsLink.Current is { Connected: true })
            {
                _status = "pushing";
                _timer = new System.Threading.Timer(_ => MsfsTick(), null, 300, 200);
            }
            else if (sim == "xplane")
            {
                _status = "pushing";
                // The plugin watches for the tug and steers; send it the plan so
                // it doesn't have to work the target out when the tug shows.
                XpSend($"SUPB|start|{_tail}|{F(_target)}|{F(_straight)}|{F(_radius)}");
                _timer = new System.Threading.Timer(_ => XpTick(), null, 500, 500);
            }
            else
            {
                _status = "unavailable";
                Log.Info("Pushback: not available in this sim");
            }
        }
    }


    public void Stop()
    {
        lock (_gate)
        {
            // Only a running push turns into "stopped". A finished or unavailable status is kept,
            // but the stop is still sent to the sim.
            if (_status == "pushing") _status = "stopped";
            StopTimer();
            if (SimManager.Current?.SimKey == "msfs") MsfsLink.Current?.PushStop();
            else if (SimManager.Current?.SimKey == "xplane") XpSend("SUPB|stop");
        }
    }

    public void Reset()
    {
        lock (_gate) { StopTimer(); _status = ""; }
    }

    /// <summary>
    /// Disposing does not wait for a callback already running. Ticks recheck status and the null
    /// timer under the lock, so they bail out.
    /// </summary>
    void StopTimer() { try { _timer?.Dispose(); } catch { } _timer = null; }

    static string F(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Smallest signed difference a - b in degrees.</summary>
    static double Diff(double a, double b) => ((a - b + 540) % 360) - 180;

    /// Horizontal metres from one lat/lon to another.
    static double Metres(double la1, double lo1, double la2, double lo2)
    {
        // Flat approximation at 111120 m per degree of latitude (60 nm of 1852 m). It is close
        // enough over stand distances.
        var dlat = (la2 - la1) * 111120;
        // A degree of longitude shrinks with cos(latitude), to half at 60°.
        var dlon = (lo2 - lo1) * 111120 * Math.Cos(la1 * Math.PI / 180);
        return Math.Sqrt(dlat * dlat + dlon * dlon);
    }

    void Finish(string status, string why)
    {
        _status = status;
        StopTimer();
        Log.Info($"Pushback {status}: {why}");
    }

    // MSFS: the link publishes the tug's state; we read it and command the turn.
    // Attach/reverse/stop go through it.
    void MsfsTick()
    {
        lock (_gate)
        {
        if (_status != "pushing" || _timer == null) return;
        var link = MsfsLink.Current;
        var p = link?.Push;
        var now = DateTime.UtcNow;
        if (link == null || !link.Connected) { Finish("stopped", "MSFS link closed"); return; }
        // Allows 10 s for the link to start publishing tug data.
        if (p == null) { if ((now - _t0).TotalSeconds > 10) Finish("unavailable", "no pushback data from MSFS"); return; }

        // The first tick with data only records the start, checks the brake and asks for the tug.
        // Steering starts on later ticks.
        if (_la0 == null)
        {
            _la0 = p.Lat; _lo0 = p.Lon; _hdg0 = p.HdgTrue;
            if (SimManager.Current?.Last?.ParkingBrake == true) { Finish("stopped", "parking brake on"); return; }
            link.PushStart();
            return;
        }
        // Once set this stays true, so a later state 3 reads as the tug leaving.
        if (p.State != 3) _attached = true;     // 3 = no towbar

        if (SimManager.Current?.Last?.ParkingBrake == true)
        {
            // A parking brake in the first 4 s is tolerated.
            if ((now - _t0).TotalSeconds > 4) { link.PushStop(); Finish("stopped", "parking brake set"); return; }
        }
        // once there's a tug, losing it ends the sequence
        if (_attached && p.State == 3) { if ((now - _t0).TotalSeconds > 6) Finish("stopped", "the tug was disconnected in the sim"); return; }
        var moved = Metres(_la0.Value, _lo0!.Value, p.Lat, p.Lon);
        // Without a tug after 12 s, the sequence gives up.
        if (!_attached) { if ((now - _t0).TotalSeconds > 12) { link.PushStop(); Finish("unavailable", "MSFS didn't attach a tug"); return; } }
        if ((now - _t0).TotalSeconds > 30 && moved < 2) { link.PushStop(); Finish("unavailable", "the aircraft isn't moving"); return; }
        if ((now - _t0).TotalSeconds > 300) { link.PushStop(); Finish("done", "took too long - stopped where it is"); return; }

        if (!_turning)
        {
            // Distance is straight-line from the start point. With a 0 m straight leg, the turn
            // begins on the first check.
            var enough = moved >= _straight;
            if (enough && _tail == "straight") { link.PushStop(); Finish("done", $"{moved:0} m straight back"); return; }
            // The starting heading error is kept so a turn the wrong way can be detected.
            if (enough) { _turning = true; _turnErr0 = Math.Abs(Diff(_target, p.HdgTrue)); _turnT0 = now;
                          Log.Info($"Pushback: {moved:0} m back, turning (tail {_tail}) to {_target:000}°"); }
            return;
        }

        var err = Diff(_target, p.HdgTrue);
        // Within 3° counts as on heading.
        if (Math.Abs(err) < 3) { link.PushStop(); Finish("done", $"on heading {p.HdgTrue:000}°"); return; }
        // The wrong way round grows the error as much as the right way still has
        // to shrink it, so only call it once it's clearly the far way, and not
        // straight off the bat.
        if (!_flipped && (now - _turnT0).TotalSeconds > 4 && Math.Abs(err) > _turnErr0 + 6)
        { _flipped = true; _sign = -_sign; _turnErr0 = Math.Abs(err); _turnT0 = now;
          Log.Info("Pushback: turning the wrong way - steering the other way round"); }

        // The error is capped at ±35° and added to the current heading as the steer target. An 80°
        // error steers 35° ahead. After a flip, the sign is reversed, and this happens only once
        // per push.
        var lead = Math.Clamp(err, -35, 35) * _sign;
        link.PushSteer(p.HdgTrue + lead);
        // The 120 s limit counts from the turn start, or from the flip.
        if ((now - _turnT0).TotalSeconds > 120) { link.PushStop(); Finish("done", "turn took too long - stopped where it is"); }
        }
    }

    // X-Plane: the plugin does the towing itself; we send it the plan over UDP
    // and listen for its status replies.
    System.Net.Sockets.UdpClient? _xp;

    void XpSend(string msg)
    {
        try
        {
            // Created once on an ephemeral loopback port. The plugin's replies come back to this
            // same socket, which XpTick reads.
            _xp ??= new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
            var b = System.Text.Encoding.ASCII.GetBytes(msg);
            // The plugin listens on loopback port 49601.
            _xp.Send(b, b.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 49601));
        }
        catch (Exception ex) { Log.Warn("Pushback: couldn't reach the X-Plane plugin", ex); }
    }

    DateTime _xpReply;

    void XpTick()
    {
        lock (_gate)
        {
        if (_status != "pushing" || _timer == null) return;
        try
        {
            // Drains every queued datagram each tick so only the latest state matters.
            while (_xp != null && _xp.Available > 0)
            {
                System.Net.IPEndPoint? from = null;
                var raw = System.Text.Encoding.ASCII.GetString(_xp.Receive(ref from));
                if (raw.StartsWith("SUPS|"))
                {
                    _xpReply = DateTime.UtcNow;
                    var f = raw.Split('|');
                    var j = f.Length > 1 ? f[1] : "";
                    // Only these three statuses end the push. Any other SUPS reply just refreshes
                    // the reply time.
                    if (j is "done" or "stopped" or "unavailable")
                    { Finish(j, "X-Plane plugin (" + (f.Length > 2 ? f[2] : "") + ") " + (f.Length > 3 ? f[3] : "")); return; }
                }
            }
        }
        catch (Exception ex) { Log.Warn("Pushback: plugin reply unreadable", ex); }

        // No reply for a few seconds: early on, send the start again; after
        // that, take it that the plugin isn't there.
        if (_xpReply == default || (DateTime.UtcNow - _xpReply).TotalSeconds > 6)
        {
            // During the first 6 s a silent plugin gets the start resent. After that, it counts as
            // absent.
            if ((DateTime.UtcNow - _t0).TotalSeconds > 6)
                Finish("unavailable", "the SelvoDor Traffic plugin isn't answering (install it from Settings, Live traffic)");
            else
                XpSend($"SUPB|start|{_tail}|{F(_target)}|{F(_straight)}|{F(_radius)}");
        }
        // Hard 300 s cap, the same as on MSFS.
        if ((DateTime.UtcNow - _t0).TotalSeconds > 300) { XpSend("SUPB|stop"); Finish("done", "took too long"); }
        }
    }


    // MSFS state
    double _target, _straight, _radius;
    DateTime _t0;
    System.Threading.Timer? _timer;
    /// <summary>
    /// Null until the first MSFS tick that has tug data.
    /// </summary>
    double? _la0 = null, _lo0 = null, _hdg0 = null;
    bool _turning = false, _attached = false;
    double _turnErr0 = 0; DateTime _turnT0;
    bool _flipped = false;
}
