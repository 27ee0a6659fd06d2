using AppBack.Infrastructure;

namespace AppBack.Services;

/// <summary>
/// Finds the outside tools (ipatool, libimobiledevice) and downloads the missing ones.
/// </summary>
public sealed class ToolsService(SettingsService settings)
{
    /// <summary>The settings path when that file exists, else the copy in the tools folder.</summary>
    public string? IpatoolPath => Existing(settings.Current.IpatoolPath) ?? Existing(Path.Combine(AppPaths.Tools, "ipatool.exe"));
    public string? IdeviceInstallerPath => Existing(settings.Current.IdeviceInstallerPath)
        ?? Existing(Path.Combine(AppPaths.Tools, "libimobiledevice", "ideviceinstaller.exe"));
    public string? IdeviceIdPath => Existing(settings.Current.IdeviceIdPath) ?? BesideInstaller("idevice_id.exe");
    public string? IdeviceInfoPath => Existing(settings.Current.IdeviceInfoPath) ?? BesideInstaller("ideviceinfo.exe");

    public bool HasIpatool => IpatoolPath is not null;
    public bool HasLibimobiledevice => IdeviceInstallerPath is not null && IdeviceIdPath is not null && IdeviceInfoPath is not null;

    // SKELETON (issue 7)
    public Task EnsureAllAsync(IProgress<ToolProgress>? progress, CancellationToken cancellationToken = default) => throw new NotImplementedException();

    private string? BesideInstaller(string fileName) =>
        IdeviceInstallerPath is { } installer ? Existing(Path.Combine(Path.GetDirectoryName(installer)!, fileName)) : null;

    private static string? Existing(string? path) => !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? path : null;
}
