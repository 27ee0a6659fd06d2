using System.Text.RegularExpressions;
using AppBack.Helpers;
using AppBack.Models;

namespace AppBack.Services;

/// <summary>
/// Talks to the iPhone on USB through libimobiledevice (idevice_id, ideviceinfo, ideviceinstaller).
/// A tool that fails throws with the tool's own message.
/// </summary>
public sealed class DeviceService(ToolsService tools)
{
    public async Task<IReadOnlyList<string>> GetConnectedUdidsAsync(CancellationToken cancellationToken = default) =>
        Lines(await RunAsync(tools.IdeviceIdPath, ["-l"], null, cancellationToken));

    /// <summary>Reads the `Key: Value` lines of ideviceinfo; the model shown is the raw product type.</summary>
    public async Task<IosDevice?> GetDeviceInfoAsync(string udid, CancellationToken cancellationToken = default)
    {
        var output = await RunAsync(tools.IdeviceInfoPath, ["-u", udid], null, cancellationToken);
        // Top-level keys only: nested values are printed indented.
        string Value(string key) => Regex.Match(output, $@"^{key}: (.*?)\r?$", RegexOptions.Multiline).Groups[1].Value;
        return new IosDevice
        {
            Udid = udid,
            Name = Value("DeviceName"),
            Model = Value("ProductType"),
            ProductType = Value("ProductType"),
            IosVersion = Value("ProductVersion"),
            SerialNumber = Value("SerialNumber"),
        };
    }

    /// <summary>Parses the `bundle.id, "version", "Name"` lines; the header and other lines are skipped.</summary>
    public async Task<IReadOnlyList<InstalledApp>> GetInstalledAppsAsync(string udid, CancellationToken cancellationToken = default) =>
        Lines(await RunAsync(tools.IdeviceInstallerPath, ["-u", udid, "-l"], null, cancellationToken))
            .Select(line => Regex.Match(line, "^([^,\"]+), \"(.*?)\", \"(.*)\"$")).Where(match => match.Success)
            .Select(match => new InstalledApp(match.Groups[1].Value, match.Groups[3].Value, match.Groups[2].Value)).ToList();

    /// <summary>Reports the `(NN%)` of each progress line, then 100 once the install has finished.</summary>
    public async Task InstallAsync(string udid, string ipaPath, IProgress<int>? progress, CancellationToken cancellationToken = default)
    {
        await RunAsync(tools.IdeviceInstallerPath, ["-u", udid, "-i", ipaPath], line =>
        {
            if (Regex.Match(line, @"\((\d+)%\)\s*$") is { Success: true } match)
                progress?.Report(int.Parse(match.Groups[1].Value));
        }, cancellationToken);
        progress?.Report(100);
    }

    public Task UninstallAsync(string udid, string bundleId, CancellationToken cancellationToken = default) =>
        RunAsync(tools.IdeviceInstallerPath, ["-u", udid, "-U", bundleId], null, cancellationToken);

    private static async Task<string> RunAsync(string? tool, string[] arguments, Action<string>? onOutputLine, CancellationToken cancellationToken)
    {
        if (tool is null)
            throw new InvalidOperationException("Компоненты для работы с iPhone не установлены.");
        var result = await ProcessRunner.RunAsync(tool, arguments, null, onOutputLine, null, cancellationToken);
        if (result.ExitCode == 0)
            return result.Output;
        // The ERROR line is the tool's reason; without one, the last thing it printed.
        var lines = Lines(result.Error + result.Output);
        throw new InvalidOperationException(lines.FirstOrDefault(line => line.StartsWith("ERROR")) ?? lines.LastOrDefault()
            ?? $"{Path.GetFileName(tool)}: код выхода {result.ExitCode}");
    }

    private static IReadOnlyList<string> Lines(string text) =>
        text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
}
