using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudio.Codecs;
using WelneRix.Core;

namespace WelneRix.Audio;

// ATC radio audio: incoming voices are mixed and played through a radio effect on the speaker;
// while transmitting, the microphone is packed into frames for the caller to publish.
public sealed class AtcAudio : IDisposable
{
    // Mixer format: 8 kHz mono float, run through RadioVoice before playback.
    private static readonly WaveFormat Mix = WaveFormat.CreateIeeeFloatWaveFormat(8000, 1);

    // Microphone capture format, and the low-pass FIR applied before decimating 16 kHz to 8 kHz.
    private static readonly WaveFormat Wide = new(16000, 16, 1);
    /// <summary>
    /// Half-band low-pass: every other tap is zero apart from the 0.5 centre, and the taps sum to
    /// about 0.999, so the level at DC is kept.
    /// </summary>
    private static readonly float[] Fir =
    [
        -0.0106f, 0f, 0.0329f, 0f, -0.0827f, 0f, 0.3099f, 0.5f, 0.3099f, 0f, -0.0827f, 0f, 0.0329f,
        0f, -0.0106f,
    ];

    private IWaveIn? _in;
    private IWavePlayer? _out;
    private readonly MixingSampleProvider _mixer;
    private readonly RadioVoice _radio;

    public event Action<byte[]>? Captured;           // packed mic frame — caller publishes
    /// <summary>
    /// Frame layout: 0xA2, the half-rate count m as two big-endian bytes, m μ-law bytes at 8 kHz,
    /// then all n μ-law bytes at 16 kHz. A 60 ms batch of 1920 bytes gives n=960, m=480 and a
    /// 1443-byte frame.
    /// </summary>
    public byte[] Pack(byte[] pcm16k, int count)     // downsample 16k→8k + μ-law + type/length header
    {
        // An odd trailing byte is dropped.
        int n = count / 2;
        var pcm = new short[n];
        float peak = 0;
        for (int i = 0; i < n; i++)
        {
            pcm[i] = BitConverter.ToInt16(pcm16k, i * 2);
            // Dividing by 32768 maps short.MinValue to exactly 1, so the peak stays within 0..1.
            peak = Math.Max(peak, Math.Abs(pcm[i] / 32768f));
        }
        MicLevel = peak;

        // Decimating by 2 needs the anti-alias low-pass in front; the full-rate samples follow
        // the decimated ones in the same frame.
        int m = n / 2;
        var outFrame = new byte[3 + m + n];
        outFrame[0] = 0xA2; outFrame[1] = (byte)(m >> 8); outFrame[2] = (byte)(m & 0xFF);
        for (int i = 0; i < n; i++)
        {
            // The history slides one sample per input, so it always holds the latest 15 full-rate
            // samples.
            Array.Copy(_hist, 1, _hist, 0, _hist.Length - 1);
            _hist[^1] = pcm[i];
            // Every second input sample yields one half-rate sample.
            if ((i & 1) == 1 && i / 2 < m)
            {
                float acc = 0;
                for (int t = 0; t < Fir.Length; t++) acc += _hist[t] * Fir[t];
                // The filter can overshoot the 16-bit range, so the sum is clamped before
                // encoding.
                outFrame[3 + i / 2] = MuLawEncoder.LinearToMuLawSample((short)Math.Clamp(acc, short.MinValue, short.MaxValue));
            }
            outFrame[3 + m + i] = MuLawEncoder.LinearToMuLawSample(pcm[i]);
        }
        return outFrame;
    }
    /// <summary>
    /// The history lives across calls, so each batch continues filtering from the previous batch's
    /// last samples; Pack calls must not interleave.
    /// </summary>
    private readonly float[] _hist = new float[Fir.Length];

    /// <summary>
    /// Set by the caller and read on the capture thread.
    /// </summary>
    private volatile bool _tx;
    public bool Transmitting { get => _tx; set => _tx = value; }
    public bool HasMic => _in != null;
    public float MicLevel { get; private set; }   // 0..1 peak of the last mic batch

