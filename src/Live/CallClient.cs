/*
 * Keeps one WebSocket session to a call relay open while the user is signed in, and runs a
 * one-to-one voice call state machine over it. Dial, Answer, Deny and Hangup send JSON messages,
 * and server messages arriving in Handle move State between Idle, Dialing, RingingOut, RingingIn
 * and Up. Start makes the Current instance, runs Loop under a supervisor and starts a timer that
 * polls push-to-talk. Each RunOnce handshakes, then a receive loop feeds text to Handle and binary
 * frames to call audio, while the outer loop watches sign-in and callsign changes. Messages whose
 * type starts with "atc" pass straight to AtcMessage, and SendAtc and SendAtcAudio share the same
 * socket and send lock.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using WelneRix.Audio;
using WelneRix.Core;

namespace WelneRix.Live;

public class CallClient
{
    /// <summary>
    /// An environment variable overrides the built-in address; it is read again on every connect
    /// attempt in RunOnce.
    /// </summary>
    public static string Url => Environment.GetEnvironmentVariable("WELNERIX_CALLS_URL") ?? "wss://calls.example/ws";
    /// <summary>
    /// Set by Start to the most recently started instance.
    /// </summary>
    public static CallClient? Current { get; private set; }

    /// <summary>
    /// Read by CurrentCallsign at connect time and every second after; a throwing callback counts
    /// as an empty callsign.
    /// </summary>
    public Func<string>? Callsign { get; set; }
    /// <summary>
    /// When set, Send and SendAtcAudio return without sending, and the ringer, call audio and
    /// push-to-talk are all skipped.
    /// </summary>
    public bool NoDevices { get; init; }

    public bool Connected { get; private set; }
    public string Status { get; private set; } = "Off";
    public string Me { get; private set; } = "";

    public CallState State { get; private set; }
    public string Peer { get; private set; } = "";
    public string PeerSub { get; private set; } = "";
    public DateTime StateSinceUtc { get; private set; } = DateTime.UtcNow;
    /// <summary>
    /// Server-assigned; stays null while dialing until call_out arrives, and is cleared by
    /// EndLocal.
    /// </summary>
    public int? CallId { get; private set; }
    public bool PeerTalking { get; private set; }
    public bool FromOps { get; private set; }
    /// <summary>
    /// Replaced by a welcome or me message's ring_s only when that value is positive.
    /// </summary>
    public int RingSeconds { get; private set; } = 10;
    /// <summary>Why the last call ended, or the last message.</summary>
    public string Notice { get; private set; } = "";
    /// <summary>The last person we talked to (a pilot's callsign or an airline's ops).</summary>
    public string LastPeer { get; private set; } = "";

    /// <summary>True while our microphone is being sent (talk held while the call is up).</summary>
    public bool Talking { get; private set; }

    public event Action? Changed;
    public event Action? Incoming;
    public event Action<JsonElement>? AtcMessage;

    /// <summary>
    /// Incremented after each accepted handshake, so listeners can tell a new session from an
    /// earlier one.
    /// </summary>
    public int Generation { get; private set; }

    public static CallClient Start()
    {
        // _cts is set in the initializer because its token is handed to Supervisor.Run on the next
        // line.
        var c = new CallClient { _cts = new CancellationTokenSource() };
        Current = c;
        // Loop is blocked on with GetResult, so the supervised delegate lasts as long as the
        // connection loop.
        Supervisor.Run("Calls (relay)", ct => c.Loop(ct).GetAwaiter().GetResult(), c._cts.Token, _ =>
        {
            c.Connected = false;
            c.EndLocal("", quiet: true);
        });
        // The first tick comes after 500 ms, then one every 20 ms; PollPtt drops ticks that
        // overlap a running check.
        c._pttTimer = new Timer(_ => c.PollPtt(), null, 500, 20);
        return Current;
    }

    /// <summary>
    /// The PTT timer goes first so no poll can send a ptt message during shutdown; the loop is
    /// cancelled last, after the hangup had its chance to go out.
    /// </summary>
    public void Stop()
    {
        try { _pttTimer?.Dispose(); } catch { }
        try
        {
            // Skip the round trip when no call exists: quitting must not wait on a server that's gone.
            if (State != CallState.Idle)
            {
                var id = CallId;
                if (id != null) Send(new { t = "call_hangup", id = (int)id });
            }
        }
        catch { }
        EndLocal(quiet: true);
        try { _cts?.Cancel(); } catch { }
    }

    // --- Actions ------------------------------------------------------

    public async Task Dial(string to)
    {
        // Null becomes empty, then trimmed and upper-cased: " shk ops " becomes "SHK OPS".
        to = (to ?? "").Trim().ToUpperInvariant();
        if (to.Length == 0) { SetNotice("Type a callsign, a SelvoDor ID or an airline's ops (like SHK OPS)."); return; }
        if (!Connected) { SetNotice("Calls aren't connected right now - " + Status); return; }
        if (State != CallState.Idle) return;
        // Peer is the typed target until call_out supplies the server's name; CallId stays null
        // until then.
        SetState(CallState.Dialing, to, "");
        SetNotice("");
        if (!await Send(new { t = "call", to }))
            EndLocal("Couldn't place the call.");
    }

    public async Task Answer()
    {
        // Nothing changes locally here; the state moves to Up only when the server's call_up
        // arrives.
        if (State != CallState.RingingIn || CallId is not int id) return;
        await Send(new { t = "call_answer", id });
    }
    public async Task Deny()
    {
        if (State != CallState.RingingIn || CallId is not int id) return;
        await Send(new { t = "call_deny", id });
        // The call is dropped locally at once, without waiting for the server's reply.
        EndLocal($"Declined. {Peer} can't call you again for 10 minutes.");
    }
    public async Task Hangup()
    {
        var id = CallId;
        if (State == CallState.Idle) return;
        if (id != null) await Send(new { t = "call_hangup", id = (int)id });
        else _dialCancelled = State == CallState.Dialing;   // no id yet: its call_out is hung up when it comes
        // The argument is evaluated before EndLocal resets State, so "Call ended." is shown only
        // for a call that was Up.
        EndLocal(State == CallState.Up ? "Call ended." : "Call cancelled.");
    }
    private bool _dialCancelled;   // hung up while dialing, before the server gave the call an id

    // --- Push-to-talk -------------------------------------------------

    private bool _uiTalk;   // the window's own Talk button
    private bool _keyTalk;  // the global key
    /// <summary>
    /// The key state seen by the previous poll, used to detect a fresh press for answering.
    /// </summary>
    private bool _keyWasDown;
    private readonly object _pttGate = new();

    public void UiTalk(bool down)
    {
        // Polls immediately instead of waiting up to one timer tick.
        _uiTalk = down;
        PollPtt();
    }

    private void PollPtt()
    {
        // Skip a check that overlaps one still running.
        if (!Monitor.TryEnter(_pttGate)) return;
        try { PollPttLocked(); }
        catch (Exception e) { Log.Warn("Push-to-talk check failed", e); }
        finally { Monitor.Exit(_pttGate); }
    }

    private void PollPttLocked()
    {
        if (NoDevices) return; // no devices: no microphone, no ring to pick up
        var s = Settings.Current;
        bool watch = !string.IsNullOrEmpty(s.PttBinding1) || !string.IsNullOrEmpty(s.PttBinding2);
        // Watch the key only while it means something: talk during a call, answer during a ring.
        // Outside those the keys aren't read.
        if (watch) watch = State is CallState.Up or CallState.RingingIn;
        // False whenever the key isn't being watched, so the bindings are never read outside a
        // ring or a call.
        bool down = watch && PttInput.AnyHeld(s.PttBinding1, s.PttBinding2);

        // Only the press edge answers, so one press sends one Answer; a key still held once
        // call_up arrives then turns into talk.
        if (State == CallState.RingingIn && down && !_keyWasDown && s.PttAnswers) _ = Answer();
        _keyWasDown = down;

        _keyTalk = down && State == CallState.Up;
        // The window's button works without any key binding, but only while the call is Up.
        bool want = (_keyTalk || _uiTalk) && State == CallState.Up;
        // Letting go keeps a short grace so a quick press-and-release still sends.
        const int graceMs = 150;
        // Trace: release while talking at time T sets _releaseAt to T+150 ms; the first 20 ms poll
        // at or after that stops talking. Pressing again before then puts MaxValue back, and
        // talking continues without another ptt message.
        if (want)
        {
            _releaseAt = DateTime.MaxValue;
            if (!Talking) SetTalking(true);
        }
        else if (Talking)
        {
            if (_releaseAt == DateTime.MaxValue) _releaseAt = DateTime.UtcNow.AddMilliseconds(graceMs);
            else if (DateTime.UtcNow >= _releaseAt) { _releaseAt = DateTime.MaxValue; SetTalking(false); }
        }
    }

    /// <summary>
    /// MaxValue means no release is pending.
    /// </summary>
    private DateTime _releaseAt = DateTime.MaxValue;

    /// <summary>
    /// Sets the local flag, switches the audio's transmit state and tells the relay with ptt 1 or
    /// 0; the send isn't awaited.
    /// </summary>
    private void SetTalking(bool on)
    {
        Talking = on;
        if (_audio != null) _audio.Transmitting = on;
        Send(new { t = "ptt", on = on ? 1 : 0 });
        Changed?.Invoke();
    }

    // --- Inbound ------------------------------------------------------

    public void Handle(JsonElement m)
    {
        // A missing or non-string t gives "", which matches no case and is ignored.
        var t = Str(m, "t");
        if (t.StartsWith("atc", StringComparison.Ordinal)) { AtcMessage?.Invoke(m); return; }
        // Only a number that fits an Int32 counts; a string "7" or 7.5 leaves id null.
        int? id = m.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.Number && i.TryGetInt32(out var iv) ? iv : null;
        switch (t)
        {
            case "welcome":
            case "me":
                Me = Str(m, "me");
                // The cast truncates, so 12.7 becomes 12.
                if (Num(m, "ring_s") > 0) RingSeconds = (int)Num(m, "ring_s");
                Changed?.Invoke();
                break;

            case "call_out":
                // A call already cancelled while dialing is hung up instead of ringing again.
                if (_dialCancelled) { _dialCancelled = false; if (id is int gone) _ = Send(new { t = "call_hangup", id = gone }); return; }
                // May be null when the server omitted the id.
                CallId = id;
                SetState(CallState.RingingOut, Str(m, "to"), "");
                StartRinger("RINGOUT");
                Log.Info("Calling " + Peer);
                break;

            case "call_in":
                // Nothing is sent back for the ignored call.
                if (State != CallState.Idle) return; // already on a call
                CallId = id;
                SetState(CallState.RingingIn, Str(m, "from"), Str(m, "sub"));
                SetNotice("");
                // A positive ops flag picks the ops ringtone over the pilot one.
                FromOps = Num(m, "ops") > 0;
                StartRinger(FromOps ? "RINGOPS" : "RINGPILOT");
                Log.Info($"Incoming call from {Peer} ({PeerSub})");
                Incoming?.Invoke();
                break;

            case "call_up":
                // A call_up whose id differs from the current call is ignored.
                if (id != CallId) return;
                StopRinger();
                SetState(CallState.Up, Str(m, "with"), Str(m, "sub"));
                StartAudio();
                Log.Info($"On a call with {Peer} ({PeerSub})");
                break;

            case "call_end":
                // Without an id this ends a call still being dialed, or else only carries a message.
                if (id != null && (State == CallState.Idle || (CallId != null && id != CallId))) return;
                if (id == null && State == CallState.Dialing)
                {
                    var why = Str(m, "why");
                    Log.Info("Call ended: " + why);
                    EndLocal(Str(m, "msg"));
                }
                else if (id == null) { _dialCancelled = false; SetNotice(Str(m, "msg")); }
                else { var why = Str(m, "why"); Log.Info("Call ended: " + why); EndLocal(Str(m, "msg")); }
                break;

            case "ptt":
                // Any positive on counts as talking; the audio is told so it can react to the
                // peer's talk state.
                PeerTalking = Num(m, "on") > 0;
                _audio?.RemoteTalking(PeerTalking);
                Changed?.Invoke();
                break;

            case "error":
                Status = Str(m, "msg");
                break;
        }
    }

    private void SetState(CallState s, string peer, string sub)
    {
        // The call fields change together under _gate; Changed fires after the lock is released,
        // so handlers never run while holding it.
        lock (_gate)
        {
            State = s; Peer = peer ?? ""; PeerSub = sub ?? ""; StateSinceUtc = DateTime.UtcNow;
            // The peer's talk flag means something only while Up.
            if (s != CallState.Up) PeerTalking = false;
        }
        Changed?.Invoke();
    }
    private void SetNotice(string n) { Notice = n ?? ""; Changed?.Invoke(); }

    /// <summary>Drop the call locally; a quiet end leaves the notice as it is.</summary>
    private void EndLocal(string notice = "", bool quiet = false)
    {
        // Ringer and audio stop before the state is reset, so no sound or capture outlives the
        // call.
        StopRinger();
        StopAudio();
        lock (_gate)
        {
            // LastPeer records only a real attempt: a non-idle state with a known peer.
            if (!string.IsNullOrEmpty(Peer) && State != CallState.Idle) LastPeer = Peer;
            State = CallState.Idle; CallId = null; PeerTalking = false; Talking = false;
            // Clearing _uiTalk keeps a held button from carrying into the next call; Talking drops
            // without sending ptt 0.
            _uiTalk = false; StateSinceUtc = DateTime.UtcNow;
        }
        if (!quiet) Notice = notice ?? "";
        Changed?.Invoke();
    }

    // --- Ringing and call audio ----------------------------------------

    private Ringer? _ringer;
    private void StartRinger(string name)
    {
        // Stopping first keeps a single ringer playing.
        StopRinger();
        if (NoDevices) return;
        _ringer = Ringer.Play(name);
    }
    private void StopRinger()
    {
        // The field is swapped to null before disposing, so a second stop finds nothing to
        // dispose.
        var r = _ringer; _ringer = null;
        try { r?.Dispose(); } catch { }
    }

    private void StartAudio()
    {
        StopAudio();
        if (NoDevices) return; // no audio devices to play or record on
        var a = new CallAudio();
        // Captured frames go to SendAudio, which drops them unless the call is Up.
        a.Captured += frame => SendAudio(frame);
        try { a.Start(false); _audio = a; }
        catch (Exception e)
        {
            Log.Warn("Call audio failed to start", e);
            try { a.Dispose(); } catch { }
            // One device failing (a missing microphone most often) still leaves the call usable to listen.
            try { var b = new CallAudio(); b.Start(true); _audio = b; } catch { }
            // The notice shows the first failure even when the fallback started.
            SetNotice(e.Message);
        }
    }
    private void StopAudio()
    {
        var a = _audio; _audio = null;
        try { a?.Dispose(); } catch { }
    }

    // --- Connection (also the ATC desk's) -----------------------------

    private static bool Wanted => Api.SignedIn;

    /// <summary>Keeps the relay connection up while signed in, backing off between tries.</summary>
    private async Task Loop(CancellationToken ct)
    {
        // Seconds to wait before retrying: reset to 5 after an accepted session; failures double
        // it 5, 10, 20, 40, 80, then cap at 120.
        int backoff = 5;
        while (!ct.IsCancellationRequested)
        {
            // Sign-in is checked every 2 s without touching the backoff.
            if (!Wanted) { Status = "Waiting for sign-in"; await Delay(2000, ct); continue; }
            try
            {
                Status = "Connecting…";
                bool delivered = await RunOnce(ct);
                backoff = delivered ? 5 : Math.Min(backoff * 2, 120);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e)
            {
                Log.Warn("Calls connection dropped: " + e.Message);
                backoff = Math.Min(backoff * 2, 120);
            }
            Connected = false;
            // A call can't outlive its socket.
            if (State != CallState.Idle) EndLocal("The call dropped (connection lost).");
            _dialCancelled = false;   // nor can a cancelled dial's call_out
            Changed?.Invoke();
            if (ct.IsCancellationRequested) break;
            if (Wanted) Status = $"Reconnecting in {backoff} s";
            await Delay(backoff * 1000, ct);
        }
        Connected = false;
    }

    private async Task<bool> RunOnce(CancellationToken outer)
    {
        using var ws = new ClientWebSocket();
        // Keep-alive pings every 20 s help detect a silent drop.
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        // A linked source lets RunOnce stop its own receiver without cancelling Loop.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
        var ct = cts.Token;
        using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // A connect stuck past 15 s throws, and Loop counts it as a failure.
            connectCts.CancelAfter(TimeSpan.FromSeconds(15));
            await ws.ConnectAsync(new Uri(Url), connectCts.Token);
        }
        // Published only after connecting, so Send can deliver the hello.
        _ws = ws;

        var cs = CurrentCallsign();
        // Kept to notice a different login later in the session.
        var token = Api.Token;
        await Send(new Dictionary<string, object?> { ["t"] = "hello", ["v"] = 1, ["kind"] = "call", ["token"] = token, ["cs"] = cs });
        var first = await Receive(ws, ct);
        // Null means the server closed, and a binary first frame has no Text; either fails the
        // handshake.
        if (first is not { } f0 || f0.Text is not { } helloMsg) return false; // a dead handshake is worth a retry, not a warning
        if (Str(helloMsg, "t") == "error")
        {
            Status = Str(helloMsg, "msg");
            Log.Warn("Calls refused: " + Status);
            return false;
        }
        // The reply goes through Handle, so a welcome sets Me and RingSeconds.
        Handle(helloMsg);
        Generation++;
        Connected = true;
        Status = "Ready for calls";
        Log.Info("Calls connected as " + Me);
        Changed?.Invoke();

        var receiver = Task.Run(() => ReceiveLoop(ws, ct), ct);
        try
        {
            // Rechecks once a second, or sooner when the receiver ends.
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open && !receiver.IsCompleted)
            {
                if (!Wanted || Api.Token != token) break; // signed out / another login — end the session
                var now = CurrentCallsign();
                // A changed callsign is sent mid-session with ident, without reconnecting.
                if (now != cs) { cs = now; await Send(new { t = "ident", cs }); }
                await Task.WhenAny(receiver, Task.Delay(1000, ct));
            }
        }
        finally
        {
            try
            {
                // A bye and a normal close are attempted only on an open socket, with the close
                // bounded to 3 s.
                if (ws.State == WebSocketState.Open)
                {
                    await Send(new { t = "bye" });
                    using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", closeCts.Token);
                }
            }
            catch { }
            // Cleared before cancelling, so no send reaches this socket any more.
            _ws = null;
            cts.Cancel();
            // Waits for the receiver to finish; its faults, such as an oversized message, are
            // swallowed here.
            try { await receiver; } catch { }
        }
        // True means the handshake was accepted, even if the session later dropped, which resets
        // the backoff.
        return true;
    }

    private string CurrentCallsign()
    {
        try { return (Callsign?.Invoke() ?? "").Trim().ToUpperInvariant(); } catch { return ""; }
    }

    private async Task ReceiveLoop(ClientWebSocket ws, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            var msg = await Receive(ws, ct);
            if (msg is null) break;
            // Binary frames go to call audio; with no call audio they are dropped.
            if (msg.Value.Binary is { } frame) { _audio?.Received(frame); continue; }
            if (msg.Value.Text is not { } m) continue;
            // An error message ends the receive loop, which makes RunOnce close the session.
            if (Str(m, "t") == "error") { Status = Str(m, "msg"); Log.Warn("Calls: " + Status); return; }
            try { Handle(m); }
            catch (Exception e) { Log.Warn("Call message failed", e); }
        }
    }

    /// <summary>
    /// Serialized before taking the lock; returns false when the socket isn't open or the 5 s send
    /// fails.
    /// </summary>
    private async Task<bool> Send(object o)
    {
        var ws = _ws;
        if (NoDevices || ws == null || ws.State != WebSocketState.Open) return false;
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(o));
        await _sendLock.WaitAsync();
        try
        {
            using var ss = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ss.Token);
            return true;
        }
        catch (Exception e)
        {
            Log.Warn("Calls: send failed", e);
            return false;
        }
        finally { _sendLock.Release(); }
    }

    public Task<bool> SendAtc(object o) => Send(o);

    /// <summary>
    /// Frames are sent whole as binary messages; a failed or 2 s timed-out frame is dropped without
    /// logging.
    /// </summary>
    public async Task SendAtcAudio(byte[] frame)
    {
        var ws = _ws;
        if (NoDevices || ws == null || ws.State != WebSocketState.Open) return;
        await _sendLock.WaitAsync();
        try
        {
            using var ss = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await ws.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, ss.Token);
        }
        catch { }
        finally { _sendLock.Release(); }
    }

    private async Task SendAudio(byte[] frame)
    {
        var ws = _ws;
        // Frames are sent only while the call is Up.
        if (ws == null || ws.State != WebSocketState.Open || State != CallState.Up) return;
        await _sendLock.WaitAsync();
        try
        {
            using var ss = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await ws.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, ss.Token);
        }
        catch { }
        finally { _sendLock.Release(); }
    }

    /// <summary>
    /// One sender at a time on the socket, shared by text, call audio and ATC audio.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly object _gate = new();

    private static async Task<Msg?> Receive(ClientWebSocket ws, CancellationToken ct)
    {
        // Fragments are read 8 KB at a time into one buffer; over 4,000,000 bytes throws and ends
        // the session.
        var buf = new byte[8192];
        using var ms = new MemoryStream();
        WebSocketMessageType type;
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            type = r.MessageType;
            ms.Write(buf, 0, r.Count);
            if (ms.Length > 4_000_000) throw new InvalidDataException("call message too big");
        } while (!r.EndOfMessage);
        // The type comes from the last fragment read.
        if (type == WebSocketMessageType.Binary) return new Msg(null, ms.ToArray());
        try
        {
            using var doc = JsonDocument.Parse(ms.ToArray());
            // Cloned so the element outlives the disposed document.
            return new Msg(doc.RootElement.Clone(), null);
        }
        catch (JsonException) { return new Msg(default(JsonElement), null); }
    }

    private static double Num(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d : 0;
    private static string Str(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Cancellation is swallowed; callers check the token themselves.
    /// </summary>
    private static async Task Delay(int ms, CancellationToken ct) { try { await Task.Delay(ms, ct); } catch (OperationCanceledException) { } }

    /// <summary>
    /// Receive sets exactly one of Text and Binary.
    /// </summary>
    private readonly record struct Msg(JsonElement? Text, byte[]? Binary);

    private CancellationTokenSource? _cts;
    private ClientWebSocket? _ws;
    private CallAudio? _audio;
    private Timer? _pttTimer;
}
