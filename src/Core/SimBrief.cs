/*
 * Builds SimBrief dispatch links, adds an airline remark to dispatch or prefile links, turns OFP
 * HTML into text, and loads the latest OFP into an Ofp. FetchLatestAsync calls
 * FetchLatestJsonAsync, which turns network, timeout and SimBrief status failures into
 * InvalidOperationException messages meant for the user. It then maps the JSON onto Ofp,
 * converting to kg when the plan is in pounds, and calls AtcDetails, whose failures are only
 * logged. One HttpClient is shared by all fetches. S and D read JSON values whether SimBrief sends
 * them as strings or as numbers.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WelneRix.Core;

/// <summary>Pulls the crew's latest OFP from SimBrief so flight and weight data is typed exactly once - in the OFP.</summary>
public static class SimBrief
{
    /// <summary>
    /// One client is reused for every fetch. Its 20 s timeout shows up as TaskCanceledException,
    /// which FetchLatestJsonAsync catches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    static SimBrief() { Http.DefaultRequestHeaders.UserAgent.ParseAdd("WelneRix/" + Program.Version); }

    /// <summary>SimBrief.com's dispatch form prefilled for this flight.</summary>
    public static string DispatchUrl(RouteInfo r, AircraftInfo? ac, string? captain = null, string? remarks = null, int? pax = null, double? cargo = null, string cargoUnits = "kg", string? callsign = null)
    {
        // Takes the trailing digits plus an optional capital letter, so "ABC123" gives "123" and
        // "XY12A" gives "12A". With no match, the whole flight number is sent.
        var num = System.Text.RegularExpressions.Regex.Match(r.FlightNumber ?? "", @"\d+[A-Z]?$").Value;
        var q = new List<string> { "airline=" + Uri.EscapeDataString(r.Airline) };
        q.Add("fltnum=" + Uri.EscapeDataString(!string.IsNullOrEmpty(num) ? num : r.FlightNumber ?? ""));
        q.Add("callsign=" + Uri.EscapeDataString(!string.IsNullOrEmpty(callsign) ? callsign : r.Callsign ?? ""));
        q.Add("orig=" + Uri.EscapeDataString(r.Dep));
        q.Add("dest=" + Uri.EscapeDataString(r.Arr));
        // The type falls back to the first fleet's type when the aircraft or its type code is
        // missing. The check and the value use the same fallback, so First() only runs when a type
        // was found.
        if (!string.IsNullOrEmpty(ac?.TypeCode ?? r.Fleets.FirstOrDefault()?.TypeCode))
            q.Add("type=" + Uri.EscapeDataString(ac?.TypeCode ?? r.Fleets.First().TypeCode!));
        if (!string.IsNullOrEmpty(ac?.Registration)) q.Add("reg=" + Uri.EscapeDataString(ac.Registration!));
        if (!string.IsNullOrWhiteSpace(captain)) q.Add("cpt=" + Uri.EscapeDataString(captain.Trim()));
        if (!string.IsNullOrWhiteSpace(remarks)) q.Add("manualrmk=" + Uri.EscapeDataString(remarks.Trim()));
        // A null or negative pax count is skipped, but zero is sent.
        if (pax is >= 0) q.Add("pax=" + pax.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Cargo is sent in thousands of the chosen unit, so 2500 becomes "2.5". Only the exact
        // string "lb" selects LBS; anything else means KGS.
        if (cargo is >= 0) { q.Add("cargo=" + (cargo!.Value / 1000.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)); q.Add("units=" + (cargoUnits == "lb" ? "LBS" : "KGS")); }
        // The departure time is 30 minutes from now.
        var dep = DateTime.UtcNow.AddMinutes(30);
        // The time is rounded up to the next 5 minutes. For example, 10:42 becomes 11:12, then
        // 11:00 plus ceil(12/5)*5 = 11:15. Minute 58 gives +60, and AddMinutes rolls the hour and
        // day over.
        dep = new DateTime(dep.Year, dep.Month, dep.Day, dep.Hour, 0, 0, DateTimeKind.Utc).AddMinutes(Math.Ceiling(dep.Minute / 5.0) * 5);
        q.Add("date=" + dep.ToString("ddMMMyy", System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant());
        q.Add("deph=" + dep.Hour.ToString(System.Globalization.CultureInfo.InvariantCulture));
        q.Add("depm=" + dep.Minute.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return "https://dispatch.simbrief.com/options/custom?" + string.Join("&", q);
    }

    /// <summary>Put the airline's own remark text at the start of the remarks in a dispatch / prefile link. Handles both plain-text remarks and the ICAO "RMK/..." form.</summary>
    public static string? WithVatsimRemark(string? link, string remark)
    {
        // The link comes back unchanged when there is no link or the remark is blank.
        if (string.IsNullOrEmpty(link) || string.IsNullOrWhiteSpace(remark)) return link;
        try
        {
            var i = link.IndexOf('?');
            if (i < 0) return link;
            // The remark is reduced to capitals, digits, spaces and hyphens, so "Fly safe!"
            // becomes "FLY SAFE".
            var rmk = System.Text.RegularExpressions.Regex.Replace(remark.ToUpperInvariant(), @"[^A-Z0-9 \-]", "").Trim();
            // Once one parameter has been rewritten, every later parameter is returned exactly as
            // it was.
            bool done = false;
            var parts = link[(i + 1)..].Split('&').Select(kv =>
            {
                int a = kv.IndexOf('=');
                if (a < 0 || done) return kv;
                // '+' is treated as a space before unescaping, matching form encoding.
                string key = kv[..a], val = Uri.UnescapeDataString(kv[(a + 1)..].Replace('+', ' '));
                int rm = val.IndexOf("RMK/", StringComparison.OrdinalIgnoreCase);
                // Any parameter whose value contains RMK/ is edited, whatever its key. For
                // example, "PBN/A1 RMK/TCAS" becomes "PBN/A1 RMK/FLY SAFE TCAS".
                if (rm >= 0) val = val[..(rm + 4)] + rmk + " " + val[(rm + 4)..];  // airline remark goes at the start, after the RMK/ prefix
                else if (key.Equals("rmk", StringComparison.OrdinalIgnoreCase) || key.Equals("remarks", StringComparison.OrdinalIgnoreCase)) val = (rmk + " " + val).Trim();
                else return kv;  // not the remark field - leave alone
                done = true;
                // Only the edited parameter is re-escaped, with spaces written as %20. Untouched
                // parameters keep their original encoding.
                return key + "=" + Uri.EscapeDataString(val);
            }).ToList();
            // Everything up to and including '?' is kept as it was. Any exception in the try block
            // returns the original link.
            return link[..(i + 1)] + string.Join("&", parts);
        }
        catch { return link; }
    }

    /// <summary>Opens a link in the default browser.</summary>
    public static void OpenInBrowser(string url) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>Plain text of a SimBrief plan: line-break and block tags become line breaks, any other tags are stripped and entities decoded.</summary>
    public static string? HtmlToText(string? html)
    {
        // Null or blank input gives null rather than an empty string.
        if (string.IsNullOrWhiteSpace(html)) return null;
        // Line-break and closing block tags become newlines before the generic tag strip below;
        // otherwise they would vanish along with the other tags.
        var s = System.Text.RegularExpressions.Regex.Replace(html, @"<br\s*/?>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        s = System.Text.RegularExpressions.Regex.Replace(s, @"</(div|h\d|p|tr)>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        s = System.Text.RegularExpressions.Regex.Replace(s, @"<[^>]+>", "");
        // Decoding comes after stripping, so an encoded "&lt;" in the text is never taken as a
        // tag.
        s = WebUtility.HtmlDecode(s).Replace("\r\n", "\n");
        // Runs of four or more newlines shrink to three, which leaves at most two blank lines.
        // Leading and trailing newlines are removed.
        return System.Text.RegularExpressions.Regex.Replace(s, @"\n{4,}", "\n\n\n").Trim('\n');
    }

    /// <summary>The latest OFP as SimBrief's raw JSON, keyed by Pilot ID or username.</summary>
    public static async Task<string> FetchLatestJsonAsync(string idOrUsername, bool quiet = false)
    {
        // A blank ID fails before any request is made.
        if (string.IsNullOrWhiteSpace(idOrUsername)) throw new InvalidOperationException("Add your SimBrief Pilot ID in Settings first.");
        var id = idOrUsername.Trim();
        // An all-digit value such as "123456" is sent as userid, while "pilot1" is sent as
        // username.
        var param = id.All(char.IsDigit) ? "userid" : "username";
        // The WELNERIX_SIMBRIEF_URL environment variable replaces the endpoint when set. json=1
        // asks for JSON instead of XML.
        var url = $"{Environment.GetEnvironmentVariable("WELNERIX_SIMBRIEF_URL") ?? "https://www.simbrief.com/api/xml.fetcher.php"}?{param}={Uri.EscapeDataString(id)}&json=1";
        if (!quiet) Log.Info("Fetching latest OFP from SimBrief");
        string body;
        try
        {
            using var resp = await Http.GetAsync(url);
            // The body is read before the status check so that an error response's fetch.status
            // text can be shown.
            body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                // A body that doesn't parse is ignored here, and the message falls back to the
                // HTTP status code.
                var msg = ""; try { msg = JsonNode.Parse(body)?["fetch"]?["status"] is JsonNode n ? (S(n) ?? "") : ""; } catch { }
                throw new InvalidOperationException(string.IsNullOrEmpty(msg) ? $"SimBrief returned {(int)resp.StatusCode}. Check your SimBrief Pilot ID in Settings." : "SimBrief: " + msg);
            }
        }
        catch (HttpRequestException) { throw new InvalidOperationException("Can't reach SimBrief right now."); }
        catch (TaskCanceledException) { throw new InvalidOperationException("SimBrief took too long to answer - try again."); }
        // This parse is outside the try, so malformed JSON raises a JSON exception. A missing
        // status is accepted, but any status other than Success throws even on HTTP 200.
        var status = S(JsonNode.Parse(body)?["fetch"]?["status"]);
        if (status != null && !status.Equals("Success", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("SimBrief: " + status);
        return body;
    }

    public static async Task<Ofp> FetchLatestAsync(string idOrUsername, bool quiet = false)
    {
        var j = JsonNode.Parse(await FetchLatestJsonAsync(idOrUsername, quiet));
        // Units default to kgs when the OFP doesn't state them.
        bool lbs = (S(j?["params"]?["units"]) ?? "kgs").StartsWith("lb", StringComparison.OrdinalIgnoreCase);
        // Converts using the exact pound factor, so 10000 lb becomes 4535.9237 kg. A missing or
        // non-numeric field gives null.
        double? Kg(JsonNode? n) => D(n) is { } v ? (lbs ? v * 0.45359237 : v) : null;
        // The alternate may come as an array (the first entry is used) or as a single object.
        var alt = j?["alternate"] is JsonArray a ? (a.Count > 0 ? a[0] : null) : j?["alternate"];
        // The cruise altitude and pax casts truncate. Block time arrives in seconds: 7290 s is
        // 121.5, and Math.Round's round-half-to-even gives 122 minutes.
        var ofp = new Ofp
        {
            Origin = S(j?["origin"]?["icao_code"])?.ToUpperInvariant(),
            Destination = S(j?["destination"]?["icao_code"])?.ToUpperInvariant(),
            Alternate = S(alt?["icao_code"])?.ToUpperInvariant(),
            Route = S(j?["general"]?["route"]),
            BlockFuelKg = Kg(j?["fuel"]?["plan_ramp"]),
            ZfwKg = Kg(j?["weights"]?["est_zfw"]),
            CruiseAltFt = D(j?["general"]?["initial_altitude"]) is { } fl ? (int)fl : null,
            Pax = D(j?["weights"]?["pax_count"]) is { } pax ? (int)pax : null,
            CargoKg = Kg(j?["weights"]?["cargo"]),
            EstBlockMinutes = D(j?["times"]?["est_block"]) is { } s ? (int)Math.Round(s / 60.0) : null,
            AircraftIcao = S(j?["aircraft"]?["icaocode"]) ?? S(j?["aircraft"]?["icao_code"]),
            Registration = S(j?["aircraft"]?["reg"]),
            Callsign = S(j?["atc"]?["callsign"]),
            OriginLat = D(j?["origin"]?["pos_lat"]), OriginLon = D(j?["origin"]?["pos_long"]),
            DestLat = D(j?["destination"]?["pos_lat"]), DestLon = D(j?["destination"]?["pos_long"]),
            OriginElevFt = D(j?["origin"]?["elevation"]), DestElevFt = D(j?["destination"]?["elevation"]),
            AltnLat = D(alt?["pos_lat"]), AltnLon = D(alt?["pos_long"]),
            FetchedAt = DateTime.UtcNow
        };

        // ---- everything else the OFP prints (all nullable - older OFPs or other layouts may not carry it) ----
        var weights = j?["weights"];
        var fuel = j?["fuel"];
        // String concatenation treats null as empty, so with both parts missing the flight number
        // is "" rather than null.
        ofp.FlightNumber = S(j?["general"]?["icao_airline"]) + S(j?["general"]?["flight_number"]);
        ofp.AircraftName = S(j?["aircraft"]?["name"]);
        ofp.CostIndex = S(j?["general"]?["costindex"]);
        ofp.AirDistanceNm = D(j?["general"]?["air_distance"]);
        ofp.SchedOut = ToUtc(j?["times"]?["sched_out"]); ofp.SchedOff = ToUtc(j?["times"]?["sched_off"]);
        ofp.SchedOn = ToUtc(j?["times"]?["sched_on"]); ofp.SchedIn = ToUtc(j?["times"]?["sched_in"]);
        // En-route time is converted from seconds to minutes the same way as block time.
        ofp.EstEnrouteMinutes = D(j?["times"]?["est_time_enroute"]) is { } s2 ? (int)Math.Round(s2 / 60.0) : null;
        ofp.BagCount = ToInt(weights?["bag_count"]);
        // The per-bag weight is multiplied by the count, so 15 kg × 120 bags gives 1800. It is set
        // only when both are present.
        if (Kg(weights?["bag_weight"]) is { } bw && ofp.BagCount is { } bc) ofp.BagWeightKg = Math.Round(bw * bc);  // total, as SimBrief shows
        // The pax total uses the pax_count already read into Pax.
        if (Kg(weights?["pax_weight"]) is { } pw && ofp.Pax is { } pc) ofp.PaxWeightKg = Math.Round(pw * pc);
        ofp.PayloadKg = Kg(weights?["payload"]);
        ofp.EstTowKg = Kg(weights?["est_tow"]); ofp.EstLdwKg = Kg(weights?["est_ldw"]);
        ofp.TaxiFuelKg = Kg(fuel?["taxi"]);
        ofp.TripFuelKg = Kg(fuel?["enroute_burn"]);
        ofp.ContingencyFuelKg = Kg(fuel?["contingency"]);
        ofp.AltnFuelKg = Kg(fuel?["alternate_burn"]);
        ofp.ReserveFuelKg = Kg(fuel?["reserve"]);
        ofp.ExtraFuelKg = Kg(fuel?["extra"]);
        ofp.TakeoffFuelKg = Kg(fuel?["plan_takeoff"]);
        ofp.LandingFuelKg = Kg(fuel?["plan_landing"]);
        ofp.OfpText = HtmlToText(S(j?["text"]?["plan_html"]));
        var g = j?["general"];
        ofp.RouteDistanceNm = D(g?["route_distance"]) ?? D(g?["gc_distance"]);
        // Wind reads "270 / 45" for direction 270 and speed 45.
        if (D(g?["avg_wind_dir"]) is { } wd && D(g?["avg_wind_spd"]) is { } ws)
            ofp.AvgWind = $"{wd:000} / {ws:0}";
        // -23.4 becomes "M023" and 5 becomes "P005". A small negative such as -0.4 still gets "M",
        // giving "M000".
        if (D(g?["avg_wind_comp"]) is { } wc) ofp.WindComp = (wc < 0 ? "M" : "P") + Math.Abs(Math.Round(wc)).ToString("000");
        // A deviation of 3.6 becomes "P04".
        if (D(g?["avg_temp_dev"]) is { } td) ofp.IsaDev = (td < 0 ? "M" : "P") + Math.Abs(Math.Round(td)).ToString("00");
        ofp.Release = S(g?["release"]);
        ofp.Airac = S(j?["params"]?["airac"]);
        ofp.OfpLayout = S(j?["params"]?["ofp_layout"]);
        ofp.Units = lbs ? "LBS (shown in kg)" : "KG";
        // ETOPS is true only for the exact string "1".
        ofp.Etops = S(g?["is_etops"]) == "1";
        ofp.OewKg = Kg(weights?["oew"]);
        ofp.MaxZfwKg = Kg(weights?["max_zfw"]); ofp.MaxTowKg = Kg(weights?["max_tow"]); ofp.MaxLdwKg = Kg(weights?["max_ldw"]);
        // Routes longer than 2000 characters are cut to their first 2000.
        if (ofp.Route is { Length: > 2000 }) ofp.Route = ofp.Route[..2000];
        ofp.GeneratedAt = ToUtc(j?["params"]?["time_generated"]);
        // If AtcDetails throws, the OFP is still returned, keeping whatever fields were set before
        // the failure.
        try { AtcDetails(j, ofp); }
        catch (Exception ex) { Log.Warn("OFP: runways / SID / STAR unreadable", ex); }
        var pfLink = S(j?["prefile"]?["vatsim"]?["link"]);
        ofp.VatsimPrefileUrl = pfLink != null && pfLink.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? pfLink : null;
        // The flight level uses integer division, so 35000 ft logs FL350 and a missing altitude
        // logs FL0.
        if (!quiet) Log.Info($"OFP loaded: {ofp.Origin}-{ofp.Destination} altn {ofp.Alternate}, {ofp.AircraftIcao} {ofp.Registration}, " +
                             $"block fuel {ofp.BlockFuelKg:0} kg, FL{ofp.CruiseAltFt.GetValueOrDefault() / 100}");
        return ofp;
    }

    /// <summary>Assigned runways, SID, STAR, route fixes, magnetic variation, transition altitudes, wake category and SELCAL.</summary>
    private static void AtcDetails(JsonNode? j, Ofp ofp)
    {
        // Accepts only whole numbers from 1000 to 25000. "18000" gives 18000, while "500" or
        // "FL180" give null.
        int? Ft(string? ac) => int.TryParse((ac ?? "").Trim(), out var v) && v >= 1000 && v <= 25000 ? v : (int?)null;
        // ToRwy serves as a general trim, uppercase and empty-to-null step for runways, procedures
        // and idents.
        ofp.DepRunway = ToRwy(S(j?["origin"]?["plan_rwy"]));
        ofp.ArrRunway = ToRwy(S(j?["destination"]?["plan_rwy"]));
        ofp.Sid = ToRwy(S(j?["general"]?["sid_ident"]));
        ofp.Star = ToRwy(S(j?["general"]?["star_ident"]));

        // SimBrief sometimes leaves sid_ident / star_ident empty but still names the procedure as a navlog
        // entry flagged is_sid_star.
        if (ofp.Sid == null || ofp.Star == null)
        {
            if (j?["navlog"]?["fix"] is JsonArray navSs)
            {
                var destId = ofp.Destination;
                bool ssEntry(JsonNode? f) => S(f?["is_sid_star"]) == "1";
                var firstSs = navSs.FirstOrDefault(ssEntry);
                // A flagged entry counts as the SID only within the first three navlog entries,
                // and a DCT airway is ignored.
                if (ofp.Sid == null && firstSs != null && navSs.IndexOf(firstSs) < 3)
                {
                    var vw = ToRwy(S(firstSs["via_airway"]));
                    if (vw != null && vw != "DCT") ofp.Sid = vw;
                }
                // The STAR comes from the last flagged entry that isn't the destination itself. It
                // is rejected if it equals the SID.
                var lastSs = navSs.LastOrDefault(f => ssEntry(f) && ToRwy(S(f?["ident"])) != destId);
                if (ofp.Star == null && lastSs != null)
                {
                    var vw = ToRwy(S(lastSs["via_airway"]));
                    if (vw != null && vw != "DCT" && vw != ofp.Sid) ofp.Star = vw;
                }
            }
        }

        // Fixes is replaced only when the navlog array exists; otherwise the previous value stays.
        if (j?["navlog"]?["fix"] is JsonArray fixes)
        {
            ofp.Fixes = new List<OfpFix>();
            foreach (var f in fixes)
            {
                var id = ToRwy(S(f?["ident"]));
                // Fixes are skipped when the ident is longer than 7 characters, when latitude or
                // longitude is missing, or when they are lat/long points or TOC/TOD. The departure
                // variation is taken only from fixes that are kept.
                if (id == null || id.Length > 7) continue;
                if (D(f?["pos_lat"]) is not { } la) continue;
                if (D(f?["pos_long"]) is not { } lo) continue;
                if (S(f?["type"]) == "ltlg" || id == "TOC" || id == "TOD") continue;
                ofp.Fixes.Add(new OfpFix { Ident = id, Lat = la, Lon = lo, SidStar = S(f?["is_sid_star"]) == "1" });
                // first fix with both tracks = departure variation
                if (ofp.MagVar == null && D(f?["track_true"]) is { } tt && D(f?["track_mag"]) is { } tm)
                    ofp.MagVar = Math.Round((tt - tm + 540) % 360 - 180, 1);
                // At most 150 fixes are stored, and the loop stops there.
                if (ofp.Fixes.Count >= 150) break;
            }
        }

        // ARRIVAL variation = the last fix of the whole route that has both tracks.
        if (j?["navlog"]?["fix"] is JsonArray navAll)
            for (int i = navAll.Count - 1; i >= 0; i--)
                if (D(navAll[i]?["track_true"]) is { } tt && D(navAll[i]?["track_mag"]) is { } tm)
                {
                    // Folds true minus magnetic track into the range -180..180. For example, true
                    // 5 and magnetic 355 gives (5-355+540)%360-180 = 10.
                    ofp.MagVarArr = Math.Round((tt - tm + 540) % 360 - 180, 1);
                    break;
                }

        ofp.TransAltDep = Ft(S(j?["origin"]?["trans_alt"]));
        ofp.TransLevelDep = Ft(S(j?["origin"]?["trans_level"]));
        ofp.TransAltArr = Ft(S(j?["destination"]?["trans_alt"]));
        ofp.TransLevelArr = Ft(S(j?["destination"]?["trans_level"]));

        var fplText = S(j?["atc"]?["flightplan_text"]) ?? "";
        // Reads the wake letter from "-TYPE/X-", so "-A320/M-" gives "M".
        var wm = System.Text.RegularExpressions.Regex.Match(fplText, @"-[A-Z0-9]{2,4}/([LMHJ])-");
        if (wm.Success) ofp.Wake = wm.Groups[1].Value;
        // Hyphens are dropped, so "AB-CD" becomes "ABCD". If the result isn't four letters A–S,
        // the code searches the flight plan text for SEL/ instead.
        var selRaw = (S(j?["aircraft"]?["selcal"]) ?? "").Trim().ToUpperInvariant().Replace("-", "");
        if (!System.Text.RegularExpressions.Regex.IsMatch(selRaw, "^[A-S]{4}$"))
        {
            var sm = System.Text.RegularExpressions.Regex.Match(fplText, @"SEL/([A-S]{4})\b");
            selRaw = sm.Success ? sm.Groups[1].Value : "";
        }
        // Selcal is null when neither source gives a valid code.
        ofp.Selcal = selRaw.Length == 4 ? selRaw : null;
    }

    /// <summary>
    /// Reads Unix seconds. Zero, negative or non-integer values give null.
    /// </summary>
    internal static DateTime? ToUtc(JsonNode? n) => long.TryParse(S(n), out var s) && s > 0 ? DateTimeOffset.FromUnixTimeSeconds(s).UtcDateTime : (DateTime?)null;
    /// <summary>
    /// Rounds to the nearest integer, with halves going to the even number.
    /// </summary>
    internal static int? ToInt(JsonNode? n) => D(n) is { } v ? (int)Math.Round(v) : null;
    internal static string? ToRwy(string? v) { v = v?.Trim().ToUpperInvariant(); return string.IsNullOrEmpty(v) ? null : v; }
    /// <summary>
    /// String values come back as they are. Numbers and booleans come back as their JSON text with
    /// any quotes trimmed. Objects, arrays and missing nodes give null.
    /// </summary>
    private static string? S(JsonNode? n) => n is JsonValue jv
                                             ? (jv.TryGetValue<string>(out var sv) ? sv : jv.ToJsonString().Trim('"'))
                                             : null;
    /// <summary>
    /// Parses with the invariant culture, so "1.5" reads the same on any system locale. Non-numeric
    /// text gives null.
    /// </summary>
    private static double? D(JsonNode? n) => double.TryParse(S(n), System.Globalization.NumberStyles.Float,
                                                             System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
}
