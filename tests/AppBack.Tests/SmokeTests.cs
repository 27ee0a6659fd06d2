namespace AppBack.Tests;

public class SmokeTests
{
    [Fact]
    public void SettingsLoad() => Assert.NotNull(AppBack.Services.AppServices.Settings.Current);
}
