/*
 * Builds the pilot logbook views from one JSON document held in _logbook: an on-screen profile
 * card, stat tiles and tables, and CSV and PDF exports to a file the user picks. RenderLogbook
 * rebuilds the panel from scratch on each call and first refreshes the profile card when it is
 * shown, so both read the same snapshot. Every on-screen table goes through LbTable, and both
 * exports read the same "flights" array and format values with Hrs, LbNum and LbStr. The PDF path
 * turns the logbook into a self-contained HTML page through BuildLogbookHtml and
 * FontFacesForLogbook, then hands it to WritePdf. A busy flag stops a second PDF export from
 * starting while one runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using WelneRix.Core;

namespace WelneRix.Ui;

/// <summary>
/// MainWindow, the profile panel: pilot logbook tiles and the flights table.
/// </summary>
public partial class MainWindow
{
    /// <summary>The pilot logbook below the aircraft card.</summary>
    private void RenderLogbook()
    {
        // The profile card also shows the flight count or the first-flight prompt, so redrawing it
        // here keeps it in step with the tiles below.
        if (ProfileCard.Visibility == Visibility.Visible) RenderProfileCard();   // first-flight state follows the card
        var lb = _logbook;
        var t = lb?["totals"];
        // Everything is cleared and rebuilt, so calling this again after _logbook changes leaves
        // no stale tiles.
        LogbookPanel.Children.Clear();
        // A missing totals object and a zero flight count both mean the empty state, and nothing
        // else is drawn then.
        if (t == null || LbNum(t["flights"]) == 0)
        {
            LogbookPanel.Children.Add(new TextBlock { Text = "No flights yet - your logbook fills in as you file flights.", Style = (Style)FindResource("Dim") });
            return;
        }
        // Eight tiles in four columns give two rows of four.
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 };
        grid.Children.Add(StatTile("TOTAL HOURS", Hrs(LbNum(t["block_minutes"])), Hrs(LbNum(t["flight_minutes"])) + " in the air"));
        grid.Children.Add(StatTile("FLIGHTS", $"{LbNum(t["flights"]):#,0}", LbStr(t["first_flight"]) is { } first ? "since " + first : null));
        grid.Children.Add(StatTile("LANDINGS", $"{LbNum(t["landings"]):#,0}", t["avg_landing_fpm"] is { } avg ? $"average {LbNum(avg):0} fpm · best {LbNum(t["best_landing_fpm"]):0}" : null));
        grid.Children.Add(StatTile("LAST 30 DAYS", Hrs(LbNum(t["block_minutes_30d"])), $"{LbNum(t["flights_30d"]):0} flights · {Hrs(LbNum(t["block_minutes_90d"]))} in 90 days"));
        grid.Children.Add(StatTile("DISTANCE", $"{LbNum(t["distance_nm"]):#,0} nm", $"{LbNum(t["airports"]):0} airports"));
        // Solo flights count as pilot flying, so 12 PF plus 3 solo shows 15.
        grid.Children.Add(StatTile("PILOT FLYING", $"{LbNum(t["pf"]) + LbNum(t["solo"]):0}", $"{LbNum(t["pm"]):0} as pilot monitoring"));
        var longest = t["longest"];
        grid.Children.Add(StatTile("LONGEST FLIGHT",
            longest == null ? "-" : Hrs(LbNum(longest["block_minutes"])),
            longest == null ? null : $"{LbStr(longest["callsign"])} {LbStr(longest["dep"])}-{LbStr(longest["arr"])} · {LbStr(longest["type_code"])}"));
        grid.Children.Add(StatTile("WET LEASE", $"{LbNum(t["wet_lease"]):0}", "flights for other airlines"));
        LogbookPanel.Children.Add(grid);
        LogbookPanel.Children.Add(Card("By aircraft type", null, LbTable(
            new[] { "TYPE", "FLIGHTS", "HOURS", "LANDINGS", "LAST FLOWN" },
            (lb?["by_type"] as JsonArray ?? new JsonArray()).Select(x => new[]
            {
                LbStr(x["type"]), $"{LbNum(x["flights"]):0}", Hrs(LbNum(x["block_minutes"])), $"{LbNum(x["landings"]):0}",
                (LbStr(x["last"]) ?? "").Split('T')[0]
            }))));
        LogbookPanel.Children.Add(new Border { Height = 10 });
        LogbookPanel.Children.Add(Card("By airline", null, LbTable(
            new[] { "AIRLINE", "FLIGHTS", "HOURS" },
            (lb?["by_airline"] as JsonArray ?? new JsonArray()).Select(x => new[]
            {
                LbStr(x["airline"]) + "  " + LbStr(x["name"]), $"{LbNum(x["flights"]):0}", Hrs(LbNum(x["block_minutes"]))
            }))));
        LogbookPanel.Children.Add(new Border { Height = 10 });
        var flights = lb?["flights"] as JsonArray ?? new JsonArray();
        // Takes the first 25 entries in the order the array holds them, while the exports below
        // write every flight.
        var latest = flights.Take(25);
        LogbookPanel.Children.Add(Card("Latest flights", "the whole list is in the PDF and CSV", LbTable(
            new[] { "DATE", "FLIGHT", "FROM", "TO", "TYPE", "REG", "BLOCK", "ROLE", "LANDING" },
            latest.Select(x => new[]
            {
                LbStr(x["date"]), LbStr(x["callsign"]), LbStr(x["dep"]), LbStr(x["arr"]), LbStr(x["type_code"]),
                LbStr(x["registration"]), Hrs(LbNum(x["block_minutes"])),
                LbStr(x["role"]) + (LbStr(x["on_behalf"]) is { } on ? " · for " + on : ""),
                x["landing_rate_fpm"] is { } lr && LbNum(x["landings"]) > 0 ? $"{LbNum(lr):0} fpm" : "-"
            }))));
    }

    /// <summary>The pilot's card above the logbook and previous flights: name, pilot ID and the
    /// headline totals from the logbook, or the first-flight state before there are any.</summary>
    private void RenderProfileCard()
    {
        var p = _logbook?["pilot"];
        var t = _logbook?["totals"];
        ProfileGrid.Children.Clear();
        var card = new StackPanel();
        // Prefers the name from the logbook, then the signed-in pilot's name, then an empty line.
        card.Children.Add(new TextBlock { Text = LbStr(p?["name"]) ?? _pilot?.Name ?? "", Style = (Style)FindResource("H1") });
        card.Children.Add(new TextBlock
        {
            Text = (LbStr(p?["username"]) ?? _pilot?.Username) + "  ·  " + (LbNum(t?["flights"]) > 0
                ? $"{LbNum(t!["flights"]):#,0} flights  ·  {Hrs(LbNum(t["block_minutes"]))} hours"
                : "no flights yet - your first one starts from Routes"),
            Style = (Style)FindResource("Dim"),
        });
        ProfileGrid.Children.Add(card);
    }

    /// <summary>Table of string columns: first column wide text, numeric columns to the right.</summary>
    private UIElement LbTable(string[] head, IEnumerable<string[]> rows)
    {
        var grid = new Grid();
        for (var i = 0; i < head.Length; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = i == 0 ? new GridLength(1.4, GridUnitType.Star) : new GridLength(1, GridUnitType.Star) });
        var r = 0;
        // Each call adds one auto-height row and places one TextBlock per header column in it,
        // then advances r, which all calls share.
        void Row(string[] cells, bool header)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var i = 0; i < head.Length; i++)
            {
                // Cells past the header count are dropped, and missing or null cells show empty,
                // so short or ragged rows never shift columns.
                var tb = new TextBlock { Text = i < cells.Length ? cells[i] ?? "" : "", Margin = new Thickness(0, 3, 10, 3),
                    TextTrimming = TextTrimming.CharacterEllipsis };
                if (header) tb.Style = (Style)FindResource("Label");
                Grid.SetRow(tb, r); Grid.SetColumn(tb, i);
                grid.Children.Add(tb);
            }
            r++;
        }
        // The header is added first so it lands in row 0, ahead of the data rows.
        Row(head, true);
        foreach (var row in rows) Row(row, false);
        return grid;
    }

    private void LogbookCsv_Click(object sender, RoutedEventArgs e)
    {
        // Quotes a field only when it contains a comma or double quote, and doubles the inner
        // quotes: a"b,c becomes "a""b,c". A null value becomes an empty field.
        string Q(string? s) => s == null ? "" : s.Contains(',') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        // Timestamps without an offset are read as UTC, and ones with an offset are converted to
        // UTC. Anything that doesn't parse gives an empty cell.
        string CsvUtc(JsonNode? n) =>
            LbStr(n) is { } s && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
                ? d.ToString("yyyy-MM-dd HH:mm") : "";
        var lb = _logbook;
        // This check runs before the save dialog, so an empty logbook never prompts for a file.
        if (lb?["flights"] is not JsonArray flights || flights.Count == 0)
        { MessageBox.Show(this, "Nothing to export yet.", "Logbook"); return; }
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV (spreadsheet) (*.csv)|*.csv",
            DefaultExt = ".csv",
            FileName = $"SelvoDor logbook {DateTime.UtcNow:yyyy-MM-dd}.csv",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dlg.ShowDialog(this) != true) return;
        var csv = new StringBuilder();
        // The header lists 19 columns, matching the 19 cells built for each flight below, in the
        // same order.
        csv.AppendLine("Date (UTC),Callsign,Flight number,Airline,From,To,Type,Registration,Block off (UTC),Block on (UTC),Block time,Air time,Block minutes,Role,Landings,Landing rate (fpm),Distance (nm),Operated for,Simulator");
        foreach (var f in flights)
        {
            var cells = new[]
            {
                LbStr(f["date"]), LbStr(f["callsign"]), LbStr(f["flight_number"]), LbStr(f["airline"]),
                LbStr(f["dep"]), LbStr(f["arr"]), LbStr(f["type_code"]), LbStr(f["registration"]),
                CsvUtc(f["block_off"]), CsvUtc(f["block_on"]),
                Hrs(LbNum(f["block_minutes"])), Hrs(LbNum(f["flight_minutes"])),
                LbNum(f["block_minutes"]).ToString("0", CultureInfo.InvariantCulture),
                LbStr(f["role"]), LbNum(f["landings"]).ToString("0"),
                f["landing_rate_fpm"] is { } lr ? LbNum(lr).ToString("0", CultureInfo.InvariantCulture) : "",
                f["distance_nm"] is { } d ? LbNum(d).ToString("0", CultureInfo.InvariantCulture) : "",
                LbStr(f["on_behalf"]), LbStr(f["sim"])
            };
            csv.AppendLine(string.Join(",", cells.Select(Q)));
        }
        try
        {
            // UTF8Encoding(true) writes a byte order mark, which helps spreadsheet programs detect
            // UTF-8 for non-ASCII names.
            File.WriteAllText(dlg.FileName, csv.ToString(), new UTF8Encoding(true));
            Log.Info($"Logbook exported as CSV ({flights.Count} flights)");
            // Opening the file in its associated program is best-effort; a failure there is
            // swallowed so it isn't reported as a failed save.
            try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); } catch { }
        }
        catch (Exception ex)
        { MessageBox.Show(this, "Couldn't save it: " + ex.Message, "Logbook", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>The logbook as a PDF, rendered from the same JSON.</summary>
    private async void LogbookPdf_Click(object sender, RoutedEventArgs e)
    {
        // The logbook reference is taken before any await, so the PDF uses the document as it was
        // when the click happened.
        var lb = _logbook;
        if (lb?["flights"] is not JsonArray flights || flights.Count == 0)
        { MessageBox.Show(this, "Nothing to export yet.", "Logbook"); return; }
        // The flag is set after the dialog and cleared in finally. This lets only one export run
        // at a time, even though this async void handler returns to the UI loop at the await.
        if (_pdfBusy) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PDF document (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            FileName = $"SelvoDor logbook {DateTime.UtcNow:yyyy-MM-dd}.pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dlg.ShowDialog(this) != true) return;
        // The clicked button stays disabled for the whole export and is re-enabled in finally on
        // every path, including the early return on failure.
        if (sender is Button btn) btn.IsEnabled = false;
        _pdfBusy = true;
        try
        {
            var ok = await WritePdf(BuildLogbookHtml(lb), dlg.FileName);
            // WritePdf reports failure by returning false rather than throwing; exceptions land in
            // the catch below, which also logs them.
            if (!ok) { MessageBox.Show(this, "Couldn't make the PDF.", "Logbook", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            Log.Info($"Logbook exported as PDF ({flights.Count} flights)");
            try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); } catch { }
        }
        catch (Exception ex)
        {
            Log.Warn("Logbook PDF failed", ex);
            MessageBox.Show(this, "Couldn't make the PDF: " + ex.Message, "Logbook", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _pdfBusy = false;
            if (sender is Button b2) b2.IsEnabled = true;
        }
    }

    /// <summary>The logbook PDF layout: brand bar and KPI tiles, the by-type rollup,
    /// then every flight with times and blocks. Print CSS page-breaks long tables on its own.</summary>
    private static string BuildLogbookHtml(JsonNode lb)
    {
        // All text from the JSON goes through HtmlEncode before it enters the markup, while
        // numbers formatted with :0 or Hrs are inserted directly.
        string H(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");
        // Gives only the UTC clock time, because the date has its own column.
        string TimeOf(JsonNode? n) =>
            LbStr(n) is { } s && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
                ? d.ToString("HH:mm") : "";
        var t = lb["totals"];
        var pilot = lb["pilot"];
        // The logo is embedded as a base64 data URI, so the HTML needs no separate file. When the
        // resource is missing, the bar shows only the text.
        var logo = AirlineLogos.Resource("Ui/Logos/SelvoDorSplash.png");
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset='utf-8'><style>");
        sb.Append(FontFacesForLogbook());
        sb.Append("body{font-family:Poppins,Segoe UI,Arial,sans-serif;color:#0d1b2a;font-size:10.5px;margin:0}");
        sb.Append(".bar{background:#00234f;color:#fff;padding:14px 18px;display:flex;align-items:center;gap:16px;border-radius:6px}");
        sb.Append(".bar img{height:30px}.bar h1{font-size:18px;margin:0}.bar .s{opacity:.8;font-size:11px}");
        sb.Append(".tiles{display:grid;grid-template-columns:repeat(4,1fr);gap:8px;margin:12px 0}");
        sb.Append(".tile{border:1px solid #d6dde6;border-radius:6px;padding:8px 10px}.tile .k{font-size:8.5px;color:#5b6b7f;font-weight:600;letter-spacing:.04em}");
        sb.Append(".tile .v{font-size:16px;font-weight:600}.tile .d{font-size:9px;color:#5b6b7f}");
        sb.Append("h2{font-size:12px;margin:14px 0 6px}table{width:100%;border-collapse:collapse}th{background:#eef2f6;text-align:left;font-size:8.5px;color:#3d4b5c;padding:4px 5px;letter-spacing:.03em}");
        // Setting thead to table-header-group repeats the column headers on every printed page,
        // and rows avoid being split across a page break.
        sb.Append("td{padding:3px 5px;border-bottom:1px solid #e6ebf0;white-space:nowrap}tr{page-break-inside:avoid}thead{display:table-header-group}");
        sb.Append(".r{text-align:right}.foot{margin-top:14px;font-size:8.5px;color:#5b6b7f}</style></head><body>");
        sb.Append("<div class='bar'>");
        if (logo != null) sb.Append($"<img src='data:image/png;base64,{Convert.ToBase64String(logo)}'>");
        sb.Append($"<div><h1>Pilot logbook</h1><div class='s'>{H(LbStr(pilot?["name"]))} · {H(LbStr(pilot?["username"]))} · printed {DateTime.UtcNow:d MMM yyyy} UTC</div></div></div>");
        sb.Append("<div class='tiles'>");
        void Tile(string k, string v, string d) => sb.Append($"<div class='tile'><div class='k'>{H(k)}</div><div class='v'>{H(v)}</div><div class='d'>{H(d)}</div></div>");
        // The PDF shows four of the eight on-screen tiles.
        Tile("TOTAL HOURS (BLOCK)", Hrs(LbNum(t["block_minutes"])), Hrs(LbNum(t["flight_minutes"])) + " air time");
        Tile("FLIGHTS", $"{LbNum(t["flights"]):#,0}", LbStr(t["first_flight"]) is { } first ? "since " + first : "");
        Tile("LANDINGS", $"{LbNum(t["landings"]):#,0}", t["avg_landing_fpm"] is { } avg ? $"average {LbNum(avg):0} fpm" : "");
        Tile("DISTANCE", $"{LbNum(t["distance_nm"]):#,0} nm", $"{LbNum(t["airports"]):0} airports");
        sb.Append("</div>");
        sb.Append("<h2>By aircraft type</h2><table><thead><tr><th>TYPE</th><th class='r'>FLIGHTS</th><th class='r'>HOURS</th><th class='r'>LANDINGS</th></tr></thead><tbody>");
        foreach (var x in lb["by_type"] as JsonArray ?? new JsonArray())
            sb.Append($"<tr><td>{H(LbStr(x["type"]))}</td><td class='r'>{LbNum(x["flights"]):0}</td><td class='r'>{Hrs(LbNum(x["block_minutes"]))}</td><td class='r'>{LbNum(x["landings"]):0}</td></tr>");
        sb.Append("</tbody></table>");
        sb.Append("<h2>Flights</h2><table><thead><tr><th>DATE</th><th>FLIGHT</th><th>FROM</th><th>TO</th><th>TYPE</th><th>REG</th><th>OFF</th><th>ON</th>"
                  + "<th class='r'>BLOCK</th><th class='r'>AIR</th><th>ROLE</th><th class='r'>LDG</th><th class='r'>FPM</th></tr></thead><tbody>");
        foreach (var x in lb["flights"] as JsonArray ?? new JsonArray())
        {
            // A wet-lease flight shows its role followed by the other airline in parentheses.
            var role = LbStr(x["role"]) + (LbStr(x["on_behalf"]) is { } on2 ? " (for " + on2 + ")" : "");
            sb.Append($"<tr><td>{H(LbStr(x["date"]))}</td><td>{H(LbStr(x["callsign"]))}</td><td>{H(LbStr(x["dep"]))}</td><td>{H(LbStr(x["arr"]))}</td>"
                      + $"<td>{H(LbStr(x["type_code"]))}</td><td>{H(LbStr(x["registration"]))}</td><td>{TimeOf(x["block_off"])}</td><td>{TimeOf(x["block_on"])}</td>"
                      + $"<td class='r'>{Hrs(LbNum(x["block_minutes"]))}</td><td class='r'>{Hrs(LbNum(x["flight_minutes"]))}</td><td>{H(role)}</td>"
                      + $"<td class='r'>{LbNum(x["landings"]):0}</td><td class='r'>{(x["landing_rate_fpm"] is { } lr && LbNum(x["landings"]) > 0 ? LbNum(lr).ToString("0") : "")}</td></tr>");
        }
        // TOTALS spans the first eight columns, DATE through ON, so the block and air totals sit
        // under their own columns. Empty cells go under ROLE and FPM, making thirteen cells in
        // all.
        sb.Append($"</tbody><tfoot><tr><th colspan='8'>TOTALS</th><th class='r'>{Hrs(LbNum(t["block_minutes"]))}</th><th class='r'>{Hrs(LbNum(t["flight_minutes"]))}</th><th></th>"
                  + $"<th class='r'>{LbNum(t["landings"]):0}</th><th></th></tr></tfoot></table>");
        sb.Append("<div class='foot'>Times UTC. Block time is off blocks to on blocks; landings count for the pilot flying (on shared flights, the PF). From SelvoDor ACARS records; flights rejected on review aren't included.</div></body></html>");
        return sb.ToString();
    }

    /// <summary>@font-face rules for the logbook PDF, the in-app fonts, or empty if they're missing.</summary>
    private static string FontFacesForLogbook()
    {
        var sb = new StringBuilder();
        // Regular maps to weight 400 and SemiBold to 600, the two weights the stylesheet uses.
        foreach (var (weight, name) in new[] { (400, "Regular"), (600, "SemiBold") })
        {
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Ui", "Fonts", "Poppins-" + name + ".ttf");
            // A file URI lets the renderer load the font from the app folder. A missing file adds
            // no rule, and the text falls back to the next family in the font-family list.
            if (File.Exists(path)) sb.Append($"@font-face{{font-family:Poppins;font-weight:{weight};src:url('{new Uri(path).AbsoluteUri}')}}");
        }
        return sb.ToString();
    }
}
