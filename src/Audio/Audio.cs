using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using WelneRix.Core;

namespace WelneRix.Audio;

public class AudioPack
{
    /// Announcements by slot (1..8).
    public Dictionary<int, List<string>> Slots { get; } = new();
    public List<string> Boarding { get; } = new();
    public List<string> Deboarding { get; } = new();
    public bool Cargo { get; set; }
    public int? MaxPax { get; set; }          // passenger capacity

    public static AudioPack Empty => new();

    /// Downloads (or uses the cached copy of) a flight's pack. Any problem with a file
    /// just means this flight proceeds without that sound.
    public static async Task<AudioPack> LoadAsync(int flightId, CancellationToken ct = default)
    {
        var pack = new AudioPack();
        JsonNode? m;
        try { m = await Api.AnnouncementManifestAsync(flightId, ct); }
        catch (Exception e)
        {
            Log.Warn("Couldn't get this flight's announcements - flying without them", e is ApiException ? null : e);
            return pack;
        }

        pack.Cargo = m?["cargo"]?.GetValue<bool>() == true;
        // max_pax that isn't an integer is left null instead of failing the load.
        try { pack.MaxPax = (m?["max_pax"] as JsonValue)?.TryGetValue<int>(out var px) == true ? px : null; } catch { }
        Directory.CreateDirectory(CacheDir);
        int got = 0, failed = 0;

        async Task<string?> Download(JsonNode? e)
        {
            string? rel = e?["path"]?.GetValue<string>();
            string? sha = e?["sha256"]?.GetValue<string>()?.ToLowerInvariant();
            // Anything without a path or a 64-character hex SHA-256 is skipped, since the hash
            // names the cached file and checks the download.
            if (string.IsNullOrEmpty(rel) || sha == null || sha.Length != 64 || !sha.All(Uri.IsHexDigit)) return null;
            string ext = Path.GetExtension(rel);
            if (!Exts.Contains(ext)) return null;
            // Files are cached under their content hash, so the same sound shared by several
            // flights is stored once and a cached hit needs no new check.
            string local = Path.Combine(CacheDir, sha + ext.ToLowerInvariant());
            if (File.Exists(local))
            {
                try { File.SetLastWriteTimeUtc(local, DateTime.UtcNow); } catch { } // keeps the 60-day prune off files in active use
                return local;
            }

            // Downloads land in a .part file and are moved into place only after the hash matches,
            // so a half-written file is never taken as a cache hit; PruneCache removes leftover
            // .part files.
            string tmp = local + ".part";
            try
            {
                await Api.DownloadAnnouncementAsync(rel, tmp, ct);
                string actual;
                await using (var fs = File.OpenRead(tmp))
                    actual = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
                if (actual != sha) throw new IOException(rel + " didn't download properly");
                // overwrite covers another load having written the same hash in the meantime.
                File.Move(tmp, local, overwrite: true);
                got++;
                return local;
            }
            catch (Exception ex)
            {
                failed++;
                Log.Warn("Announcement " + rel + " couldn't be downloaded", ex is ApiException ? null : ex);
                try { File.Delete(tmp); } catch { }
                return null;
            }
        }

        if (m?["slots"] is JsonObject slots)
            foreach (var (k, v) in slots)
            {
                // Only slot keys 1 to 8 holding an array are used; other keys are ignored.
                if (int.TryParse(k, out int seat) && seat is >= 1 and <= 8 && v is JsonArray arr)
                    foreach (var e in arr)
                        if (await Download(e) is { } path)
                            (pack.Slots.TryGetValue(seat, out var l) ? l : pack.Slots[seat] = new()).Add(path);
            }
        if (m?["ambiance"]?["boarding"] is JsonArray b)
            foreach (var e in b) if (await Download(e) is { } path) pack.Boarding.Add(path);
        if (m?["ambiance"]?["deboarding"] is JsonArray d)
            foreach (var e in d) if (await Download(e) is { } path) pack.Deboarding.Add(path);

        Log.Info($"Onboard audio for flight {flightId}: slots [{string.Join(",", pack.Slots.Keys.OrderBy(k => k))}], " +
                 $"ambiance {pack.Boarding.Count}+{pack.Deboarding.Count}{(pack.Cargo ? " (cargo)" : "")}, " +
                 $"{got} downloaded{(failed > 0 ? $", {failed} failed" : "")}");
        return pack;
    }