    private bool _open;                               // squelch open/closed
    private readonly System.Threading.Timer _squelchTimer;
    public void SetHf(bool hf, bool staticOn) { _radio.Hf = hf; _radio.HfStatic = staticOn; }

    // SELCAL — two tone pairs from the 16 ARINC tones, A-S.
    private static readonly Dictionary<char, double> SelcalHz = new()
    {
        ['A'] = 312.6, ['B'] = 346.7, ['C'] = 384.6, ['D'] = 426.6,
        ['E'] = 473.2, ['F'] = 524.8, ['G'] = 582.1, ['H'] = 645.7,
        ['J'] = 716.1, ['K'] = 794.3, ['L'] = 881.0, ['M'] = 977.2,
        ['P'] = 1083.9, ['Q'] = 1202.3, ['R'] = 1333.5, ['S'] = 1479.1,
    };
    /// <summary>
    /// Null or any length but four fails. Letters must be uppercase table keys, and each pair needs
    /// two different tones.
    /// </summary>
    public static bool ValidSelcal(string? code) => code?.Length == 4
        && code.All(SelcalHz.ContainsKey) && code[0] != code[1] && code[2] != code[3];
    public void Selcal(string code)
    {
        code = (code ?? "").ToUpperInvariant();
        if (!ValidSelcal(code)) return;
        const double rate = 8000;
        // At 8000 samples per second this is 1 s per tone, a 0.2 s gap and 0.1 s of silence at
        // each end: 19200 samples, or 38400 bytes, in all.
        int tone = (int)rate, gap = (int)rate / 5, lead = (int)rate / 10;
        var pcm = new byte[(lead + tone + gap + tone + lead) * 2];
        // Ramp each tone in and out over 10 ms so its edges don't click.
        void Pair(int start, char a, char b)
        {
            double fa = SelcalHz[a], fb = SelcalHz[b];
            for (int n = 0; n < tone; n++)
            {
                // The ramp is rate * 0.01 = 80 samples at each end.
                double env = Math.Min(1, Math.Min(n, tone - 1 - n) / (rate * 0.01));
                // Two full sines sum to at most 2, so the peak is 0.64 of full scale and the clamp
                // never cuts in.
                double s = 0.32 * env * (Math.Sin(2 * Math.PI * fa * n / rate) + Math.Sin(2 * Math.PI * fb * n / rate));
                short v = (short)Math.Clamp(s * 32767, short.MinValue, short.MaxValue);
                pcm[(start + n) * 2] = (byte)(v & 0xFF);
                pcm[(start + n) * 2 + 1] = (byte)((v >> 8) & 0xFF);
            }
        }
        Pair(lead, code[0], code[1]);
        Pair(lead + tone + gap, code[2], code[3]);
        // Every alert shares one talker with no frequency, so only Flush() or Flush("") silences
        // it.
        FeedPcm("SELCAL", pcm);
    }

    public AtcAudio()
    {
        // ReadFully keeps the mixer returning silence when it has no inputs, so playback doesn't
        // end once every talker is removed.
        _mixer = new MixingSampleProvider(Mix) { ReadFully = true };
        // Volume is read through the delegate rather than once, so a settings change applies
        // without a restart.
        _radio = new RadioVoice(_mixer, () =>
            Math.Clamp(Settings.Current.AtcVolume, 0, 100) / 100f);
        // The first squelch check runs after 100 ms, then every 50 ms.
        _squelchTimer = new System.Threading.Timer(_ => CheckSquelch(), null, 100, 50);
    }

