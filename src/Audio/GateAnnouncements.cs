/*
 * Builds spoken gate announcements for a departing flight from audio clips that a server manifest
 * lists, and gives that voice a jetway sound. GatePack.LoadAsync reads the manifest and downloads
 * only the clips this flight's sequences can use into GateDir, naming each file by its SHA-256
 * hash and checking that hash after download. It then fills the pack's clip fields. Intro, Group,
 * FinalCall and the Nova builders return ordered clip paths, or just the fallback clip when the
 * airline or destination clip is missing. DeleteLater and CleanUpAtStart remove the files
 * afterwards. JetwayFx is an NAudio sample provider that filters, compresses, echoes, muffles by
 * distance and limits a stereo source.
 */
using System.IO;
using System.Text.Json.Nodes;
using NAudio.Dsp;
using NAudio.Wave;
using WelneRix.Core;

namespace WelneRix.Audio;

/// <summary>
/// LoadAsync fills this class, and the announcement builders read it. Every clip value is a local
/// file path inside GateDir.
/// </summary>
public class GatePack
{
    // Where the files go, so the app can clear up at the start
    public static readonly string GateDir = Path.Combine(Log.AppDataDir, "gate_audio");

    public bool Nova { get; set; }
    public bool WetLease { get; set; }
    public bool Cargo { get; set; }
    public string Airline { get; set; } = "";
    public string FlightDigits { get; set; } = "";
    public string? AirlineClip { get; set; }
    public string? DestClip { get; set; }
    public string? OperatorClip { get; set; }
    /// <summary>
    /// Each entry pairs a downloaded airline clip with that codeshare's flight digits. LoadAsync
    /// adds at most two, and only for flights that aren't wet leases.
    /// </summary>
    public List<(string clip, string digits)> Codeshares { get; } = new();
    public Dictionary<string, string> Phrases { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<char, string> Digits { get; } = new();
    public Dictionary<string, string> NovaClips { get; } = new(StringComparer.OrdinalIgnoreCase);

    // Not announceable - nothing there, or there's no flight to say
    public static GatePack Empty => new() { Cargo = true };
    /// <summary>
    /// Everything depends on this check. Without both clips, Announce ignores its parts, and
    /// LoadAsync skips the codeshares, the operator clip and the digits.
    /// </summary>
    public bool HasFlightClips => AirlineClip != null && DestClip != null;
    /// <summary>
    /// A pack whose only phrase is "fallbackerror" still counts as usable.
    /// </summary>
    public bool Usable => !Cargo && Phrases.Count > 0;

    /// <summary>
    /// Returns null for a phrase that wasn't downloaded. The builders add these nulls freely and
    /// rely on Announce to drop them.
    /// </summary>
    private string? P(string name) => Phrases.TryGetValue(name, out var f) ? f : null;
    private string? N(string name) => NovaClips.TryGetValue(name, out var f) ? f : null;

    // Flight number digits in order, a digit with no clip skipped
    private IEnumerable<string> Number(string digits) => digits.Where(Digits.ContainsKey).Select(c => Digits[c]);

    // <airline> flight <digits> [also known as <codeshares>] to <destination>, then who operates it
    private IEnumerable<string> FlightBits(bool operatedBy = true)
    {
        // Missing clips stay in the list as nulls despite the declared return type. Every caller
        // passes the result through Announce, which filters them out.
        var bits = new List<string?> { AirlineClip, P("flight") };
        bits.AddRange(Number(FlightDigits));
        // Codeshares are left out entirely if there is no "alsoknownas" clip, so the listing never
        // starts without its lead-in. Example: "airline flight 4 4 7 also known as cs1 flight 1 2
        // and cs2 flight 9 to dest".
        if (!WetLease && Codeshares.Count > 0 && P("alsoknownas") is { } akn)
        {
            bits.Add(akn);
            for (int i = 0; i < Codeshares.Count; i++)
            {
                if (i > 0)
                {
                    // Without an "and" clip the listing stops after the first codeshare, so two
                    // codeshares aren't run together.
                    if (P("and") is not { } andClip) break;
                    bits.Add(andClip);
                }
                bits.Add(Codeshares[i].clip);
                bits.Add(P("flight"));
                bits.AddRange(Number(Codeshares[i].digits));
            }
        }
        bits.Add(P("to"));
        bits.Add(DestClip);
        // Intro's on-behalf-of variant passes false here, so the operator isn't named twice.
        if (operatedBy && WetLease && OperatorClip != null && P("operatedby") is { } ob)
        { bits.Add(ob); bits.Add(OperatorClip); }
        return bits!;
    }

    /// <summary>
    /// True only when both linking phrases for the longer wet-lease intro were downloaded.
    /// </summary>
    private bool HasOnBehalfOf => WetLease && OperatorClip != null
        && P("pleasenoteoperatedby") != null && P("onbehalfof") != null;

    // Only the clips that exist, or one fallback line if the flight's own clips are missing
    private List<string> Announce(IEnumerable<string?> parts) => !HasFlightClips
        ? (P("fallbackerror") is { } f ? new List<string> { f } : new List<string>())
        : parts.Where(x => x != null).Cast<string>().ToList();

    /// <summary>
    /// There are three forms. A Nova flight gets the flight plus its gate clip. A wet lease gets
    /// either "please note operated by X on behalf of airline" or the plain operated-by form. Any
    /// other flight gets welcome, the flight, then remain seated.
    /// </summary>
    public List<string> Intro() => Nova
        ? Announce(FlightBits().Append(N("novagateassigned")))
        : WetLease
            ? (HasOnBehalfOf
                ? Announce(FlightBits(operatedBy: false).Concat(new[] { P("pleasenoteoperatedby"), OperatorClip, P("onbehalfof"), AirlineClip, P("remainseated") }))
                : Announce(FlightBits().Append(P("remainseated"))))
            : Announce(new[] { P("welcome") }.Concat(FlightBits()).Append(P("remainseated")));

    /// <summary>
    /// Doesn't go through Announce. NovaClips is only filled when flight clips exist, though.
    /// </summary>
    public List<string> NovaExplainer() { var e = N("novaboardingexplainer"); return e != null ? new List<string> { e } : new List<string>(); }

    /// <summary>
    /// The group number is spoken digit by digit from the Digits clips. LoadAsync fetches 1 to 4,
    /// so group 5 is silently dropped unless a 5 appears in a flight number.
    /// </summary>
    public List<string> Group(int n)
    {
        var parts = new[] { P("invitegroup") }.Concat(Number(n.ToString())).Append(P("for")).Concat(FlightBits()).ToList();
        // The group 1 priority line is left out for wet leases.
        if (n == 1 && !WetLease) parts.Add(P("group1priority"));
        parts.Add(P("passandpassport"));
        return Announce(parts);
    }

    public List<string> NovaPriority() => Announce(FlightBits().Append(N("novareadyforboarding")));

    public List<string> NovaOthers() => Announce(new[] { N("novainviteothers") }.Concat(FlightBits()).Append(N("novageneralpassport")));

    public List<string> FinalCall() => Announce(new[] { P("finalcallattention") }.Concat(FlightBits()).Append(P("finalcallboarding")));

    /// <summary>
    /// Lists each local file once (case-insensitive), since identical content shares a hash-named
    /// path, ready to hand to DeleteLater.
    /// </summary>
    public IEnumerable<string> AllFiles => new[] { AirlineClip, DestClip, OperatorClip }.Concat(Codeshares.Select(c => c.clip)).Concat(Phrases.Values).Concat(Digits.Values).Concat(NovaClips.Values).Where(f => f != null).Distinct(StringComparer.OrdinalIgnoreCase).Cast<string>();

    // A crash or forced close never reaches the deletes - sweep at start instead
    public static void CleanUpAtStart()
    {
        // Removes the whole folder recursively, including any ".part" leftovers from interrupted
        // downloads.
        try { if (Directory.Exists(GateDir)) Directory.Delete(GateDir, true); }
        catch (Exception e) { Log.Warn("Couldn't clear the old gate announcement files", e); }
        // Gate clips aren't kept for use later in the cache - tidy the files an older version stored there,
        // once (the marker stops every start walking the folder again)
        try
        {
            var moved = Path.Combine(AudioPack.CacheDir, "gate-clips-moved.txt");
            if (Directory.Exists(AudioPack.CacheDir) && !File.Exists(moved))
            {
                int n = 0;
                // Only top-level .mp3 files in the cache folder are removed.
                foreach (var f in Directory.GetFiles(AudioPack.CacheDir, "*.mp3"))
                {
                    try { File.Delete(f); n++; } catch { }  // one file in use shouldn't stop the sweep
                }
                // The marker is written even if some deletes failed, so those files are not
                // retried on later starts.
                File.WriteAllText(moved, "Gate announcement clips now live in ..\\gate_audio for one flight at a time.");
                if (n > 0) Log.Info($"Removed {n} old airport clips from the audio cache");
            }
        }
        catch (Exception e) { Log.Warn("Couldn't tidy the audio cache", e); }
    }

    /// <summary>
    /// Only paths that resolve inside GateDir are touched. The trailing separator stops a sibling
    /// such as "gate_audio2" from matching. Deletion runs in the background: up to six passes, two
    /// seconds apart, about ten seconds in all.
    /// </summary>
    public static void DeleteLater(IEnumerable<string> files)
    {
        var root = Path.GetFullPath(GateDir) + Path.DirectorySeparatorChar;
        var list = files.Where(f => f != null && Path.GetFullPath(f).StartsWith(root, StringComparison.OrdinalIgnoreCase)).ToList();
        if (list.Count == 0) return;
        _ = Task.Run(async () =>
        {
            for (int attempt = 0; attempt < 6 && list.Count > 0; attempt++)
            {
                if (attempt > 0) await Task.Delay(2000);
                // Keeps only files whose delete threw. A file that is already gone counts as done.
                list = list.Where(f => { try { if (File.Exists(f)) File.Delete(f); return false; } catch { return true; } }).ToList();
            }
            // Left behind for now - the next start's clean up during CleanUpAtStart deletes the whole folder
            if (list.Count > 0) Log.Warn($"{list.Count} gate clip(s) couldn't be deleted yet - they go when the app next starts", null);
        });
    }

    /// <summary>
    /// Manifest entries with any other extension are ignored by Fetch.
    /// </summary>
    private static readonly HashSet<string> Exts = new(StringComparer.OrdinalIgnoreCase) { ".ogg", ".mp3", ".wav" };  // what gets played
    private static readonly string[] NovaNames = { "novagateassigned", "novaboardingexplainer", "novareadyforboarding", "novainviteothers", "novageneralpassport" };

    /// <summary>
    /// Arrivals and manifest failures both yield Empty. A cargo flight returns after its flags are
    /// read, before any download.
    /// </summary>
    public static async Task<GatePack> LoadAsync(int flightId, bool departure, CancellationToken ct = default)
    {
        if (!departure) return Empty;

        JsonNode? m;
        try { m = await Core.Api.AirportManifestAsync(flightId, ct); }
        catch (Exception e) { Log.Warn("Couldn't get this flight's gate announcements - flying without them", e is Core.ApiException ? null : e); return Empty; }

        // Missing manifest fields default to empty strings or false.
        var pack = new GatePack
        {
            Airline = m?["airline"]?.GetValue<string>() ?? "",
            FlightDigits = m?["flight_digits"]?.GetValue<string>() ?? "",
            Nova = m?["nova"]?.GetValue<bool>() ?? false,
            WetLease = m?["wet_lease"]?.GetValue<bool>() ?? false,
            Cargo = m?["cargo"]?.GetValue<bool>() ?? false
        };
        if (pack.Cargo) return pack;   // nothing to announce for a cargo flight

        Directory.CreateDirectory(GateDir);

        // Fetch updates these counters for the summary log line. Every fetch is awaited in turn,
        // so the increments never overlap.
        int got = 0; long bytes = 0; int failed = 0;

        async Task<string?> Fetch(JsonNode? e)
        {
            var rel = e?["path"]?.GetValue<string>();
            var sha = e?["sha256"]?.GetValue<string>()?.ToLowerInvariant();
            // Needs a path and a 64-character hex hash. Because the hash becomes the file name,
            // this check also keeps local names to hex plus a known extension.
            if (string.IsNullOrEmpty(rel) || sha is not { Length: 64 } || !sha.All(Uri.IsHexDigit)) return null;
            var ext = Path.GetExtension(rel);
            if (!Exts.Contains(ext)) return null;
            // Content already present under its hash name is returned without being hashed again.
            var local = Path.Combine(GateDir, sha + ext.ToLowerInvariant());
            if (File.Exists(local)) return local;
            // The download goes to ".part" first, so a partial file never sits under a final name
            // that the existence check would accept.
            var tmp = local + ".part";
            try
            {
                await Core.Api.DownloadAirportClipAsync(rel, tmp, ct);
                string actual;
                await using (var fs = File.OpenRead(tmp))
                {
                    actual = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
                }
                // A mismatch falls into the catch block: it is counted as failed, and the ".part"
                // file is deleted.
                if (actual != sha) throw new IOException(rel + " didn't download properly");
                File.Move(tmp, local, true);
                got++; bytes += new FileInfo(local).Length;
                return local;
            }
            catch (Exception ex) { failed++; Log.Warn("Gate clip " + rel + " couldn't be downloaded", ex is Core.ApiException ? null : ex); try { File.Delete(tmp); } catch { } return null; }
        }

        // Downloads only the names this flight will ask for, not the whole manifest
        async Task Phrases(JsonNode? node, IEnumerable<string> want, Action<string, string> add)
        {
            // A missing or non-object section contributes nothing.
            if (node is not JsonObject obj) return;
            var keep = new HashSet<string>(want, StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in obj)
            {
                var name = kvp.Key;
                if (!keep.Contains(name)) continue;
                // Only names on the wanted list are downloaded, one at a time and in manifest
                // order.
                var f = await Fetch(kvp.Value);
                if (f != null) add(name, f);
            }
        }

        pack.AirlineClip = await Fetch(m?["airline_clip"]);
        pack.DestClip = await Fetch(m?["dest_clip"]);
        // The operator clip is only fetched for wet leases that have flight clips.
        if (pack.HasFlightClips && pack.WetLease) pack.OperatorClip = await Fetch(m?["operator_clip"]);
        // Codeshares: two at most, and a clip the manifest didn't send (or a bad one that
        // didn't download) just means this codeshare's left out - the flight itself is still announced
        if (pack.HasFlightClips && !pack.WetLease && m?["codeshares"] is JsonArray csArr)
            foreach (var c in csArr.Take(2))
            {
                var d = c?["flight_digits"]?.GetValue<string>() ?? "";
                // A codeshare with empty or non-numeric digits is skipped before its clip is
                // fetched.
                if (d.Length == 0 || !d.All(char.IsDigit)) continue;
                var f = await Fetch(c?["airline_clip"]);
                if (f != null) pack.Codeshares.Add((f, d));
            }

        // Mirrors the phrases the builders ask for. "fallbackerror" is always requested, because
        // Announce needs it when the flight clips are missing.
        var want = new List<string> { "fallbackerror" };
        if (pack.HasFlightClips)
        {
            want.AddRange(new[] { "flight", "to", "finalcallattention", "finalcallboarding" });
            // Nova flights don't request these, because their intro and boarding lines use
            // NovaClips instead.
            if (!pack.Nova) want.AddRange(new[] { "welcome", "remainseated", "invitegroup", "for", "group1priority", "passandpassport" });
            if (pack.Codeshares.Count > 0) want.Add("alsoknownas");
            if (pack.Codeshares.Count > 1) want.Add("and");
            // The operator phrases are requested only when the operator clip actually downloaded.
            if (pack.OperatorClip != null) want.AddRange(new[] { "operatedby", "pleasenoteoperatedby", "onbehalfof" });
        }
        await Phrases(m?["phrases"], want, (k, f) => pack.Phrases[k] = f);
        if (pack.HasFlightClips)
        {
            // Only the digits the flight or its codeshares use, plus the boarding group numbers
            var digits = pack.FlightDigits.Concat(pack.Codeshares.SelectMany(c => c.digits)).Select(c => c.ToString()).ToList();
            if (!pack.Nova) digits.AddRange(new[] { "1", "2", "3", "4" });
            // Manifest keys that aren't a single digit character are dropped.
            await Phrases(m?["digits"], digits.Distinct(), (k, f) => { if (k.Length == 1 && char.IsDigit(k[0])) pack.Digits[k[0]] = f; });
            if (pack.Nova) await Phrases(m?["nova_clips"], NovaNames, (k, f) => pack.NovaClips[k] = f);
        }

        // One line per flight - "got 11, 0 failed" alone doesn't say which parts of what got announced
        Log.Info($"Gate announcements for flight {flightId}: {pack.Airline} {pack.FlightDigits}{(pack.HasFlightClips ? "" : pack.AirlineClip == null ? " (no airline clip - fallback)" : " (no destination clip - fallback)")}, {(pack.Codeshares.Count > 0 ? $"{pack.Codeshares.Count} codeshare(s), " : "")}{(pack.OperatorClip != null ? "operated-by clip, " : "")}{pack.Phrases.Count} phrases, {got} downloaded ({bytes / 1024} KB){(failed > 0 ? $", {failed} failed" : "")}");
        return pack;
    }
}

// A voice as heard through a jetway: band-limited, compressed, a short echo, and muffled with distance

public sealed class JetwayFx : NAudio.Wave.ISampleProvider
{
    /// <summary>
    /// Each 40 steps of distance halves or doubles the cutoff. Distance 50 gives 1350 Hz, 0 gives
    /// about 3211 Hz, and 100 gives about 568 Hz.
    /// </summary>
    public static float CutoffFor(int distance) => 1350f * MathF.Pow(2f, (50f - Math.Clamp(distance, 0, 100)) / 40f);   // muffled far away, bright up close

