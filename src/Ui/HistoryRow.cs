using System.Windows.Media;

namespace WelneRix.Ui;

/// <summary>One row of the Flights list (the API's flight summary).</summary>
public class HistoryRow
{
    public int Id { get; set; }
    public string? Airline { get; set; }
    public string? FlightNumber { get; set; }
    public string? Callsign { get; set; }
    public string? RouteText { get; set; }
    public string? Aircraft { get; set; }
    public string? Date { get; set; }
    /// <summary>
    /// A separate sort key so the list can order rows by something other than the display Date
    /// text.
    /// </summary>
    public string? SortKey { get; set; }
    public string? Block { get; set; }
    public string? Landing { get; set; }

    /// <summary>The airline's logo, or null → show the ICAO code instead.</summary>
    public ImageSource? Logo => AirlineLogos.Get(Airline);
    /// <summary>
    /// The logo and the code are never both visible: exactly one of the two is Visible, the other
    /// Collapsed.
    /// </summary>
    public System.Windows.Visibility LogoVisibility =>
        Logo is not null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public System.Windows.Visibility CodeVisibility =>
        Logo is null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
}
