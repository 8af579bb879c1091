using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Sim;

namespace WelneRix.Live;

/// <summary>
/// Live Traffic.
///
/// Streams MY position to the relay (4 Hz) and draws everyone else inside the 120 nm
/// radius. One socket, opened when I'm signed in + simulator connected + "Live traffic"
/// is on; closed when any of those goes away.
///
/// Reliability rules:
///  - The connection is driven by a loop that reconnects with a back-off and re-sends the
///    hello (callsign, aircraft) — so an aircraft/flight change tears the contact down and
///    it comes back as someone else, never as a phantom.
///  - All sends go out from one task; the pilot push is skipped while
///    the sim has no fresh data (never report a position we don't have).
/// </summary>
public class LiveClient
{
    public static string Url => Environment.GetEnvironmentVariable("WELNERIX_TRAFFIC_URL") ?? "wss://traffic-relay.example/ws";

    /// <summary>The live instance.</summary>
    public static LiveClient? Current { get; private set; }

    /// <summary>
    /// A 250 ms pause between position pushes gives the 4 Hz rate. Send time adds to each period.
    /// </summary>
    private const int SendEveryMs = 250;

    private CancellationTokenSource? _cts;
    private string? _sentMode;
    private bool _sentLow;

    public TrafficStore Store { get; } = new();
    public string Status { get; private set; } = "Off";

    /// <summary>Supplies the pilot's callsign + aircraft type + airline + registration for
    /// the hello. Injected so this class
    /// stays free of the flight/booking logic. Returns empty strings when unknown.</summary>
    public Func<(string Callsign, string Type, string Airline, string Reg)>? Identity { get; set; }

    /// <summary>Current flight number + its public/private flag, for the hello.
    /// Defaults to public.</summary>
    public Func<(int FlightId, bool Public)>? FlightInfo { get; set; }

    public bool Connected { get; private set; }

    public static LiveClient Start()
    {
        // Replaces any earlier instance in Current. The afterCrash handler below clears that
        // instance's Connected flag and Store.
        Current = new LiveClient { _cts = new CancellationTokenSource() };
        var me = Current;
        Supervisor.Run("Live traffic (relay)", ct => me.Loop(ct).GetAwaiter().GetResult(),
            me._cts.Token,
            afterCrash: _ => { me.Connected = false; me.Store.Clear(); });
        return Current;
    }

    public void Stop()
    {
        // Any exception from Cancel is ignored, so Stop can be called at any time.
        try { _cts?.Cancel(); } catch { }
    }

    // ----------------------------------------------------------------------
    // Effective traffic mode: with Air Traffic Control on, all traffic (AI included)
    // and the low flag; otherwise the pilot's own setting.
    // ----------------------------------------------------------------------
    private static bool AtcOn
    {
        get
        {
            // Without an ATC client or an active session, ATC counts as off, and the pilot's own
            // traffic setting applies.
            if (!AtcClient.Available) return false;
            return FlightSession.Active?.AtcOn ?? false;
        }
    }
    public static string EffectiveMode => AtcOn ? "all" : Settings.Current.LiveTraffic;
    /// <summary>
    /// The low flag is set only while ATC is on.
    /// </summary>
    public static bool EffectiveLow => AtcOn;

    // ----------------------------------------------------------------------
    // main loop — runs for the whole lifetime of the connection
    // ----------------------------------------------------------------------
    private static bool Wanted =>
        EffectiveMode != "off" && Api.SignedIn && (SimManager.Current?.Connected ?? false);

    private async Task Loop(CancellationToken ct)
    {
        // Short or failed attempts double the wait, capped at 120: 5, 10, 20, 40, 80, 120 seconds.
        int backoff = 5;                       // seconds
        while (!ct.IsCancellationRequested)
        {
            if (!Wanted)
            {
                Status = EffectiveMode == "off" ? "Off"
                       : !Api.SignedIn ? "Waiting for sign-in"
                       : "Waiting for the simulator";
                // Contacts from an earlier session are not kept on screen while nothing is wanted.
                Store.Clear();
                await Delay(2000, ct);
                continue;
            }
            try
            {
                Status = "Connecting…";
                bool ranLong = await RunOnce(ct);
                // An accepted hello resets the wait to 5 s. A refusal or an immediate close
                // doubles it.
                backoff = ranLong ? 5 : Math.Min(backoff * 2, 120);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Log.Warn("Live traffic connection dropped: " + ex.Message);
                backoff = Math.Min(backoff * 2, 120);
            }
            // Contacts from a finished connection are dropped, not left frozen.
            Connected = false;
            Store.Clear();
            if (ct.IsCancellationRequested) break;
            // The countdown shows only while still wanted. Otherwise the next pass sets a waiting
            // status.
            if (Wanted) Status = $"Reconnecting in {backoff} s";
            await Delay(backoff * 1000, ct);
        }
        Connected = false;
    }

