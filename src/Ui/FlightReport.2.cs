/*
 * Holds one flight's figures for display and builds them two ways: FromSession copies them out of
 * a live session's tracker state, route, aircraft and plan, turning tracker times into UTC, while
 * FromSummary reads them back from the "flight" object of a server JSON response. BlockMinutes and
 * AirMinutes prefer the span between two recorded times and fall back to the filed minutes, which
 * only FromSummary fills. Str, Num and ParseUtc turn missing or oddly typed JSON values into null
 * rather than throwing, so an absent column leaves its property null.
 */
using System.Text.Json.Nodes;
using WelneRix.Flight;

namespace WelneRix.Ui;

/// <summary>
/// One flight's numbers, in the shape both the report overlay and the Flights
/// dialog read — built either from the finished session or back from the
/// server's stored summary.
/// </summary>
public class FlightReport
{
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
    public DateTime? BlockOff { get; set; }
    public DateTime? Takeoff { get; set; }
    public DateTime? Landing { get; set; }
    public DateTime? BlockOn { get; set; }
    public DateTime? Completed { get; set; }
    /// <summary>
    /// Filled only from the server summary; BlockMinutes reads it when either block time is
    /// missing.
    /// </summary>
    public double? BlockMinutesFiled { get; set; }
    public double? AirMinutesFiled { get; set; }
    public double? LandingRateFpm { get; set; }
    public double? LandingG { get; set; }
    public int Bounces { get; set; }
    public double? FuelUsedKg { get; set; }
    /// <summary>
    /// Live, this is the plan's trip fuel; on a reopened report it is the stored planned figure,
    /// which PlannedFuelLabel describes.
    /// </summary>
    public double? PlannedFuelKg { get; set; }
    /// <summary>"planned trip" live; "planned block fuel" on a reopened
    /// report — the stored plan figure is block fuel, and the label says so.</summary>
    public string PlannedFuelLabel { get; set; } = "planned trip";
    public double? DistanceNm { get; set; }
    public double? PlannedDistanceNm { get; set; }
    public double? MaxAltFt { get; set; }
    public int? PlannedAltFt { get; set; }
    public int? Pax { get; set; }
    public double? CargoKg { get; set; }
    /// <summary>
    /// Live, this comes from the tracker; on a reopened report it is rebuilt from a "Paused … in
    /// total" event, or stays null.
    /// </summary>
    public double? PausedSeconds { get; set; }
    public double? MaxSimRate { get; set; }
    public List<string> Flags { get; set; } = new();
    /// <summary>block-off → on from the times, else the filed minutes.</summary>
    public double? BlockMinutes => (BlockOff, BlockOn) switch
    {
        (DateTime a, DateTime b) => (b - a).TotalMinutes,
        _ => BlockMinutesFiled,
    };
    /// <summary>
    /// For example, a takeoff at 10:05 and a landing at 11:50 give 105 minutes; if either time is
    /// null, the filed value is used, and that can also be null.
    /// </summary>
    public double? AirMinutes => (Takeoff, Landing) switch
    {
        (DateTime a, DateTime b) => (b - a).TotalMinutes,
        _ => AirMinutesFiled,
    };

    public List<string> Crew { get; set; } = new();
    public string? PlannedRoute { get; set; }
    public string? Alternate { get; set; }
    public double? ZfwKg { get; set; }
    /// <summary>Card and the money breakdown — the server's response verbatim.</summary>
    public JsonNode? Money { get; set; }
    /// <summary>
    /// The time part is null when a stored event's "t" is missing or unparseable; the text is never
    /// empty on a reopened report.
    /// </summary>
    public List<(DateTime? T, string Text)> Events { get; set; } = new();

    /// <summary>
    /// Only null falls through, so an empty flight number is shown as it is rather than replaced by
    /// the callsign.
    /// </summary>
    public string Title => FlightNumber ?? Callsign ?? "-";

