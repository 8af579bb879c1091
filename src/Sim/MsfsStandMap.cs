using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;

namespace WelneRix.Sim;

/// <summary>Where a parking spot is, in MSFS's own scenery. One facility request: AIRPORT for
/// the field's reference latitude and longitude, and TAXI_PARKING inside it for each spot's
/// offset from that reference in metres (BIAS_X is the east-west offset, BIAS_Z the
/// north-south one).</summary>
public static class MsfsStandMap
{
    private enum FDef : uint { Map = 7101 }
    private enum FReq : uint { Map = 7101 }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct AirportPos { public double Lat; public double Lon; }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct ParkingPos
    {
        public int Type;
        public int Name;       // the letter A..Z is 12..37
        public int Suffix;
        public uint Number;
        public float Radius;
        public float Heading;
        public float BiasX;    // metres east of the airport reference point
        public float BiasZ;    // metres north of it
    }

    public static List<ParkingSpot> Read(string icao)
    {
        var list = new List<ParkingPos>();
        AirportPos? apt = null;

        using var ready = new EventWaitHandle(false, EventResetMode.AutoReset);
        SimConnect conn;
        try { conn = new SimConnect("SelvoDor ACARS stand map", IntPtr.Zero, 0U, ready, 0U); }
        catch (COMException) { return new(); }

        try
        {
            bool done = false;
            conn.AddToFacilityDefinition(FDef.Map, "OPEN AIRPORT");
            // LATITUDE then LONGITUDE, in the order of AirportPos's fields.
            conn.AddToFacilityDefinition(FDef.Map, "LATITUDE");
            conn.AddToFacilityDefinition(FDef.Map, "LONGITUDE");
            conn.AddToFacilityDefinition(FDef.Map, "OPEN TAXI_PARKING");
            // Must match ParkingPos's field order, because the struct is filled sequentially.
            foreach (var v in new[] { "TYPE", "NAME", "SUFFIX", "NUMBER", "RADIUS", "HEADING", "BIAS_X", "BIAS_Z" })
                conn.AddToFacilityDefinition(FDef.Map, v);
            conn.AddToFacilityDefinition(FDef.Map, "CLOSE TAXI_PARKING");
            conn.AddToFacilityDefinition(FDef.Map, "CLOSE AIRPORT");

            conn.RegisterFacilityDataDefineStruct<AirportPos>(SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT);
            conn.RegisterFacilityDataDefineStruct<ParkingPos>(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING);

            conn.OnRecvFacilityData += (s, d) =>
            {
                // Data can arrive as an array, and then only its first element is used.
                var data = d.Data is { Length: > 0 } arr ? arr[0] : d.Data;
                uint t = Convert.ToUInt32(d.Type);
                if (t == (uint)SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT && data is AirportPos a) apt = a;
                else if (t == (uint)SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING && data is ParkingPos p) list.Add(p);
            };
            conn.OnRecvFacilityDataEnd += (s, d) => done = true;
            conn.OnRecvException += (s, d) => { Core.Log.Info($"Stand positions at {icao}: MSFS said {(SIMCONNECT_EXCEPTION)d.dwException}"); done = true; };

            conn.RequestFacilityData(FDef.Map, FReq.Map, icao.ToUpperInvariant(), "");
            var until = DateTime.UtcNow.AddSeconds(15);
            // Waits at most 15 seconds. The handlers run inside ReceiveMessage on this thread, so
            // apt, list and done need no lock.
            while (!done && DateTime.UtcNow < until)
                if (ready.WaitOne(100)) conn.ReceiveMessage();
        }
        finally { try { conn.Dispose(); } catch { } }

        // A reference point at exactly 0,0 is treated as never received.
        if (apt == null || (apt.Value.Lat == 0 && apt.Value.Lon == 0)) return new();
        // Every spot at zero offset means the definitions didn't bind -- a wrong pin is worse
        // than none at all.
        if (list.All(p => Math.Abs(p.BiasX) < 0.01 && Math.Abs(p.BiasZ) < 0.01)) return new();

        // One degree of longitude shrinks with cos(lat). At 60°, 100 m east is 100 / 55660 ≈
        // 0.0018°. The 0.01 floor keeps the divisor above zero near the poles.
        double mPerLon = 111320.0 * Math.Max(0.01, Math.Cos(apt.Value.Lat * Math.PI / 180.0));
        var spots = new List<ParkingSpot>();
        foreach (var p in list)
        {
            if (Math.Abs(p.BiasX) > 8000 || Math.Abs(p.BiasZ) > 8000) continue;   // a broken definition
            var s = MsfsStands.ToSpotPublic(p.Type, p.Name, p.Suffix, p.Number, p.Radius);
            if (s == null) continue;
            // One degree of latitude is taken as 111320 m, so 111.32 m north adds 0.001°.
            s.Lat = apt.Value.Lat + p.BiasZ / 111320.0;
            s.Lon = apt.Value.Lon + p.BiasX / mPerLon;
            // % keeps the sign of the heading, so the +360 and second % are needed to turn -90
            // into 270.
            s.Hdg = ((p.Heading % 360) + 360) % 360;
            spots.Add(s);
        }
        Core.Log.Info($"Stand positions at {icao} in MSFS: {spots.Count} of {list.Count} parking spots");
        return spots;
    }
}
