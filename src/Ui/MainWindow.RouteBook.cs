using System;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WelneRix.Core;
using WelneRix.Flight;
using Velopack;
using Microsoft.Web.WebView2.Core;

namespace WelneRix.Ui;

public partial class MainWindow : Window
{
    private async void RouteBook_Plan(object sender, RoutedEventArgs e)
    {
        if (_route == null) return;
        var route = _route;

        // The callsign actually planned when the scheduled one is already in use.
        string? callsignOverride = null;

        // Line routes: resolve a callsign collision before the planner page is shown.
        // If the scheduled callsign is in use, a suggested alternative is offered and
        // SimBrief opens with it already set. Charters and wet leases skip this check.
        if (!route.IsCharter && !route.IsWetLease)
        {
            // Pass the earlier override only when it was chosen for this same route, so the server
            // can recognise the pilot's own pending callsign.
            string? usedCallsign = _planCallsignRoute == route.Id ? _planCallsign : null;
            try
            {
                var chk = await Api.CallsignCheckAsync(route.Id, usedCallsign, true);
                if (_route != route) return;                    // user moved on while checking
                var suggested = chk?["suggested"]?.GetValue<string>();
                bool inUse = chk?["in_use"]?.GetValue<bool>() == true;
                // A suggestion that differs from the scheduled callsign also counts as a conflict,
                // even when in_use is false or missing.
                if (inUse || (suggested != null &&
                        !string.Equals(suggested, route.Callsign, StringComparison.OrdinalIgnoreCase)))
                {
                    if (string.Equals(suggested, usedCallsign, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(usedCallsign))
                    {
                        // Already chosen for this route: don't prompt a second time.
                        callsignOverride = usedCallsign;
                    }
                    else if ((callsignOverride = AskNewCallsign(suggested)) == null)
                    {
                        return;   // pilot aborted
                    }
                }
                // This also clears an old override when the route no longer conflicts, so a later
                // re-plan prompts again only on a new collision.
                _planCallsign = callsignOverride;
                _planCallsignRoute = route.Id;
                if (callsignOverride != null)
                    Log.Info($"Planning {route.Callsign} as {callsignOverride} (callsign in use)");
            }
            catch (ApiException ae) when (ae.Status is 404 or 405)
            {
                // Older server without /callsign-check -- plan with the scheduled callsign.
            }
            catch (Exception ex)
            {
                // Any other failure falls through and plans with the scheduled callsign, leaving
                // the remembered override as it was.
                Log.Warn("Callsign check before planning failed", ex);
            }
        }

        var baseCallsign = RadioCallsign(route.Airline);
        string? groundTip = baseCallsign != null ? $"Virtual airline callsign is {baseCallsign}" : null;

        var (pax, cargo) = ChosenLoad();
        _planUrl = SimBrief.DispatchUrl(route, AircraftBox.SelectedItem as AircraftInfo, _pilot?.Name, groundTip,
            pax, cargo, CargoUnits, callsignOverride);
        _planRoute = route;
        // The start is set one minute back, so planning at 10:05:00 UTC gives 10:04:00.
        _planSince = DateTime.UtcNow.AddMinutes(-1);

        PlannerTitle.Text = $"Flight planning  ·  {callsignOverride ?? route.Callsign}  ·  {route.Dep} → {route.Arr}";
        PlannerStatus.Text = string.IsNullOrWhiteSpace(Settings.Current.SimBriefId)
            ? "Add your SimBrief Pilot ID in Settings so ACARS can pick up the OFP by itself."
            : "Pick your aircraft profile in SimBrief and press Generate Flight - ACARS picks up the OFP by itself.";
        ShowView(PlannerView);

        // The embedded browser only exists while this view is shown - create it now.
        if (!await EnsurePlannerAsync())
        {
            // Runtime missing - fall back to the external browser.
            try { SimBrief.OpenInBrowser(_planUrl); } catch { }
            return;
        }
        Planner.CoreWebView2.Navigate(_planUrl);

        // A running timer is left alone, so re-planning does not restart its interval.
        if (!_planTimer.IsEnabled)
        {
            _planTimer.Tick -= PlanTimer_Tick;     // reattaching would tick faster each re-plan
            _planTimer.Tick += PlanTimer_Tick;
            _planTimer.Start();
        }
    }

    // Requests from the embedded flight bag: pilot details or the latest SimBrief OFP.
    private async void Efb_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string? type = null;
        // An unparsable message or a missing type leaves type null, so the message is ignored.
        try { type = JsonNode.Parse(e.WebMessageAsJson)?["type"]?.GetValue<string>(); }
        catch { }

        if (type == "pilot-info")
        {
            PostEfbPilotInfo();
            return;
        }
        if (type != "simbrief-ofp") return;

        string reply;
        try
        {
            string ofp = await SimBrief.FetchLatestJsonAsync(Settings.Current.SimBriefId, quiet: false);
            // The OFP text is spliced in unescaped, so it must itself be a complete JSON value for
            // the reply to stay valid JSON.
            reply = "{\"type\":\"simbrief-ofp\",\"ok\":true,\"data\":" + ofp + "}";
        }
        catch (Exception ex)
        {
            reply = JsonSerializer.Serialize(new { type = "simbrief-ofp", ok = false, error = ex.Message });
        }

        // If the flight bag's WebView2 is not initialised, the reply is dropped silently.
        try { Efb.CoreWebView2?.PostWebMessageAsJson(reply); }
        catch (Exception ex) { Log.Warn("EFB reply failed", ex); }
    }
}
