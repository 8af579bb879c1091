using System.Text.Json.Nodes;
using WelneRix.Core;
using WelneRix.Sim;

namespace WelneRix.Live;

/// <summary>
/// Aircraft sitting at stands near the plane: the company's parked AIs, plus every other pilot's
/// parked aircraft from the backend. Runs its own supervised loop. It fetches again when the plane
/// has moved more than a few miles from the last fetch, when the sim changes, or once a minute.
///
/// Stands come from the sim's scenery through StandMap. An airport without stand positions shows
/// no parked aircraft. Ids derive from the registration, so the same aircraft keeps its id
/// across refreshes.
/// </summary>
public class ParkedTraffic
{
    public static ParkedTraffic? Current { get; private set; }

    private const int FetchEverySec = 60;       // parked aircraft don't move — no refetch in a minute
    // Fetch again only once the plane is this far from where we last asked.
    private const double RefetchMovedNm = 3;
    private const double ShowBelowAglFt = 5000; // above this the aircraft is too high to see them
    private const int IdBase = 1600000000;

    private readonly object _gate = new();
    private List<(TrafficSample Sample, ParkedPlacement Where)> _placed = [];
    private readonly HashSet<string> _hidden = new(StringComparer.OrdinalIgnoreCase);
    private string _airportsKey = "";           // airport set last fetched — forget hides on change
    private DateTime _lastFetch = DateTime.MinValue;
    private string _fetchSim = "";              // sim the last fetch was gathered for
    private double _fetchLat;                    // where the plane was at the last fetch
    private double _fetchLon;
    private CancellationTokenSource? _cts;

    /// Registration of the plane being flown.
    public Func<string>? OwnReg { get; set; }
    /// Aircraft type of the plane being flown — sizes the "own aircraft on the stand" check.
    public Func<string>? OwnType { get; set; }
    /// Stand assigned to THIS booking — kept free of parked aircraft.
    public Func<string?>? MyStand { get; set; }

    public string Status { get; private set; } = "";

    public int Count { get { lock (_gate) return _placed.Count; } }

    /// Shown only with the setting on, signed in, and connected to MSFS or X-Plane.
    public static bool Wanted =>
        Settings.Current.ShowParked && Api.SignedIn && SimManager.Current is { Connected: true } sm && (sm.SimKey is "msfs" or "xplane");

    public static ParkedTraffic Start()
    {
        Current = new ParkedTraffic();
        Current._cts = new CancellationTokenSource();
        var me = Current!;
        Supervisor.Run("Parked aircraft", ct => me.Loop(ct), me._cts.Token);
        return Current!;
    }

    public void Stop() { try { _cts?.Cancel(); } catch { } }

