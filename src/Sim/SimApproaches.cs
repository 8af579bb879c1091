namespace WelneRix.Sim;

using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using WelneRix.Core;

/// <summary>
/// Runway ends and the kind of approach each one offers, as the sim says it.
///
/// A plain list of runways carries no approach type, so without this every
/// runway would be drawn as an ILS. The sims know: both ship the procedures
/// for their airports (X-Plane's CIFP, MSFS's approach set), so this asks and
/// stores the answer.
/// </summary>
public static class SimApproaches
{
    // A landing runway can have several approaches to it; keep the best kind
    // for that runway end
    static readonly ConcurrentDictionary<string, Dictionary<string, string>> _have = new();

    // ...plus the FAF/IF altitudes and the FAF distance, where the sim said them
    static readonly ConcurrentDictionary<string, Dictionary<string, Dictionary<string, object>>>
        _alts = new();

    // don't keep asking the same airport
    static readonly ConcurrentDictionary<string, DateTime> _asked = new();

    /// <summary>
    /// Higher number wins for a runway end. Kinds not listed here are never stored.
    /// </summary>
    static readonly Dictionary<string, int> Rank = new()
        { ["ILS"] = 5, ["LOC"] = 4, ["RNAV"] = 3, ["VOR"] = 2, ["NDB"] = 1 };

    // CIFP type letters: G/I/J ILS, B/L/U/X LOC only, H/P/R RNAV, D/S/T/V VOR, N/Q NDB
    public static string KindFromIdent(char c) => c switch
        {
            'G' or 'I' or 'J'             => "ILS",
            'B' or 'L' or 'U' or 'X'      => "LOC",
            'H' or 'P' or 'R'             => "RNAV",
            'D' or 'S' or 'T' or 'V'      => "VOR",
            'N' or 'Q'                    => "NDB",
            _ => null,
        };

    public static void AddTo(Dictionary<string, string> rwys, string runway, string kind)
    {
        // A null kind, as KindFromIdent returns for an unlisted letter, is dropped.
        if (string.IsNullOrEmpty(runway) || kind == null || !Rank.ContainsKey(kind)) return;
        // Upper-cased so "11l" and "11L" share one entry.
        runway = runway.ToUpperInvariant();
        // Only a strictly better kind replaces the stored one. RNAV then ILS ends as ILS, and ILS
        // then LOC stays ILS.
        if (!rwys.TryGetValue(runway, out var prev) || Rank[kind] > Rank[prev])
            rwys[runway] = kind;
    }

    /// altitudes: {"11": {"faf": 1800, "if": 3000, "nm": 4.7}} - the height at the FAF,
    /// the IF, and how many miles out the FAF is, for whichever approach won the kind race
    public static void Set(string icao, Dictionary<string, string> rwys,
                           Dictionary<string, Dictionary<string, object>> alts = null)
    {
        // An empty rwys is still stored, which marks the airport as answered for Want.
        if (string.IsNullOrEmpty(icao) || rwys == null) return;
        icao = icao.ToUpperInvariant();
        // Altitudes are replaced only by a non-empty set, so earlier ones survive an answer
        // without any.
        if (alts is { Count: > 0 })
        {
            _alts[icao] = alts;
            Log.Info("Approach altitudes at " + icao + " (from the sim): " +
                string.Join(", ", alts.OrderBy(k => k.Key).Select(k =>
                    k.Key + " " + string.Join("/", k.Value.Select(v => $"{v.Key} {v.Value}")))));
        }
        // The log line appears only when the kinds actually differ from what was stored. The
        // dictionary is stored regardless.
        var changed = !_have.TryGetValue(icao, out var old) || old.Count != rwys.Count
            || rwys.Any(kv => !old.TryGetValue(kv.Key, out var l) || l != kv.Value);
        // Stored as given. ForState copies the runway kinds before handing them out; the altitudes
        // are passed as stored.
        _have[icao] = rwys;
        if (changed && rwys.Count > 0)
            Log.Info("Approaches at " + icao + " (from the sim): " +
                string.Join(", ", rwys.OrderBy(k => k.Key).Select(k => $"{k.Key} {k.Value}")));
    }

