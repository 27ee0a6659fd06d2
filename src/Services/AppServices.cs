/*
 * Static auto-property initializers run in declaration order, so each service below receives
 * dependencies that the lines above it have already built.
 */
namespace AppBack.Services;

/// <summary>
/// The program's services, each created once, in the order they depend on each other.
/// </summary>
public static class AppServices
{
    public static SettingsService Settings { get; } = new();
    public static LogService Log { get; } = new();
    public static OperationService Operation { get; } = new();
    public static AccountsService Accounts { get; } = new();
    public static ToolsService Tools { get; } = new(Settings);
    public static IpatoolService Ipatool { get; } = new(Settings, Tools);
    public static DeviceService Devices { get; } = new(Tools);
    /// <summary>
    /// DeviceState sets ToolsAvailable from Tools once, at construction, so Tools and the Settings
    /// it reads must already exist.
    /// </summary>
    public static DeviceState DeviceState { get; } = new(Devices, Tools);
    public static LicenseService License { get; } = new();
    public static IconService Icons { get; } = new(Settings);
    public static InstallationService Installation { get; } = new(Ipatool, Settings, Log);
}
