using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using WelneRix.Core;

namespace WelneRix.Ui;

/// <summary>
/// One airline's colours, for the whole window and its background map: a hue for
/// the body, the deeper navy strip, two striped list rows, and the mesh detail.
/// </summary>
public sealed class AirlineGroup
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public string LogoCode { get; init; }
    public string Radio { get; init; }
    /// <summary>
    /// With no Radio set, the radio name is the upper-cased Name, so "Azure Dragon" reads "AZURE
    /// DRAGON".
    /// </summary>
    public string RadioName => Radio ?? Name.ToUpperInvariant();
    public string[] Codes { get; init; } = Array.Empty<string>();
    /// <summary>
    /// A group with no codes stands for every airline, which is how the SelvoDor group works.
    /// </summary>
    public bool IsAll => Codes.Length == 0;
    public string CodesText => string.Join(" · ", Codes);
    public string Body { get; init; }
    public string Bar { get; init; }
    public string RowA { get; init; }
    public string RowB { get; init; }
    public string Line { get; init; }
    public string Hover { get; init; }
    public string Accent { get; init; }
    /// <summary>
    /// A null code is matched as an empty string, which no group lists, so it matches nothing.
    /// </summary>
    public bool Has(string code) => Codes.Contains(code ?? "", StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The webapp query for this filter — null means "every airline".
    /// </summary>
    public string Query => IsAll ? null : string.Join(",", Codes);
}

public static class AirlineThemes
{
    public static readonly AirlineGroup SelvoDor = new()
    {
        Key = "ALL", Name = "All airlines",
        // The resting look: the default navy.
        Body = "#031121", Bar = "#00234f", RowA = "#002a5e", RowB = "#003561",
        Line = "#12345e", Hover = "#6b6b6b", Accent = "#ffee00",
    };

    /// One hue per airline.
    public static readonly AirlineGroup[] Groups =
    {
        new()
        {
            // Key is the group's own identifier and need not be one of its codes; LogoCode must be
            // a key in AirlineLogos to show a logo.
            Key = "AZD", Name = "Azure Dragon", Codes = new[] { "AZD" }, LogoCode = "AZD",
            Body = "#04101f", Bar = "#072a57", RowA = "#0b3263", RowB = "#0f3c74",
            Line = "#1b4b86", Hover = "#2a5a94", Accent = "#5cb4ff",
        },
        new()
        {
            Key = "ESA", Name = "Estradiair", Codes = new[] { "ESA" }, LogoCode = "ESA",
            Body = "#150608", Bar = "#3d0d13", RowA = "#4a1219", RowB = "#57171f",
            Line = "#6e2129", Hover = "#7a2a33", Accent = "#ff5a5f",
        },
        new()
        {
            Key = "EUROFLY", Name = "EuroFly", Codes = new[] { "EFY", "EFC", "EFZ" }, LogoCode = "EFY",
            Body = "#050c20", Bar = "#142254", RowA = "#192a61", RowB = "#1e326e",
            Line = "#2b4082", Hover = "#34508f", Accent = "#1fb5ef",
        },
        new()
        {
            Key = "KOCHO", Name = "Kocho Global", Codes = new[] { "SHK", "SHC", "NLX" }, LogoCode = "SHK",
            Body = "#0f0818", Bar = "#2f1747", RowA = "#391d55", RowB = "#432363",
            Line = "#553277", Hover = "#5d3b80", Accent = "#c39cf2",
        },
        new()
        {
            Key = "ACR", Name = "AerCara", Codes = new[] { "ACR" }, LogoCode = "ACR",
            Body = "#050f08", Bar = "#12301a", RowA = "#173a20", RowB = "#1c4427",
            Line = "#285533", Hover = "#2f5e3a", Accent = "#5ccf74",
        },
        new()
        {
            Key = "EGA", Name = "Eagle Atlantic", Codes = new[] { "EGA" }, LogoCode = "EGA",
            Body = "#040b16", Bar = "#0a2e52", RowA = "#0e3560", RowB = "#123d6b",
            Line = "#1e4a7c", Hover = "#285889", Accent = "#d9ae4f",
        },
        new()
        {
            Key = "NTH", Name = "Northern Airways", Codes = new[] { "NTH" }, LogoCode = "NTH", Radio = "AIR NORTHERN",
            Body = "#110809", Bar = "#5b1416", RowA = "#2c1112", RowB = "#3a1517",
            Line = "#5a2124", Hover = "#6b2629", Accent = "#e8eef3",
        },
        new()
        {
            Key = "NOVA", Name = "NOVA", Codes = new[] { "NVO" }, LogoCode = "NVO",
            Body = "#020d19", Bar = "#002446", RowA = "#032d55", RowB = "#073762",
            Line = "#154471", Hover = "#1f4f80", Accent = "#f7a043",
        },
        new()
        {
            Key = "IDH", Name = "Insert Destination Here", Codes = new[] { "IDH" }, LogoCode = "IDH", Radio = "PLACEHOLDER",
            Body = "#120803", Bar = "#4f1c00", RowA = "#2a1206", RowB = "#361809",
            Line = "#55260f", Hover = "#663017", Accent = "#e8a96e",
        },
        new()
        {
            // One tile for Dragon Pacific and its cargo arm.
            Key = "DRAGONPACIFIC", Name = "Dragon Pacific", Codes = new[] { "DGB", "DPF" }, LogoCode = "DGB",
            Body = "#03100e", Bar = "#0b3a33", RowA = "#0f443c", RowB = "#134e45",
            Line = "#1f5f55", Hover = "#2a6c61", Accent = "#e0b84a",
        },
    };

