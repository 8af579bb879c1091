using System;
using System.Collections.Generic;
using NAudio.Codecs;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using WelneRix.Core;

namespace WelneRix.Audio;

/// <summary>
/// The voice half of a call: the mic is captured as muLaw frames while transmitting, and the far
/// end is played back through a radio voice chain.
/// </summary>
public sealed class CallAudio : IDisposable
{
    public const int Rate = 8000;
    public static readonly WaveFormat Format = new(Rate, 16, 1);

    private IWaveIn? _in;
    private IWavePlayer? _out;
    /// <summary>
    /// ReadFully pads with zeros when the buffer runs dry, so playback keeps going as silence
    /// between received frames. Overflow past 3 s drops the new samples rather than growing
    /// latency.
    /// </summary>
    private readonly BufferedWaveProvider _buf = new(Format)
    {
        BufferDuration = TimeSpan.FromSeconds(3),
        DiscardOnBufferOverflow = true,
        ReadFully = true,
    };
    private readonly RadioVoice _radio;
    private volatile bool _tx;

    /// <summary>
    /// Volume is read through a delegate on every Read, so a settings change applies mid-call. It
    /// is clamped first: 150 gives 1.0 and -5 gives 0.
    /// </summary>
    public CallAudio() => _radio = new RadioVoice(_buf.ToSampleProvider(),
        () => Math.Clamp(Settings.Current.CallVolume, 0, 100) / 100f);

    public void Start(bool listenOnly = false)
    {
        _out = AudioDevices.Output(OutputDevice(), 160, 3);
        _out.Init(new SampleToWaveProvider16(_radio));
        _out.Play();
        // Output is already playing here, in both modes.
        if (listenOnly) return; // phone on the speaker: voice out, no mic capture
        try
        {
            _in = AudioDevices.Input(InputDevice(), Format, 60, 4);
            _in.DataAvailable += (_, e) =>
            {
                // _tx is volatile because it is set from the caller's thread and read on the
                // capture callback. Frames captured while not transmitting are dropped.
                if (!_tx || e.BytesRecorded <= 0) return;
                // A throwing subscriber is only logged, so it does not break the capture callback.
                try { Captured?.Invoke(Encode(e.Buffer, e.BytesRecorded)); }
                catch (Exception ex) { Log.Warn("Call audio send failed", ex); }
            };
            _in.StartRecording();
        }
        catch (Exception ex)
        {
            Log.Warn("Microphone couldn't be opened for the call", ex);
            // The output opened above stays playing after this throw, so the caller still has to
            // Dispose.
            _in?.Dispose();
            _in = null;
            throw new InvalidOperationException("Your microphone couldn't be opened. Check Settings → Calls.", ex);
        }
    }

    /// <summary>Mic frames out (muLaw), raised only while transmitting.</summary>
    public event Action<byte[]>? Captured;

    public bool Transmitting { get => _tx; set => _tx = value; }

    /// <summary>Squelch: static rushes in/out as the far end starts and stops talking.</summary>
    public void RemoteTalking(bool on) => _radio.Squelch(on);

    public void Received(byte[]? mulaw)
    {
        if (mulaw == null || mulaw.Length == 0) return;
        var pcm = Decode(mulaw);
        _buf.AddSamples(pcm, 0, pcm.Length);
    }

    public void Dispose()
    {
        // Clearing _tx first stops any further Captured events while the devices shut down.
        _tx = false;
        // Each step has its own try, so one failing device cannot skip the rest. Nulling makes a
        // second Dispose a no-op.
        try { _in?.StopRecording(); } catch { }
        try { _in?.Dispose(); } catch { }
        try { _out?.Stop(); } catch { }
        try { _out?.Dispose(); } catch { }
        _in = null;
        _out = null;
    }