    /// <summary>
    /// Distance 50 gives 0.72, 0 gives about 1.02, and 100 gives about 0.51.
    /// </summary>
    static float GainFor(int distance) => 0.72f * MathF.Pow(2f, (50f - Math.Clamp(distance, 0, 100)) / 100f);

    /// <summary>
    /// The output is always stereo IEEE float at the given rate, so the rate must match the source.
    /// UpdateDistance at the end retunes the two 1350 Hz low-passes right away.
    /// </summary>
    public JetwayFx(NAudio.Wave.ISampleProvider stereoSource, int rate, Func<float> volume, Func<int> distance)
    {
        _src = stereoSource;
        _rate = rate;
        _volume = volume;
        _distance = distance;
        WaveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(rate, 2);
        _hp = NAudio.Dsp.BiQuadFilter.HighPassFilter(rate, 280f, 0.7071f);
        _lp4k = NAudio.Dsp.BiQuadFilter.LowPassFilter(rate, 4000f, 0.7071f);
        _lpA = NAudio.Dsp.BiQuadFilter.LowPassFilter(rate, 1350f, 0.7071f);
        _lpB = NAudio.Dsp.BiQuadFilter.LowPassFilter(rate, 1350f, 0.7071f);
        _body = NAudio.Dsp.BiQuadFilter.PeakingEQ(rate, 280f, 1.2f, 4f);
        // One-pole smoothing coefficients. At 48 kHz these are 1/60 for attack and 1/1440 for
        // release, and they are capped at 1 for very low rates.
        _att = MathF.Min(1f, 1f / (0.005f * rate / 4f));
        _rel = MathF.Min(1f, 1f / (0.12f * rate / 4f));
        // At 48 kHz the taps are 2880 and 6240 samples. The buffer is one sample longer, so the
        // longer tap reads the slot written exactly that many samples earlier.
        _d1 = (int)(0.06 * rate);
        _d2 = (int)(0.13 * rate);
        _delay = new float[_d2 + 1];
        // Per-sample decay factor: the limiter envelope falls by a factor of e every 50 ms.
        _limRel = MathF.Exp(-1f / (0.05f * rate));
        UpdateDistance();
    }
    public NAudio.Wave.WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        // The scratch buffer only grows, so reuse avoids allocating on every read.
        if (_buf.Length < count) _buf = new float[count];
        int got = _src.Read(_buf, 0, count);
        if (got < count) Array.Clear(_buf, got, count - got);   // a short read would leave the tail's old numbers in the buffer
        UpdateDistance();
        float vol;
        // A failing volume callback plays at full volume rather than ending playback.
        try { vol = _volume(); } catch { vol = 1f; }
        // On the first read, the -1 sentinel is replaced so the first block doesn't ramp up from
        // an invalid level.
        if (_vol < 0) _vol = vol;
        float startVol = _vol, endVol = vol;
        // Both channels get the same processed mono value. Volume moves linearly across the block
        // from the last level to the new one, which avoids steps at block edges.
        for (int i = 0; i + 1 < count; i += 2)
        {
            float x = (_buf[i] + _buf[i + 1]) * 0.5f + 1e-18f;   // mixed to mono, tiny dither against filter denormals
            float v = Process(x) * (startVol + (endVol - startVol) * i / count);
            buffer[offset + i] = v;
            buffer[offset + i + 1] = v;
        }
        _vol = endVol;
        // Returns count even after the source runs dry, so the echo and filter tails play out into
        // silence. The provider never signals an end itself.
        return count;
    }

