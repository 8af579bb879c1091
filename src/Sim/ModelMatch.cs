namespace WelneRix.Sim;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Sim-agnostic name matching for "use this ICAO type code" style picks.
///
/// The sims give us aircraft by their display names, so the ICAO type is
/// expanded into the name words actually used in those titles, and matched on those.
/// </summary>
public static class ModelMatch
{
    // ICAO type code -> name keywords (every family name that goes with it).
    // Deliberately broad: the most specific words come first, related families after.
    private static readonly Dictionary<string, string[]> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A318"] = new[] { "A318", "A319", "A320" },
        ["A319"] = new[] { "A319", "A320" },
        ["A320"] = new[] { "A320ceo", "A320 ceo", "A320-200", "A320" },
        ["A20N"] = new[] { "A320neo", "A320 neo", "A20N", "A320" },
        ["A321"] = new[] { "A321ceo", "A321-200", "A321", "A320" },
        ["A21N"] = new[] { "A321neo", "A321 neo", "A21N", "A321", "A320" },
        ["A332"] = new[] { "A330-200", "A332", "A330", "A350", "787" },
        ["A333"] = new[] { "A330-300", "A333", "A330", "A350", "787" },
        ["A339"] = new[] { "A330-900", "A339", "A330neo", "A330", "A350", "787" },
        ["A35K"] = new[] { "A350-1000", "A35K", "A350", "777" },
        ["A359"] = new[] { "A350-900", "A359", "A350", "787", "777" },
        ["A388"] = new[] { "A380", "A388", "747", "777" },
        ["A306"] = new[] { "A300", "A310", "A330" },
        ["A310"] = new[] { "A310", "A300", "A330" },
        // CS100 / CS300
        ["BCS1"] = new[] { "A220-100", "BCS1", "CS100", "A220", "E190", "A319" },
        ["BCS3"] = new[] { "A220-300", "BCS3", "CS300", "A220", "E195", "A320" },
        ["B736"] = new[] { "737-600", "737-700", "737" },
        ["B737"] = new[] { "737-700", "737" },
        ["B738"] = new[] { "737-800", "B738", "737" },
        ["B739"] = new[] { "737-900", "737-800", "737" },
        ["B3XM"] = new[] { "737 MAX 10", "737-10", "737 MAX", "737" },
        ["B37M"] = new[] { "737 MAX 7", "737 MAX", "737" },
        ["B38M"] = new[] { "737 MAX 8", "737-8", "737 MAX", "737" },
        ["B39M"] = new[] { "737 MAX 9", "737-9", "737 MAX", "737" },
        ["B744"] = new[] { "747-400", "B744", "747" },
        ["B748"] = new[] { "747-8", "B748", "747" },
        ["B752"] = new[] { "757-200", "757", "737" },
        ["B753"] = new[] { "757-300", "757", "737" },
        ["B763"] = new[] { "767-300", "767", "787" },
        ["B764"] = new[] { "767-400", "767", "787" },
        ["B772"] = new[] { "777-200", "B772", "777" },
        ["B77L"] = new[] { "777-200LR", "777F", "777" },
        ["B77W"] = new[] { "777-300ER", "777-300", "B77W", "777" },
        ["B778"] = new[] { "777-8", "777X", "777" },
        ["B779"] = new[] { "777-9", "777X", "777" },
        ["B788"] = new[] { "787-8", "B788", "787" },
        ["B789"] = new[] { "787-9", "B789", "787" },
        ["B78X"] = new[] { "787-10", "B78X", "787" },
        ["E170"] = new[] { "E170", "E175", "E-Jet", "E190" },
        ["E75L"] = new[] { "E175", "E170", "E-Jet", "E190" },
        ["E190"] = new[] { "E190", "E-Jet", "E195", "E175" },
        ["E195"] = new[] { "E195", "E-Jet", "E190" },
        ["E290"] = new[] { "E190-E2", "E190", "E-Jet" },
        ["E295"] = new[] { "E195-E2", "E195", "E-Jet" },
        ["CRJ7"] = new[] { "CRJ700", "CRJ-700", "CRJ" },
        ["CRJ9"] = new[] { "CRJ900", "CRJ-900", "CRJ" },
        ["CRJX"] = new[] { "CRJ1000", "CRJ" },
        ["AT72"] = new[] { "ATR 72", "ATR72", "ATR" },
        ["AT76"] = new[] { "ATR 72-600", "ATR 72", "ATR72", "ATR" },
        ["DH8D"] = new[] { "Q400", "Dash 8", "DHC-8", "ATR" },
        // family aliases the generic fallbacks lean on
        ["C919"] = new[] { "C919", "A320" },
        ["ARJ1"] = new[] { "ARJ21", "CRJ", "E190" },
    };

    /// <summary>All candidate name keywords for an ICAO type, most specific first,
    /// always ending in some generic fallbacks so SOMETHING gets picked.</summary>
    public static IEnumerable<string> Keywords(string type)
    {
        // Null becomes empty. Trimming lets " b738 " find its entry. An unknown type is tried as
        // its own keyword before the fallbacks.
        type = (type ?? "").Trim().ToUpperInvariant();
        if (Types.TryGetValue(type, out var kws))
            foreach (var k in kws) yield return k;
        else if (type.Length > 0) yield return type;
        // The fallbacks are yielded even after a known type's list, so a keyword can repeat (A318
        // gives "A320" twice). A null or blank type yields only these two.
        yield return "A320";   // generic last resort
        yield return "737";
    }

    /// <summary>
    /// Does this display name ("Airbus A320-200 (NO-LIVERY)") mean this type?
    /// Compares with spaces/dashes/underscores squashed so "A320-200" matches "A320 200" too.
    /// </summary>
    public static bool TitleMatches(string title, string key)
    {
        // An empty key is refused here because Contains with an empty string is true for every
        // title.
        if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(key)) return false;
        return Squash(title).Contains(Squash(key), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only spaces, dashes and underscores are dropped, and case is left alone: "737 MAX 8" becomes
    /// "737MAX8", "A320-200" becomes "A320200".
    /// </summary>
    static string Squash(string s)
        => new string(s.Where(c => c != ' ' && c != '-' && c != '_').ToArray());
}
