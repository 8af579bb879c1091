using System.Runtime.InteropServices;

namespace WelneRix.Core;

/// <summary>The signed-in pilot, as the server's login and me calls describe them.</summary>
public class PilotInfo
{
    public string? Username { get; set; }
    public string? Name { get; set; }
    public string? CurrentAirport { get; set; }
    public List<string> PilotAirlines { get; set; } = new();
}

/// <summary>A fleet (aircraft type) an airline flies on a route.</summary>
public class FleetRef
{
    public int Id { get; set; }
    public string? TypeCode { get; set; }
    public string? Name { get; set; }
}

/// <summary>What a freighter carries on this flight (the server's cargo_manifest).</summary>
public class CargoManifest
{
    public string? Type { get; set; }
    public string? Description { get; set; }
    public string? Code { get; set; }
    public double? WeightKg { get; set; }
}

/// <summary>The passengers booked on a route and aircraft.</summary>
public class Booking
{
    public int Pax { get; set; }
    public int Seats { get; set; }
    public double Load { get; set; }
    public string? Label { get; set; }
    public List<string> Reasons { get; set; } = new();

    public string Text => $"{Pax} of {Seats} seats booked ({Math.Round(Load * 100):0}%)"
                          + (string.IsNullOrEmpty(Label) ? "" : "  ·  " + Label);

    /// <summary>With a booking, the OFP must carry exactly the booked passengers.</summary>
    public static bool OfpMatches(int? ofpPax, Booking? booking) => booking == null || ofpPax == booking.Pax;
}

/// <summary>An airline that wet-leases the pilot's aircraft, with the routes it offers.</summary>
public class WetLeaseLessee
{
    public string? Code { get; set; }
    public string? Name { get; set; }
    public List<WetLeaseRoute> Routes { get; set; } = new();
    public override string ToString() => string.IsNullOrEmpty(Name) || Name == Code ? Code ?? "" : $"{Code}  {Name}";
}

public class WetLeaseRoute
{
    public int Id { get; set; }
    public string? FlightNumber { get; set; }
    public string? Dep { get; set; }
    public string? DepName { get; set; }
    public double? DepLat { get; set; }
    public double? DepLon { get; set; }
    public string? Arr { get; set; }
    public string? ArrName { get; set; }
    public double? ArrLat { get; set; }
    public double? ArrLon { get; set; }
    public double? DistanceNm { get; set; }
    public double? EstBlockMinutes { get; set; }
    public override string ToString() => $"{FlightNumber}  {Dep} → {Arr}";
}

public static class Geo
{
    /// <summary>Great-circle distance in nautical miles; null when a coordinate is missing.</summary>
    public static double? DistanceNm(double? lat1, double? lon1, double? lat2, double? lon2)
    {
        if (lat1 is not double a1 || lon1 is not double o1 || lat2 is not double a2 || lon2 is not double o2) return null;
        double r = Math.PI / 180, dLat = (a2 - a1) * r, dLon = (o2 - o1) * r;
        double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(a1 * r) * Math.Cos(a2 * r) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 3440.065 * 2 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }
}

public static class Platform
{
    public static bool IsMac => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
}
