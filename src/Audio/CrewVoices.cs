using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using NAudio.Vorbis;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using WelneRix.Core;

namespace WelneRix.Audio;

/// <summary>The crew manifest (the API's index of the cabin crew recordings, each annotated with its on-disk
/// SHA-256): the list of voice names, and each flight's crew member - their recordings (keys 0-12)
/// downloaded once, into a file cache.</summary>
public static class CrewVoices
{
    /// <summary>The setting value that leaves the pick of the crew member to the flight.</summary>
    public const string Random = "Random";

    static readonly HashSet<string> Exts = new(StringComparer.OrdinalIgnoreCase) { ".ogg", ".mp3", ".wav" };
    static readonly object _gate = new();
    static readonly System.Random _rng = new();
    static JsonArray? _list;
    static DateTime _listAt;

    /// <summary>The voice names in the manifest that aren't blank.</summary>
    public static IReadOnlyList<string> Names { get; private set; } = Array.Empty<string>();

    /// <summary>The voice names changed on a refresh of the manifest.</summary>
    public static event System.Action? NamesChanged;

    const int Rate = 44100;

    /// <summary>The speech level, in dB, each recording is brought towards.</summary>
    const double TargetDb = -15.2;

    /// <summary>Re-reads the crew manifest into <see cref="Names"/> if forced or if more than ten minutes passed.</summary>
    public static async Task<JsonArray> ListAsync(bool force = false, CancellationToken ct = default)
    {
        lock (_gate) if (!force && _list is not null && DateTime.UtcNow - _listAt < TimeSpan.FromMinutes(10)) return _list;
        JsonArray list = (await Api.CabinCrewManifestAsync(ct))?["voices"] as JsonArray ?? new();
        var names = list.Select(v => v?["name"]?.GetValue<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).ToList()!;
        bool changed;
        lock (_gate) { _list = list; _listAt = DateTime.UtcNow; changed = !names.SequenceEqual(Names); Names = names!; }
        // Runs outside the lock, and a failing handler can't fail the refresh.
        if (changed) try { NamesChanged?.Invoke(); } catch { }
        return list;
    }

    /// <summary>The crew member for this flight - the one the setting names, or else one picked from the
    /// flight number, so the same flight always gets the same member (at random when there's no flight
    /// number) - with their recordings, each downloaded or already in the file cache. Null if the manifest
    /// can't be loaded, holds no crew, or none of the member's recordings can be got.</summary>
    public static async Task<CrewVoice?> PickAsync(string? wanted, int flightId = 0, CancellationToken ct = default)
    {
        JsonArray list;
        try { list = await ListAsync(ct: ct); }
        catch (Exception e) { Log.Warn("Cabin crew voices couldn't be loaded - no cabin crew calls this flight", e is ApiException ? null : e); return null; }
        // Entries without a "files" object are skipped, so the flight pick only counts these.
        var entries = list.OfType<JsonObject>().Where(v => v["files"] is JsonObject).ToList();
        if (entries.Count == 0) return null;
        // A wanted name matching no entry, including Random, falls through to the flight pick.
        var pick = entries.FirstOrDefault(x => string.Equals(x["name"]?.GetValue<string>(), wanted, StringComparison.OrdinalIgnoreCase));
        // The multiply relies on unchecked wrapping, and the uint cast keeps the index
        // non-negative. For example, flight 1 with five entries gives 2654435761 % 5 = 1. The same
        // flight keeps its member only while the manifest's order and count stay the same.
        pick ??= entries[flightId > 0 ? (int)((uint)(flightId * unchecked((int)0x9E3779B1)) % (uint)entries.Count) : _rng.Next(entries.Count)];
        string name = pick["name"]?.GetValue<string>() ?? "Cabin crew";
        var files = new Dictionary<int, string>();
        Directory.CreateDirectory(AudioPack.CacheDir);
        // "files" is an object keyed "0"-"12", one recording per key.
        foreach (var (k, e) in (JsonObject)pick["files"]!)
            if (int.TryParse(k, out int s) && s is >= 0 and <= 12 && await FetchAsync(e, ct) is { } p) files[s] = p;
        if (files.Count == 0) return null;
        Log.Info($"Cabin crew this flight: {name} ({files.Count} recordings)");
        return new CrewVoice(name, files);
    }

