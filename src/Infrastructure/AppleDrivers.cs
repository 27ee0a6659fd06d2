/*
 * Detects whether Apple's mobile device support is installed on Windows by trying three signals in
 * turn: the service's registry key, the service executable on disk, and an Apple-related uninstall
 * entry. Each check swallows its own exceptions and falls through to the next. The method returns
 * true at the first signal found and false only when all three fail.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace AppBack.Infrastructure;

public static class AppleDrivers
{
    /// <summary>
    /// Relative to HKEY_LOCAL_MACHINE; the key's existence alone counts as installed, and none of
    /// its values are read.
    /// </summary>
    private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\Apple Mobile Device Service";

    public static bool IsInstalled()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(ServiceKey);
            if (key is not null)
                return true;
        }
        catch
        {
            // ignore registry errors
        }

        try
        {
            // MobileSupportFile resolves under Common Program Files, e.g. Common
            // Files\Apple\Mobile Device Support\AppleMobileDeviceService.exe.
            if (File.Exists(MobileSupportFile))
                return true;
        }
        catch
        {
            // ignore file errors
        }

        // Last resort: a display-name match in the uninstall lists.
        return HasAppleUninstallEntry();
    }

    private static bool HasAppleUninstallEntry()
    {
        // Both the native and the WOW6432Node (32-bit) uninstall lists are scanned, so 32-bit
        // installers are found on 64-bit Windows.
        foreach (var parentKey in UninstallKeys)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(parentKey);
                if (key is null) continue;

                foreach (var subName in key.GetSubKeyNames())
                {
                    using var sub = key.OpenSubKey(subName);
                    // Subkeys that cannot be opened or have no string DisplayName are skipped.
                    var name = sub?.GetValue("DisplayName") as string;
                    if (name is null) continue;

                    // Substring match ignoring case, so names with extra words or other casing
                    // still match; the Russian entry covers the localized product name.
                    if (name.Contains("iTunes", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("Apple Devices", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("Устройства Apple", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("Apple Mobile Device", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // next registry hive
            }
        }

        return false;
    }

    private static readonly string[] UninstallKeys = new[]
    {
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
    };

    private static readonly string MobileSupportFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
        "Apple",
        "Mobile Device Support",
        "AppleMobileDeviceService.exe");
}
