using System.Runtime.InteropServices;
using System.Text;
using WelneRix.Core;

namespace WelneRix.Sim;

/// <summary>
/// MSFS, Prepar3D and FSX through FSUIPC (Windows only), over FSUIPC's documented IPC: a block of
/// shared memory holding read requests (offset, size) is named by a global atom and handed to
/// FSUIPC's hidden "UIPCMAIN" window with the registered "FsasmLib:IPC" message; FSUIPC fills
/// in the data behind each request.
/// </summary>
public sealed class FsuipcConnector : ISimConnector
{
    public string SimKey => "msfs";
    public string DisplayName { get; private set; } = "MSFS / P3D (FSUIPC)";
    public bool IsConnected => _view != IntPtr.Zero && FindWindowEx(IntPtr.Zero, IntPtr.Zero, "UIPCMAIN", null) != IntPtr.Zero;

    /// <summary>The offsets read each time, with their sizes in bytes.</summary>
    static readonly (int Off, int Size)[] Offs =
    [
        (0x0560, 8), (0x0568, 8), (0x0570, 8),              // 0-2   lat, lon, altitude (m * 2^32)
        (0x0578, 4), (0x057C, 4), (0x0580, 4),              // 3-5   pitch, bank, true heading
        (0x02B4, 4), (0x02BC, 4), (0x02C8, 4),              // 6-8   GS (m/s * 65536), IAS (kt * 128), VS (m/s * 256)
        (0x0366, 2), (0x0264, 2), (0x05DC, 2),              // 9-11  on ground, paused, slew
        (0x0BC8, 2), (0x0D0C, 2),                           // 12-13 parking brake, lights
        (0x0894, 2), (0x092C, 2), (0x09C4, 2), (0x0A5C, 2), // 14-17 engines 1-4 combustion
        (0x126C, 4), (0x11BA, 2), (0x0C1A, 2),              // 18-20 fuel (lb), G (* 625), sim rate (* 256)
        (0x0BEC, 4), (0x0BE0, 4),                           // 21-22 gear, flaps (0..16383)
        (0x034E, 2), (0x0354, 2),                           // 23-24 COM1 (BCD, no leading 1), squawk (BCD)
        (0x3324, 4), (0x34B0, 8), (0x0020, 4),              // 25-27 altimeter (ft or m), pressure alt (m, double), ground (m * 256)
        (0x3367, 1), (0x030C, 4), (0x3308, 1),              // 28-30 doors, VS at touchdown (m/s * 256), sim version
        (0x3D00, 256),                                      // 31    aircraft title
    ];
    const int Size = 4096;
    static int _count;

    IntPtr _hwnd, _map, _view;
    string _name = "";
    ushort _atom;
    uint _msg;
    bool _wasOnGround = true;
    float _tdLast;

    public bool TryConnect()
    {
        if (!OperatingSystem.IsWindows()) return false;
        _hwnd = FindWindowEx(IntPtr.Zero, IntPtr.Zero, "UIPCMAIN", null);
        if (_hwnd == IntPtr.Zero) return false;
        _msg = RegisterWindowMessage("FsasmLib:IPC");
        _name = $"FsasmLib:IPC:{Environment.ProcessId:X}:{Interlocked.Increment(ref _count):X}";
        _map = CreateFileMapping(new IntPtr(-1), IntPtr.Zero, 4 /* PAGE_READWRITE */, 0, Size, _name);
        if (_map == IntPtr.Zero) return false;
        _view = MapViewOfFile(_map, 0xF001F /* FILE_MAP_ALL_ACCESS */, 0, 0, UIntPtr.Zero);
        _atom = GlobalAddAtom(_name);
        if (_view == IntPtr.Zero || _atom == 0) { Disconnect(); return false; }
        try
        {
            var d = Fetch();
            DisplayName = d[30][0] switch { 13 => "MSFS", 10 or 12 => "Prepar3D", 8 or 11 => "FSX", _ => "MSFS / P3D" } + " (FSUIPC)";
            return true;
        }
        catch (Exception ex) { Log.Info("FSUIPC isn't answering: " + ex.Message); Disconnect(); return false; }
    }

    /// <summary>One IPC round trip: the read requests, an end marker, then FSUIPC's answers.</summary>
    byte[][] Fetch()
    {
        var buf = new byte[Size];
        int p = 0;
        var at = new int[Offs.Length];
        for (int i = 0; i < Offs.Length; i++)
        {
            // FS6IPC_READSTATEDATA: id 1, offset, size, and a 4-byte destination left empty.
            BitConverter.GetBytes(1).CopyTo(buf, p);
            BitConverter.GetBytes(Offs[i].Off).CopyTo(buf, p + 4);
            BitConverter.GetBytes(Offs[i].Size).CopyTo(buf, p + 8);
            at[i] = p + 16;
            p += 16 + Offs[i].Size;
        }
        Marshal.Copy(buf, 0, _view, p + 4);                  // the zero id after the last ends the list
        if (SendMessageTimeout(_hwnd, _msg, new IntPtr(_atom), IntPtr.Zero, 2 /* SMTO_ABORTIFHUNG */, 2000, out var res) == IntPtr.Zero
            || res != new IntPtr(1))
            throw new InvalidOperationException("FSUIPC IPC request failed");
        Marshal.Copy(_view, buf, 0, p);
        return Offs.Select((o, i) => buf[at[i]..(at[i] + o.Size)]).ToArray();
    }

