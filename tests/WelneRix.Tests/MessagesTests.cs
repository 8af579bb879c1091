/*
 * Checks pilot messaging against the ServerFixture. Messages sent to a flight are offered once as
 * telex and stay in the local inbox across a restart. Direct messages to another pilot arrive
 * unread and can be marked read, and a message to an unknown pilot fails with a 404. Tests switch
 * the signed-in pilot with SignInAsync and then switch back, while Inbox.Open chooses which
 * pilot's stored inbox is in use.
 */
using System.Net;
using System.Net.Sockets;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Sim;
using XPlaneStub;
using Xunit;

namespace WelneRix.Tests;

/// <summary>Messages: the inbox, a flight's telex, and writing to another pilot, against the server stand-in.</summary>
[Collection("app")]
public class MessagesTests
{
    readonly ServerFixture _fx;
    public MessagesTests(ServerFixture fx) => _fx = fx;

    static int FreePort()
    {
        using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)u.Client.LocalEndPoint!).Port;
    }

    [Fact]
    public async Task AFlightsMessagesAreOfferedOnceAndKept()
    {
        var st = Settings.Current;
        st.SimMode = "xplane"; st.XPlanePort = FreePort(); st.XPlaneListenPort = FreePort();
        using var xp = XPlaneStandIn.Start(Path.Combine(AppContext.BaseDirectory, "sample-flight.txt"), st.XPlanePort, bridgePort: FreePort());
        var sim = SimManager.Start();
        FlightSession? s = null;
        try
        {
            // Polls for up to 10 s for the simulator link, without failing on timeout.
            for (var until = DateTime.UtcNow.AddSeconds(10); !sim.Connected && DateTime.UtcNow < until;) await Task.Delay(100);
            await _fx.SignInAsync();
            Inbox.Open("SMU0001");
            var route = (await Api.RoutesAsync("LPPT", null, null)).Routes.First(r => r.Id == 1);
            s = await FlightSession.StartAsync(route, (await Api.RouteAircraftAsync(1)).First(a => a.Id == 1), null);

            // Two messages reach the flight: one sent by flight id, and one from SMU0002 addressed
            // to the flight's callsign.
            Messages.Dispatch(s.FlightId, "Gate change: stand 12");
            await _fx.SignInAsync("SMU0002", "4321");
            await Api.SendMessageAsync(s.Route.Callsign!, "See you in Porto");   // by callsign: to the flight
            await _fx.SignInAsync();

            await Inbox.FetchAsync();
            Assert.Equal(["Gate change: stand 12", "See you in Porto"], Inbox.Telex(s).Select(m => m.Text));
            // Telex hands each message out only once, so the second call is empty.
            Assert.Empty(Inbox.Telex(s));

            // A restart: the flight and the inbox come back from disk, and nothing is offered again.
            s.SaveNow();
            var again = FlightSession.LoadSaved()!;
            Inbox.Open("SMU0001");
            // Both flight messages are still in the reopened inbox, tagged with the flight's id.
            Assert.Equal(2, Inbox.Messages.Count(m => m.FlightId == s.FlightId));
            Assert.Empty(Inbox.Telex(again));
        }
        finally { if (s != null) await s.CancelAsync(); sim.Stop(); }
    }

    [Fact]
    public async Task APilotWritesToAnother()
    {
        await _fx.SignInAsync("SMU0002", "4321");
        Inbox.Open("SMU0002");
        await Inbox.FetchAsync();
        // Marking everything read first means the unread count below covers only the new message.
        Inbox.MarkAllRead();
        await _fx.SignInAsync();
        // The lower-case pilot id still reaches SMU0002.
        await Api.SendMessageAsync("smu0002", "Coffee at the gate?");

        await _fx.SignInAsync("SMU0002", "4321");
        // FetchAsync must return only the one message sent since the previous fetch.
        var m = Assert.Single(await Inbox.FetchAsync());
        Assert.Equal(("SMU0001", "Coffee at the gate?", (int?)null), (m.From, m.Text, m.FlightId));
        Assert.Equal(1, Inbox.Unread);
        Inbox.MarkAllRead();
        Inbox.Open("SMU0002");
        // The read state survives reopening the inbox from disk, and the message itself is kept.
        Assert.Equal(0, Inbox.Unread);
        Assert.Contains(Inbox.Messages, x => x.Id == m.Id);
    }

    [Fact]
    public async Task AMessageToAnUnknownPilotIsRefused()
    {
        await _fx.SignInAsync();
        var ex = await Assert.ThrowsAsync<ApiException>(() => Api.SendMessageAsync("NOBODY9", "Hello?"));
        Assert.Equal(404, ex.Status);
        Assert.Contains("NOBODY9", ex.Message);
    }
}