    /// <summary>One connection. Returns true if it stayed up for a while (so the caller
    /// resets its back-off). Throws on failure.</summary>
    private async Task<bool> RunOnce(CancellationToken outer)
    {
        using var ws = new ClientWebSocket();
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        // This linked source lets the finally block stop the receiver without cancelling Loop's
        // token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
        var ct = cts.Token;

        using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // A connect timeout is not the outer cancellation, so Loop counts it as a failure.
            connectCts.CancelAfter(TimeSpan.FromSeconds(15));
            await ws.ConnectAsync(new Uri(Url), connectCts.Token);
        }

        // With no identity provider, the hello still goes out under a fixed callsign with empty
        // fields.
        var id = Identity?.Invoke() ?? ("SIMU", "", "", "");
        string sim = Sim.SimManager.Current?.SimKey ?? "";

        var fl = FlightInfo?.Invoke() ?? (FlightId: 0, Public: true);
        // What the hello announced is recorded, so later changes go out as a "prefs" message
        // instead of a reconnect.
        _sentMode = EffectiveMode;
        _sentLow = EffectiveLow;
        await SendJson(ws, new
        {
            t = "hello", v = 1, token = Api.Token, sim,
            cs = id.Callsign ?? "", ac = id.Type ?? "", al = id.Airline ?? "", reg = id.Reg ?? "",
            ai = _sentMode == "all" ? 1 : 0, low = _sentLow ? 1 : 0,
            fl = fl.FlightId, cap = fl.Public ? 1 : 0,
        }, ct);

        // The first reply decides acceptance. A relay "error" puts its msg into Status and returns
        // false.
        var first = await ReceiveJson(ws, ct);
        if (first == null) return false;                // closed straight away
        if (Str(first.Value, "t") == "error")
        {
            string msg = Str(first.Value, "msg");
            Status = msg;
            Log.Warn("Live traffic refused: " + msg);
            return false;
        }
        Connected = true;
        Status = "Connected";
        Log.Info($"Live traffic connected as {id.Callsign} ({sim})");