    public void Start()
    {
        Log.Info($"ATC audio starting (speaker {CallAudio.OutputDevice()}, microphone {CallAudio.InputDevice()}, 16 kHz)");
        // The speaker opens before the microphone so incoming audio works even when the mic then
        // fails.
        _out = AudioDevices.Output(CallAudio.OutputDevice(), latencyMs: 200, buffers: 3);
        _out.Init(new SampleToWaveProvider16(_radio));
        _out.Play();

        try
        {
            _in = AudioDevices.Input(CallAudio.InputDevice(), Wide, bufferMs: 60, buffers: 4);
            _in.DataAvailable += (_, e) =>
            {
                // Batches captured while unkeyed are dropped without packing, so MicLevel isn't
                // refreshed by them.
                if (!Transmitting || e.BytesRecorded <= 0) return; // only while keyed
                // Runs on the capture thread; a failing subscriber is only logged so recording
                // keeps going.
                try { Captured?.Invoke(Pack(e.Buffer, e.BytesRecorded)); }
                catch (Exception ex) { Log.Warn("ATC audio send failed", ex); }
            };
            _in.StartRecording();
        }
        catch (Exception ex)
        {
            // No microphone / mic unavailable: the receive path keeps running, and the caller is
            // told that this machine can't talk.
            Log.Warn("Microphone couldn't be opened for ATC", ex);
            try { _in?.Dispose(); } catch {}
            _in = null;
            // Thrown after the speaker is already playing, so the instance still receives.
            throw new InvalidOperationException("Your microphone couldn't be opened (Settings → Calls). You'll hear ATC and can reply with the buttons.", ex);
        }
    }

    public bool Receiving => _open;
    // Each sender gets its own buffer, mixed together.
    private readonly Dictionary<string, Talker> _talkers = new();
    private readonly object _gate = new();   // _talkers is touched by callers and the squelch timer

    private void FeedPcm(string key, byte[] pcm, string freq = "")
    {
        lock (_gate)
        {
        if (!_talkers.TryGetValue(key, out var t))
        {
            var buf = new BufferedWaveProvider(CallAudio.Format)
            {
                BufferDuration = TimeSpan.FromSeconds(10), DiscardOnBufferOverflow = true, ReadFully = false,
            };
            // With no prebuffer, fed audio starts on the next mixer read.
            t = new Talker { Buf = buf, Src = new JitterSource(buf, prebufferSeconds: 0), Freq = freq ?? "" };
            _talkers[key] = t;
            _mixer.AddMixerInput(t.Src);
        }
        // Audio beyond the 10 s buffer is discarded rather than raising an error.
        t.Buf.AddSamples(pcm, 0, pcm.Length);
        // One complete utterance.
        t.Src.Done();
        t.Last = DateTime.UtcNow;
        }
    }

    // Silence the voices buffered on the given frequency (all of them when none is given).
    public void Flush(string? freq = null)
    {
        // Done lets each source stop once its emptied buffer is read; the talker itself is left
        // for the idle sweep.
        lock (_gate)
        foreach (var t in _talkers.Values)
            if (freq == null || t.Freq == freq)
            { t.Buf.ClearBuffer(); t.Src.Done(); }
    }

    // A controller's whole utterance — played once, complete.
    public void Controller(string from, byte[] mulaw, string freq = "") => Feed("ATC|" + freq + "|" + from, mulaw, whole: true, freq);

    // A pilot's voice, arriving in parts.
    public void Pilot(string from, byte[] mulaw, string freq = "") => Feed("P|" + freq + "|" + from, mulaw, false, freq);
    /// <summary>
    /// The key must match the one Pilot builds, or the stream is never marked complete.
    /// </summary>
    public void PilotDone(string from, string freq = "")
    {
        lock (_gate)
            if (_talkers.TryGetValue("P|" + freq + "|" + from, out var t)) t.Src.Done();
    }

    /// <summary>
    /// Keys include the frequency, so the same sender on two frequencies gets two separate buffers.
    /// </summary>
    private void Feed(string key, byte[] mulaw, bool whole, string freq = "")
    {
        if (mulaw == null || mulaw.Length == 0) return;
        // Decoding happens before the lock so the timer and other feeders don't wait on it.
        var pcm = CallAudio.Decode(mulaw);
        lock (_gate)
        {
        if (!_talkers.TryGetValue(key, out var t))
        {
            var buf = new BufferedWaveProvider(CallAudio.Format)
            {
                BufferDuration = TimeSpan.FromSeconds(whole ? 40 : 6), DiscardOnBufferOverflow = true, ReadFully = false,
            };
            // A whole utterance plays at once; partial streams get a small jitter cushion.
            t = new Talker { Buf = buf, Src = new JitterSource(buf, prebufferSeconds: whole ? 0.0 : 0.35), Freq = freq ?? "" };
            _talkers[key] = t;
            _mixer.AddMixerInput(t.Src);
        }
        t.Buf.AddSamples(pcm, 0, pcm.Length);
        // More re-arms a talker marked done earlier, so once it drains it waits for a full
        // prebuffer again.
        if (whole) t.Src.Done(); else t.Src.More();
        t.Last = DateTime.UtcNow;
        }
    }

