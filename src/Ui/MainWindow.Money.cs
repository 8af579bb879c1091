/*
 * Builds money tables for display in two forms: a WPF Grid for the window and an HTML table string
 * for the report page. Both walk a JsonArray of [label, amount] pairs, treat a null array as
 * empty, read amounts through NumOrZero, and add a Total row at the foot. Small helpers read
 * strings or doubles from JSON nodes without throwing and format numbers, UTC times, dates and
 * HTML stat markup, with "-" marking an absent value.
 */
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
        // Row 0 holds the title, so pairs start at row 1 and row ends as the total's index; two
        // pairs fill rows 1 and 2, and the total lands on row 3.
        int row = 1;
        // A null array runs no iterations, leaving only the title and a Total of zero.
        foreach (var item in rows ?? new System.Text.Json.Nodes.JsonArray())
        {
            string label = item?[0]?.GetValue<string>() ?? "";
            // A missing or non-numeric amount still gets a row but shows and sums as 0.
            double amount = NumOrZero(item?[1]);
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
        // String nodes come back as their value, other node kinds fall back to ToString text, and
        // null stays null.
        try { return n?.GetValue<string>(); } catch { return n?.ToString(); }
    }

    internal static System.Nullable<double> TryDouble(System.Text.Json.Nodes.JsonNode n)
    {
        // Gives null both for a missing node and for one that cannot be read as a double.
        try { return n?.GetValue<double>(); } catch { return null; }
    }

    internal static string WithUnit(System.Nullable<double> v, string unit) =>
        v.HasValue ? $"{v.Value:#,0}{unit}" : "-";

    internal static string Stat(string k, string v)
    {
        // Blank values and the "-" placeholder produce no row, so absent stats drop out. Unlike k,
        // v is not passed through H.
        if (string.IsNullOrWhiteSpace(v) || v == "-") return "";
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
        // Null and unreadable nodes both become 0, so totals can always be summed.
        try { return n != null ? n.GetValue<double>() : 0; } catch { return 0; }
    }

    // The report page's money table: label and amount per row, a total at the foot.
    internal static string MoneyTable(string title, System.Text.Json.Nodes.JsonArray rows)
    {
        double total = 0;
        var sb = new System.Text.StringBuilder("<table class='mt'><tr><th>" + title + "</th><th></th></tr>");
        foreach (var item in rows ?? new System.Text.Json.Nodes.JsonArray())
        {
            string label = "";
            // A first element that is not a string leaves the label empty instead of failing.
            try { label = item?[0]?.GetValue<string>() ?? ""; } catch { }
            double amount = NumOrZero(item?[1]);
            total += amount;
            // Negative amounts get class 'n neg', and other amounts get plain 'n'.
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
}
