/*
 * Runs the program's live clients against the ServerFixture relays, with XPlaneStandIn as the
 * simulator. The tests cover live traffic between two clients, a refused token, the off setting,
 * calls that ring, are answered, declined or go unanswered, parked aircraft placed on scenery
 * stands, and the ATC client's handling of relay messages. Each test starts its own scripted
 * simulator through Sim on fresh ports and waits with Until. DisposeAsync stops SimManager and the
 * simulator after every test, and settings changed here are set back in finally blocks.
 */
using System.Net;
using System.Net.Sockets;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Live;
using WelneRix.Sim;
using XPlaneStub;
using Xunit;

namespace WelneRix.Tests;

/// <summary>Live traffic, calls, parked traffic and the ATC link: the program's own clients against
/// the relays and the parked list of the server stand-in, with the X-Plane stand-in as the simulator.</summary>
[Collection("app")]
public class LiveTests(ServerFixture fx) : IAsyncLifetime
{
    /// <summary>
    /// Set by Sim and disposed after each test.
    /// </summary>
    XPlaneStandIn? _xp;

    /// <summary>
    /// Every test starts signed in as the fixture's default pilot, SMU0001.
    /// </summary>
    public async Task InitializeAsync() => await fx.SignInAsync();

    public Task DisposeAsync()
    {
        SimManager.Current?.Stop();
        _xp?.Dispose();
        return Task.CompletedTask;
    }

    static int FreePort()
    {
        using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)u.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Polls every 50 ms and fails the test with the given description once secs have passed.
    /// </summary>
    static void Until(Func<bool> ok, string what, double secs = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(secs);
        while (!ok()) { Assert.True(DateTime.UtcNow < end, "timed out: " + what); Thread.Sleep(50); }
    }

    /// <summary>The X-Plane stand-in playing a script, and SimManager connected to it.</summary>
    void Sim(string script)
    {
        // The script goes to a temp file because XPlaneStandIn.Start takes a path.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, script);
        var s = Settings.Current;
        s.SimMode = "xplane"; s.XPlanePort = FreePort(); s.XPlaneListenPort = FreePort();
        _xp = XPlaneStandIn.Start(path, s.XPlanePort, 1, FreePort());
        var sim = SimManager.Start();
        Until(() => sim.Connected && sim.Last != null, "the simulator");
    }

    /// <summary>
    /// Two keyframes 600 s apart: level at 3000 ft and 200 kt on heading 90, moving from -9.14 to
    /// -8.60 longitude, so the aircraft is airborne and heading east throughout.
    /// </summary>
    const string Flying = "0 lat=38.78 lon=-9.14 alt_ft=3000 agl_ft=2600 gs_kt=200 hdg=90 on_ground=0 title=A320\n" +
                          "600 lat=38.78 lon=-8.60 alt_ft=3000 agl_ft=2600 gs_kt=200 hdg=90\n";

    [Fact]
    public void Live_traffic_two_pilots_see_each_other_and_bye_removes()
    {
        // Both clients are made before the simulator connects, so their first hello has the identity.
        var a = LiveClient.Start(); a.Identity = () => ("SDR1", "A320", "SDR", "CS-SDA");
        var b = LiveClient.Start(); b.Identity = () => ("SDR2", "B738", "AZD", "CS-AZB");
        try
        {
            Sim(Flying);
            Until(() => a.Store.Count == 1 && b.Store.Count == 1, "each sees the other");
            // Each snapshot entry pairs the other aircraft's sample with a pose for the given
            // time. Here the pose must lie east of the sample and close to this client's own
            // position, since both clients read the same simulator.
            var (s, p) = a.Store.Snapshot(DateTime.UtcNow).Single();
            Assert.Equal(("SDR2", "B738", "AZD", "CS-AZB", false), (s.Callsign, s.Type, s.Airline, s.Reg, s.OnGround));
            Assert.Equal(200, s.GsKt, 0);
            Assert.Equal(3000, s.AltFt, 0);
            Assert.True(p.Lon > s.Lon && Math.Abs(p.Lon - SimManager.Current!.Last!.Lon) < 0.02, "flown on from the sample");
            Assert.StartsWith("Connected", a.Status);

            b.Stop();
            Until(() => a.Store.Count == 0, "gone after bye", 5);   // well before the store's own 12 s drop
        }
        finally { a.Stop(); b.Stop(); }
    }

