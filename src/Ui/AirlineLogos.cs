using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelneRix.Core;

namespace WelneRix.Ui;

/// <summary>
/// The airline logos used for buttons and map markers. Decoding a PNG costs the
/// same every time, so these are cached for good. A code with no logo simply has
/// no image.
/// </summary>
public static class AirlineLogos
{
    /// <summary>
    /// code → file in Ui/Logos. Family codes share their airline's logo.
    /// </summary>
    private static readonly Dictionary<string, string> FileFor = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ACR"] = "ACR", ["AZD"] = "AZD", ["ESA"] = "ESA", ["NVO"] = "NVO", ["SHK"] = "SHK", ["NLX"] = "SHK", ["SHC"] = "SHK",
        ["EFY"] = "EFY", ["EFZ"] = "EFY", ["EFC"] = "EFY", ["EGA"] = "EGA", ["NTH"] = "NTH", ["IDH"] = "IDH", ["SelvoDor"] = "SelvoDor",
        ["DGB"] = "DGB", ["DPF"] = "DGB", ["SOAR"] = "SOAR",
    };

    /// <summary>
    /// The logo file for a code; a code with no file of its own takes its theme's logo code, so an
    /// airline opened from a template shows the template's logo.
    /// </summary>
    private static string? FileOf(string? code)
    {
        if (string.IsNullOrEmpty(code)) return null;
        if (FileFor.TryGetValue(code, out var file)) return file;
        var logo = AirlineThemes.For(code).LogoCode;
        return logo != null && FileFor.TryGetValue(logo, out file) ? file : null;
    }

    // null entries too — a code with no logo is asked for on every button and marker refresh.
    private static readonly Dictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Raw bytes of the logo, for when the destination is another browser (the map).</summary>
    public static byte[]? Bytes(string? airline)
    {
        // Null, empty or unknown codes give null; family codes resolve to their airline's file, so
        // "NLX" reads SHK.png.
        if (FileOf(airline) is not { } file) return null;
        return Resource("Ui/Logos/" + file + ".png");
    }

    /// <summary>Raw contents of one of our pack resources.</summary>
    public static byte[]? Resource(string path)
    {
        try
        {
            // A resource missing from the pack may come back as null or as an exception; both end
            // as null.
            var info = Application.GetResourceStream(new Uri("/WelneRix;component/" + path, UriKind.Relative));
            if (info == null) return null;
            using var ms = new MemoryStream();
            info.Stream.CopyTo(ms);
            return ms.ToArray();
        }
        catch (Exception ex)
        {
            // Any load failure is logged and returns null instead of throwing to the caller.
            Log.Warn("Resource " + path + " couldn't load", ex);
            return null;
        }
    }

    public static ImageSource? Get(string? airline)
    {
        // Unknown codes are not cached; only the dictionary lookup decides they have no logo.
        if (FileOf(airline) is not { } file) return null;

        // The lock covers lookup, decode and store, so two threads asking for the same file decode
        // it only once.
        lock (Cache)
        {
            // The cache is keyed by file, not by code, so "SHK", "SHC" and "NLX" share one decoded
            // image.
            if (Cache.TryGetValue(file, out var hit)) return hit;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri("pack://application:,,,/WelneRix;component/Ui/Logos/" + file + ".png", UriKind.Absolute);
                // Decode once, cache for good — and drop the file handle the decoder would
                // otherwise hold on to (nobody edits these while we're running).
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                // Frozen, the image can be used from any thread and shared by every button and
                // marker.
                bmp.Freeze();
                hit = bmp;
            }
            catch (IOException)
            {
                // Not there — the flight just has no logo.
                hit = null;
            }
            catch (Exception ex)
            {
                Log.Warn("Logo " + file + " couldn't load", ex);
                hit = null;            // every button/tile asks for this on each refresh
            }
            // A failed load is stored as null too, so it is never retried while the app runs.
            Cache[file] = hit;
            return hit;
        }
    }
}
