// Stand-in X-Plane, the flight script: a timed list of aircraft states read from a text file.
// One state a line: the time in seconds, then key=value pairs; a key left out keeps its value
// from the line before. Between two lines numbers change linearly (headings the short way
// round); switches and the title change at the line. '#' starts a comment.
using System.Globalization;

namespace XPlaneStub;

public sealed class FlightScript
{
    static readonly HashSet<string> Smooth = ["lat", "lon", "alt_ft", "agl_ft", "gs_kt", "ias_kt", "vs_fpm",
        "hdg", "pitch", "bank", "fuel_kg", "g", "gear", "flaps"];

    readonly List<(double T, Dictionary<string, double> V, string Title)> _rows = [];

    public double Length => _rows[^1].T;

    public static FlightScript Load(string path)
    {
        var s = new FlightScript();
        var v = new Dictionary<string, double> { ["g"] = 1, ["rate"] = 1 };
        string title = "";
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            var f = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            v = new(v);
            foreach (var kv in f.Skip(1))
            {
                var (k, x) = (kv[..kv.IndexOf('=')], kv[(kv.IndexOf('=') + 1)..]);
                if (k == "title") title = x;
                else v[k] = double.Parse(x, CultureInfo.InvariantCulture);
            }
            s._rows.Add((double.Parse(f[0], CultureInfo.InvariantCulture), v, title));
        }
        if (s._rows.Count == 0) throw new InvalidDataException("empty flight script: " + path);
        return s;
    }

    /// <summary>The state at script time t; past the end, the last line holds.</summary>
    public (Dictionary<string, double> V, string Title) At(double t)
    {
        int i = _rows.FindLastIndex(r => r.T <= t);
        if (i < 0) return (_rows[0].V, _rows[0].Title);
        var (t0, a, title) = _rows[i];
        if (i == _rows.Count - 1) return (a, title);
        var (t1, b, _) = _rows[i + 1];
        double k = (t - t0) / (t1 - t0);
        var o = new Dictionary<string, double>(a);
        foreach (var key in Smooth)
            if (a.TryGetValue(key, out var x) && b.TryGetValue(key, out var y))
                o[key] = key == "hdg" ? (x + ((y - x + 540) % 360 - 180) * k + 360) % 360 : x + (y - x) * k;
        return (o, title);
    }
}
