using WelneRix.Core;

namespace WelneRix.Sim;

/// <summary>A parking spot read from the scenery, with how big the aircraft it suits is.</summary>
public class ParkingSpot
{
  public string Name = "";
  public string Kind = "";         // gate | ramp | cargo | ga
  public bool Jets = true;
  public bool Heavy = true;
  public bool Turboprops = true;
  public double Lat = double.NaN;
  public double Lon = double.NaN;
  public double Hdg = double.NaN;
  public double RadiusM;            // the spot's radius in metres (0 when unknown)
  public char SizeCode;             // the bay's reference code, A through F going up (0 when unknown)
  public bool HasPosition => !double.IsNaN(Lat) && !double.IsNaN(Lon);
}

/// <summary>
/// Picks parking stands that suit a filed aircraft type, from the scenery of the sim that is running.
/// Spots too small for the wingspan, GA spots and unnamed spots are dropped; the rest are ranked
/// gate before ramp for passenger flights and cargo before ramp for cargo flights, then in an
/// order that differs per flight.
/// </summary>
public static class StandFinder
{
  // Wingspan in metres for a filed type, 36 when the table doesn't list it.
  public static double SpanOf(string? type)
    => Span.TryGetValue(type ?? "", out var s) ? s : 36;

  public static bool IsTurboprop(string? type)
    => Turboprop.Contains(type ?? "");

  // Whether a spot suits the airframe - the same test Pick filters on.
  public static bool Fits(ParkingSpot s, string? type)
  {
    // An unlisted type counts as 36 m, which asks for code 'D'.
    var span = SpanOf(type);
    // Same 52 m boundary as code 'E'; a B764 at 51.9 m is not heavy.
    var heavy = span >= 52;     // 747 / A380 / A350 - the wide end of the table
    var prop = IsTurboprop(type);
    if (string.IsNullOrWhiteSpace(s.Name) || s.Kind == "ga") return false;
    // Radius 0 means unknown and passes; otherwise it must reach half the span less 1 m, e.g. an
    // A320 (35.8 m) needs 16.9 m.
    if (s.RadiusM > 0 && s.RadiusM < span / 2 - 1) return false;
    // Codes compare as chars, 'A' lowest, and 0 skips the test. A B744 (64.4 m) needs 'E', so a
    // 'D' bay is dropped.
    if (s.SizeCode != 0 && s.SizeCode < SizeCodeFor(span)) return false;
    return prop ? s.Turboprops || s.Jets : heavy ? s.Heavy : s.Jets || s.Heavy;
  }

  // The bay size a wingspan asks for (the airport reference code's wingspan letters).
  public static char SizeCodeFor(double span)
    => span < 15 ? 'A' : span < 24 ? 'B' : span < 36 ? 'C' : span < 52 ? 'D' : span < 65 ? 'E' : 'F';

  /// <summary>
  /// The aerodrome's usable spots, ordered best-first for this aircraft. Never throws and never
  /// returns null - an unreadable scenery is an empty list.
  /// </summary>
  public static List<string> Candidates(string? icao, string? type, bool cargo, int seed)
  {
    var all = new List<ParkingSpot>();
    try
    {
      all = (SimManager.Current?.SimKey ?? "") switch
      {
        "msfs" => MsfsStands.Read(icao),
        "xplane" => XPlaneStands.Read(icao),
        _ => []
      };
    }
    catch (Exception e) { Log.Warn("Couldn't read the stands at " + icao + " from the scenery", e); }
    // If reading threw, all is still the empty list, so the result is empty rather than null.
    return Pick(all, type, cargo, seed);
  }