    public SimData Read()
    {
        var r = Fetch();
        long L(int i) => BitConverter.ToInt64(r[i]);
        int I(int i) => BitConverter.ToInt32(r[i]);
        short S(int i) => BitConverter.ToInt16(r[i]);
        int Bcd(int i) { int v = (ushort)S(i), n = 0; for (int m = 1; v > 0; v >>= 4, m *= 10) n += (v & 15) * m; return n; }
        const double Ft = 3.28084, Turn = 360.0 / 65536 / 65536;
        double alt = L(2) / 65536.0 / 65536.0 * Ft;
        var lt = (ushort)S(13);                               // FSUIPC: 0 nav, 1 beacon, 2 landing, 3 taxi, 4 strobe
        var d = new SimData
        {
            T = DateTime.UtcNow,
            Lat = L(0) * 90.0 / (10001750.0 * 65536.0 * 65536.0),
            Lon = L(1) * 360.0 / (65536.0 * 65536.0 * 65536.0 * 65536.0),
            AltFt = alt,
            AglFt = Math.Max(0, alt - I(27) / 256.0 * Ft),
            Pitch = -I(3) * Turn, Bank = -I(4) * Turn,          // FS signs: nose up and right bank are negative
            Hdg = (uint)I(5) * Turn,
            GsKt = I(6) / 65536.0 * 1.943844, IasKt = I(7) / 128.0, VsFpm = I(8) / 256.0 * Ft * 60,
            OnGround = S(9) != 0, Paused = S(10) != 0, Slew = S(11) != 0,
            ParkingBrake = S(12) != 0, Beacon = (lt & 2) != 0,
            Lights = (lt & 1) | (lt & 2) | ((lt & 16) != 0 ? 4 : 0) | ((lt & 4) != 0 ? 8 : 0) | ((lt & 8) != 0 ? 16 : 0),
            EnginesRunning = new[] { 14, 15, 16, 17 }.Count(i => S(i) != 0),
            FuelKg = I(18) * 0.45359237, GForce = S(19) / 625.0, SimRate = Math.Max(1, S(20) / 256.0),
            Gear = I(21) / 16383.0, Flaps = I(22) / 16383.0,
            Com1Mhz = 100 + Bcd(23) / 100.0, Squawk = Bcd(24),
            PressureAltFt = BitConverter.ToDouble(r[26]) * Ft,
            DoorOpen = r[28][0] != 0,
            AircraftTitle = Encoding.ASCII.GetString(r[31]).Split('\0')[0],
        };
        d.IndicatedAltFt = AltimeterFeet(I(25), d.PressureAltFt != 0 ? d.PressureAltFt : alt, out _);
        // The vertical speed FSUIPC held at the moment the wheels touched, once per landing.
        float td = (float)(I(29) / 256.0 * Ft);
        if (d.OnGround && !_wasOnGround)
        {
            d.TouchdownVsFpm = TouchdownFromNormal(td, _tdLast);
            d.TouchdownRefined = d.TouchdownVsFpm != null;
            _tdLast = td;
        }
        _wasOnGround = d.OnGround;
        return d;
    }

    /// <summary>Touchdown rate in ft/min from the sim's touchdown velocity (ft/s): null while it
    /// still reads what it read before, or reads nothing.</summary>
    public static int? TouchdownFromNormal(float now, float before)
        => now == 0 || now == before ? null : -(int)Math.Round(Math.Abs(now) * 60);

    /// <summary>The altimeter reading in feet. A sim set to metric units gives metres: then the
    /// reading times 3.28084 is the one near the reference altitude.</summary>
    public static double AltimeterFeet(double reading, double refFt, out bool converted)
    {
        converted = Math.Abs(reading * 3.28084 - refFt) < Math.Abs(reading - refFt);
        return converted ? reading * 3.28084 : reading;
    }

    public void Disconnect()
    {
        if (!OperatingSystem.IsWindows()) return;
        if (_atom != 0) { GlobalDeleteAtom(_atom); _atom = 0; }
        if (_view != IntPtr.Zero) { UnmapViewOfFile(_view); _view = IntPtr.Zero; }
        if (_map != IntPtr.Zero) { CloseHandle(_map); _map = IntPtr.Zero; }
    }

    [DllImport("user32", CharSet = CharSet.Unicode)] static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string? title);
    [DllImport("user32", CharSet = CharSet.Unicode)] static extern uint RegisterWindowMessage(string name);
    [DllImport("user32")] static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, IntPtr w, IntPtr l, uint flags, uint ms, out IntPtr result);
    [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern IntPtr CreateFileMapping(IntPtr file, IntPtr attr, uint protect, uint sizeHigh, uint sizeLow, string name);
    [DllImport("kernel32")] static extern IntPtr MapViewOfFile(IntPtr map, uint access, uint offHigh, uint offLow, UIntPtr bytes);
    [DllImport("kernel32")] static extern bool UnmapViewOfFile(IntPtr view);
    [DllImport("kernel32")] static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern ushort GlobalAddAtom(string name);
    [DllImport("kernel32")] static extern ushort GlobalDeleteAtom(ushort atom);
}
