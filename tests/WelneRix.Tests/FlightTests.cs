/*
 * Two groups of flight tests. FlightTrackerTests builds scripted SimData sequences with the Ac
 * helper and replays them into a FlightTracker, checking the phase order, landing figures,
 * auto-file rule, PIREP JSON and cheat flags. FlightSessionTests drives whole sessions end to end:
 * XPlaneStandIn plays sample-flight.txt over UDP, SimManager reads it, the ServerFixture signs
 * pilots in, and each test starts, resumes, cancels or joins a flight through FlightSession. Run
 * closes any open flight and stops the simulator link afterwards, because FlightSession.Active and
 * Settings.Current are shared across the collection.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Sim;
using Xunit;

namespace WelneRix.Tests;

/// <summary>The tracker's rules, fed with SimData the way SimManager feeds it.</summary>
public class FlightTrackerTests
{
    /// <summary>A scripted aircraft: each Step adds one sample a second, moving it along its heading.</summary>
    class Ac
    {
        /// <summary>
        /// Starts parked with the brake set at 83 ft. Step measures height above ground from this
        /// same 83 ft.
        /// </summary>
        public SimData D = new() { T = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc), Lat = 51.47, Lon = -0.45, AltFt = 83,
            OnGround = true, ParkingBrake = true, FuelKg = 9000, AircraftTitle = "Test A320" };
        public readonly List<SimData> Out = [];
        /// <summary>
        /// Each simulated second moves latitude by GsKt/3600/60 degrees times SimRate, because a
        /// degree of latitude is 60 nm; at 280 kt that is about 0.0013 degrees a second. Airborne,
        /// altitude rises by VsFpm/60 ft a second, so 2000 fpm for 600 s climbs about 20000 ft.
        /// </summary>
        public Ac Step(int secs)
        {
            for (int i = 0; i < secs; i++)
            {
                D.T = D.T.AddSeconds(1);
                D.Lat += D.GsKt / 3600 / 60 * D.SimRate;
                if (!D.OnGround) { D.AltFt += D.VsFpm / 60 * D.SimRate; D.AglFt = D.AltFt - 83; }
                // Running engines burn 0.2 kg a second on the ground and 1 kg in the air, so fuel
                // falls steadily unless a step adds some.
                if (D.EnginesRunning > 0) D.FuelKg -= D.OnGround ? 0.2 : 1;
                // A clone is stored because D keeps changing. TouchdownVsFpm is then cleared, so
                // only the touchdown sample carries it.
                Out.Add(D.Clone());
                D.TouchdownVsFpm = null;
            }
            return this;
        }
        public Ac Set(Action<SimData> a) { a(D); return this; }
        /// <summary>Taxied out, took off and climbed to about 20000 ft.</summary>
        public Ac Airborne() => Set(d => { d.ParkingBrake = false; d.Beacon = true; d.EnginesRunning = 2; d.GsKt = 12; }).Step(60)
            .Set(d => { d.GsKt = d.IasKt = 150; }).Step(20)
            .Set(d => { d.OnGround = false; d.VsFpm = 2000; d.GsKt = 280; }).Step(600);
    }

    /// <summary>
    /// Replays the recorded samples into a new tracker for EGLL, with the destination at destLat
    /// and -0.45 longitude.
    /// </summary>
    static FlightTracker Feed(Ac a, double? destLat = null)
    {
        var tr = new FlightTracker(null, "EGLL", destLat, -0.45);
        foreach (var d in a.Out) tr.Feed(d);
        return tr;
    }

    [Fact]
    public void PhasesLandingAndPirep()
    {
        var a = new Ac().Step(10).Airborne()
            .Set(d => d.VsFpm = 0).Step(120)
            .Set(d => { d.VsFpm = -1500; d.GsKt = 250; }).Step(700)
            .Set(d => { d.VsFpm = -700; d.GsKt = 140; });
        // Two brief climbs on the approach, 15 s apart, are no go-around.
        while (a.D.AglFt > 2500) a.Step(1);
        a.Set(d => d.VsFpm = 600).Step(3).Set(d => d.VsFpm = -700).Step(12).Set(d => d.VsFpm = 600).Step(1).Set(d => d.VsFpm = -700);
        // Down to the runway, touchdown at -150 fpm and 1.3 G, one short bounce, taxi in, park and shut down.
        while (a.D.AltFt > 90) a.Step(1);
        // The touchdown sample carries -150 fpm and 1.3 G. The next sample is airborne at 88 ft
        // for one second and then settles again, which is the single bounce counted below.
        a.Set(d => { d.OnGround = true; d.AltFt = 83; d.AglFt = 0; d.VsFpm = 0; d.TouchdownVsFpm = -150; d.GForce = 1.3; }).Step(1)
            .Set(d => { d.GForce = 1; d.OnGround = false; d.AltFt = 88; }).Step(1).Set(d => { d.OnGround = true; d.AltFt = 83; d.AglFt = 0; }).Step(2)
            .Set(d => d.GsKt = d.IasKt = 20).Step(60).Set(d => { d.GsKt = 0; d.ParkingBrake = true; }).Step(10)
            .Set(d => { d.EnginesRunning = 0; d.Beacon = false; }).Step(10);
        var phases = new List<Phase>();
        // The destination is 0.01 degrees north of where the aircraft parks, about 0.6 nm.
        // PhaseChanged is subscribed before feeding, so every change is recorded.
        var tr = new FlightTracker(null, "EGLL", a.D.Lat + 0.01, -0.45);
        tr.PhaseChanged += phases.Add;
        foreach (var d in a.Out) tr.Feed(d);

        Assert.Equal([Phase.TaxiOut, Phase.TakeoffRoll, Phase.Climb, Phase.Cruise, Phase.Descent, Phase.Approach,
            Phase.Landed, Phase.TaxiIn, Phase.OnBlock], phases);
        Assert.Equal(-150, tr.S.LandingRateFpm);
        Assert.Equal(1.3, tr.S.LandingG!.Value, 2);
        Assert.Equal(1, tr.S.Bounces);
        Assert.True(tr.AutoFileReady);
        // The park position must equal the last sample's latitude to six decimals.
        Assert.Equal(a.D.Lat, tr.S.ParkLat!.Value, 6);
        var pirep = JsonSerializer.Serialize(tr.BuildPirep("xplane"), Api.Json);
        Assert.Contains("\"parked\":{\"lat\":", pirep);
        Assert.Contains("\"arrival_icao\":\"EGLL\"", pirep);
        // On a PC with a Buddhist-calendar culture the times still go out as ISO UTC.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new("th-TH");
        try
        {
            Assert.Matches("\"block_off\":\"2026-05-01T08:\\d\\d:\\d\\dZ\"", JsonSerializer.Serialize(tr.BuildPirep("xplane"), Api.Json));
            // PositionPoint.ForServer formats its timestamp the same way, checked against Ac's
            // start time with no seconds added.
            Assert.Equal("2026-05-01T08:00:00Z", new PositionPoint { T = new Ac().D.T }.ForServer()["t"]);
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }

        // Parked far from the destination: no auto-file and no parked spot.
        var away = Feed(a, 10);
        // ReadyToFile holds after a full flight either way; only AutoFileReady and the parked spot
        // depend on ending near the destination.
        Assert.True(away.ReadyToFile && !away.AutoFileReady);
        Assert.DoesNotContain("\"parked\":{", JsonSerializer.Serialize(away.BuildPirep("xplane"), Api.Json));
    }

    [Fact]
    public void Flags()
    {
        // Thirty seconds level at about 20000 ft, then a minute with the cheat on.
        static List<string> Fly(Action<SimData>? cheat)
        {
            // Each scenario climbs to about 20000 ft and holds level for 30 s. The change is then
            // applied to D once, so it carries into all 60 following samples.
            var a = new Ac().Airborne().Set(d => d.VsFpm = 0).Step(30);
            if (cheat != null) a.Set(cheat);
            return Feed(a.Step(60)).FlagsSnapshot();
        }
        Assert.Empty(Fly(null));
        Assert.Contains("slew mode used", Fly(d => d.Slew = true));
        // Adding 2 degrees of latitude moves the aircraft about 120 nm between two one-second
        // samples.
        Assert.Contains(Fly(d => d.Lat += 2), f => f.StartsWith("position jumped"));
        Assert.Contains(Fly(d => d.FuelKg += 2000), f => f.StartsWith("fuel added in flight"));
        // At SimRate 4, Step also moves the aircraft four times as far each second, and the flag
        // text names the rate as x4.
        Assert.Contains(Fly(d => d.SimRate = 4), f => f.StartsWith("sim rate up to x4"));
    }
}

/// <summary>Flights through FlightSession: the X-Plane stand-in is the simulator, the server stand-in the server.</summary>
[Collection("app")]
public class FlightSessionTests(ServerFixture fx)
{
    /// <summary>
    /// Polls every 100 ms and returns false once the deadline passes instead of throwing, so
    /// callers put their own message in the assert.
    /// </summary>
    static bool WaitFor(Func<bool> ok, double secs)
    {
        var until = DateTime.UtcNow.AddSeconds(secs);
        while (!ok()) { if (DateTime.UtcNow > until) return false; Thread.Sleep(100); }
        return true;
    }

    /// <summary>
    /// Binding port 0 on loopback lets the system pick a free port. The client is disposed after
    /// the port is read, which leaves the port for the caller to bind.
    /// </summary>
    static int FreePort()
    {
        using var u = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        return ((System.Net.IPEndPoint)u.Client.LocalEndPoint!).Port;
    }

    /// <summary>Runs a job with the stand-in X-Plane playing the sample flight (parked at an LPPT gate first),
    /// SimManager reading it, SMU0001 signed in, and SDR101 LPPT-LPPR with CS-SDA and its SimBrief OFP.</summary>
    async Task Run(Func<XPlaneStub.XPlaneStandIn, RouteInfo, AircraftInfo, Ofp, Task> job)
    {
        var set = Settings.Current;
        // All three ports are chosen fresh on every run and written into the shared settings
        // before SimManager.Start.
        set.SimMode = "xplane"; set.XPlanePort = FreePort(); set.XPlaneListenPort = FreePort();
        var xp = XPlaneStub.XPlaneStandIn.Start(Path.Combine(AppContext.BaseDirectory, "sample-flight.txt"), set.XPlanePort,
            bridgePort: FreePort());                       // the plugin bridge isn't used here
        var sim = SimManager.Start();
        try
        {
            // Waits up to 10 s for the link and a first sample before signing in, so a simulator
            // that never connects fails here with its own message.
            Assert.True(WaitFor(() => sim.Connected && sim.Last != null, 10), "no simulator");
            await fx.SignInAsync();
            var route = (await Api.RoutesAsync("LPPT", "SDR", "SDR101")).Routes[0];
            var ac = (await Api.RouteAircraftAsync(route.Id)).First(a => a.Registration == "CS-SDA");
            await Api.BookingAsync(route, ac.Id);             // SimBrief's OFP is the booked plan
            var ofp = await SimBrief.FetchLatestAsync("123456");
            xp.Seek(0);                                    // parked at the gate for the first 10 s
            await job(xp, route, ac, ofp);
        }
        finally
        {
            // A flight left open would block the next one.
            await fx.SignInAsync();
            // Signing in again as the default pilot lets a test that switched pilots still cancel
            // the captain's flight.
            if (FlightSession.Active is { } left) await left.CancelAsync();
            sim.Stop(); xp.Dispose();
        }
    }

    static async Task<JsonNode> Summary(int id) => (await Api.FlightSummaryAsync(id))!["flight"]!;

    [Fact]
    public Task FlyAFlight() => Run(async (xp, route, ac, ofp) =>
    {
        var s = await FlightSession.StartAsync(route, ac, ofp);
        var phases = new List<Phase>();
        s.Tracker.PhaseChanged += phases.Add;
        // Waits up to 200 s for the tracker to become ready to auto-file. The phases are collected
        // from subscription onward, which happens while the aircraft is still parked.
        Assert.True(WaitFor(() => s.Tracker.AutoFileReady, 200), "not ready to file in " + s.Tracker.S.Phase);
        // Unlike the scripted tracker test, the sample flight goes straight from Descent to Landed
        // with no Approach phase.
        Assert.Equal([Phase.TaxiOut, Phase.TakeoffRoll, Phase.Climb, Phase.Cruise, Phase.Descent, Phase.Landed, Phase.TaxiIn,
            Phase.OnBlock], phases);
        Assert.True(s.SentPoints > 0, "nothing uploaded during the flight");
        await s.FileAsync();
        Assert.Null(FlightSession.Active);

        var f = await Summary(s.FlightId);
        Assert.Equal("completed", (string?)f["status"]);
        // Every point reached the server once: seqs run 1..NextSeq-1.
        Assert.Equal(s.Tracker.S.NextSeq - 1, (int)f["positions"]!);
        Assert.Equal(-150, (double)f["landing_rate_fpm"]!, 0);
        Assert.True((double)f["landing_g"]! >= 1.2 && (int)f["bounces"]! == 1);
        Assert.True((double)f["block_minutes"]! > 1.5 && (double)f["flight_minutes"]! > 1);
        Assert.InRange((double)f["fuel_used_kg"]!, 390, 430);
        Assert.Equal("LPPR", (string?)f["arrival_icao"]);
        Assert.Equal(41.244, (double)f["parked"]!["lat"]!, 3);
        // FlightReport.FromSession is built from the same session after filing and must keep its
        // airports and landing figures.
        var rep = WelneRix.Ui.FlightReport.FromSession(s);
        Assert.Equal((s.Route.Dep, s.Route.Arr), (rep.Dep, rep.Arr));
        Assert.True(rep.BlockMinutes > 0 && rep.LandingRateFpm < 0);
    });

    [Fact]
    public Task ResumeKeepsIdStateAndUnsentPoints() => Run(async (xp, route, ac, ofp) =>
    {
        var s = await FlightSession.StartAsync(route, ac, ofp);
        // At least one point must be queued before saving; otherwise the resume would have nothing
        // unsent to carry over.
        Assert.True(WaitFor(() => s.Tracker.PendingCount > 0, 5));
        s.SaveNow();
        var back = FlightSession.LoadSaved()!;
        Assert.Equal(s.FlightId, back.FlightId);
        var unsent = back.Unsent!.Select(p => p.Seq).ToList();
        Assert.NotEmpty(unsent);
        // The flight stays open on the server, as the later FlushAsync for the resumed session
        // succeeds.
        s.Discard();                                   // the app closes without filing
        back.Resume();
        Assert.Same(back, FlightSession.Active);
        // The resumed tracker's queue starts with the saved unsent points, in the same order.
        Assert.Equal(unsent, back.Tracker.PendingSnapshot(100).Select(p => p.Seq).Take(unsent.Count));
        Assert.Contains(back.Tracker.EventsSnapshot(), e => e.Text.Contains("resumed"));
        // New points go on from the saved numbering.
        Assert.True(WaitFor(() => back.Tracker.PendingCount > unsent.Count, 5));
        // The first point added after resuming is numbered one past the highest saved seq; for
        // example, saved 1..4 gives 5.
        Assert.Equal(unsent.Max() + 1, back.Tracker.PendingSnapshot(100)[unsent.Count].Seq);
        Assert.True(await back.FlushAsync());
        Assert.Equal(back.Tracker.S.NextSeq - 1, (int)(await Summary(back.FlightId))["positions"]!);
    });

    [Fact]
    public Task CancelAStartedFlight() => Run(async (xp, route, ac, ofp) =>
    {
        var s = await FlightSession.StartAsync(route, ac, ofp);
        Assert.True(WaitFor(() => s.Tracker.PendingCount > 0, 5));
        await s.CancelAsync();
        Assert.Null(FlightSession.Active);
        // Cancelling also removes the saved session, so there is nothing left to resume.
        Assert.Null(FlightSession.LoadSaved());
        Assert.Equal("cancelled", (string?)(await Summary(s.FlightId))["status"]);
        // Positions for a cancelled flight are refused.
        Assert.False(await s.FlushAsync());
        Assert.Contains("no longer active", s.UploadStatus);
    });

    [Fact]
    public async Task StandAssignedOnTheApproach()
    {
        var dir = Directory.CreateTempSubdirectory("xp").FullName;
        var nav = Directory.CreateDirectory(Path.Combine(dir, "Global Scenery", "Global Airports", "Earth nav data")).FullName;
        // A minimal apt.dat with two LPPR gates, 3 and 4, about 0.0005 degrees apart. Its folder
        // goes into XPlanePath so that stand assignment reads this scenery, and it is cleared in
        // finally.
        File.WriteAllLines(Path.Combine(nav, "apt.dat"), ["I", "1100 Version", "", "1 228 0 0 LPPR Porto",
            "1300 41.2440 -8.6720 90 gate jets Gate 3", "1300 41.2445 -8.6725 90 gate heavy|jets Gate 4", "99"]);
        Settings.Current.XPlanePath = dir;
        try
        {
            await Run(async (xp, route, ac, ofp) =>
            {
                var s = await FlightSession.StartAsync(route, ac, ofp);
                xp.Seek(76);                               // top of descent, 12000 ft
                Assert.True(WaitFor(() => s.Stand != null, 30), "no stand in " + s.Tracker.S.Phase);
                // The assigned stand must be one of the two gates, and the server must record the
                // same value.
                Assert.Contains(s.Stand, new[] { "3", "4" });
                Assert.Equal(s.Stand, (string?)(await Summary(s.FlightId))["stand"]);
            });
        }
        finally { Settings.Current.XPlanePath = ""; }
    }

    [Fact]
    public Task JoinACrewFlight() => Run(async (xp, route, ac, ofp) =>
    {
        var cap = await FlightSession.StartAsync(route, ac, ofp);
        // The captain invites SMU0002 as PM with the OFP. The invitee then signs in and accepts,
        // and Join builds the crew session from that answer.
        var inv = await Api.CrewInviteAsync(cap.FlightId, "SMU0002", "PM", ofp);
        await fx.SignInAsync("SMU0002", "4321");
        var crew = FlightSession.Join(await Api.CrewAnswerAsync((int)inv["invite_id"]!, true));
        Assert.Same(crew, FlightSession.Active);
        Assert.True(crew.IsCrew && crew.HasCrew);
        Assert.Equal((cap.FlightId, "SMU0001", "PM", "LPPR"), (crew.FlightId, crew.Captain, crew.MyRole, crew.Route.Arr));
        Assert.Equal(ofp.DestLat, crew.Ofp!.DestLat);
        // The crew member cancels while signed in as SMU0002; the captain then signs back in to
        // cancel the flight itself.
        await crew.CancelAsync();                         // the crew member leaves
        await fx.SignInAsync();
        await cap.CancelAsync();
    });
}
