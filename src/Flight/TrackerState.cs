/*
 * Holds the tracking state that is serialised so an in-progress flight can be resumed, plus the
 * timeline events and recorded positions it carries. PositionPoint.ForServer turns a position into
 * the field names and rounded values sent to the server.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace WelneRix.Flight;

/// <summary>Serialisable tracking state, so an in-progress flight can be resumed after an ACARS restart.</summary>
public class TrackerState
{
    public Phase Phase { get; set; }
    public DateTime? BlockOff { get; set; }
    public DateTime? Takeoff { get; set; }
    public DateTime? Landing { get; set; }
    public DateTime? BlockOn { get; set; }
    public double? LandingRateFpm { get; set; }
    public double? LandingG { get; set; }
    public int Bounces { get; set; }
    public double? FuelAtBlockOffKg { get; set; }
    public double? FuelAtBlockOnKg { get; set; }
    public double? MinFuelAirborneKg { get; set; }
    public double DistanceNm { get; set; }
    public double MaxAltFt { get; set; }
    public double PausedSeconds { get; set; }
    public double AccelSeconds { get; set; }
    /// <summary>
    /// Starts at 1 rather than 0.
    /// </summary>
    public double MaxSimRate { get; set; } = 1;
    public string? AircraftTitle { get; set; }
    public string? ArrivalIcao { get; set; }
    public List<string> Flags { get; set; } = new();
    public List<FlightEvent> Events { get; set; } = new();
    /// <summary>
    /// Starts at 1; because it is serialised with the state, the counter continues from its saved
    /// value after a resume.
    /// </summary>
    public int NextSeq { get; set; } = 1;
    public bool BeaconSeen { get; set; }
    /// <summary>
    /// JsonIgnore keeps this out of the saved state, so after a restore it is false until something
    /// sets it again.
    /// </summary>
    [JsonIgnore] public bool AtGate { get; set; }
}

/// <summary>One entry on the flight's timeline.</summary>
public class FlightEvent
{
    public DateTime T { get; set; }
    public string Text { get; set; }
}

/// <summary>One recorded position, queued for the server.</summary>
public class PositionPoint
{
    public int Seq { get; set; }
    public DateTime T { get; set; }
    public double Lat { get; set; }
    public double Lon { get; set; }
    public double AltFt { get; set; }
    public double AglFt { get; set; }
    public double GsKt { get; set; }
    public double IasKt { get; set; }
    public double VsFpm { get; set; }
    public double Hdg { get; set; }
    public string Phase { get; set; }
    public double FuelKg { get; set; }

    /// <summary>
    /// The "Z" in the format is a literal, and T is not converted here, so T must already hold UTC
    /// for the string to be correct. Math.Round without a mode rounds halves to even: 1200.5 fpm
    /// becomes 1200, and 35000.6 ft becomes 35001.
    /// </summary>
    public Dictionary<string, object> ForServer() =>
        new()
        {
            ["seq"] = Seq,
            ["t"] = T.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            ["lat"] = Math.Round(Lat, 6),
            ["lon"] = Math.Round(Lon, 6),
            ["alt_ft"] = Math.Round(AltFt),
            ["agl_ft"] = Math.Round(AglFt),
            ["gs_kt"] = Math.Round(GsKt),
            ["ias_kt"] = Math.Round(IasKt),
            ["vs_fpm"] = Math.Round(VsFpm),
            ["hdg"] = Math.Round(Hdg),
            ["phase"] = Phase,
            ["fuel_kg"] = Math.Round(FuelKg),
        };
}