    /// <summary>
    /// Looks for airlines the server names at run time: the server's upcoming list gives each its
    /// name, codes and radio callsign, and <see cref="Open"/> makes it a theme.
    /// </summary>
    public static readonly Dictionary<string, AirlineGroup> Templates = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SOAR"] = new()
        {
            Key = "SOAR", Name = "Soar", LogoCode = "SOAR",
            Body = "#0a0a14", Bar = "#1d1f45", RowA = "#242652", RowB = "#2b2e5f",
            Line = "#3a3d74", Hover = "#464a82", Accent = "#ff8a3d",
        },
    };

    /// <summary>The themes opened from templates; lock it to read or change it.</summary>
    public static readonly List<AirlineGroup> Extra = new();

    /// <summary>
    /// A template's look under the server's name, codes and radio callsign, registered (in place
    /// of an earlier one with the same key) so <see cref="For"/> finds it by its codes.
    /// </summary>
    public static AirlineGroup Open(AirlineGroup t, string name, string[] codes, string? radio)
    {
        var g = new AirlineGroup
        {
            Key = t.Key, Name = name, Codes = codes, Radio = radio, LogoCode = t.LogoCode,
            Body = t.Body, Bar = t.Bar, RowA = t.RowA, RowB = t.RowB, Line = t.Line, Hover = t.Hover, Accent = t.Accent,
        };
        lock (Extra) { Extra.RemoveAll(x => x.Key == t.Key); Extra.Add(g); }
        return g;
    }

    /// <summary>
    /// Starts as the all-airlines look until Apply is called.
    /// </summary>
    public static AirlineGroup Current { get; private set; } = SelvoDor;

    /// The group a code belongs to, or the all-airlines one.
    public static AirlineGroup For(string code)
    {
        lock (Extra) return Groups.FirstOrDefault(g => g.Has(code)) ?? Extra.FirstOrDefault(g => g.Has(code)) ?? SelvoDor;
    }

    /// <summary>
    /// Recolour the window. Per-widget brushes wouldn't do: a new <see cref="SolidColorBrush"/>
    /// doesn't repaint anything already on screen, so instead the same keys the stock theme
    /// fills from are overwritten in place — every binding repaints on its own.
    /// </summary>
    public static void Apply(AirlineGroup g)
    {
        // A null group falls back to the all-airlines palette.
        g ??= SelvoDor;
        var res = Application.Current?.Resources;
        void Set(string key, string hex)
        {
            // Throws if a hex string is not a colour, before any key is written for that entry.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            // Replacing the brush under the same key makes every DynamicResource reference
            // repaint; frozen brushes can be shared across threads.
            res[key] = b;
        }
        // With no running Application nothing is recoloured, Current stays as it was and Changed
        // is not raised.
        if (res == null) return;
        Set("Body", g.Body);      Set("Bar", g.Bar);       Set("RowA", g.RowA);
        Set("RowB", g.RowB);      Set("Line", g.Line);     Set("Hover", g.Hover);
        // The accent goes into the "Gold" key the theme already uses, not into a key named Accent.
        Set("Gold", g.Accent);
        Current = g;
        // Raised only after every key is written and Current is updated, so handlers see the new
        // palette.
        Changed?.Invoke();
    }

    public static event Action Changed;

    /// <summary>The script that hands the group's colours to the map page's <c>setTheme</c>, if it has one.</summary>
    public static string MapJs(AirlineGroup g) =>
        $"window.setTheme && setTheme({{body:'{g.Body}',bar:'{g.Bar}',row:'{g.RowB}',hover:'{g.Hover}',accent:'{g.Accent}'}})";

    public static Color ColorOf(string hex) => (Color)ColorConverter.ConvertFromString(hex);
}