    /// <summary>One recording from the crew manifest into the file cache, and its path - verified against its hash.</summary>
    static async Task<string?> FetchAsync(JsonNode? e, CancellationToken ct)
    {
        string? rel = e?["path"]?.GetValue<string>(), sha = e?["sha256"]?.GetValue<string>()?.ToLowerInvariant();
        // The hash becomes the file name, so it must be exactly 64 hex digits; only the extension
        // comes from the path.
        if (string.IsNullOrEmpty(rel) || sha is null || sha.Length != 64 || !sha.All(Uri.IsHexDigit)) return null;
        string ext = Path.GetExtension(rel);
        if (!Exts.Contains(ext)) return null;
        // The cache is keyed by content hash, so an existing file was already verified: it only
        // gets its final name after the check.
        string local = Path.Combine(AudioPack.CacheDir, sha + ext.ToLowerInvariant());
        if (File.Exists(local)) { try { File.SetLastWriteTimeUtc(local, DateTime.UtcNow); } catch { } return local; }
        // A partial or failed download stays under .part, never under the name trusted above.
        string tmp = local + ".part";
        try
        {
            await Api.DownloadCabinCrewAsync(rel, tmp, ct);
            await using (var fs = File.OpenRead(tmp)) if (Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant() != sha) throw new IOException(rel + " didn't download properly");
            // Overwrites, since another fetch of the same hash may have finished first.
            File.Move(tmp, local, true);
            return local;
        }
        catch (Exception e2) { Log.Warn("Cabin crew recording " + rel + " couldn't be downloaded", e2 is ApiException ? null : e2); try { File.Delete(tmp); } catch { } return null; }
    }

    // -- Playing a call -------------------------------------------------------------------

    static readonly object _playGate = new();
    static IWavePlayer? _playing;

    /// <summary>Whether a call is playing now.</summary>
    public static bool Playing { get { lock (_playGate) return _playing is not null; } }

