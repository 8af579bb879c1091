using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using NAudio.Wave;
using WelneRix.Audio;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Sim;
using Xunit;

namespace WelneRix.Tests;

/// <summary>The cabin, gate, crew, call and ATC audio: everything before the sound device, which Linux lacks.</summary>
[Collection("app")]
public class AudioTests
{
    readonly ServerFixture _fx;
    public AudioTests(ServerFixture fx) => _fx = fx;

    static string Here([CallerFilePath] string p = "") => Path.GetDirectoryName(p)!;

    /// <summary>An output that records what it was asked to play.</summary>
    sealed class Rec : IAudioOut
    {
        public readonly List<string> Played = new();
        public void PlayPa(string file) => Played.Add("PA " + file);
        public bool PaPlaying => false;
        public void StartAmbiance(string file) { Played.Add("AMB " + file); AmbiancePlaying = true; }
        public void StopAmbiance() { if (AmbiancePlaying) Played.Add("AMB stop"); AmbiancePlaying = false; }
        public bool AmbiancePlaying { get; private set; }
        public void PlayGate(IReadOnlyList<string> files) => Played.Add("GATE " + string.Join(" ", files));
        public bool GatePlaying => false;
        public void StopGate() { }
        public void StopAll() { }
        public void SetPaused(bool paused) { }
    }

    static AudioPack Pack()
    {
        var p = new AudioPack();
        for (int i = 1; i <= 8; i++) p.Slots[i] = new() { "s" + i };
        p.Boarding.Add("board"); p.Deboarding.Add("deboard");
        return p;
    }

    /// <summary>Runs the cabin for some seconds of sim time, one reading a second.</summary>
    static void Run(CabinAudio c, SimData d, TrackerState s, int sec)
    {
        for (int i = 0; i < sec; i++) { d.T = d.T.AddSeconds(1); c.Tick(d, s); }
    }

    [Fact]
    public void CabinAnnouncementsFollowTheFlight()
    {
        Settings.Current.GsxSync = false;
        var rec = new Rec();
        var c = new CabinAudio(rec);
        var d = new SimData { T = DateTime.UtcNow, AltFt = 374, OnGround = true };
        var s = new TrackerState { Phase = Phase.Preflight };
        c.Begin(Pack(), 150, "fast", false, s, d, d.T, 374, 228);
        // The boarding bar: pause holds the pre-boarding wait, Board now ends it.
        c.SetBoardingTimerPaused(true);
        Run(c, d, s, 400);
        Assert.True(c.PreBoardingPaused);
        Assert.Contains("timer paused", c.Status);
        c.BoardNow();
        Assert.True(c.BoardingInProgress);
        Assert.Equal(new[] { "PA s1", "AMB board" }, rec.Played);
        c.FinishBoardingNow();
        Assert.Equal(new[] { "AMB stop", "PA s2" }, rec.Played.Skip(2));
        // Safety 30 s after the boarding-complete PA, then takeoff, climb, descent, approach, landing, gate.
        Run(c, d, s, 32);
        s.Phase = Phase.TaxiOut; s.BlockOff = d.T; Run(c, d, s, 5);
        s.Phase = Phase.Climb; s.Takeoff = d.T; d.OnGround = false; d.AltFt = 4000; d.AglFt = 3600; Run(c, d, s, 5);
        s.Phase = Phase.Descent; d.AltFt = 17000; Run(c, d, s, 5);
        s.Phase = Phase.Approach; d.AltFt = 4000; Run(c, d, s, 5);
        s.Phase = Phase.Landed; s.Landing = d.T; d.OnGround = true; d.AltFt = 228; d.AglFt = 0; d.GsKt = 20; Run(c, d, s, 17);
        d.GsKt = 0; s.AtGate = true; Run(c, d, s, 2);
        Assert.Equal(new[] { "s1", "s2", "s3", "s4", "s5", "s6", "s7", "s8" },
            rec.Played.Where(x => x.StartsWith("PA ")).Select(x => x[3..]));
        // Deboarding ambiance once the door has been open 10 s.
        d.DoorOpen = true; Run(c, d, s, 12);
        Assert.Equal("AMB deboard", rec.Played[^1]);
    }

