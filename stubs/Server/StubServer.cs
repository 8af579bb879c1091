// Stand-in for the airline's back-end server (see README): a plain ASP.NET Core app on 127.0.0.1 that
// answers every HTTP call of the program's Api class from the in-memory ServerState, serves the audio
// media and SimBrief's OFP fetch (the pilot's latest booked plan over simbrief-ofp.json), and hosts the two
// WebSocket relays (Relays.cs).
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
using System.Text.Json.Nodes;

public static class StubServer
{
    public static async Task Main(string[] args)
    {
        int i = Array.IndexOf(args, "--urls");
        await Create(i >= 0 && i + 1 < args.Length ? args[i + 1] : "http://127.0.0.1:5080").RunAsync();
    }

    /// <summary>The server on this 127.0.0.1 address, not yet started.</summary>
    public static WebApplication Create(string url)
    {
        if (!new Uri(url).IsLoopback) throw new ArgumentException("The stand-in server listens on 127.0.0.1 only.");
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var api = app.MapGroup("/api/v2");
        MapAccount(api);
        MapPlanning(api);
        MapFlights(api);
        MapCrew(api);
        Media.Map(api);
        Messages.Map(api);
        // Always answers in JSON, unlike SimBrief's fetcher, which gives XML unless a json
        // parameter is asked for. userid and username are both matched against the same list of
        // the pilot's SimBrief ids, where SimBrief treats them as different keys. The OFP comes
        // from the pilot's latest booking call in ServerState.Plans, not from a plan generated at
        // SimBrief.
        app.MapGet("/api/xml.fetcher.php", (HttpContext ctx) =>
        {
            var id = ctx.Request.Query["userid"].FirstOrDefault() ?? ctx.Request.Query["username"].FirstOrDefault();
            lock (ServerState.Gate)
            {
                var pilot = ServerState.All("pilots").FirstOrDefault(p => ServerState.Strs(p["simbrief"]).Contains(id ?? "", StringComparer.OrdinalIgnoreCase));
                if (pilot is null) return Results.Json(new JsonObject { ["fetch"] = new JsonObject { ["status"] = "Error: Unknown UserID" } }, statusCode: 400);
                if (!ServerState.Plans.TryGetValue((string)pilot["username"]!, out var plan))
                    return Results.Json(new JsonObject { ["fetch"] = new JsonObject { ["status"] = "Error: No flight plan on file for the specified User ID" } }, statusCode: 400);
                return Results.Json(Ofp(plan, id!));
            }
        });
        Relays.Map(app, ServerState.PilotOfToken);
        return app;
    }