    [Fact]
    public void Live_traffic_refuses_a_bad_token_with_the_relays_message()
    {
        var token = Api.Token;
        var c = LiveClient.Start();
        try
        {
            // The bad token is set before the simulator connects, so the client's first attempt
            // uses it; the real token is put back in finally.
            Api.Token = "not-a-token";
            Sim(Flying);
            // The refusal's words go to the log; the status line moves on to the retry countdown.
            Until(() => Directory.Exists(Log.LogDir) && Directory.GetFiles(Log.LogDir, "acars-*.log").Any(f => File.ReadAllText(f).Contains(
                "Live traffic refused: Live traffic needs a signed-in pilot")), "the refusal");
            Assert.False(c.Connected);
        }
        finally { c.Stop(); Api.Token = token; }
    }

    [Fact]
    public void Live_traffic_off_stays_off()
    {
        Settings.Current.LiveTraffic = "off";
        var c = LiveClient.Start();
        try
        {
            Sim(Flying);
            // The client gets 2.5 s with a flying simulator and must still report Off and not
            // connected.
            Thread.Sleep(2500);
            Assert.Equal(("Off", false), (c.Status, c.Connected));
        }
        finally { c.Stop(); Settings.Current.LiveTraffic = "all"; }
    }

    /// <summary>
    /// Starts a call client and waits until the relay has it registered under that callsign.
    /// </summary>
    static CallClient Caller(string cs)
    {
        var c = CallClient.Start();
        c.Callsign = () => cs;
        Until(() => c.Connected && c.Me == cs, "calls connected as " + cs);
        return c;
    }

    [Fact]
    public void Call_rings_is_answered_talks_and_hangs_up()
    {
        var (a, b) = (Caller("SDR11"), Caller("SDR12"));
        try
        {
            int rang = 0;
            b.Incoming += () => rang++;
            // Dialling in lower case still reaches SDR12.
            a.Dial("sdr12").Wait();
            Until(() => a.State == CallState.RingingOut && b.State == CallState.RingingIn, "ringing");
            // The callee sees the caller's callsign, the signed-in pilot SMU0001 as PeerSub, and
            // exactly one ring.
            Assert.Equal(("SDR11", "SMU0001", 1), (b.Peer, b.PeerSub, rang));

            b.Answer().Wait();
            Until(() => a.State == CallState.Up && b.State == CallState.Up, "both up");
            // UiTalk(true) starts talking on a, and b must see PeerTalking.
            a.UiTalk(true);
            Until(() => b.PeerTalking, "the far end talking");
            Assert.True(a.Talking);

            a.Hangup().Wait();
            Until(() => b.State == CallState.Idle, "hung up");
            // Both sides get a notice, and the callee also keeps the caller as LastPeer.
            Assert.Equal(("Call ended.", "SDR11 hung up.", "SDR11"), (a.Notice, b.Notice, b.LastPeer));

            // Cancelled while still dialing: the relay's call_out is hung up, so the far end stops ringing.
            var dial = a.Dial("SDR12");
            a.Hangup().Wait();
            dial.Wait();
            // rang reaching 2 shows that the cancelled dial did ring b before the hangup stopped
            // it.
            Until(() => rang == 2 && b.State == CallState.Idle, "the cancelled call stops ringing");
            Assert.Equal((CallState.Idle, "Call cancelled."), (a.State, a.Notice));
        }
        finally { a.Stop(); b.Stop(); }
    }

    [Fact]
    public void Call_declined_ends_with_the_reason()
    {
        var (a, b) = (Caller("SDR21"), Caller("SDR22"));
        try
        {
            // b declines every incoming call as soon as it rings; the discard drops the returned
            // task.
            b.Incoming += () => _ = b.Deny();
            a.Dial("SDR22").Wait();
            Until(() => a.Notice == "SDR22 declined the call." && b.State == CallState.Idle, "declined");
            Assert.Equal(CallState.Idle, a.State);
            Assert.StartsWith("Declined. SDR21", b.Notice);

            a.Dial("SDR22").Wait();   // the relay keeps the decline for 10 minutes
            Until(() => a.Notice.Contains("declined your last call"), "blocked");
        }
        finally { a.Stop(); b.Stop(); }
    }

    [Fact]
    public void Call_to_nobody_ends_with_the_relays_reason()
    {
        var a = Caller("SDR31");
        try
        {
            a.Dial("NOBODY").Wait();
            // Any notice means the relay has answered. The state must return to Idle, with the
            // relay's reason as the notice.
            Until(() => a.Notice.Length > 0, "the relay's answer");
            Assert.Equal((CallState.Idle, "NOBODY isn't online for calls right now."), (a.State, a.Notice));
        }
        finally { a.Stop(); }
    }

