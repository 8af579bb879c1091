/*
 * Exercises the app-wide core services against the real app-data folder: settings round-trip,
 * legacy migration and clamping, the daily log and crash reports with secrets redacted, the
 * booking text and OFP check, push-to-talk capture and naming, and the SimBrief dispatch URL.
 * Tests that touch Settings.Current put the earlier settings back afterwards. The shared "app"
 * collection keeps xUnit from running these tests alongside other tests that change the same
 * global state.
 */
using WelneRix.Core;
using Xunit;

namespace WelneRix.Tests;

/// <summary>Core: settings, log, crash reports, booking, push-to-talk, the SimBrief link.</summary>
[Collection("app")]
public class CoreTests
{
    /// <summary>
    /// Points at the live settings file, so writing it here replaces the user's settings until the
    /// finally block saves the kept copy back.
    /// </summary>
    private static string SettingsFile => Path.Combine(Log.AppDataDir, "settings.json");

    [Fact]
    public void SettingsLoadSaveMigrateAndClamp()
    {
        // Keeps the settings in use before the test; the finally block writes them back and
        // reloads them, whatever the asserts did.
        var saved = Settings.Current;
        try
        {
            // A file that names nothing gives every default.
            File.WriteAllText(SettingsFile, "{}");
            Settings.Load();
            Assert.Equal("realistic", Settings.Current.BoardingMode);
            Assert.Equal(49000, Settings.Current.XPlanePort);
            Assert.True(Settings.Current.CallVolume > 0 && Settings.Current.CrewVolume > 0 && Settings.Current.AtcVolume > 0);

            Settings.Current.SimBriefId = "123456";
            Settings.Current.LiveTraffic = "human";
            Settings.Current.Save();
            Settings.Load();
            Assert.Equal("123456", Settings.Current.SimBriefId);
            Assert.Equal("human", Settings.Current.LiveTraffic);

            // An old file: only the legacy flag, and volumes out of range.
            File.WriteAllText(SettingsFile, "{\"InstantBoarding\":true,\"AnnouncementVolume\":250,\"GateDistance\":-5}");
            Settings.Load();
            // Only the legacy flag is present, so a true InstantBoarding maps to the instant
            // boarding mode; 250 is clamped down to 100 and -5 up to 0.
            Assert.Equal("instant", Settings.Current.BoardingMode);
            Assert.Equal(100, Settings.Current.AnnouncementVolume);
            Assert.Equal(0, Settings.Current.GateDistance);

            // Unparsable JSON must not throw from Load; it falls back to the same defaults checked
            // at the start.
            File.WriteAllText(SettingsFile, "{ not json");
            Settings.Load();
            Assert.Equal("realistic", Settings.Current.BoardingMode);
        }
        finally { saved.Save(); Settings.Load(); }
    }

    [Fact]
    public void LogWritesTodaysFileAndRedacts()
    {
        // One line carries three secrets in different shapes: a JSON pin field, a bearer header
        // and a key=value user id. Each value must be gone from the file while the plain word
        // "login" survives.
        Log.Warn("login {\"username\":\"x\",\"pin\":\"123456\"} Authorization: Bearer abcDEF123456789 userid=998877");
        Log.Flush();
        var today = Path.Combine(Log.LogDir, $"acars-{DateTime.Now:yyyy-MM-dd}.log");
        var text = File.ReadAllText(today);
        Assert.Contains("login", text);
        Assert.DoesNotContain("123456", text);
        Assert.DoesNotContain("abcDEF", text);
        Assert.DoesNotContain("998877", text);
        // Because the yyyy-MM-dd stamp sorts by date, sorting the names descending puts today's
        // file first.
        Assert.Equal(today, Directory.GetFiles(Log.LogDir, "acars-*.log").OrderByDescending(f => f).First());
    }

    [Fact]
    public void CrashReportIsKeptUntilDiscarded()
    {
        // Starts from an empty unsent list so that Assert.Single counts only this report.
        Crash.DiscardUnsent();
        Crash.Handle(new InvalidOperationException("boom Bearer secretTOKEN1"), "test", false);
        var unsent = Crash.Unsent();
        Assert.Single(unsent);
        var report = File.ReadAllText(unsent[0]);
        Assert.Contains("boom", report);
        Assert.DoesNotContain("secretTOKEN1", report);
        Crash.DiscardUnsent();
        Assert.Empty(Crash.Unsent());
    }

