using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using WelneRix.Core;
using Xunit;

// The program's statics (Settings, Api, SimManager) and the X-Plane ports are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelneRix.Tests;

/// <summary>The tests that share the process-wide statics (Api.Token, Settings, the server URLs) run here, one at a time.</summary>
[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<ServerFixture> { }

/// <summary>Starts the server stand-in (stubs/Server) in-process on a free 127.0.0.1 port and points the program at it.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public string Url { get; }
    private readonly WebApplication _app;

    public ServerFixture()
    {
        // The program keeps its files under Log.AppDataDir; a test run keeps them in a temp folder.
        if (Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is null)
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("welnerix-tests").FullName);
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Url = $"http://127.0.0.1:{port}/";
        Environment.SetEnvironmentVariable("WELNERIX_API_URL", Url + "api/v2/");
        Environment.SetEnvironmentVariable("WELNERIX_SIMBRIEF_URL", Url + "api/xml.fetcher.php");
        Environment.SetEnvironmentVariable("WELNERIX_TRAFFIC_URL", $"ws://127.0.0.1:{port}/ws/traffic");
        Environment.SetEnvironmentVariable("WELNERIX_CALLS_URL", $"ws://127.0.0.1:{port}/ws/calls");
        _app = StubServer.Create(Url);
    }

    /// <summary>Signs the program's Api in as one of the sample pilots (stubs/Server/data.json).</summary>
    public Task<PilotInfo> SignInAsync(string user = "SMU0001", string pin = "1234") => Api.LoginAsync(user, pin);

    public Task InitializeAsync() => _app.StartAsync();

    public async Task DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
