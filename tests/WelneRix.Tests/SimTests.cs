/*
 * Exercises the simulator layer against local test doubles: X-Plane is played by an XPlaneStandIn
 * on free loopback UDP ports, while the FSUIPC and MSFS parts run with no simulator present. Every
 * X-Plane test configures the shared Settings.Current first, then starts the XPlaneStandIn, then
 * SimManager, and polls until data arrives. The finally blocks stop the program's workers before
 * disposing the XPlaneStandIn. The "app" collection keeps these tests from running alongside
 * others that touch the same singletons.
 */
using System.Net;
using System.Net.Sockets;
using WelneRix.Core;
using WelneRix.Live;
using WelneRix.Sim;
using XPlaneStub;
using Xunit;

namespace WelneRix.Tests;

/// <summary>The simulator layer against the stand-ins: X-Plane on 127.0.0.1, SimConnect without a sim.</summary>
[Collection("app")]
public class SimTests
{
    static readonly string Script = Path.Combine(AppContext.BaseDirectory, "sample-flight.txt");

    /// <summary>
    /// Binding port 0 lets the OS choose an unused port; disposing the client on return releases
    /// it, so the code under test can bind it.
    /// </summary>
    static int FreePort()
    {
        using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)u.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Polls every 100 ms until the condition holds and returns false once the deadline passes; a
    /// condition already true returns at once, without sleeping.
    /// </summary>
    static bool WaitFor(Func<bool> ok, double secs = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(secs);
        while (!ok()) { if (DateTime.UtcNow > until) return false; Thread.Sleep(100); }
        return true;
    }

    /// <summary>The X-Plane stand-in on free ports (its plugin bridge on the plugin's own port
    /// only when asked), and the program's SimManager reading it.</summary>
    static (XPlaneStandIn Xp, SimManager Sim) Fly(string mode = "xplane", bool bridge = false)
    {
        var s = Settings.Current;
        s.SimMode = mode; s.XPlanePort = FreePort(); s.XPlaneListenPort = FreePort();
        // Without the bridge, the plugin bridge still gets a free port, so the fixed BridgePort
        // stays unused.
        var xp = XPlaneStandIn.Start(Script, s.XPlanePort, bridgePort: bridge ? XPlaneStandIn.BridgePort : FreePort());
        var sim = SimManager.Start();
        // Fly asserts the connection itself, so callers receive a SimManager that already has a
        // first sample.
        Assert.True(WaitFor(() => sim.Connected && sim.Last != null), "no connection to the X-Plane stand-in");
        return (xp, sim);
    }

    [Fact]
    public void SimManager_reads_XPlane_loses_it_and_connects_again()
    {
        var (xp, sim) = Fly("auto");                        // FSUIPC isn't running here: auto goes on to X-Plane
        int changes = 0;
        // Subscribing after Fly leaves the first connect uncounted, so the expected count is one
        // for the loss and two after reconnecting.
        sim.ConnectionChanged += (_, _) => changes++;
        try
        {
            var got = new List<SimData>();
            // The handler takes a lock because the test thread reads the list while events are
            // still being added.
            sim.Data += d => { lock (got) got.Add(d); };
            Assert.True(WaitFor(() => { lock (got) return got.Count >= 2; }));
            var d = sim.Last!;
            Assert.Equal("xplane", sim.SimKey);
            Assert.Equal(38.77, d.Lat, 3);
            Assert.Equal(374, d.AltFt, 0);
            Assert.True(d.OnGround && d.ParkingBrake && d.EnginesRunning == 0);
            Assert.Equal("A320", d.AircraftTitle);
            Assert.Equal(121.75, d.Com1Mhz, 3);
            Assert.True(sim.SetCom1(118.105));
            // SetCom1 returning true doesn't show the value took effect; the test waits up to 3 s
            // for it to appear in Last.
            Assert.True(WaitFor(() => Math.Abs(sim.Last!.Com1Mhz - 118.105) < 0.001, 3));

            xp.Dispose();
            Assert.True(WaitFor(() => !sim.Connected && changes >= 1, 8), "the lost sim wasn't noticed");
            // Restarting on the port that Settings already holds lets the same SimManager find the
            // sim again without new settings.
            xp = XPlaneStandIn.Start(Script, Settings.Current.XPlanePort, bridgePort: FreePort());
            sim.Reset();
            Assert.True(WaitFor(() => sim.Connected && changes >= 2), "no reconnection");
        }
        finally { sim.Stop(); xp.Dispose(); }
    }

    [Fact]
    public void Fsuipc_mode_leaves_XPlane_alone()
    {
        var s = Settings.Current;
        // Fly can't be reused here, because it asserts a connection and FSUIPC mode must not make
        // one.
        s.SimMode = "fsuipc"; s.XPlanePort = FreePort(); s.XPlaneListenPort = FreePort();
        using var xp = XPlaneStandIn.Start(Script, s.XPlanePort, bridgePort: FreePort());
        var sim = SimManager.Start();
        try { Assert.False(WaitFor(() => sim.Connected, 1)); Assert.Equal(0, xp.Time); }   // the first try comes at once
        finally { sim.Stop(); }
    }

