/*
 * Checks tool provisioning and the purchases catalog. EnsureAllAsync first runs with every tool
 * path cleared and no archives on the server, which must fail naming ipatool; then archives are
 * written under the server's files folder at release paths, fetched, unpacked into AppPaths.Tools
 * and their paths saved. A second run with ipatool still in place must fetch only
 * libimobiledevice. The catalog test reads the purchases view model's category filters and popular
 * apps.
 */
using System.Formats.Tar;
using System.IO.Compression;
using AppBack.Infrastructure;
using AppBack.Models;
using AppBack.Services;
using AppBack.ViewModels;

namespace AppBack.Tests;

public class ToolsTests
{
    // The server's files/<path> serves <path> from its data folder.
    private static readonly string Files = TestEnvironment.ServerDir;
    /// <summary>
    /// The path mirrors a release download path, so a request for it under APPBACK_TOOLS_URL, which
    /// points at the server's files, lands on this file.
    /// </summary>
    private static readonly string IpatoolArchive =
        Path.Combine(Files, "majd/ipatool/releases/download/v2.1.4/ipatool-2.1.4-windows-amd64.tar.gz");
    private static readonly string LibimobiledeviceArchive = Path.Combine(Files,
        "libimobiledevice-win32/imobiledevice-net/releases/download/v1.3.17/libimobiledevice.1.2.1-r1122-win-x64.zip");

    [Fact]
    public async Task EnsureAllFetchesOnlyMissingToolsAndSavesPaths()
    {
        var settings = AppServices.Settings.Current;
        var tools = AppServices.Tools;
        using var restorePaths = TestEnvironment.UseStubTools();
        // The libimobiledevice tools unpack into this subfolder, unlike ipatool.
        var library = Path.Combine(AppPaths.Tools, "libimobiledevice");
        try
        {
            (settings.IpatoolPath, settings.IdeviceInstallerPath, settings.IdeviceIdPath, settings.IdeviceInfoPath) = (null, null, null, null);
            // No archive exists yet, so fetching fails and the error names ipatool.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => tools.EnsureAllAsync(null));
            Assert.Contains("ipatool", error.Message);

            Directory.CreateDirectory(Path.GetDirectoryName(IpatoolArchive)!);
            // The executable sits in bin/ under a versioned name, while the check below expects it
            // as ipatool.exe directly in AppPaths.Tools; its content "ipatool" shows which file
            // arrived.
            using (var tar = new TarWriter(new GZipStream(File.Create(IpatoolArchive), CompressionLevel.Fastest)))
            {
                tar.WriteEntry(new PaxTarEntry(TarEntryType.Directory, "bin/"));
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "bin/ipatool-2.1.4-windows-amd64.exe")
                    { DataStream = new MemoryStream("ipatool"u8.ToArray()) });
            }
            Directory.CreateDirectory(Path.GetDirectoryName(LibimobiledeviceArchive)!);
            // Each entry holds its own name as text, so reading it back shows which file landed
            // where.
            using (var zip = ZipFile.Open(LibimobiledeviceArchive, ZipArchiveMode.Create))
                foreach (var name in new[] { "ideviceinstaller.exe", "idevice_id.exe", "ideviceinfo.exe", "plist.dll" })
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(name);

            var progress = new Recorder<ToolProgress>();
            await tools.EnsureAllAsync(progress);
            Assert.Equal("ipatool", File.ReadAllText(Path.Combine(AppPaths.Tools, "ipatool.exe")));
            Assert.Equal("idevice_id.exe", File.ReadAllText(Path.Combine(library, "idevice_id.exe")));
            Assert.True(tools.HasIpatool && tools.HasLibimobiledevice);
            // Settings are reloaded from disk to prove the paths were saved, not only set in
            // memory.
            var saved = JsonStore.Load(AppPaths.SettingsFile, () => new AppSettings());
            Assert.Equal(Path.Combine(AppPaths.Tools, "ipatool.exe"), saved.IpatoolPath);
            Assert.Equal(Path.Combine(library, "ideviceinstaller.exe"), saved.IdeviceInstallerPath);
            Assert.Equal(Path.Combine(library, "ideviceinfo.exe"), saved.IdeviceInfoPath);
            // Each tool's progress reaches 100, and the last report is 100.
            Assert.Contains(progress.Values, p => p.Message.Contains("ipatool") && p.Percent == 100);
            Assert.Contains(progress.Values, p => p.Message.Contains("libimobiledevice") && p.Percent == 100);
            Assert.Equal(100, progress.Values[^1].Percent);

            // ipatool is in place, so only libimobiledevice is fetched again.
            File.Delete(IpatoolArchive);
            Directory.Delete(library, true);
            progress.Values.Clear();
            // With the archive deleted, a second fetch of ipatool would have nothing to download,
            // while the removed library must be fetched again.
            await tools.EnsureAllAsync(progress);
            Assert.True(tools.HasLibimobiledevice);
            Assert.DoesNotContain(progress.Values, p => p.Message.Contains("ipatool"));
        }
        finally
        {
            // Removes what the test unpacked and the archives it served; the using on the stub
            // tools then puts the old tool paths back.
            File.Delete(Path.Combine(AppPaths.Tools, "ipatool.exe"));
            if (Directory.Exists(library)) Directory.Delete(library, true);
            Directory.Delete(Path.Combine(Files, "majd"), true);
            Directory.Delete(Path.Combine(Files, "libimobiledevice-win32"), true);
        }
    }

    [Fact]
    public void CatalogCountsCategoriesAndSelectCategoryFiltersPopularApps()
    {
        var page = new PurchasesViewModel(AppServices.Ipatool, AppServices.Accounts, AppServices.Settings,
            AppServices.Installation, AppServices.DeviceState, AppServices.Log);
        // Four categories in this order, four popular apps each, with the first selected by
        // default.
        Assert.Equal(["social", "media", "games", "tools"], page.CategoryFilters.Select(f => f.Id));
        Assert.All(page.CategoryFilters, f => Assert.Equal(4, f.Count));
        Assert.True(page.CategoryFilters[0].IsSelected);
        Assert.Equal(["Telegram", "WhatsApp", "Instagram", "Viber"], page.PopularApps.Select(a => a.Name));

        // Selecting the third filter deselects the rest and leaves only its four apps.
        page.SelectCategoryCommand.Execute(page.CategoryFilters[2]);
        Assert.Equal([false, false, true, false], page.CategoryFilters.Select(f => f.IsSelected));
        Assert.Equal(4, page.PopularApps.Count);
        Assert.All(page.PopularApps, a => Assert.Equal("games", a.CategoryId));
        // The popular list holds 16 apps with distinct ids and bundle ids distinct regardless of
        // case, matching four categories of four.
        Assert.Equal(16, KnownApps.Popular.DistinctBy(a => a.Id).DistinctBy(a => a.BundleId.ToLowerInvariant()).Count());
        // An all-capitals bundle id still finds its app.
        Assert.Equal(686449807, KnownApps.FindByBundle("PH.TELEGRA.TELEGRAPH")?.Id);
    }
}
