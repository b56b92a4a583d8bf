using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Ioc;
using Server.Shell;
using Xunit;

// The program keeps static state (the cipher's key, the log file), which its start sets: tests run
// one after another so that none sees another's.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

[CollectionDefinition("server")] public class ServerCollection : ICollectionFixture<ServerFixture> { }

/// <summary>
/// Starts the program as the README does, on its own settings file and data folder in a temporary
/// folder and a free loopback port, and signs in Admin first so that it is user 1.
/// </summary>
public class ServerFixture : IDisposable
{
    public const string Admin = "admin";

    private readonly string _root = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));
    private readonly WebHostController _controller;
    private readonly Uri _baseAddress;

    public ServerFixture()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        DataDir = Path.Combine(_root, "data");
        var settingsPath = Path.Combine(_root, "settings.json");
        Directory.CreateDirectory(_root);
        File.WriteAllText(settingsPath, new JObject
        {
            ["Global"] = new JObject
            {
                ["paths"] = new JObject { ["dataDir"] = DataDir },
                ["web"] = new JObject { ["host"] = new JObject { ["hostName"] = "127.0.0.1", ["portNumber"] = port } }
            }
        }.ToString());

        Settings = new GlobalAppSettings(settingsPath, new ServerSettingsScopesAccessor());
        var appTime = Stopwatch.StartNew();
        _controller = new WebHostController(Settings, () => appTime.Elapsed);
        _controller.Start(new ServerStartupArguments(new[] { settingsPath }), CancellationToken.None);
        Services = _controller.ServiceLocator;
        _baseAddress = new Uri($"http://127.0.0.1:{port}/");

        Client(Admin).GetAsync("").GetAwaiter().GetResult();
    }

    public GlobalAppSettings Settings { get; }

    public string DataDir { get; }

    public IServiceLocator Services { get; }

    public HttpClient Client(string? username)
    {
        var client = new HttpClient { BaseAddress = _baseAddress };
        if (username != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":")));
        }

        return client;
    }

    /// <summary>
    /// The temporary folder stays: the log may still be written to after the server stops.
    /// </summary>
    public void Dispose()
    {
        _controller.Stop();
        _controller.Shutdown();
    }
}