    private void Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { Tick(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                Log.Warn("Parked aircraft: update failed", ex);
                Status = "Couldn't get the parked aircraft - will retry";
                // The failed attempt counts as a fetch, so the next try waits FetchEverySec unless
                // the plane moves or the sim changes.
                _lastFetch = DateTime.UtcNow;   // don't hammer the API when it's down
            }
            ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(5));
        }
    }

    private void Clear(string status)
    {
        lock (_gate) _placed = [];
        Status = status;
    }

    private void Tick(CancellationToken ct)
    {
        // MinValue forces a fresh fetch as soon as the feature is wanted again. Status stays empty
        // when only sign-in or the sim connection is missing.
        if (!Wanted) { Clear(Settings.Current.ShowParked ? "" : "Off"); _lastFetch = DateTime.MinValue; return; }

        var sim = SimManager.Current?.Last;
        if (sim is null) return;                          // no sim position yet
        // Cleared only when both high and airborne, so on the ground height never hides them.
        if ((sim.AglFt > ShowBelowAglFt) && !sim.OnGround) { Clear("Shown near airports"); return; }

        var simKey = SimManager.Current!.SimKey;     // MSFS/X-Plane only (Wanted) — selects the stand source
        // Skip the fetch unless the plane moved more than RefetchMovedNm, the sim changed, or
        // FetchEverySec passed. The first tick always fetches because _lastFetch starts at
        // MinValue.
        if (!(TrafficStore.NmBetween(sim.Lat, sim.Lon, _fetchLat, _fetchLon) > RefetchMovedNm)
            && simKey == _fetchSim
            && (DateTime.UtcNow - _lastFetch).TotalSeconds < FetchEverySec) return;

        // These are stamped before the call, so a fetch that throws still waits out the interval
        // rather than retrying every 5 s.
        _lastFetch = DateTime.UtcNow;
        _fetchLat = sim.Lat;
        _fetchLon = sim.Lon;
        _fetchSim = simKey;
        var j = Api.ParkedAsync(sim.Lat, sim.Lon, ct).GetAwaiter().GetResult();

        var airports = (j?["airports"] as JsonArray ?? [])
            .Select(a => (a: (string?)a?["icao"], e: (double?)(a?["elev_ft"] ?? 0) ?? 0))
            .Where(a => !string.IsNullOrEmpty(a.a)).ToList();
        var key = string.Join(",", airports.Select(a => a.a));
        // The key keeps the response's order, so the same airports listed in another order also
        // clear the hides.
        if (key != _airportsKey) { lock (_gate) _hidden.Clear(); _airportsKey = key; }
        if (airports.Count == 0) { Clear("No company aircraft parked nearby"); return; }

        var pilot = (j?["pilot"] as JsonArray ?? []).Select(x => (airport: (string?)x?["airport"],
            p: new ParkedLayout.PilotParked((string?)x?["reg"] ?? "", (string?)x?["type"] ?? "", (string?)x?["airline"] ?? "",
                (double?)(x?["lat"] ?? 0) ?? 0, (double?)(x?["lon"] ?? 0) ?? 0, (double?)x?["hdg"], (double?)x?["alt_ft"]))).ToList();
        var ai = (j?["ai"] as JsonArray ?? []).Select(x => (airport: (string?)x?["airport"],
            a: new ParkedLayout.AiIdle((string?)x?["reg"] ?? "", (string?)x?["type"] ?? "", (string?)x?["airline"] ?? "",
                (bool?)x?["cargo"] ?? false))).ToList();
        var assigned = j?["assigned_stands"] as JsonObject; // ICAO → this booking's stand, per airport in the response
        var mine = MyStand?.Invoke();
        var placed = new List<(TrafficSample Sample, ParkedPlacement Where)>();
        var usedId = new HashSet<int>();                  // unique within this fetch
        var noGates = 0;
        foreach (var (icao, elev) in airports)
        {
            var spots = StandMap.Spots(icao!, simKey);
            if (spots.Count == 0) { noGates++; continue; }
            // Stands held for this booking stay empty — nobody else sits on them.
            var held = (assigned?[icao!] as JsonArray ?? []).Select(x => (string?)x).Where(x => !string.IsNullOrEmpty(x)).ToList();
            // The booking's own stand is held at every airport in the response.
            if (!string.IsNullOrEmpty(mine)) held.Add(mine);
            foreach (var w in ParkedLayout.Place(icao!, spots, pilot.Where(x => x.airport == icao).Select(x => x.p),
                         ai.Where(x => x.airport == icao).Select(x => x.a), held, elev))
            {
                // Ids fall between 1,600,000,000 and 1,999,999,999, below int.MaxValue. A
                // registration keeps its id across fetches unless two hash alike. Then the later
                // one in placement order takes the next free number.
                int id = IdBase + (int)(ParkedLayout.Hash(w.Reg) % 400000000);
                while (!usedId.Add(id)) id++;
                placed.Add((new TrafficSample
                {
                    Id = id, Callsign = w.Reg, Type = w.Type, Airline = w.Airline, Reg = w.Reg,
                    Sim = "parked", Ai = !w.FromPilot, Parked = true, OnGround = true,
                    Lat = w.Lat, Lon = w.Lon, AltFt = w.AltFt, AglFt = 0,
                    Hdg = w.Hdg, Gear = 1, Lights = 0, At = DateTime.UtcNow,
                }, w));
            }
        }
        // The whole list is swapped under the lock, so Snapshot sees either the old set or the new
        // one.
        lock (_gate) _placed = placed;
        Status = placed.Count > 0
            ? $"{placed.Count} company aircraft parked nearby"
            : noGates > 0 ? "Your scenery doesn't give stand positions here, so parked aircraft aren't shown"
                          : "No company aircraft parked nearby";
        Log.Info($"Parked aircraft at {key}: {placed.Count} placed ({placed.Count(x => x.Where.FromPilot)} parked by pilots) " +
                 $"from {pilot.Count} pilot-parked and {ai.Count} idle AI");
    }

    /// The placed parked aircraft, minus those that are really the own plane or live traffic.
    /// A parked aircraft whose registration is on the air right now is the same plane, not a
    /// second one. One with the own aircraft or a taxiing pilot on its stand is hidden until
    /// the airport set changes.
    public List<(TrafficSample Sample, TrafficPose Pose)> Snapshot(
        DateTime nowUtc, IEnumerable<(TrafficSample, TrafficPose)>? live)
    {
        var placed = new List<(TrafficSample Sample, TrafficPose Pose)>();
        if (!Settings.Current.ShowParked) return placed;

        var sim = SimManager.Current?.Last;
        var own = (OwnReg?.Invoke() ?? "").Trim();
        var mySpan = StandFinder.SpanOf(OwnType?.Invoke());
        // Live non-parked traffic — registration and taxi checks both need it.
        var liveNonParked = new List<(TrafficSample, TrafficPose)>();
        foreach (var x in live ?? Enumerable.Empty<(TrafficSample, TrafficPose)>())
            if (!x.Item1.Parked) liveNonParked.Add(x);

        lock (_gate)
        {
            foreach (var (sampleRaw, whereRaw) in _placed)
            {
                var s = sampleRaw; var where = whereRaw;
                if (_hidden.Contains(s.Reg)) continue;
                if (own.Length > 0 && string.Equals(own, s.Reg, StringComparison.OrdinalIgnoreCase)) { continue; }
                // Own aircraft on this stand — size-aware threshold.
                var spanP = StandFinder.SpanOf(s.Type);
                // This is the distance in metres under which the own plane counts as on this
                // stand: 90% of the two wingspans' average, never under 20. Spans 36 and 60 give
                // 43.2. Two spans of 10 give 9, so the floor of 20 applies.
                var need = Math.Max(20, (spanP + mySpan) / 2 * 0.9);
                // Without a sim position this check is skipped.
                if (sim is not null && ParkedLayout.DistM(sim.Lat, sim.Lon, s.Lat, s.Lon) < need)
                { _hidden.Add(s.Reg); Log.Info($"Parked {s.Reg} at {where.Airport} stand {where.Stand} hidden: your aircraft is there"); continue; }
                var matched = false;
                var spanL = spanP;
                foreach (var (lsRaw, lpRaw) in liveNonParked)
                {
                    var ls = lsRaw; var lp = lpRaw;
                    // A registration match drops the aircraft only from this snapshot. It is not
                    // added to _hidden, so it shows again once that live aircraft is gone.
                    if (!string.IsNullOrEmpty(ls.Reg) && string.Equals(ls.Reg, s.Reg, StringComparison.OrdinalIgnoreCase))
                    { matched = true; break; }
                    // Only human pilots on the ground can hide a parked aircraft, and AI and
                    // airborne traffic are ignored. A hit hides it until the airport set changes.
                    if (!ls.Ai && ls.OnGround) // a pilot on the ground at this stand
                    { need = Math.Max(20, (spanL + StandFinder.SpanOf(ls.Type)) / 2 * 0.9);
                      if (ParkedLayout.DistM(lp.Lat, lp.Lon, s.Lat, s.Lon) >= need) continue;
                      _hidden.Add(s.Reg); matched = true;
                      break; }
                }
                if (matched) continue;
                // TrafficSample is a class, so this stamps the stored sample itself with the
                // snapshot time.
                s.At = nowUtc;
                placed.Add((s, new TrafficPose { Lat = s.Lat, Lon = s.Lon, AltFt = s.AltFt, Hdg = s.Hdg }));
            }
        }
        return placed;
    }
}