    public static Dictionary<string, string> Get(string icao)
        => string.IsNullOrEmpty(icao) ? null : (_have.TryGetValue(icao.ToUpperInvariant(), out var r) ? r : null);

    /// <summary>If the sim hasn't told us about this airport yet, go and ask it.</summary>
    public static void Want(string icao)
    {
        // Only four-character codes are asked about.
        if (string.IsNullOrWhiteSpace(icao) || icao.Length != 4) return;
        icao = icao.ToUpperInvariant();
        // Any stored entry, even an empty one, stops further asks.
        if (_have.ContainsKey(icao)) return;
        // The ask time is recorded before the request, so a failing request is still not repeated
        // within 60 s.
        if (_asked.TryGetValue(icao, out var t) && (DateTime.UtcNow - t).TotalSeconds < 60) return;
        _asked[icao] = DateTime.UtcNow;
        var sim = SimManager.Current?.SimKey;
        try
        {
            if (sim == "msfs") MsfsLink.Current?.RequestApproaches(icao);
            else if (sim == "xplane") Task.Run(() => FromXPlane(icao));
        }
        catch (Exception ex) { Log.Warn($"Approaches at {icao}: couldn't ask the sim", ex); }
    }

    /// <summary>The approach kinds (and altitudes) already known for these airports,
    /// one row per airport that has any.</summary>
    public static List<object> ForState(params string[] icaos)
    {
        var outd = new List<object>();
        // Blank codes are skipped, and the rest are upper-cased and de-duplicated.
        foreach (var icao in icaos.Where(x => !string.IsNullOrEmpty(x)).Select(x => x.ToUpperInvariant()).Distinct())
        {
            var r = Get(icao);
            if (r is { Count: > 0 })
            {
                var row = new Dictionary<string, object> { ["icao"] = icao, ["rwys"] = new Dictionary<string, string>(r) };
                if (_alts.TryGetValue(icao, out var alts) && alts.Count > 0) row["alts"] = alts;
                outd.Add(row);
            }
        }
        return outd;
    }

    /// <summary>
    /// A type letter, then a two-digit runway with optional L/C/R. Anything after is ignored:
    /// "R29-Y" gives RNAV for 29. An ident with a one-digit runway does not match.
    /// </summary>
    static readonly Regex Rwy = new(@"^([A-Z])(\d{2}[LCR]?)", RegexOptions.Compiled);

    /// <summary>Approach kind per runway from CIFP records, just the APPCH lines.</summary>
    public static Dictionary<string, string> ParseCifp(IEnumerable<string> lines)
    {
        var outd = new Dictionary<string, string>();
        foreach (var line in lines)
        {
            if (!line.StartsWith("APPCH:")) continue;
            var f = line.Split(',');
            if (f.Length < 3) continue;
            var m = Rwy.Match(f[2].Trim().ToUpperInvariant());
            if (m.Success) AddTo(outd, m.Groups[2].Value, KindFromIdent(m.Groups[1].Value[0]));
        }
        return outd;
    }

