// Stand-in for AppBack's own server as a program: `LicenseServer [http://host:port/] [data folder]`, prefix else APPBACK_SERVER_URL else http://localhost:5080/, data folder else the exe's folder.
using LicenseServer;

var prefix = args.FirstOrDefault(a => a.StartsWith("http", StringComparison.OrdinalIgnoreCase))
    ?? (Environment.GetEnvironmentVariable("APPBACK_SERVER_URL") is { Length: > 0 } url ? url : "http://localhost:5080/");
var dataDir = args.FirstOrDefault(a => !a.StartsWith("http", StringComparison.OrdinalIgnoreCase)) ?? AppContext.BaseDirectory;
using var server = new StubServer(dataDir);
server.Start(prefix);
Console.WriteLine($"AppBack server stand-in on {prefix}, data folder {server.DataDir}. Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);
