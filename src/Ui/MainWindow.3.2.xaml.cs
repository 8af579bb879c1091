/*
 * Builds one self-contained HTML string that describes a finished flight and is laid out for
 * printing on Letter pages. Airline theme colours, or fixed defaults, are fed into CSS custom
 * properties, and the logos are inlined as data URIs. Sections are then appended in a fixed order:
 * top strip, hero banner, stat cards, times table, flight and plan columns, and the profit block,
 * followed by the flags and flight log when present and a fixed footer. Nothing is cached or
 * shared, so each call builds a fresh StringBuilder from the report and pilot name alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Velopack;

namespace WelneRix.Ui
{
    public partial class MainWindow : Window
    {
        /// <summary>Builds the print-ready (Letter) flight-report document.</summary>
        public static string BuildReportHtml(FlightReport r, string pilot)
        {
            // When the airline has no theme, g is null and every colour takes its default. The
            // accent also falls back when a theme exists but its Accent is null.
            var g = AirlineThemes.For(r.Airline);
            var bar = g?.Bar ?? "#00234f";
            var row = g?.RowB ?? "#003561";
            var accent = g?.Accent is { } a ? a : "#ffee00";

            // logos as embedded data URIs so the printed page always carries them
            string? suLogo = DataUri(AirlineLogos.Resource("Ui/Logos/SelvoDorSplash.png"));
            // DataUri returns string?, and a null result makes the markup below leave that image
            // out. The separator bar is emitted only together with the airline logo, so a missing
            // airline logo leaves no stray divider.
            string? alLogo = DataUri(AirlineLogos.Bytes(r.Airline));

            // The style text is an interpolated verbatim string, so every literal CSS brace is
            // doubled and only {bar}, {row} and {accent} are substituted. Any CSS added here needs
            // the same doubling, or it will fail to compile or be read as a placeholder.
            var S = new StringBuilder();
            S.Append("<!doctype html><html><head><meta charset='utf-8'><style>")
             .Append(FontFaces()).Append($@"
*{{box-sizing:border-box}}
body{{font-family:Poppins,'Segoe UI',Arial,sans-serif;color:#1b1f2a;font-size:9.4pt;line-height:1.5;margin:0;
 -webkit-print-color-adjust:exact;print-color-adjust:exact}}
:root{{--brand:{bar};--brand2:{row};--accent:{accent};--mute:#5d6676;--line:#e3e6ec;--tint:#f4f6fa}}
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
            // Everything appended from here until the tfoot is inside this single wrapper cell.
            S.Append("</style></head><body><table class='wrap'><tbody><tr><td>");

            // ---- print top strip: logos + report id
            S.Append("<div class='top'><div class='logos'>");
            if (suLogo != null) S.Append($"<img class='su' src='{suLogo}' alt='SelvoDor'>");
            if (alLogo != null) S.Append($"<span class='sep'></span><img class='al' src='{alLogo}' alt='{H(r.Airline)}'>");
            // This stamp is the time the HTML was generated, not a flight time, so two renders of
            // the same report differ here.
            S.Append($"</div><div class='meta'>Flight report<br>Flight #{r.FlightId}<br>Made {DateTime.UtcNow:d MMM yyyy, HH:mm} UTC</div></div>");

            // ---- hero
            S.Append($"<div class='hero'><div class='kick'>FLIGHT REPORT{(string.IsNullOrEmpty(r.Airline) ? "" : " · " + H(r.Airline))}</div>");
            // The ?? operator only checks for null, so an empty Callsign is still used; Title
            // appears only when Callsign is null.
            S.Append($"<h1>{H(r.Callsign ?? r.Title)}<small>{H(r.Dep)} → {H(r.Arr)}</small></h1>");
            // Registration and type are joined and then trimmed, so a missing part leaves no stray
            // space. The date falls back to Completed when BlockOff is null.
            S.Append($"<p>{H(r.DepName)} to {H(r.ArrName)} · {H((r.Registration + " " + r.TypeCode).Trim())} · {H(LongDate(r.BlockOff ?? r.Completed))}</p></div>");

            // ---- stat cards
            var landNotes = new List<string> { LandingWord(r.LandingRateFpm) };
            // Landing notes start with the LandingWord text. G-force and bounces are added only
            // when known, and empty notes are filtered out before the dot join, so 1 bounce reads
            // "1 bounce" and 2 read "2 bounces".
            if (r.LandingG is double lg) landNotes.Add($"{lg:0.00} G");
            if (r.Bounces > 0) landNotes.Add($"{r.Bounces} bounce{(r.Bounces > 1 ? "s" : "")}");
            S.Append("<div class='stats'>");
            S.Append(Stat("BLOCK TIME", Hm(r.BlockMinutes), ShortTime(r.BlockOff) + " → " + ShortTime(r.BlockOn) + " UTC"));
            S.Append(Stat("AIR TIME", Hm(r.AirMinutes), ShortTime(r.Takeoff) + " → " + ShortTime(r.Landing) + " UTC"));
            S.Append(Stat("LANDING RATE", r.LandingRateFpm is double lr ? $"{lr:0} fpm" : "-", string.Join(" · ", landNotes.Where(n => !string.IsNullOrEmpty(n)))));
            S.Append(Stat("FUEL USED", Nz(r.FuelUsedKg, " kg"),
                          r.PlannedFuelKg is double pf ? $"{r.PlannedFuelLabel} {pf:#,0} kg" : null));
            S.Append(Stat("DISTANCE", Nz(r.DistanceNm, " nm"),
                          r.PlannedDistanceNm is double pd ? $"planned {pd:#,0} nm" : null));
            // Feet become a flight level by dividing by 100 and padding to three digits, so 35,040
            // ft rounds to 350 and shows "FL350", and 4,500 ft shows "FL045". A missing or zero
            // maximum shows "-". The planned level uses integer division and therefore truncates.
            S.Append(Stat("MAX ALTITUDE", r.MaxAltFt is double ma && ma > 0 ? $"FL{Math.Round(ma / 100.0):000}" : "-",
                          r.PlannedAltFt is int pa ? $"planned FL{pa / 100:000}" : null));
            S.Append(Stat("PASSENGERS", r.Pax is int pax ? pax.ToString("#,0") : "-",
                          r.CargoKg is double cg && cg > 0 ? $"{cg:#,0} kg cargo" : null));
            // There are three outcomes here. A pause of at least 60 s shows whole minutes, so 180
            // s gives "3 min". A known value under 60 s shows "No", and null shows "-".
            S.Append(Stat("PAUSED", r.PausedSeconds is double ps && ps >= 60 ? $"{ps / 60.0:0} min" : (r.PausedSeconds is null ? "-" : "No"),
                          r.MaxSimRate is double mr ? $"sim rate up to x{mr:0.#}" : null));
            S.Append("</div>");

            // ---- times
            S.Append("<h2>Times <span style='font-weight:400;color:#5d6676;font-size:9pt'>UTC</span></h2><table class='times'><tr>");
            // These headers line up with the four time values in the next loop by position, so
            // both arrays must change together.
            foreach (var th in new[] { "OFF BLOCK", "TAKE-OFF", "LANDING", "ON BLOCK" }) S.Append($"<th>{th}</th>");
            S.Append("</tr><tr>");
            foreach (var dt in new[] { r.BlockOff, r.Takeoff, r.Landing, r.BlockOn })
                S.Append($"<td><b>{ShortTime(dt)}</b><br><span style='color:#5d6676;font-size:7.8pt'>{H(LongDate(dt))}</span></td>");
            S.Append("</tr></table>");

            // ---- pilot + route
            S.Append("<div class='cols'><div><h2>The flight</h2><table class='kv'>");
            // Blank values are dropped and duplicates removed, so a flight number equal to the
            // callsign shows once with no " / ".
            S.Append(Row("Flight", H(string.Join(" / ", new[] { r.FlightNumber, r.Callsign }.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct()))));
            S.Append(Row("Pilot", H(pilot)));
            // Each crew name goes through H on its own, and the <br> separators are added
            // afterwards, so they never pass through H.
            if (r.Crew.Count > 0) S.Append(Row("Crew", string.Join("<br>", r.Crew.Select(H))));
            S.Append(Row("From", H(r.Dep + " " + r.DepName)));
            S.Append(Row("To", H(r.Arr + " " + r.ArrName)));
            S.Append(Row("Aircraft", H((r.Registration + " " + r.TypeCode).Trim())));
            S.Append(Row("Simulator", H(string.Join(" · ", new[] { r.Sim, r.AircraftTitle }.Where(s => !string.IsNullOrWhiteSpace(s))))));
            S.Append("</table></div><div><h2>The plan</h2><table class='kv'>");
            S.Append(Row("Route", H(r.PlannedRoute)));
            S.Append(Row("Cruise", r.PlannedAltFt is int pa2 ? $"FL{pa2 / 100:000}" : null));
            S.Append(Row("Alternate", H(r.Alternate)));
            S.Append(Row("Zero fuel weight", r.ZfwKg is double z ? $"{z:#,0} kg" : null));
            // The label is PlannedFuelLabel with its first character upper-cased, so the code
            // relies on the label having at least one character. The stat card above uses the same
            // label unchanged.
            S.Append(Row(char.ToUpper(r.PlannedFuelLabel[0]) + r.PlannedFuelLabel[1..], r.PlannedFuelKg is double pf2 ? $"{pf2:#,0} kg" : null));
            S.Append(Row("Passengers / cargo", r.Pax is int pa3 ? $"{pa3:#,0}" + (r.CargoKg is double c2 && c2 > 0 ? $" · {c2:#,0} kg" : "") : null));
            S.Append("</table></div></div>");

            // ---- profit + fees
            S.Append("<div class='keep'><h2>Profit &amp; fees</h2><div class='money'>");
            // When Money has no "econ" object, only a payout sentence is written; otherwise the
            // full profit breakdown is shown. Reading "payout" is wrapped in try/catch, so a value
            // that is not a string leaves decision null, and that null is passed to PayoutText.
            var econ = r.Money?["econ"] as System.Text.Json.Nodes.JsonObject;
            string decision = null!;
            try { decision = r.Money?["payout"]?.GetValue<string>()!; } catch { }
            if (econ == null)
            {
                S.Append($"<p class='note' style='margin:0'>{H(PayoutText(decision, r.Money))}</p>");
            }
            else
            {
                // A net of zero or more gets the pos class and a leading "+". A negative net gets
                // the neg class and no added sign.
                double net = Jnum(econ["net"]);
                // Like the payout read, a profile value that is not a string is swallowed and the
                // profile span is simply left out.
                string? profile = null; try { profile = econ["profile"]?.GetValue<string>(); } catch { }
                S.Append($"<div class='profit'><span class='l'>PROFIT</span><b class='{(net >= 0 ? "pos" : "neg")}'>{(net >= 0 ? "+" : "")}{H(Eur(net))}</b>{(string.IsNullOrEmpty(profile) ? "" : "<span style='color:#5d6676'>" + H(profile) + "</span>")}</div>");
                S.Append("<div class='cols'><div>" + MoneyTable("REVENUE", econ["revenue"] as System.Text.Json.Nodes.JsonArray) + "</div><div>" + MoneyTable("COSTS &amp; FEES", econ["costs"] as System.Text.Json.Nodes.JsonArray) + "</div></div>");
                // The landing entry is used only when it is an array of exactly two items, read as
                // label then amount. A missing or non-string label keeps "Landing".
                var landing = econ["landing"] as System.Text.Json.Nodes.JsonArray;
                if (landing != null && landing.Count == 2)
                {
                    double lp = Jnum(landing[1]);
                    string lpLabel = "Landing";
                    try { lpLabel = landing[0]?.GetValue<string>() ?? lpLabel; } catch { }
                    S.Append($"<p style='margin:10px 0 0;font-weight:600'>{H(lpLabel)} <span class='{(lp >= 0 ? "pos" : "neg")}'>{(lp >= 0 ? "+" : "")}{H(Eur(lp))}</span></p>");
                }
                S.Append("<p class='note'>Taxes, fees and the landing bonus or penalty are all included in the profit.</p>");
            }
            S.Append("</div></div>");

            // ---- flags
            if (r.Flags.Count > 0)
                S.Append("<h2>Flags</h2><div class='flags'>" + string.Join("<br>", r.Flags.Select(f => $"⚠ {H(f)}")) + "</div>");

            // ---- timeline
            if (r.Events.Count > 0)
            {
                S.Append("<h2>Flight log <span style='font-weight:400;color:#5d6676;font-size:9pt'>UTC</span></h2><table class='log'>");
                // Each event is deconstructed into a time and a text. Times go through the same
                // ShortTime as the times table, so both sections format alike.
                foreach (var (t, txt) in r.Events) S.Append($"<tr><td>{ShortTime(t)}</td><td>{H(txt)}</td></tr>");
                S.Append("</table>");
            }

            // close wrapper table; tfoot holds the repeating per-page footer
            // (Chromium auto repeats it on every printed page) plus bottom margin
            S.Append("</td></tr></tbody><tfoot><tr><td><div class='foot-space'></div></td></tr></tfoot></table>");

            // The visible footer uses position:fixed at the page bottom, and the empty tfoot row
            // above only reserves its 12mm height. The report title and route are passed through H
            // like the other report text.
            S.Append($"<div class='foot'><span>SelvoDor ACARS · {H(r.Title)} {H(r.Dep)}–{H(r.Arr)}</span>" +
                     $"<b>Not for real world aviation</b>" +
                     $"<span>Flight #{r.FlightId}</span></div>");

            S.Append("</body></html>");
            // The result is the complete document string; nothing is written or printed inside
            // this method.
            return S.ToString();
        }
    }
}