    /// <summary>Local DateTimes out of the tracker → UTC, so rendering
    /// produces the same zone everywhere.</summary>
    public static DateTime? Utc(DateTime? x) => x is { } d
        ? (d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc))
        : null;

    /// <summary>SelvoDor stores and sends plain "yyyy-MM-dd HH:mm:ss" in UTC
    /// with no zone suffix — read Kind=Utc, or everything renders shifted by
    /// the offset twice.</summary>
    private static DateTime? ParseUtc(JsonNode? n)
    {
        // AssumeUniversal reads a zone-less string as UTC and AdjustToUniversal keeps the result's
        // Kind as Utc; empty or unparseable text gives null instead of an exception.
        var s = Str(n);
        return string.IsNullOrEmpty(s) ? null
            : DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d
            : null;
    }

    private static string? Str(JsonNode? n)
    {
        // GetValue<string> throws for a non-string node such as the number 42, and ToString then
        // returns its JSON text, "42".
        try { return n?.GetValue<string>(); } catch { return n?.ToString(); }
    }

    private static double? Num(JsonNode? n)
    {
        if (n == null) return null;
        // A numeric node is returned directly; a string such as "12.5" makes GetValue throw and is
        // then parsed with the invariant culture, and text that still fails gives null.
        try { return n.GetValue<double>(); }
        catch { return double.TryParse(Str(n), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null; }
    }

    /// <summary>
    /// Builds the report when a session finishes, so Completed is the time of this call, and the
    /// filed minutes and Money are left null.
    /// </summary>
    public static FlightReport FromSession(FlightSession s)
    {
        // The arrival prefers the tracker's actual airport: planned EGLL but landed EGKK gives Arr
        // and ArrName both "EGKK", because no name is known for a diverted field. Fuel used is
        // block-off fuel minus block-on fuel, for example 8000 − 5200 = 2800 kg, and is null
        // unless both are known. A MaxAltFt of 0 is stored as null. MaxSimRate is kept only when
        // st.AccelSeconds exceeds 30.
        var st = s.Tracker.S;
        return new FlightReport
        {
            FlightId = s.FlightId,
            Airline = s.Route.Airline,
            Callsign = s.Route.Callsign,
            FlightNumber = s.Route.FlightNumber,
            Dep = s.Route.Dep,
            DepName = s.Route.DepName,
            Arr = st.ArrivalIcao ?? s.Route.Arr,
            ArrName = st.ArrivalIcao is null || st.ArrivalIcao == s.Route.Arr
                ? s.Route.ArrName : st.ArrivalIcao,
            Registration = s.Aircraft?.Registration,
            TypeCode = s.Aircraft?.TypeCode,
            AircraftTitle = st.AircraftTitle,
            Sim = SimManagerName(),
            BlockOff = Utc(st.BlockOff), Takeoff = Utc(st.Takeoff),
            Landing = Utc(st.Landing), BlockOn = Utc(st.BlockOn),
            Completed = DateTime.UtcNow,
            LandingRateFpm = st.LandingRateFpm,
            LandingG = st.LandingG,
            Bounces = st.Bounces,
            FuelUsedKg = st.FuelAtBlockOffKg is { } off && st.FuelAtBlockOnKg is { } on ? off - on : null,
            PlannedFuelKg = s.Ofp?.TripFuelKg,
            DistanceNm = st.DistanceNm,
            PlannedDistanceNm = s.Ofp?.RouteDistanceNm,
            MaxAltFt = st.MaxAltFt > 0 ? st.MaxAltFt : null,
            PlannedAltFt = s.Ofp?.CruiseAltFt,
            Pax = s.Ofp?.Pax,
            CargoKg = s.Ofp?.CargoKg,
            PausedSeconds = st.PausedSeconds,
            MaxSimRate = st.AccelSeconds > 30 ? st.MaxSimRate : null,
            PlannedRoute = s.Ofp?.Route,
            Alternate = s.Ofp?.Alternate,
            ZfwKg = s.Ofp?.ZfwKg,
            Flags = s.Tracker.FlagsSnapshot(),
            Events = s.Tracker.EventsSnapshot().Select(e => (Utc(e.T), e.Text)).ToList(),
            Crew = s.HasCrew ? s.Crew.Select(c => c.Display).ToList() : new(),
        };
    }

    /// <summary>The current simulator's name, for the card — free-flight ones included.</summary>
    private static string? SimManagerName()
    {
        // Any exception from the simulator lookup is swallowed and the name becomes null, so
        // building the report cannot fail here.
        try { return WelneRix.Sim.SimManager.Current?.DisplayName; }
        catch { return null; }
    }

    /// <summary>Rebuilds the report from the server's stored flight JSON,
    /// reading its columns as sent.</summary>
    public static FlightReport FromSummary(JsonNode? resp)
    {
        // A null response or a missing "flight" key throws InvalidOperationException, so callers
        // must expect this method to fail.
        var f = resp?["flight"] ?? throw new InvalidOperationException("SelvoDor didn't send the flight.");
        // Id and Bounces become 0 when absent, and the int casts drop any fraction. Money keeps
        // the whole response, not just the flight object. PlannedDistanceNm and MaxSimRate are not
        // read, so they stay null.
        var r = new FlightReport
        {
            FlightId = (int)(Num(f["id"]) ?? 0),
            Airline = Str(f["airline"]),
            Callsign = Str(f["callsign"]),
            FlightNumber = Str(f["flight_number"]),
            Dep = Str(f["dep"]),
            DepName = Str(f["dep_name"]),
            Arr = Str(f["arr"]),
            ArrName = Str(f["arr_name"]),
            Registration = Str(f["registration"]),
            TypeCode = Str(f["type_code"]),
            AircraftTitle = Str(f["aircraft_title"]),
            Sim = Str(f["sim"]),
            BlockOff = ParseUtc(f["block_off"]), Takeoff = ParseUtc(f["takeoff"]),
            Landing = ParseUtc(f["landing"]), BlockOn = ParseUtc(f["block_on"]),
            Completed = ParseUtc(f["completed_at"]),
            BlockMinutesFiled = Num(f["block_minutes"]),
            AirMinutesFiled = Num(f["flight_minutes"]),
            LandingRateFpm = Num(f["landing_rate_fpm"]),
            LandingG = Num(f["landing_g"]),
            Bounces = (int)(Num(f["bounces"]) ?? 0),
            FuelUsedKg = Num(f["fuel_used_kg"]),
            PlannedFuelKg = Num(f["planned_fuel_kg"]),
            PlannedFuelLabel = "planned block fuel",
            DistanceNm = Num(f["distance_nm"]),
            MaxAltFt = Num(f["max_alt_ft"]),
            PlannedAltFt = (int?)Num(f["planned_alt_ft"]),
            Pax = (int?)Num(f["pax"]),
            CargoKg = Num(f["cargo_kg"]),
            PlannedRoute = Str(f["planned_route"]),
            Alternate = Str(f["alternate"]),
            ZfwKg = Num(f["zfw_kg"]),
            Money = resp,
        };
        // Null or empty flag entries are dropped.
        if (f["flags"] is JsonArray flags)
            r.Flags = flags.Select(Str).Where(x => !string.IsNullOrEmpty(x)).ToList()!;
        // Stored crew are {username, name, role} objects (flight_crew);
        // anything else still works as plain text.
        if (f["crew"] is JsonArray crew)
            r.Crew = crew.Select(c => c is not JsonObject ? Str(c) ?? "" : $"{Str(c?["username"])}"
                + (string.IsNullOrEmpty(Str(c?["name"])) ? "" : $" ({Str(c?["name"])})")
                + (string.IsNullOrEmpty(Str(c?["role"])) ? "" : $" · {Str(c?["role"])}")).ToList();
        // Events are kept in the order sent; entries with no text are dropped.
        if (f["events"] is JsonArray events)
            r.Events = events.Select(e => (ParseUtc(e?["t"]), Str(e?["text"]) ?? ""))
                .Where(e => e.Item2 != "").ToList();
        // Paused time comes back from the last "Paused X in total" event, in minutes.
        if (r.Events.LastOrDefault(e => e.Item2.StartsWith("Paused ") && e.Item2.EndsWith(" in total")).Item2 is { } pt
            && double.TryParse(pt.Split(' ')[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var pm))
            r.PausedSeconds = pm * 60;
        // For example, a last matching event "Paused 12.5 in total" gives 12.5 × 60 = 750 seconds;
        // if its second word is not a number, PausedSeconds stays null.
        return r;
    }
}
