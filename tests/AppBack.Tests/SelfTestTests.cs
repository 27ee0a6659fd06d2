/*
 * Runs the self-test with the stub tools, expecting 0 and no failure in selftest.log, then with
 * the ipatool path on a missing file, expecting 1 and a failure line naming ipatool.
 */
using AppBack.Infrastructure;
using AppBack.Services;

namespace AppBack.Tests;

public class SelfTestTests
{
    [Fact]
    public async Task PassesWithTheToolsAndNamesTheMissingOne()
    {
        using var tools = TestEnvironment.UseStubTools();
        var report = Path.Combine(AppPaths.Logs, "selftest.log");
        Assert.Equal(0, await SelfTest.RunAsync());
        Assert.DoesNotContain("[FAIL", File.ReadAllText(report));

        AppServices.Settings.Current.IpatoolPath = Path.Combine(TestEnvironment.Root, "missing", "ipatool");
        Assert.Equal(1, await SelfTest.RunAsync());
        Assert.Contains("[FAIL] Загрузчик App Store (ipatool) найден", File.ReadAllLines(report));
    }
}
