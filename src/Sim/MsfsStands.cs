/*
 * Asks MSFS over SimConnect for the parking spots at one airport and turns each into a
 * ParkingSpot. Read opens a connection, builds a facility definition with the airport's ICAO and
 * five TAXI_PARKING fields, and registers structs that match it. It then sends one request and
 * pumps messages until the data ends, MSFS reports an exception, or 15 seconds pass. Each
 * ParkingData received goes through ToSpot, which MsfsStandMap also reaches through ToSpotPublic.
 */
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;

namespace WelneRix.Sim;

/// <summary>Reads the parking spots at an airport in MSFS.</summary>
public static class MsfsStands
{
    public static List<ParkingSpot> Read(string icao)
    {
        var list = new List<ParkingData>();

        using var ready = new EventWaitHandle(false, EventResetMode.AutoReset);
        SimConnect conn;
        // If the connection can't be opened, the caller gets an empty list instead of an
        // exception.
        try { conn = new SimConnect("SelvoDor ACARS stands", IntPtr.Zero, 0U, ready, 0U); }
        catch (COMException) { return new List<ParkingSpot>(); }

        try
        {
            bool done = false;
            // Fields are added in the order the structs below lay them out; moving one here
            // without moving it there would misread every row.
            conn.AddToFacilityDefinition(FDef.Parking, "OPEN AIRPORT");
            conn.AddToFacilityDefinition(FDef.Parking, "ICAO");
            conn.AddToFacilityDefinition(FDef.Parking, "OPEN TAXI_PARKING");
            foreach (var v in new[] { "TYPE", "NAME", "SUFFIX", "NUMBER", "RADIUS" })
                conn.AddToFacilityDefinition(FDef.Parking, v);
            conn.AddToFacilityDefinition(FDef.Parking, "CLOSE TAXI_PARKING");
            conn.AddToFacilityDefinition(FDef.Parking, "CLOSE AIRPORT");

            // AirportData is registered so the airport row has a layout, although the handler
            // discards that row.
            conn.RegisterFacilityDataDefineStruct<AirportData>(SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT);
            conn.RegisterFacilityDataDefineStruct<ParkingData>(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING);

            conn.OnRecvFacilityData += (s, d) =>
            {
                if (Convert.ToUInt32(d.Type) != (uint)SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING) return;
                // When d.Data is a non-empty array, its first element is the row.
                var data = d.Data is { Length: > 0 } arr ? arr[0] : d.Data;
                if (data is ParkingData p) list.Add(p);
            };
            conn.OnRecvFacilityDataEnd += (s, d) => done = true;
            // An exception ends the wait early, and the spots already received are still
            // converted.
            conn.OnRecvException += (s, d) =>
            {
                Core.Log.Info($"Stands at {icao}: MSFS said {(SIMCONNECT_EXCEPTION)d.dwException}");
                done = true;
            };

            conn.RequestFacilityData(FDef.Parking, FReq.Parking, icao.ToUpperInvariant(), "");

            // WaitOne times out every 100 ms, so the deadline is checked even when no message
            // arrives.
            var until = DateTime.UtcNow.AddSeconds(15);
            while (!done && DateTime.UtcNow < until)
                if (ready.WaitOne(100)) conn.ReceiveMessage();
        }
        finally { try { conn.Dispose(); } catch { } }

        var spots = list.Select(ToSpot).Where(s => s != null).ToList()!;
        Core.Log.Info($"Stands at {icao} in MSFS: {list.Count} parking spots, {spots.Count} usable");
        return spots!;
    }

    /// <summary>The same classification, on its own.</summary>
    public static ParkingSpot? ToSpotPublic(int type, int name, int suffix, uint number, float radius)
        => ToSpot(new ParkingData { Type = type, Name = name, Suffix = suffix, Number = number, Radius = radius });

    /// <summary>A MSFS parking spot as one of ours. NAME and SUFFIX are the letter as a number,
    /// 12 for A.</summary>
    private static ParkingSpot? ToSpot(ParkingData p)
    {
        // A type outside these four groups gives null, and the spot is dropped.
        string? kind = p.Type switch
        {
            8 or 9 or 10 or 15 => "gate",
            5               => "cargo",
            4 or 14         => "ramp",
            1 or 2 or 3     => "ga",
            _               => null,
        };
        // A spot with number 0 and no letter name is dropped, as is one whose name is 0 or 11.
        if (kind == null || (p.Number == 0 && p.Name < 12)) return null;
        if (p.Name == 11 || p.Name == 0) return null;

        // Example: Name 14, Number 12 and Suffix 13 give "C12B"; a suffix below 12 adds nothing.
        string name = p.Name is >= 12 and <= 37 ? ((char)('A' + (p.Name - 12))).ToString() : "";
        string suf  = p.Suffix is >= 12 and <= 37 ? ((char)('A' + (p.Suffix - 12))).ToString() : "";
        string label = $"{name}{p.Number}{suf}";
        return new ParkingSpot { Name = label, Kind = kind, RadiusM = p.Radius };
    }

    private enum FDef : uint { Parking = 7001 }
    private enum FReq : uint { Parking = 7001 }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    private struct AirportData
    { [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)] public string Icao; }

    /// <summary>
    /// Sequential with Pack = 1, five fields in the same order as TYPE through RADIUS in the
    /// definition.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct ParkingData
    {
        public int Type;
        public int Name;     // the letter A..Z is 12..37
        public int Suffix;
        public uint Number;
        public float Radius;
    }
}