    [Fact]
    public void CrewAskBeforeBoardingAndHoldOnNotYet()
    {
        Settings.Current.GsxSync = false; Settings.Current.CrewOn = true;
        var rec = new Rec();
        var shown = new List<CrewPrompt>();
        var said = new List<IReadOnlyList<string>>();
        var c = new CabinAudio(rec) { CrewShow = shown.Add, CrewSay = said.Add, CrewBusy = () => false };
        var crew = new CrewVoice("Ana", Enumerable.Range(0, 13).ToDictionary(i => i, i => "c" + i));
        var d = new SimData { T = DateTime.UtcNow, AltFt = 374, OnGround = true };
        c.Begin(Pack(), 150, "fast", false, null!, d, d.T, 374, 228, crew: crew);
        Run(c, d, null!, 305);
        // Security checks started and done, then the question with its two buttons.
        Assert.Equal(new[] { 1, 2 }, shown.Take(2).Select(p => p.Line));
        Assert.Equal(new[] { "c0", "c1" }, said[0]);
        Assert.Equal(new[] { "yes", "notyet" }, shown[^1].Buttons);
        c.CrewButton("notyet");
        Assert.Equal(6, shown[^1].Line);
        Run(c, d, null!, 60);
        Assert.True(c.PreBoarding);   // held for the captain
        c.CrewButton("ready");
        Assert.Equal(5, shown[^1].Line);
        Run(c, d, null!, 2);
        Assert.True(c.BoardingInProgress);
        Assert.Contains("PA s1", rec.Played);
    }

    /// <summary>Starts a flight on the server stand-in for the gate and announcement manifests, and cancels it after.</summary>
    async Task Flight(RouteInfo route, Func<int, Task> body)
    {
        await _fx.SignInAsync("SMU0002", "4321");
        int id = (int)(await Api.StartFlightAsync(route, 5, "xplane", "A320", null))["flight_id"]!;
        try { await body(id); }
        finally { await Api.CancelFlightAsync(id); }
    }

    static RouteInfo Sdr101 => new() { Id = 1, Airline = "SDR", FlightNumber = "SDR101", Callsign = "SDR101", Dep = "LPPT", Arr = "LPPR" };

