using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelneRix.Ui;

/// The passenger manifest: passengers plus the infants — PAX + INF, a number OFP
/// generators don't produce.
///
/// A modeless window — a toast (a MessageBox would freeze the game behind it) —, small in
/// the top right corner.
public class ManifestPopup : Window
{
    /// <summary>
    /// The single manifest currently shown, or null.
    /// </summary>
    static ManifestPopup? _open;

    /// Infants on a flight: 0 on 30% of flights, otherwise 1–5. Seeded by the flight ID so
    /// the same flight always shows the same number.
    public static int Infants(int flightId)
    {
        // The same flightId always gives the same seed and so the same count. The multiplication
        // wraps on overflow in the default unchecked context, which keeps it deterministic.
        var rnd = new Random(flightId * 7919 + 104729);
        // The upper bound of Next is exclusive, so the count is 1–5.
        return rnd.NextDouble() < 0.70 ? rnd.Next(1, 6) : 0;
    }

    /// The headline, e.g. "On this flight: 185 + 1 PAX".
    public static string Text(int pax, int infants)
        => $"On this flight: {pax} + {infants} PAX";

    public static void Display(string callsign, int pax, int infants)
    {
        // A failing close is ignored so that the new window still opens.
        try { _open?.Close(); } catch { } // don't accumulate: the last one remains
        _open = new ManifestPopup(callsign, pax, infants);
        _open.Show();
    }

    private ManifestPopup(string callsign, int pax, int infants)
    {
        Title = string.IsNullOrEmpty(callsign) ? "Passenger manifest" : $"Passenger manifest - {callsign}";
        Width = 380;
        SizeToContent = SizeToContent.Height;
        Topmost = true;
        ShowActivated = false; // a manifest doesn't steal focus from the game
        ShowInTaskbar = true;
        WindowStyle = WindowStyle.ToolWindow; // with its title, so it can be dragged aside
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        var wa = SystemParameters.WorkArea;
        // 24 px in from the top-right of the work area, which excludes the taskbar.
        Left = wa.Right - Width - 24;
        Top = wa.Top + 24;
        Background = new SolidColorBrush(Color.FromRgb(0x0f, 0x12, 0x16));

        var inner = new StackPanel { Margin = new Thickness(16, 14, 16, 6) };
        inner.Children.Add(new TextBlock
        {
            Text = Text(pax, infants),
            FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(0xd7, 0xdc, 0xe2))
        });
        inner.Children.Add(new TextBlock
        {
            Text = infants != 0 ? $"{pax} passengers and {infants} infant{(infants == 1 ? "" : "s")} on laps."
                                : $"{pax} passengers, no infants.",
            FontSize = 12.5, Margin = new Thickness(0, 4, 0, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(0x8a, 0x93, 0x9e))
        });
        var ok = new Button { Content = "OK", Width = 90, Margin = new Thickness(16, 8, 16, 14),
                              HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
        ok.Click += (_, _) => Close();
        var panel = new DockPanel();
        DockPanel.SetDock(ok, Dock.Bottom);
        panel.Children.Add(ok);
        panel.Children.Add(inner);
        Content = panel;
        // Clears the field only if it still points here, so closing a replaced window never drops
        // the newer one.
        Closed += (_, _) => { if (_open == this) _open = null; };
    }
}
