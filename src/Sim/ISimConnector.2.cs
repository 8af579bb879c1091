namespace WelneRix.Sim;

/// <summary>
/// Liest Flugzeug-Telemetrie aus dem laufenden Simulator.
/// </summary>
public interface ISimConnector
{
    string SimKey { get; }
    string DisplayName { get; }
    bool IsConnected { get; }
    bool TryConnect();
    /// <summary>
    /// Returns one telemetry reading from the simulator.
    /// </summary>
    SimData Read();
    void Disconnect();
}