    [Fact]
    public void BookingTextAndOfpMatch()
    {
        var b = System.Text.Json.JsonSerializer.Deserialize<Booking>(
            "{\"pax\":162,\"seats\":180,\"load\":0.9,\"label\":\"Busy\",\"reasons\":[\"Friday peak\"]}", Api.Json)!;
        // 162 of 180 is 0.9, shown as 90%, followed by the label.
        Assert.Equal("162 of 180 seats booked (90%)  ·  Busy", b.Text);
        // The OFP matches only when its passenger count equals the booking's. An OFP count of null
        // fails, while a null booking accepts any count.
        Assert.True(Booking.OfpMatches(162, b));
        Assert.False(Booking.OfpMatches(150, b));
        Assert.False(Booking.OfpMatches(null, b));
        Assert.True(Booking.OfpMatches(150, null));
    }

    [Fact]
    public void PushToTalkCaptureAndNames()
    {
        var ptt = new PttCapture(new[] { "K:04" });
        Assert.Null(ptt.Feed(new[] { "K:04" }));
        Assert.Null(ptt.Feed(new[] { "K:11" }));
        Assert.Null(ptt.Feed(new[] { "K:11", "K:54" }));
        Assert.Equal("Ctrl + T", ptt.Preview);
        Assert.Null(ptt.Feed(new[] { "K:54" }));
        // Releasing every input returns the combination that was held, joined by "+". K:04, given
        // to the constructor and fed first, is not part of it.
        Assert.Equal("K:11+K:54", ptt.Feed(Array.Empty<string>()));

        ptt = new PttCapture(null);
        ptt.Feed(new[] { "J:0:2" });
        ptt.Feed(new[] { "J:0:2", "K:A3", "K:20" });
        // Only K:A3 and the joystick button come back from this press, in that order; K:20 is not
        // kept.
        Assert.Equal("K:A3+J:0:2", ptt.Feed(Array.Empty<string>()));

        Assert.Equal("Joystick 2 button 5", PttInput.Describe("J:1:4"));
        Assert.Equal("Not set", PttInput.Describe(""));
        Assert.Equal("Mouse button 4", PttInput.Describe("K:05"));
        Assert.Equal(2, PttInput.Parse("K:11+K:54+K:20").Count);

        // The X-Plane plugin's held commands count as held inputs.
        Assert.True(PttInput.UsesXPlane("", "X:call"));
        PttInput.SetXPlaneHeld("call", true);
        Assert.True(PttInput.AnyHeld("X:call", ""));
        PttInput.SetXPlaneHeld("call", false);
        Assert.False(PttInput.AnyHeld("X:call", ""));
    }

    [Fact]
    public void SimBriefDispatchLink()
    {
        var route = new RouteInfo { Airline = "AZD", FlightNumber = "AZD59", Callsign = "AZD59D", Dep = "RJCC", Arr = "RJOO" };
        string url = SimBrief.DispatchUrl(route, new AircraftInfo { TypeCode = "A388", Registration = "JA883A" }, "Alex K.",
            "Virtual airline callsign is AZURE DRAGON", 482, 3400, "kg", null);
        Assert.Contains("pax=482", url);
        // The cargo of 3400 kg, passed with the unit "kg", appears as 3.4, so the URL carries it
        // in thousands of kilograms.
        Assert.Contains("cargo=3.4", url);
        Assert.Contains("orig=RJCC", url);
        Assert.Contains("dest=RJOO", url);
        // With only the route and a callsign argument, the callsign replaces the route's AZD59D,
        // and the flight number goes out as its digits, 59.
        string grp = SimBrief.DispatchUrl(route, null, null, null, null, null, "kg", "AZD60D");
        Assert.Contains("callsign=AZD60D", grp);
        Assert.Contains("fltnum=59", grp);
    }
}