    private readonly NAudio.Wave.ISampleProvider _src;
    private readonly int _rate;
    private readonly Func<float> _volume;
    private readonly Func<int> _distance;
    private readonly NAudio.Dsp.BiQuadFilter _hp, _lp4k;
    private readonly NAudio.Dsp.BiQuadFilter _lpA, _lpB, _body;
    /// <summary>
    /// Below the 0.12 RMS threshold the gain is 1.6. Above it, the ratio is 3:1. Example: RMS 0.48,
    /// four times the threshold, gives 1.6 × 4^(-2/3) ≈ 0.63.
    /// </summary>
    private const float Threshold = 0.12f, Ratio = 3f, Makeup = 1.6f;
    private readonly float _att, _rel;
    private float _env;
    private readonly float[] _delay;   // 60 ms and 130 ms taps
    private int _di;
    private readonly int _d1, _d2;
    private const float Limit = 0.95f;   // instant attack, 50 ms release
    private readonly float _limRel;
    private float _limEnv;
    private float[] _buf = Array.Empty<float>();
    /// <summary>
    /// -1 marks that no volume has been read yet.
    /// </summary>
    private float _vol = -1;
    /// <summary>
    /// -1 never matches a clamped distance, so the first UpdateDistance always applies.
    /// </summary>
    private int _distanceNow = -1;
    private float _distanceGain = 1f;

