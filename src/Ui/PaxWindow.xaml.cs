/*
 * Shows one flight's passenger manifest in a window whose controls are built in code rather than
 * markup. Once the window has loaded, LoadAsync fetches the manifest, writes a summary header, and
 * turns each passenger into a PaxRow through PaxRow.From. Filter then puts the rows into the grid,
 * and it runs again on every change to the search box. The full row list is kept in _all, so the
 * grid only ever shows _all itself or a filtered copy of it. Errors replace the header with a
 * message, and only non-API failures are logged.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using WelneRix.Core;

namespace WelneRix.Ui;

/// <summary>
/// One flight's passenger list with the revenue behind it. Fares are shown as estimates until the flight
/// has been paid.
/// </summary>
public partial class PaxWindow : Window
{
    private readonly int _flightId;
    private readonly StackPanel _head = new();
    private readonly DataGrid _grid;
    private readonly TextBox _search;
    /// <summary>
    /// This list stays empty until a load succeeds, so a search typed before then shows no rows.
    /// </summary>
    private List<PaxRow> _all = new();

    public PaxWindow(Window owner, int flightId, string title)
    {
        _flightId = flightId;
        Owner = owner;
        Title = $"Passengers · {title}";
        // The window is kept 40 pixels short of the work area on small screens: with a work area
        // 1000 wide the width is 960, not 1180.
        Width = Math.Min(1180, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(760, SystemParameters.WorkArea.Height - 40);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("Body");
        Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Ink");
        FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("Poppins");
        ShowInTaskbar = false;

        var root = new DockPanel { Margin = new Thickness(18) };
        DockPanel.SetDock(_head, Dock.Top);
        root.Children.Add(_head);

        var bar = new DockPanel { Margin = new Thickness(0, 10, 0, 10) };
        DockPanel.SetDock(bar, Dock.Top);
        _search = new TextBox
        {
            Width = 280,
            Height = 30,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            ToolTip = "Search name, seat, tier or destination"
        };
        _search.TextChanged += (_, _) => Filter();
        var searchLabel = new TextBlock { Text = "SEARCH  ", Style = (Style)Application.Current.FindResource("Label"), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var searchRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        searchRow.Children.Add(searchLabel);
        searchRow.Children.Add(_search);
        bar.Children.Add(searchRow);
        root.Children.Add(bar);

        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            SelectionMode = DataGridSelectionMode.Single,
        };
        // These calls must come after _grid is assigned, because Col adds each column to
        // _grid.Columns.
        Col("#", "N", 42);
        Col("PASSENGER", "Name", 170);
        Col("TIER", "Tier", 70);
        Col("SEAT", "Seat", 56);
        Col("CABIN", "Cabin", 108);
        // Takes the remaining width so a long connection note never gets cut off.
        Col("TRIP", "Trip", 0);
        Col("FARE", "Fare", 88, right: true);
        Col("BAGS & SEAT", "Extras", 92, right: true);
        Col("INSURANCE", "Insurance", 84, right: true);
        Col("SERVICES", "Services", 170);
        Col("TOTAL", "Total", 92, right: true);
        root.Children.Add(_grid);
        Content = root;
        _head.Children.Add(new TextBlock { Text = "Loading the passenger list...", Style = (Style)Application.Current.FindResource("Dim") });
        // Loading starts only once the window is shown, and the placeholder text above stays until
        // LoadAsync clears the header.
        Loaded += async (_, _) => await LoadAsync();
    }

    private void Filter()
    {
        // A query that is null or only spaces counts as empty and shows every row.
        var q = (_search.Text ?? "").Trim();
        // The fields are joined with spaces and matched as one case-insensitive substring, so a
        // query can run across adjacent fields: seat "12A" followed by tier "Gold" matches "12A
        // Gold". Row number and money columns are not searched.
        _grid.ItemsSource = string.IsNullOrEmpty(q)
            ? _all
            : _all.Where(r => (r.Name + " " + r.Seat + " " + r.Tier + " " + r.Trip + " " + r.Cabin + " " + r.Services).Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private async Task LoadAsync()
    {
        try
        {
            var data = await Api.FlightManifestAsync(_flightId);
            // The placeholder is cleared before any summary or note is added.
            _head.Children.Clear();
            var s = data?["summary"];
            var arr = data?["passengers"] as JsonArray ?? new JsonArray();
            // With no passengers the note is shown and the method returns early, so _all and the
            // grid keep their previous contents.
            if (arr.Count == 0)
            {
                _head.Children.Add(new TextBlock { Text = data?["note"]?.GetValue<string>() ?? "No passengers on this flight.", FontSize = 16 });
                return;
            }
            // Fares count as final only when the flag is literally true; if it is missing, the
            // estimate warning is shown.
            bool final = data?["final"]?.GetValue<bool>() == true;
            // Counts are read as double and truncated, so 3.0 gives 3, and a missing key gives 0.
            int Cnt(string k) => s?[k] is JsonNode n ? (int)n.GetValue<double>() : 0;
            double Amt(string k) => s?[k] is JsonNode n ? n.GetValue<double>() : 0;
            int TierN(string k) => s?["tiers"]?[k] is JsonNode n ? n.GetValue<int>() : 0;

            _head.Children.Add(new TextBlock { Text = $"{arr.Count} passengers", FontSize = 22, FontWeight = FontWeights.Bold });

            var classes = new List<string>();
            // Classes are listed in this fixed order and any with a zero or missing count is left
            // out, so business 12 and economy 150 give "12 Business  ·  150 Economy".
            foreach (var (key, name) in new[] { ("first", "First"), ("business", "Business"), ("premium_economy", "Premium"), ("economy", "Economy") })
            {
                var k = s?["classes"]?[key];
                if (k != null && k.GetValue<int>() > 0) classes.Add($"{k.GetValue<int>()} {name}");
            }
            _head.Children.Add(new TextBlock
            {
                Style = (Style)Application.Current.FindResource("Dim"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
                Text = string.Join("  ·  ", classes)
                       + $"  ·  {Cnt("connecting_n")} connecting ({Cnt("interline_n")} with other airlines)"
                       + $"  ·  SelvoDor Gold {TierN("gold")}, Silver {TierN("silver")}, Bronze {TierN("bronze")}"
            });

            _head.Children.Add(new TextBlock
            {
                Style = (Style)Application.Current.FindResource("Dim"),
                TextWrapping = TextWrapping.Wrap,
                Text = $"Travel insurance: {Cnt("insurance_n")} passengers, EUR {Amt("insurance_eur"):N0}  ·  Airport services: EUR {Amt("services_eur"):N0}  ·  Frequent flyer premium: EUR {Amt("tier_premium"):N0}"
                       + (final ? "" : "  ·  Fares are estimates until the flight has been paid")
            });

            // Rows keep the server's order, and Filter applies whatever text was typed while
            // loading.
            _all = arr.Select(p => PaxRow.From(p)).ToList();
            Filter();
        }
        catch (Exception x)
        {
            _head.Children.Clear();
            // An ApiException shows its own message and is not logged; any other exception shows
            // generic text and is logged.
            _head.Children.Add(new TextBlock { Text = x is ApiException ? x.Message : "Couldn't load the passenger list.", FontSize = 15 });
            if (x is not ApiException) Log.Warn($"Passenger list for flight {_flightId} failed", x);
        }
    }

    /// <summary>
    /// A width of zero or less makes a star column that fills the leftover space; right alignment
    /// is set through the cell TextBlock's style.
    /// </summary>
    private void Col(string h, string path, double w, bool right = false)
    {
        var c = new DataGridTextColumn
        {
            Header = h,
            Binding = new System.Windows.Data.Binding(path),
            Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star),
        };
        if (right)
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
            c.ElementStyle = style;
        }
        _grid.Columns.Add(c);
    }
}

public class PaxRow
{
    public int N { get; set; }
    public string Name { get; set; } = "";
    public string Tier { get; set; } = "";
    public string Seat { get; set; } = "";
    public string Cabin { get; set; } = "";
    public string Trip { get; set; } = "";
    public string Fare { get; set; } = "";
    public string Extras { get; set; } = "";
    public string Insurance { get; set; } = "";
    public string Services { get; set; } = "";
    public string Total { get; set; } = "";

    /// <summary>
    /// Zero or negative amounts show as "-". The invariant culture keeps the format the same on
    /// every machine: 1234.5 gives "EUR 1,234.50".
    /// </summary>
    private static string Eur(double v) => v > 0 ? "EUR " + v.ToString("N2", CultureInfo.InvariantCulture) : "-";

    public static PaxRow From(JsonNode p)
    {
        // A missing or null key gives "".
        string S(string k) => p?[k]?.ToString() ?? "";
        // The value is parsed from its text, so numbers sent as JSON strings also work; anything
        // unparseable counts as 0.
        double D(string k) => p?[k] is JsonNode n && double.TryParse(n.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v : 0;
        string tier = S("tier");
        string trip = $"{S("from")} → {S("to")}";
        // Separate the connecting leg so it is never mistaken for the passenger's final destination.
        if (p?["connection"] is JsonNode c)
        {
            var ca = $"{c["airline"]} {c["flight_number"]} {c["from"]}-{c["to"]}";
            // A "trip" of "onward" means the connection comes after this flight and any other
            // value means it came before, so the leg reads as "(then …)" or "(from …)".
            trip += S("trip") == "onward" ? $"   (then {ca})" : $"   (from {ca})";
        }
        // Only non-empty SSR codes are kept, and they are shown in brackets after the name.
        var ssr = (p?["ssr"] as JsonArray)?.Select(x => x?["code"]?.ToString()).Where(x => !string.IsNullOrEmpty(x)).ToList() ?? new List<string>();
        var services = (p?["services"] as JsonArray)?.Select(x => x?.ToString()).ToList() ?? new List<string>();
        // The included lounge is listed alongside the bought services, so it appears in the
        // Services column and is found by search.
        if (S("lounge") == "included") services.Add("lounge included");
        // Fare adds the frequent-flyer premium (200 + 50 gives "EUR 250.00"), while Total is the
        // server's own figure and is not summed from the columns shown.
        return new PaxRow
        {
            N = (int)D("n"),
            Name = S("name") + (ssr.Count > 0 ? "  [" + string.Join(", ", ssr) + "]" : ""),
            Tier = tier == "gold" ? "Gold" : tier == "silver" ? "Silver" : tier == "bronze" ? "Bronze" : "",
            Seat = S("seat"),
            Cabin = S("class_label"),
            Trip = trip,
            Fare = Eur(D("fare") + D("ff_premium")),
            Extras = Eur(D("bags") + D("seat_fee")),
            Insurance = Eur(D("insurance")),
            Services = string.Join(", ", services),
            Total = Eur(D("total")),
        };
    }
}
