using System.Runtime.InteropServices;

namespace WelneRix.Core;

/// <summary>
/// Push-to-talk bindings: one or two inputs joined by '+'. "K:11" is a key or mouse button by its
/// Windows virtual-key code (hex), "J:1:4" joystick 1 button 4 (both zero-based), "X:call" / "X:atc"
/// the X-Plane commands the companion plugin reports.
/// </summary>
public static class PttInput
{
    private static readonly HashSet<string> XPlaneHeld = new();

    public static List<string> Parse(string? binding) =>
        (binding ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(2).ToList();

    public static string Describe(string? binding)
    {
        var parts = Parse(binding);
        return parts.Count == 0 ? "Not set" : string.Join(" + ", parts.Select(Name));
    }

    private static string Name(string input)
    {
        var p = input.Split(':');
        if (p[0] == "J" && p.Length == 3 && int.TryParse(p[1], out var j) && int.TryParse(p[2], out var b))
            return $"Joystick {j + 1} button {b + 1}";
        if (p[0] == "X" && p.Length == 2) return $"X-Plane {p[1]} command";
        if (p[0] != "K" || p.Length != 2 || !int.TryParse(p[1], System.Globalization.NumberStyles.HexNumber, null, out var vk)) return input;
        return vk switch
        {
            0x01 => "Left mouse button", 0x02 => "Right mouse button", 0x04 => "Middle mouse button",
            0x05 => "Mouse button 4", 0x06 => "Mouse button 5",
            0x08 => "Backspace", 0x09 => "Tab", 0x0D => "Enter", 0x10 => "Shift", 0x11 => "Ctrl", 0x12 => "Alt",
            0x13 => "Pause", 0x14 => "Caps Lock", 0x1B => "Esc", 0x20 => "Space",
            0xA0 => "Left Shift", 0xA1 => "Right Shift", 0xA2 => "Left Ctrl", 0xA3 => "Right Ctrl",
            0xA4 => "Left Alt", 0xA5 => "Right Alt",
            >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)vk).ToString(),
            >= 0x60 and <= 0x69 => $"Numpad {vk - 0x60}",
            >= 0x70 and <= 0x87 => $"F{vk - 0x6F}",
            _ => $"Key {vk:X2}",
        };
    }

    /// <summary>True when every input of either binding is held.</summary>
    public static bool AnyHeld(params string?[] bindings)
    {
        var held = new HashSet<string>(AllDown());
        return bindings.Select(Parse).Any(parts => parts.Count > 0 && parts.All(held.Contains));
    }

    public static bool UsesXPlane(params string?[] bindings) => bindings.SelectMany(Parse).Any(p => p.StartsWith("X:"));

    public static void SetXPlaneHeld(string command, bool held)
    {
        lock (XPlaneHeld) { if (held) XPlaneHeld.Add("X:" + command); else XPlaneHeld.Remove("X:" + command); }
    }

    /// <summary>Every key, mouse button, joystick button and X-Plane command held right now.</summary>
    public static string[] AllDown()
    {
        var down = new List<string>();
        lock (XPlaneHeld) down.AddRange(XPlaneHeld);
        try
        {
            // Mouse clicks (1, 2) are how the pilot clicks Set; the left/right copies of the
            // modifiers (A0-A5) repeat Shift/Ctrl/Alt.
            for (int vk = 3; vk < 0xFF; vk++)
                if (vk is not (>= 0xA0 and <= 0xA5) && (GetAsyncKeyState(vk) & 0x8000) != 0) down.Add($"K:{vk:X2}");
            for (int j = 0; j < 16; j++)
            {
                var info = new JoyInfoEx { Size = Marshal.SizeOf<JoyInfoEx>(), Flags = 0x80 /* JOY_RETURNBUTTONS */ };
                if (joyGetPosEx(j, ref info) != 0) continue;
                for (int b = 0; b < 32; b++) if ((info.Buttons & (1u << b)) != 0) down.Add($"J:{j}:{b}");
            }
        }
        catch (Exception) { }   // no user32/winmm (not Windows): only the X-Plane commands
        return down.ToArray();
    }

    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
    [DllImport("winmm.dll")] private static extern int joyGetPosEx(int id, ref JoyInfoEx info);

    [StructLayout(LayoutKind.Sequential)]
    private struct JoyInfoEx
    {
        public int Size, Flags, X, Y, Z, R, U, V;
        public uint Buttons;
        public int ButtonNumber, Pov, Reserved1, Reserved2;
    }
}

/// <summary>
/// Records a new binding while the pilot holds keys or buttons: what was already held at the
/// start is ignored until let go, the first two inputs pressed make the binding (keys first),
/// and it is complete when everything is let go.
/// </summary>
public sealed class PttCapture
{
    private readonly HashSet<string> _ignore;
    private readonly List<string> _got = new();

    public PttCapture(string[]? heldAtStart) => _ignore = new HashSet<string>(heldAtStart ?? []);

    public string Preview => _got.Count == 0 ? "" : PttInput.Describe(Binding);
    private string Binding => string.Join("+", _got.OrderBy(p => p.StartsWith("K:") ? 0 : 1));

    /// <summary>Feeds what is held now; returns the binding once all is let go, else null.</summary>
    public string? Feed(string[] held)
    {
        _ignore.IntersectWith(held);
        var live = held.Where(h => !_ignore.Contains(h)).ToList();
        foreach (var h in live) if (_got.Count < 2 && !_got.Contains(h)) _got.Add(h);
        return live.Count == 0 && _got.Count > 0 ? Binding : null;
    }
}
