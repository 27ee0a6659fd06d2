using AppBack.Infrastructure;
using AppBack.Services;

namespace AppBack.Tests;

public class SelfTestTests
{
    [Fact]
    public async Task PassesWithTheToolsAndNamesTheMissingOne()
    {
        var settings = AppServices.Settings.Current;
        var before = (settings.IpatoolPath, settings.IdeviceIdPath, settings.IdeviceInfoPath, settings.IdeviceInstallerPath);
        var report = Path.Combine(AppPaths.Logs, "selftest.log");
        try
        {
            (settings.IpatoolPath, settings.IdeviceIdPath, settings.IdeviceInfoPath, settings.IdeviceInstallerPath) =
                (TestEnvironment.Tool("ipatool"), TestEnvironment.Tool("idevice_id"), TestEnvironment.Tool("ideviceinfo"), TestEnvironment.Tool("ideviceinstaller"));
            Assert.Equal(0, await SelfTest.RunAsync());
            Assert.DoesNotContain("[FAIL", File.ReadAllText(report));

            settings.IpatoolPath = Path.Combine(TestEnvironment.Root, "missing", "ipatool");
            Assert.Equal(1, await SelfTest.RunAsync());
            Assert.Contains("[FAIL] Загрузчик App Store (ipatool) найден", File.ReadAllLines(report));
        }
        finally
        {
            (settings.IpatoolPath, settings.IdeviceIdPath, settings.IdeviceInfoPath, settings.IdeviceInstallerPath) = before;
            AppServices.Settings.Save();
        }
    }
}