    private sealed class Talker { public BufferedWaveProvider Buf = null!; public JitterSource Src = null!; public DateTime Last; public string Freq = ""; }

    // Starts playing a talker's buffer once enough has built up (or the utterance is complete),
    // and pads with silence whenever nothing is playing.
    private sealed class JitterSource : ISampleProvider
    {
        private readonly ISampleProvider _src;
        private readonly BufferedWaveProvider _buf;
        /// <summary>
        /// Compared against BufferedBytes, so this counts bytes: 0.35 s gives 5600.
        /// </summary>
        private readonly int _need;                  // amount to buffer before playback starts
        private volatile bool _done;
        private volatile bool _playing;
        public JitterSource(BufferedWaveProvider buf, double prebufferSeconds)
        { _buf = buf; _src = buf.ToSampleProvider(); _need = (int)(16000 * prebufferSeconds); }
        public WaveFormat WaveFormat => _src.WaveFormat;

        /// <summary>
        /// Buffered audio that hasn't started yet counts too, so squelch opens and the idle sweep
        /// holds off while a prebuffer fills.
        /// </summary>
        public bool Playing => _playing || _buf.BufferedBytes > 0;
        public void Done() => _done = true;         // the utterance is complete
        public void More() => _done = false;        // more of the utterance is coming

        public int Read(float[] buffer, int offset, int count)
        {
            int have = _buf.BufferedBytes;
            // A complete utterance shorter than the prebuffer still plays.
            if (!_playing)
            {
                // Start once the prebuffer is filled, or right away when the utterance is complete.
                if (have >= _need || (_done && have > 0)) _playing = true;
            }
            int r = 0;
            if (_playing)
            {
                r = _src.Read(buffer, offset, count);
                // After running dry, the next part must refill the prebuffer before it is heard.
                if (r < count && _buf.BufferedBytes == 0) _playing = false;
            }
            // The mixer drops any input that returns fewer samples than asked, so the shortfall is
            // padded instead.
            for (int i = r; i < count; i++) buffer[offset + i] = 0;
            return count;   // always a full buffer to the mixer — padded with silence
        }
    }

    // Runs on the timer thread; an exception there must not take the process down.
    private void CheckSquelch()
    {
        try { CheckSquelchCore(); }
        catch (Exception ex) { Log.Warn("ATC audio squelch check failed", ex); }
    }

    private void CheckSquelchCore()
    {
        // Open while any incoming voice is playing.
        bool open;
        lock (_gate)
        {
        open = _talkers.Values.Any(t => t.Src.Playing);

        // Drop talkers that have been idle for over a minute so the mixer doesn't grow unbounded.
        foreach (var k in _talkers.Where(kv => !kv.Value.Src.Playing && (DateTime.UtcNow - kv.Value.Last).TotalSeconds > 60).Select(kv => kv.Key).ToList())
        { _mixer.RemoveMixerInput(_talkers[k].Src); _talkers.Remove(k); }
        }

        // The radio effect is switched outside the lock, and only on a change of state.
        if (open != _open) { _open = open; _radio.Squelch(open); }
    }

    public void Dispose()
    {
        // Cleared first so capture callbacks still arriving drop their batches.
        Transmitting = false;
        // Each step is wrapped on its own so one failure doesn't skip the rest.
        try { _squelchTimer.Dispose(); } catch {}
        try { _in?.StopRecording(); } catch {}
        try { _in?.Dispose(); } catch {}              // releases the microphone
        try { _out?.Stop(); } catch {}
        try { _out?.Dispose(); } catch {}
        _in = null;
        _out = null;
    }
}