    [Fact]
    public void Parked_traffic_puts_the_servers_parked_aircraft_on_stands_pilots_first()
    {
        // The scenery: four gates at LPPT, 101 where the stand-in's pilot-parked CS-SDC stands (data.json).
        var xp = Directory.CreateTempSubdirectory("xplane").FullName;
        var nav = Directory.CreateDirectory(Path.Combine(xp, "Global Scenery", "Global Airports", "Earth nav data")).FullName;
        // Gates 101 to 104 sit 0.0006 degrees of latitude apart starting at 38.7702, all at
        // -9.1291 and facing 180, so gate 101 is at 38.7702.
        File.WriteAllText(Path.Combine(nav, "apt.dat"), "I\n1100 Version\n\n1 374 0 0 LPPT Lisbon\n" +
            string.Concat(Enumerable.Range(0, 4).Select(i => $"1300 {38.7702 + i * 0.0006:0.0000} -9.1291 180 gate heavy|jets {101 + i}\n")) + "99\n");
        Settings.Current.XPlanePath = xp;
        var parked = ParkedTraffic.Start();
        try
        {
            // A single on-ground sample at LPPT, next to the scenery's gates.
            Sim("0 lat=38.7813 lon=-9.1359 alt_ft=374 agl_ft=0 on_ground=1 title=A320\n");
            Until(() => parked.Count >= 3, "parked aircraft placed");
            var all = parked.Snapshot(DateTime.UtcNow, null);
            var pilot = all.Single(x => x.Sample.Reg == "CS-SDC");
            // The pilot-parked aircraft is not AI and takes gate 101's exact position and heading.
            Assert.Equal((false, 38.7702, -9.1291, 180.0), (pilot.Sample.Ai, pilot.Pose.Lat, pilot.Pose.Lon, pilot.Pose.Hdg));
            // One stand in four stays free: the pilot's and two idle AI aircraft on the other gates.
            Assert.Equal(3, all.Count);
            // Three distinct latitudes mean that no two aircraft share a gate.
            Assert.Equal(3, all.Select(x => x.Pose.Lat).Distinct().Count());
            Assert.All(all, x => Assert.True(x.Sample.Parked && x.Sample.OnGround && x.Sample.Sim == "parked"));
        }
        finally { parked.Stop(); Settings.Current.XPlanePath = ""; }
    }

    [Fact]
    public void Atc_relay_messages_update_the_client_and_atc_stays_switched_off()
    {
        // A session holding only a route is enough here. ForTest takes functions for the session
        // and the sim data, and Rx is then fed raw relay messages one at a time.
        var s = new FlightSession { Route = new RouteInfo { Airline = "SDR", Dep = "LPPT", Arr = "LPPR", Callsign = "SDR101" } };
        var a = AtcClient.ForTest(() => s, () => new SimData { Com1Mhz = 118.1 });
        string? selcal = null;
        a.SelcalCall += from => selcal = from;

        a.Rx("""{"t":"atc_status","up":1}""");
        a.Rx("""{"t":"atc_freqs","list":[{"name":"Lisboa Tower","freq":"118.100","role":"TWR","real":1,"active":true}],"tune":"118.100","tune_name":"Lisboa Tower","phase":"TaxiOut"}""");
        a.Rx("""{"t":"atc_rx","from":"Lisboa Tower","text":"SDR101, line up runway 21","selcal":"ABCD","to":"SDR 101"}""");
        // The second suggestion has an empty label and is dropped, leaving one.
        a.Rx("""{"t":"atc_suggest","items":[{"label":"Line up","say":"lining up runway 21"},{"label":"","say":"dropped"}]}""");
        Assert.True(a.ServerUp);
        Assert.Equal(("Lisboa Tower", "118.100", true, "TaxiOut"), (a.TuneName, a.TuneFreq, a.Freqs.Single().Real, a.Phase));
        Assert.Equal(("Lisboa Tower", "SDR101, line up runway 21", "atc"), (a.Lines.Single().From, a.Lines.Single().Text, a.Lines.Single().Kind));
        // The selcal field makes SelcalCall fire with the sender's name.
        Assert.Equal("Lisboa Tower", selcal);
        Assert.Equal(("Line up", "lining up runway 21"), a.Suggest.Single());

        a.Rx("""{"t":"atc_tune","freq":"121.750","name":"Lisboa Ground"}""");
        // An atc_tune message becomes a notice to set COM1, giving the frequency and the station
        // name.
        Assert.StartsWith("Set COM1 to 121.750 (Lisboa Ground)", a.Notice);

        a.SetOn(true);
        // Switching on is refused: neither the session nor the client turns on, and the notice
        // explains why.
        Assert.False(s.AtcOn || a.On);
        Assert.Equal("SelvoDor ATC is switched off until a future update.", a.Notice);
    }
}
