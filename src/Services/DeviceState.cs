using AppBack.Infrastructure;
using AppBack.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AppBack.Services;

/// <summary>
/// The iPhone connected now, shared by the shell and the pages, and whether the tools it needs are present.
/// </summary>
public sealed partial class DeviceState(DeviceService devices, ToolsService tools) : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDevice))] private IosDevice? current;
    [ObservableProperty] private bool toolsAvailable = tools.HasIpatool && tools.HasLibimobiledevice;
    public bool HasDevice => Current is not null;
    /// <summary>Whether Apple's device drivers (Apple Devices or iTunes) are on this PC.</summary>
    public bool DriversInstalled => AppleDrivers.IsInstalled();

    /// <summary>
    /// Takes the first connected phone; without tools, or when a tool fails, there is none. A phone not seen
    /// last time is read, becomes Current and is registered with the licence server, as the download
    /// allowance is per phone; the same phone keeps Current, so nothing is reloaded on each poll.
    /// </summary>
    public async Task RefreshAsync()
    {
        IosDevice? device = null;
        try
        {
            if (ToolsAvailable && (await devices.GetConnectedUdidsAsync()).FirstOrDefault() is { } udid)
            {
                if (udid == Current?.Udid)
                    return;
                device = await devices.GetDeviceInfoAsync(udid);
            }
        }
        catch (Exception)
        {
            // A tool error means no device.
        }
        Current = device;
        if (device is null)
            return;
        try
        {
            await AppServices.License.RegisterAsync(device);
        }
        catch (Exception)
        {
            // A failed registration does not lose the phone: the callers (the 6-second poll among them)
            // await this method unguarded.
        }
    }
}
