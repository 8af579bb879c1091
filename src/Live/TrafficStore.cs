namespace WelneRix.Live;

/// <summary>One aircraft as sent by the server.</summary>
public class TrafficSample
{
    public int Id;
    public string Callsign = "";
    /// Aircraft type code.
    public string Type = "";
    /// Airline name.
    public string Airline = "";
    /// Tail number, e.g. N102FE.
    public string Reg = "";
    /// Source sim ("msfs"/"xplane"), or "parked" for parked aircraft.
    public string Sim = "";
    public bool Ai;
    /// Parked at a stand rather than flying.
    public bool Parked;

    public double Lat, Lon, AltFt, AglFt, Hdg, Pitch, Bank, GsKt, VsFpm;
    public bool OnGround;
    public int Lights;
    public double Gear = 1;
    public double Flaps;
    public DateTime At;    // snapshot-time
}

/// <summary>
/// Holds the company's flying traffic and gives the picture at any instant, including between
/// two updates. Each update is taken as the truth, and the aircraft is flown on from it by dead
/// reckoning. When an update arrives, the difference between where the aircraft was drawn and
/// where the new update puts it is kept as an offset that fades out over about half a second.
/// Big jumps snap straight to the new position.
/// </summary>
public class TrafficStore
{
    /// Most dead reckoning is allowed to run past the last update; past this it stands still
    /// rather than flying on.
    private const double MaxExtrapolateS = 5.0;
    private const double DropAfterS = 12.0;   // missing 12s in a row = probably gone

    /// Time over which the drawn copy glides toward the new update.
    private const double CorrectionS = 0.5;
    private const double TeleportNm = 1.0;   // jump farther than this = teleport/reset, snap directly
    private const double TeleportFt = 1500;  // altitude jump larger than this = snap directly

    public int Count { get { lock (_gate) return _tracks.Count; } }

    public void Clear() { lock (_gate) _tracks.Clear(); }

    public void Apply(IEnumerable<TrafficSample> list, IEnumerable<int> gone, DateTime nowUtc)
    {
        lock (_gate)
        {
            // Removals run first, so an id both gone and listed starts over with no offset.
            foreach (var id in gone ?? Enumerable.Empty<int>()) _tracks.Remove(id);
            foreach (var s in list)
            {
                if (!_tracks.TryGetValue(s.Id, out var t))
                {
                    _tracks[s.Id] = new Track { S = s, OffsetAt = nowUtc };
                    continue;
                }

                // The same position from the same moment again — nothing new, keep the blend running.
                if (s.Lat == t.S.Lat && s.Lon == t.S.Lon
                    && s.AltFt == t.S.AltFt && Math.Abs((s.At - t.S.At).TotalSeconds) < 0.3) continue;

                // Where the drawn copy is right now (dead reckon + blend) against where the
                // new update says the aircraft is.
                var prev = Pose(t, nowUtc);
                var forecast = Extrapolate(s, nowUtc);
                var nm = NmBetween(prev.Lat, prev.Lon, forecast.Lat, forecast.Lon);
                // prev was posed from the old sample. Replacing t.S before that would measure the
                // update against itself.
                t.S = s;
                if (nm > TeleportNm || Math.Abs(prev.AltFt - forecast.AltFt) > TeleportFt)
                {
                    // Teleport / strong correction — do not glide across half the world.
                    t.Offset = default;
                }
                else
                {
                    // Drawn pose minus forecast, so at k = 1 the aircraft stays where it was
                    // drawn. Heading takes the shortest turn: prev 350 and forecast 10 give -20,
                    // not 340.
                    t.Offset = new TrafficPose
                    {
                        Lat = prev.Lat - forecast.Lat,
                        Lon = WrapLon(prev.Lon - forecast.Lon),
                        AltFt = prev.AltFt - forecast.AltFt,
                        Hdg = Wrap180(prev.Hdg - forecast.Hdg),
                        Pitch = prev.Pitch - forecast.Pitch,
                        Bank = prev.Bank - forecast.Bank,
                    };
                }
                // The blend restarts at full weight. After a snap the offset is zero, so nothing
                // glides.
                t.OffsetAt = nowUtc;
            }
        }
    }

