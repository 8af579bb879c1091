// Stand-in for the airline's back-end server (stubs/Server): its in-memory state, seeded from the
// sample data in data.json. Everything the program sends (flights, positions, PIREPs, crew) is kept here
// for as long as the process runs. Callers hold `lock (ServerState.Gate)` while they read or change it.
using System.Text.Json.Nodes;

public class FlightRec
{
    public int Id;
    public string Pilot = "";                     // the captain's username
    public string Status = "active";              // active | completed | cancelled
    public JsonObject Route = new();
    public JsonObject Aircraft = new();
    public JsonObject? Ofp;                       // as sent at the start (Ofp.ForServer)
    public JsonObject? SharedOfp;                 // the whole OFP, as sent with a crew invite
    public JsonObject? Cargo;
    public JsonObject? Lessee;                    // the wet-lease airline the flight is flown for
    public string? Callsign, FlightNumber, Airline, OnBehalf, Sim, AircraftTitle, Stand;
    public DateTime StartedAt = DateTime.UtcNow;
    public DateTime? CompletedAt;
    public SortedDictionary<int, JsonObject> Positions = new();
    public JsonObject? Pirep;
    public List<JsonObject> Crew = new();         // {username, name, role, captain}
    public List<JsonObject> Actions = new();      // {id, kind, by}
    public string Dep => (string?)Route["dep"] ?? "";
    public string Arr => (string?)Route["arr"] ?? "";
    public bool Member(string user) => Crew.Any(c => (string?)c["username"] == user);
}

public static class ServerState
{
    public static readonly object Gate = new();
    public static JsonObject Data = Load("data.json");
    public static readonly Dictionary<string, string> Tokens = new();     // token -> username
    public static readonly List<FlightRec> Flights = new();
    public static readonly List<JsonObject> Invites = new();              // {invite_id, flight_id, from, to, role, status, expires}
    public static readonly List<JsonObject> Reports = new();              // {username, kind, text}
    public static readonly Dictionary<string, JsonObject> Plans = new();  // username -> plan of the latest booking call, for SimBrief's fetch
    private static int _nextFlight = 1000, _nextInvite = 1, _nextAction = 1;

    public static JsonObject Load(string name)
    {
        using var s = typeof(ServerState).Assembly.GetManifestResourceStream(name)!;
        return JsonNode.Parse(s)!.AsObject();
    }

    /// <summary>The username a token signs in, or null (the relays use this too).</summary>
    public static string? PilotOfToken(string? token)
    { lock (Gate) return token != null && Tokens.TryGetValue(token, out var u) ? u : null; }

    /// <summary>The signed-in username of a request (Bearer token), or null.</summary>
    public static string? Me(HttpContext ctx)
    {
        var h = ctx.Request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? PilotOfToken(h[7..].Trim()) : null;
    }

    public static IEnumerable<JsonObject> All(string key) => (Data[key] as JsonArray ?? new()).OfType<JsonObject>();
    public static JsonObject? Find(string key, string field, string? value) =>
        All(key).FirstOrDefault(o => string.Equals(o[field]?.ToString(), value, StringComparison.OrdinalIgnoreCase));
    public static JsonObject? Pilot(string? username) => Find("pilots", "username", username);
    public static JsonObject? Airport(string? icao) => Find("airports", "icao", icao);
    public static JsonObject? AircraftById(int id) => Find("aircraft", "id", id.ToString());
    public static JsonObject? Fleet(int? id) => Find("fleets", "id", id?.ToString());
    public static FlightRec? Flight(int id) => Flights.FirstOrDefault(f => f.Id == id);
    public static FlightRec? ActiveOf(string user) => Flights.FirstOrDefault(f => f.Status == "active" && f.Pilot == user);

    public static FlightRec NewFlight() { var f = new FlightRec { Id = _nextFlight++ }; Flights.Add(f); return f; }
    public static int NextInvite() => _nextInvite++;
    public static int NextAction() => _nextAction++;

    public static List<int> Ints(JsonNode? n) => (n as JsonArray ?? new()).Select(x => (int)x!).ToList();
    public static List<string> Strs(JsonNode? n) => (n as JsonArray ?? new()).Select(x => (string)x!).ToList();

    /// <summary>Great-circle distance in nautical miles.</summary>
    public static double Nm(double lat1, double lon1, double lat2, double lon2)
    {
        double r = Math.PI / 180, dLat = (lat2 - lat1) * r, dLon = (lon2 - lon1) * r;
        double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 3440.065 * 2 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    public static double? Nm(string? a, string? b) => Airport(a) is { } x && Airport(b) is { } y
        ? Math.Round(Nm((double)x["lat"]!, (double)x["lon"]!, (double)y["lat"]!, (double)y["lon"]!)) : null;
}
