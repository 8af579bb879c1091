using NAudio.Dsp;
using NAudio.Wave;

namespace WelneRix.Audio;

/// <summary>
/// Gives a mono announcer recording the sound of an airport PA heard in the gate lounge,
/// applied live while it plays: a band-pass (~280 Hz-4 kHz), gentle compression and a small dull slap echo;
/// the distance setting moves the low-pass corner (about 3200 Hz close -> about 570 Hz far away).
/// </summary>
public sealed class JetwayFx : ISampleProvider
{
    private readonly ISampleProvider _src;
    private readonly int _rate;
    private readonly Func<float> _volume;
    private readonly Func<int> _distance;

    /// <summary>
    /// Two identical low-passes in series give a steeper roll-off at the distance corner than one
    /// alone.
    /// </summary>
    private readonly BiQuadFilter _hp, _lp4k, _lpA, _lpB, _body;

    // Compression: fast attack/steady release of the peak level, then an exponential reduction above threshold.
    private const float Threshold = 0.12f;
    private const float Ratio = 3.0f;
    private const float Makeup = 1.6f;
    private readonly float _att, _rel;
    private float _env;

    // Slap echo: two early taps (~60 ms and ~130 ms), loud enough to be heard, mostly filtered out by the low-pass.
    private readonly float[] _delay;
    private int _di;
    private readonly int _d1, _d2;

    // Peak limiter so make-up gain on the quietest talkers never distorts.
    private const float Limit = 0.95f;
    private readonly float _limRel;
    private float _limEnv;

    private float[] _buf = Array.Empty<float>();
    private float _vol = -1f;
    private int _distanceNow = -1;
    private float _distanceGain = 1f;

    public JetwayFx(ISampleProvider stereoSource, int rate, Func<float> volume, Func<int> distance)
    {
        _src = stereoSource; _rate = rate; _volume = volume; _distance = distance;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, 2);

        _hp   = BiQuadFilter.HighPassFilter(rate, 280f, 0.7071f);          // airport PA is band-limited, not a full-bass master
        _lp4k = BiQuadFilter.LowPassFilter(rate, 4000f, 0.7071f);     // keeps the consonants
        _lpA  = BiQuadFilter.LowPassFilter(rate, 1350f, 0.7071f);     // distance control opens/closes this
        _lpB  = BiQuadFilter.LowPassFilter(rate, 1350f, 0.7071f);
        _body = BiQuadFilter.PeakingEQ(rate, 280f, 1.2f, 4f);         // a touch of small-speaker body without ringing

        // The attack and release coefficients are per-sample steps based on a quarter of the
        // sample rate: at 48000 Hz attack is 1/60 and release 1/1440.
        _att = MathF.Min(1f, 1f / (0.005f * rate / 4f));
        _rel = MathF.Min(1f, 1f / (0.120f * rate / 4f));

        // At 48000 Hz the taps are 2880 and 6240 samples; the buffer is one longer than the far
        // tap so both can be read before the current sample is written.
        _d1 = (int)(0.060 * rate);
        _d2 = (int)(0.130 * rate);
        _delay = new float[_d2 + 1];

        _limRel = MathF.Exp(-1f / (0.050f * rate));   // ~50 ms release

