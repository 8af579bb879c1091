/*
 * Builds the Info page from the active flight session, or, when none is running, from the loaded
 * OFP, route and selected aircraft, and fills InfoPanel with card-styled sections. UpdateInfoView
 * rebuilds the panel only when a composite key of flight, OFP fetch time, route, aircraft and
 * cargo type changes, so it can be called on every polling tick. Each section is a six-column grid
 * of label/value cells made by InfoSection and wrapped in a titled card by Card.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using WelneRix.Audio;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Sim;
using Velopack;
using Brushes = System.Windows.Media.Brushes;

namespace WelneRix.Ui;

public partial class MainWindow : Window
{
    // ---- Info page ----

    private void UpdateInfoView()
    {
        // Rounds to whole kilograms with thousands separators, e.g. 12345.6 gives "12,346 kg";
        // null gives "-".
        static string Kg(double? v) => v is { } t ? $"{t:#,0} kg" : "-";
        // Integer division splits minutes, e.g. 135 gives "02:15"; null gives "-".
        static string Hm(int? minutes) => minutes is { } t ? $"{t / 60:00}:{t % 60:00}" : "-";
        // A value gives e.g. "14:05 UTC" as stored, with no time-zone conversion; for null the
        // null-conditional yields null, so the result is just "-".
        static string Z(DateTime? t) => t?.ToString("HH:mm") + (t.HasValue ? " UTC" : "-");

        // Session values win over the window's own fields and the current aircraft selection, so a
        // running flight keeps its own data.
        var fs = FlightSession.Active;
        var ofp = fs?.Ofp ?? _ofp;
        var route = fs?.Route ?? _route;
        var ac = fs?.Aircraft ?? AircraftBox.SelectedItem as AircraftInfo;

        // Per-tick polling rebuilds this page - skipped while the content is unchanged.
        string key = $"{fs?.FlightId}|{ofp?.FetchedAt.Ticks}|{route?.Id}|{ac?.Id}|{fs?.Cargo?.Type}";
        // A matching key is not enough on its own; an empty panel is always rebuilt.
        if (key == _infoKey && InfoPanel.Children.Count > 0) return;
        _infoKey = key;
        InfoPanel.Children.Clear();

        // The key is already stored, so this hint is also not rebuilt every tick.
        if (ofp is null)
        {
            InfoPanel.Children.Add(new TextBlock { Text = "Flight info", Style = (Style)FindResource("H1") });
            InfoPanel.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("Dim"), FontSize = 13,
                Text = "Pick a route and press 2 · Load OFP in Routes - the flight details and OFP will show up here."
            });
            return;
        }

        // If neither the OFP nor the route has a callsign, the title starts with the separator.
        var title = $"{ofp.Callsign ?? route?.Callsign}  ·  {ofp.Origin} → {ofp.Destination}";
        InfoPanel.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("H1") });
        if (fs is null)
        {
            InfoPanel.Children.Add(new TextBlock
            {
                Text = "Not started yet - this is the OFP you loaded in Routes.",
                Style = (Style)FindResource("Dim"), Margin = new Thickness(0, -6, 0, 10)
            });
        }
        // Departure and Arrival appear twice on purpose: first the airports, then the scheduled
        // times.
        InfoPanel.Children.Add(InfoSection("Flight Info", null,
            ("Flight Number", ofp.FlightNumber ?? route?.FlightNumber),
            ("Callsign", ofp.Callsign ?? route?.Callsign),
            ("Departure", ofp.Origin), ("Arrival", ofp.Destination), ("Alternate", ofp.Alternate ?? "-"),
            ("Aircraft", ofp.AircraftIcao ?? ac?.TypeCode),
            ("Date", ofp.SchedOut?.ToString("dd MMM yy") ?? "-"),
            ("Departure", Z(ofp.SchedOut)), ("Arrival", Z(ofp.SchedIn)),
            ("Air Time", Hm(ofp.EstEnrouteMinutes)), ("Block Time", Hm(ofp.EstBlockMinutes)),
            ("Airframe", ac?.Registration ?? ofp.Registration ?? "-")));
        InfoPanel.Children.Add(InfoSection("Flight Plan Summary", null,
            ("Altitude", ofp.CruiseAltFt is { } alt ? $"{alt:#,0} ft" : "-"),
            ("Cruise", ofp.CostIndex != null ? $"CI {ofp.CostIndex}" : "-"),
            ("Distance", (ofp.RouteDistanceNm ?? ofp.AirDistanceNm) is { } d ? $"{d:#,0} nm" : "-"),
            ("Wind", ofp.AvgWind ?? "-"), ("Wind Comp", ofp.WindComp ?? "-"),
            ("ISA Dev", ofp.IsaDev ?? "-"), ("Release", ofp.Release ?? "-"),
            ("AIRAC", ofp.Airac ?? "-"), ("OFP Layout", ofp.OfpLayout ?? "-"),
            ("Units", ofp.Units ?? "-"), ("Navlog", string.IsNullOrEmpty(ofp.OfpText) ? "No" : "Yes"),
            ("ETOPS", ofp.Etops ? "Yes" : "No")));
        // Burn repeats the trip fuel also shown under Fuel. Baggage with a null weight but a count
        // reads e.g. "- (3 bags)".
        InfoPanel.Children.Add(InfoSection("Load Sheet", "All weights in kg",
            ("Burn", Kg(ofp.TripFuelKg)), ("Passengers", ofp.Pax?.ToString() ?? "-"),
            ("OEW", Kg(ofp.OewKg)), ("EZFW", Kg(ofp.ZfwKg)), ("ETOW", Kg(ofp.EstTowKg)),
            ("ELW", Kg(ofp.EstLdwKg)), ("Block Fuel", Kg(ofp.BlockFuelKg)),
            ("Baggage", Kg(ofp.BagWeightKg) + (ofp.BagCount is { } n ? $" ({n} bags)" : "")),
            ("Payload", Kg(ofp.PayloadKg)), ("MZFW", Kg(ofp.MaxZfwKg)),
            ("MTOW", Kg(ofp.MaxTowKg)), ("MLW", Kg(ofp.MaxLdwKg))));
        InfoPanel.Children.Add(InfoSection("Fuel", null,
            ("Taxi", Kg(ofp.TaxiFuelKg)), ("Trip", Kg(ofp.TripFuelKg)),
            ("Contingency", Kg(ofp.ContingencyFuelKg)), ("Alternate", Kg(ofp.AltnFuelKg)),
            ("Reserve", Kg(ofp.ReserveFuelKg)), ("Extra", Kg(ofp.ExtraFuelKg)),
            ("Ramp", Kg(ofp.BlockFuelKg)), ("Take-off", Kg(ofp.TakeoffFuelKg)),
            ("Landing", Kg(ofp.LandingFuelKg))));
        InfoPanel.Children.Add(CargoSection(ofp, fs));
        // Route text wraps; the OFP below does not, so its monospaced lines keep their layout.
        if (!string.IsNullOrWhiteSpace(ofp.Route)) InfoPanel.Children.Add(TextSection("Route", ofp.Route!, mono: true, wrap: true));
        if (!string.IsNullOrWhiteSpace(ofp.OfpText)) InfoPanel.Children.Add(TextSection("OFP", ofp.OfpText!, mono: true, wrap: false));
    }

    /// <summary>Straight-line section - the pilot-web .section look.</summary>
    private Border Card(string title, string? note, UIElement body)
    {
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        header.Children.Add(new TextBlock
        {
            Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The note sits on the same header line after a dot separator.
        if (note != null)
        {
            header.Children.Add(new TextBlock
            { Text = "  ·  " + note, Style = (Style)FindResource("Dim"), VerticalAlignment = VerticalAlignment.Center });
        }
        var stack = new StackPanel();
        stack.Children.Add(header);
        stack.Children.Add(body);
        // FindResource throws if the "Card", "Dim" or "Label" styles cannot be found.
        return new Border { Style = (Style)FindResource("Card"), Child = stack };
    }

    private Border InfoSection(string title, string? note, params (string, string?)[] cells)
    {
        // Cells fill rows left to right, so 12 cells give two full rows, while the nine fuel cells
        // leave three empty slots in the second row.
        var grid = new UniformGrid { Columns = 6 };
        foreach (var (k, v) in cells)
        {
            var cell = new StackPanel { Margin = new Thickness(4, 0, 4, 12), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            cell.Children.Add(new TextBlock
            { Text = k, Style = (Style)FindResource("Label"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            cell.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(v) ? "-" : v, FontSize = 15, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            });
            grid.Children.Add(cell);
        }
        return Card(title, note, grid);
    }
}