    /// Where every aircraft is at the time asked; drops those not updated for a while.
    public List<(TrafficSample S, TrafficPose P)> Snapshot(DateTime nowUtc)
    {
        var res = new List<(TrafficSample, TrafficPose)>();
        lock (_gate)
        {
            // Age counts from the sample's own At, not its arrival.
            foreach (var id in _tracks.Where(kv => (nowUtc - kv.Value.S.At).TotalSeconds > DropAfterS).Select(kv => kv.Key).ToList())
                _tracks.Remove(id);
            foreach (var t in _tracks.Values)
                res.Add((t.S, Pose(t, nowUtc)));
        }
        return res;
    }

    private static TrafficPose Pose(Track t, DateTime nowUtc)
    {
        var p = Extrapolate(t.S, nowUtc);
        var age = Math.Max(0.0, (nowUtc - t.OffsetAt).TotalSeconds);
        // The weight decays with a time constant of CorrectionS/3. k is about 0.05 after 0.5 s and
        // drops below 0.001 after about 1.15 s, when the offset stops being applied.
        var k = Math.Exp(-age / (CorrectionS / 3.0));
        if (k > 0.001)
        {
            p.Lat += t.Offset.Lat * k;
            p.Lon = WrapLon(p.Lon + t.Offset.Lon * k);
            p.AltFt += t.Offset.AltFt * k;
            p.Hdg = Wrap360(p.Hdg + t.Offset.Hdg * k);
            p.Pitch += t.Offset.Pitch * k;
            p.Bank += t.Offset.Bank * k;
        }
        return p;
    }

    /// Where the aircraft ought to be now, flown on from the last update along its heading
    /// at its ground speed, for at most MaxExtrapolateS.
    public static TrafficPose Extrapolate(TrafficSample s, DateTime nowUtc)
    {
        var elapsed = (nowUtc - s.At).TotalSeconds;
        // A future At counts as 0 s. Past MaxExtrapolateS the aircraft holds where 5 s puts it.
        elapsed = elapsed switch { < 0 => 0, > MaxExtrapolateS => MaxExtrapolateS, _ => elapsed };

        // Distance flown in NM; one degree of latitude is 60 NM.
        var dNm = s.GsKt * elapsed / 3600.0;
        // Heading in radians: cosine gives the northward share, sine the eastward. 300 kt over 5 s
        // is about 0.417 NM.
        var latRad = s.Hdg * Math.PI / 180.0;
        var lat = s.Lat + (dNm / 60.0) * Math.Cos(latRad);
        // East-west degrees shrink with the cosine of latitude. The 0.01 floor caps the factor at
        // 100 near the poles.
        var lonFactor = 1 / Math.Max(0.01, Math.Cos(s.Lat * Math.PI / 180.0));
        var lon = WrapLon(s.Lon + (dNm / 60.0) * Math.Sin(latRad) * lonFactor);

        // On the ground the altitude holds; airborne it follows the vertical speed.
        var alt = s.OnGround ? s.AltFt : s.AltFt + s.VsFpm * elapsed / 60.0;

        return new TrafficPose { Lat = lat, Lon = lon, AltFt = alt, Hdg = Wrap360(s.Hdg), Pitch = s.Pitch, Bank = s.Bank };
    }

    /// Distance between two positions in nautical miles (haversine).
    public static double NmBetween(double la1, double lo1, double la2, double lo2)
    {
        var p1 = la1 * Math.PI / 180.0;
        var p2 = la2 * Math.PI / 180.0;
        var dp = p2 - p1;
        var dl = (lo2 - lo1) * Math.PI / 180.0;
        var a = Math.Sin(dp / 2) * Math.Sin(dp / 2) + Math.Cos(p1) * Math.Cos(p2) * Math.Sin(dl / 2) * Math.Sin(dl / 2);
        // 6880.13 is twice 3440.065 NM. The clamp keeps Asin in range when rounding pushes the
        // root above 1.
        return 6880.13 * Math.Asin(Math.Min(1, Math.Sqrt(a))); // twice the Earth's radius in NM
    }

    /// <summary>
    /// C#'s % keeps the sign, so -30 becomes 330.
    /// </summary>
    private static double Wrap360(double d) { d %= 360; return d < 0 ? d + 360 : d; }
    private static double Wrap180(double d) { d = Wrap360(d); return d > 180 ? d - 360 : d; }
    private static double WrapLon(double d) { while (d > 180) d -= 360; while (d < -180) d += 360; return d; }

    private readonly object _gate = new();
    private readonly Dictionary<int, Track> _tracks = new();

    private class Track
    {
        public TrafficSample S = null!;
        public TrafficPose Offset;     // where the drawn copy stands against the dead reckoning
        public DateTime OffsetAt;      // when the blend to that offset began
    }
}
