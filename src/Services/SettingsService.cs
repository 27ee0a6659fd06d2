/*
 * Loads application settings from a JSON file, normalises them, deletes leftover .ipa files and
 * saves the result once during construction. It also keeps a per-user random passphrase in a file
 * encrypted with Windows DPAPI. Helpers protect and unprotect any string under the same
 * current-user scope.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using AppBack.Infrastructure;
using AppBack.Models;

namespace AppBack.Services;

public sealed class SettingsService
{
    public AppSettings Current { get; private set; }

    public SettingsService()
    {
        AppPaths.EnsureCreated();
        Current = JsonStore.Load(AppPaths.SettingsFile, () => new AppSettings());
        if (string.IsNullOrWhiteSpace(Current.DownloadFolder)) Current.DownloadFolder = AppPaths.DefaultDownloads;
        // The theme falls back to Dark unless the user picked a theme other than System.
        if (!Current.ThemePicked || string.IsNullOrWhiteSpace(Current.Theme) || Current.Theme == "System") Current.Theme = "Dark";
        // Whatever was loaded, the download folder ends up pointing at the Ipa directory.
        Current.DownloadFolder = AppPaths.Ipa;
        CleanupTemporaryIpaFiles();
        CleanupLegacyDownloadFolder();
        Save();
    }

    /// <summary>
    /// Deletes every top-level .ipa file in the Ipa directory, clearing attributes first. Each
    /// failure is swallowed so startup continues.
    /// </summary>
    private static void CleanupTemporaryIpaFiles()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Ipa);
            foreach (var file in Directory.EnumerateFiles(AppPaths.Ipa, "*.ipa", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Runs the same cleanup on the legacy folder and does nothing when that folder does not exist.
    /// </summary>
    private static void CleanupLegacyDownloadFolder()
    {
        try
        {
            var legacy = AppPaths.LegacyDownloads;
            if (!Directory.Exists(legacy)) return;
            foreach (var file in Directory.EnumerateFiles(legacy, "*.ipa", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                catch { }
            }
        }
        catch { }
    }

    public void Save() => JsonStore.Save(AppPaths.SettingsFile, Current);

    /// <summary>
    /// Returns the decrypted stored passphrase. If the file is missing, unreadable or cannot be
    /// decrypted, a new 32-byte random value is Base64-encoded, encrypted and written over the
    /// file, replacing the old one.
    /// </summary>
    public string GetOrCreateKeychainPassphrase()
    {
        try
        {
            if (File.Exists(AppPaths.KeyFile))
            {
                var protectedData = File.ReadAllBytes(AppPaths.KeyFile);
                var unprotected = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(unprotected);
            }
        }
        catch { }
        var value = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(AppPaths.KeyFile, encrypted);
        return value;
    }

    public static string? Protect(string value)
    {
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Returns null for empty input or when decoding or decryption fails, for example with a value
    /// protected under another Windows user.
    /// </summary>
    public static string? Unprotect(string value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        try
        {
            var decoded = Convert.FromBase64String(value);
            var unprotected = ProtectedData.Unprotect(decoded, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(unprotected);
        }
        catch { return null; }
    }
}
