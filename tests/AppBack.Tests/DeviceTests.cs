/*
 * Covers phone detection, app listing, install and uninstall through the shared AppServices, with
 * each test describing the connected phone by writing device.json. Field initializers swap in the
 * stub tool paths and capture DeviceState's ToolsAvailable and Current before the constructor
 * forces them to true and null. Dispose restores both, puts the previous tool paths back and
 * deletes device.json, so one test's phone does not carry into the next.
 */
using System.IO.Compression;
using System.Text.Json;
using AppBack.Models;
using AppBack.Services;
using AppBack.ViewModels;

namespace AppBack.Tests;

/// <summary>The iPhone through the libimobiledevice stand-ins, wired in through the settings.</summary>
public sealed class DeviceTests : IDisposable
{
    /// <summary>
    /// A fresh UDID per test instance: a fixed prefix plus the first 16 of the Guid's 32 hex digits
    /// in capitals, so the license registration checked below meets a phone it has not seen.
    /// </summary>
    private readonly string udid = "00008101-" + Guid.NewGuid().ToString("N")[..16].ToUpperInvariant();
    private readonly string deviceFile = Path.Combine(TestEnvironment.DeviceDir, "device.json");
    private readonly IDisposable tools = TestEnvironment.UseStubTools();
    /// <summary>
    /// Field initializers run before the constructor body, so these hold the values from before the
    /// test changed them.
    /// </summary>
    private readonly bool savedToolsAvailable = AppServices.DeviceState.ToolsAvailable;
    private readonly IosDevice? savedCurrent = AppServices.DeviceState.Current;

    public DeviceTests()
    {
        AppServices.DeviceState.ToolsAvailable = true;
        AppServices.DeviceState.Current = null;
    }

    public void Dispose()
    {
        tools.Dispose();
        AppServices.DeviceState.ToolsAvailable = savedToolsAvailable;
        AppServices.DeviceState.Current = savedCurrent;
        // File.Delete does nothing when the file is absent, so tests that never connect a phone
        // still dispose cleanly.
        File.Delete(deviceFile);
    }

    /// <summary>
    /// With no arguments apps is an empty array, so the phone is written with an empty app list
    /// rather than without the key.
    /// </summary>
    private void ConnectPhone(params object[] apps) => File.WriteAllText(deviceFile, JsonSerializer.Serialize(new
    {
        udid, name = "iPhone Анны", productType = "iPhone14,2", productVersion = "17.5.1", serialNumber = "F2LXK0AAAAAA", apps,
    }));

    /// <summary>
    /// Builds the smallest package: a zip whose only entry is Payload/&lt;name&gt;.app/Info.plist
    /// with identifier, short version and display name, the three values the phone is later
    /// expected to list.
    /// </summary>
    private static string WriteIpa(string bundleId, string name, string version)
    {
        var path = Path.Combine(TestEnvironment.Root, bundleId + ".ipa");
        // ZipArchiveMode.Create refuses an existing file, so any leftover is removed first.
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Using declarations dispose in reverse order, so the writer flushes the entry before the
        // archive is finished.
        using var writer = new StreamWriter(zip.CreateEntry($"Payload/{name}.app/Info.plist").Open());
        writer.Write($"""
            <?xml version="1.0" encoding="UTF-8"?>
            <plist version="1.0"><dict>
              <key>CFBundleIdentifier</key><string>{bundleId}</string>
              <key>CFBundleShortVersionString</key><string>{version}</string>
              <key>CFBundleDisplayName</key><string>{name}</string>
            </dict></plist>
            """);
        return path;
    }