    /// <summary>The OFP SimBrief would generate from this plan: simbrief-ofp.json with the plan's airports, aircraft, flight and passengers, generated now.</summary>
    static JsonObject Ofp(JsonObject plan, string id)
    {
        var ofp = ServerState.Load("simbrief-ofp.json");
        ofp.Remove("_about");
        ofp["fetch"]!["userid"] = id;
        ofp["params"]!["time_generated"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        foreach (var (key, icao) in new[] { ("origin", (string?)plan["dep"]), ("destination", (string?)plan["arr"]) })
        {
            var a = ServerState.Airport(icao);
            foreach (var (field, value) in new[] { ("icao_code", icao), ("pos_lat", $"{a?["lat"]}"), ("pos_long", $"{a?["lon"]}"), ("elevation", $"{a?["elev_ft"]}") })
                ofp[key]![field] = value;
        }
        var fn = (string?)plan["flight_number"] ?? "";
        var airline = (string?)plan["airline"] ?? "";
        ofp["general"]!["icao_airline"] = airline;
        ofp["general"]!["flight_number"] = fn.StartsWith(airline) ? fn[airline.Length..] : fn;
        (ofp["aircraft"]!["icaocode"], ofp["aircraft"]!["name"], ofp["aircraft"]!["reg"]) = (C(plan["type_code"]), C(plan["type_name"]), C(plan["registration"]));
        ofp["atc"]!["callsign"] = C(plan["callsign"]);
        foreach (var key in new[] { "pax_count", "bag_count" }) ofp["weights"]![key] = $"{plan["pax"] ?? 0}";
        return ofp;
    }

    // ---------------------------------------------------------------- plumbing

    public record Call(HttpContext Ctx, string User, JsonObject Body)
    {
        public string? Q(string key) => Ctx.Request.Query[key].FirstOrDefault() is { Length: > 0 } v ? v : null;
        public int Id => int.Parse((string)Ctx.Request.RouteValues["id"]!);
        public JsonObject Me => ServerState.Pilot(User)!;
    }

    /// <summary>Maps one call: reads the JSON body, checks the Bearer token (unless anon), and runs the handler under the state lock.</summary>
    public static void On(IEndpointRouteBuilder g, string method, string path, Func<Call, object?> handler, bool anon = false) =>
        g.MapMethods(path, [method], async (HttpContext ctx) =>
        {
            JsonObject body = new();
            if (ctx.Request.HasJsonContentType()) try { body = await ctx.Request.ReadFromJsonAsync<JsonObject>() ?? new(); } catch { }
            var user = ServerState.Me(ctx);
            if (user is null && !anon) return Err(401, "Your sign-in has expired - please sign in again.");
            lock (ServerState.Gate)
                return handler(new Call(ctx, user ?? "", body)) switch { IResult r => r, JsonNode n => Results.Json(n), _ => Results.Json(new JsonObject { ["ok"] = true }) };
        });

    public static IResult Err(int status, string message) => Results.Json(new JsonObject { ["error"] = message }, statusCode: status);
    static JsonNode? C(JsonNode? n) => n?.DeepClone();
    static JsonArray Arr(IEnumerable<JsonNode?> items) => new(items.ToArray());

    static JsonObject PilotJson(JsonObject p) => new()
    { ["username"] = C(p["username"]), ["name"] = C(p["name"]), ["current_airport"] = C(p["current_airport"]), ["pilot_airlines"] = C(p["pilot_airlines"]) };

    static JsonObject AirportJson(JsonObject a) => new() { ["icao"] = C(a["icao"]), ["name"] = C(a["name"]), ["lat"] = C(a["lat"]), ["lon"] = C(a["lon"]) };

    static JsonArray FleetsJson(JsonNode? ids) => Arr(ServerState.Ints(ids).Select(i => C(ServerState.Fleet(i))));

    static JsonObject RouteJson(JsonObject r)
    {
        var (d, a) = (ServerState.Airport((string?)r["dep"]), ServerState.Airport((string?)r["arr"]));
        return new()
        {
            ["id"] = C(r["id"]), ["airline"] = C(r["airline"]), ["flight_number"] = C(r["flight_number"]), ["callsign"] = C(r["callsign"]),
            ["dep"] = C(r["dep"]), ["dep_name"] = C(d?["name"]), ["dep_lat"] = C(d?["lat"]), ["dep_lon"] = C(d?["lon"]),
            ["arr"] = C(r["arr"]), ["arr_name"] = C(a?["name"]), ["arr_lat"] = C(a?["lat"]), ["arr_lon"] = C(a?["lon"]),
            ["distance_nm"] = ServerState.Nm((string?)r["dep"], (string?)r["arr"]), ["block_minutes"] = C(r["block_minutes"]),
            ["fleets"] = FleetsJson(r["fleets"]),
            ["also_sold_as"] = ServerState.Strs(r["codeshares"]) is { Count: > 0 } cs ? string.Join(" / ", cs) : null,
        };
    }

    static JsonObject AircraftJson(JsonObject ac, string? dep)
    {
        var fleet = ServerState.Fleet((int?)ac["fleet_id"]);
        var at = (string?)ac["current_airport"];
        var o = new JsonObject
        {
            ["id"] = C(ac["id"]), ["registration"] = C(ac["registration"]), ["name"] = C(fleet?["name"]), ["type_code"] = C(fleet?["type_code"]),
            ["fleet_name"] = C(fleet?["name"]), ["airline"] = C(ac["airline"]), ["current_airport"] = at, ["at_location"] = at,
            ["at_departure"] = string.Equals(at, dep, StringComparison.OrdinalIgnoreCase),
            ["in_use"] = (bool?)ac["in_use"] == true, ["in_use_by"] = C(ac["in_use_by"]),
        };
        foreach (var k in new[] { "max_pax", "max_freight_kg", "role", "tech_state", "tech_until", "defects" }) o[k] = C(ac[k]);
        return o;
    }

    // ---------------------------------------------------------------- account

    static void MapAccount(RouteGroupBuilder g)
    {
        On(g, "POST", "login", c =>
        {
            var p = ServerState.Pilot((string?)c.Body["username"]);
            if (p is null || (string?)p["pin"] != (string?)c.Body["pin"]) return Err(401, "Wrong username or PIN.");
            var token = Guid.NewGuid().ToString("N");
            ServerState.Tokens[token] = (string)p["username"]!;
            var first = (bool?)p["signed_in_before"] != true;
            p["signed_in_before"] = true;
            return new JsonObject { ["token"] = token, ["first_sign_in"] = first, ["pilot"] = PilotJson(p) };
        }, anon: true);
        On(g, "GET", "me", c => PilotJson(c.Me));
        On(g, "POST", "logout", c =>
        {
            foreach (var t in ServerState.Tokens.Where(t => t.Value == c.User).Select(t => t.Key).ToList()) ServerState.Tokens.Remove(t);
            return null;
        });
        On(g, "GET", "config", c => C(ServerState.Data["config"]), anon: true);
        On(g, "GET", "dnd", c => new JsonObject { ["on"] = (bool?)c.Me["dnd"] == true });
        On(g, "POST", "dnd", c => { c.Me["dnd"] = (bool?)c.Body["on"] == true; return new JsonObject { ["on"] = C(c.Me["dnd"]) }; });
        On(g, "POST", "teleport", c =>
        {
            if (ServerState.ActiveOf(c.User) is { } f) return Err(409, $"You have a flight in progress ({f.Callsign}) - finish or cancel it first.");
            if (ServerState.Airport((string?)c.Body["icao"]) is not { } a) return Err(404, $"No airport {(string?)c.Body["icao"]}.");
            c.Me["current_airport"] = C(a["icao"]);
            return new JsonObject { ["current_airport"] = C(a["icao"]) };
        });
        On(g, "POST", "reports", c =>
        {
            ServerState.Reports.Add(new JsonObject { ["username"] = c.User, ["kind"] = C(c.Body["kind"]), ["text"] = C(c.Body["text"]) });
            return new JsonObject { ["ok"] = true };
        });
    }

    // ---------------------------------------------------------------- routes and planning

    static List<string> Codes(string? q, JsonObject me) => q is null ? ServerState.Strs(me["pilot_airlines"])
        : q.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    static bool Is(JsonNode? n, string? v) => string.Equals((string?)n, v, StringComparison.OrdinalIgnoreCase);

    /// <summary>The next charter's flight number (and callsign) for this charter airline.</summary>
    static string CharterNumber(JsonObject ch) => $"{ch["icao_code"]}{900 + ServerState.Flights.Count(f => (bool?)f.Route["is_charter"] == true)}";

    static void MapPlanning(RouteGroupBuilder g)
    {
        On(g, "GET", "routes", c =>
        {
            var codes = Codes(c.Q("airline"), c.Me);
            var from = ServerState.All("routes").Where(r => c.Q("dep") is not { } d || Is(r["dep"], d)).ToList();
            var q = c.Q("q");
            var routes = from.Where(r => codes.Contains((string)r["airline"]!, StringComparer.OrdinalIgnoreCase)).Select(RouteJson)
                .Where(r => q is null || new[] { "arr", "arr_name", "flight_number", "callsign", "dep" }.Any(k => ((string?)r[k] ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)));
            return new JsonObject
            {
                ["routes"] = Arr(routes), ["current_airport"] = C(c.Me["current_airport"]),
                ["airlines"] = Arr(from.Select(r => (string)r["airline"]!).Distinct().Order().Select(x => (JsonNode)x)),
            };
        });
        On(g, "GET", "network", c =>
        {
            var routes = ServerState.All("routes").Where(r => Codes(c.Q("airline"), c.Me).Contains((string)r["airline"]!, StringComparer.OrdinalIgnoreCase)).ToList();
            var icaos = routes.SelectMany(r => new[] { (string)r["dep"]!, (string)r["arr"]! }).Distinct();
            return Arr(icaos.Select(i => ServerState.Airport(i)).OfType<JsonObject>().Select(a =>
            { var o = AirportJson(a); o["departures"] = routes.Count(r => Is(r["dep"], (string?)a["icao"])); return o; }));
        });
        On(g, "GET", "routes/{id}/aircraft", c =>
        {
            if (ServerState.Find("routes", "id", c.Id.ToString()) is not { } r) return Err(404, "No such route.");
            var fleets = ServerState.Ints(r["fleets"]);
            return Arr(ServerState.All("aircraft").Where(a => Is(a["airline"], (string?)r["airline"]) && fleets.Contains((int)a["fleet_id"]!))
                .Select(a => AircraftJson(a, (string?)r["dep"])));
        });
        On(g, "GET", "charters", c => Arr(ServerState.All("charters").Select(ch => new JsonObject
        {
            ["airline"] = C(ch["airline"]), ["name"] = C(ch["name"]), ["icao_code"] = C(ch["icao_code"]), ["fee_eur"] = C(ch["fee_eur"]),
            ["airports"] = Arr(ServerState.Strs(ch["airports"]).Select(ServerState.Airport).OfType<JsonObject>().Select(AirportJson)),
            ["fleets"] = FleetsJson(ch["fleets"]),
        })));
        On(g, "GET", "charters/{airline}/aircraft", c =>
        {
            if (ServerState.Find("charters", "airline", (string?)c.Ctx.Request.RouteValues["airline"]) is not { } ch) return Err(404, "No such charter airline.");
            var fleets = ServerState.Ints(ch["fleets"]);
            return Arr(ServerState.All("aircraft").Where(a => Is(a["airline"], (string?)ch["airline"]) && fleets.Contains((int)a["fleet_id"]!))
                .Select(a => AircraftJson(a, c.Q("dep"))));
        });
        On(g, "GET", "charter-check", c =>
        {
            var ch = ServerState.Find("charters", "airline", c.Q("airline"));
            var arr = ServerState.Airport(c.Q("arr"));
            string? error = ch is null ? "That airline doesn't fly charters."
                : !ServerState.Strs(ch["airports"]).Contains(c.Q("dep") ?? "", StringComparer.OrdinalIgnoreCase) ? $"{ch["name"]} doesn't fly charters from {c.Q("dep")}."
                : arr is null ? $"No airport {c.Q("arr")}."
                : Is(arr["icao"], c.Q("dep")) ? "Departure and arrival are the same airport." : null;
            if (error is null && c.Q("aircraft_id") is { } aid && ServerState.AircraftById(int.Parse(aid)) is { } ac)
                error = !ServerState.Ints(ch!["fleets"]).Contains((int)ac["fleet_id"]!) ? $"{ac["registration"]} isn't in this airline's charter fleets."
                    : !Is(ac["current_airport"], c.Q("dep")) ? $"{ac["registration"]} is at {ac["current_airport"]}, not {c.Q("dep")}."
                    : (bool?)ac["in_use"] == true ? $"{ac["registration"]} is in use." : null;
            if (error is not null) return new JsonObject { ["ok"] = false, ["error"] = error };
            var nm = ServerState.Nm(c.Q("dep"), c.Q("arr"));
            var number = CharterNumber(ch!);
            return new JsonObject
            {
                ["ok"] = true, ["callsign"] = number, ["flight_number"] = number, ["arr_name"] = C(arr!["name"]), ["arr_lat"] = C(arr["lat"]), ["arr_lon"] = C(arr["lon"]),
                ["distance_nm"] = nm, ["est_block_minutes"] = Math.Round((nm ?? 0) / 7.5 + 20),
            };
        });
        On(g, "GET", "wet-lease", c =>
        {
            var codes = Codes(c.Q("airlines"), c.Me);
            return Arr(ServerState.All("wet_lease").Where(l => ServerState.Strs(l["for_airlines"]).Intersect(codes, StringComparer.OrdinalIgnoreCase).Any())
                .Select(l => new JsonObject
                {
                    ["code"] = C(l["code"]), ["name"] = C(l["name"]),
                    ["routes"] = Arr((l["routes"] as JsonArray)!.OfType<JsonObject>().Select(w =>
                    {
                        var o = RouteJson(w);
                        o["est_block_minutes"] = Math.Round((((double?)o["distance_nm"]) ?? 0) / 7.5 + 20);
                        o.Remove("fleets"); o.Remove("airline"); o.Remove("callsign"); o.Remove("block_minutes");
                        return o;
                    })),
                }));
        });
        On(g, "GET", "wet-lease/{id}/aircraft", c =>
        {
            var lessee = ServerState.All("wet_lease").FirstOrDefault(l => (l["routes"] as JsonArray)!.Any(w => (int)w!["id"]! == c.Id));
            if (lessee is null) return Err(404, "No such wet lease route.");
            var w = (lessee["routes"] as JsonArray)!.First(x => (int)x!["id"]! == c.Id)!;
            var codes = Codes(c.Q("airlines"), c.Me);
            var fleets = ServerState.Ints(w["fleets"]);
            var digits = new string(((string?)w["flight_number"] ?? "").Where(char.IsDigit).ToArray());
            return Arr(ServerState.All("aircraft").Where(a => codes.Contains((string)a["airline"]!, StringComparer.OrdinalIgnoreCase) && fleets.Contains((int)a["fleet_id"]!))
                .Select(a => { var o = AircraftJson(a, (string?)w["dep"]); o["callsign"] = $"{a["airline"]}{digits}"; return o; }));
        });
        On(g, "GET", "airports/lookup", c =>
        {
            var q = c.Q("q") ?? "";
            var a = ServerState.Airport(q) ?? ServerState.All("airports").FirstOrDefault(x => ((string?)x["name"] ?? "").Contains(q, StringComparison.OrdinalIgnoreCase));
            return a is null ? Err(404, $"No airport '{q}'.") : AirportJson(a);
        });
        On(g, "GET", "airports/{icao}/wx", c =>
        {
            var icao = (string?)c.Ctx.Request.RouteValues["icao"];
            return ServerState.Airport(icao) is null ? Err(404, $"No airport {icao}.")
                : new JsonObject { ["icao"] = icao?.ToUpperInvariant(), ["metar"] = C(ServerState.Airport(icao)!["metar"]) };
        });
        On(g, "GET", "callsign-check", c =>
        {
            if (ServerState.Find("routes", "id", c.Q("route_id")) is not { } r) return Err(404, "No such route.");
            bool Taken(string cs) => ServerState.Flights.Any(f => f.Status == "active" && f.Pilot != c.User && f.Callsign == cs);
            var cs = (string)r["callsign"]!;
            var free = Taken(cs) ? "ABCDEFGHJKLMNPQRSTUVWXYZ".Select(x => cs + x).First(x => !Taken(x)) : cs;
            return new JsonObject { ["in_use"] = Taken(cs), ["suggested"] = c.Q("callsign") is { } mine && !Taken(mine) && free != cs ? mine : free };
        });
        On(g, "GET", "booking", c =>
        {
            var r = ServerState.Find("routes", "id", c.Q("route_id"));
            var ac = ServerState.AircraftById(int.Parse(c.Q("aircraft_id") ?? "0"));
            var (dep, arr) = (c.Q("dep") ?? (string?)r?["dep"], c.Q("arr") ?? (string?)r?["arr"]);
            // A charter or wet lease comes with route_id 0; its flight number is the wet-lease route's, if any.
            var fr = r ?? ServerState.All("wet_lease").SelectMany(w => (w["routes"] as JsonArray ?? new()).OfType<JsonObject>())
                .FirstOrDefault(w => (string?)w["dep"] == dep && (string?)w["arr"] == arr);
            var fleet = ServerState.Fleet((int?)ac?["fleet_id"]);
            // The plan SimBrief's fetch answers with, passengers added below when this aircraft carries them.
            var plan = ServerState.Plans[c.User] = new JsonObject
            {
                ["airline"] = c.Q("airline") ?? C(r?["airline"]), ["flight_number"] = C(fr?["flight_number"]),
                ["callsign"] = C(r?["callsign"]) ?? C(fr?["flight_number"]) ?? c.Q("airline"), ["dep"] = dep, ["arr"] = arr,
                ["type_code"] = C(fleet?["type_code"]), ["type_name"] = C(fleet?["name"]), ["registration"] = C(ac?["registration"]),
            };
            if (ac is null || (int?)ac["max_pax"] is not int seats) return Err(404, "No passenger booking for this aircraft.");
            // Load factor from the route and aircraft, so the same pair always books the same.
            var load = 0.55 + ((int)(r?["id"] ?? 0) * 37 + (int)ac["id"]! * 11) % 40 / 100.0;
            plan["pax"] = (int)Math.Round(seats * load);
            return new JsonObject
            {
                ["booking"] = new JsonObject
                {
                    ["pax"] = C(plan["pax"]), ["seats"] = seats, ["load"] = load,
                    ["label"] = load >= 0.85 ? "Busy" : load >= 0.7 ? "Steady" : "Quiet", ["reasons"] = new JsonArray(),
                },
                ["codeshares"] = C(r?["codeshares"]) ?? new JsonArray(),
            };
        });
        On(g, "POST", "aircraft/{id}/cancel-ai", c =>
        {
            if (ServerState.AircraftById(c.Id) is not { } ac) return Err(404, "No such aircraft.");
            var cancelled = new JsonArray();
            if ((string?)ac["in_use_by"] == "ai")
            {
                if (C(ac["ai_flight"]) is { } ai) cancelled.Add(ai);
                ac["in_use"] = false; ac.Remove("in_use_by"); ac.Remove("ai_flight");
                ac["current_airport"] = C(cancelled.FirstOrDefault()?["origin"]) ?? C(ac["current_airport"]);
            }
            return new JsonObject { ["held_minutes"] = 120, ["cancelled"] = cancelled };
        });
    }

    // ---------------------------------------------------------------- flights

    static JsonObject FlightRow(FlightRec f) => new()
    {
        ["id"] = f.Id, ["status"] = f.Status, ["callsign"] = f.Callsign, ["flight_number"] = f.FlightNumber, ["airline"] = f.Airline,
        ["dep_icao"] = f.Dep, ["arr_icao"] = f.Arr, ["arrived_icao"] = C(f.Pirep?["arrival_icao"]),
        ["started_at"] = f.StartedAt.ToString("yyyy-MM-ddTHH:mm:ssZ"), ["completed_at"] = f.CompletedAt?.ToString("yyyy-MM-ddTHH:mm:ssZ"),
        ["registration"] = C(f.Aircraft["registration"]), ["type_code"] = C(f.Aircraft["type_code"]),
        ["block_minutes"] = C(f.Pirep?["block_minutes"]), ["landing_rate_fpm"] = C(f.Pirep?["landing_rate_fpm"]),
    };

    static IEnumerable<FlightRec> Mine(string user) => ServerState.Flights.Where(f => f.Member(user)).OrderByDescending(f => f.Id);

    static void FreeAircraft(FlightRec f, string? at)
    {
        if (ServerState.AircraftById((int)f.Aircraft["id"]!) is not { } ac) return;
        ac["in_use"] = false; ac.Remove("in_use_by");
        if (at is not null) ac["current_airport"] = at;
    }

    static void MapFlights(RouteGroupBuilder g)
    {
        On(g, "POST", "flights", c =>
        {
            var min = (string?)ServerState.Data["config"]?["min_version"];
            if (min is not null && Version.TryParse((string?)c.Body["client_version"], out var v) && v < Version.Parse(min))
                return Err(426, $"This version is too old - version {min} or newer is needed.");
            if (ServerState.ActiveOf(c.User) is { } open) return Err(409, $"You already have a flight in progress ({open.Callsign}).");
            var route = c.Body["route"] as JsonObject ?? new();
            if ((int?)route["id"] is > 0 and var id && ServerState.Find("routes", "id", id.ToString()) is { } known)
                foreach (var (k, val) in RouteJson(known)) route[k] = C(val);
            if (ServerState.AircraftById((int?)c.Body["aircraft_id"] ?? 0) is not { } ac) return Err(404, "Pick an aircraft for this flight.");
            if ((bool?)ac["in_use"] == true) return Err(409, $"{ac["registration"]} is in use.");
            ac["in_use"] = true; ac["in_use_by"] = c.User; ac.Remove("parked");
            var charter = (bool?)route["is_charter"] == true ? ServerState.Find("charters", "airline", (string?)route["airline"]) : null;
            var charterNumber = charter is null ? null : CharterNumber(charter);
            var f = ServerState.NewFlight();
            f.Pilot = c.User; f.Route = (JsonObject)route.DeepClone(); f.Aircraft = AircraftJson(ac, (string?)route["dep"]);
            f.Ofp = C(c.Body["ofp"]) as JsonObject; f.Sim = (string?)c.Body["sim"]; f.AircraftTitle = (string?)c.Body["aircraft_title"];
            f.Callsign = (string?)c.Body["callsign"] ?? (string?)route["callsign"];
            f.FlightNumber = (string?)route["flight_number"] ?? f.Callsign;
            // A charter gets its flight number here; the plan carries only the airline's code as callsign.
            if (charter is not null)
            {
                f.FlightNumber = charterNumber;
                if (f.Callsign is null || Is(f.Callsign, (string?)charter["icao_code"])) f.Callsign = charterNumber;
            }
            bool wet = (bool?)route["is_wet_lease"] == true;
            f.Airline = wet ? (string?)ac["airline"] : (string?)route["airline"];
            f.Lessee = wet ? ServerState.All("wet_lease").FirstOrDefault(l => (l["routes"] as JsonArray)!.Any(w => (int?)w!["id"] == (int?)route["wet_lease_route_id"])) : null;
            f.OnBehalf = wet ? (string?)f.Lessee?["name"] ?? (string?)route["on_behalf"] : null;
            if ((string?)ac["role"] == "cargo")
                f.Cargo = new JsonObject { ["type"] = "general", ["description"] = "General cargo", ["code"] = "GEN", ["weight_kg"] = (double?)f.Ofp?["cargo_kg"] ?? 0 };
            f.Crew.Add(new JsonObject { ["username"] = c.User, ["name"] = C(c.Me["name"]), ["role"] = "PF", ["captain"] = true });
            return new JsonObject
            {
                ["flight_id"] = f.Id, ["callsign"] = f.Callsign, ["flight_number"] = f.FlightNumber, ["airline"] = f.Airline,
                ["on_behalf"] = f.OnBehalf, ["cargo_manifest"] = C(f.Cargo),
            };
        });
        On(g, "POST", "flights/{id}/positions", c =>
        {
            if (ServerState.Flight(c.Id) is not { } f || !f.Member(c.User)) return Err(404, "No such flight.");
            if (f.Status != "active") return Err(409, "This flight is no longer active.");
            var pts = (c.Body["positions"] as JsonArray ?? new()).OfType<JsonObject>().Where(p => (int?)p["seq"] is not null).ToList();
            // Only the captain's track is kept; a crew member's points are confirmed but not stored.
            if (f.Pilot == c.User) foreach (var p in pts) f.Positions[(int)p["seq"]!] = (JsonObject)p.DeepClone();
            int? max = f.Pilot == c.User ? (f.Positions.Count > 0 ? f.Positions.Keys.Max() : null) : pts.Select(p => (int?)p["seq"]).Max();
            return new JsonObject { ["max_seq"] = max, ["count"] = f.Positions.Count };
        });
        On(g, "POST", "flights/{id}/pirep", c =>
        {
            if (ServerState.Flight(c.Id) is not { } f || !f.Member(c.User)) return Err(404, "No such flight.");
            // A crew member's app files too once the captain has filed.
            if (f.Pilot != c.User) return f.Status == "completed" ? new JsonObject { ["flight_id"] = f.Id, ["status"] = f.Status, ["note"] = $"Filed by {f.Pilot}." }
                : Err(403, "Only the captain files this flight.");
            if (f.Status != "active") return Err(409, $"This flight is already {f.Status}.");
            f.Pirep = (JsonObject)c.Body.DeepClone();
            f.Status = "completed"; f.CompletedAt = DateTime.UtcNow;
            var at = (string?)f.Pirep["arrival_icao"] ?? f.Arr;
            foreach (var m in f.Crew) if (ServerState.Pilot((string?)m["username"]) is { } p) p["current_airport"] = at;
            FreeAircraft(f, at);
            if (f.Pirep["parked"] is JsonObject parked && ServerState.AircraftById((int)f.Aircraft["id"]!) is { } ac) ac["parked"] = parked.DeepClone();
            return new JsonObject { ["flight_id"] = f.Id, ["status"] = f.Status, ["note"] = null };
        });
        On(g, "POST", "flights/{id}/cancel", c =>
        {
            if (ServerState.Flight(c.Id) is not { } f || !f.Member(c.User)) return Err(404, "No such flight.");
            if (f.Status != "active") return Err(409, $"This flight is already {f.Status}.");
            if (f.Pilot != c.User) { f.Crew.RemoveAll(m => (string?)m["username"] == c.User); return null; }   // a crew member leaves
            f.Status = "cancelled"; f.CompletedAt = DateTime.UtcNow;
            FreeAircraft(f, null);
            return null;
        });
        On(g, "POST", "flights/{id}/stand", c =>
        {
            if (ServerState.Flight(c.Id) is not { } f || !f.Member(c.User)) return Err(404, "No such flight.");
            var taken = ServerState.Flights.Where(o => o != f && o.Status == "active" && o.Arr == f.Arr).Select(o => o.Stand).ToHashSet();
            f.Stand = ServerState.Strs(c.Body["candidates"]).FirstOrDefault(s => !taken.Contains(s));
            return new JsonObject { ["stand"] = f.Stand };
        });
        On(g, "GET", "parked", c =>
        {
            double lat = double.Parse(c.Q("lat") ?? "0", System.Globalization.CultureInfo.InvariantCulture);
            double lon = double.Parse(c.Q("lon") ?? "0", System.Globalization.CultureInfo.InvariantCulture);
            var near = ServerState.All("airports").Where(a => ServerState.Nm(lat, lon, (double)a["lat"]!, (double)a["lon"]!) < 25).ToList();
            var icaos = near.Select(a => (string)a["icao"]!).ToList();
            var idle = ServerState.All("aircraft").Where(a => (bool?)a["in_use"] != true && icaos.Contains((string?)a["current_airport"] ?? "")).ToList();
            JsonObject Ac(JsonObject a) => new()
            {
                ["airport"] = C(a["current_airport"]), ["reg"] = C(a["registration"]), ["type"] = C(ServerState.Fleet((int?)a["fleet_id"])?["type_code"]), ["airline"] = C(a["airline"]),
            };
            return new JsonObject
            {
                ["airports"] = Arr(near.Select(a => new JsonObject { ["icao"] = C(a["icao"]), ["elev_ft"] = C(a["elev_ft"]) })),
                ["pilot"] = Arr(idle.Where(a => a["parked"] is JsonObject).Select(a =>
                {
                    var o = Ac(a);
                    foreach (var k in new[] { "lat", "lon", "hdg", "alt_ft" }) o[k] = C(a["parked"]![k]);
                    return o;
                })),
                ["ai"] = Arr(idle.Where(a => a["parked"] is not JsonObject).Select(a => { var o = Ac(a); o["cargo"] = (string?)a["role"] == "cargo"; return o; })),
                ["assigned_stands"] = new JsonObject(icaos.Select(i => KeyValuePair.Create(i, (JsonNode?)Arr(ServerState.Flights
                    .Where(f => f.Status == "active" && f.Arr == i && f.Stand is not null).Select(f => (JsonNode)f.Stand!))))),
            };
        });
        On(g, "GET", "flights/{id}/summary", c =>
        {
            if (ServerState.Flight(c.Id) is not { } f || !f.Member(c.User)) return Err(404, "No such flight.");
            var o = new JsonObject
            {
                ["id"] = f.Id, ["status"] = f.Status, ["airline"] = f.Airline, ["callsign"] = f.Callsign, ["flight_number"] = f.FlightNumber,
                ["dep"] = f.Dep, ["dep_name"] = C(f.Route["dep_name"]), ["arr"] = f.Arr, ["arr_name"] = C(f.Route["arr_name"]),
                ["registration"] = C(f.Aircraft["registration"]), ["type_code"] = C(f.Aircraft["type_code"]), ["seats"] = C(f.Aircraft["max_pax"]),
                ["sim"] = f.Sim, ["aircraft_title"] = f.AircraftTitle, ["on_behalf"] = f.OnBehalf, ["stand"] = f.Stand,
                ["started_at"] = f.StartedAt.ToString("yyyy-MM-ddTHH:mm:ssZ"), ["completed_at"] = f.CompletedAt?.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                ["planned_fuel_kg"] = C(f.Ofp?["block_fuel_kg"]), ["planned_alt_ft"] = C(f.Ofp?["cruise_alt_ft"]), ["planned_route"] = C(f.Ofp?["route"]),
                ["alternate"] = C(f.Ofp?["alternate"]), ["zfw_kg"] = C(f.Ofp?["zfw_kg"]), ["pax"] = C(f.Ofp?["pax"]), ["cargo_kg"] = C(f.Ofp?["cargo_kg"]),
                ["codeshares"] = C(ServerState.Find("routes", "id", f.Route["id"]?.ToString())?["codeshares"]) ?? new JsonArray(),
                ["crew"] = Arr(f.Crew.Select(C)), ["positions"] = f.Positions.Count,
            };
            foreach (var (k, v) in f.Pirep ?? new()) o[k] = C(v);
            if (f.Status != "completed") return new JsonObject { ["flight"] = o, ["payout"] = "none", ["payout_note"] = "the flight isn't filed" };
            o["reviews"] = Reviews(f);
            return new JsonObject { ["flight"] = o, ["payout"] = "paid", ["econ"] = Econ(f) };
        });
        On(g, "GET", "flights/{id}/manifest", c => ServerState.Flight(c.Id) is { } f && f.Member(c.User) ? Manifest(f) : Err(404, "No such flight."));
        On(g, "GET", "flights/mine", c => Arr(Mine(c.User).Select(FlightRow)));
        On(g, "GET", "flights/completed", c => Arr(Mine(c.User).Where(f => f.Status == "completed").Take(int.Parse(c.Q("limit") ?? "100")).Select(FlightRow)));
        On(g, "GET", "logbook", c => Logbook(c.User));
    }

    /// <summary>The flight's passengers: as many as its OFP carries, each with a seat and a fare by distance.</summary>
    static JsonObject Manifest(FlightRec f)
    {
        int pax = f.Cargo is null ? (int?)f.Ofp?["pax"] ?? 0 : 0;
        var (first, last) = (ServerState.Strs(ServerState.Data["pax_names"]?["first"]), ServerState.Strs(ServerState.Data["pax_names"]?["last"]));
        double fare = 40 + Math.Round(0.12 * (ServerState.Nm(f.Dep, f.Arr) ?? 0));
        var list = Enumerable.Range(0, pax).Select(i =>
        {
            double paid = fare + i % 5 * 10, insurance = i % 4 == 0 ? 12 : 0;
            return new JsonObject
            {
                ["n"] = i + 1, ["name"] = $"{first[i % first.Count]} {last[i * 7 % last.Count]}", ["seat"] = $"{i / 6 + 1}{"ABCDEF"[i % 6]}",
                ["tier"] = i % 17 == 0 ? "gold" : i % 9 == 0 ? "silver" : i % 5 == 0 ? "bronze" : null,
                ["class_label"] = "Economy", ["from"] = f.Dep, ["to"] = f.Arr, ["fare"] = paid, ["insurance"] = insurance, ["total"] = paid + insurance,
            };
        }).ToList();
        int Tier(string t) => list.Count(p => (string?)p["tier"] == t);
        return new JsonObject
        {
            ["passengers"] = Arr(list), ["final"] = f.Status == "completed", ["note"] = pax == 0 ? "No passengers on this flight." : null,
            ["summary"] = new JsonObject
            {
                ["classes"] = new JsonObject { ["economy"] = pax }, ["connecting_n"] = 0, ["interline_n"] = 0,
                ["tiers"] = new JsonObject { ["gold"] = Tier("gold"), ["silver"] = Tier("silver"), ["bronze"] = Tier("bronze") },
                ["insurance_n"] = list.Count(p => (double)p["insurance"]! > 0), ["insurance_eur"] = list.Sum(p => (double)p["insurance"]!),
                ["services_eur"] = 0, ["tier_premium"] = 0,
            },
        };
    }

    /// <summary>The filed flight's money: the passengers' fares (or the block hours of a wet lease), less fuel and fees, and the landing.</summary>
    static JsonObject Econ(FlightRec f)
    {
        double Num(string k) => (double?)f.Pirep?[k] ?? 0;
        var tickets = Manifest(f)["passengers"]!.AsArray().Sum(p => (double)p!["fare"]!);
        var revenue = f.Lessee is not null ? new JsonArray(new JsonArray("ACMI block hours", Math.Round(Num("block_minutes") / 60 * 2500)))
            : new JsonArray(new JsonArray("Tickets", tickets), new JsonArray("Cargo", Math.Round(((double?)f.Ofp?["cargo_kg"] ?? 0) * 0.5)));
        var costs = f.Lessee is not null ? new JsonArray()
            : new JsonArray(new JsonArray("Fuel", -Math.Round(Num("fuel_used_kg") * 0.9)), new JsonArray("Landing and handling", -(150 + 2.0 * ((int?)f.Aircraft["max_pax"] ?? 0))));
        double rate = Num("landing_rate_fpm"), bonus = rate >= -200 ? 150 : rate < -600 ? -500 : 0;
        double net = revenue.Sum(r => (double)r![1]!) + costs.Sum(r => (double)r![1]!) + bonus;
        return new JsonObject
        {
            ["net"] = net, ["revenue"] = revenue, ["costs"] = costs,
            ["landing"] = bonus == 0 ? null : new JsonArray(bonus > 0 ? "Smooth landing" : "Hard landing", bonus),
        };
    }

    /// <summary>A few passengers' word on the filed flight, by how it landed and what it was flagged for.</summary>
    static JsonArray Reviews(FlightRec f)
    {
        double rate = (double?)f.Pirep?["landing_rate_fpm"] ?? 0;
        int stars = Math.Max(1, (rate >= -200 ? 5 : rate >= -400 ? 4 : rate >= -600 ? 3 : 2) - ((f.Pirep?["flags"] as JsonArray)?.Count ?? 0));
        string text = stars >= 4 ? $"Smooth flight to {f.Arr}." : stars == 3 ? "Fine, but a firm landing." : "That landing hurt.";
        return Arr(Manifest(f)["passengers"]!.AsArray().Take(3).Select(p => new JsonObject { ["name"] = C(p!["name"]), ["stars"] = stars, ["text"] = text }));
    }

    /// <summary>The pilot's logbook, added up from the filed flights.</summary>
    static JsonObject Logbook(string user)
    {
        var fs = Mine(user).Where(f => f.Status == "completed").ToList();
        double Bm(FlightRec f) => (double?)f.Pirep?["block_minutes"] ?? 0;
        double? Lr(FlightRec f) => (double?)f.Pirep?["landing_rate_fpm"];
        string Role(FlightRec f) => f.Crew.Count < 2 ? "solo" : (string?)f.Crew.FirstOrDefault(m => (string?)m["username"] == user)?["role"] ?? "";
        var landed = fs.Where(f => Lr(f) is not null).ToList();
        var longest = fs.OrderByDescending(Bm).FirstOrDefault();
        JsonObject Group(IGrouping<string?, FlightRec> gr, string key) => new()
        {
            [key] = gr.Key, ["flights"] = gr.Count(), ["block_minutes"] = gr.Sum(Bm), ["landings"] = gr.Count(f => Lr(f) is not null),
            ["last"] = gr.Max(f => f.CompletedAt)?.ToString("yyyy-MM-ddTHH:mm:ssZ"),
        };
        var totals = new JsonObject
        {
            ["flights"] = fs.Count, ["block_minutes"] = fs.Sum(Bm), ["flight_minutes"] = fs.Sum(f => (double?)f.Pirep?["flight_minutes"] ?? 0),
            ["first_flight"] = fs.Min(f => f.CompletedAt)?.ToString("yyyy-MM-dd"), ["landings"] = landed.Count,
            ["avg_landing_fpm"] = landed.Count > 0 ? Math.Round(landed.Average(f => Lr(f)!.Value)) : null,
            ["best_landing_fpm"] = landed.Count > 0 ? landed.Select(f => Lr(f)!.Value).MinBy(Math.Abs) : null,
            ["block_minutes_30d"] = fs.Where(f => f.CompletedAt > DateTime.UtcNow.AddDays(-30)).Sum(Bm),
            ["flights_30d"] = fs.Count(f => f.CompletedAt > DateTime.UtcNow.AddDays(-30)),
            ["block_minutes_90d"] = fs.Where(f => f.CompletedAt > DateTime.UtcNow.AddDays(-90)).Sum(Bm),
            ["distance_nm"] = fs.Sum(f => (double?)f.Pirep?["distance_nm"] ?? 0),
            ["airports"] = fs.SelectMany(f => new[] { f.Dep, (string?)f.Pirep?["arrival_icao"] ?? f.Arr }).Distinct().Count(),
            ["pf"] = fs.Count(f => Role(f) == "PF"), ["pm"] = fs.Count(f => Role(f) == "PM"), ["solo"] = fs.Count(f => Role(f) == "solo"),
            ["wet_lease"] = fs.Count(f => f.OnBehalf is not null),
            ["longest"] = longest is null ? null : new JsonObject
            { ["block_minutes"] = Bm(longest), ["callsign"] = longest.Callsign, ["dep"] = longest.Dep, ["arr"] = longest.Arr, ["type_code"] = C(longest.Aircraft["type_code"]) },
        };
        return new JsonObject
        {
            ["pilot"] = PilotJson(ServerState.Pilot(user)!), ["totals"] = totals,
            ["by_type"] = Arr(fs.GroupBy(f => (string?)f.Aircraft["type_code"]).Select(gr => Group(gr, "type"))),
            ["by_airline"] = Arr(fs.GroupBy(f => f.Airline).Select(gr =>
            { var o = Group(gr, "airline"); o["name"] = C(ServerState.Find("airlines", "code", gr.Key)?["name"]); return o; })),
            ["flights"] = Arr(fs.Select(f => new JsonObject
            {
                ["date"] = f.CompletedAt?.ToString("yyyy-MM-dd"), ["callsign"] = f.Callsign, ["dep"] = f.Dep, ["arr"] = (string?)f.Pirep?["arrival_icao"] ?? f.Arr,
                ["flight_number"] = f.FlightNumber, ["airline"] = f.Airline, ["sim"] = f.Sim,
                ["block_off"] = C(f.Pirep?["block_off"]), ["block_on"] = C(f.Pirep?["block_on"]), ["flight_minutes"] = C(f.Pirep?["flight_minutes"]), ["distance_nm"] = C(f.Pirep?["distance_nm"]),
                ["type_code"] = C(f.Aircraft["type_code"]), ["registration"] = C(f.Aircraft["registration"]), ["block_minutes"] = Bm(f),
                ["role"] = Role(f), ["on_behalf"] = f.OnBehalf, ["landing_rate_fpm"] = Lr(f), ["landings"] = Lr(f) is null ? 0 : 1,
            })),
        };
    }

    // ---------------------------------------------------------------- shared cockpit crew

    static bool Open(JsonObject i) => (string?)i["status"] == "open" && DateTime.Parse((string)i["expires"]!).ToUniversalTime() > DateTime.UtcNow;

    static void MapCrew(RouteGroupBuilder g)
    {
        On(g, "GET", "crew", c =>
        {
            var invites = ServerState.Invites.Where(i => (string?)i["to"] == c.User && Open(i)).Select(i =>
            {
                var f = ServerState.Flight((int)i["flight_id"]!)!;
                return new JsonObject
                {
                    ["invite_id"] = C(i["invite_id"]), ["flight_id"] = f.Id, ["from"] = f.Pilot, ["from_name"] = C(ServerState.Pilot(f.Pilot)?["name"]),
                    ["callsign"] = f.Callsign, ["dep"] = f.Dep, ["arr"] = f.Arr, ["registration"] = C(f.Aircraft["registration"]),
                    ["type_code"] = C(f.Aircraft["type_code"]), ["role"] = C(i["role"]),
                };
            });
            var r = new JsonObject { ["invites"] = Arr(invites) };
            if (c.Q("flight_id") is { } fid && ServerState.Flight(int.Parse(fid)) is { } fl)
            {
                int since = int.Parse(c.Q("since") ?? "0");
                r["flight"] = new JsonObject
                {
                    ["status"] = fl.Member(c.User) ? fl.Status : "not_member", ["crew"] = Arr(fl.Crew.Select(C)),
                    ["invited"] = Arr(ServerState.Invites.Where(i => (int)i["flight_id"]! == fl.Id && Open(i)).Select(i => new JsonObject
                    { ["username"] = C(i["to"]), ["name"] = C(ServerState.Pilot((string?)i["to"])?["name"]), ["role"] = C(i["role"]) })),
                    ["actions"] = Arr(fl.Actions.Where(a => (int)a["id"]! > since).Select(C)),
                };
            }
            return r;
        });
        On(g, "POST", "flights/{id}/crew/invite", c =>
        {
            if (ServerState.Flight(c.Id) is not { } f || f.Pilot != c.User) return Err(404, "No such flight of yours.");
            if (f.Status != "active") return Err(409, "This flight is no longer active.");
            if (ServerState.Pilot((string?)c.Body["username"]) is not { } p) return Err(404, $"There's no pilot {(string?)c.Body["username"]}.");
            if (f.Member((string)p["username"]!)) return Err(409, $"{p["username"]} is already on this flight.");
            f.SharedOfp = C(c.Body["ofp"]) as JsonObject ?? f.SharedOfp;
            var inv = new JsonObject
            {
                ["invite_id"] = ServerState.NextInvite(), ["flight_id"] = f.Id, ["from"] = c.User, ["to"] = C(p["username"]),
                ["role"] = (string?)c.Body["role"] == "PF" ? "PF" : "PM", ["status"] = "open", ["expires"] = DateTime.UtcNow.AddMinutes(10).ToString("o"),
            };
            ServerState.Invites.Add(inv);
            return new JsonObject { ["invite_id"] = C(inv["invite_id"]), ["username"] = C(p["username"]), ["name"] = C(p["name"]), ["expires_in_s"] = 600 };
        });
        On(g, "POST", "crew/invites/{id}/answer", c =>
        {
            var inv = ServerState.Invites.FirstOrDefault(i => (int)i["invite_id"]! == c.Id && (string?)i["to"] == c.User);
            if (inv is null || !Open(inv)) return Err(404, "That invite is gone.");
            inv["status"] = (bool?)c.Body["accept"] == true ? "accepted" : "declined";
            if ((bool?)c.Body["accept"] != true) return null;
            var f = ServerState.Flight((int)inv["flight_id"]!)!;
            if (f.Status != "active") return Err(409, "That flight has ended.");
            var role = (string)inv["role"]!;
            foreach (var m in f.Crew) m["role"] = role == "PF" ? "PM" : "PF";
            f.Crew.Add(new JsonObject { ["username"] = c.User, ["name"] = C(c.Me["name"]), ["role"] = role, ["captain"] = false });
            return new JsonObject
            {
                ["flight_id"] = f.Id, ["role"] = role, ["captain"] = f.Pilot, ["last_action_id"] = f.Actions.Select(a => (int)a["id"]!).DefaultIfEmpty(0).Max(),
                ["route"] = C(f.Route), ["aircraft"] = C(f.Aircraft), ["ofp"] = C(f.SharedOfp), ["cargo_manifest"] = C(f.Cargo), ["crew"] = Arr(f.Crew.Select(C)),
            };
        });
        On(g, "POST", "flights/{id}/crew/swap", c =>
        {
            if (ServerState.Flight(c.Id) is not { } f || !f.Member(c.User)) return Err(404, "No such flight.");
            if (f.Crew.Count < 2) return Err(409, "There's nobody to swap with.");
            foreach (var m in f.Crew) m["role"] = (string?)m["role"] == "PF" ? "PM" : "PF";
            return new JsonObject { ["crew"] = Arr(f.Crew.Select(C)) };
        });
        On(g, "POST", "flights/{id}/crew/leave", c =>
        {
            if (ServerState.Flight(c.Id) is not { } f || !f.Member(c.User)) return Err(404, "No such flight.");
            f.Crew.RemoveAll(m => f.Pilot == c.User ? (bool?)m["captain"] != true : (string?)m["username"] == c.User);
            return null;
        });
        On(g, "POST", "flights/{id}/crew/actions", c =>
        {
            if (ServerState.Flight(c.Id) is not { } f || !f.Member(c.User)) return Err(404, "No such flight.");
            f.Actions.Add(new JsonObject { ["id"] = ServerState.NextAction(), ["kind"] = C(c.Body["kind"]), ["by"] = c.User });
            return null;
        });
    }
}
