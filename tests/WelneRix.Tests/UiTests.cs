/*
 * Checks what the windows derive from server JSON without WPF: FlightReport.FromSummary builds a
 * report from a flight summary, PaxRow.From formats passenger rows, and AirlineThemes maps airline
 * codes to themes. The report test signs in through the shared ServerFixture, starts a flight,
 * files a PIREP, and reads the summary back, so it depends on server state. The other tests use
 * literal JSON or in-memory tables.
 */
using System.Text.Json.Nodes;
using WelneRix.Core;
using WelneRix.Ui;
using Xunit;

namespace WelneRix.Tests;

/// <summary>What the windows compute without WPF: the flight report, the passenger rows, the airline themes.</summary>
[Collection("app")]
public class FlightReportTests(ServerFixture fx)
{
    [Fact]
    public async Task PreviousFlightReportFromTheServersSummary()
    {
        await fx.SignInAsync("SMU0002", "4321");
        var route = (await Api.RoutesAsync("LPPT", "AZD", "AZD310")).Routes[0];
        int id = (int)(await Api.StartFlightAsync(route, 6, "xplane", "Test A319", null))["flight_id"]!;
        await Api.FilePirepAsync(id, new Dictionary<string, object?>
        {
            ["block_off"] = "2026-05-01T08:00:00Z", ["takeoff"] = "2026-05-01T08:10:00", ["landing"] = "2026-05-01T09:05:00Z",
            ["block_on"] = "2026-05-01T09:12:00Z", ["landing_rate_fpm"] = -150, ["bounces"] = 1, ["fuel_used_kg"] = 3100,
            ["arrival_icao"] = "LPPT", ["flags"] = new[] { "sim rate up to x4", "" },
            ["events"] = new[] { new { t = "2026-05-01T08:30:00Z", text = "Paused 2.5 min in total" }, new { t = "2026-05-01T08:31:00Z", text = "" } },
        });

        // Block time, 72 minutes, spans block_off to block_on; air time, 55 minutes, spans takeoff
        // to landing.
        var r = FlightReport.FromSummary(await Api.FlightSummaryAsync(id));
        Assert.Equal((id, "AZD", "AZD310", "LPPT", "LEMD"), (r.FlightId, r.Airline, r.Title, r.Dep, r.Arr));
        // Times without a 'Z' are UTC too; block and air time come from the observed times.
        Assert.Equal(new DateTime(2026, 5, 1, 8, 10, 0, DateTimeKind.Utc), r.Takeoff);
        Assert.Equal(DateTimeKind.Utc, r.Takeoff!.Value.Kind);
        Assert.Equal((72.0, 55.0, -150.0, 1), (r.BlockMinutes, r.AirMinutes, r.LandingRateFpm, r.Bounces));
        // The empty flag and the event with empty text are both dropped, and the pause seconds,
        // 150, come from the "Paused 2.5 min" event text.
        Assert.Equal(["sim rate up to x4"], r.Flags);
        Assert.Single(r.Events);
        Assert.Equal(150, r.PausedSeconds);
        Assert.Equal(["SMU0002 (Morgan Flyer) · PF"], r.Crew);
        Assert.Equal(189, r.Seats);
    }

    [Fact]
    public void SummaryFieldsAreReadLeniently()
    {
        // A summary with no "flight" object throws instead of returning an empty report.
        Assert.Throws<InvalidOperationException>(() => FlightReport.FromSummary(JsonNode.Parse("""{"payout":"none"}""")));
        var r = FlightReport.FromSummary(JsonNode.Parse("""
            {"flight":{"id":"7","callsign":"SDR9","bounces":3.9,"block_minutes":"61.5","block_on":"2026-05-01T10:00:00+02:00","takeoff":"soon","crew":["SMU0002"]}}
            """));
        // Numeric strings are parsed and bounces 3.9 is truncated to 3, while a +02:00 block_on
        // becomes 08:00 UTC.
        Assert.Equal((7, "SDR9", 3, 61.5), (r.FlightId, r.Title, r.Bounces, r.BlockMinutes));
        Assert.Equal(new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc), r.BlockOn);
        // An unparseable takeoff and a missing pause value both come back as null, not as an
        // error.
        Assert.Null(r.Takeoff);
        Assert.Null(r.PausedSeconds);
        Assert.Equal(["SMU0002"], r.Crew);
    }

    [Fact]
    public void PassengerRows()
    {
        var p = PaxRow.From(JsonNode.Parse("""
            {"n":3,"name":"Ana Silva","tier":"gold","seat":"2A","class_label":"Business","from":"LPPT","to":"LPPR",
             "trip":"onward","connection":{"airline":"AZD","flight_number":"AZD7","from":"LPPR","to":"LEMD"},
             "ssr":[{"code":"WCHR"},{"code":""}],"services":["fast track"],"lounge":"included",
             "fare":"100.5","ff_premium":20,"bags":0,"insurance":-3,"total":120.5}
            """)!);
        // SSR codes are appended to the name in brackets, skipping the empty code, and the tier is
        // capitalised.
        Assert.Equal((3, "Ana Silva  [WCHR]", "Gold"), (p.N, p.Name, p.Tier));
        Assert.Equal("LPPT → LPPR   (then AZD AZD7 LPPR-LEMD)", p.Trip);
        // The fare shows the total with two decimals; Extras and Insurance are expected as "-"
        // here, including the negative insurance.
        Assert.Equal(("EUR 120.50", "-", "-"), (p.Fare, p.Extras, p.Insurance));
        Assert.Equal("fast track, lounge included", p.Services);
        // An "onward" trip reads "then" before the connection; with no trip field it reads "from".
        Assert.Equal("LPPT → LPPR   (from AZD AZD7 LPPR-LEMD)", PaxRow.From(JsonNode.Parse("""
            {"from":"LPPT","to":"LPPR","connection":{"airline":"AZD","flight_number":"AZD7","from":"LPPR","to":"LEMD"}}
            """)!).Trip);
    }
}

public class AirlineThemeTests
{
    [Fact]
    public void CodesFindTheirAirlineAndTemplatesOpenUnderTheServersCodes()
    {
        // Code lookup ignores case, and a null code falls back to the default theme.
        Assert.Equal("KOCHO", AirlineThemes.For("nlx").Key);
        Assert.Same(AirlineThemes.SelvoDor, AirlineThemes.For(null!));
        Assert.Equal(("DRAGONPACIFIC", "DGB", "DRAGON PACIFIC"), (AirlineThemes.For("DPF").Key, AirlineThemes.For("DPF").LogoCode, AirlineThemes.For("DGB").RadioName));

        var t = AirlineThemes.Templates["soar"];
        var soar = AirlineThemes.Open(t, "Soar Air", ["SRX", "SRC"], null);
        Assert.Same(soar, AirlineThemes.For("SRC"));
        Assert.Equal(("SOAR", "SOAR AIR", t.Accent), (soar.LogoCode, soar.RadioName, soar.Accent));
        // Opening the template again (a refreshed list) replaces the earlier theme.
        var again = AirlineThemes.Open(t, "Soar", ["SRY"], "SOARBIRD");
        Assert.Same(AirlineThemes.SelvoDor, AirlineThemes.For("SRX"));
        Assert.Equal("SOARBIRD", AirlineThemes.For("SRY").RadioName);
        // The theme is removed from the shared Extra list under its lock, so later lookups see
        // only the built-in themes.
        lock (AirlineThemes.Extra) AirlineThemes.Extra.Remove(again);
    }
}