    [Fact]
    public async Task RefreshFindsThePhoneRegistersItAndKeepsIt()
    {
        ConnectPhone();
        var state = AppServices.DeviceState;
        await state.RefreshAsync();

        Assert.True(state.HasDevice);
        Assert.Equal((udid, "iPhone Анны", "iPhone14,2", "17.5.1"), (state.Current!.Udid, state.Current.Name, state.Current.ProductType, state.Current.IosVersion));
        Assert.Equal(udid, AppServices.License.Current?.Udid);

        // The next poll sees the same phone: the device is not read again.
        var first = state.Current;
        await state.RefreshAsync();
        Assert.Same(first, state.Current);
    }

    [Fact]
    public async Task RefreshFindsNoPhoneWhenNoneIsConnectedToolsAreMissingOrTheToolFails()
    {
        var state = AppServices.DeviceState;
        await state.RefreshAsync();
        Assert.Null(state.Current);

        ConnectPhone();
        // Unavailable tools hide a phone that device.json still describes.
        state.ToolsAvailable = false;
        await state.RefreshAsync();
        Assert.Null(state.Current);

        state.ToolsAvailable = true;
        await state.RefreshAsync();
        Assert.True(state.HasDevice);
        // Malformed JSON makes the device tool fail; the refresh is expected to drop the earlier
        // phone rather than throw.
        File.WriteAllText(deviceFile, "{ broken");
        await state.RefreshAsync();
        Assert.False(state.HasDevice);
    }

    [Fact]
    public async Task LoadAppsListsThePhonesApps()
    {
        // The comma and quotes in the name check that the app list keeps them intact.
        ConnectPhone(new { bundleId = "com.example.notes", name = "Заметки, \"Про\"", version = "2.1" },
            new { bundleId = "com.example.maps", name = "Карты", version = "5.0.3" });
        await AppServices.DeviceState.RefreshAsync();
        using var page = new DeviceViewModel(AppServices.DeviceState, AppServices.Devices, AppServices.Log);

        await page.LoadAppsAsync();

        // Apps come back in device.json order, with no message set.
        Assert.Equal(new[] { new InstalledApp("com.example.notes", "Заметки, \"Про\"", "2.1"), new InstalledApp("com.example.maps", "Карты", "5.0.3") }, page.Apps);
        Assert.Null(page.AppsMessage);
    }

    [Fact]
    public async Task InstallReportsProgressToTheEndOrFailsWithTheToolsError()
    {
        ConnectPhone(new { bundleId = "com.example.maps", name = "Карты", version = "5.0.3" });
        // Recorder keeps each value as it is reported, so the list is complete when InstallAsync
        // returns.
        var progress = new Recorder<int>();

        await AppServices.Devices.InstallAsync(udid, WriteIpa("com.example.weather", "Погода", "3.2"), progress);

        Assert.NotEmpty(progress.Values);
        // Sorting must leave the list unchanged, so progress never goes backwards, and the last
        // value must be 100.
        Assert.Equal(progress.Values.Order(), progress.Values);
        Assert.Equal(100, progress.Values[^1]);
        Assert.Contains(new InstalledApp("com.example.weather", "Погода", "3.2"), await AppServices.Devices.GetInstalledAppsAsync(udid));

        var broken = Path.Combine(TestEnvironment.Root, "broken.ipa");
        File.WriteAllText(broken, "not a zip");
        // A file that is not a zip must fail the install with an exception whose message begins
        // with "ERROR: "; a null progress is accepted.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => AppServices.Devices.InstallAsync(udid, broken, null));
        Assert.StartsWith("ERROR: ", error.Message);
    }

    [Fact]
    public async Task UninstallRemovesTheApp()
    {
        ConnectPhone(new { bundleId = "com.example.notes", name = "Заметки", version = "2.1" },
            new { bundleId = "com.example.maps", name = "Карты", version = "5.0.3" });

        await AppServices.Devices.UninstallAsync(udid, "com.example.notes");

        // Only the untouched app remains.
        Assert.Equal(new[] { new InstalledApp("com.example.maps", "Карты", "5.0.3") }, await AppServices.Devices.GetInstalledAppsAsync(udid));
    }
}
