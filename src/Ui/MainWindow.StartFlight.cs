/*
 * Starts a flight when the pilot clicks Start, after checking in turn for a loaded route and plan,
 * no active session, a connected simulator, an aircraft on the ground and a position near the
 * departure. Each check returns early, and the airborne and position checks let the pilot go on
 * anyway. Once started, the window is themed for the new session and switches to the flight view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using WelneRix.Audio;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Sim;

namespace WelneRix.Ui;

public partial class MainWindow : Window
{
    private async void StartFlight_Click(object s, RoutedEventArgs e)
    {
        // Returns silently because there is nothing to fly without both a route and a flight plan.
        if (_route is null || _ofp is null) return;
        if (FlightSession.Active is not null)
        {
            MessageBox.Show(this, "You already have a flight in progress.", "SelvoDor ACARS");
            return;
        }
        // Comparing with true treats a null Current the same as a disconnected one, which is why
        // the next lines can read Current directly.
        if (SimManager.Current?.Connected != true)
        {
            MessageBox.Show(this, "No simulator found. Start MSFS/P3D with FSUIPC, or X-Plane, and load your aircraft at the gate.",
                "SelvoDor ACARS", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Last can be null, and then both the airborne and the distance checks are skipped.
        var data = SimManager.Current.Last;
        if (data is not null && !data.OnGround &&
            MessageBox.Show(this, "Your aircraft is in the air. Flights should start at the gate - start anyway? (It will be flagged.)",
                "SelvoDor ACARS", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // A pilot who left the sim on after the last flight would otherwise start
        // their next one from where they last parked.
        if (_ofp.OriginLat is { } oLat && _ofp.OriginLon is { } oLon &&
            data is not null && FlightTracker.DistNm(data.Lat, data.Lon, oLat, oLon) > 5 &&
            MessageBox.Show(this, $"You don't seem to be at {_route.Dep} in the sim. Start anyway?",
                "SelvoDor ACARS", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Disabled before the await so further clicks do nothing while StartAsync is still
        // running.
        StartButton.IsEnabled = false;
        try
        {
            // Flies under the callsign the plan was made with when the scheduled one was in use.
            await FlightSession.StartAsync(_route, AircraftBox.SelectedItem as AircraftInfo, _ofp,
                _planCallsignRoute == _route.Id ? _planCallsign : null);
            ThemeForFlight(FlightSession.Active);
            ShowView(FlightView);
        }
        catch (ApiException ex) when (ex.Status == 426)
        {
            // Status 426 means the server wants a newer client, so this runs an update check and
            // shows its returned text.
            MessageBox.Show(this, ex.Message, "Update needed");
            var (_, verb) = await Updater.CheckAsync(true);
            UpdateText.Text = verb;
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Couldn't start the flight", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { CheckPlan(); }
    }
}
