// Stand-in for the airline's server (stubs/Server): messages. Each pilot's messages are kept in memory and
// delivered after the last id the program has seen. A message addressed by callsign goes to the pilot flying
// that callsign and carries that flight's id; the airline's dispatch puts one on a flight with Dispatch.
using System.Text.Json.Nodes;

public static class Messages
{
    static readonly List<JsonObject> All = new();     // {id, to, from, from_name, text, at, flight_id}
    static int _next = 1;

    static JsonObject Add(string to, string from, string? fromName, string text, int? flightId)
    {
        var m = new JsonObject
        {
            ["id"] = _next++, ["to"] = to, ["from"] = from, ["from_name"] = fromName, ["text"] = text,
            ["at"] = DateTime.UtcNow.ToString("o"), ["flight_id"] = flightId,
        };
        All.Add(m);
        return m;
    }

    /// <summary>The airline's dispatch writes to a flight; it goes to the flight's captain.</summary>
    public static void Dispatch(int flightId, string text)
    {
        lock (ServerState.Gate)
        {
            var f = ServerState.Flight(flightId) ?? throw new ArgumentException($"No flight {flightId}.");
            Add(f.Pilot, f.Airline + " OPS", "Dispatch", text, f.Id);
        }
    }

    public static void Map(RouteGroupBuilder g)
    {
        StubServer.On(g, "GET", "messages", c =>
        {
            int since = int.Parse(c.Q("since") ?? "0");
            return new JsonObject
            { ["messages"] = new JsonArray(All.Where(m => (string?)m["to"] == c.User && (int)m["id"]! > since).Select(m => m.DeepClone()).ToArray()) };
        });
        StubServer.On(g, "POST", "messages", c =>
        {
            var to = ((string?)c.Body["to"])?.Trim() ?? "";
            var f = ServerState.Flights.FirstOrDefault(x => x.Status == "active" && string.Equals(x.Callsign, to, StringComparison.OrdinalIgnoreCase));
            var p = f is null ? ServerState.Pilot(to) : null;
            if (f is null && p is null) return StubServer.Err(404, $"There's no pilot or flight {to}.");
            var m = Add(f?.Pilot ?? (string)p!["username"]!, c.User, (string?)c.Me["name"], (string?)c.Body["text"] ?? "", f?.Id);
            return new JsonObject { ["id"] = (int)m["id"]! };
        });
    }
}