    /// <summary>
    /// Reads two bytes per sample, so count/2 output bytes and an odd trailing byte is ignored. For
    /// example, 320 PCM bytes give 160 muLaw bytes.
    /// </summary>
    public static byte[] Encode(byte[] pcm16, int count)
    {
        var outBytes = new byte[count / 2];
        for (int i = 0; i < outBytes.Length; i++)
            outBytes[i] = MuLawEncoder.LinearToMuLawSample(BitConverter.ToInt16(pcm16, i * 2));
        return outBytes;
    }

    public static byte[] Decode(byte[] mulaw)
    {
        // Writes the samples explicitly little-endian, low byte first, to match Format.
        var outBytes = new byte[mulaw.Length * 2];
        for (int i = 0; i < mulaw.Length; i++)
        {
            var s = MuLawDecoder.MuLawToLinearSample(mulaw[i]);
            outBytes[i * 2] = (byte)(s & 0xFF);
            outBytes[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
        }
        return outBytes;
    }

    /// <summary>The capture device names for the mic picker in Settings.</summary>
    public static List<string> Microphones()
    {
        var names = new System.Collections.Generic.List<string>();
        // A failed device enumeration yields an empty list, so the pickers show nothing rather
        // than throwing.
        try { names = AudioDevices.InputNames(); } catch { }
        return names;
    }

    /// <summary>The playback device names for the speaker picker in Settings.</summary>
    public static List<string> Speakers()
    {
        var names = new System.Collections.Generic.List<string>();
        try { names = AudioDevices.OutputNames(); } catch { }
        return names;
    }

    /// <summary>The capture device to use: the chosen one, else -1 (wave mapper = the Windows default).</summary>
    public static int InputDevice()
    {
        string pick = Settings.Current.CallMic;
        if (string.IsNullOrEmpty(pick)) return -1;
        // A saved name that is no longer listed falls back to -1.
        int i = Microphones().IndexOf(pick);
        return i < 0 ? -1 : i;
    }

    /// <summary>The playback device to use: the chosen one, else -1 (the Windows default).</summary>
    public static int OutputDevice()
    {
        string pick = Settings.Current.CallSpeaker;
        if (string.IsNullOrEmpty(pick)) return -1;
        int i = Speakers().IndexOf(pick);
        return i < 0 ? -1 : i;
    }
}

/// <summary>
/// The radio voice provider: band limiting + soft saturation over a band hiss, squelch open
/// bursts and closing tails. Pure NAudio biquads/tanh per sample.
/// </summary>
public sealed class RadioVoice : ISampleProvider
{
    private readonly ISampleProvider _src;
    private readonly Func<float> _volume;
    private readonly BiQuadFilter[] _band; // 320-2900 Hz, two sections per edge, + presence EQ
    private readonly BiQuadFilter _noiseBand;
    private readonly Random _rng = new();
    private readonly object _gate = new();
    /// <summary>
    /// Output is divided by tanh(Drive), so a full-scale input still maps to 1. For example, 0.1
    /// becomes tanh(0.26)/tanh(2.6) ≈ 0.257.
    /// </summary>
    private const float Drive = 2.6f;
    private const float Hiss = 0.012f;
    private int _clickLeft, _tailLeft, _tailLen;
    private bool _open;

    /// <summary>The narrower H-F band: 420-2300 Hz, two sections per edge, + presence EQ.</summary>
    private readonly BiQuadFilter[] _hfBand;
    private const float HfHp = 420f, HfLp = 2300f;
    public bool Hf { get; set; }

    /// Keeps a low band hiss and random crackles going while the squelch is closed.
    public bool HfStatic { get; set; } = true;
    private double _fadePhase;   // slow level wobble of the H-F voice
    private int _crackleLeft;    // ~20-100 ms crackle bursts

