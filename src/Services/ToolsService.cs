namespace AppBack.Services;

// SKELETON (issue 7)
public sealed class ToolsService(SettingsService settings)
{
    public string? IpatoolPath => throw new NotImplementedException();
    public string? IdeviceInstallerPath => throw new NotImplementedException();
    public string? IdeviceIdPath => throw new NotImplementedException();
    public string? IdeviceInfoPath => throw new NotImplementedException();
    public bool HasIpatool => throw new NotImplementedException();
    public bool HasLibimobiledevice => throw new NotImplementedException();
    public Task EnsureAllAsync(IProgress<ToolProgress>? progress, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
