/*
 * Builds SimBrief dispatch links, adds a remark to a VATSIM prefile link, opens URLs in the
 * browser, and downloads the latest OFP and maps it into an `Ofp`. `FetchLatestJsonAsync` does the
 * HTTP call and status checks through one shared `HttpClient`. `FetchLatestAsync` then reads that
 * JSON through the `S`/`D` helpers and their wrappers `J`, `Jt` and `Ji`. Mass fields are
 * converted from the account's units to kilograms.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WelneRix.Core;

/// <summary>SimBrief dispatch deep-link (opens the pre-filled dispatch page) and the latest-OFP
/// fetcher (JSON v1 contract).</summary>
public static class SimBrief
{
    /// <summary>
    /// One client is shared by every fetch. When its 20-second timeout expires, the call surfaces
    /// as a `TaskCanceledException`, which `FetchLatestJsonAsync` turns into a friendly message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    static SimBrief()
    {
        // Runs once, before the first use of the class, so every request carries the same
        // User-Agent.
        Http.DefaultRequestHeaders.UserAgent.ParseAdd($"WelneRix/{Program.Version}");
    }

    /// <summary>Builds the ?field=value dispatch URL. Cargo is passed in kg and sent in thousands.</summary>
    public static string DispatchUrl(RouteInfo r, AircraftInfo? ac,
        string? captain = null, string? remarks = null, int? pax = null,
        double? cargo = null, string cargoUnits = "kg")
    {
        // Takes the trailing digits plus an optional letter, so "ABC123A" sends fltnum=123A. If
        // nothing matches, the whole flight number is sent instead.
        var num = Regex.Match(r.FlightNumber ?? "", @"\d+[A-Z]?$").Value;
        var qs = new List<string>
        {
            "airline=" + Uri.EscapeDataString(r.Airline),
            "fltnum=" + Uri.EscapeDataString(string.IsNullOrEmpty(num) ? r.FlightNumber ?? "" : num),
            "callsign=" + Uri.EscapeDataString(r.Callsign ?? ""),
            "orig=" + Uri.EscapeDataString(r.Dep),
            "dest=" + Uri.EscapeDataString(r.Arr),
        };
        // With no chosen aircraft, or one without a type code, the first fleet's type code is
        // used; no fleets means no type parameter.
        var type = ac?.TypeCode ?? r.Fleets.FirstOrDefault()?.TypeCode;
        if (!string.IsNullOrEmpty(type)) qs.Add("type=" + Uri.EscapeDataString(type));
        // The `!` holds because `ac?.Registration` can only be non-empty when `ac` is non-null.
        if (!string.IsNullOrEmpty(ac?.Registration)) qs.Add("reg=" + Uri.EscapeDataString(ac!.Registration));
        if (!string.IsNullOrWhiteSpace(captain)) qs.Add("cpt=" + Uri.EscapeDataString(captain.Trim()));
        if (!string.IsNullOrWhiteSpace(remarks)) qs.Add("manualrmk=" + Uri.EscapeDataString(remarks.Trim()));
        // The pattern skips both null and negative counts.
        if (pax is >= 0) qs.Add("pax=" + pax.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Cargo is sent in thousands, with up to three decimals: 2500 becomes "2.5" and 0 becomes
        // "0". The units flag is LBS only for the exact string "lb".
        if (cargo is >= 0) { qs.Add("cargo=" + (cargo.Value / 1000).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)); qs.Add("units=" + (cargoUnits == "lb" ? "LBS" : "KGS")); }
        // departure ~30 min ahead, rounded up to the next 5 minutes
        var when = DateTime.UtcNow.AddMinutes(30);
        // Rebuilding from the top of the hour lets the rounded minutes roll over. For example,
        // 10:02 becomes 10:32, then ceil(32/5)*5=35, giving 10:35. At 10:57, the result is 60
        // minutes, giving 11:00, even across midnight. Seconds are dropped, so 10:30:40 becomes
        // 10:30.
        when = new DateTime(when.Year, when.Month, when.Day, when.Hour, 0, 0, DateTimeKind.Utc).AddMinutes(Math.Ceiling(when.Minute / 5.0) * 5);
        // Gives day, three-letter month and two-digit year, uppercased.
        qs.Add("date=" + when.ToString("ddMMMyy", System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant());
        qs.Add("deph=" + when.Hour.ToString(System.Globalization.CultureInfo.InvariantCulture));
        qs.Add("depm=" + when.Minute.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Values are escaped individually; keys are fixed literals.
        return "https://dispatch.simbrief.com/options/custom?" + string.Join("&", qs);
    }

    /// <summary>Injects a remark into the first RMK/ section (or rmk/remarks parameter) of a
    /// prefile link. Returns the link unchanged when there is nothing to inject or on failure.</summary>
    public static string WithVatsimRemark(string link, string remark)
    {
        // A blank remark or link returns the input as is.
        if (string.IsNullOrEmpty(link) || string.IsNullOrWhiteSpace(remark)) return link;
        try
        {
            // A link without a query string has nowhere to inject the remark.
            int q = link.IndexOf('?'); if (q < 0) return link;
            // Keeps only uppercase letters, digits, spaces and hyphens, so "ok-fine!" becomes
            // "OK-FINE".
            var rmk = Regex.Replace(remark.ToUpperInvariant(), "[^A-Z0-9 \\-]", "").Trim();
            // The lambda captures this flag. `ToList` runs the lazy `Select` in order, so only the
            // first matching pair is changed.
            bool done = false;
            var pairs = link[(q + 1)..].Split('&').Select(kv =>
            {
                // Pairs without '=', and every pair after the injection, are returned verbatim and
                // not re-encoded.
                int i = kv.IndexOf('='); if (i < 0 || done) return kv;
                // '+' is treated as a space before unescaping, as in form encoding.
                string k = kv[..i], v = Uri.UnescapeDataString(kv[(i + 1)..].Replace('+', ' '));
                int r = v.IndexOf("RMK/", StringComparison.OrdinalIgnoreCase);
                // The remark goes straight after "RMK/", so "RMK/TCAS" becomes "RMK/OK TCAS".
                if (r >= 0) v = v[..(r + 4)] + rmk + " " + v[(r + 4)..];
                else if (k.Equals("rmk", StringComparison.OrdinalIgnoreCase) || k.Equals("remarks", StringComparison.OrdinalIgnoreCase)) v = (rmk + " " + v).Trim();
                else return kv;                       // other params untouched
                done = true;
                // Only the rewritten pair is re-escaped, and its spaces become %20 rather than
                // '+'.
                return k + "=" + Uri.EscapeDataString(v);
            }).ToList();
            // The original path and '?' are kept.
            return link[..(q + 1)] + string.Join("&", pairs);
        }
        catch { return link; }                        // never break the actual dispatch
    }

    /// <summary>Opens the system browser at a URL.</summary>
    public static void OpenInBrowser(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    // JSON node helpers (System.Text.Json.Nodes gives the same permissive access as JObject).
    private static string? S(JsonNode? n) => n switch { null => null, JsonValue v when v.TryGetValue(out string? str) => str, JsonValue v => v.ToJsonString().Trim('"'), _ => null };
    /// <summary>
    /// Goes through `S`, so both JSON numbers and numeric strings parse, using the invariant
    /// culture.
    /// </summary>
    private static double? D(JsonNode? n) => double.TryParse(S(n), System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>SimBrief HTML-export plan section -> plain text.</summary>
    public static string? HtmlToText(string? html)
    {
        // Blank input gives null rather than an empty string.
        if (string.IsNullOrWhiteSpace(html)) return null;
        string t = Regex.Replace(html, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"</(div|h\d|p|tr)>", "\n", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"<[^>]+>", "");
        t = WebUtility.HtmlDecode(t).Replace("\r\n", "\n");
        // Runs of four or more newlines shrink to three, leaving at most two blank lines. Leading
        // and trailing newlines are removed.
        return Regex.Replace(t, @"\n{4,}", "\n\n\n").Trim('\n');
    }

    /// <summary>Fetches the user's latest generated OFP as raw JSON text.</summary>
    public static async Task<string> FetchLatestJsonAsync(string idOrUsername, bool quiet = false)
    {
        if (string.IsNullOrWhiteSpace(idOrUsername))
            throw new InvalidOperationException("Add your SimBrief Pilot ID in Settings first.");
        string id = idOrUsername.Trim();
        // "12345" is looked up as userid, while "pilot7" is looked up as username.
        string param = id.All(char.IsDigit) ? "userid" : "username";
        var url = $"https://www.simbrief.com/api/xml.fetcher.php?{param}={Uri.EscapeDataString(id)}&json=1";
        if (!quiet) Log.Info("Fetching latest OFP from SimBrief");
        try
        {
            using var resp = await Http.GetAsync(url);
            // The body is read before the status check so an error reply can still provide its
            // fetch status.
            string text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                // A body that is not JSON falls back to the HTTP-code message.
                string? status = null; try { status = S(JsonNode.Parse(text)?["fetch"]?["status"]); } catch { /* fall through to generic message */ }
                throw new InvalidOperationException(string.IsNullOrEmpty(status) ? $"SimBrief returned {(int)resp.StatusCode}. Check your SimBrief Pilot ID in Settings." : "SimBrief: " + status);
            }
            // A success code can still carry a failed fetch status. A missing status is accepted.
            string? okStatus = S(JsonNode.Parse(text)?["fetch"]?["status"]);
            if (okStatus != null && !okStatus.Equals("Success", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("SimBrief: " + okStatus);
            return text;
        }
        catch (HttpRequestException) { throw new InvalidOperationException("Can't reach SimBrief right now."); }
        catch (TaskCanceledException) { throw new InvalidOperationException("SimBrief took too long to answer - try again."); }
    }

    /// <summary>Fetches the user's latest generated OFP by SimBrief username or numeric Pilot ID.</summary>
    public static async Task<Ofp> FetchLatestAsync(string idOrUsername, bool quiet = false)
    {
        var data = JsonNode.Parse(await FetchLatestJsonAsync(idOrUsername, quiet));
        // A missing units field means kgs; any value starting with "lb" switches `J` to
        // converting.
        bool lbs = (S(data?["params"]?["units"]) ?? "kgs").StartsWith("lb", StringComparison.OrdinalIgnoreCase);

        // An empty array leaves no alternate, so its fields stay null.
        var alt = data?["alternate"]; if (alt is JsonArray altArr) alt = altArr.Count > 0 ? altArr[0] : null;   // SimBrief sends alternate as array or object
        var o = new Ofp
        {
            Origin = S(data?["origin"]?["icao_code"])?.ToUpperInvariant(),
            Destination = S(data?["destination"]?["icao_code"])?.ToUpperInvariant(),
            Alternate = S(alt?["icao_code"])?.ToUpperInvariant(),
            // airport coordinates + elevation
            OriginLat = D(data?["origin"]?["pos_lat"]), OriginLon = D(data?["origin"]?["pos_long"]),
            DestLat = D(data?["destination"]?["pos_lat"]), DestLon = D(data?["destination"]?["pos_long"]),
            OriginElevFt = D(data?["origin"]?["elevation"]), DestElevFt = D(data?["destination"]?["elevation"]),
            AltnLat = D(alt?["pos_lat"]), AltnLon = D(alt?["pos_long"]),
            // SimBrief reports mass in the account's units; stored as kg.
            BlockFuelKg = J(data?["fuel"]?["plan_ramp"], lbs), ZfwKg = J(data?["weights"]?["est_zfw"], lbs),
            CruiseAltFt = D(data?["general"]?["initial_altitude"]) is { } ia ? (int?)ia : null,
            Route = S(data?["general"]?["route"]),
            Pax = D(data?["weights"]?["pax_count"]) is { } p ? (int?)p : null,
            CargoKg = J(data?["weights"]?["cargo"], lbs),
            EstBlockMinutes = D(data?["times"]?["est_block"]) is { } e ? (int?)Math.Round(e / 60) : null,
            AircraftIcao = S(data?["aircraft"]?["icaocode"]) ?? S(data?["aircraft"]?["icao_code"]),
            Registration = S(data?["aircraft"]?["reg"]),
            Callsign = S(data?["atc"]?["callsign"]),
            FetchedAt = DateTime.UtcNow,
        };

        var weights = data?["weights"]; var fuel = data?["fuel"];
        // Airline and number are joined with no separator, so "ABC" and "123" give "ABC123". If
        // both are missing, the result is an empty string, not null.
        o.FlightNumber = (S(data?["general"]?["icao_airline"]) ?? "") + (S(data?["general"]?["flight_number"]) ?? "");
        o.AircraftName = S(data?["aircraft"]?["name"]);
        o.CostIndex = S(data?["general"]?["costindex"]);
        o.AirDistanceNm = D(data?["general"]?["air_distance"]);
        o.SchedOut = Jt(data?["times"]?["sched_out"]);
        o.SchedOff = Jt(data?["times"]?["sched_off"]);
        o.SchedOn = Jt(data?["times"]?["sched_on"]);
        o.SchedIn = Jt(data?["times"]?["sched_in"]);
        // Seconds become minutes. `Math.Round` rounds halves to even, so 5430 s (90.5 min) gives
        // 90.
        o.EstEnrouteMinutes = D(data?["times"]?["est_time_enroute"]) is { } te ? (int?)Math.Round(te / 60) : null;
        o.BagCount = Ji(weights?["bag_count"]);
        // The per-bag weight is multiplied by the count, and both must be present.
        if (J(weights?["bag_weight"], lbs) is { } bw && o.BagCount is { } bc) o.BagWeightKg = Math.Round(bw * bc);
        // Depends on `Pax`, which is set in the initializer above, so this step must stay after
        // it.
        if (J(weights?["pax_weight"], lbs) is { } pw && o.Pax is { } pn) o.PaxWeightKg = Math.Round(pw * pn);
        o.PayloadKg = J(weights?["payload"], lbs);
        o.EstTowKg = J(weights?["est_tow"], lbs);
        o.EstLdwKg = J(weights?["est_ldw"], lbs);
        o.TaxiFuelKg = J(fuel?["taxi"], lbs);
        o.TripFuelKg = J(fuel?["enroute_burn"], lbs);
        o.ContingencyFuelKg = J(fuel?["contingency"], lbs);
        o.AltnFuelKg = J(fuel?["alternate_burn"], lbs);
        o.ReserveFuelKg = J(fuel?["reserve"], lbs);
        o.ExtraFuelKg = J(fuel?["extra"], lbs);
        o.TakeoffFuelKg = J(fuel?["plan_takeoff"], lbs);
        o.LandingFuelKg = J(fuel?["plan_landing"], lbs);
        o.OfpText = HtmlToText(S(data?["text"]?["plan_html"]));
        var general = data?["general"];
        // Falls back to great-circle distance when route distance is absent.
        o.RouteDistanceNm = D(general?["route_distance"]) ?? D(general?["gc_distance"]);
        // For example, 270 and 45.3 give "270 / 45".
        if (D(general?["avg_wind_dir"]) is { } wd && D(general?["avg_wind_spd"]) is { } ws)
            o.AvgWind = $"{wd:000} / {ws:0}";
        // -12.6 gives "M013" and 8 gives "P008".
        if (D(general?["avg_wind_comp"]) is { } wc) o.WindComp = (wc < 0 ? "M" : "P") + Math.Abs(Math.Round(wc)).ToString("000");
        // -3.4 gives "M03".
        if (D(general?["avg_temp_dev"]) is { } isa) o.IsaDev = (isa < 0 ? "M" : "P") + Math.Abs(Math.Round(isa)).ToString("00");
        o.Release = S(general?["release"]);
        o.Airac = S(data?["params"]?["airac"]);
        o.OfpLayout = S(data?["params"]?["ofp_layout"]);
        o.Units = lbs ? "LBS (shown in kg)" : "KG";
        // Only the exact string "1" counts as ETOPS.
        o.Etops = S(general?["is_etops"]) == "1";
        o.OewKg = J(weights?["oew"], lbs);
        o.MaxZfwKg = J(weights?["max_zfw"], lbs);
        o.MaxTowKg = J(weights?["max_tow"], lbs);
        o.MaxLdwKg = J(weights?["max_ldw"], lbs);
        // Caps the route at 2000 characters. This runs after the initializer has set `Route`.
        if (o.Route is { Length: > 2000 }) o.Route = o.Route[..2000];
        o.GeneratedAt = Jt(data?["params"]?["time_generated"]);
        var vsLink = S(data?["prefile"]?["vatsim"]?["link"]);
        // Only https links are kept; anything else leaves the prefile URL null.
        o.VatsimPrefileUrl = vsLink != null && vsLink.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? vsLink : null;

        // A missing cruise altitude logs as FL0; 35000 logs as FL350 through integer division.
        if (!quiet) Log.Info($"OFP loaded: {o.Origin}-{o.Destination} altn {o.Alternate}, {o.AircraftIcao} {o.Registration}, " +
            $"block fuel {o.BlockFuelKg:0} kg, FL{o.CruiseAltFt.GetValueOrDefault() / 100}");
        return o;
    }

    /// <summary>
    /// Converts pounds to kilograms, so 1000 lb gives 453.59237 kg. In kg accounts, values pass
    /// through unchanged.
    /// </summary>
    private static double? J(JsonNode? n, bool lbs) => D(n) is { } d ? (lbs ? d * 0.45359237 : d) : null;   // SimBrief reports mass in the account units
    /// <summary>
    /// Non-integer, zero or negative values give null.
    /// </summary>
    internal static DateTime? Jt(JsonNode? n) => long.TryParse(S(n), out var u) && u > 0 ? DateTimeOffset.FromUnixTimeSeconds(u).UtcDateTime : null;   // epoch seconds -> UTC
    /// <summary>
    /// Rounds using the same half-to-even rule as `Math.Round` elsewhere.
    /// </summary>
    internal static int? Ji(JsonNode? n) => D(n) is { } d ? (int?)Math.Round(d) : null;
}
