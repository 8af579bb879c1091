/*
 * Builds a standalone printable HTML flight report from a FlightReport and drives the window's
 * logbook page. BuildReportHtml is static and returns one string: inline CSS coloured from the
 * airline theme, logos embedded as data URIs, then header, stat boxes, times, flight and plan
 * tables, a money section read from loose JSON, and optional flags and event log. The logbook
 * handlers fetch the pilot's flights through the API into the shared _logbook field and then call
 * RenderLogbook. The nav handler treats a null _logbook as "never loaded", so only the first visit
 * or an explicit refresh fetches again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WelneRix.Core;
using static WelneRix.Core.Api;

namespace WelneRix.Ui;

public partial class MainWindow : Window
{
    // ---- Logbook: this pilot's flights ----

    /// <summary>The flight report as a printable HTML page.</summary>
    public static string BuildReportHtml(FlightReport r, string pilot)
    {
        var ag = AirlineThemes.For(r.Airline);
        // Each colour falls back on its own, both when no theme is found and when the theme leaves
        // that colour null.
        string brand = ag?.Bar ?? "#00234f", brand2 = ag?.RowB ?? "#003561", accent = ag?.Accent ?? "#ffee00";
        string su = DataUri(AirlineLogos.Resource("Ui/Logos/SelvoDorSplash.png"));
        string al = DataUri(AirlineLogos.Bytes(r.Airline));

        // Braces in the CSS below are doubled because the block is an interpolated verbatim
        // string, and only the three theme colours are injected, as CSS variables on :root.
        var h = new System.Text.StringBuilder();
        h.Append("<!doctype html><html><head><meta charset='utf-8'><style>");
        h.Append(FontFaces());
        h.Append($@"
*{{box-sizing:border-box}}
body{{font-family:Poppins,'Segoe UI',Arial,sans-serif;color:#1b1f2a;font-size:9.4pt;line-height:1.5;margin:0;
 -webkit-print-color-adjust:exact;print-color-adjust:exact}}
:root{{--brand:{brand};--brand2:{brand2};--accent:{accent};--mute:#5d6676;--line:#e3e6ec;--tint:#f4f6fa}}
table.wrap{{width:100%;border-collapse:collapse}} table.wrap>tbody>tr>td,table.wrap>tfoot>tr>td{{padding:0}}
.foot-space{{height:12mm}}
.foot{{position:fixed;left:0;right:0;bottom:0;display:flex;justify-content:space-between;align-items:center;
 font-size:7.4pt;color:#7a889b;border-top:1px solid var(--line);padding-top:5px}}
.foot b{{color:#1b1f2a;font-weight:600;font-size:8pt}}
.top{{display:flex;justify-content:space-between;align-items:center;margin-bottom:14px}}
.logos{{display:flex;align-items:center;gap:16px}}
.logos .su{{height:60px}}
.logos .al{{height:42px;max-width:210px;object-fit:contain}}
.logos .sep{{width:1px;height:40px;background:var(--line)}}
.meta{{font-size:7.8pt;color:var(--mute);text-align:right;line-height:1.5}}
.hero{{background:linear-gradient(135deg,var(--brand) 0%,var(--brand2) 100%);color:#fff;border-radius:12px;padding:20px 24px 18px;
 position:relative;overflow:hidden;border-bottom:4px solid var(--accent)}}
.hero:after{{content:'';position:absolute;right:-60px;top:-80px;width:250px;height:250px;border-radius:50%;border:34px solid rgba(255,255,255,.07)}}
.kick{{font-size:7.6pt;letter-spacing:.18em;font-weight:600;opacity:.85}}
.hero h1{{font-size:22pt;line-height:1.15;margin:4px 0 6px;font-weight:700}}
.hero h1 small{{font-size:13pt;font-weight:500;opacity:.9;margin-left:10px}}
.hero p{{margin:0;font-size:9.6pt;opacity:.95}}
h2{{font-size:12pt;margin:18px 0 8px;font-weight:600;color:var(--brand);break-after:avoid;page-break-after:avoid}}
.keep{{break-inside:avoid;page-break-inside:avoid}}
.stats{{display:grid;grid-template-columns:repeat(4,1fr);gap:8px;margin-top:14px}}
.stat{{border:1px solid var(--line);border-radius:8px;padding:8px 10px;break-inside:avoid}}
.stat .l{{display:block;font-size:7pt;letter-spacing:.06em;color:var(--mute);font-weight:600}}
.stat b{{display:block;font-size:14pt;line-height:1.2;color:var(--brand);font-weight:700;margin-top:2px}}
.stat .s{{display:block;font-size:7.6pt;color:var(--mute);margin-top:1px}}
.times{{width:100%;border-collapse:collapse;font-size:9pt}}
.times th{{text-align:left;font-weight:600;color:var(--mute);font-size:7.4pt;letter-spacing:.05em;border-bottom:1.5px solid var(--brand);padding:5px 6px}}
.times td{{padding:6px;border-bottom:1px solid var(--line)}} .times td b{{font-size:11pt;color:var(--brand)}}
.cols{{display:grid;grid-template-columns:1fr 1fr;gap:18px}}
.kv{{width:100%;border-collapse:collapse;font-size:8.8pt}}
.kv td{{padding:4px 0;border-bottom:1px solid var(--line);vertical-align:top}}
.kv td:first-child{{color:var(--mute);width:38%}}
.money{{border:1px solid var(--line);border-radius:10px;padding:12px 14px;break-inside:avoid}}
.profit{{display:flex;align-items:baseline;gap:12px;margin-bottom:10px}}
.profit .l{{font-size:7.6pt;letter-spacing:.08em;color:var(--mute);font-weight:600}}
.profit b{{font-size:20pt}}
.pos{{color:#1d7a3a}} .neg{{color:#b3261e}}
.mt{{width:100%;border-collapse:collapse;font-size:8.8pt}}
.mt th{{text-align:left;font-size:7.4pt;letter-spacing:.05em;color:var(--mute);border-bottom:1.5px solid var(--brand);padding:4px 0}}
.mt td{{padding:3px 0;border-bottom:1px solid var(--line)}} .mt td.n{{text-align:right;white-space:nowrap}}
.mt tr.tot td{{font-weight:600;border-bottom:none;padding-top:6px}}
.note{{font-size:8.4pt;color:var(--mute);margin:8px 0 0}}
.flags{{background:#fff6e0;border-left:3px solid #d99a00;border-radius:0 8px 8px 0;padding:8px 12px;font-size:8.6pt;break-inside:avoid}}
.log{{width:100%;border-collapse:collapse;font-size:7.8pt}}
.log td{{padding:2px 6px 2px 0;border-bottom:1px solid #eef0f4;vertical-align:top}} .log td:first-child{{color:var(--mute);white-space:nowrap;width:46px}}
");
        // The outer table gives a tfoot spacer (closed at the end of the method) that reserves
        // room at the bottom of printed pages, so the position:fixed footer does not cover
        // content.
        h.Append("</style></head><body><table class='wrap'><tbody><tr><td>");
        h.Append("<div class='top'><div class='logos'>");
        // An image tag is written only when its data URI came back non-null, and the separator
        // exists only alongside the airline logo.
        if (su != null) h.Append($"<img class='su' src='{su}' alt='SelvoDor'>");
        if (al != null) h.Append($"<span class='sep'></span><img class='al' src='{al}' alt='{H(r.Airline)}'>");
        h.Append($"</div><div class='meta'>Flight report" +
                 $"<br>Flight #{r.FlightId}" +
                 $"<br>Made {DateTime.UtcNow:d MMM yyyy, HH:mm} UTC</div></div>");

        // The airline suffix is omitted when the airline is null or empty. The heading uses Title
        // only when Callsign is null, so an empty callsign is still shown as empty.
        h.Append($"<div class='hero'><div class='kick'>FLIGHT REPORT{(string.IsNullOrEmpty(r.Airline) ? "" : " · " + H(r.Airline))}</div>" +
                 $"<h1>{H(r.Callsign ?? r.Title)}<small>{H(r.Dep)} → {H(r.Arr)}</small></h1>" +
                 $"<p>{H(r.DepName)} to {H(r.ArrName)} · {H((r.Registration + " " + r.TypeCode).Trim())} · {H(UtcShort(r.BlockOff ?? r.Completed))}</p></div>");

        // The landing word may be null, which is why the badge list is filtered for nulls before
        // joining.
        var badge = new List<string> { LandingWord(r.LandingRateFpm) };
        if (r.LandingG is { } g) badge.Add($"{g:0.00} G");
        if (r.Bounces > 0) badge.Add($"{r.Bounces} bounce{(r.Bounces > 1 ? "s" : "")}");
        h.Append("<div class='stats'>");
        h.Append(StatBox("BLOCK TIME", Hm(r.BlockMinutes), $"{UtcTime(r.BlockOff)} → {UtcTime(r.BlockOn)} UTC"));
        h.Append(StatBox("AIR TIME", Hm(r.AirMinutes), $"{UtcTime(r.Takeoff)} → {UtcTime(r.Landing)} UTC"));
        h.Append(StatBox("LANDING RATE", r.LandingRateFpm is double l ? $"{l:0} fpm" : "-", string.Join(" · ", badge.Where(x => x != null))));
        h.Append(StatBox("FUEL USED", WithUnit(r.FuelUsedKg, " kg"), r.PlannedFuelKg is double pk ? $"{r.PlannedFuelLabel} {pk:#,0} kg" : null));
        h.Append(StatBox("DISTANCE", WithUnit(r.DistanceNm, " nm"), r.PlannedDistanceNm is double pn ? $"planned {pn:#,0} nm" : null));
        // Measured altitude is rounded to hundreds of feet, while the planned altitude is
        // truncated by integer division. For example, 35,040 ft gives FL350, 4,960 ft rounds to
        // FL050, and a planned 34,990 ft gives FL349. A measured altitude of zero or less shows
        // "-".
        h.Append(StatBox("MAX ALTITUDE", r.MaxAltFt is double a && a > 0 ? "FL" + Math.Round(a / 100).ToString("000") : "-",
            r.PlannedAltFt is int pa ? "planned FL" + (pa / 100).ToString("000") : null));
        h.Append(StatBox("PASSENGERS", r.Pax is int px ? px.ToString("#,0") : "-",
            r.CargoKg is double cg && cg > 0 ? $"{cg:#,0} kg cargo" : null));
        // Pauses of 60 seconds or more show whole minutes (130 s gives "2 min"). A known pause
        // under a minute shows "No", and null shows "-". Sim rate uses "0.#", so 4.0 prints x4 and
        // 1.5 prints x1.5.
        h.Append(StatBox("PAUSED", r.PausedSeconds is double ps && ps >= 60 ? (ps / 60).ToString("0") + " min"
            : r.PausedSeconds != null ? "No" : "-", r.MaxSimRate is double sr ? $"sim rate up to x{sr:0.#}" : null));
        h.Append("</div>");

        h.Append("<h2>Times <span style='font-weight:400;color:#5d6676;font-size:9pt'>UTC</span></h2><table class='times'><tr>");
        // Header labels and the value row below must stay in the same order: off block, take-off,
        // landing, on block.
        foreach (var k in new[] { "OFF BLOCK", "TAKE-OFF", "LANDING", "ON BLOCK" }) h.Append($"<th>{k}</th>");
        h.Append("</tr><tr>");
        foreach (var t in new DateTime?[] { r.BlockOff, r.Takeoff, r.Landing, r.BlockOn })
            h.Append($"<td><b>{UtcTime(t)}</b><br><span style='color:#5d6676;font-size:7.8pt'>{H(UtcShort(t))}</span></td>");
        h.Append("</tr></table>");

        h.Append("<div class='cols'><div><h2>The flight</h2><table class='kv'>");
        // Empty parts are dropped and Distinct collapses an identical flight number and callsign
        // into a single entry.
        h.Append(Stat("Flight", H(string.Join(" / ", new[] { r.FlightNumber, r.Callsign }.Where(x => !string.IsNullOrEmpty(x)).Distinct()))));
        h.Append(Stat("Pilot", H(pilot)));
        // Crew must be non-null, since Count is read directly.
        if (r.Crew.Count > 0) h.Append(Stat("Crew", string.Join("<br>", r.Crew.Select(H))));
        h.Append(Stat("From", H(r.Dep + " " + r.DepName)));
        h.Append(Stat("To", H(r.Arr + " " + r.ArrName)));
        h.Append(Stat("Aircraft", H((r.Registration + " " + r.TypeCode).Trim())));
        h.Append(Stat("Simulator", H(string.Join(" · ", new[] { r.Sim, r.AircraftTitle }.Where(x => !string.IsNullOrEmpty(x))))));
        h.Append("</table></div><div><h2>The plan</h2><table class='kv'>");
        h.Append(Stat("Route", H(r.PlannedRoute)));
        h.Append(Stat("Cruise", r.PlannedAltFt is int ca ? "FL" + (ca / 100).ToString("000") : null));
        h.Append(Stat("Alternate", H(r.Alternate)));
        h.Append(Stat("Zero fuel weight", r.ZfwKg is double zfw ? $"{zfw:#,0} kg" : null));
        // The fuel label is reused as a row title with its first letter upper-cased, so
        // PlannedFuelLabel needs at least one character or the [0] index throws.
        h.Append(Stat(char.ToUpper(r.PlannedFuelLabel[0]) + r.PlannedFuelLabel[1..], r.PlannedFuelKg is double bk ? $"{bk:#,0} kg" : null));
        h.Append(Stat("Passengers / cargo", r.Pax is int cp ? $"{cp:#,0}" + (r.CargoKg is double ck && ck > 0 ? $" · {ck:#,0} kg" : "") : null));
        h.Append("</table></div></div>");

        // Money
        h.Append("<div class='keep'><h2>Profit &amp; fees</h2><div class='money'>");
        // The `as` cast yields null when "econ" is missing or not an object, and the report then
        // shows only the payout text.
        var econ = r.Money?["econ"] as JsonObject;
        string? payout = null;
        // GetValue<string> throws when the node is not a string, and the catch leaves payout null
        // in that case.
        try { payout = r.Money?["payout"]?.GetValue<string>(); } catch { /* absent */ }
        if (econ == null)
        {
            h.Append($"<p class='note' style='margin:0'>{H(PayoutText(payout, r.Money))}</p>");
        }
        else
        {
            double net = NumOrZero(econ["net"]);
            string? profile = null;
            try { profile = econ["profile"]?.GetValue<string>(); } catch { /* none */ }
            // Zero counts as profit: it gets the "pos" class and a "+" prefix.
            h.Append($"<div class='profit'><span class='l'>PROFIT</span><b class='{(net >= 0 ? "pos" : "neg")}'>" +
                     $"{(net >= 0 ? "+" : "")}{H(Eur(net))}</b>" +
                     $"{(string.IsNullOrEmpty(profile) ? "" : "<span style='color:#5d6676'>" + H(profile) + "</span>")}</div>");
            // Revenue or cost entries that are not JSON arrays reach MoneyTable as null.
            h.Append("<div class='cols'><div>" + MoneyTable("REVENUE", econ["revenue"] as JsonArray) +
                     "</div><div>" + MoneyTable("COSTS &amp; FEES", econ["costs"] as JsonArray) + "</div></div>");
            // The landing adjustment is expected as a two-element array of name then amount, and
            // any other shape skips the line. The name falls back to "Landing" when it is null or
            // not a string.
            if (econ["landing"] is JsonArray land && land.Count == 2)
            {
                double adj = NumOrZero(land[1]);
                string lname = "Landing";
                try { lname = land[0]?.GetValue<string>() ?? lname; } catch { /* keep default */ }
                h.Append($"<p style='margin:10px 0 0;font-weight:600'>{H(lname)} <span class='{(adj >= 0 ? "pos" : "neg")}'>{(adj >= 0 ? "+" : "")}{H(Eur(adj))}</span></p>");
            }
            h.Append("<p class='note'>Taxes, fees and the landing bonus or penalty are all included in the profit.</p>");
        }
        h.Append("</div></div>");

        // Flags and the event log are written only when they have entries, so empty lists leave no
        // empty headings.
        if (r.Flags.Count > 0)
            h.Append("<h2>Flags</h2><div class='flags'>" + string.Join("<br>", r.Flags.Select(H)) + "</div>");

        if (r.Events.Count > 0)
        {
            h.Append("<h2>Flight log <span style='font-weight:400;color:#5d6676;font-size:9pt'>UTC</span></h2><table class='log'>");
            foreach (var (when, text) in r.Events)
                h.Append($"<tr><td>{UtcTime(when)}</td><td>{H(text)}</td></tr>");
            h.Append("</table>");
        }

        h.Append("</td></tr></tbody><tfoot><tr><td><div class='foot-space'></div></td></tr></tfoot></table>");
        // The fixed footer sits outside the wrap table so it pins to the page bottom rather than
        // flowing with the content.
        h.Append($"<div class='foot'><span>SelvoDor ACARS · {H(r.Title)} {H(r.Dep)}–{H(r.Arr)}</span>" +
                 $"<b>Not for real world aviation</b>" +
                 $"<span>Flight #{r.FlightId}</span></div>");
        h.Append("</body></html>");
        return h.ToString();
    }

    /// <summary>The pilot's flight history, as an in-app page.</summary>
    private void NavLogbook_Click(object sender, RoutedEventArgs e)
    {
        // Signed-out users are sent to the login view instead, and nothing is fetched.
        if (!Api.SignedIn) { ShowView(LoginView); return; }
        ShowView(LogbookView);
        // Later visits reuse the cached _logbook, and the refresh button is the path that forces a
        // fresh fetch.
        if (_logbook == null) LoadLogbook();
    }

    private void LogbookRefresh_Click(object sender, RoutedEventArgs e) => LoadLogbook();

    private async Task LoadLogbook()
    {
        // The panel is cleared first and shows a placeholder, which either rendering or one of the
        // error messages replaces.
        LogbookPanel.Children.Clear();
        LogbookPanel.Children.Add(new TextBlock { Text = "Loading your logbook...", Style = (Style)FindResource("Dim") });
        try
        {
            _logbook = await LogbookAsync();
            RenderLogbook();
        }
        catch (ApiException ex) when (ex.Status == 404 || ex.Status == 405)
        {
            LogbookPanel.Children.Clear();
            LogbookPanel.Children.Add(new TextBlock { Text = "SelvoDor's server doesn't have the logbook yet.", Style = (Style)FindResource("Dim") });
        }
        catch (ApiException ex)
        {
            LogbookPanel.Children.Clear();
            LogbookPanel.Children.Add(new TextBlock { Text = ex.Message, Style = (Style)FindResource("Dim") });
        }
    }

    // Quiet version for the profile sheet: logs a failure rather than
    // swapping in an error.
    private async Task LoadLogbookQuiet()
    {
        // Any failure is only logged: the panel is left as it was, and _logbook keeps its previous
        // value.
        try { _logbook = await Api.LogbookAsync(); RenderLogbook(); }
        catch (Exception ex) { Log.Info("Logbook not loaded for the profile: " + ex.Message); }
    }

    /// <summary>
    /// Returns 0 for null, for non-value nodes such as objects or arrays, and for values that do
    /// not read as a double.
    /// </summary>
    private static double LbNum(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue(out double d) ? d : 0;
    /// <summary>
    /// Returns null in the same cases where LbNum returns 0.
    /// </summary>
    private static string? LbStr(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    private static string Hrs(double minutes)
    {
        // Minutes are rounded to a whole number first. Hours get thousands grouping and minutes
        // get two digits, so 1,505.6 becomes 1506, shown as "25:06", and 75,000 is shown as
        // "1,250:00".
        var m = (long)Math.Round(minutes);
        return $"{m / 60:#,0}:{m % 60:00}";
    }
}
