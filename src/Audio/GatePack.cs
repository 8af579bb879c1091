using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using WelneRix.Core;

namespace WelneRix.Audio;

/// <summary>
/// The gate announcement clips for one departure, downloaded from the server: phrases, digits and Nova-gate
/// clips, plus the airline's own recordings of this flight's airline and destination names.
/// </summary>
public class GatePack
{
    public string Airline { get; set; } = "";
    public string FlightDigits { get; set; } = "";
    /// <summary>Nova gate flights use the Nova clips; cargo flights get no gate announcements at all.</summary>
    public bool Nova { get; set; }
    public bool Cargo { get; set; }

    /// <summary>Canonical phrase name -> local file path.</summary>
    public Dictionary<string, string> Phrases { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Digit ("0"-"9") -> local file path.</summary>
    public Dictionary<char, string> Digits { get; } = new();
    /// <summary>Nova-only script parts -> local file path.</summary>
    public Dictionary<string, string> NovaClips { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The airline's own recording of this flight's airline name. Null if it couldn't be had, and
    /// the announcements then fall back to the fallbackerror clip.</summary>
    public string AirlineClip { get; set; }
    /// <summary>Same again for the destination. Without it the announcement is cut short rather
    /// than played around a gap.</summary>
    public string DestClip { get; set; }

    /// <summary>Empty pack = nothing fetched: marked as cargo, so it's never usable.</summary>
    public static GatePack Empty => new() { Cargo = true };
    public bool HasFlightClips => AirlineClip != null && DestClip != null;
    public bool Usable => !Cargo && Phrases.Count > 0;

    /// <summary>Downloaded announcement files live here.</summary>
    public static readonly string GateDir = Path.Combine(Log.AppDataDir, "gate_audio");

    private string P(string name) => Phrases.TryGetValue(name, out var f) ? f : null;
    private string N(string name) => NovaClips.TryGetValue(name, out var f) ? f : null;
    /// <summary>
    /// Digit characters with no clip in the pack are skipped, so a missing digit shortens the
    /// number rather than leaving a null in the sequence.
    /// </summary>
    private IEnumerable<string> Number(string digits) => digits.Where(Digits.ContainsKey).Select(c => Digits[c]);
    /// <summary>The flight and destination part: the airline name recording, "flight", the flight number
    /// digits, "to" and the destination recording.</summary>
    private IEnumerable<string> FlightBits() =>
        new[] { AirlineClip, P("flight") }.Concat(Number(FlightDigits)).Concat(new[] { P("to"), DestClip });

    /// <summary>The announcement for one call: the parts that are there, or only the fallbackerror clip
    /// when either name recording is missing.</summary>
    private List<string> Announce(IEnumerable<string> parts)
    {
        var result = new List<string>();
        // Without both name recordings a partial announcement would name no airline or
        // destination, so the whole call collapses to one clip, or to an empty list if
        // fallbackerror is missing too.
        if (!HasFlightClips)
        {
            if (P("fallbackerror") is { } f) result.Add(f);
        }
        else result.AddRange(parts.Where(x => x != null));
        return result;
    }

    // ---------------- lines played during the flight (sequences of fixed clips) ----------------

    public List<string> Intro() => !Nova
        ? Announce(new[] { P("welcome") }.Concat(FlightBits()).Append(P("remainseated")))
        : Announce(FlightBits().Append(N("novagateassigned")));

    /// <summary>The Nova boarding explainer clip on its own. Empty if the clip isn't in the pack.</summary>
    public List<string> NovaExplainer()
    {
        var result = new List<string>();
        if (N("novaboardingexplainer") is { } f) result.Add(f);
        return result;
    }

    public List<string> Group(int n)
    {
        // The group number is spoken digit by digit, so 12 becomes the clips for "1" and "2";
        // LoadAsync fetches only 1-4 beyond the flight digits.
        var lines = new[] { P("invitegroup") }.Concat(Number(n.ToString())).Append(P("for")).Concat(FlightBits()).ToList();
        if (n == 1) lines.Add(P("group1priority"));       // played on the Group 1 call only
        lines.Add(P("passandpassport"));
        return Announce(lines);
    }
    public List<string> NovaPriority() => Announce(FlightBits().Append(N("novareadyforboarding")));
    public List<string> NovaOthers() => Announce(new[] { N("novainviteothers") }.Concat(FlightBits()).Append(N("novageneralpassport")));
    public List<string> FinalCall() => Announce(new[] { P("finalcallattention") }.Concat(FlightBits()).Append(P("finalcallboarding")));

    /// <summary>Every file this pack references.</summary>
    public IEnumerable<string> AllFiles =>
        new[] { AirlineClip, DestClip }.Concat(Phrases.Values).Concat(Digits.Values).Concat(NovaClips.Values)
            .Where(f => f != null).Distinct(StringComparer.OrdinalIgnoreCase);

    private static readonly HashSet<string> Exts = new(StringComparer.OrdinalIgnoreCase) { ".ogg", ".mp3", ".wav" };
    private static readonly string[] NovaNames =
    {
        "novagateassigned", "novaboardingexplainer", "novareadyforboarding", "novainviteothers",
        "novageneralpassport"
    };

    /// <summary>Deletes the gate clip directory left over from earlier runs, and once removes the old clips
    /// from the audio cache's top level.</summary>
    public static void CleanUpAtStart()
    {
        // Clips are kept for one flight only, so anything left from an earlier run is removed
        // before a new pack is loaded.
        try { if (Directory.Exists(GateDir)) Directory.Delete(GateDir, recursive: true); }
        catch (Exception ex) { Log.Warn("Couldn't clear the old gate announcement files", ex); }
        // Gate clips used to be downloaded into the audio cache's top level - they're removed once,
        // and the gate-clips-moved.txt marker keeps it from happening again.
        try
        {
            var marker = Path.Combine(AudioPack.CacheDir, "gate-clips-moved.txt");
            if (Directory.Exists(AudioPack.CacheDir) && !File.Exists(marker))
            {
                int n = 0;
                // Only mp3 files at the cache's top level are removed; subdirectories and other
                // extensions stay.
                foreach (var f in Directory.GetFiles(AudioPack.CacheDir, "*.mp3"))
                    try { File.Delete(f); n++; } catch { }
                // The marker is written even if some deletes failed, so leftovers there are not
                // retried.
                File.WriteAllText(marker, "Gate announcement clips now live in ..\\gate_audio for one flight at a time.");
                if (n > 0) Log.Info($"Removed {n} old airport clips from the audio cache");
            }
        }
        catch (Exception ex) { Log.Warn("Couldn't tidy the audio cache", ex); }
    }

    /// <summary>Deletes these files in the background, retrying a few times while they're still in use.
    /// Whatever still won't go gets deleted at the next start.</summary>
    public static void DeleteLater(IEnumerable<string> files)
    {
        // Only files inside the gate clip directory are deleted.
        var root = Path.GetFullPath(GateDir) + Path.DirectorySeparatorChar;
        // Paths are resolved in full before the prefix test, so a path that climbs out with ".."
        // is not treated as inside the directory; the trailing separator keeps a sibling like
        // "gate_audio2" from matching.
        var mine = files.Where(f => f != null && Path.GetFullPath(f).StartsWith(root, StringComparison.OrdinalIgnoreCase)).ToList();
        if (mine.Count == 0) return;
        // Fire-and-forget: the caller never waits, and all failures end up only in the log.
        _ = Task.Run(async () =>
        {
            // At most 6 attempts with 2 s between them, so about 10 s before giving up until the
            // next start.
            for (int attempt = 0; attempt < 6 && mine.Count > 0; attempt++)
            {
                if (attempt > 0) await Task.Delay(2000);
                mine = mine.Where(f =>
                {
                    // A file already gone counts as done; only files that throw on delete are kept
                    // for the next round.
                    try { if (File.Exists(f)) File.Delete(f); return false; }
                    catch { return true; }   // still in use - try again next round / next start
                }).ToList();
            }
            if (mine.Count > 0) Log.Warn($"{mine.Count} gate clip(s) couldn't be deleted yet - they go when the app next starts");
        });
    }

    /// <summary>Gets this flight's gate clip list from the server and downloads only the clips that aren't
    /// already here (content-named, verified by SHA-256). Arrivals and a failed clip list give Empty.</summary>
    public static async Task<GatePack> LoadAsync(int flightId, bool departure, CancellationToken ct = default)
    {
        // Only departures have gate announcements.
        if (!departure) return Empty;
        JsonNode m;
        try { m = await Api.AirportManifestAsync(flightId, ct); }
        catch (Exception ex) { Log.Warn("Couldn't get this flight's gate announcements - flying without them", ex is ApiException ? null : ex); return Empty; }
        var pack = new GatePack
        {
            Airline = m?["airline"]?.GetValue<string>() ?? "",
            FlightDigits = m?["flight_digits"]?.GetValue<string>() ?? "",
            Nova = m?["nova"]?.GetValue<bool>() ?? false,
            Cargo = m?["cargo"]?.GetValue<bool>() ?? false
        };
        // Returned before any download, so a cargo pack has no clips and Usable is false.
        if (pack.Cargo) return pack;   // cargo flights get no gate announcements
        Directory.CreateDirectory(GateDir);
        int got = 0, failed = 0; long bytes = 0;
        // The name recordings are fetched first because which phrases, digits and Nova clips are
        // wanted depends on whether both arrived.
        pack.AirlineClip = await Got(m?["airline_clip"]);     // the airline's own recording of this flight's airline name
        pack.DestClip = await Got(m?["dest_clip"]);            // the same, for the destination
        // Only the phrases this flight's announcements use.
        var want = new List<string> { "fallbackerror" };
        // The final call phrases are wanted for both Nova and normal flights; fallbackerror is
        // always wanted, as the one clip played when a name recording is missing.
        if (pack.HasFlightClips) want.AddRange(new[] { "flight", "to", "finalcallattention", "finalcallboarding" });
        if (pack.HasFlightClips && !pack.Nova) want.AddRange(new[] { "welcome", "remainseated", "invitegroup", "for", "group1priority", "passandpassport" });
        await Each(m?["phrases"], want, (k, f) => pack.Phrases[k] = f);
        // Digits and Nova clips are only needed when both name recordings are here.
        if (pack.HasFlightClips)
        {
            var digitWant = pack.FlightDigits.Select(c => c.ToString()).ToList();
            // Normal flights also need the boarding group numbers 1-4 spoken by Group.
            if (!pack.Nova) digitWant.AddRange(new[] { "1", "2", "3", "4" });
            // Only single-character digit keys are stored; any other key in the section is
            // ignored.
            await Each(m?["digits"], digitWant.Distinct(), (k, f) => { if (k.Length == 1 && char.IsDigit(k[0])) pack.Digits[k[0]] = f; });
            if (pack.Nova) await Each(m?["nova_clips"], NovaNames, (k, f) => pack.NovaClips[k] = f);
        }
        Log.Info($"Gate announcements for flight {flightId}: {pack.Airline} {pack.FlightDigits}{(pack.HasFlightClips ? "" : pack.AirlineClip == null ? " (no airline clip - fallback)" : " (no destination clip - fallback)")}, {pack.Phrases.Count} phrases, {got} downloaded ({bytes / 1024} KB){(failed > 0 ? $", {failed} failed" : "")}");
        return pack;

        // Downloads one clip into the content-named directory and returns its path - or null if the manifest
        // entry is broken or the download fails (that clip is then left out).
        async Task<string> Got(JsonNode e)
        {
            var rel = e?["path"]?.GetValue<string>();
            var sha = e?["sha256"]?.GetValue<string>()?.ToLowerInvariant();
            // The hash must be 64 hex characters, the length of a SHA-256 digest in hex, because
            // it becomes the local file name.
            if (string.IsNullOrEmpty(rel) || sha == null || sha.Length != 64 || !sha.All(Uri.IsHexDigit)) return null;
            var ext = Path.GetExtension(rel);
            if (!Exts.Contains(ext)) return null;                  // nothing that could be anything but one of our clips
            // Files are named by content hash, so identical clips from different flights share one
            // file and need no second download.
            var local = Path.Combine(GateDir, sha + ext.ToLowerInvariant());
            if (File.Exists(local)) return local;                  // already downloaded by an earlier load
            // The download goes to a .part file and is renamed only after the hash matches, so a
            // file under the final name is always complete.
            var tmp = local + ".part";
            try
            {
                await Api.DownloadAirportClipAsync(rel, tmp, ct);
                await using (var fs = File.OpenRead(tmp))
                {
                    var actual = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
                    // Throwing sends a bad download to the catch below, which counts it as failed
                    // and deletes the .part file.
                    if (actual != sha) throw new IOException(rel + " didn't download properly");
                }
                File.Move(tmp, local, overwrite: true);
                got++; bytes += new FileInfo(local).Length;
                return local;
            }
            catch (Exception ex) { failed++; Log.Warn("Gate clip " + rel + " couldn't be downloaded", ex is ApiException ? null : ex); try { File.Delete(tmp); } catch { } return null; }
        }

        // Downloads the wanted clips of one manifest section, one after another.
        async Task Each(JsonNode node, IEnumerable<string> want, Action<string, string> add)
        {
            if (node is not JsonObject o) return;
            var wanted = new HashSet<string>(want, StringComparer.OrdinalIgnoreCase);
            // Manifest entries that aren't wanted are skipped without downloading; a clip that
            // fails to download is simply left out.
            foreach (var (k, e) in o)
            {
                if (!wanted.Contains(k)) continue;
                var f = await Got(e);
                if (f != null) add(k, f);
            }
        }
    }
}
