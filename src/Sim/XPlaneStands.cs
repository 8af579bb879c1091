/*
 * Finds an airport's parking spots in X-Plane's apt.dat files. AptFiles yields the candidate files
 * lazily in scenery priority order, and Read asks ReadAirport about each file in turn. The first
 * file that contains the airport decides the result, even when it has no spots; a file that throws
 * is logged and skipped. ReadAirport finds the airport's header row, collects its 1300 rows as
 * spots, refines each spot with the 1301 row that follows it, and stops at the next airport.
 */
using System.Globalization;
using System.IO;

namespace WelneRix.Sim;

/// <summary>Reads the parking spots at an airport in X-Plane.</summary>
public static class XPlaneStands
{
    public static List<ParkingSpot> Read(string icao)
    {
        var xp = XPlaneTraffic.KnownXPlaneFolder();
        if (string.IsNullOrEmpty(xp)) return new();
        // Because AptFiles is an iterator, no file after the matching one is examined.
        foreach (var path in AptFiles(xp))
        {
            try
            {
                var spots = ReadAirport(path, icao);
                // Null means the airport isn't in this file; an empty list means it is there but
                // has no usable spots.
                if (spots != null)
                {
                    Core.Log.Info($"Stands at {icao} in X-Plane: {spots.Count} from {path}");
                    return spots;
                }
            }
            catch (Exception ex) { Core.Log.Warn($"Couldn't read {path}", ex); }
        }
        return new();
    }

    /// <summary>Which apt.dat files hold airports, in the order of scenery_packs.ini, with the
    /// global airports where the list has them, or else last.</summary>
    private static IEnumerable<string> AptFiles(string xp)
    {
        string global = Path.Combine(xp, "Global Scenery", "Global Airports", "Earth nav data", "apt.dat");
        string global11 = Path.Combine(xp, "Custom Scenery", "Global Airports", "Earth nav data", "apt.dat");

        var ini = Path.Combine(xp, "Custom Scenery", "scenery_packs.ini");
        // Records whether the ini placed the global airports, so they aren't appended again at the
        // end.
        bool globalDone = false;
        if (File.Exists(ini))
        {
            foreach (var line in File.ReadLines(ini))
            {
                var l = line.Trim();
                // Only enabled pack lines count; every other line is skipped.
                if (l.StartsWith("SCENERY_PACK_DISABLED", StringComparison.Ordinal) ||
                    !l.StartsWith("SCENERY_PACK ", StringComparison.Ordinal)) continue;
                var rel = l["SCENERY_PACK ".Length..].Trim();
                if (rel == "*GLOBAL_AIRPORTS*")
                {
                    globalDone = true;
                    // The global airports are searched at the place the marker has in the list.
                    if (File.Exists(global)) yield return global;
                    continue;
                }
                // A relative pack path is resolved against the X-Plane folder, with forward
                // slashes converted.
                var pack = Path.IsPathRooted(rel) ? rel : Path.Combine(xp, rel.Replace('/', Path.DirectorySeparatorChar));
                var dat = Path.Combine(pack, "Earth nav data", "apt.dat");
                if (File.Exists(dat)) yield return dat;
            }
        }
        // Without the marker or without the ini, the global file comes last, with the Custom
        // Scenery copy as the fallback.
        if (!globalDone)
        {
            if (File.Exists(global)) yield return global;
            else if (File.Exists(global11)) yield return global11;
        }
    }

    private static List<ParkingSpot>? ReadAirport(string path, string icao)
    {
        icao = icao.ToUpperInvariant();
        using var r = new StreamReader(path);
        string? line;
        bool found = false;
        List<ParkingSpot>? spots = null;
        ParkingSpot? cur = null;

        while ((line = r.ReadLine()) != null)
        {
            if (line.Length < 2) continue;

            // A new airport.
            if (line.StartsWith("1 ") || line.StartsWith("16 ") || line.StartsWith("17 "))
            {
                // Reaching the next airport header after the match ends the scan.
                if (found) break;
                // Splitting on whitespace into at most six parts puts the ICAO in the fifth.
                var p = line.Split((char[]?)null, 6, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length >= 5 && string.Equals(p[4], icao, StringComparison.OrdinalIgnoreCase))
                { found = true; spots = new(); }
                continue;
            }
            if (!found) continue;
            if (line.StartsWith("99")) break;

            if (line.StartsWith("1300 "))
            {
                // 1300 lat lon heading gate|tie_down|misc types name
                var p = line.Split((char[]?)null, 7, StringSplitOptions.RemoveEmptyEntries);
                // Resetting cur here keeps a 1301 row from attaching to an earlier spot when this
                // row is skipped.
                cur = null;
                if (p.Length < 7) continue;
                string legacy = p[5].ToLowerInvariant();
                // The types field is searched as text, and "all" sets all three flags.
                bool all = legacy.Contains("all");
                string? kind = p[4] switch { "gate" => "gate", "tie_down" or "misc" => "ramp", _ => null };
                if (kind == null) continue;
                cur = new ParkingSpot
                {
                    Name = CleanName(p[6]),
                    Kind = kind,
                    Jets = all || legacy.Contains("jets"),
                    Heavy = all || legacy.Contains("heavy"),
                    Turboprops = all || legacy.Contains("turboprops"),
                };
                // A spot whose coordinates don't parse or are out of range is still added, only
                // without Lat and Lon.
                if (double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) &&
                    double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon) &&
                    Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180)
                {
                    cur.Lat = lat; cur.Lon = lon;
                    // Example: a heading of -90 becomes ((-90 % 360) + 360) % 360 = 270.
                    if (double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var h))
                        cur.Hdg = ((h % 360) + 360) % 360;
                }
                spots.Add(cur);
            }
            else if (line.StartsWith("1301 ") && cur != null)
            {
                // 1301 size operation airlines...
                var p = line.Split((char[]?)null, 4, StringSplitOptions.RemoveEmptyEntries);
                // The size field is taken only when it is one character, and it is upper-cased.
                if (p.Length >= 2 && p[1].Length == 1) cur.SizeCode = char.ToUpperInvariant(p[1][0]);
                if (p.Length >= 3)
                {
                    // The operation type can override the kind taken from the 1300 row.
                    if (p[2] == "cargo") cur.Kind = "cargo";
                    else if (p[2] is "general_aviation" or "military") cur.Kind = "ga";
                }
            }
        }
        return spots;
    }

    /// <summary>Drops a "Gate ", "Stand ", "Ramp " or "Parking " in front of the name.</summary>
    private static string CleanName(string n)
    {
        // Trimming first means "Gate " comes back as "Gate". The length check keeps a bare prefix,
        // so "Stand 12" becomes "12" but "Stand" stays as it is.
        n = n.Trim();
        foreach (var pre in new[] { "Gate ", "Stand ", "Ramp ", "Parking " })
            if (n.StartsWith(pre, StringComparison.OrdinalIgnoreCase) && n.Length > pre.Length)
                return n[pre.Length..].Trim();
        return n;
    }
}
