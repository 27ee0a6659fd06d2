using AppBack.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AppBack.Services;

// SKELETON (issue 5)
public sealed partial class DeviceState(DeviceService devices, ToolsService tools) : ObservableObject
{
    [ObservableProperty] private IosDevice? current;
    [ObservableProperty] private bool toolsAvailable;
    public bool HasDevice => Current is not null;
    public bool DriversInstalled => throw new NotImplementedException();
    public Task RefreshAsync() => throw new NotImplementedException();
}
