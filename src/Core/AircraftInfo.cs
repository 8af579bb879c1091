/*
 * Holds the data the client gets from the server and from SimBrief: routes, charter contracts,
 * aircraft, their defects and the latest flight plan. It also derives the display text the UI
 * binds to. Every class is a bag of settable properties that System.Text.Json can fill, and the
 * computed getters recalculate on each read. RouteInfo hands its logo lookup to Ui.AirlineLogos,
 * and the JsonIgnore members stay out of serialized routes. Ofp.ForServer copies a fixed subset of
 * the plan into snake_case keys for the PIREP.
 */
using System;
using System.Collections.Generic;

namespace WelneRix.Core
{
    public class RouteInfo
    {
        public int Id { get; set; }
        public string? Airline { get; set; }
        public string? FlightNumber { get; set; }
        public string? Callsign { get; set; }
        public string? Dep { get; set; }
        public string? DepName { get; set; }
        public string? Arr { get; set; }
        public string? ArrName { get; set; }
        public double? DistanceNm { get; set; }
        public double? BlockMinutes { get; set; }
        public bool IsCharter { get; set; }
        public bool IsWetLease { get; set; }
        public int WetLeaseRouteId { get; set; }
        /// <summary>The airline a wet-lease flight is flown for.</summary>
        public string? OnBehalf { get; set; }
        public string? AlsoSoldAs { get; set; }
        private List<string> _codeshares = new();
        /// <summary>
        /// The setter turns null into an empty list, so a JSON null or a null assignment never
        /// leaves Codeshares null.
        /// </summary>
        public List<string> Codeshares { get => _codeshares; set => _codeshares = value ?? new(); }
        /// <summary>Coordinates (when the server sends them).</summary>
        public double? DepLat { get; set; }
        public double? DepLon { get; set; }
        public double? ArrLat { get; set; }
        public double? ArrLon { get; set; }
        /// <summary>
        /// Types reads this list: it takes each fleet's TypeCode, drops repeats while keeping
        /// first-seen order, and joins them, so fleets B738, A320, B738 give "B738, A320"; an empty
        /// list gives an empty string.
        /// </summary>
        public List<FleetRef> Fleets { get; set; } = new();
        /// <summary>Joined list of plane types, e.g. "B738, A320".</summary>
        public string Types => string.Join(", ", System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(Fleets, f => f.TypeCode)));

