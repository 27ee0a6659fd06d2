using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using AppBack.Services;
using LicenseServer;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AppBack.Tests;

/// <summary>
/// Runs before any test touches AppServices: a fresh data folder, the server stand-in on 127.0.0.1,
/// and the outside tools' stand-ins wired through environment and settings.
/// </summary>
public static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "appback-tests-" + Guid.NewGuid().ToString("N"));
    public static string DataDir => Path.Combine(Root, "data");
    public static string ServerDir => Path.Combine(Root, "server");
    /// <summary>The ipatool stand-in's App Store file (IPATOOL_STORE).</summary>
    public static string IpatoolStore => Path.Combine(Root, "store.json");
    /// <summary>The folder of the iPhone stand-in's device.json (IDEVICE_DIR).</summary>
    public static string DeviceDir => Path.Combine(Root, "device");
    public static string ServerUrl { get; private set; } = "";
    public static StubServer Server { get; private set; } = null!;

    /// <summary>A stand-in program built into the test output folder.</summary>
    public static string Tool(string name) =>
        Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? name + ".exe" : name);

    /// <summary>Points the four tool paths at the stand-ins until disposed, then puts the old ones back.</summary>
    public static IDisposable UseStubTools()
    {
        var settings = AppServices.Settings.Current;
        var before = (settings.IpatoolPath, settings.IdeviceIdPath, settings.IdeviceInfoPath, settings.IdeviceInstallerPath);
        (settings.IpatoolPath, settings.IdeviceIdPath, settings.IdeviceInfoPath, settings.IdeviceInstallerPath) =
            (Tool("ipatool"), Tool("idevice_id"), Tool("ideviceinfo"), Tool("ideviceinstaller"));
        AppServices.Settings.Save();
        return new Restore(() =>
        {
            (settings.IpatoolPath, settings.IdeviceIdPath, settings.IdeviceInfoPath, settings.IdeviceInstallerPath) = before;
            AppServices.Settings.Save();
        });
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    [ModuleInitializer]
    public static void Initialize()
    {
        Directory.CreateDirectory(ServerDir);
        Directory.CreateDirectory(DeviceDir);
        Environment.SetEnvironmentVariable("APPBACK_DATA_DIR", DataDir);
        Environment.SetEnvironmentVariable("IPATOOL_STORE", IpatoolStore);
        Environment.SetEnvironmentVariable("IDEVICE_DIR", DeviceDir);

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        ServerUrl = $"http://127.0.0.1:{port}/";
        Server = new StubServer(ServerDir);
        Server.Start(ServerUrl);
        Environment.SetEnvironmentVariable("APPBACK_SERVER_URL", ServerUrl);
        // The tool archives are served by the same stand-in from its files/ folder.
        Environment.SetEnvironmentVariable("APPBACK_TOOLS_URL", ServerUrl + "files");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Server.Dispose();
    }
}

/// <summary>Keeps each report at once, where Progress&lt;T&gt; would post it later.</summary>
public sealed class Recorder<T> : IProgress<T>
{
    public List<T> Values { get; } = [];

    public void Report(T value)
    {
        lock (Values) Values.Add(value);
    }
}
