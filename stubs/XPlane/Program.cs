// Stand-in X-Plane, the command: runs XPlaneStandIn on 127.0.0.1 until stopped (Ctrl+C).
//   dotnet run --project stubs/XPlane -- [script] [--port 49000] [--speed 1] [--bridge 49601]
using XPlaneStub;

string script = Path.Combine(AppContext.BaseDirectory, "sample-flight.txt");
int port = 49000, bridge = XPlaneStandIn.BridgePort;
double speed = 1;
for (int i = 0; i < args.Length; i++)
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--bridge": bridge = int.Parse(args[++i]); break;
        case "--speed": speed = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); break;
        default: script = args[i]; break;
    }
using var xp = XPlaneStandIn.Start(script, port, speed, bridge);
Console.WriteLine($"X-Plane stand-in: datarefs on 127.0.0.1:{port}, plugin bridge on 127.0.0.1:{bridge}, script {script} x{speed}");
var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
done.Wait();
