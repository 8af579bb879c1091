/*
 * Plays a ringtone in a loop through the call speaker at the call volume setting, and hands back a
 * Ringer whose Dispose stops it. Play uses the first sound file found under Ui/Sounds, and builds
 * a gated sine tone when there is none. Either source is wrapped in LoopStream, which rewinds it
 * whenever a read comes back empty. Failures while opening are only logged, so the caller still
 * gets a Ringer to dispose.
 */
using System;
using System.IO;
using System.Linq;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudio.Vorbis;
using NAudio.Dsp;
using WelneRix.Core;

namespace WelneRix.Audio;

/// <summary>
/// Ringtones: plays Ui/Sounds/&lt;name&gt;.ogg|.mp3|.wav in a loop; if no file ships, a
/// synthesized tone is used instead.
/// </summary>
public sealed partial class Ringer : IDisposable
{
    public static Ringer Play(string name)
    {
        // Loops until the caller disposes it.
        var r = new Ringer();
        try
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "Ui", "Sounds");
            // Extensions are tried in this order, so an .ogg wins over an .mp3 or .wav of the same
            // name.
            string? asset = new[] { ".ogg", ".mp3", ".wav" }.Select(x => Path.Combine(dir, name + x)).FirstOrDefault(File.Exists);
            ISampleProvider source;
            if (asset == null)
            {
                Log.Warn($"Ringtone {name} is missing - using a plain tone");
                // Only the exact, case-sensitive name RINGOUT gets the slow ring-back; any other
                // missing name gets the incoming ring.
                source = FallbackTone(name != "RINGOUT");
            }
            else
            {
                r._reader = asset.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase)
                    ? new VorbisWaveReader(asset)
                    : AudioDevices.OpenFile(asset);
                source = new LoopStream(r._reader).ToSampleProvider();
            }
            var vol = new VolumeSampleProvider(source) { Volume = Math.Clamp(Settings.Current.CallVolume, 0, 100) / 100f };
            r._out = AudioDevices.Output(CallAudio.OutputDevice(), 300, 2);
            r._out.Init(vol);
            r._out.Play();
        }
        catch (Exception ex) { Log.Warn($"Couldn't play the {name} ringtone", ex); }
        return r;
    }

    public void Dispose()
    {
        try { _out?.Stop(); } catch { }
        try { _out?.Dispose(); } catch { }
        // The output is stopped and disposed before the reader it pulls from.
        try { _reader?.Dispose(); } catch { }
        _out = null;
    }

    private IWavePlayer? _out;
    private WaveStream? _reader;

    /// <summary>
    /// The plain tone used when a ringtone file is missing, looped: a quick 480 Hz ring for an
    /// incoming call (0.4 s on, 0.2 s off), a slow 425 Hz ring-back while calling out (1 s on, 4 s off).
    /// </summary>
    internal static ISampleProvider FallbackTone(bool incoming)
    {
        var tone = new SignalGenerator(8000, 1) { Type = SignalGeneratorType.Sin, Frequency = incoming ? 480 : 425, Gain = 0.3 };
        return new LoopStream(incoming
            ? new GatedTone(tone, TimeSpan.FromSeconds(0.4), TimeSpan.FromSeconds(0.2))
            : new GatedTone(tone, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(4))).ToSampleProvider();
    }

    /// <summary>Loops a stream forever (the ringtone files).</summary>
    private sealed class LoopStream : WaveStream
    {
        private readonly WaveStream _src;
        public LoopStream(WaveStream src) => _src = src;
        public override WaveFormat WaveFormat => _src.WaveFormat;
        /// <summary>
        /// A huge length makes consumers treat the loop as endless.
        /// </summary>
        public override long Length => long.MaxValue / 2;
        public override long Position { get => _src.Position; set => _src.Position = value; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int total = 0, stalls = 0;
            while (total < count)
            {
                int n = _src.Read(buffer, offset + total, count - total);
                if (n == 0)
                {
                    // A zero read rewinds the source. Three zero reads in a row, with no data in
                    // between, or a source of zero length, end the loop with a short count, so a
                    // source that never yields data can't spin forever.
                    if (++stalls > 2 || _src.Length == 0) break;
                    _src.Position = 0;
                    continue;
                }
                stalls = 0;
                total += n;
            }
            return total;
        }
    }

    /// <summary>Gates a tone: sound for the ON span, silence for the OFF span.</summary>
    private sealed class GatedTone : WaveStream
    {
        private readonly ISampleProvider _tone;
        private readonly int _onSamples, _total;
        private long _pos;

        public GatedTone(ISampleProvider tone, TimeSpan on, TimeSpan off)
        {
            _tone = tone;
            _onSamples = (int)(tone.WaveFormat.SampleRate * on.TotalSeconds);
            _total = _onSamples + (int)(tone.WaveFormat.SampleRate * off.TotalSeconds);
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(tone.WaveFormat.SampleRate, 1);
        }
        public override WaveFormat WaveFormat { get; }
        public override long Length => _total * 4L;
        /// <summary>
        /// Position is in bytes, at 4 bytes per float sample, so setting it to 0 from LoopStream
        /// restarts the on/off cycle.
        /// </summary>
        public override long Position { get => _pos * 4; set => _pos = value / 4; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Reads stop at the end of one cycle. For the incoming ring at 8000 Hz, the on span is
            // 3200 samples and the cycle is 4800, so a read past 4800 returns 0 and LoopStream
            // rewinds.
            int n = (int)Math.Min(count / 4, _total - _pos);
            if (n <= 0) return 0;
            float[] t = new float[n];
            _tone.Read(t, 0, n);
            // The tone is still read for off samples, so the sine phase keeps advancing through
            // the silence.
            for (int i = 0; i < n; i++) if (_pos + i >= _onSamples) t[i] = 0; // the OFF gate
            Buffer.BlockCopy(t, 0, buffer, offset, n * 4);
            _pos += n;
            return n * 4;
        }
    }
}