    /// <summary>
    /// Retunes only when the clamped distance changes. A failing callback uses 50. Both low-pass
    /// stages share one cutoff, and cascading them gives a steeper roll-off.
    /// </summary>
    private void UpdateDistance()
    {
        int d;
        try { d = Math.Clamp(_distance(), 0, 100); } catch { d = 50; }
        if (d == _distanceNow) return;
        _distanceNow = d;
        float c = CutoffFor(d);
        _lpA.SetLowPassFilter(_rate, c, 0.7071f);
        _lpB.SetLowPassFilter(_rate, c, 0.7071f);
        _distanceGain = GainFor(d);
    }

    private float Process(float x)
    {
        x = _hp.Transform(x);
        x = _lp4k.Transform(x);
        float e2 = x * x;
        // Tracks mean square, rising at the attack rate and falling at the release rate. Its
        // square root below is the RMS level.
        _env += (e2 - _env) * (e2 > _env ? _att : _rel);
        float rms = MathF.Sqrt(_env);
        float gain = Makeup;
        if (rms > Threshold)
            gain *= MathF.Pow(rms / Threshold, 1f / Ratio - 1f);
        x *= gain;

        // Both taps are read before the current sample overwrites the write slot.
        float d1 = _delay[(_di - _d1 + _delay.Length) % _delay.Length];
        float d2 = _delay[(_di - _d2 + _delay.Length) % _delay.Length];
        _delay[_di] = x;
        _di = (_di + 1) % _delay.Length;
        // Mixes the dry signal with the two quieter echoes, then scales the sum by 0.9.
        x = (x * 0.92f + d1 * 0.15f + d2 * 0.06f) * 0.9f;
        x = _lpA.Transform(x);
        x = _lpB.Transform(x);
        x = _body.Transform(x);

        x *= _distanceGain;

        float a = MathF.Abs(x);
        // Peaks are caught instantly and released exponentially. Gain is reduced only while the
        // envelope exceeds 0.95.
        _limEnv = a > _limEnv ? a : _limEnv * _limRel;
        if (_limEnv > Limit) x *= Limit / _limEnv;
        return x;
    }

