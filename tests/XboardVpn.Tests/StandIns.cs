using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using XboardVpn.Vpn;

namespace XboardVpn.Tests;

/// <summary>
/// Points the program at the stand-ins of stubs/ the way the README's start does, with prefs and
/// the diagnostic file in a folder of the test run's own, and starts the panel stand-in once.
/// </summary>
public sealed class StandIns : IDisposable
{
    /// <summary>
    /// Walks up from the test output folder to the first one holding stubs.
    /// </summary>
    public static readonly string Repo = FindRepo();
    /// <summary>
    /// One temp folder per test run, holding both the config and data trees; Dispose leaves it in
    /// place.
    /// </summary>
    public static readonly string Home = Directory.CreateTempSubdirectory("xboardvpn-tests").FullName;
    public static string PrefsDir => Path.Combine(Home, "config", "XboardVpn");
    public const string Email = "demo@example.com";
    public const string Password = "demo123456";
    public const string Group = "节点选择";

    private readonly Process _panel;
    public int PanelPort { get; }

    [ModuleInitializer]
    internal static void PointAtStandIns()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("SINGBOX_PATH", Path.Combine(Repo, "stubs", "sing-box"));
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public StandIns()
    {
        // Port 0 lets the OS choose a free port, which the listener gives back before the script
        // binds it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        PanelPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _panel = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(Repo, "stubs", "panel.py"), "--port", PanelPort.ToString() } })!;
        Environment.SetEnvironmentVariable("XBOARD_PANEL_URL", $"http://localhost:{PanelPort}");
        // Polls until the script accepts TCP, so no test reaches the panel URL before it listens.
        Eventually(() => { try { using var c = new TcpClient("127.0.0.1", PanelPort); return true; } catch (SocketException) { return false; } });
    }

    public void Dispose()
    {
        // The core is stopped before the panel is killed, so no test run leaves the core running.
        SingBoxController.Stop();
        _panel.Kill();
        _panel.WaitForExit();
    }

    /// <summary>No saved session, no core running: the state of a first start.</summary>
    public static void Fresh()
    {
        SingBoxController.Stop();
        // One delete removes the session, the saved rules, the profile and run.json together.
        if (Directory.Exists(PrefsDir)) Directory.Delete(PrefsDir, true);
    }

    /// <summary>
    /// Checks every 100 ms for up to 15 seconds by default, then throws, so a wait that never
    /// succeeds fails the test.
    /// </summary>
    public static void Eventually(Func<bool> condition, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met in time");
            Thread.Sleep(100);
        }
    }

    public static JsonObject RunConfig() => JsonNode.Parse(File.ReadAllText(Path.Combine(PrefsDir, "run.json")))!.AsObject();

    /// <summary>The core's clash API, as the program reaches it.</summary>
    public static JsonNode Clash(string path)
    {
        // Uses the controller address and secret that ConfigProcessor writes into the profile;
        // Send is synchronous and throws HttpRequestException when nothing listens.
        using var req = new HttpRequestMessage(HttpMethod.Get, $"http://{Net.ConfigProcessor.ClashController}/{path}");
        req.Headers.Authorization = new("Bearer", Net.ConfigProcessor.ClashSecret);
        using var resp = Net.Network.HttpClient.Send(req);
        return JsonNode.Parse(resp.Content.ReadAsStream())!;
    }

    /// <summary>Opens a connection through the core's mixed inbound and keeps it open.</summary>
    public static TcpClient ThroughProxy(string host, int port)
    {
        // Sends an HTTP CONNECT and consumes a fixed 39-byte reply, so later reads on the stream
        // start with tunnelled data.
        var client = new TcpClient("127.0.0.1", 7890);
        var stream = client.GetStream();
        stream.Write(System.Text.Encoding.ASCII.GetBytes($"CONNECT {host}:{port} HTTP/1.1\r\n\r\n"));
        stream.ReadExactly(new byte[39]);
        return client;
    }

    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir!.FullName, "stubs"))) dir = dir.Parent;
        return dir.FullName;
    }
}

[CollectionDefinition("stand-ins")]
public sealed class StandInsCollection : ICollectionFixture<StandIns>;
