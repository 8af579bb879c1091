// Stand-in for the airline's two WebSocket relays (live traffic; pilot calls and ATC), part of the
// server stand-in in stubs/Server: 127.0.0.1 only, in memory, no controller behind the ATC messages.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class Relays
{
    const double RadiusNm = 120;
    const int RingSeconds = 10;

    /// <summary>Maps /ws/traffic and /ws/calls; pilotOfToken gives the pilot a token signs in, or null.</summary>
    public static void Map(WebApplication app, Func<string?, string?> pilotOfToken)
    {
        app.UseWebSockets();
        app.Map("/ws/traffic", async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            await Traffic(await ctx.WebSockets.AcceptWebSocketAsync(), pilotOfToken, app.Lifetime.ApplicationStopping);
        });
        app.Map("/ws/calls", async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            await Calls(await ctx.WebSockets.AcceptWebSocketAsync(), pilotOfToken, app.Lifetime.ApplicationStopping);
        });
    }

    // ---- live traffic ------------------------------------------------------------------------

    class Flyer
    {
        public int Id; public JsonObject Hello = new(); public JsonObject? Pos; public DateTime PosAt;
        public HashSet<int> Sent = new();
    }
    static readonly ConcurrentDictionary<int, Flyer> _flyers = new();
    static int _nextId;

    static async Task Traffic(WebSocket ws, Func<string?, string?> pilotOfToken, CancellationToken stop)
    {
        var hello = (await Receive(ws, stop))?.Text;
        if (Str(hello, "t") != "hello" || pilotOfToken(Str(hello, "token")) == null)
        {
            await Refuse(ws, "Live traffic needs a signed-in pilot - sign in again.");
            return;
        }
        var me = new Flyer { Id = Interlocked.Increment(ref _nextId), Hello = hello! };
        _flyers[me.Id] = me;
        using var cts = new CancellationTokenSource();
        // The first traffic message is the acceptance; then one every half second.
        var sender = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                await Send(ws, TrafficFor(me), null);
                try { await Task.Delay(500, cts.Token); } catch (OperationCanceledException) { }
            }
        });
        try
        {
            while (await Receive(ws, stop) is { } m)
            {
                var t = Str(m.Text, "t");
                if (t == "bye") break;
                // "prefs" (AI wanted, the low flag) changes nothing here: the stand-in has no AI traffic.
                if (t == "pos") { me.Pos = m.Text; me.PosAt = DateTime.UtcNow; }
            }
        }
        catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException) { }   // dropped, or the server stops
        finally
        {
            _flyers.TryRemove(me.Id, out _);
            cts.Cancel();
            await sender;
            await Close(ws);
        }
    }

    /// <summary>The others with a position within 120 nm of mine (all of them while I have none), and
    /// the ids I was sent before that aren't there any more.</summary>
    static JsonObject TrafficFor(Flyer me)
    {
        var ac = new JsonArray();
        var now = new HashSet<int>();
        foreach (var o in _flyers.Values)
        {
            if (o.Id == me.Id || o.Pos is not { } p) continue;
            if (me.Pos is { } mp && Nm(Dbl(mp, "la"), Dbl(mp, "lo"), Dbl(p, "la"), Dbl(p, "lo")) > RadiusNm) continue;
            var a = new JsonObject
            {
                ["id"] = o.Id, ["cs"] = Str(o.Hello, "cs"), ["ac"] = Str(o.Hello, "ac"), ["al"] = Str(o.Hello, "al"),
                ["reg"] = Str(o.Hello, "reg"), ["sim"] = Str(o.Hello, "sim"),
                ["age"] = (int)(DateTime.UtcNow - o.PosAt).TotalMilliseconds,
            };
            foreach (var k in new[] { "la", "lo", "alt", "agl", "h", "p", "b", "gs", "vs", "g", "lt", "gr", "fl" })
                if (p[k] is { } v) a[k] = v.DeepClone();
            ac.Add(a);
            now.Add(o.Id);
        }
        var gone = new JsonArray(me.Sent.Where(id => !now.Contains(id)).Select(id => (JsonNode)id).ToArray());
        me.Sent = now;
        return new JsonObject { ["t"] = "traffic", ["ac"] = ac, ["gone"] = gone };
    }

    static double Nm(double la1, double lo1, double la2, double lo2)
    {
        double r(double d) => d * Math.PI / 180;
        var a = Math.Pow(Math.Sin(r(la2 - la1) / 2), 2) + Math.Cos(r(la1)) * Math.Cos(r(la2)) * Math.Pow(Math.Sin(r(lo2 - lo1) / 2), 2);
        return 6880.13 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    // ---- calls (and the ATC messages that share the socket) ----------------------------------

    class Caller
    {
        public WebSocket Ws = null!; public string Pilot = "", Cs = ""; public Call? Call;
        public SemaphoreSlim Lock = new(1, 1);
        public string Me => Cs.Length > 0 ? Cs : Pilot;
    }
    class Call { public int Id; public Caller From = null!, To = null!; public bool Up; }
    static readonly ConcurrentDictionary<Caller, byte> _callers = new();
    static readonly ConcurrentDictionary<(string, string), DateTime> _declined = new();
    static readonly object _gate = new();
    static int _nextCall;

    static async Task Calls(WebSocket ws, Func<string?, string?> pilotOfToken, CancellationToken stop)
    {
        var hello = (await Receive(ws, stop))?.Text;
        var pilot = Str(hello, "t") == "hello" ? pilotOfToken(Str(hello, "token")) : null;
        if (pilot == null) { await Refuse(ws, "Calls need a signed-in pilot - sign in again."); return; }
        var me = new Caller { Ws = ws, Pilot = pilot, Cs = Str(hello, "cs").Trim().ToUpperInvariant() };
        _callers[me] = 0;
        await Send(ws, new JsonObject { ["t"] = "welcome", ["id"] = Interlocked.Increment(ref _nextId), ["me"] = me.Me, ["ring_s"] = RingSeconds }, me.Lock);
        try
        {
            while (await Receive(ws, stop) is { } m)
            {
                if (m.Binary != null)
                {
                    // call audio goes to the other end of a call that is up
                    var c = me.Call;
                    if (c is { Up: true }) await SendBinary(Other(c, me), m.Binary);
                    continue;
                }
                var t = Str(m.Text, "t");
                if (t == "bye") break;
                if (t.StartsWith("atc", StringComparison.Ordinal)) continue;   // ATC is off: nothing answers
                switch (t)
                {
                    case "ident":
                        me.Cs = Str(m.Text, "cs").Trim().ToUpperInvariant();
                        await Send(ws, new JsonObject { ["t"] = "me", ["me"] = me.Me }, me.Lock);
                        break;
                    case "call": await Dial(me, Str(m.Text, "to").Trim().ToUpperInvariant()); break;
                    case "call_answer":
                        if (me.Call is { Up: false } a && a.To == me && a.Id == Int(m.Text, "id"))
                        {
                            a.Up = true;
                            foreach (var (x, y) in new[] { (a.From, a.To), (a.To, a.From) })
                                await Send(x.Ws, new JsonObject { ["t"] = "call_up", ["id"] = a.Id, ["with"] = y.Me, ["sub"] = y.Pilot }, x.Lock);
                        }
                        break;
                    case "call_deny":
                        if (me.Call is { Up: false } d && d.To == me && d.Id == Int(m.Text, "id"))
                        {
                            _declined[(d.From.Me, me.Me)] = DateTime.UtcNow.AddMinutes(10);
                            await End(d, "declined", $"{me.Me} declined the call.");
                        }
                        break;
                    case "call_hangup":
                        if (me.Call is { } h && h.Id == Int(m.Text, "id")) await End(h, "hangup", $"{me.Me} hung up.");
                        break;
                    case "ptt":
                        if (me.Call is { Up: true } p)
                        {
                            var o = Other(p, me);
                            await Send(o.Ws, new JsonObject { ["t"] = "ptt", ["on"] = Int(m.Text, "on") }, o.Lock);
                        }
                        break;
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or IOException or OperationCanceledException) { }   // dropped, or the server stops
        finally
        {
            _callers.TryRemove(me, out _);
            if (me.Call is { } c) await End(c, "offline", $"{me.Me} went offline.");
            await Close(ws);
        }
    }

    static async Task Dial(Caller me, string to)
    {
        Caller? peer;
        Call? call = null;
        string why = "", msg = "";
        lock (_gate)
        {
            peer = _callers.Keys.FirstOrDefault(c => c != me && (c.Me == to || c.Pilot.Equals(to, StringComparison.OrdinalIgnoreCase)));
            if (me.Call != null) { why = "busy"; msg = "You're already on a call."; }
            else if (peer == null) { why = "offline"; msg = $"{to} isn't online for calls right now."; }
            else if (peer.Call != null) { why = "busy"; msg = $"{peer.Me} is on another call."; }
            else if (_declined.TryGetValue((me.Me, peer.Me), out var until) && until > DateTime.UtcNow)
            { why = "blocked"; msg = $"{peer.Me} declined your last call. You can call again in {Math.Ceiling((until - DateTime.UtcNow).TotalMinutes)} min."; }
            else me.Call = peer.Call = call = new Call { Id = Interlocked.Increment(ref _nextCall), From = me, To = peer };
        }
        if (call == null)
        {
            await Send(me.Ws, new JsonObject { ["t"] = "call_end", ["id"] = null, ["why"] = why, ["msg"] = msg }, me.Lock);
            return;
        }
        await Send(me.Ws, new JsonObject { ["t"] = "call_out", ["id"] = call.Id, ["to"] = peer!.Me }, me.Lock);
        await Send(peer.Ws, new JsonObject { ["t"] = "call_in", ["id"] = call.Id, ["from"] = me.Me, ["sub"] = me.Pilot, ["ring_s"] = RingSeconds }, peer.Lock);
        _ = Task.Delay(RingSeconds * 1000).ContinueWith(_ => { if (!call.Up) _ = End(call, "no_answer", $"{peer.Me} didn't answer."); });
    }

    static async Task End(Call c, string why, string msg)
    {
        lock (_gate)
        {
            if (c.From.Call != c) return;   // ended already
            c.From.Call = c.To.Call = null;
        }
        foreach (var x in new[] { c.From, c.To })
            await Send(x.Ws, new JsonObject { ["t"] = "call_end", ["id"] = c.Id, ["why"] = why, ["msg"] = msg }, x.Lock);
    }

    static Caller Other(Call c, Caller me) => c.From == me ? c.To : c.From;

    // ---- the socket ---------------------------------------------------------------------------

    record Msg(JsonObject? Text, byte[]? Binary);

    static async Task<Msg?> Receive(WebSocket ws, CancellationToken stop)
    {
        var buf = new byte[16 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buf, stop);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
        } while (!r.EndOfMessage);
        if (r.MessageType == WebSocketMessageType.Binary) return new Msg(null, ms.ToArray());
        try { return new Msg(JsonNode.Parse(ms.ToArray()) as JsonObject, null); }
        catch (JsonException) { return new Msg(null, null); }
    }

    static async Task Send(WebSocket ws, JsonObject o, SemaphoreSlim? gate) =>
        await Locked(ws, Encoding.UTF8.GetBytes(o.ToJsonString()), WebSocketMessageType.Text, gate);
    static Task SendBinary(Caller to, byte[] frame) => Locked(to.Ws, frame, WebSocketMessageType.Binary, to.Lock);

    static async Task Locked(WebSocket ws, byte[] bytes, WebSocketMessageType type, SemaphoreSlim? gate)
    {
        if (gate != null) await gate.WaitAsync();
        try { if (ws.State == WebSocketState.Open) await ws.SendAsync(bytes, type, true, CancellationToken.None); }
        catch (Exception e) when (e is WebSocketException or IOException or ObjectDisposedException) { }   // the peer has gone
        finally { gate?.Release(); }
    }

    static async Task Refuse(WebSocket ws, string msg)
    {
        await Send(ws, new JsonObject { ["t"] = "error", ["msg"] = msg }, null);
        await Close(ws);
    }

    static async Task Close(WebSocket ws)
    {
        try { if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); }
        catch (Exception e) when (e is WebSocketException or IOException or ObjectDisposedException) { }
    }

    static string Str(JsonObject? o, string k) => o?[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    static double Dbl(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;
    static int? Int(JsonObject? o, string k) => o?[k] is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;
}
