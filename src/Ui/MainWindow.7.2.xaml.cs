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
        // The "#,0" format rounds to whole kilograms and groups thousands in the current culture,
        // so 12345.6 shows as "12,346 kg".
        static string Kg(double? v) => v is { } t ? $"{t:#,0} kg" : "-";
        // Minutes become hours:minutes. For example 125 gives "02:05". Hours past 99 print in
        // full, so 6000 gives "100:00".
        static string Hm(int? minutes) => minutes is { } t ? $"{t / 60:00}:{t % 60:00}" : "-";
        // With a value this gives "14:05 UTC". With null the ?. gives null, and null + "-" gives
        // just "-".
        static string Z(DateTime? t) => t?.ToString("HH:mm") + (t.HasValue ? " UTC" : "-");

        var fs = FlightSession.Active;
        // A running flight's data wins. With no active session the OFP, route and aircraft picked
        // on the Routes page are shown.
        var ofp = fs?.Ofp ?? _ofp;
        var route = fs?.Route ?? _route;
        var ac = fs?.Aircraft ?? AircraftBox.SelectedItem as AircraftInfo;

        // Per-tick polling rebuilds this page - skipped while the content is unchanged.
        string key = $"{fs?.FlightId}|{ofp?.FetchedAt.Ticks}|{route?.Id}|{ac?.Id}|{fs?.Cargo?.Type}";
        // The key holds everything the page shows. If a field of the same OFP changes without a
        // new FetchedAt, the page stays stale until one of the key parts changes. The Children
        // check forces a build the first time, when the key may already match.
        if (key == _infoKey && InfoPanel.Children.Count > 0) return;
        _infoKey = key;
        InfoPanel.Children.Clear();

        // Without an OFP the page shows only a hint. The key still gets set, so the hint is not
        // rebuilt each tick.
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

        // The OFP callsign takes priority, and the route's callsign fills in when the OFP has
        // none.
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
        if (note != null)
        {
            header.Children.Add(new TextBlock
            { Text = "  ·  " + note, Style = (Style)FindResource("Dim"), VerticalAlignment = VerticalAlignment.Center });
        }
        var stack = new StackPanel();
        stack.Children.Add(header);
        stack.Children.Add(body);
        return new Border { Style = (Style)FindResource("Card"), Child = stack };
    }

    private Border InfoSection(string title, string? note, params (string, string?)[] cells)
    {
        // Six columns. Cells fill across and then wrap, so the order of the tuples sets the grid
        // layout.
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

    private Border CargoSection(Ofp ofp, FlightSession? s)
    {
        var stack = new StackPanel();
        var cg = s?.Cargo;
        if (cg != null)
        {
            stack.Children.Add(new TextBlock
            { Text = cg.Type, FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = (System.Windows.Media.Brush)FindResource("Gold") });
            stack.Children.Add(new TextBlock { Text = cg.Description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) });
            if (!string.IsNullOrEmpty(cg.Code)) stack.Children.Add(new TextBlock
            { Text = cg.Code, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Style = (Style)FindResource("Dim") });
            // The session's cargo weight wins over the OFP's. If both are null the number is empty
            // and the line reads " kg".
            stack.Children.Add(new TextBlock
            { Text = $"Cargo weight: {cg.WeightKg ?? ofp.CargoKg:#,0} kg", Style = (Style)FindResource("Dim"), Margin = new Thickness(0, 4, 0, 0) });
        }
        else if (ofp.CargoKg is { } kg and > 0)
        {
            stack.Children.Add(new TextBlock { Text = $"{kg:#,0} kg of cargo", FontSize = 16, FontWeight = FontWeights.SemiBold });
            stack.Children.Add(new TextBlock
            {
                Text = s == null ? "What's in the hold is assigned when you start the flight." : "No manifest for this flight.",
                Style = (Style)FindResource("Dim"), Margin = new Thickness(0, 4, 0, 0)
            });
        }
        else stack.Children.Add(new TextBlock { Text = "No cargo on this flight.", Style = (Style)FindResource("Dim") });
        return Card("Cargo Manifest", null, stack);
    }

    private Border TextSection(string title, string text, bool mono, bool wrap)
    {
        var box = new TextBox
        {
            Text = text, IsReadOnly = true, BorderThickness = new Thickness(0),
            Background = (System.Windows.Media.Brush)FindResource("Body"), TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            FontFamily = mono ? new System.Windows.Media.FontFamily("Consolas") : FontFamily, FontSize = 12.5, Padding = new Thickness(10),
            HorizontalScrollBarVisibility = wrap ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        return Card(title, null, box);
    }

    // ---- status bar ----

    private void UpdateStatusBar()
    {
        var sim = SimManager.Current;
        bool simOn = sim?.Connected == true;
        SimDot.Fill = (System.Windows.Media.Brush)FindResource(simOn ? "Good" : "Bad");
        // sim cannot be null here, because simOn is only true when sim?.Connected is true.
        SimText.Text = simOn ? $"{sim!.DisplayName}  ·  {sim.Last?.AircraftTitle}" : SimHint();
        var fs = FlightSession.Active;
        UploadText.Text = fs == null ? ""
            : $"Flight #{fs.FlightId}: {fs.UploadStatus}" + (fs.Tracker.PendingCount > 0 ? $" ({fs.Tracker.PendingCount} waiting)" : "");
    }

    /// <summary>What to say about the simulator the app is listening for (or waiting for).</summary>
    private static string SimHint() => Settings.Current.SimMode switch
    {
        "fsuipc" => "Waiting for MSFS / P3D (is FSUIPC running?)",
        "xplane" => "Waiting for X-Plane",
        _ => "Waiting for a simulator (MSFS/P3D with FSUIPC, or X-Plane)",
    };

    // ---- Settings page ----

    private void SaveSimBrief_Click(object sender, RoutedEventArgs e)
    {
        Settings.Current.SimBriefId = SimBriefBox.Text.Trim();
        Settings.Current.Save();
        Log.Info("SimBrief ID saved locally");
        MessageBox.Show(this, "Saved.", "SelvoDor ACARS");
    }

    private void FindSimBriefId_Click(object sender, RoutedEventArgs e)
    {
        // If the browser fails to open, the instructions below still show.
        try { SimBrief.OpenInBrowser("https://dispatch.simbrief.com/account"); } catch { }
        MessageBox.Show(this,
            "On SimBrief, open Account Settings - your Pilot ID is the number shown there. Your SimBrief username works too.",
            "SimBrief Pilot ID");
    }

    /// <summary>Which simulator to listen for - takes effect on the next connect (or now).</summary>
    private void SimMode_Checked(object sender, RoutedEventArgs e)
    {
        // "auto" is used when neither specific option is checked.
        string m = SimFsuipc.IsChecked == true ? "fsuipc" : SimXplane.IsChecked == true ? "xplane" : "auto";
        // Checking a radio button raises Checked again, so an unchanged choice returns before
        // saving or resetting the connection.
        if (m == Settings.Current.SimMode) return;
        Settings.Current.SimMode = m;
        Settings.Current.Save();
        // Reset makes the manager look for the newly chosen simulator.
        SimManager.Current?.Reset();
        Log.Info("Simulator setting: " + m);
    }

    // ---- Audio page - the flight-deck cabin announcement. Everything is a local setting.

    /// <summary>Show the saved settings on the Audio tab.</summary>
    private void LoadAudioSettings()
    {
        // The flag makes the Checked and ValueChanged handlers ignore the changes made here.
        // Otherwise each assignment would save settings that are only partly loaded.
        _loadingAudio = true;
        var s = Settings.Current;
        (s.BoardingMode switch { "fast" => BoardFast, "instant" => BoardInstant, _ => BoardRealistic }).IsChecked = true;
        PaOn.IsChecked = s.AnnouncementsOn;
        AmbOn.IsChecked = s.AmbianceOn;
        PaVolume.Value = s.AnnouncementVolume;
        AmbVolume.Value = s.AmbianceVolume;
        PaVolumeText.Text = $"{s.AnnouncementVolume}%";
        AmbVolumeText.Text = $"{s.AmbianceVolume}%";
        GateOn.IsChecked = s.GateOn;
        GateVolume.Value = s.GateVolume;
        GateDistance.Value = s.GateDistance;
        GateVolumeText.Text = $"{s.GateVolume}%";
        GateDistanceText.Text = DistanceLabel(s.GateDistance);
        _loadingAudio = false;
    }

    private void BoardMode_Checked(object sender, RoutedEventArgs e)
    {
        if (_loadingAudio) return;
        // Takes effect at the NEXT boarding - a flight already boarding keeps its own timing.
        string m = BoardFast.IsChecked == true ? "fast" : BoardInstant.IsChecked == true ? "instant" : "realistic";
        // This also handles the radio button that is being unchecked, whose event lands here with
        // the same final value.
        if (m == Settings.Current.BoardingMode) return;
        Settings.Current.BoardingMode = m;
        Settings.Current.Save();
        Log.Info("Boarding setting: " + m + " (from the next flight)");
    }

    private void AudioSetting_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingAudio) return;
        Settings.Current.AnnouncementsOn = PaOn.IsChecked == true;
        Settings.Current.AmbianceOn = AmbOn.IsChecked == true;
        Settings.Current.GateOn = GateOn.IsChecked == true;
        Settings.Current.Save();
    }

    /// <summary>
    /// 20 or less shows "Near", 21 to 79 shows "Mid", and 80 or more shows "Far".
    /// </summary>
    private static string DistanceLabel(int d) => d <= 20 ? "Near" : d < 80 ? "Mid" : "Far";

    /// <summary>Play this flight's gate announcement now, as a sample - same code path and
    /// volume as the real thing on a flight. Needs an active flight.</summary>
    private void GateSample_Click(object sender, RoutedEventArgs e) =>
        GateSampleText.Text = CabinAudio.PlayGateSample()
            ? "This flight's gate announcement, as you'd hear it from the flight deck."
            : "Available on a flight, while you're still at the gate.";

    private void AudioVolume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Slider ValueChanged can fire while the window is still being built, before the text
        // blocks exist, so it returns until all four labels are there.
        if (_loadingAudio || PaVolumeText is null || AmbVolumeText is null || GateVolumeText is null || GateDistanceText is null) return;
        Settings.Current.AnnouncementVolume = (int)Math.Round(PaVolume.Value);
        Settings.Current.AmbianceVolume = (int)Math.Round(AmbVolume.Value);
        Settings.Current.GateVolume = (int)Math.Round(GateVolume.Value);
        Settings.Current.GateDistance = (int)Math.Round(GateDistance.Value);
        PaVolumeText.Text = $"{Settings.Current.AnnouncementVolume}%";
        AmbVolumeText.Text = $"{Settings.Current.AmbianceVolume}%";
        GateVolumeText.Text = $"{Settings.Current.GateVolume}%";
        GateDistanceText.Text = DistanceLabel(Settings.Current.GateDistance);
        // Debounce the config-file write - dragging a slider would otherwise write every tick.
        var at = _volumeSaveAt = DateTime.UtcNow;
        // Only the latest slider change saves: each change stamps _volumeSaveAt, and an older
        // delay sees a newer stamp and skips. A drag that stops for 800 ms writes the file once.
        // The save runs off the UI thread.
        _ = Task.Delay(800).ContinueWith(_ => { if (_volumeSaveAt == at) Settings.Current.Save(); });
    }

    private void SaveXpPort_Click(object sender, RoutedEventArgs e)
    {
        // Only ports from 1025 to 65535 are accepted. Bad input puts the saved port back in the
        // box.
        if (int.TryParse(XpPortBox.Text.Trim(), out int p) && p > 1024 && p < 65536)
        {
            Settings.Current.XPlanePort = p;
            Settings.Current.Save();
            SimManager.Current?.Reset();                // re-bind on the new port
        }
        else XpPortBox.Text = Settings.Current.XPlanePort.ToString();
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The log folder is created first, so Explorer always opens an existing folder.
            System.IO.Directory.CreateDirectory(Log.LogDir);
            // The path is quoted so that spaces in it stay one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Log.LogDir + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Warn("Open logs folder failed", ex); }
    }
}
