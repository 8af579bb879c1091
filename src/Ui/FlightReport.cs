/*
 * FlightReport gathers the figures for a completed-flight report from one of two sources.
 * FromSession copies values from a live session's tracker, route, aircraft and OFP, and normalises
 * the times to UTC. FromSummary reads a JSON summary node through the tolerant helpers Str, Num
 * and ParseUtc, which turn missing or mistyped fields into null instead of throwing. BlockMinutes
 * and AirMinutes prefer observed times and fall back to filed minutes. HistoryRow is a separate
 * flat row of preformatted strings, whose logo and code visibilities are always opposite.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using WelneRix.Flight;

namespace WelneRix.Ui;

/// Flight data for the completed-flight report: built either from a live FlightSession
/// (FromSession, used by the popup right after completion) or from the SelvoDor API
/// response of the summary endpoint (FromSummary, used for the Flight-history popup).
public class FlightReport
{
    /// <summary>
    /// FromSummary sets this to 0 when the JSON has no usable id.
    /// </summary>
    public int FlightId { get; set; }
    public string? Airline { get; set; }
    public string? Callsign { get; set; }
    public string? FlightNumber { get; set; }
    public string? Dep { get; set; }
    public string? DepName { get; set; }
    public string? Arr { get; set; }
    public string? ArrName { get; set; }
    public string? Registration { get; set; }
    public string? TypeCode { get; set; }
    public string? AircraftTitle { get; set; }
    public string? Sim { get; set; }
    public List<string> Crew { get; set; } = new();
    public DateTime? BlockOff { get; set; }
    public DateTime? Takeoff { get; set; }
    public DateTime? Landing { get; set; }
    public DateTime? BlockOn { get; set; }
    public DateTime? Completed { get; set; }
    public double? BlockMinutesFiled { get; set; }  // fallback when a leg wasn't observed
    public double? AirMinutesFiled { get; set; }
    public double? LandingRateFpm { get; set; }
    public double? LandingG { get; set; }
    /// <summary>
    /// Not nullable, so a missing summary value becomes 0 bounces.
    /// </summary>
    public int Bounces { get; set; }
    public double? FuelUsedKg { get; set; }
    public double? PlannedFuelKg { get; set; }
    /// <summary>
    /// Names the plan figure that PlannedFuelKg holds; FromSummary overwrites it with "planned
    /// block fuel".
    /// </summary>
    public string PlannedFuelLabel { get; set; } = "planned trip";
    public double? DistanceNm { get; set; }
    public double? PlannedDistanceNm { get; set; }
    public double? MaxAltFt { get; set; }
    public int? PlannedAltFt { get; set; }
    public int? Pax { get; set; }
    public int? Seats { get; set; }
    public double? CargoKg { get; set; }
    public double? PausedSeconds { get; set; }
    public double? MaxSimRate { get; set; }
    public List<string> Codeshares { get; set; } = new();
    public List<string> Flags { get; set; } = new();
    public string? PlannedRoute { get; set; }
    public string? Alternate { get; set; }
    public double? ZfwKg { get; set; }
    public JsonNode? Money { get; set; }   // the whole summary response
    public List<(DateTime? T, string Text)> Events { get; set; } = new();

    /// Block time from the observed times, otherwise the filed minutes.
    public double? BlockMinutes => BlockOff != null && BlockOn != null
        ? (BlockOn.Value - BlockOff.Value).TotalMinutes : BlockMinutesFiled;
    /// <summary>
    /// Example: a takeoff at 10:05 and a landing at 11:20 give 75 minutes. If either time is
    /// missing, AirMinutesFiled is used, and that is null for session reports because FromSession
    /// never sets it.
    /// </summary>
    public double? AirMinutes => Takeoff != null && Landing != null
        ? (Landing.Value - Takeoff.Value).TotalMinutes : AirMinutesFiled;

    /// <summary>
    /// Prefers the flight number, then the callsign, then "-".
    /// </summary>
    public string Title => FlightNumber ?? Callsign ?? "-";
    /// Booking operator — the SelvoDor API field `on_behalf`.
    public string? OnBehalf { get; set; }

    /// <summary>
    /// Local values are converted to UTC. Unspecified values keep their clock reading and are only
    /// relabelled as UTC, so they are assumed to be UTC already.
    /// </summary>
    public static DateTime? Utc(DateTime? x) => x is null ? null
        : x.Value.Kind == DateTimeKind.Local ? x.Value.ToUniversalTime()
        : DateTime.SpecifyKind(x.Value, DateTimeKind.Utc);

    /// <summary>
    /// Null or empty input gives null. AssumeUniversal reads a zone-less string as UTC,
    /// AdjustToUniversal returns it with Kind Utc, and an unparseable string gives null.
    /// </summary>
    static DateTime? ParseUtc(JsonNode? n)
    {
        var s = Str(n);
        return string.IsNullOrEmpty(s) ? null
            : DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;
    }

    /// <summary>
    /// GetValue&lt;string&gt; throws for numeric or structured nodes, and the fallback returns
    /// their JSON text instead, so a number node 42 becomes "42".
    /// </summary>
    static string? Str(JsonNode? n)
    {
        try { return n?.GetValue<string>(); } catch { return n?.ToString(); }
    }

    /// <summary>
    /// A numeric node is read directly. A string node such as "12.5" is parsed with the invariant
    /// culture, and anything else yields null.
    /// </summary>
    static double? Num(JsonNode? n)
    {
        if (n == null) return null;
        try { return n.GetValue<double>(); }
        catch { return double.TryParse(Str(n), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null; }
    }

    public static FlightReport FromSession(FlightSession s)
    {
        // Most observed values below come from s.Tracker.S; route, aircraft and OFP values come
        // from the session itself.
        var t = s.Tracker.S;
        // Fuel used needs both block-off and block-on fuel, e.g. 8200 − 3100 = 5100 kg. A MaxAltFt
        // of zero or less becomes null, MaxSimRate is kept only when AccelSeconds exceeds 30, and
        // after a diversion ArrName shows the ICAO code.
        var r = new FlightReport
        {
            FlightId = s.FlightId,
            Airline = s.Route.Airline, Callsign = s.Route.Callsign, FlightNumber = s.Route.FlightNumber,
            OnBehalf = s.Route.OnBehalf,
            Dep = s.Route.Dep, DepName = s.Route.DepName,
            // A diverted flight shows the airport it actually landed at.
            Arr = t.ArrivalIcao ?? s.Route.Arr,
            ArrName = t.ArrivalIcao != null && t.ArrivalIcao != s.Route.Arr ? t.ArrivalIcao : s.Route.ArrName,
            Registration = s.Aircraft?.Registration, TypeCode = s.Aircraft?.TypeCode, AircraftTitle = t.AircraftTitle,
            Sim = SimManagerName(),
            BlockOff = Utc(t.BlockOff), Takeoff = Utc(t.Takeoff), Landing = Utc(t.Landing), BlockOn = Utc(t.BlockOn),
            Completed = DateTime.UtcNow,
            LandingRateFpm = t.LandingRateFpm, LandingG = t.LandingG, Bounces = t.Bounces,
            FuelUsedKg = t.FuelAtBlockOffKg is { } o && t.FuelAtBlockOnKg is { } e ? o - e : null,
            PlannedFuelKg = s.Ofp?.TripFuelKg,
            DistanceNm = t.DistanceNm, PlannedDistanceNm = s.Ofp?.RouteDistanceNm,
            MaxAltFt = t.MaxAltFt > 0 ? t.MaxAltFt : null,
            PlannedAltFt = s.Ofp?.CruiseAltFt,
            Pax = s.Ofp?.Pax, CargoKg = s.Ofp?.CargoKg, PausedSeconds = t.PausedSeconds,
            MaxSimRate = t.AccelSeconds > 30 ? t.MaxSimRate : null,
            PlannedRoute = s.Ofp?.Route,
            Alternate = s.Ofp?.Alternate, ZfwKg = s.Ofp?.ZfwKg,
            Flags = s.Tracker.FlagsSnapshot(),
            Codeshares = s.Route.Codeshares?.ToList() ?? new(),
            Events = s.Tracker.EventsSnapshot().Select(e => (Utc(e.T), e.Text)).ToList(),
        };
        // Without crew, Crew stays the empty list from its initializer.
        if (s.HasCrew)
            r.Crew = s.Crew.Select(c => c.Display).ToList();
        return r;
    }

    static string? SimManagerName()
    {
        // Any exception while reading the sim manager leaves Sim null rather than failing the
        // whole report.
        try { return WelneRix.Sim.SimManager.Current?.DisplayName; } catch { return null; }
    }

    /// Built from the SelvoDor API summary response. Times are UTC in the feed but arrive
    /// without the 'Z', so they're parsed as UTC.
    public static FlightReport FromSummary(JsonNode? resp)
    {
        // The "flight" object is the only required part; every other missing field becomes null or
        // a default.
        var f = resp?["flight"] ?? throw new InvalidOperationException("SelvoDor didn't send the flight.");
        // The int casts truncate, so pax 185.9 becomes 185. PausedSeconds is set below, while
        // PlannedDistanceNm and MaxSimRate are never filled from a summary.
        var r = new FlightReport
        {
            FlightId = (int)(Num(f["id"]) ?? 0),
            Airline = Str(f["airline"]), Callsign = Str(f["callsign"]), FlightNumber = Str(f["flight_number"]),
            Dep = Str(f["dep"]), DepName = Str(f["dep_name"]), Arr = Str(f["arr"]), ArrName = Str(f["arr_name"]),
            Registration = Str(f["registration"]), TypeCode = Str(f["type_code"]), AircraftTitle = Str(f["aircraft_title"]),
            Sim = Str(f["sim"]),
            BlockOff = ParseUtc(f["block_off"]), Takeoff = ParseUtc(f["takeoff"]),
            Landing = ParseUtc(f["landing"]), BlockOn = ParseUtc(f["block_on"]), Completed = ParseUtc(f["completed_at"]),
            BlockMinutesFiled = Num(f["block_minutes"]), AirMinutesFiled = Num(f["flight_minutes"]),
            LandingRateFpm = Num(f["landing_rate_fpm"]), LandingG = Num(f["landing_g"]),
            Bounces = (int)(Num(f["bounces"]) ?? 0),
            FuelUsedKg = Num(f["fuel_used_kg"]),
            PlannedFuelKg = Num(f["planned_fuel_kg"]), PlannedFuelLabel = "planned block fuel",
            DistanceNm = Num(f["distance_nm"]),
            MaxAltFt = Num(f["max_alt_ft"]),
            PlannedAltFt = (int?)Num(f["planned_alt_ft"]), Pax = (int?)Num(f["pax"]),
            CargoKg = Num(f["cargo_kg"]),
            PlannedRoute = Str(f["planned_route"]), Alternate = Str(f["alternate"]), ZfwKg = Num(f["zfw_kg"]),
            Money = resp,
            OnBehalf = Str(f["on_behalf"]),
            Seats = (int?)Num(f["seats"])
        };

        // Null and empty entries are dropped, and non-string entries are kept as their JSON text.
        if (f["codeshares"] is JsonArray cs)
            r.Codeshares = cs.Select(Str).Where(x => !string.IsNullOrEmpty(x)).Select(x => x!).ToList();
        if (f["flags"] is JsonArray fl)
            r.Flags = fl.Select(Str).Where(x => !string.IsNullOrEmpty(x)).Select(x => x!).ToList();

        // Plain entries become their text. Objects become "username (name) · role", with empty
        // parts omitted, e.g. username "u1" and role "FO" give "u1 · FO".
        if (f["crew"] is JsonArray crew)
            r.Crew = crew.Select(c => c is not JsonObject ? Str(c) ?? "" : $"{Str(c?["username"])}" +
                (string.IsNullOrEmpty(Str(c?["name"])) ? "" : $" ({Str(c?["name"])})") +
                (string.IsNullOrEmpty(Str(c?["role"])) ? "" : $" · {Str(c?["role"])}")).ToList();
        // Events without text are dropped, while a missing or bad time is kept as null.
        if (f["events"] is JsonArray evs)
            r.Events = evs.Select(e => (ParseUtc(e?["t"]), Str(e?["text"]) ?? ""))
                          .Where(e => e.Item2 != "").ToList();

        // Paused time comes from the last "Paused N ... in total" event line.
        var paused = r.Events.LastOrDefault(e => e.Item2.StartsWith("Paused ") && e.Item2.EndsWith(" in total")).Item2;
        // When no event matches, LastOrDefault returns a default tuple whose text is null, which
        // the check skips. Example: "Paused 12.5 min in total" takes the second word, 12.5, and
        // gives 750 seconds. If that word is not a number, PausedSeconds stays null.
        if (paused != null && double.TryParse(paused.Split(' ')[1],
            NumberStyles.Float, CultureInfo.InvariantCulture, out var pm))
            r.PausedSeconds = pm * 60;

        return r;
    }
}

/// <summary>
/// One row of the flight-history list. The values are preformatted strings ready for display.
/// </summary>
public class HistoryRow
{
    public int Id { get; set; }
    public string? Airline { get; set; }
    public string? FlightNumber { get; set; }
    public string? Callsign { get; set; }
    public string? RouteText { get; set; }
    public string? Aircraft { get; set; }
    public string? Date { get; set; }
    public string? SortKey { get; set; }
    public string? Block { get; set; }
    public string? Landing { get; set; }
    /// The airline logo, or null when there is none.
    public ImageSource? Logo => AirlineLogos.Get(Airline);
    /// The logo or the code: whichever applies.
    public Visibility LogoVisibility => Logo != null ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Always the inverse of LogoVisibility. Each read evaluates Logo again, which calls
    /// AirlineLogos.Get.
    /// </summary>
    public Visibility CodeVisibility => Logo != null ? Visibility.Collapsed : Visibility.Visible;
}