    // Same chain over a mono buffer
    public static float[] Render(float[] mono, int rate, int distance)
    {
        // The mono buffer is fed in as duplicated stereo, with volume fixed at 1. One Read
        // processes the whole buffer, and the left channel is taken back out.
        var fx = new JetwayFx(new ArraySource(mono, rate), rate, () => 1f, () => distance);
        var stereo = new float[mono.Length * 2];
        fx.Read(stereo, 0, stereo.Length);
        var outMono = new float[mono.Length];
        for (int i = 0; i < outMono.Length; i++) outMono[i] = stereo[i * 2];
        return outMono;
    }

    /// <summary>
    /// Returns fewer samples than asked once the array runs out. JetwayFx zero-fills the rest.
    /// </summary>
    private sealed class ArraySource : NAudio.Wave.ISampleProvider
    {
        public ArraySource(float[] mono, int rate) { _m = mono; WaveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(rate, 2); }
        public NAudio.Wave.WaveFormat WaveFormat { get; }
        public int Read(float[] buffer, int offset, int count)
        {
            int n = 0;
            for (; n + 1 < count && _pos < _m.Length; n += 2) buffer[offset + n] = buffer[offset + n + 1] = _m[_pos++];
            return n;
        }
        private readonly float[] _m;
        private int _pos;
    }
}
