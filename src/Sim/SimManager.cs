using WelneRix.Core;

namespace WelneRix.Sim;

/// <summary>
/// Finds the running simulator and reads it: picks the connector by Settings.SimMode ("auto"
/// tries FSUIPC, then X-Plane), polls the connected one four times a second and raises Data with
/// each reading. A lost connection, or Reset after a settings change, connects afresh.
/// </summary>
public sealed class SimManager
{
    public static SimManager? Current { get; private set; }

    public event Action<SimData>? Data;
    public event EventHandler? ConnectionChanged;

    public SimData? Last { get; private set; }
    public bool Connected => _conn?.IsConnected == true;
    public string SimKey => _conn?.SimKey ?? "";
    public string DisplayName => _conn?.DisplayName ?? "";

    const int PollMs = 250;
    ISimConnector? _conn;
    volatile bool _reset;
    CancellationTokenSource _cts = new();

    public static SimManager Start()
    {
        Current?.Stop();
        var me = Current = new SimManager();
        Supervisor.Run("Simulator", me.Loop, me._cts.Token, _ => me.Drop());
        return me;
    }

    public void Stop() { try { _cts.Cancel(); } catch { } }

    /// <summary>Drop the connection; the loop connects again with the current settings.</summary>
    public void Reset() => _reset = true;

    public bool SetCom1(double mhz) => _conn is { IsConnected: true } c && c.SetCom1(mhz);

    public string Describe() => (Connected ? $"{DisplayName} ({SimKey})" : "not connected")
        + $", mode {Settings.Current.SimMode}";

    /// <summary>The connectors to try, in order, for a sim mode.</summary>
    static IEnumerable<Func<ISimConnector>> For(string mode) => mode switch
    {
        "fsuipc" => [() => new FsuipcConnector()],
        "xplane" => [() => new XPlaneConnector()],
        _ => [() => new FsuipcConnector(), () => new XPlaneConnector()],
    };

    void Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (_reset) { _reset = false; Drop(); }
            if (_conn is not { IsConnected: true })
            {
                Drop();
                foreach (var make in For(Settings.Current.SimMode))
                {
                    var c = make();
                    if (!c.TryConnect()) { c.Disconnect(); continue; }
                    _conn = c;
                    Log.Info($"Simulator connected: {c.DisplayName}");
                    ConnectionChanged?.Invoke(this, EventArgs.Empty);
                    break;
                }
                if (_conn == null) { ct.WaitHandle.WaitOne(2000); continue; }
            }
            SimData d;
            try { d = _conn.Read(); }
            catch (Exception ex) { Log.Warn("Simulator read failed", ex); Drop(); continue; }
            Last = d;
            try { Data?.Invoke(d); }
            catch (Exception ex) { Log.Warn("A simulator data handler failed", ex); }
            ct.WaitHandle.WaitOne(PollMs);
        }
        Drop();
    }

    void Drop()
    {
        var c = _conn;
        if (c == null) return;
        _conn = null;
        try { c.Disconnect(); } catch { }
        Log.Info($"Simulator disconnected: {c.DisplayName}");
        ConnectionChanged?.Invoke(this, EventArgs.Empty);
    }
}
