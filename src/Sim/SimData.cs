namespace WelneRix.Sim;

/// <summary>One reading of the user's aircraft from the simulator.</summary>
public class SimData
{
    public DateTime T { get; set; } = DateTime.UtcNow;   // UTC
    public double Lat { get; set; }
    public double Lon { get; set; }
    public double AltFt { get; set; }                     // true altitude (MSL)
    public double AglFt { get; set; }
    public double IndicatedAltFt { get; set; }            // as the altimeter shows it (0 when unknown)
    public double PressureAltFt { get; set; }             // 0 when unknown
    public double GsKt { get; set; }
    public double IasKt { get; set; }
    public double VsFpm { get; set; }
    public double Hdg { get; set; }                       // true
    public double Pitch { get; set; }                     // nose up positive
    public double Bank { get; set; }
    public bool OnGround { get; set; }
    public bool Paused { get; set; }
    public bool Slew { get; set; }
    public bool ParkingBrake { get; set; }
    public bool Beacon { get; set; }
    public bool DoorOpen { get; set; }
    public int EnginesRunning { get; set; }
    public double FuelKg { get; set; }
    public double GForce { get; set; } = 1;
    public double SimRate { get; set; } = 1;
    public string? AircraftTitle { get; set; }
    /// <summary>The sim's own touchdown rate, in the sample where it appears.</summary>
    public double? TouchdownVsFpm { get; set; }
    /// <summary>The touchdown rate is the sim's final value for this landing.</summary>
    public bool TouchdownRefined { get; set; }
    public double Gear { get; set; } = 1;                 // 0 up .. 1 down (down unless the sim says)
    public double Flaps { get; set; }                     // 0 .. 1
    public int Lights { get; set; }                       // 1 nav, 2 beacon, 4 strobe, 8 landing, 16 taxi
    public double Com1Mhz { get; set; }                   // 0 when unknown
    public int Squawk { get; set; } = -1;                 // the four digits as a number, -1 when unknown

    public SimData Clone() => (SimData)MemberwiseClone();
}
