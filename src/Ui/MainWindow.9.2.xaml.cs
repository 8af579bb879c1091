using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using WelneRix.Core;
using WelneRix.Flight;

namespace WelneRix.Ui;

public partial class MainWindow : Window
{
    // A titled money table: one row per (label, amount) pair, negatives in the
    // "bad" brush, and a semibold total at the foot.
    private Grid MoneyGrid(string title, System.Text.Json.Nodes.JsonArray rows, Brush bad)
    {
        double total = 0;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("Label"), Margin = new Thickness(0, 0, 0, 6) });
        // Row 0 holds the title, so item rows start at 1 and the total lands on the row after the
        // last item.
        int row = 1;
        foreach (var item in rows ?? new System.Text.Json.Nodes.JsonArray())
        {
            string label = item?[0]?.GetValue<string>() ?? "";
            double amount = Amount(item?[1]);
            total += amount;
            grid.RowDefinitions.Add(new RowDefinition());
            var name = new TextBlock { Text = label, Margin = new Thickness(0, 1, 16, 1) };
            var value = new TextBlock
            {
                Text = Eur(amount), Foreground = amount < 0 ? bad : (Brush)FindResource("Ink"),
                TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 1, 0, 1),
            };
            Grid.SetRow(name, row);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            grid.Children.Add(name);
            grid.Children.Add(value);
            row++;
        }
        grid.RowDefinitions.Add(new RowDefinition());
        var totalLabel = new TextBlock { Text = "Total", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 16, 0) };
        var totalValue = new TextBlock { Text = Eur(total), FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
        Grid.SetRow(totalLabel, row);
        Grid.SetRow(totalValue, row);
        Grid.SetColumn(totalValue, 1);
        grid.Children.Add(totalLabel);
        grid.Children.Add(totalValue);
        return grid;
    }

    internal static string Str(System.Text.Json.Nodes.JsonNode n)
    {
        // A number or other non-string node comes back as its JSON text instead of throwing, e.g.
        // 42 gives "42".
        try { return n?.GetValue<string>(); } catch { return n?.ToString(); }
    }

    internal static System.Nullable<double> TryDouble(System.Text.Json.Nodes.JsonNode n)
    {
        try { return n?.GetValue<double>(); } catch { return null; }
    }

    internal static string WithUnit(System.Nullable<double> v, string unit) =>
        v.HasValue ? $"{v.Value:#,0}{unit}" : "-";

    internal static string Stat(string k, string v)
    {
        // Empty values and the "-" placeholder from WithUnit yield no row at all, so unknown stats
        // vanish from the table.
        if (string.IsNullOrWhiteSpace(v) || v == "-") return "";
        // The value is not escaped here; callers pass ready HTML or plain text that needs none.
        return $"<tr><td>{H(k)}</td><td>{v}</td></tr>";
    }

    internal static string StatBox(string label, string value, string sub) =>
        $"<div class='stat'><span class='l'>{H(label)}</span><b>{H(value)}</b>{(string.IsNullOrEmpty(sub) ? "" : "<span class='s'>" + H(sub) + "</span>")}</div>";

    internal static string UtcTime(DateTime? x) =>
        FlightReport.Utc(x) is DateTime t ? t.ToString("HH:mm") : "-";

    internal static string UtcDate(DateTime? x) =>
        FlightReport.Utc(x) is DateTime t ? t.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) : "";

    internal static double NumOrZero(System.Text.Json.Nodes.JsonNode n)
    {
        // Null or non-numeric nodes both give 0, so sums never fail on bad input.
        try { return n != null ? n.GetValue<double>() : 0; } catch { return 0; }
    }

    // The report page's money table: label and amount per row, a total at the foot.
    internal static string MoneyTable(string title, System.Text.Json.Nodes.JsonArray rows)
    {
        double total = 0;
        // The title is inserted without H(), unlike labels and amounts, so callers pass text
        // already fit for HTML.
        var sb = new System.Text.StringBuilder("<table class='mt'><tr><th>" + title + "</th><th></th></tr>");
        foreach (var item in rows ?? new System.Text.Json.Nodes.JsonArray())
        {
            string label = "";
            // A label that is not a JSON string falls back to empty rather than failing the whole
            // table.
            try { label = item?[0]?.GetValue<string>() ?? ""; } catch { }
            // A missing or non-numeric amount counts as 0, so it adds nothing to the total but
            // still gets a row.
            double amount = NumOrZero(item?[1]);
            total += amount;
            sb.Append($"<tr><td>{H(label)}</td><td class='n{(amount < 0 ? " neg" : "")}'>{H(Eur(amount))}</td></tr>");
        }
        sb.Append($"<tr class='tot'><td>Total</td><td class='n'>{H(Eur(total))}</td></tr></table>");
        return sb.ToString();
    }

    internal static string StrOf(System.Text.Json.Nodes.JsonNode n)
    {
        try { return n?.GetValue<string>(); } catch { return n?.ToString(); }
    }

    internal static System.Nullable<double> NumOf(System.Text.Json.Nodes.JsonNode n)
    {
        try { return n?.GetValue<double>(); } catch { return null; }
    }

    // A charter: the airline and departure from the pickers, the destination typed in,
    // checked with the server before the plan is shown.
    private async void CharterCheck_Click(object sender, RoutedEventArgs e)
    {
        var airline = CharterAirlineBox.SelectedItem as CharterAirline;
        var dep = CharterDepBox.SelectedItem as CharterAirport;
        string arr = (CharterArrBox.Text ?? "").Trim().ToUpperInvariant();
        if (airline == null || dep == null) { CharterInfo.Text = "Pick the airline and where you leave from."; return; }
        if (arr.Length < 3) { CharterInfo.Text = "Type the destination's ICAO code, e.g. LPPT."; return; }
        // Checked after the input checks so the user sees input problems first; no server call is
        // made while a flight is running.
        if (FlightSession.Active != null) { CharterInfo.Text = "Finish or cancel your flight first."; return; }
        CharterInfo.Text = "Checking...";
        try
        {
            var check = await Api.CharterCheckAsync(airline.Airline, dep.Icao, arr, null);
            // A missing reply or a missing or false "ok" counts as refusal; the server's "error"
            // text is shown when present.
            if (check == null || !(check["ok"]?.GetValue<bool>() ?? false))
            {
                CharterInfo.Text = check?["error"]?.GetValue<string>() ?? "That charter isn't possible.";
                return;
            }
            // Id 0 with IsCharter marks a route built from the check rather than one picked from
            // the routes list.
            var route = new RouteInfo
            {
                Id = 0, IsCharter = true, Airline = airline.Airline,
                FlightNumber = check["flight_number"]?.GetValue<string>(),
                Callsign = check["callsign"]?.GetValue<string>(),
                Dep = dep.Icao, DepName = dep.Name, DepLat = dep.Lat, DepLon = dep.Lon,
                Arr = arr, ArrName = check["arr_name"]?.GetValue<string>() ?? arr,
                ArrLat = (double?)check["arr_lat"], ArrLon = (double?)check["arr_lon"],
                DistanceNm = (double?)check["distance_nm"], BlockMinutes = (double?)check["est_block_minutes"],
                Fleets = airline.Fleets.ToList(),
            };
            CharterInfo.Text = $"{route.Callsign}: {route.Dep} → {route.Arr} {route.ArrName}, {route.Distance}. Pick the aircraft below, then plan it in SimBrief.";
            // Clears the list selection so the shown plan is the charter, not a previously picked
            // route.
            RoutesGrid.SelectedItem = null;
            await ShowPlan(route);
        }
        catch (ApiException ex)
        {
            CharterInfo.Text = ex.Message;
        }
    }

    // Re-checks the shown charter for the picked aircraft; a stale answer (another
    // route or aircraft picked meanwhile) is dropped.
    private async Task CheckCharterAircraft(AircraftInfo ac)
    {
        // Captured before the await so the reply can be matched to the route it was asked for.
        var route = _route;
        try
        {
            var check = await Api.CharterCheckAsync(route.Airline, route.Dep, route.Arr, ac.Id);
            // The await can finish after the user picked another route or aircraft; reference
            // checks against the captured route and aircraft drop such a reply so it never
            // overwrites the current plan's state.
            if ((object)_route != route || AircraftBox.SelectedItem != (object)ac) return;
            _charterOk = check != null && (check["ok"]?.GetValue<bool>() ?? false);
            if (_charterOk)
            {
                route.Callsign = check["callsign"]?.GetValue<string>() ?? route.Callsign;
                route.FlightNumber = check["flight_number"]?.GetValue<string>() ?? route.FlightNumber;
                PlanTitle.Text = CharterTitle(route);
            }
            else
            {
                PlanWarn.Text = check?["error"]?.GetValue<string>() ?? "That aircraft can't fly this charter.";
            }
        }
        catch (ApiException ex)
        {
            _charterOk = false;
            PlanWarn.Text = ex.Message;
        }
        // Runs on every path that was not dropped as stale, including failures, so the plan's
        // readiness is re-evaluated with the new _charterOk.
        CheckPlan();
    }

    // The EFB page asks for the latest SimBrief OFP; the reply carries it or the error.
    private async void Efb_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string? type = null;
        // A message that is not JSON, or has no string "type", leaves type null and is ignored
        // below.
        try { type = System.Text.Json.Nodes.JsonNode.Parse(e.WebMessageAsJson)?["type"]?.GetValue<string>(); } catch { }
        if (type != "simbrief-ofp") return;
        string reply;
        try
        {
            string json = await SimBrief.FetchLatestJsonAsync(Settings.Current.SimBriefId, false);
            // The fetched JSON is spliced in as raw text rather than re-serialized, so the page
            // receives the plan object itself; this relies on the fetch returning a single
            // well-formed JSON value.
            reply = "{\"type\":\"simbrief-ofp\",\"ok\":true,\"data\":" + json + "}";
        }
        catch (Exception ex)
        {
            // Serializing the error object escapes the message, so any exception text still yields
            // valid JSON for the page.
            reply = JsonSerializer.Serialize(new { type = "simbrief-ofp", ok = false, error = ex.Message });
        }
        try
        {
            // CoreWebView2 is null until the control has initialised; the null check makes the
            // reply a no-op then instead of throwing.
            Efb.CoreWebView2?.PostWebMessageAsJson(reply);
        }
        catch (Exception ex)
        {
            // This handler is async void, so an exception escaping it would not reach any caller;
            // it is logged here instead.
            Log.Warn("EFB reply failed", ex);
        }
    }
}
