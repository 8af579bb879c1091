using WelneRix.Core;
using Xunit;

namespace WelneRix.Tests;

/// <summary>The program's Api against the server stand-in.</summary>
[Collection("app")]
public class ApiTests(ServerFixture fx)
{
    [Fact]
    public async Task SignInMeAndSignOut()
    {
        // A wrong PIN surfaces as an ApiException that carries the server's 401 status and its
        // message text.
        var bad = await Assert.ThrowsAsync<ApiException>(() => Api.LoginAsync("SMU0001", "0000"));
        Assert.Equal((401, "Wrong username or PIN."), (bad.Status, bad.Message));

        var pilot = await fx.SignInAsync();
        Assert.True(Api.SignedIn);
        Assert.Equal(("SMU0001", "Alex Pilot"), (pilot.Username, pilot.Name));
        Assert.Equal(pilot.CurrentAirport, (await Api.MeAsync()).CurrentAirport);

        // Logging out clears the token, so the next MeAsync is refused with 401 instead of
        // answering with stale data.
        await Api.LogoutAsync();
        Assert.Null(Api.Token);
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(Api.MeAsync)).Status);
    }

    [Fact]
    public async Task UnreachableServerIsOffline()
    {
        var url = Environment.GetEnvironmentVariable("WELNERIX_API_URL");
        // Points Api at a loopback address on port 1, where the connection fails, so calls take
        // the offline path rather than getting an HTTP error status.
        Environment.SetEnvironmentVariable("WELNERIX_API_URL", "http://127.0.0.1:1/api/v2/");
        try
        {
            Assert.True((await Assert.ThrowsAsync<ApiException>(Api.ConfigAsync)).IsOffline);
            Assert.False(await Api.SendReportAsync("logs", "log lines"));   // not delivered, so the pilot is told to try again
        }
        finally { Environment.SetEnvironmentVariable("WELNERIX_API_URL", url); }
    }

    [Fact]
    public async Task RoutesFromAnAirportByAirline()
    {
        await fx.SignInAsync();
        // A null filter returns all of SDR's departures from LPPT, together with the pilot's
        // current airport and the airline codes on offer.
        var (routes, here, airlines) = await Api.RoutesAsync("LPPT", "SDR", null);
        Assert.Equal(new[] { "SDR101", "SDR201" }, routes.Select(r => r.FlightNumber));
        Assert.All(routes, r => Assert.Equal(("LPPT", "SDR"), (r.Dep, r.Airline)));
        Assert.Equal((await Api.MeAsync()).CurrentAirport, here);
        Assert.Equal(new[] { "AZD", "SDR" }, airlines);
        Assert.Equal("A320", routes[0].Types);
        // The filter also matches the destination's city name: "porto" narrows the list to the
        // single route to LPPR.
        Assert.Equal("LPPR", Assert.Single((await Api.RoutesAsync("LPPT", "SDR", "porto")).Routes).Arr);
    }

    [Fact]
    public async Task NetworkRouteAircraftAndBooking()
    {
        await fx.SignInAsync();
        var net = await Api.NetworkAsync("SDR");
        // Airports in the airline's network are listed even with no departures, as LFPG shows with
        // 0.
        Assert.Equal(2, net.Single(a => a.Icao == "LPPT").Departures);
        Assert.Equal(0, net.Single(a => a.Icao == "LFPG").Departures);

        var fleet = await Api.RouteAircraftAsync(1);
        Assert.All(fleet, a => Assert.Equal(a.CurrentAirport == "LPPT", a.AtDeparture));
        // The range [^10..] takes the last ten characters of Display: two spaces and "(MEL x1)".
        Assert.Equal("  (MEL x1)", fleet.Single(a => a.Registration == "CS-SDB").Display[^10..]);

        var route = (await Api.RoutesAsync("LPPT", "SDR", "SDR101")).Routes[0];
        var booked = await Api.BookingAsync(route, 1);
        // BookingAsync returns a nullable result whose Booking carries the seat count. The
        // codeshare flight numbers come alongside it.
        Assert.Equal(180, booked!.Value.Booking!.Seats);
        Assert.Equal(new[] { "AZD4101" }, booked.Value.Codeshares);
    }

    [Fact]
    public async Task ChartersAndWetLease()
    {
        await fx.SignInAsync();
        var azd = Assert.Single(await Api.ChartersAsync());
        Assert.Equal(("AZD", 3), (azd.IcaoCode, azd.Airports.Count));
        var ac = await Api.CharterAircraftAsync("AZD", "LPPT");
        Assert.All(ac, a => Assert.Equal(a.CurrentAirport == "LPPT", a.AtDeparture));

        // Wet-lease offers are looked up by the pilot's airline codes. SDR gets one lessee route,
        // and AZD gets none.
        var lessee = Assert.Single(await Api.WetLeaseAsync(["SDR"]));
        var w = Assert.Single(lessee.Routes);
        Assert.Equal(("MRA220", "LPPT", "LPFR"), (w.FlightNumber, w.Dep, w.Arr));
        var wac = await Api.WetLeaseAircraftAsync(["SDR"], w.Id);
        // The aircraft's callsign keeps the wet-lease flight number but uses the operating
        // airline's code: MRA220 flown by CS-SDA becomes SDR220.
        Assert.Equal("SDR220", wac.Single(a => a.Registration == "CS-SDA").Callsign);
        Assert.Empty(await Api.WetLeaseAsync(["AZD"]));
    }

    [Fact]
    public async Task LookupCallsignTeleportAndDoNotDisturb()
    {
        await fx.SignInAsync();
        Assert.Equal("LPPR", (await Api.AirportLookupAsync("porto"))!.Icao);
        // An unknown airport gives null rather than an exception, unlike TeleportAsync below,
        // which fails with 404.
        Assert.Null(await Api.AirportLookupAsync("ZZZZ"));

        var chk = await Api.CallsignCheckAsync(1, null, true);
        // The check comes back as a keyed node, so each field is read by name and cast.
        Assert.Equal((false, "SDR101"), ((bool)chk!["in_use"]!, (string?)chk["suggested"]));

        Assert.Equal("LPPR", await Api.TeleportAsync("LPPR"));
        Assert.Equal("LPPR", (await Api.MeAsync()).CurrentAirport);
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => Api.TeleportAsync("ZZZZ"))).Status);
        // Teleports back to LPPT, because later tests expect the pilot's departure airport to be
        // LPPT.
        await Api.TeleportAsync("LPPT");

        // With an argument, DoNotDisturbAsync sets the flag and returns the new state. Without
        // one, it only reads the flag, which is still true here.
        Assert.True(await Api.DoNotDisturbAsync(true));
        Assert.True(await Api.DoNotDisturbAsync());
        Assert.False(await Api.DoNotDisturbAsync(false));
    }

    [Fact]
    public async Task SimBriefOfpIsTheLatestBookedPlan()
    {
        // A SimBrief error comes back as an InvalidOperationException whose message is prefixed
        // with "SimBrief: ".
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => SimBrief.FetchLatestAsync("999", quiet: true));
        Assert.Equal("SimBrief: Error: Unknown UserID", e.Message);
        e = await Assert.ThrowsAsync<InvalidOperationException>(() => SimBrief.FetchLatestAsync("654321", quiet: true));
        Assert.StartsWith("SimBrief: Error: No flight plan", e.Message);   // SMU0002 has planned nothing

        await fx.SignInAsync();
        // Two passenger flights and one freighter (B77F). For the freighter the booking result has
        // no Booking, so the plan's Pax must be 0.
        foreach (var (fn, reg, arr, type, pax) in new[] { ("SDR101", "CS-SDA", "LPPR", "A320", true), ("AZD310", "CS-AZA", "LEMD", "B738", true), ("AZD310", "CS-AZF", "LEMD", "B77F", false) })
        {
            var since = DateTime.UtcNow.AddMinutes(-1);   // as the planner's automatic pick-up takes it
            // fn[..3] takes the airline code from the flight number, so "AZD310" gives "AZD".
            var route = (await Api.RoutesAsync("LPPT", fn[..3], fn)).Routes.Single();
            var ac = (await Api.RouteAircraftAsync(route.Id)).First(a => a.Registration == reg);
            var booked = await Api.BookingAsync(route, ac.Id);
            var ofp = await SimBrief.FetchLatestAsync("alexpilot", quiet: true);
            Assert.Equal(("LPPT", arr, type, reg, fn, fn), (ofp.Origin, ofp.Destination, ofp.AircraftIcao, ofp.Registration, ofp.FlightNumber, ofp.Callsign));
            Assert.True(ofp.GeneratedAt >= since);
            Assert.Equal(pax, booked?.Booking is not null);
            Assert.Equal(booked?.Booking?.Pax ?? 0, ofp.Pax);
            Assert.True(Booking.OfpMatches(ofp.Pax, booked?.Booking));
            Assert.Equal(("LPFR", "03", "NAKO1N", 33000), (ofp.Alternate, ofp.DepRunway, ofp.Sid, ofp.CruiseAltFt));
        }
    }

    [Fact]
    public async Task LogsAndCrashReportsAreSent()
    {
        await fx.SignInAsync();
        Assert.True(await Api.SendReportAsync("logs", "log lines"));
        // The crash is recorded as an unsent report first, and SendUnsentAsync then delivers it
        // and empties the list.
        Crash.Handle(new InvalidOperationException("test crash"), "ApiTests", false);
        Assert.NotEmpty(Crash.Unsent());
        await Crash.SendUnsentAsync();
        Assert.Empty(Crash.Unsent());
        lock (ServerState.Gate)
        {
            Assert.Contains(ServerState.Reports, r => (string?)r["kind"] == "logs" && (string?)r["text"] == "log lines");
            Assert.Contains(ServerState.Reports, r => (string?)r["kind"] == "crash" && ((string?)r["text"])!.Contains("test crash"));
        }
    }
}