    public static readonly string CacheDir = Path.Combine(Log.AppDataDir, "audio");
    static readonly HashSet<string> Exts = new(StringComparer.OrdinalIgnoreCase) { ".ogg", ".mp3", ".wav" };

    public static void PruneCache()
    {
        try
        {
            if (!Directory.Exists(CacheDir)) return;
            foreach (var f in Directory.GetFiles(CacheDir))
                if (f.EndsWith(".part") || DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > TimeSpan.FromDays(60))
                { try { File.Delete(f); } catch { } }
        }
        catch { }
    }
}

/// <summary>A little mixer for onboard audio: the passenger announcements, the boarding/parking
/// ambiance, and the jetway sounds (the ambiance is the only one that loops; all of them respect
/// their own volume setting and duck while pilot speech is playing).</summary>
public sealed class AudioEngine : IAudioOut, IDisposable
{
    sealed record Source(ISampleProvider Samples, IDisposable Disposer, Action? Rewind);

    const int Rate = 48000;
    const float DuckTo = 0.35f;        // ambiance while an announcement plays
    const float GateDuckTo = 0.25f;    // jetway sounds while an announcement is fresh
    const float MusicDuckTo = 0.5f;
    const double SpeechSec = 45.0;     // an announcement older than this no longer ducks the jetway sounds

    /// One sound within a lane, fading in or out.
    sealed class Voice
    {
        public Source Src = null!;
        public bool Loop;
        public float Gain, Target = 1, StepPerSample;
        public bool Done;
        public int EmptyReads;
    }

    /// One lane of sound: it can have several things in it at once (an old sound
    /// finishing while a new one fades in), each fading in and out.
    sealed class Deck : ISampleProvider
    {
        readonly Func<float> _volume;
        readonly List<Voice> _voices = new();
        readonly object _gate = new();
        float _vol = -1;   // volume currently applied
        float[] _buf = Array.Empty<float>();
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);

        public Deck(Func<float> volume) => _volume = volume;

        /// <summary>
        /// A voice that is fading out no longer counts as playing, so ducking lifts as soon as a
        /// fade-out starts.
        /// </summary>
        public bool Playing { get { lock (_gate) return _voices.Any(v => !v.Done && v.Target > 0); } }

        /// <summary>
        /// Fade step per frame: 0.5 s at 48000 Hz gives 1/24000 per frame. Zero or negative time
        /// means an instant jump.
        /// </summary>
        static float Step(double sec) => sec <= 0 ? 1f : (float)(1.0 / (sec * Rate));

        public void Play(Source src, bool loop, double fadeInSec, double fadeOthersSec)
        {
            lock (_gate)
            {
                // Every voice already in the lane, including ones already fading, is retargeted to
                // fade out at the new rate.
                foreach (var v in _voices) { v.Target = 0; v.StepPerSample = Step(fadeOthersSec); }
                _voices.Add(new Voice { Src = src, Loop = loop, Gain = fadeInSec <= 0 ? 1 : 0, Target = 1, StepPerSample = Step(fadeInSec) });
            }
        }

