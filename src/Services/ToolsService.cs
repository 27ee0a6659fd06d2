using System.IO.Compression;
using System.Net.Http;
using AppBack.Helpers;
using AppBack.Infrastructure;
using SharpCompress.Readers;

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

    private const string IpatoolArchive = "/majd/ipatool/releases/download/v2.1.4/ipatool-2.1.4-windows-amd64.tar.gz";
    private const string LibimobiledeviceArchive =
        "/libimobiledevice-win32/imobiledevice-net/releases/download/v1.3.17/libimobiledevice.1.2.1-r1122-win-x64.zip";

    /// <summary>
    /// Downloads and unpacks only the missing tools, then saves the paths found in settings.
    /// A failure throws with a message for the user.
    /// </summary>
    public async Task EnsureAllAsync(IProgress<ToolProgress>? progress, CancellationToken cancellationToken = default)
    {
        // APPBACK_TOOLS_URL stands in for https://github.com (a mirror, or the test server).
        var baseUrl = Environment.GetEnvironmentVariable("APPBACK_TOOLS_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "https://github.com";
        Directory.CreateDirectory(AppPaths.Tools);
        using var http = new HttpClient();

        if (!HasIpatool)
        {
            var archive = await DownloadAsync(http, baseUrl + IpatoolArchive, "ipatool", progress, cancellationToken);
            progress?.Report(new ToolProgress("Распаковка ipatool…"));
            using (var reader = ReaderFactory.OpenReader(archive))
            {
                while (reader.MoveToNextEntry())
                {
                    var name = Path.GetFileName(reader.Entry.Key ?? "");
                    if (!reader.Entry.IsDirectory && name.StartsWith("ipatool", StringComparison.OrdinalIgnoreCase)
                        && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        reader.WriteEntryTo(Path.Combine(AppPaths.Tools, "ipatool.exe"));
                        break;
                    }
                }
            }
            File.Delete(archive);
            if (!HasIpatool) throw new InvalidOperationException("В архиве ipatool нет ipatool.exe.");
        }

        if (!HasLibimobiledevice)
        {
            var archive = await DownloadAsync(http, baseUrl + LibimobiledeviceArchive, "libimobiledevice", progress, cancellationToken);
            progress?.Report(new ToolProgress("Распаковка libimobiledevice…"));
            var folder = Path.Combine(AppPaths.Tools, "libimobiledevice");
            ZipFile.ExtractToDirectory(archive, folder, overwriteFiles: true);
            File.Delete(archive);
            // The programs sit together, at the top of the archive or in one of its folders;
            // idevice_id and ideviceinfo are then found beside the installer.
            settings.Current.IdeviceInstallerPath =
                Directory.EnumerateFiles(folder, "ideviceinstaller.exe", SearchOption.AllDirectories).FirstOrDefault();
            if (!HasLibimobiledevice) throw new InvalidOperationException("В архиве libimobiledevice нет нужных программ.");
        }

        settings.Current.IpatoolPath = IpatoolPath;
        settings.Current.IdeviceInstallerPath = IdeviceInstallerPath;
        settings.Current.IdeviceIdPath = IdeviceIdPath;
        settings.Current.IdeviceInfoPath = IdeviceInfoPath;
        settings.Save();
        progress?.Report(new ToolProgress("Инструменты установлены.", 100));
    }

    /// <summary>Downloads into a temporary file in the tools folder, reporting the percent when the size is known.</summary>
    private static async Task<string> DownloadAsync(HttpClient http, string url, string title, IProgress<ToolProgress>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report(new ToolProgress($"Скачивание {title}…", 0));
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Не удалось скачать {title}: сервер ответил {(int)response.StatusCode}.");
        var path = Path.Combine(AppPaths.Tools, title + ".download");
        await HttpDownload.SaveAsync(response, path, share => progress?.Report(new ToolProgress($"Скачивание {title}…", share * 100)), cancellationToken);
        return path;
    }

    private string? BesideInstaller(string fileName) =>
        IdeviceInstallerPath is { } installer ? Existing(Path.Combine(Path.GetDirectoryName(installer)!, fileName)) : null;

    private static string? Existing(string? path) => !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? path : null;
}
