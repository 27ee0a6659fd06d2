using AppBack.Models;

namespace AppBack.Services;

// SKELETON (issue 5)
public sealed class DeviceService(ToolsService tools)
{
    public Task<IReadOnlyList<string>> GetConnectedUdidsAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IosDevice?> GetDeviceInfoAsync(string udid, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<InstalledApp>> GetInstalledAppsAsync(string udid, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task InstallAsync(string udid, string ipaPath, IProgress<int>? progress, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task UninstallAsync(string udid, string bundleId, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
