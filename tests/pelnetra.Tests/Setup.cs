using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using PosApiServer;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace pelnetra.Tests;

/// <summary>
/// Runs before any test: settings, token and log folders go to a fresh temp folder, and the API
/// stand-in starts on a free port with PELNETRA_API_URL pointed at it before ApiService is touched.
/// </summary>
public static class Setup
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "pelnetra-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly int Port = FreePort();
    public static StubServer Server = null!;

    [ModuleInitializer]
    public static void Init()
    {
        // The folders must exist: GetFolderPath returns "" for a missing one.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, "data")).FullName);
        Environment.SetEnvironmentVariable("PELNETRA_API_URL", $"http://127.0.0.1:{Port}/pos_api/");
        RestartServer();
    }

    /// <summary>A fresh server on the same port: seed data again, and no session known.</summary>
    public static void RestartServer()
    {
        Server?.Dispose();
        Server = new StubServer(Port, Path.Combine(AppContext.BaseDirectory, "data.json"));
        Server.Start();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