    [Fact]
    public Task AnnouncementPackDownloadsChecksAndCaches() => Flight(Sdr101, async id =>
    {
        var pack = await AudioPack.LoadAsync(id);
        Assert.Equal(Enumerable.Range(1, 8), pack.Slots.Keys.Order());
        Assert.True(pack.Boarding.Count > 0 && pack.Deboarding.Count > 0 && pack.MaxPax > 0);
        // Cached under the hash of what was downloaded.
        Assert.All(pack.Slots.Values.SelectMany(x => x), f => Assert.Equal(Path.Combine(AudioPack.CacheDir,
            Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))).ToLowerInvariant() + Path.GetExtension(f)), f));
        // A download that doesn't match its sha256 is refused and leaves nothing behind.
        File.Delete(pack.Slots[8][0]);
        Media.Damage = "announcements/SDR/slot8.wav";
        try { Assert.False((await AudioPack.LoadAsync(id)).Slots.ContainsKey(8)); }
        finally { Media.Damage = null; }
        Assert.False(File.Exists(pack.Slots[8][0]));
        Assert.Empty(Directory.GetFiles(AudioPack.CacheDir, "*.part"));
        // Old files and leftover parts go; files in use stay.
        var old = Path.Combine(AudioPack.CacheDir, "old.ogg"); File.WriteAllText(old, "");
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-61));
        File.WriteAllText(old + ".part", "");
        AudioPack.PruneCache();
        Assert.False(File.Exists(old) || File.Exists(old + ".part"));
        Assert.True(File.Exists(pack.Slots[1][0]));
        // Without the server's manifest the flight goes on without sounds.
        Assert.Empty((await AudioPack.LoadAsync(999999)).Slots);
    });

    [Fact]
    public async Task GateCallsWithCodesharesAndWetLease()
    {
        await Flight(Sdr101, async id =>
        {
            var g = await GatePack.LoadAsync(id, departure: true);
            string P(string n) => g.Phrases[n];
            string[] Num(string n) => n.Select(ch => g.Digits[ch]).ToArray();
            var cs = Assert.Single(g.Codeshares);
            Assert.Equal(new[] { P("welcome"), g.AirlineClip!, P("flight") }.Concat(Num(g.FlightDigits))
                .Concat(new[] { P("alsoknownas"), cs.clip, P("flight") }).Concat(Num(cs.digits))
                .Concat(new[] { P("to"), g.DestClip!, P("remainseated") }), g.Intro());
            Assert.Contains(P("group1priority"), g.Group(1));
            Assert.False((await GatePack.LoadAsync(id, departure: false)).Usable);   // arrivals have no gate calls
        });
        // A wet lease names its operator, not the codeshares.
        await Flight(new() { IsWetLease = true, WetLeaseRouteId = 1, OnBehalf = "Mare Air", Airline = "SDR", FlightNumber = "MRA220",
            Callsign = "SDR220", Dep = "LPPT", Arr = "LPFR" }, async id =>
        {
            var g = await GatePack.LoadAsync(id, departure: true);
            string P(string n) => g.Phrases[n];
            Assert.True(g.WetLease);
            Assert.Empty(g.Codeshares);
            Assert.Equal(new[] { P("to"), g.DestClip!, P("pleasenoteoperatedby"), g.OperatorClip!, P("onbehalfof"), g.AirlineClip!, P("remainseated") },
                g.Intro().TakeLast(7));
            Assert.DoesNotContain(P("group1priority"), g.Group(1));
        });
    }

    [Fact]
    public void JetwayMuffles()
    {
        float Level(int hz, int distance)
        {
            var m = new float[48000];
            for (int i = 0; i < m.Length; i++) m[i] = 0.3f * MathF.Sin(2 * MathF.PI * hz * i / 48000);
            return JetwayFx.Render(m, 48000, distance).Skip(24000).Max(Math.Abs);
        }
        Assert.True(Level(3000, 100) < Level(3000, 0) * 0.3f);   // far away, the highs are gone
        Assert.True(Level(60, 50) < Level(800, 50) * 0.3f);      // no bass through a PA speaker
    }

    [Fact]
    public async Task CrewVoicesPickAndLoudness()
    {
        await _fx.SignInAsync("SMU0002", "4321");
        await CrewVoices.ListAsync(force: true);
        Assert.True(CrewVoices.Names.Count >= 2);
        var named = await CrewVoices.PickAsync(CrewVoices.Names[1], 7);
        Assert.Equal(CrewVoices.Names[1], named!.Name);
        Assert.All(named.Files.Values, f => Assert.True(File.Exists(f)));
        // The same flight always gets the same member.
        Assert.Equal((await CrewVoices.PickAsync(CrewVoices.Random, 7))!.Name, (await CrewVoices.PickAsync(CrewVoices.Random, 7))!.Name);
        // Speech is brought towards -15.2 dB: at most 12 dB, never past a 0.98 peak, untouched with no speech.
        Assert.Equal(1f, CrewVoices.GainFromMeasure(null, 0.5));
        Assert.Equal(3.98f, CrewVoices.GainFromMeasure(-40, 0.1), 0.01f);
        Assert.Equal(1.96f, CrewVoices.GainFromMeasure(-27.2, 0.5), 0.01f);
    }

    [Fact]
    public void AudioEngineDecodesOggAndWavAndStaysOffWithoutADevice()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        string ogg = Path.Combine(Here(), "tone.ogg"), wav = Path.Combine(dir, "tone.wav"), bad = Path.Combine(dir, "bad.ogg");
        using (var w = new WaveFileWriter(wav, new WaveFormat(22050, 16, 2)))
            for (int i = 0; i < 22050; i++) { var v = (short)(16384 * Math.Sin(2 * Math.PI * 440 * i / 22050)); w.WriteSample(v / 32768f); w.WriteSample(v / 32768f); }
        File.WriteAllText(bad, "not a sound");
        // A 0.5 sine measures -9 dB: brought down to -15.2 dB.
        Assert.Equal(0.49f, CrewVoices.GainFor(ogg), 0.03f);
        Assert.Equal(0.49f, CrewVoices.GainFor(wav), 0.03f);
        // The program's cabin audio plays through the engine; the boarding music can't be decoded and is left out.
        using var e = new AudioEngine();
        var c = new CabinAudio(e);
        var pack = new AudioPack();
        pack.Slots[1] = new() { ogg }; pack.Boarding.Add(bad);
        c.Begin(pack, 150, "fast", false, null!, null!, DateTime.UtcNow, null, null);
        c.BoardNow();
        e.PlayGate(new[] { wav, bad, ogg });
        Assert.True(e.PaPlaying && e.GatePlaying);
        Assert.False(e.AmbiancePlaying);
        c.Stop();
        Assert.False(e.PaPlaying || e.GatePlaying);
    }

    [Fact]
    public void CallAndAtcAudio()
    {
        // mu-law: 60 ms of 8 kHz speech is 480 bytes each way, back within a quantization step.
        var pcm = new byte[960];
        for (int i = 0; i < 480; i++) BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 8000)));
        var back = CallAudio.Decode(CallAudio.Encode(pcm, pcm.Length));
        Assert.Equal(960, back.Length);
        Assert.All(Enumerable.Range(0, 480), i => Assert.InRange(BitConverter.ToInt16(back, i * 2) - BitConverter.ToInt16(pcm, i * 2), -300, 300));
        // ATC frame: header, 8 kHz half (anti-aliased: a 7 kHz tone doesn't fold down), then the 16 kHz samples.
        using var atc = new AtcAudio();
        var mic = new byte[1920];
        for (int i = 0; i < 960; i++) BitConverter.TryWriteBytes(mic.AsSpan(i * 2), (short)(16000 * Math.Sin(2 * Math.PI * 7000 * i / 16000)));
        var f = atc.Pack(mic, mic.Length);
        Assert.Equal(new byte[] { 0xA2, 480 >> 8, 480 & 0xFF }, f[..3]);
        Assert.Equal(1443, f.Length);
        Assert.Equal(0.49f, atc.MicLevel, 0.02f);
        short Max(byte[] mu) => CallAudio.Decode(mu).Chunk(2).Skip(10).Max(b => Math.Abs(BitConverter.ToInt16(b)));
        Assert.True(Max(f[3..483]) < Max(f[483..]) / 5);
        // SELCAL: two pairs of distinct ARINC tones; a valid code opens the squelch.
        Assert.True(AtcAudio.ValidSelcal("ABCD"));
        Assert.False(AtcAudio.ValidSelcal("AACD") || AtcAudio.ValidSelcal("ABCI") || AtcAudio.ValidSelcal("ABC"));
        atc.Selcal("ab-cd");
        Thread.Sleep(300);
        Assert.False(atc.Receiving);
        atc.Selcal("abcd");
        for (int i = 0; i < 40 && !atc.Receiving; i++) Thread.Sleep(50);
        Assert.True(atc.Receiving);
    }

    [Fact]
    public void RingerFallsBackToAToneAndStaysOffWithoutADevice()
    {
        float[] Read(ISampleProvider p, int n) { var b = new float[n]; Assert.Equal(n, p.Read(b, 0, n)); return b; }
        var ring = Ringer.FallbackTone(true);
        for (int cycle = 0; cycle < 2; cycle++)
        {
            var b = Read(ring, 4800);   // 0.4 s on, 0.2 s off at 8 kHz, over and over
            Assert.True(b.Take(3200).Max() > 0.25f);
            Assert.All(b.Skip(3200), x => Assert.Equal(0f, x));
        }
        var back = Read(Ringer.FallbackTone(false), 40000);   // ring-back: 1 s on, 4 s off
        Assert.True(back.Take(8000).Max() > 0.25f && back.Skip(8000).All(x => x == 0));
        Ringer.Play("NO-SUCH-RING").Dispose();
    }
}
