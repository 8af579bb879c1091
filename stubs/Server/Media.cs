// Stand-in for the airline's server (stubs/Server): the audio manifests and their media files. The files are
// tiny silent WAVs made on first use (one per path, each a little different in length), so every manifest
// entry carries a real sha256 that the program checks after downloading.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

public static class Media
{
    static readonly Dictionary<string, byte[]> Files = new();   // "kind/path" -> bytes
    /// <summary>A "kind/path" served with one byte changed (its manifest sha256 stays), so a test sees a bad download refused.</summary>
    public static string? Damage;
    static readonly string[] Phrases = { "fallbackerror", "flight", "to", "finalcallattention", "finalcallboarding", "welcome", "remainseated",
        "invitegroup", "for", "group1priority", "passandpassport", "alsoknownas", "and", "operatedby", "pleasenoteoperatedby", "onbehalfof" };

    /// <summary>A manifest entry {path, sha256} for one media file of this kind (announcements, gate, cabin-crew).</summary>
    public static JsonObject Clip(string kind, string path)
    {
        byte[] b;
        lock (Files) if (!Files.TryGetValue(kind + "/" + path, out b!)) Files[kind + "/" + path] = b = Wav(800 + path.Sum(ch => ch) % 800);
        return new JsonObject { ["path"] = path, ["sha256"] = Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant() };
    }

    /// <summary>A silent 8 kHz 16-bit mono WAV of n samples.</summary>
    static byte[] Wav(int n)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + n * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(n * 2); w.Write(new byte[n * 2]);
        w.Flush();
        return ms.ToArray();
    }

    static JsonObject Named(string kind, IEnumerable<string> names, Func<string, string> path) =>
        new(names.Select(n => KeyValuePair.Create(n, (JsonNode?)Clip(kind, path(n)))));

    public static void Map(RouteGroupBuilder g)
    {
        StubServer.On(g, "GET", "flights/{id}/announcements", c =>
        {
            if (ServerState.Flight(c.Id) is not { } f || !f.Member(c.User)) return StubServer.Err(404, "No such flight.");
            bool cargo = (string?)f.Aircraft["role"] == "cargo";
            return new JsonObject
            {
                ["cargo"] = cargo, ["max_pax"] = f.Aircraft["max_pax"]?.DeepClone(),
                ["slots"] = new JsonObject(Enumerable.Range(1, cargo ? 0 : 8).Select(i =>
                    KeyValuePair.Create(i.ToString(), (JsonNode?)new JsonArray(Clip("announcements", $"{f.Airline}/slot{i}.wav"))))),
                ["ambiance"] = cargo ? new JsonObject() : new JsonObject
                {
                    ["boarding"] = new JsonArray(Clip("announcements", "ambiance/boarding.wav")),
                    ["deboarding"] = new JsonArray(Clip("announcements", "ambiance/deboarding.wav")),
                },
            };
        });
        StubServer.On(g, "GET", "flights/{id}/gate-announcements", c =>
        {
            if (ServerState.Flight(c.Id) is not { } f || !f.Member(c.User)) return StubServer.Err(404, "No such flight.");
            string Digits(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());
            var codeshares = ServerState.Strs(ServerState.Find("routes", "id", f.Route["id"]?.ToString())?["codeshares"]);
            // A wet lease is sold as the lessee's flight and operated by the aircraft's airline.
            var brand = (string?)f.Lessee?["code"] ?? f.Airline;
            return new JsonObject
            {
                ["airline"] = brand, ["flight_digits"] = Digits(f.FlightNumber), ["nova"] = false, ["wet_lease"] = f.Lessee is not null,
                ["cargo"] = (string?)f.Aircraft["role"] == "cargo",
                ["airline_clip"] = Clip("gate", $"airlines/{brand}.wav"), ["dest_clip"] = Clip("gate", $"airports/{f.Arr}.wav"),
                ["operator_clip"] = f.Lessee is null ? null : Clip("gate", $"airlines/{f.Airline}.wav"),
                ["codeshares"] = new JsonArray(codeshares.Select(cs => (JsonNode)new JsonObject
                { ["flight_digits"] = Digits(cs), ["airline_clip"] = Clip("gate", $"airlines/{new string(cs.TakeWhile(char.IsLetter).ToArray())}.wav") }).ToArray()),
                ["phrases"] = Named("gate", Phrases, n => $"phrases/{n}.wav"),
                ["digits"] = Named("gate", Enumerable.Range(0, 10).Select(i => i.ToString()), d => $"digits/{d}.wav"),
                ["nova_clips"] = new JsonObject(),
            };
        });
        StubServer.On(g, "GET", "cabin-crew", c => new JsonObject
        {
            ["voices"] = new JsonArray(ServerState.Strs(ServerState.Data["cabin_crew"]).Select(n => (JsonNode)new JsonObject
            { ["name"] = n, ["files"] = Named("cabin-crew", Enumerable.Range(0, 13).Select(i => i.ToString()), k => $"{n}/{k}.wav") }).ToArray()),
        });
        g.MapGet("media/{kind}/{**path}", (string kind, string path, HttpContext ctx) =>
        {
            if (ServerState.Me(ctx) is null) return StubServer.Err(401, "Your sign-in has expired - please sign in again.");
            lock (Files)
            {
                if (!Files.TryGetValue(kind + "/" + path, out var b)) return StubServer.Err(404, "No such file.");
                if (Damage == kind + "/" + path) { b = (byte[])b.Clone(); b[^1] ^= 0xFF; }
                return Results.File(b, "audio/wav");
            }
        });
    }
}
