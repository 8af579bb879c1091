using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WelneRix.Core;

/// <summary>The airline's server: sign-in, routes and planning, flights, crew, audio and reports.
/// One shared HttpClient; safe to call from any thread.</summary>
public static partial class Api
{
    /// <summary>The server's base address; WELNERIX_API_URL points it elsewhere (the stand-in in stubs/Server).</summary>
    public static string BaseUrl => Environment.GetEnvironmentVariable("WELNERIX_API_URL") ?? "https://fleetapi.example/api/v2/";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    static Api() { Http.DefaultRequestHeaders.UserAgent.ParseAdd("WelneRix/" + Program.Version); }

    /// <summary>The server's field names: snake_case, read case-insensitively.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private static volatile string? _token;
    public static string? Token { get => _token; set => _token = value; }
    public static bool SignedIn => !string.IsNullOrEmpty(_token);
    /// <summary>Set by a sign-in that is the pilot's first.</summary>
    public static bool FirstSignIn { get; private set; }

    // ---------------------------------------------------------------- plumbing

    private static string Q(params (string Key, object? Value)[] ps) => string.Join("&", ps
        .Select(p => (p.Key, V: p.Value is bool b ? (b ? "1" : "0") : Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture)))
        .Where(p => !string.IsNullOrEmpty(p.V)).Select(p => p.Key + "=" + Uri.EscapeDataString(p.V!)));

    private static HttpRequestMessage Request(HttpMethod method, string path, object? body)
    {
        var req = new HttpRequestMessage(method, new Uri(new Uri(BaseUrl), path));
        if (Token is { Length: > 0 } t) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", t);
        if (body is not null) req.Content = JsonContent.Create(body, body.GetType(), options: Json);
        return req;
    }

    /// <summary>Sends one call; any failure comes back as an ApiException fit to show the pilot.</summary>
    private static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct,
        HttpCompletionOption read = HttpCompletionOption.ResponseContentRead)
    {
        using var req = Request(method, path, body);
        HttpResponseMessage resp;
        try { resp = await Http.SendAsync(req, read, ct); }
        catch (HttpRequestException e) { throw new ApiException(0, "Can't reach SelvoDor - check your internet connection.", true, e); }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested) { throw new ApiException(0, "SelvoDor took too long to answer - try again.", true, e); }
        if (resp.IsSuccessStatusCode) return resp;
        using (resp)
        {
            string? msg = null;
            try { var j = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct)); msg = (string?)(j?["error"] ?? j?["message"]); } catch { }
            int status = (int)resp.StatusCode;
            throw new ApiException(status, !string.IsNullOrWhiteSpace(msg) ? msg! : status switch
            {
                401 => "Your sign-in has expired - please sign in again.",
                403 => "SelvoDor refused this.",
                404 or 405 => "SelvoDor's server doesn't have this.",
                426 => "This version of SelvoDor ACARS is too old - please update.",
                >= 500 => $"SelvoDor had a problem ({status}) - try again in a moment.",
                _ => $"SelvoDor answered {status}.",
            }, status >= 502 && status <= 504);
        }
    }

    private static async Task<JsonNode?> CallAsync(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
    {
        using var resp = await SendAsync(method, path, body, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        try { return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); }
        catch (JsonException) { throw new ApiException((int)resp.StatusCode, "SelvoDor sent an answer this version can't read."); }
    }

    private static Task<JsonNode?> Get(string path, CancellationToken ct = default) => CallAsync(HttpMethod.Get, path, null, ct);
    private static Task<JsonNode?> Post(string path, object? body = null, CancellationToken ct = default) => CallAsync(HttpMethod.Post, path, body ?? new { }, ct);
    private static T? As<T>(JsonNode? n) => n is null ? default : n.Deserialize<T>(Json);
    private static string Seg(object s) => Uri.EscapeDataString(Convert.ToString(s, System.Globalization.CultureInfo.InvariantCulture) ?? "");

    private static async Task DownloadAsync(string path, string destFile, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Get, path, null, ct, HttpCompletionOption.ResponseHeadersRead);
        await using var fs = File.Create(destFile);
        await resp.Content.CopyToAsync(fs, ct);
    }

    // ---------------------------------------------------------------- sign-in

    public static async Task<PilotInfo> LoginAsync(string user, string pin)
    {
        var r = await Post("login", new { username = user, pin });
        var pilot = As<PilotInfo>(r?["pilot"]) ?? throw new ApiException(0, "SelvoDor didn't send your pilot details.");
        FirstSignIn = (bool?)r?["first_sign_in"] == true;
        Token = (string?)r?["token"];
        return pilot;
    }

    public static async Task<PilotInfo> MeAsync() => As<PilotInfo>(await Get("me")) ?? throw new ApiException(0, "SelvoDor didn't send your pilot details.");

    /// <summary>Ends the session on the server (best effort) and forgets the token.</summary>
    public static async Task LogoutAsync()
    {
        try { if (SignedIn) await Post("logout"); }
        catch (ApiException ex) { Log.Info("Sign-out: " + ex.Message); }
        finally { Token = null; FirstSignIn = false; }
    }

    /// <summary>min_version and the upcoming[] list; asked before sign-in.</summary>
    public static Task<JsonNode?> ConfigAsync() => Get("config");

    // ---------------------------------------------------------------- routes and planning

    public static async Task<(List<RouteInfo> Routes, string? CurrentAirport, List<string>? Airlines)> RoutesAsync(string? dep, string? airlines, string? q)
    {
        var r = await Get("routes?" + Q(("dep", dep?.Trim()), ("airline", airlines), ("q", q?.Trim())));
        return (As<List<RouteInfo>>(r?["routes"]) ?? new(), (string?)r?["current_airport"], As<List<string>>(r?["airlines"]));
    }

    public static async Task<List<NetworkAirport>> NetworkAsync(string? airlines) =>
        As<List<NetworkAirport>>(await Get("network?" + Q(("airline", airlines)))) ?? new();

    public static async Task<List<AircraftInfo>> RouteAircraftAsync(int routeId) =>
        As<List<AircraftInfo>>(await Get($"routes/{routeId}/aircraft")) ?? new();

    public static async Task<List<AircraftInfo>> CharterAircraftAsync(string? airline, string? dep) =>
        As<List<AircraftInfo>>(await Get($"charters/{Seg(airline ?? "")}/aircraft?" + Q(("dep", dep)))) ?? new();

    public static async Task<List<AircraftInfo>> WetLeaseAircraftAsync(IEnumerable<string> codes, int? wetLeaseRouteId) =>
        As<List<AircraftInfo>>(await Get($"wet-lease/{wetLeaseRouteId}/aircraft?" + Q(("airlines", string.Join(",", codes))))) ?? new();

    public static async Task<List<CharterAirline>> ChartersAsync() => As<List<CharterAirline>>(await Get("charters")) ?? new();

    public static async Task<List<WetLeaseLessee>> WetLeaseAsync(IEnumerable<string> codes) =>
        As<List<WetLeaseLessee>>(await Get("wet-lease?" + Q(("airlines", string.Join(",", codes))))) ?? new();

    /// <summary>An airport by ICAO code or name; null when the server knows none.</summary>
    public static async Task<CharterAirport?> AirportLookupAsync(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return As<CharterAirport>(await Get("airports/lookup?" + Q(("q", text.Trim())))); }
        catch (ApiException ex) when (ex.Status == 404) { return null; }
    }

    public static Task<JsonNode?> AirportWxAsync(string icao) => Get($"airports/{Seg(icao)}/wx");

    /// <summary>May this airline (and aircraft) fly this charter: ok or error, and the callsign and flight number to plan with.</summary>
    public static Task<JsonNode?> CharterCheckAsync(string? airline, string? dep, string? arr, int? aircraftId) =>
        Get("charter-check?" + Q(("airline", airline), ("dep", dep), ("arr", arr?.Trim()), ("aircraft_id", aircraftId)));

    /// <summary>in_use and suggested for a route's callsign.</summary>
    public static Task<JsonNode?> CallsignCheckAsync(int routeId, string? callsign, bool planning) =>
        Get("callsign-check?" + Q(("route_id", routeId), ("callsign", callsign), ("planning", planning)));

    /// <summary>The route's passenger booking for this aircraft and its codeshares; null when there is none.</summary>
    public static async Task<(Booking? Booking, List<string>? Codeshares)?> BookingAsync(RouteInfo route, int aircraftId)
    {
        try
        {
            var r = await Get("booking?" + Q(("route_id", route.Id), ("aircraft_id", aircraftId), ("airline", route.Airline), ("dep", route.Dep), ("arr", route.Arr)));
            return r is null ? null : (As<Booking>(r["booking"]), As<List<string>>(r["codeshares"]));
        }
        catch (ApiException ex) when (ex.Status == 404) { return null; }
    }

    /// <summary>Calls off the AI flight holding this aircraft: held_minutes and cancelled[].</summary>
    public static Task<JsonNode?> CancelAiFlightAsync(int aircraftId) => Post($"aircraft/{aircraftId}/cancel-ai");

    /// <summary>Moves the pilot to this airport; the airport the server now has them at.</summary>
    public static async Task<string?> TeleportAsync(string icao) => (string?)(await Post("teleport", new { icao }))?["current_airport"];

    /// <summary>Do Not Disturb: null reads it, true/false sets it; the server's value comes back.</summary>
    public static async Task<bool> DoNotDisturbAsync(bool? on = null) =>
        (bool?)(on is null ? await Get("dnd") : await Post("dnd", new { on }))?["on"] == true;

    // ---------------------------------------------------------------- flights

    /// <summary>Creates the flight: flight_id, callsign, flight_number, airline, on_behalf, cargo_manifest.</summary>
    public static async Task<JsonNode> StartFlightAsync(RouteInfo route, int? aircraftId, string simKey, string? aircraftTitle, Ofp? ofp, string? callsign = null) =>
        await Post("flights", new Dictionary<string, object?>
        {
            ["route"] = route, ["aircraft_id"] = aircraftId, ["sim"] = simKey, ["aircraft_title"] = aircraftTitle,
            ["callsign"] = callsign ?? route.Callsign, ["ofp"] = ofp?.ForServer(), ["client_version"] = Program.Version,
        }) ?? throw new ApiException(0, "SelvoDor didn't start the flight.");

    /// <summary>Uploads positions; the highest sequence number the server holds. 409: the flight is no longer active.</summary>
    public static async Task<int?> PostPositionsAsync(int flightId, IEnumerable<object> points, CancellationToken ct = default) =>
        (int?)(await Post($"flights/{flightId}/positions", new { positions = points.ToList() }, ct))?["max_seq"];

    public static async Task<JsonNode> FilePirepAsync(int flightId, object pirep) =>
        await Post($"flights/{flightId}/pirep", pirep) ?? new JsonObject();

    public static Task CancelFlightAsync(int flightId) => Post($"flights/{flightId}/cancel");

    /// <summary>Sends the destination's suitable stands; the reply names the one to park at.</summary>
    public static Task<JsonNode?> StandAsync(int flightId, List<string> candidates) => Post($"flights/{flightId}/stand", new { candidates });

    /// <summary>Company aircraft parked near a position.</summary>
    public static Task<JsonNode?> ParkedAsync(double lat, double lon, CancellationToken ct = default) =>
        Get("parked?" + Q(("lat", Math.Round(lat, 4)), ("lon", Math.Round(lon, 4))), ct);

    /// <summary>The filed flight and its money; "payout":"pending" means ask again shortly.</summary>
    public static Task<JsonNode?> FlightSummaryAsync(int flightId) => Get($"flights/{flightId}/summary");

    public static Task<JsonNode?> FlightManifestAsync(int flightId) => Get($"flights/{flightId}/manifest");

    public static async Task<JsonArray?> MyFlightsAsync() => await Get("flights/mine") as JsonArray;

    public static async Task<JsonArray?> MyCompletedFlightsAsync(int limit) => await Get("flights/completed?" + Q(("limit", limit))) as JsonArray;

    public static Task<JsonNode?> LogbookAsync() => Get("logbook");

    // ---------------------------------------------------------------- shared cockpit crew

    /// <summary>Open invites for this pilot, and the flight's crew state (crew, invited, actions after since).</summary>
    public static async Task<JsonNode> CrewPollAsync(int? flightId, int since) =>
        await Get("crew?" + Q(("flight_id", flightId), ("since", since))) ?? new JsonObject();

    /// <summary>Invites a pilot; the OFP goes along without the pilot's own VATSIM prefile link.</summary>
    public static async Task<JsonNode> CrewInviteAsync(int flightId, string who, string role, Ofp? ofp)
    {
        var o = ofp is null ? null : JsonSerializer.SerializeToNode(ofp, Json) as JsonObject;
        o?.Remove("vatsim_prefile_url");
        return await Post($"flights/{flightId}/crew/invite", new { username = who, role, ofp = o }) ?? new JsonObject();
    }

    /// <summary>Accepting returns the flight to join (what FlightSession.Join reads).</summary>
    public static async Task<JsonNode> CrewAnswerAsync(int inviteId, bool accept) =>
        await Post($"crew/invites/{inviteId}/answer", new { accept }) ?? new JsonObject();

    public static async Task<JsonNode> CrewSwapAsync(int flightId) => await Post($"flights/{flightId}/crew/swap") ?? new JsonObject();

    public static Task CrewLeaveAsync(int flightId) => Post($"flights/{flightId}/crew/leave");

    public static Task CrewActionAsync(int flightId, string kind) => Post($"flights/{flightId}/crew/actions", new { kind });

    // ---------------------------------------------------------------- audio

    public static Task<JsonNode?> AnnouncementManifestAsync(int flightId, CancellationToken ct = default) => Get($"flights/{flightId}/announcements", ct);
    public static Task<JsonNode?> AirportManifestAsync(int flightId, CancellationToken ct = default) => Get($"flights/{flightId}/gate-announcements", ct);
    public static Task<JsonNode?> CabinCrewManifestAsync(CancellationToken ct = default) => Get("cabin-crew", ct);

    // A manifest's paths are relative to its own media folder.
    public static Task DownloadAnnouncementAsync(string relPath, string destFile, CancellationToken ct = default) => DownloadAsync("media/announcements/" + relPath.TrimStart('/'), destFile, ct);
    public static Task DownloadAirportClipAsync(string relPath, string destFile, CancellationToken ct = default) => DownloadAsync("media/gate/" + relPath.TrimStart('/'), destFile, ct);
    public static Task DownloadCabinCrewAsync(string relPath, string destFile, CancellationToken ct = default) => DownloadAsync("media/cabin-crew/" + relPath.TrimStart('/'), destFile, ct);

    // ---------------------------------------------------------------- reports

    /// <summary>Sends logs or a crash report; true when the server took it, false when it wasn't delivered.</summary>
    public static async Task<bool> SendReportAsync(string kind, string text)
    {
        try { return (bool?)(await Post("reports", new { kind, text, client_version = Program.Version }))?["ok"] != false; }
        catch (ApiException) { return false; }
    }
}

/// <summary>One airport on the network map.</summary>
public class NetworkAirport
{
    public string? Icao { get; set; }
    public string? Name { get; set; }
    public double? Lat { get; set; }
    public double? Lon { get; set; }
    public int Departures { get; set; }
}

/// <summary>A call the server refused or that didn't reach it. The message is meant for the pilot.</summary>
public class ApiException : Exception
{
    /// <summary>The HTTP status; 0 when no answer came.</summary>
    public int Status { get; }
    /// <summary>The server couldn't be reached (or a gateway in front of it).</summary>
    public bool IsOffline { get; }

    public ApiException(int status, string message, bool offline = false, Exception? inner = null) : base(message, inner)
    { Status = status; IsOffline = offline; }
}