  /// <summary>The pure ranking, given already-read spots, so it can run off the game thread.</summary>
  public static List<string> Pick(List<ParkingSpot> spots, string? type, bool cargo, int seed)
  {
    var span = SpanOf(type);
    var need = SizeCodeFor(span);
    var heavy = span >= 52; // 747 / A380 / A350 - the wide end of the table
    var prop = Turboprop.Contains(type ?? "");
    // These filters mirror Fits and must change with it. Dedupe runs after filtering, keeping the
    // first fitting spot per case-insensitive name. Unranked kinds sort last, and so do cargo
    // spots on passenger flights. Ties break by Mix, and at most 80 names come back.
    return spots
      .Where(s => !string.IsNullOrWhiteSpace(s.Name) && s.Kind != "ga")
      .Where(s => s.RadiusM <= 0 || s.RadiusM >= span / 2 - 1)
      .Where(s => s.SizeCode == 0 || s.SizeCode >= need)
      .Where(s => prop ? s.Turboprops || s.Jets
        : heavy ? s.Heavy : s.Jets || s.Heavy)
      .GroupBy(s => s.Name.ToUpperInvariant()).Select(g => g.First())
      .OrderBy(s => cargo ? s.Kind == "cargo" ? 0 : s.Kind == "ramp" ? 1 : 2 : s.Kind == "gate" ? 0 : s.Kind == "ramp" ? 1 : 3)
      .ThenBy(s => Mix(seed, s.Name))
      .Take(80)
      .Select(s => s.Name).ToList();
  }

  // FNV-1a over the name, the seed folded through it, then a splitmix finish - stable per flight,
  // different per flight, no RNG state to keep.
  private static uint Mix(int seed, string name)
  {
    unchecked
    {
      // Unchecked lets the multiplies wrap instead of throwing in checked builds.
      uint h = 2166136261 ^ (uint)seed;
      // Uppercased like the dedupe key, so the rank doesn't depend on the name's case.
      foreach (var c in name.ToUpperInvariant()) { h ^= c; h *= 16777619; }
      h ^= h >> 15; h *= 0x2c1b3c6d; h ^= h >> 12;
      return h;
    }
  }

  // Wingspans in metres by filed ICAO type code; SpanOf's 36 default covers the rest.
  private static readonly Dictionary<string, double> Span = new(StringComparer.OrdinalIgnoreCase)
  {
    ["A318"] = 34.1, ["A319"] = 35.8, ["A320"] = 35.8, ["A20N"] = 35.8, ["A321"] = 35.8, ["A21N"] = 35.8,
    ["A332"] = 60.3, ["A333"] = 60.3, ["A338"] = 64, ["A339"] = 64, ["A359"] = 64.8, ["A35K"] = 64.8,
    ["A388"] = 79.8, ["A306"] = 44.8, ["A310"] = 43.9, ["A343"] = 60.3, ["A346"] = 63.5,
    ["BCS1"] = 35.1, ["BCS3"] = 35.1,
    ["B736"] = 34.3, ["B737"] = 35.8, ["B738"] = 35.8, ["B739"] = 35.8, ["B37M"] = 35.9, ["B38M"] = 35.9, ["B39M"] = 35.9, ["B3XM"] = 35.9,
    ["B752"] = 38, ["B753"] = 38, ["B762"] = 47.6, ["B763"] = 47.6, ["B764"] = 51.9,
    ["B742"] = 59.6, ["B744"] = 64.4, ["B748"] = 68.4,
    ["B772"] = 60.9, ["B77L"] = 64.8, ["B77W"] = 64.8, ["B778"] = 71.8, ["B779"] = 71.8,
    ["B788"] = 60.1, ["B789"] = 60.1, ["B78X"] = 60.1,
    ["E170"] = 26, ["E75L"] = 26, ["E190"] = 28.7, ["E195"] = 28.7, ["E290"] = 33.7, ["E295"] = 35.1,
    ["CRJ7"] = 23.2, ["CRJ9"] = 24.9, ["CRJX"] = 26.2, ["AT72"] = 27.1, ["AT76"] = 27.1, ["DH8D"] = 28.4, ["C919"] = 35.8, ["ARJ1"] = 27.3, ["MD11"] = 51.7
  };

  /// <summary>
  /// AT45 and DH8C have no span entry, so they rank as 36 m turboprops.
  /// </summary>
  private static readonly HashSet<string> Turboprop = new(StringComparer.OrdinalIgnoreCase)
    { "AT72", "AT76", "DH8D", "AT45", "DH8C" };
}