    public RadioVoice(ISampleProvider src, Func<float> volume)
    {
        _src = src;
        _volume = volume;
        // All filter coefficients depend on the source rate. At 8000 Hz, both low-pass edges sit
        // below the 4000 Hz Nyquist.
        float sr = src.WaveFormat.SampleRate;
        _band = new[]
        {
            BiQuadFilter.HighPassFilter(sr, 320f, 0.707f),
            BiQuadFilter.HighPassFilter(sr, 320f, 0.707f),
            BiQuadFilter.LowPassFilter(sr, 2900f, 0.707f),
            BiQuadFilter.LowPassFilter(sr, 2900f, 0.707f),
            BiQuadFilter.PeakingEQ(sr, 1600f, 1.2f, 4f), // presence bump
        };
        _noiseBand = BiQuadFilter.BandPassFilterConstantPeakGain(sr, 1800f, 0.8f);
        _hfBand = new[]
        {
            BiQuadFilter.HighPassFilter(sr, HfHp, 0.707f),
            BiQuadFilter.HighPassFilter(sr, HfHp, 0.707f),
            BiQuadFilter.LowPassFilter(sr, HfLp, 0.707f),
            BiQuadFilter.LowPassFilter(sr, HfLp, 0.707f),
            BiQuadFilter.PeakingEQ(sr, 1200f, 1.0f, 5f),
        };
    }

    public WaveFormat WaveFormat => _src.WaveFormat;

    /// <summary>Opening = brief static burst in; closing = a fading static tail.</summary>
    public void Squelch(bool open)
    {
        // Squelch is called from the signalling side while Read runs on the audio thread.
        lock (_gate)
        {
            if (open && !_open)
                _clickLeft = WaveFormat.SampleRate * 25 / 1000;
            if (!open && _open)
                _tailLen = _tailLeft = WaveFormat.SampleRate * 170 / 1000; // squelch-close tail
            _open = open;
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int n = _src.Read(buffer, offset, count);
        float tanhDrive = MathF.Tanh(Drive);
        float vol = _volume();
        lock (_gate)
        {
            // Hf is read once so a buffer is never processed half in each mode.
            bool hf = Hf;
            float fs = WaveFormat.SampleRate;
            for (int i = 0; i < n; i++)
            {
                float s = buffer[offset + i];
                float w = (float)(_rng.NextDouble() * 2 - 1);
                // The noise filter advances on every sample, even when unused, so its state stays
                // continuous.
                float band = _noiseBand.Transform(w);
                if (hf)
                {
                    foreach (var f in _hfBand) s = f.Transform(s);
                    _fadePhase += 2 * Math.PI * 0.23 / fs;
                    // The product of the two sines stays within ±1, so fade ranges from 0.44 to
                    // 1.0.
                    float fade = 0.72f + 0.28f * (float)Math.Sin(_fadePhase) * (float)Math.Sin(_fadePhase * 0.37);
                    s = MathF.Tanh(s * Drive * 1.4f * fade) / MathF.Tanh(Drive * 1.4f);
                    if (_open) s += band * 0.045f;
                    else if (HfStatic) s += band * 0.018f;
                    if (HfStatic || _open)
                    {
                        // The chance is 0.6/fs per sample, about 0.6 crackles a second. Each lasts
                        // 0.02–0.10 s, which is 160–800 samples at 8000 Hz.
                        if (_crackleLeft == 0 && _rng.NextDouble() < 0.6 / fs)
                            _crackleLeft = (int)(fs * (0.02 + _rng.NextDouble() * 0.08));
                        if (_crackleLeft > 0) { s += band * 0.22f; _crackleLeft--; }
                    }
                }
                else
                {
                    foreach (var f in _band) s = f.Transform(s);
                    s = MathF.Tanh(s * Drive) / tanhDrive;
                    if (_open) s += band * Hiss;
                }
                // The open burst and the closing tail apply in both modes. The tail scale u falls
                // linearly from 1 toward 0.
                if (_clickLeft > 0) { s += band * 0.18f; _clickLeft--; }
                if (_tailLeft > 0)
                {
                    // Closing: static sweeping out over the squelch tail.
                    float u = (float)_tailLeft / _tailLen;
                    s += band * 0.32f * u;
                    _tailLeft--;
                }
                // Volume is applied before the clamp, so the added static cannot push past ±1.
                buffer[offset + i] = Math.Clamp(s * vol, -1f, 1f);
            }
        }
        return n;
    }
}