        public void FadeAll(double sec)
        {
            lock (_gate) foreach (var v in _voices) { v.Target = 0; v.StepPerSample = Step(sec); }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            Array.Clear(buffer, offset, count);
            float now;
            try { now = _volume(); } catch { now = 1; }
            if (_vol < 0) _vol = now;

            lock (_gate)
            {
                if (_buf.Length < count) _buf = new float[count];
                foreach (var v in _voices)
                {
                    if (v.Done) continue;
                    int filled = 0;
                    while (filled < count)
                    {
                        int n;
                        try { n = v.Src.Samples.Read(_buf, filled, count - filled); }
                        catch (Exception e) { Log.Warn("Audio decode error", e); n = 0; v.Loop = false; }
                        if (n > 0) { filled += n; v.EmptyReads = 0; continue; }

                        if (v.Loop)
                        {
                            // A looping source that keeps returning nothing right after a rewind
                            // is given up after three empty reads, so a broken file can't spin
                            // this loop forever.
                            if (++v.EmptyReads < 3)
                            {
                                try { if (v.Src.Rewind is null) throw new NotSupportedException(); v.Src.Rewind(); continue; }
                                catch { v.Loop = false; }
                            }
                        }
                        v.Done = true;
                        break;
                    }
                    // Gain steps once per stereo frame, so both channels of a frame share a gain
                    // and a fade of sec seconds takes sec*Rate frames. Voices are summed into
                    // buffer, and an odd trailing sample gets no right-channel partner.
                    for (int i = 0; i < filled; i += 2)
                    {
                        if (v.Gain != v.Target)
                            v.Gain = v.Gain < v.Target ? Math.Min(v.Target, v.Gain + v.StepPerSample) : Math.Max(v.Target, v.Gain - v.StepPerSample);
                        buffer[offset + i]     += _buf[i] * v.Gain;
                        if (i + 1 < filled) buffer[offset + i + 1] += _buf[i + 1] * v.Gain;
                    }
                    // A voice faded out to zero counts as finished even if its source still has
                    // samples.
                    if (v.Target <= 0 && v.Gain <= 0) v.Done = true;
                }
                // Finished voices are removed in reverse so indices stay valid, and their files
                // are disposed here on the audio thread while still under the lock.
                for (int i = _voices.Count - 1; i >= 0; i--)
                    if (_voices[i].Done)
                    {
                        var d = _voices[i];
                        _voices.RemoveAt(i);
                        try { d.Src.Disposer.Dispose(); } catch { }
                    }
            }

            // Volume changes glide across the buffer rather than jumping (a changed volume is one decision per buffer, so the boundary would click).
            float from = _vol, to = now;
            // Volume moves linearly from last buffer's level to the current one across this
            // buffer; e.g. 0.4 to 0.8 over 1000 samples leaves sample 500 at 0.6. The first buffer
            // starts at the current level, since _vol begins at -1.
            for (int i = 0; i < count; i++) buffer[offset + i] *= from + (to - from) * i / count;
            _vol = to;
            return count;
        }
    }

    /// Disposes the files behind a sequence together.
    sealed class Owner : IDisposable
    {
        readonly List<WaveStream> _streams;
        public Owner(List<WaveStream> streams) => _streams = streams;
        public void Dispose() { foreach (var s in _streams) { try { s.Dispose(); } catch { } } }
    }

    /// A short gap of quiet between the parts of a sequence.
    sealed class Silence : ISampleProvider
    {
        int _left;
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);
        /// <summary>
        /// Counts floats, not frames: 0.04 s is 1920 frames, so 3840 samples of stereo silence.
        /// </summary>
        public Silence(double sec) => _left = (int)(sec * Rate) * 2;
        public int Read(float[] buffer, int offset, int count)
        {
            int n = Math.Min(count, _left);
            Array.Clear(buffer, offset, n);
            _left -= n;
            return n;
        }
    }

    readonly Deck _pa, _amb, _gpa;
    readonly JetwayFx _jetway;
    readonly MixingSampleProvider _mix;
    WaveOutEvent? _out;
    bool _broken, _paused;    // a device problem disables audio for the session rather than erroring repeatedly; SetPaused follows the simulator, and if the output is lost later it comes back in the same paused state
    readonly object _gate = new();
    DateTime _paStartedUtc = DateTime.MinValue;

    /// <summary>
    /// Once the speech window has passed, a still-playing announcement is halved while gate sounds
    /// play.
    /// </summary>
    float PaDuck() => !PaSpeech && _gpa != null && _gpa.Playing ? 0.5f : 1f;   // an older announcement is ducked while gate sounds play

    public AudioEngine()
    {
        _pa  = new Deck(() => Vol(Settings.Current.AnnouncementsOn, Settings.Current.AnnouncementVolume) * PaDuck());
        // Ambiance drops to 0.35 whenever any announcement is playing, with no time limit.
        _amb = new Deck(() => Vol(Settings.Current.AmbianceOn,      Settings.Current.AmbianceVolume) * (_pa.Playing ? DuckTo : 1f));
        // The gate lane plays at full level here; JetwayFx applies the gate volume and the
        // ducking.
        _gpa = new Deck(() => 1f);
        _jetway = new JetwayFx(_gpa, Rate,
            () => Vol(Settings.Current.GateOn, Settings.Current.GateVolume) * (PaSpeech ? GateDuckTo : 1f),
            () => Settings.Current.GateDistance);
        // ReadFully keeps the output fed with silence when nothing plays, so playback doesn't stop
        // by itself.
        _mix = new MixingSampleProvider(new ISampleProvider[] { _pa, _amb, _jetway }) { ReadFully = true };
    }

    /// An announcement is playing and started less than SpeechSec ago.
    bool PaSpeech => _pa.Playing && (DateTime.UtcNow - _paStartedUtc).TotalSeconds < SpeechSec;

    /// <summary>
    /// Volume 0..100 is clamped and mapped on a 1.6 power curve for a more even loudness; 50 gives
    /// about 0.33.
    /// </summary>
    static float Vol(bool on, int v) => on ? MathF.Pow(Math.Clamp(v, 0, 100) / 100f, 1.6f) : 0f;

    void EnsureOutput()
    {
        lock (_gate)
        {
            // Once output has failed to start, nothing retries it until a new engine is made.
            if (_out is not null || _broken) return;
            try
            {
                _out = new WaveOutEvent { DesiredLatency = 200, NumberOfBuffers = 3 };
                _out.Init(_mix);
                _out.PlaybackStopped += (_, e) =>
                {
                    // Happens when the output device unplugs or a virtual cable restarts — restart lazily on the next sound.
                    if (e.Exception is null) return;
                    Log.Warn("Audio output stopped (device changed?) - it restarts with the next sound", e.Exception);
                    // The handler runs on the output's thread, so it takes the same lock before
                    // dropping _out; the next sound rebuilds it.
                    lock (_gate) { try { _out?.Dispose(); } catch { } _out = null; }
                };
                // Output created while paused stays paused until SetPaused(false).
                if (!_paused) _out.Play();
            }
            catch (Exception e)
            {
                Log.Warn("No audio output available - onboard sounds are off for this session", e);
                try { _out?.Dispose(); } catch { }
                _out = null;
                _broken = true;
            }
        }
    }

    /// Play an announcement, fading out whichever one was playing.
    public void PlayPa(string file)
    {
        var src = Open(file); if (src is null) return;
        EnsureOutput();
        // Setting the time before Play means PaSpeech can't briefly see a new playing announcement
        // with the old start time.
        _paStartedUtc = DateTime.UtcNow;   // restarts the speech window used for ducking
        _pa.Play(src, false, 0.05, 0.5);
    }

    public bool PaPlaying => _pa.Playing;

    public void StartAmbiance(string file)
    {
        var src = Open(file); if (src is null) return;
        EnsureOutput();
        _amb.Play(src, loop: true, 2.0, 2.0);
    }

    public void StopAmbiance() => _amb.FadeAll(3.0);

    /// One gate announcement made of several parts played back to back (a short gap between them) rather than one audio file.
    public void PlayGate(IReadOnlyList<string> files)
    {
        var src = OpenSequence(files); if (src is null) return;
        EnsureOutput();
        _gpa.Play(src, false, 0.02, 0.8);   // fades out the previous gate sound
    }

    public bool GatePlaying => _gpa.Playing;

    public void StopGate() => _gpa.FadeAll(1.2);

    public bool AmbiancePlaying => _amb.Playing;

    public void StopAll()
    {
        _pa.FadeAll(0.5); _amb.FadeAll(1.5); _gpa.FadeAll(1.0);
    }

    /// Follows the simulator's pause: the output is paused and resumed with it.
    public void SetPaused(bool paused)
    {
        lock (_gate)
        {
            if (_paused == paused) return;
            _paused = paused;
            try
            {
                // With no output yet, only the flag changes, and EnsureOutput honours it later.
                if (_out is null) return;
                if (paused) _out.Pause(); else _out.Play();
            }
            catch (Exception e) { Log.Warn("Audio pause/resume failed", e); }
        }
    }

    public void Preview(string file, bool ambiance)
    {
        var src = Open(file); if (src is null) return;
        EnsureOutput();
        // A preview clears the pause flag as well, so the output stays running until the simulator
        // pauses again.
        lock (_gate) { if (_paused) { _paused = false; try { _out?.Play(); } catch { } } }  // a preview resumes output even while paused
        (ambiance ? _amb : _pa).Play(src, false, 0.05, 0.3);
    }

    public void PreviewGate(IReadOnlyList<string> files)
    {
        var src = OpenSequence(files); if (src is null) return;
        EnsureOutput();
        lock (_gate) { if (_paused) { _paused = false; try { _out?.Play(); } catch { } } }  // same for the gate preview
        _gpa.Play(src, false, 0.02, 0.3);
    }

    static Source? Open(string? file)
    {
        var (stream, samples) = OpenSamples(file);
        // Rewind works by resetting the underlying stream; the resampler may still hold a few
        // samples from before the rewind.
        return stream is null ? null : new Source(samples!, stream, () => stream.Position = 0);
    }

    /// One or more files played back to back as a single source (the gate announcements are made of several parts).
    static Source? OpenSequence(IReadOnlyList<string> files)
    {
        if (files is null || files.Count == 0) return null;
        var streams = new List<WaveStream>();
        var parts = new List<ISampleProvider>();
        foreach (var f in files)
        {
            var (stream, samples) = OpenSamples(f);
            if (stream is null) continue;
            // The 0.04 s gap goes only between parts, and unplayable parts are dropped without
            // leaving a gap.
            if (parts.Count > 0) parts.Add(new Silence(0.04));
            streams.Add(stream);
            parts.Add(samples!);
        }
        if (streams.Count == 0) return null;
        // Sequences have no Rewind, so a looping sequence would end after one pass.
        return new Source(new ConcatenatingSampleProvider(parts), new Owner(streams), null);
    }

    /// A resampled, stereo source plus the file underneath it (null if the file can't be played — MP3/WAV via NAudio, OGG Vorbis via NAudio.Vorbis).
    static (WaveStream? Stream, ISampleProvider? Samples) OpenSamples(string? file)
    {
        if (string.IsNullOrEmpty(file) || !File.Exists(file)) return (null, null);
        WaveStream? stream = null;
        try
        {
            stream = Path.GetExtension(file).Equals(".ogg", StringComparison.OrdinalIgnoreCase)
                ? new NAudio.Vorbis.VorbisWaveReader(file)
                : new AudioFileReader(file);

            // AudioFileReader is already a sample provider; other readers get converted.
            ISampleProvider samples = stream as ISampleProvider ?? stream.ToSampleProvider();

            int ch = samples.WaveFormat.Channels;
            // Only mono and stereo are accepted, because the mixer expects exactly two channels.
            if (ch is < 1 or > 2) throw new NotSupportedException(ch + " channels (use mono or stereo)");

            if (samples.WaveFormat.SampleRate != Rate)
                samples = new WdlResamplingSampleProvider(samples, Rate);
            if (ch == 1)
                samples = new MonoToStereoSampleProvider(samples);

            return (stream, samples);
        }
        catch (Exception e)
        {
            Log.Warn("Couldn't play " + Path.GetFileName(file), e);
            try { stream?.Dispose(); } catch { }
            return (null, null);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            try { _out?.Stop(); _out?.Dispose(); } catch { }
            _out = null;
        }
    }
}