    /// <summary>Plays the given recordings one after the other, with <paramref name="gapSec"/> of silence
    /// between them, on a background thread. Whatever call is playing already is stopped.
    /// <paramref name="done"/> is called when playback ends (or can't start at all), after the output and
    /// the file readers are closed.</summary>
    public static void Play(IReadOnlyList<string> files, double gapSec, int volume, Action? done = null)
    {
        Task.Run(() =>
        {
            try
            {
                var parts = new List<ISampleProvider>();
                var readers = new List<WaveStream>();
                foreach (string f in files)
                {
                    // Silence only goes between recordings, in the same stereo 44.1kHz float shape
                    // Stereo44k gives, since concatenated parts must share one format.
                    if (parts.Count > 0 && gapSec > 0) parts.Add(new SilenceProvider(WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2)).ToSampleProvider().Take(TimeSpan.FromSeconds(gapSec)));
                    var r = Open(f); readers.Add(r);
                    // GainFor reads the whole file the first time it sees it, before playback
                    // starts.
                    parts.Add(new VolumeSampleProvider(Stereo44k(r.ToSampleProvider())) { Volume = GainFor(f) });
                }
                // With no files, done is called without opening an output.
                if (parts.Count == 0) { done?.Invoke(); return; }
                var v = new VolumeSampleProvider(new ConcatenatingSampleProvider(parts)) { Volume = Math.Clamp(volume, 0, 100) / 100f };
                var output = AudioDevices.Output(-1, 300, 2);
                output.Init(v);
                // The earlier output is stopped before this one is stored. Its own PlaybackStopped
                // handler then still closes its readers and calls its done.
                lock (_playGate) { try { _playing?.Stop(); } catch { } _playing = output; }
                // Only clears _playing if it is still this output, so a call stopped by a newer
                // Play doesn't clear the newer one.
                output.PlaybackStopped += (_, _) => { lock (_playGate) if (ReferenceEquals(_playing, output)) _playing = null;
                    // The output and the file readers are closed here rather than left to the GC.
                    try { output.Dispose(); foreach (var r in readers) r.Dispose(); } catch { }
                    try { done?.Invoke(); } catch (Exception e) { Log.Warn("After a cabin crew call", e); } };
                output.Play();
            }
            catch (Exception e) { Log.Warn("Couldn't play a cabin crew call", e); try { done?.Invoke(); } catch { } }
        });
    }

    static WaveStream Open(string f) => f.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ? new VorbisWaveReader(f) : AudioDevices.OpenFile(f);

    /// <summary>Brings a recording onto the output's shape (stereo, 44.1kHz).</summary>
    static ISampleProvider Stereo44k(ISampleProvider s)
    {
        if (s.WaveFormat.Channels == 1) s = new MonoToStereoSampleProvider(s);
        else if (s.WaveFormat.Channels > 2) s = new MultiplexingSampleProvider(new ISampleProvider[] { s }, 2);
        // Resampled after the channel count is fixed.
        if (s.WaveFormat.SampleRate != Rate) s = new WdlResamplingSampleProvider(s, Rate);
        return s;
    }

    // -- Loudness -------------------------------------------------------------------------
    //
    // Each recording is measured once and played at a gain that brings its speech towards a fixed level.
    // The file is read in 50ms frames; a frame counts as speech if its mean power is above -45dB, and the
    // speech level is the average power of those frames in dB. The gain is at most 12dB up or down, and
    // never lifts the sample peak above 0.98; a file with no speech frames is left at its recorded level.
    // The result is cached per file.

    /// <summary>The gain a recording is played at, bringing its speech towards <see cref="TargetDb"/>.</summary>
    public static float GainFor(string f)
    {
        lock (_gain) if (_gain.TryGetValue(f, out float g)) return g;
        float gain = 1f;
        try
        {
            using var r = Open(f);
            ISampleProvider s = r.ToSampleProvider();
            // One 50ms frame across all channels: 44100 / 20 * 2 = 4410 samples. The Max guards
            // sample rates below 20.
            int ch = s.WaveFormat.Channels, hop = Math.Max(1, s.WaveFormat.SampleRate / 20) * ch;
            var buf = new float[hop];
            double speech = 0, peak = 0; long nSpeech = 0;
            for (int n; (n = s.Read(buf, 0, hop)) > 0;)
            {
                double p = 0;
                for (int i = 0; i < n; i++) { p += buf[i] * buf[i]; peak = Math.Max(peak, Math.Abs(buf[i])); }
                // n is above zero here; the last frame may be shorter.
                p /= n;
                // The 1e-12 keeps a silent frame at -120dB instead of taking the log of zero.
                if (10 * Math.Log10(p + 1e-12) > -45) { speech += p; nSpeech++; }   // only frames above -45dB count towards the speech level
            }
            // Frame powers are averaged before converting to dB, not dB values averaged.
            double? gated = nSpeech > 0 ? 10 * Math.Log10(speech / nSpeech + 1e-12) : null;
            gain = GainFromMeasure(gated, peak);
        }
        catch (Exception e) { Log.Warn("Couldn't measure " + Path.GetFileName(f), e); }
        // A failed measurement is cached as 1 too, so the file isn't read again.
        lock (_gain) _gain[f] = gain;
        return gain;
    }

    static readonly Dictionary<string, float> _gain = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The gain for a file's speech level in dB and its sample peak: 1 when there is no speech; otherwise
    /// at most 12dB up or down, and never taking the peak above 0.98.</summary>
    public static float GainFromMeasure(double? gatedDb, double peak)
    {
        if (gatedDb is not double g) return 1f;   // nothing spoken - nothing to judge the level of, so leave what was recorded be
        // Speech at -27.2dB gets +12dB; at -35dB it would want +19.8 and is clamped to +12.
        double db = Math.Clamp(TargetDb - g, -12, 12);
        // A peak of 0.5 caps the gain at about +5.85dB (0.98 / 0.5 = 1.96).
        if (peak > 0) db = Math.Min(db, 20 * Math.Log10(0.98 / peak));
        return (float)Math.Pow(10, db / 20);
    }
}
