using WelneRix.Core;

namespace WelneRix.Sim;

/// <summary>A connection to one flight simulator.</summary>
public interface ISimConnector
{
  string SimKey { get; }
  string DisplayName { get; }
  bool IsConnected { get; }
  bool TryConnect();
  SimData Read();
  void Disconnect();
  bool SetCom1(double mhz) => false;
}

/// <summary>
/// GSX state published by the sim.
/// </summary>
public sealed record GsxState(
  bool Running,
  int Boarding,
  int Deboarding,
  int Pax,
  int Boarded,
  int Deboarded,
  double CargoBoardPct,
  double CargoDeboardPct,
  int Departure,
  System.DateTime At
);

/// <summary>
/// Radio state from the sim. `Com1Mhz` and `Com2Mhz` are the displayed
/// frequencies (e.g. 118.000 .. 136.975). `Tx1` and `Tx2` are the
/// transmit-selector state on the sim.
/// </summary>
public sealed record RadioState(double Com1Mhz, double Com2Mhz, bool Tx1, bool Tx2, System.DateTime At);

/// <summary>
/// Cross-sim channel: holds the latest GSX and radio state and exposes
/// actions that the active sim connector can replace.
/// </summary>
public static class SimExtras
{
  /// <summary>
  /// Volatile and replaced as whole records, so readers on other threads see the latest snapshot.
  /// </summary>
  private static volatile GsxState? _gsx;
  private static volatile RadioState? _radio;

  public static GsxState? Gsx
  {
    get
    {
      // Read once so the null and age tests see the same snapshot.
      var g = _gsx;
      // At is compared with UtcNow, so setters must stamp it in UTC; a snapshot older than 10 s
      // reads as null.
      return g is not null && (DateTime.UtcNow - g.At).TotalSeconds < 10 ? g : null;
    }
    set => _gsx = value;
  }

  public static RadioState? Radio
  {
    get
    {
      var r = _radio;
      return r is not null && (DateTime.UtcNow - r.At).TotalSeconds < 5 ? r : null;
    }
    set => _radio = value;
  }

  public static Action<int> SetGsxPassengers { get; set; } = _ => { };
  public static Action RequestGsxBoarding { get; set; } = () => { };
}