        // receive loop runs alongside the send loop; whichever ends first winds the other down
        var receiver = Task.Run(() => ReceiveLoop(ws, ct), ct);
        var idAtStart = id;                             // to notice a callsign/aircraft change
        try
        {
            // When the receiver ends (close, relay error or oversized message), sending stops too.
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open && !receiver.IsCompleted)
            {
                if (!Wanted) break;
                // Without a provider, the identity always compares equal, so no reconnect is
                // triggered.
                var now = Identity?.Invoke() ?? idAtStart;
                if (now.Callsign != idAtStart.Callsign || now.Type != idAtStart.Type ||
                    now.Airline != idAtStart.Airline || now.Reg != idAtStart.Reg)
                {
                    // the pilot changed aircraft/callsign — drop this contact and let the
                    // loop reconnect as the new one (no phantoms)
                    Log.Info("Live traffic: callsign or aircraft changed - reconnecting");
                    break;
                }
                var finfo = FlightInfo?.Invoke() ?? (FlightId: 0, Public: true);
                if (finfo.FlightId != fl.FlightId || finfo.Public != fl.Public)
                {
                    // a new flight, or the flight's visibility changed — re-grade
                    Log.Info("Live traffic: flight changed - reconnecting");
                    break;
                }
                // the opt-in changed (pilot toggle, or Air Traffic Control turned on) —
                // tell the relay
                if (EffectiveMode != _sentMode || EffectiveLow != _sentLow)
                {
                    _sentMode = EffectiveMode; _sentLow = EffectiveLow;
                    await SendJson(ws, new { t = "prefs", ai = _sentMode == "all" ? 1 : 0,
                                                          low = _sentLow ? 1 : 0 }, ct);
                }

                var sd = Sim.SimManager.Current?.Last;
                // A position is pushed only if the sample is under 3 s old and not slewing.
                // Vertical speed goes out as 0 while paused.
                if (sd != null && (DateTime.UtcNow - sd.T).TotalSeconds < 3 && !sd.Slew)
                {
                    // stale or slewing → nothing is sent; the relay fades me out if this
                    // goes silent, rather than us lying.
                    await SendJson(ws, new
                    {
                        t = "pos",
                        la = Math.Round(sd.Lat, 6), lo = Math.Round(sd.Lon, 6),
                        alt = Math.Round(sd.AltFt, 1), agl = Math.Round(sd.AglFt, 1),
                        h = Math.Round(sd.Hdg, 1), p = Math.Round(sd.Pitch, 1), b = Math.Round(sd.Bank, 1),
                        gs = Math.Round(sd.GsKt, 1), vs = (int)Math.Round(sd.Paused ? 0 : sd.VsFpm),
                        g = sd.OnGround ? 1 : 0, lt = sd.Lights,
                        gr = Math.Round(sd.Gear, 2), fl = Math.Round(sd.Flaps, 2),
                    }, ct);
                }
                Status = $"Connected - {Store.Count} aircraft within 120 nm";
                await Task.Delay(SendEveryMs, ct);
            }
        }
        finally
        {
            try
            {
                if (ws.State == WebSocketState.Open)
                {
                    // The token is None because ct may already be cancelled here. The close gets
                    // at most 3 s.
                    await SendJson(ws, new { t = "bye" }, CancellationToken.None);
                    using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", closeCts.Token);
                }
            }
            catch { }
            // Cancelling the linked source ends the receiver. Its exception is swallowed so the
            // finally block always completes.
            cts.Cancel();
            try { await receiver; } catch { }
        }
        // True for every connection that got past the hello.
        return true;
    }

    private async Task ReceiveLoop(ClientWebSocket ws, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            var msg = await ReceiveJson(ws, ct);
            if (msg == null) break;
            var m = msg.Value;
            switch (Str(m, "t"))
            {
                case "traffic": ApplyTraffic(m); break;
                case "error":
                    Status = Str(m, "msg");
                    Log.Warn("Live traffic: " + Status);
                    // A relay error ends the receive loop. The send loop then stops on
                    // receiver.IsCompleted.
                    return;
            }
        }
    }

    private void ApplyTraffic(JsonElement m)
    {
        var now = DateTime.UtcNow;
        var samples = new List<TrafficSample>();
        bool all = EffectiveMode == "all";
        // Anything that is not an object, including an unparsable message, is ignored.
        if (m.ValueKind != JsonValueKind.Object) return;

        if (m.ValueKind == JsonValueKind.Object &&
            m.TryGetProperty("ac", out var acs) && acs.ValueKind == JsonValueKind.Array)
        {
            foreach (var a in acs.EnumerateArray())
            {
                var s = ParseSample(a, now);
                // in "humans" mode, drop the relay's AI
                if (s != null && (!s.Ai || all)) samples.Add(s);
            }
        }
        var gone = new List<int>();
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("gone", out var g) &&
            g.ValueKind == JsonValueKind.Array)
            foreach (var v in g.EnumerateArray())
                if (v.TryGetInt32(out int id)) gone.Add(id);
        // In humans-only mode, also drop the AI contacts we already hold.
        if (!all)
            gone.AddRange(Store.Snapshot(now).Where(t => t.Item1.Ai).Select(t => t.Item1.Id));
        Store.Apply(samples, gone, now);
    }

    /// <summary>Lenient by design: a missing field means "no data", never an exception
    /// (the relay is allowed to evolve, and an old pilot build must not crash on a new one).</summary>
    public static TrafficSample? ParseSample(JsonElement a, DateTime nowUtc)
    {
        if (a.ValueKind != JsonValueKind.Object) return null;
        // A contact without an integer id cannot be tracked and is skipped.
        if (!a.TryGetProperty("id", out var idEl) || !idEl.TryGetInt32(out int id)) return null;
        double ageMs = Num(a, "age");
        return new TrafficSample
        {
            Id = id,
            Callsign = Str(a, "cs"), Type = Str(a, "ac"), Airline = Str(a, "al"), Reg = Str(a, "reg"),
            Sim = Str(a, "sim"),
            Ai = Num(a, "ai") > 0 || id < 0,     // explicit flag, or a negative id
            Lat = Num(a, "la"), Lon = Num(a, "lo"),
            AltFt = Num(a, "alt"), AglFt = Num(a, "agl"),
            Hdg = Num(a, "h"), Pitch = Num(a, "p"), Bank = Num(a, "b"),
            GsKt = Num(a, "gs"), VsFpm = Num(a, "vs"),
            OnGround = Num(a, "g") > 0, Lights = (int)Num(a, "lt"),
            Gear = a.TryGetProperty("gr", out _) ? Num(a, "gr") : 1,
            Flaps = Num(a, "fl"),
            At = nowUtc.AddSeconds(-Math.Clamp(ageMs / 1000.0, 0, 30)),
        };
    }

    /// <summary>
    /// A missing or non-numeric field reads as 0, so numbers with no data come out as zero.
    /// </summary>
    private static double Num(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) &&
        v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d)
            ? d : 0.0;
    private static string Str(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) &&
        v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static async Task SendJson(ClientWebSocket ws, object o, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(o));
        await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
    }

    private static async Task<JsonElement?> ReceiveJson(ClientWebSocket ws, CancellationToken ct)
    {
        // The message is read in 16 KB chunks and accumulated until EndOfMessage.
        var buf = new byte[16 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
            // Once past 2,000,000 bytes the read throws, which ends the connection.
            if (ms.Length > 2_000_000) throw new InvalidDataException("live traffic message too big");
        } while (!r.EndOfMessage);
        try
        {
            // The element is cloned because the document is disposed on return.
            using var doc = JsonDocument.Parse(ms.ToArray());
            return doc.RootElement.Clone();
        }
        catch (JsonException) { return default(JsonElement); }
    }

    private static async Task Delay(int ms, CancellationToken ct)
    {
        // Cancellation is swallowed here. Callers check the token themselves.
        try { await Task.Delay(ms, ct); } catch (OperationCanceledException) { }
    }
}
