using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using AppBack.Helpers;
using AppBack.Infrastructure;

namespace AppBack.Services;

/// <summary>A newer release offered by the server: its version, zip url and release notes.</summary>
public sealed record UpdateInfo(string Version, string Url, string? Notes);

/// <summary>
/// Finds, downloads and applies a newer release from the app's server. Applying swaps the app
/// folder's files for the zip's, keeping the old ones in a backup folder until the next start.
/// </summary>
public sealed class UpdateService
{
    private static readonly HttpClient Http = new();

    private static string AppDir => AppContext.BaseDirectory;

    private static string BackupDir => Path.Combine(AppDir, "_old");

    /// <summary>This assembly's version as "X.Y.Z".</summary>
    public static string CurrentVersion => typeof(UpdateService).Assembly.GetName().Version!.ToString(3);

    /// <summary>
    /// Deletes the previous version's files. Called at startup, when the old process may still hold
    /// them, so a failure is left for the next start.
    /// </summary>
    public static void CleanupOldBackup()
    {
        try
        {
            if (Directory.Exists(BackupDir)) Directory.Delete(BackupDir, true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>The server's newest release, or null when there is none newer than this build.</summary>
    public async Task<UpdateInfo?> CheckAsync()
    {
        using var response = await Http.GetAsync(LicenseService.ServerUri("api/update"));
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        var update = await response.Content.ReadFromJsonAsync<UpdateInfo>();
        return Version.Parse(update!.Version) > Version.Parse(CurrentVersion) ? update : null;
    }

    /// <summary>Saves the release zip under the cache folder, reporting progress from 0 to 1.</summary>
    public async Task<string> DownloadAsync(UpdateInfo update, IProgress<double>? progress)
    {
        var path = Path.Combine(AppPaths.Cache, "updates", $"AppBack-{update.Version}.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var response = await Http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        await HttpDownload.SaveAsync(response, path, share => { if (share is { } done) progress?.Report(done); });
        progress?.Report(1);
        return path;
    }

    /// <summary>
    /// Moves the app folder's files into the backup folder, unpacks the zip in their place and
    /// starts the new exe. On failure the unpacked files are removed and the old ones put back.
    /// </summary>
    public static bool TryApply(string zipPath, out string error)
    {
        var original = Entries().Select(Path.GetFileName).ToList();
        var moved = new List<string>();
        try
        {
            CleanupOldBackup();
            Directory.CreateDirectory(BackupDir);
            foreach (var name in original)
            {
                Move(Path.Combine(AppDir, name!), Path.Combine(BackupDir, name!));
                moved.Add(name!);
            }
            ZipFile.ExtractToDirectory(zipPath, AppDir);
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { WorkingDirectory = AppDir });
            error = "";
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            try
            {
                foreach (var path in Entries())
                {
                    var name = Path.GetFileName(path);
                    if (!original.Contains(name) || moved.Contains(name))
                    {
                        if (Directory.Exists(path)) Directory.Delete(path, true);
                        else File.Delete(path);
                    }
                }
                foreach (var name in moved) Move(Path.Combine(BackupDir, name), Path.Combine(AppDir, name));
            }
            catch (Exception restoreError)
            {
                error += "; старые файлы не восстановлены: " + restoreError.Message;
            }
            return false;
        }
    }

    /// <summary>The app folder's files and folders, without the backup folder.</summary>
    private static List<string> Entries() =>
        Directory.EnumerateFileSystemEntries(AppDir)
            .Where(path => !string.Equals(Path.GetFullPath(path), Path.GetFullPath(BackupDir), StringComparison.OrdinalIgnoreCase))
            .ToList();

    private static void Move(string from, string to)
    {
        if (Directory.Exists(from)) Directory.Move(from, to);
        else File.Move(from, to);
    }
}