    [Fact]
    public void Fsuipc_helpers_and_no_FSUIPC_here()
    {
        // Where a result exists, the expected values are negative and equal to the first
        // argument's magnitude times sixty (2.3 gives -138, -3 gives -180); equal arguments, or a
        // zero first argument, give null.
        Assert.Equal(-138, FsuipcConnector.TouchdownFromNormal(2.3f, 0f));
        Assert.Null(FsuipcConnector.TouchdownFromNormal(2.3f, 2.3f));
        Assert.Null(FsuipcConnector.TouchdownFromNormal(0f, 1.5f));
        Assert.Equal(-180, FsuipcConnector.TouchdownFromNormal(-3f, 0f));
        Assert.Equal(37000, FsuipcConnector.AltimeterFeet(37000, 37010, out var conv));
        Assert.False(conv);
        // 11280 metres is about 37008 feet, close to the second argument, so the converted value
        // is expected and conv is set; the other two cases return the first argument unchanged.
        Assert.Equal(37008, FsuipcConnector.AltimeterFeet(11280, 37005, out conv), 0);
        Assert.True(conv);
        Assert.Equal(30000, FsuipcConnector.AltimeterFeet(30000, 30020, out conv));
        Assert.False(conv);
        // Only off Windows does the test assert that connecting fails.
        if (!OperatingSystem.IsWindows()) Assert.False(new FsuipcConnector().TryConnect());
    }

    [Fact]
    public void XPlaneTraffic_sends_the_store_and_reads_the_plugin_status()
    {
        var (xp, sim) = Fly(bridge: true);
        // The traffic mode is set before LiveClient starts.
        Settings.Current.LiveTraffic = "all";
        var live = LiveClient.Start();
        var traffic = XPlaneTraffic.Start();
        try
        {
            Assert.True(WaitFor(() =>
            {
                var now = DateTime.UtcNow;
                // Applying inside the poll re-stamps both samples with the current time on every
                // try, until the status reports both aircraft drawn.
                live.Store.Apply([
                    new TrafficSample { Id = 1, Callsign = "SDR12", Type = "A320", Lat = 38.78, Lon = -9.13, At = now },
                    new TrafficSample { Id = 2, Callsign = "AZD7", Type = "B738", Lat = 38.79, Lon = -9.12, At = now }], [], now);
                return traffic.Status.StartsWith("X-Plane: drawing 2 aircraft");
            }), "status: " + traffic.Status);
        }
        finally { traffic.Stop(); live.Stop(); sim.Stop(); xp.Dispose(); }
    }

    [Fact]
    public void Pushback_in_XPlane_runs_through_the_plugin()
    {
        var (xp, sim) = Fly(bridge: true);
        try
        {
            // The status is "pushing" as soon as Start returns, and then reaches "done" through
            // the plugin bridge.
            Pushback.Current.Start(30, "straight", 4, 20);
            Assert.Equal("pushing", Pushback.Current.Status);
            Assert.True(WaitFor(() => Pushback.Current.Status == "done"), "status: " + Pushback.Current.Status);
        }
        finally { Pushback.Current.Reset(); sim.Stop(); xp.Dispose(); }
    }

    [Fact]
    public void Msfs_parts_take_the_no_simulator_path()
    {
        // With no simulator, the readers return empty lists, the link stays disconnected, and
        // nothing is drawn after half a second.
        Assert.Empty(MsfsStands.Read("LPPT"));
        Assert.Empty(MsfsStandMap.Read("LPPT"));
        var link = MsfsLink.Start();
        var traffic = MsfsTraffic.Start();
        Thread.Sleep(500);
        Assert.False(link.Connected);
        Assert.Equal(0, traffic.Drawn);
        link.Stop(); traffic.Stop();
    }

    [Fact]
    public void XPlane_scenery_gives_stands_and_approaches()
    {
        var dir = Directory.CreateTempSubdirectory("xp").FullName;
        var nav = Path.Combine(dir, "Global Scenery", "Global Airports", "Earth nav data");
        Directory.CreateDirectory(nav);
        // Only the LPPT rows count: "Gate " and "Stand " prefixes are dropped while "GA 1" stays
        // as written, and a 1301 row gives the preceding stand its size code, so Stand 14 gets
        // 'C'.
        File.WriteAllLines(Path.Combine(nav, "apt.dat"), [
            "I", "1100 Version", "",
            "1 374 0 0 LPPT Lisbon",
            "1300 38.7700 -9.1290 210 gate jets|turboprops Gate 12",
            "1300 38.7702 -9.1293 210 gate jets Stand 14",
            "1301 C airline",
            "1300 38.7710 -9.1300 210 tie_down props GA 1",
            "1301 B general_aviation",
            "1 228 0 0 LPPR Porto", "1300 41.2440 -8.6720 90 gate jets Gate 3", "99"]);
        var cifp = Path.Combine(dir, "Custom Data", "CIFP");
        Directory.CreateDirectory(cifp);
        // Runway 03 has both I03 and R03 yet is expected as ILS, so the ILS entry wins; R21 alone
        // gives RNAV.
        File.WriteAllLines(Path.Combine(cifp, "LPPT.dat"), ["APPCH:010,I,I03,", "APPCH:010,R,R03,", "APPCH:010,R,R21,"]);
        // The scenery path is set before Fly and cleared in finally, so other tests don't read
        // this temporary tree.
        Settings.Current.XPlanePath = dir;
        var (xp, sim) = Fly();
        try
        {
            var stands = XPlaneStands.Read("LPPT");
            Assert.Equal(["12", "14", "GA 1"], stands.Select(s => s.Name));
            Assert.Equal('C', stands[1].SizeCode);
            // For an A320, the tie-down stand GA 1 is left out of the candidates.
            Assert.Equal(["12", "14"], StandFinder.Candidates("LPPT", "A320", false, 7).Order());
            // Want only queues the airport; the result shows up later through Get, hence the poll.
            SimApproaches.Want("LPPT");
            Assert.True(WaitFor(() => SimApproaches.Get("LPPT") != null, 5));
            Assert.Equal("ILS", SimApproaches.Get("LPPT")!["03"]);
            Assert.Equal("RNAV", SimApproaches.Get("LPPT")!["21"]);
        }
        finally { sim.Stop(); xp.Dispose(); Settings.Current.XPlanePath = ""; }
    }
}
