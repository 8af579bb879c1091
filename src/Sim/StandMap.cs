/*
 * Returns a sim's positioned parking spots for an airport, reading them through MsfsStandMap or
 * XPlaneStands and caching each result per sim and ICAO for ten minutes.
 */
using WelneRix.Core;

namespace WelneRix.Sim;

/// <summary>Where the parking spots are, in the sim's own scenery. Only the spots that have a
/// position.</summary>
public static class StandMap
{
    /// <summary>Airports stay in memory for ten minutes.</summary>
    private static readonly Dictionary<string, (DateTime At, List<ParkingSpot> Spots)> _cache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _gate = new();

    public static List<ParkingSpot> Spots(string icao, string simKey)
    {
        if (string.IsNullOrWhiteSpace(icao)) return new();
        var key = simKey + ":" + icao;
        // The lock covers only the cache, so two callers that miss at the same time both read from
        // the sim.
        lock (_gate)
            if (_cache.TryGetValue(key, out var hit) && (DateTime.UtcNow - hit.At).TotalMinutes < 10)
                return hit.Spots;

        List<ParkingSpot> spots;
        try
        {
            spots = simKey switch
            {
                "msfs"   => MsfsStandMap.Read(icao),
                "xplane" => XPlaneStands.Read(icao),
                _        => new List<ParkingSpot>(),
            };
        }
        catch (Exception ex) { Log.Warn($"Couldn't read the stand positions at {icao}", ex); spots = new(); }

        // Failed reads and unknown sims are cached as empty lists too, so they are not retried for
        // ten minutes.
        spots = spots.Where(s => s.HasPosition).ToList();
        lock (_gate) _cache[key] = (DateTime.UtcNow, spots);
        return spots;
    }
}
