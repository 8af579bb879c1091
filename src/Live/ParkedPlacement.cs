namespace WelneRix.Live;

/// <summary>
/// Where one contact's aircraft should be parked.
/// </summary>
public class ParkedPlacement
{
    public bool FromPilot;

    public double Lat, Lon;
    public double Hdg;
    public double AltFt;
    /// <summary>
    /// Text fields start empty rather than null.
    /// </summary>
    public string Reg = "";
    public string Type = "";
    public string Airline = "";
    public string Airport = "";
    public string Stand = "";
}