    /// What the segments say, wound into one entry per runway the same way the kind was:
    /// keep the approach, and from the winning entry keep the FAF altitude and distance.
    public static Dictionary<string, Dictionary<string, object>> ParseCifpAlts(IEnumerable<string> lines)
    {
        // The winning kind per runway, so only that kind's procedures supply altitudes.
        var best = ParseCifp(lines);
        var outd = new Dictionary<string, Dictionary<string, object>>();
        string proc = null, rwy = null, kind = null;
        int? faf = null, iff = null;
        double nm = 0; bool counting = false, done = false;

        void Flush()
        {
            // Needs the winning kind and a readable FAF altitude. An existing entry is replaced
            // only if it has no distance and this procedure finished counting one.
            if (proc != null && rwy != null && kind != null && best.TryGetValue(rwy, out var bk) && bk == kind
                && faf is int fa && (!outd.TryGetValue(rwy, out var cur) || (!cur.ContainsKey("nm") && done && nm > 0)))
            {
                var e = new Dictionary<string, object> { ["faf"] = fa };
                // The IF is kept only when it is at or above the FAF.
                if (iff is int i && faf is int fb && i >= fb) e["if"] = iff.Value;
                // The distance is kept only if counting reached the runway or missed-approach leg,
                // and only between 0.5 and 25 nm.
                if (done && nm > 0.5 && nm < 25) e["nm"] = Math.Round(nm, 1);
                outd[rwy] = e;
            }
            // rwy and kind are not cleared; the next procedure start overwrites them.
            proc = null; faf = iff = null; nm = 0; counting = done = false;
        }

        foreach (var line in lines)
        {
            if (!line.StartsWith("APPCH:")) continue;
            var f = line.TrimEnd(';').Split(',');
            // Fields up to index 23 are read below, so shorter records are skipped.
            if (f.Length < 24) continue;
            var airport = f[2].Trim().ToUpperInvariant();
            var id = f[1].Trim();
            if (id == "A") continue;
            // A new field-2/field-1 pair flushes the previous one, which assumes each procedure's
            // records are contiguous.
            if (airport + "|" + id != proc) { Flush(); proc = airport + "|" + id;
                var m = Rwy.Match(airport); rwy = m.Success ? m.Groups[2].Value : null;
                kind = m.Success ? KindFromIdent(m.Groups[1].Value[0]) : null; }

            // Padding keeps path[3] in range. A blank fourth character matches none of F, I, B or
            // M.
            var path = f[8].PadRight(4);
            var fio = f[4].Trim().ToUpperInvariant();
            int? ft = Alt(f[23]);
            if (counting && !done)
            { if (double.TryParse(f[21].Trim(), out var dist)) nm += dist / 10.0;
              if (fio.StartsWith("RW") || path[3] == 'M') done = true; }
            // Only the first F leg sets the FAF. Counting starts only if its altitude was
            // readable.
            if (path[3] == 'F' && faf == null) { faf = ft; counting = ft != null; }
            else if ((path[3] == 'I' || path[3] == 'B') && faf == null && ft != null)
                iff = Math.Max(iff ?? 0, ft.Value);
        }
        Flush();
        return outd;
    }

    static int? Alt(string s)
    {
        s = (s ?? "").Trim().ToUpperInvariant();
        if (s.StartsWith("FL"))                       // FL074 is 7400 ft
            return int.TryParse(s[2..], out var fl) ? fl * 100 : null;
        // Plain altitudes count only from 1 to 29999 ft. Zero, negatives and unparsable text give
        // null.
        return int.TryParse(s, out var a) && a > 0 && a < 30000 ? a : null;
    }

    /// <summary>X-Plane: the airport's CIFP in the sim's Custom Data folder, or failing
    /// that in its default data - and failing that an empty entry, so the airport isn't
    /// asked again and the widget keeps drawing ILS.</summary>
    static void FromXPlane(string icao)
    {
        // A read failure stores nothing, so Want may ask again after its 60 s wait.
        try
        {
            var folder = XPlaneTraffic.KnownXPlaneFolder();
            // Without a known folder nothing is stored, and the airport can be asked again later.
            if (string.IsNullOrEmpty(folder)) return;
            // Custom Data is checked first, so it takes precedence over the default data.
            foreach (var path in new[] {
                System.IO.Path.Combine(folder, "Custom Data", "CIFP", icao + ".dat"),
                System.IO.Path.Combine(folder, "Resources", "default data", "CIFP", icao + ".dat") })
            {
                if (System.IO.File.Exists(path))
                {
                    var lines = System.IO.File.ReadAllLines(path);
                    Set(icao, ParseCifp(lines), ParseCifpAlts(lines));
                    return;
                }
            }
            // With neither file present, an empty entry is stored so Want stops asking.
            Set(icao, new Dictionary<string, string>(), null);
        }
        catch (Exception ex) { Log.Warn($"Approaches at {icao}: X-Plane's navdata unreadable", ex); }
    }
}