        UpdateDistance();
    }

    public WaveFormat WaveFormat { get; }

    /// <summary>Low-pass corner for a distance: about 3200 Hz close, 1350 Hz in the middle, down to about
    /// 570 Hz far.</summary>
    public static float CutoffFor(int distance) => 1350f * MathF.Pow(2f, (50 - Math.Clamp(distance, 0, 100)) / 40f);
    /// <summary>
    /// Gain runs from 0.72·2^0.5 ≈ 1.02 close to 0.72·2^-0.5 ≈ 0.51 far, 0.72 in the middle.
    /// </summary>
    private static float GainFor(int distance) => 0.72f * MathF.Pow(2f, (50 - Math.Clamp(distance, 0, 100)) / 100f);   // small PA stays a bit back even right by the speaker

    private void UpdateDistance()
    {
        int d;
        // A throwing distance callback falls back to the middle setting instead of breaking the
        // audio thread.
        try { d = Math.Clamp(_distance(), 0, 100); } catch { d = 50; }
        // Filters are only recomputed when the setting changes, because this runs on every Read.
        if (d == _distanceNow) return;
        _distanceNow = d;
        var c = CutoffFor(d);
        _lpA.SetLowPassFilter(_rate, c, 0.7071f);
        _lpB.SetLowPassFilter(_rate, c, 0.7071f);
        _distanceGain = GainFor(d);
    }

    private float Process(float x)
    {
        // Frequency shaping.
        x = _hp.Transform(x);
        x = _lp4k.Transform(x);

        // Compressor (feed-forward).
        float a = x * x;
        _env += (a - _env) * (a > _env ? _att : _rel);
        float lvl = MathF.Sqrt(_env);
        float g = Makeup;
        if (lvl > Threshold)
            g *= MathF.Pow(lvl / Threshold, (1f / Ratio) - 1f);
        x *= g;

        // Slap echo: the dry signal plus two delayed copies (which get filtered by the low-pass output stage below).
        float e1 = _delay[(_di - _d1 + _delay.Length) % _delay.Length];
        float e2 = _delay[(_di - _d2 + _delay.Length) % _delay.Length];
        _delay[_di] = x;
        _di = (_di + 1) % _delay.Length;
        x = (x * 0.92f + e1 * 0.15f + e2 * 0.06f) * 0.9f;

        // Output stage shaping.
        x = _lpA.Transform(x);
        x = _lpB.Transform(x);
        x = _body.Transform(x);
        x *= _distanceGain;

        // Peak limiter.
        float ax = MathF.Abs(x);
        // The limiter follows a peak instantly and lets it decay about 50 ms, so gain drops at
        // once on a peak and recovers smoothly.
        _limEnv = ax > _limEnv ? ax : _limEnv * _limRel;
        if (_limEnv > Limit) x *= Limit / _limEnv;
        return x;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        if (_buf.Length < count) _buf = new float[count];
        int got = _src.Read(_buf, 0, count);
        // A short read is padded with silence and the full count is still returned, so the stream
        // never ends on its own.
        if (got < count) Array.Clear(_buf, got, count - got);

        UpdateDistance();
        float target;
        try { target = _volume(); } catch { target = 1f; }
        // On the first read the ramp starts at the target, so playback doesn't fade in from zero.
        if (_vol < 0f) _vol = target;
        float v = _vol, tv = target;
        for (int i = 0; i + 1 < count; i += 2)
        {
            float m = (_buf[i] + _buf[i + 1]) * 0.5f + 1e-18f;   // denormal guard: keep the IIR state out of the slow float range on near-silence
            // Volume is ramped linearly across the buffer from the previous value to the new one,
            // so a volume change doesn't click.
            float s = Process(m) * (v + (tv - v) * i / count);
            buffer[offset + i] = s;
            buffer[offset + i + 1] = s;
        }
        _vol = tv;
        return count;
    }

    /// <summary>Renders a whole mono recording through the same chain used during playback, at a fixed
    /// distance and full volume.</summary>
    public static float[] Render(float[] mono, int rate, int distance)
    {
        var fx = new JetwayFx(new ArraySource(mono, rate), rate, () => 1f, () => distance);
        var stereo = new float[mono.Length * 2];
        // One read covers the whole recording because the output buffer is exactly two samples per
        // mono sample.
        fx.Read(stereo, 0, stereo.Length);
        var outMono = new float[mono.Length];
        // Both channels carry the same value, so the left one is taken.
        for (int i = 0; i < outMono.Length; i++) outMono[i] = stereo[i * 2];
        return outMono;
    }

    /// <summary>Reads a one-channel float array as a stereo sample stream (left/right both the source value).</summary>
    private sealed class ArraySource : ISampleProvider
    {
        private readonly float[] _m;
        private int _pos;
        public ArraySource(float[] mono, int rate) { _m = mono; WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, 2); }
        public WaveFormat WaveFormat { get; }
        public int Read(float[] buffer, int offset, int count)
        {
            int w = 0;
            // Only whole stereo pairs are written; an odd count leaves the last slot untouched.
            while (w + 1 < count && _pos < _m.Length) { var s = _m[_pos++]; buffer[offset + w] = s; buffer[offset + w + 1] = s; w += 2; }
            return w;
        }
    }
}