        // When the airline's logo is there, show it instead of the code.
        [System.Text.Json.Serialization.JsonIgnore]
        // Typed object (the bindings take it as it is) so the JSON contract of a route never loads
        // WPF, which isn't there when the non-UI classes run on their own.
        public object? Logo => Ui.AirlineLogos.Get(Airline);
        /// <summary>
        /// Both visibility getters look up Logo on every read and are exact opposites, so exactly
        /// one of the logo and the airline code is shown; when Logo is null the code is Visible and
        /// the logo Collapsed.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public object LogoVisibility => Logo == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        [System.Text.Json.Serialization.JsonIgnore]
        public object CodeVisibility => Logo == null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        // Display-only strings
        public string Block => BlockMinutes is double m ? $"{(int)m / 60}:{(int)m % 60:00}" : "-";
        /// <summary>
        /// Block above cuts BlockMinutes to whole minutes before splitting, so 95.7 becomes "1:35";
        /// Distance rounds to whole miles, so 123.6 becomes "124 nm"; either shows "-" when its
        /// value is null.
        /// </summary>
        public string Distance => DistanceNm is double d ? $"{d:0} nm" : "-";
        public string RouteText => $"{Dep} → {Arr}";
    }

    /// <summary>An airline contract that pays for charter work.</summary>
    public class CharterAirline
    {
        public string? Airline { get; set; }
        public string? Name { get; set; }
        public string? IcaoCode { get; set; }
        public double FeeEur { get; set; }
        public List<CharterAirport> Airports { get; set; } = new();
        public List<FleetRef> Fleets { get; set; } = new();
        /// <summary>
        /// Shows the code alone when Name is empty or repeats it, otherwise code, two spaces and
        /// name, e.g. "ABC  Example Air"; CharterAirport.ToString follows the same rule with Icao.
        /// </summary>
        public override string ToString() => string.IsNullOrEmpty(Name) || Name == Airline ? Airline! : $"{Airline}  {Name}";
    }

    /// <summary>A pool airport a contract lets you charter from/to.</summary>
    public class CharterAirport
    {
        public string? Icao { get; set; }
        public string? Name { get; set; }
        public double? Lat { get; set; }
        public double? Lon { get; set; }
        public override string ToString() => string.IsNullOrEmpty(Name) || Name == Icao ? Icao! : $"{Icao}  {Name}";
    }

    /// <summary>
    /// Server view of one plane; the getters below turn its raw TechState, InUse and Role strings
    /// into flags and a one-line label.
    /// </summary>
    public class AircraftInfo
    {
        public int Id { get; set; }
        public string? Registration { get; set; }
        public string? Name { get; set; }
        public string? CurrentAirport { get; set; }
        public string? TypeCode { get; set; }
        public string? FleetName { get; set; }
        public string? Airline { get; set; }
        public string? Callsign { get; set; }
        /// <summary>Where the plane is when it isn't at the departure.</summary>
        public string? AtLocation { get; set; }
        public bool AtDeparture { get; set; }
        public bool InUse { get; set; }
        /// <summary>Who's using the plane, e.g. "ai".</summary>
        public string? InUseBy { get; set; }
        /// <summary>
        /// True only when the plane is in use and InUseBy is exactly "ai" (case-sensitive); any
        /// other user counts as plain in-use.
        /// </summary>
        public bool InUseByAi => InUse && InUseBy == "ai";
        public int? MaxPax { get; set; }
        public double? MaxFreightKg { get; set; }
        public string? Role { get; set; }
        /// <summary>Tech state, e.g. deferred | maintenance | grounded (server fills these in).</summary>
        public string? TechState { get; set; }
        public string? TechUntil { get; set; }
        public List<DefectItem>? Defects { get; set; }

        /// <summary>
        /// TechState is matched exactly; "deferred" or any other value leaves the plane available,
        /// so only grounded or maintenance make Unavailable true.
        /// </summary>
        public bool Grounded => TechState == "grounded";
        public bool InMaintenance => TechState == "maintenance";
        public bool Unavailable => Grounded || InMaintenance;
        /// <summary>
        /// Case-insensitive substring tests on Role: "Cargo" is a freighter, a role that mentions
        /// both cargo and pax counts as passenger, and a null Role is treated as empty and gives
        /// false.
        /// </summary>
        public bool IsFreighter => (Role ?? "").Contains("cargo", StringComparison.OrdinalIgnoreCase)
                                   && !(Role ?? "").Contains("pax", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Registration and type come first, then at most one use tag (AI use wins over plain use)
        /// and at most one tech tag (grounded, then maintenance, then deferred with the defect
        /// count). For example, in use and deferred with two defects gives "REG  B738  (in use)
        /// (MEL x2)"; a null Defects list counts as zero.
        /// </summary>
        public string Display => $"{Registration}  {TypeCode}"
                                  + (InUseByAi ? "  (in use by AI)" : InUse ? "  (in use)" : "")
                                  + (Grounded ? "  (grounded)" : InMaintenance ? "  (in maintenance)"
                                     : TechState == "deferred" ? $"  (MEL x{Defects?.Count ?? 0})" : "");

        /// <summary>
        /// Returning Display lets controls that show the object as plain text show the same label.
        /// </summary>
        public override string ToString() => Display;
    }

    /// <summary>A maintenance item (MEL/AOG/HL) from the server.</summary>
    public class DefectItem
    {
        public string? Code { get; set; }
        public string? Category { get; set; }
        public string? System { get; set; }
        public string? Title { get; set; }
        public string? DueAt { get; set; }
        public string? Status { get; set; }
        public bool Overdue { get; set; }

        public string Text
        {
            get
            {
                // AOG keeps its name, HL reads as Inspection and every other category gets a MEL
                // prefix, so "B" becomes "MEL B" and a null category becomes "MEL ".
                var cat = Category == "AOG" ? "AOG" : Category == "HL" ? "Inspection" : "MEL " + Category;
                var when = "";
                // Only one suffix is chosen: being fixed beats overdue, which beats a due time;
                // when DueAt is missing or can't be parsed, no suffix is added.
                if (Status == "in_work") when = " - being fixed";
                else if (Overdue) when = " - overdue";
                else if (DateTime.TryParse(DueAt, global::System.Globalization.CultureInfo.InvariantCulture,
                         global::System.Globalization.DateTimeStyles.AdjustToUniversal | global::System.Globalization.DateTimeStyles.AssumeUniversal, out var due))
                {
                    // DueAt is parsed with the invariant culture, read as UTC when it has no
                    // offset and converted to UTC when it has one, so subtracting UtcNow gives the
                    // real time left.
                    var left = due - DateTime.UtcNow;
                    // Under 48 hours shows whole hours, at least 1, so 30.7 h gives "30 h" and a
                    // due time already passed also gives "1 h"; otherwise days are cut to whole
                    // days, so 71 h gives "2 days".
                    when = left.TotalHours < 48 ? $" - fix within {Math.Max(1, (int)left.TotalHours)} h" : $" - fix within {(int)left.TotalDays} days";
                }
                // Code is left out when it equals Category, so an AOG item with code AOG reads
                // "AOG Leak", while category B with code 21-01 reads "MEL B 21-01 Leak - fix
                // within 3 days".
                return $"{cat} {(Code != Category ? Code + " " : "")}{Title}{when}";
            }
        }
    }

    /// <summary>
    /// Latest OFP pulled from SimBrief for the active plane type.
    /// Mirrors what the server expects on the PIREP (block_fuel_kg, zfw_kg, cruise_alt_ft, route, ...).
    /// </summary>
    public class Ofp
    {
        public string? Origin { get; set; }
        public string? Destination { get; set; }
        public string? Alternate { get; set; }
        public double? OriginLat { get; set; }
        public double? OriginLon { get; set; }
        public double? DestLat { get; set; }
        public double? DestLon { get; set; }
        public double? AltnLat { get; set; }
        public double? AltnLon { get; set; }
        public double? OriginElevFt { get; set; }
        public double? DestElevFt { get; set; }
        public double? BlockFuelKg { get; set; }
        public double? ZfwKg { get; set; }
        public int? CruiseAltFt { get; set; }
        public string? Route { get; set; }
        public int? Pax { get; set; }
        public double? CargoKg { get; set; }
        public int? EstBlockMinutes { get; set; }
        public string? AircraftIcao { get; set; }   // ICAO of the OFP type
        public string? Registration { get; set; }

        // Extra OFP sections
        public string? Callsign { get; set; }
        public string? FlightNumber { get; set; }
        public string? AircraftName { get; set; }
        public string? CostIndex { get; set; }
        public double? AirDistanceNm { get; set; }
        public DateTime? SchedOut { get; set; }
        public DateTime? SchedOff { get; set; }
        public DateTime? SchedOn { get; set; }
        public DateTime? SchedIn { get; set; }
        public int? EstEnrouteMinutes { get; set; }
        public int? BagCount { get; set; }
        public double? BagWeightKg { get; set; }
        public double? PaxWeightKg { get; set; }
        public double? PayloadKg { get; set; }
        public double? EstTowKg { get; set; }
        public double? EstLdwKg { get; set; }
        public double? TaxiFuelKg { get; set; }
        public double? TripFuelKg { get; set; }
        public double? ContingencyFuelKg { get; set; }
        public double? AltnFuelKg { get; set; }
        public double? ReserveFuelKg { get; set; }
        public double? ExtraFuelKg { get; set; }
        public double? TakeoffFuelKg { get; set; }
        public double? LandingFuelKg { get; set; }
        public double? RouteDistanceNm { get; set; }
        public string? AvgWind { get; set; }
        public string? WindComp { get; set; }
        public string? IsaDev { get; set; }
        public string? Release { get; set; }
        public string? Airac { get; set; }
        public string? OfpLayout { get; set; }
        public string? Units { get; set; }
        public bool Etops { get; set; }
        public double? OewKg { get; set; }
        public double? MaxZfwKg { get; set; }
        public double? MaxTowKg { get; set; }
        public double? MaxLdwKg { get; set; }
        /// <summary>The flight plan text of the SimBrief OFP.</summary>
        public string? OfpText { get; set; }
        public DateTime FetchedAt { get; set; }
        public DateTime? GeneratedAt { get; set; }

        public string? VatsimPrefileUrl { get; set; }

        // Departure and arrival, for ATC
        public string? DepRunway { get; set; }
        public string? ArrRunway { get; set; }
        public string? Sid { get; set; }
        public string? Star { get; set; }
        public string? Wake { get; set; }
        public string? Selcal { get; set; }
        public List<OfpFix>? Fixes { get; set; }
        public double? MagVar { get; set; }
        public double? MagVarArr { get; set; }
        public int? TransAltDep { get; set; }
        public int? TransLevelDep { get; set; }
        public int? TransAltArr { get; set; }
        public int? TransLevelArr { get; set; }

        /// <summary>
        /// The flight level is CruiseAltFt over 100 padded to three digits, so 35000 gives FL350,
        /// 9000 gives FL090 and a null altitude FL000. Null fuel or ZFW leaves that number blank,
        /// and pax and block time appear only when set, with 185 minutes shown as 3:05.
        /// </summary>
        public string Summary =>
            $"{Origin} → {Destination}{(string.IsNullOrEmpty(Alternate) ? "" : $" (altn {Alternate})")}  ·  FL{(CruiseAltFt ?? 0) / 100:000}  ·  block fuel {BlockFuelKg:0} kg  ·  ZFW {ZfwKg:0} kg"
            + (Pax is int pax ? $"  ·  {pax} pax" : "")
            + (EstBlockMinutes is int eb ? $"  ·  {eb / 60}:{eb % 60:00} block" : "");

        /// <summary>
        /// Builds a new dictionary on each call with the same nine keys every time; null values
        /// stay in as null entries rather than being dropped.
        /// </summary>
        public Dictionary<string, object?> ForServer() => new Dictionary<string, object?>
        {
            ["block_fuel_kg"] = BlockFuelKg,
            ["zfw_kg"] = ZfwKg,
            ["cruise_alt_ft"] = CruiseAltFt,
            ["route"] = Route,
            ["alternate"] = Alternate,
            ["pax"] = Pax,
            ["cargo_kg"] = CargoKg,
            ["est_block_minutes"] = EstBlockMinutes,
            ["ofp_type"] = AircraftIcao
        };
    }

    /// <summary>A waypoint of the OFP's route.</summary>
    public class OfpFix
    {
        public string? Ident { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public bool SidStar { get; set; }
    }
}
