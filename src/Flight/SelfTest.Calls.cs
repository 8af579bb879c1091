using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelneRix.Audio;
using WelneRix.Core;
using WelneRix.Live;

namespace WelneRix.Flight;

/// The push to talk capture and the call audio.
public static partial class SelfTest
{
    static AudioPack FakePack()
    {
        var p = new AudioPack();
        for (int i = 1; i <= 8; i++) p.Slots[i] = new List<string> { "s" + i };
        p.Boarding.Add("b");
        p.Deboarding.Add("d");
        return p;
    }

    // The ringtones' folder, and the call client the call checks feed.
    static string snd = "";
    static CallClient cc = null!;

    /// <summary>A ringtone ships when Ringer finds a file for it in the sounds folder.</summary>
    static bool Ringback(string name) => new[] { ".ogg", ".mp3", ".wav" }.Any(x => File.Exists(Path.Combine(snd, name + x)));

    /// <summary>Hands one server message to the call client; an empty one is the other side pressing talk.</summary>
    static void GotCall(string json) =>
        cc.Handle(System.Text.Json.JsonDocument.Parse(json == "" ? "{\"t\":\"ptt\",\"on\":1}" : json).RootElement);

    static void CallTests(Action<bool, string> Check)
    {
        // One key or two held at once (Ctrl+T), never a third, and letting go of all ends it.
        var ptt = new PttCapture(new[] { "K:04" });
        Check(ptt.Feed(new[] { "K:04" }) == null && ptt.Feed(new[] { "K:11" }) == null
              && ptt.Feed(new[] { "K:11", "K:54" }) == null && ptt.Feed(new[] { "K:54" }) == null
              && ptt.Feed(Array.Empty<string>()) == "K:11+K:54", "push-to-talk: two keys held together (Ctrl + T)");
        ptt = new PttCapture(null);
        Check(ptt.Feed(new[] { "J:1:4" }) == null && ptt.Feed(Array.Empty<string>()) == "J:1:4", "push-to-talk: one joystick button");
        ptt = new PttCapture(null);
        ptt.Feed(new[] { "J:0:2" });
        ptt.Feed(new[] { "J:0:2", "K:A3", "K:20" });
        Check(ptt.Feed(Array.Empty<string>()) == "K:A3+J:0:2", "push-to-talk: at most two, keys first");
        Check(PttInput.Describe("K:11+K:54") == "Ctrl + T" && PttInput.Describe("J:1:4") == "Joystick 2 button 5"
              && PttInput.Describe("") == "Not set" && PttInput.Describe("K:05") == "Mouse button 4", "push-to-talk names");
        Check(PttInput.Parse("K:11+K:54+K:20").Count == 2, "push-to-talk: never more than two inputs");
        // G.711 mu-law: eight bits per sample at the call's rate, and the round trip stays close.
        var tone = new byte[480 * 2];
        for (int i = 0; i < 480; i++)
        {
            short s = (short)(Math.Sin(i * 2 * Math.PI * 440 / 8000) * 12000);
            tone[i * 2] = (byte)(s & 0xFF);
            tone[i * 2 + 1] = (byte)(s >> 8);
        }
        var mu = CallAudio.Encode(tone, tone.Length);
        var back = CallAudio.Decode(mu);
        double worst = 0;
        for (int i = 0; i < 480; i++)
            worst = Math.Max(worst, Math.Abs(BitConverter.ToInt16(tone, i * 2) - BitConverter.ToInt16(back, i * 2)));
        Check(mu.Length == 480 && back.Length == 960 && worst < 600,
              $"call audio: 60 ms is 480 bytes, mu-law round trip within {worst:0}");
        // The radio cut-off, on a raw tone: 80 Hz stays under a quarter of the level at 1 kHz.
        float Level(double hz)
        {
            var raw = new NAudio.Wave.SampleProviders.SignalGenerator(8000, 1) { Frequency = hz, Gain = 0.3 };
            var radio = new RadioVoice(raw, () => 1f);
            var buf = new float[8000];
            radio.Read(buf, 0, buf.Length);
            return buf.Skip(2000).Select(Math.Abs).Max();
        }
        float low = Level(80), high = Level(1000);
        Check(low < high * 0.25f && high > 0.2f, $"call audio: no bass (80 Hz at {low:0.00}, 1 kHz at {high:0.00})");
        // The ringtones are installed.
        snd = Path.Combine(AppContext.BaseDirectory, "Ui", "Sounds");
        Check(new[] { "RINGOPS", "RINGPILOT", "RINGOUT" }.All(Ringback), "calls: ringtones are installed");
        // The call client, fed the server's messages. Me is the flight's callsign.
        cc = new CallClient { NoDevices = true };
        GotCall("{\"t\":\"welcome\",\"id\":3,\"me\":\"SHK123\",\"ring_s\":10}");
        Check(cc.Me == "SHK123" && cc.RingSeconds == 10, "calls: known as the flight's callsign");
        int incoming = 0;
        cc.Incoming += () => incoming++;
        GotCall("{\"t\":\"call_in\",\"id\":7,\"from\":\"SHK OPS\",\"sub\":\"SMU0001\",\"ops\":1,\"ring_s\":10}");
        Check(cc.State == CallState.RingingIn && cc.Peer == "SHK OPS" && cc.CallId == 7 && incoming == 1
              && cc.FromOps, "calls: ringing in (ops ringtone)");
        GotCall("{\"t\":\"call_in\",\"id\":8,\"from\":\"EFY9\",\"sub\":\"SMU0009\"}");
        Check(cc.CallId == 7 && incoming == 1, "calls: a second caller doesn't take over a ringing call");
        GotCall("{\"t\":\"call_up\",\"id\":7,\"with\":\"SHK OPS\",\"sub\":\"SMU0001\"}");
        Check(cc.State == CallState.Up, "calls: answered");
        GotCall("");
        Check(cc.PeerTalking, "calls: the other side talking shows");
        GotCall("{\"t\":\"call_end\",\"id\":7,\"why\":\"hangup\",\"msg\":\"SHK OPS hung up.\"}");
        Check(cc.State == CallState.Idle && !cc.PeerTalking && cc.Notice == "SHK OPS hung up."
              && cc.LastPeer == "SHK OPS", "calls: hung up, ready to call back");
        GotCall("{\"t\":\"call_end\",\"id\":7,\"why\":\"ended\",\"msg\":\"\"}");
        Check(cc.Notice == "SHK OPS hung up.", "calls: a late end for a finished call changes nothing");
        GotCall("{\"t\":\"call_out\",\"id\":9,\"to\":\"SMU0002\"}");
        GotCall("{\"t\":\"call_end\",\"id\":9,\"why\":\"no_answer\",\"msg\":\"SMU0002 didn't answer.\"}");
        Check(cc.State == CallState.Idle && cc.Notice == "SMU0002 didn't answer.", "calls: unanswered after 10 s");
        GotCall("{\"t\":\"call_end\",\"id\":null,\"why\":\"blocked\",\"msg\":\"SMU0002 declined your last call. You can call again in 9 min.\"}");
        Check(cc.Notice.Contains("9 min"), "calls: blocked for 10 min after being declined");
    }
}
