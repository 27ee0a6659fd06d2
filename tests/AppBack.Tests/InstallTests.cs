/*
 * Runs DownloadAndInstallAsync end to end. The constructor clears the active account and writes
 * the ipatool store and an empty phone in device.json; each test adds the accounts it needs, and
 * Dispose removes them, restores the active account id and tool paths and deletes device.json.
 * Accounts go into the shared AppServices.Accounts, so the _added list is what keeps them from
 * reaching later tests.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using AppBack.Models;
using AppBack.Services;

namespace AppBack.Tests;

/// <summary>
/// The install job end to end: InstallationService through the ipatool and iPhone stand-ins.
/// </summary>
public sealed class InstallTests : IDisposable
{
    /// <summary>
    /// The live settings object, so clearing ActiveAccountId here changes what the services read.
    /// </summary>
    private readonly AppSettings _settings = AppServices.Settings.Current;
    private readonly string? _activeBefore;
    private readonly IDisposable _tools = TestEnvironment.UseStubTools();
    private readonly string _deviceFile = Path.Combine(TestEnvironment.DeviceDir, "device.json");
    private readonly IosDevice _phone = new() { Udid = "00008101-INSTALLTEST0001", Name = "iPhone Анны" };
    private readonly List<AppleAccount> _added = [];

    public InstallTests()
    {
        _activeBefore = _settings.ActiveAccountId;
        _settings.ActiveAccountId = null;
        AppServices.Settings.Save();
        // Two accounts, only the first with a password that logs in and a purchase of app 1001;
        // app 1001 is paid and app 1002 is free.
        File.WriteAllText(TestEnvironment.IpatoolStore, JsonSerializer.Serialize(new
        {
            accounts = new object[]
            {
                new { email = "ann@example.com", password = "secret", name = "Ann", purchases = new[] { new { id = 1001, date = "2024-02-01" } } },
                new { email = "bob@example.com", password = "pw", name = "Bob" },
            },
            apps = new object[]
            {
                new { id = 1001, bundleID = "com.example.weather", name = "Погода Pro", version = "2.1", price = 1.99 },
                new { id = 1002, bundleID = "com.example.notes", name = "Notes", version = "1.0", price = 0 },
            },
        }));
        // The phone starts with no apps, so PhoneAppsAsync lists only what a test installs.
        File.WriteAllText(_deviceFile, JsonSerializer.Serialize(new
        {
            udid = _phone.Udid, name = _phone.Name, productType = "iPhone14,2", productVersion = "17.5", serialNumber = "F2LX", apps = Array.Empty<object>(),
        }));
    }

    public void Dispose()
    {
        foreach (var account in _added) AppServices.Accounts.Remove(account.Id);
        _settings.ActiveAccountId = _activeBefore;
        _tools.Dispose();
        File.Delete(_deviceFile);
    }

    /// <summary>
    /// A null password adds the account without logging in, leaving it with no session; with a
    /// password the login must succeed before the account is added.
    /// </summary>
    private async Task<AppleAccount> AddAsync(string email, string? password)
    {
        var account = new AppleAccount { Email = email };
        if (password is not null)
            Assert.Equal(LoginStatus.Success, (await AppServices.Ipatool.LoginAsync(account, password, null)).Status);
        AppServices.Accounts.AddExisting(account);
        _added.Add(account);
        return account;
    }

    /// <summary>
    /// Fixes the remaining arguments so each test varies only the app, device, preferred account
    /// and the beforeDownload check.
    /// </summary>
    private static Task<InstallOutcome> InstallAsync(StoreApp app, IosDevice? device, AppleAccount? preferred = null, Func<Task<bool>>? beforeDownload = null) =>
        AppServices.Installation.DownloadAndInstallAsync(app, device, null, default, preferred, beforeDownload);

    private async Task<IReadOnlyList<InstalledApp>> PhoneAppsAsync() => await AppServices.Devices.GetInstalledAppsAsync(_phone.Udid);

    [Fact]
    public async Task InstallsByIdOrByBundleIdAloneAndRemovesTheIpa()
    {
        var ann = await AddAsync("ann@example.com", "secret");

        var outcome = await InstallAsync(new StoreApp { Id = 1001, BundleId = "com.example.weather", Name = "Погода Pro" }, _phone);
        Assert.True(outcome is { Success: true, Installed: true, Downloaded: true }, outcome.Message);
        Assert.Equal("ann@example.com", outcome.AccountEmail);
        // The saved file name is expected to keep only the word Pro from the name, then the app id
        // and the first 8 characters of the account id: for id 1001 and an account id starting
        // abcd1234, Pro_1001_abcd1234.ipa.
        Assert.Matches(new Regex($"^Pro_1001_{ann.Id[..8]}\\.ipa$"), Path.GetFileName(outcome.FilePath));
        // The package is deleted once installed.
        Assert.False(File.Exists(outcome.FilePath));

        // No store id, only a bundle id, and the free app is still found and installed.
        outcome = await InstallAsync(new StoreApp { BundleId = "com.example.notes", Name = "Notes" }, _phone);
        Assert.True(outcome.Installed, outcome.Message);
        // The phone lists both apps in install order.
        Assert.Equal(["com.example.weather", "com.example.notes"], (await PhoneAppsAsync()).Select(a => a.BundleId));
    }

    [Fact]
    public async Task SkipsAnAccountWithoutSessionOrPasswordAndUsesTheNext()
    {
        var bob = await AddAsync("bob@example.com", null);
        await AddAsync("ann@example.com", "secret");

        // The preferred account has neither session nor password, so the installer must pass over
        // it to the next account.
        var outcome = await InstallAsync(new StoreApp { Id = 1001, Name = "Погода Pro" }, _phone, preferred: bob);

        Assert.True(outcome.Installed, outcome.Message);
        Assert.Equal("ann@example.com", outcome.AccountEmail);
    }

    [Fact]
    public async Task WithoutAPhoneTheDownloadIsCountedButNotKept()
    {
        await AddAsync("ann@example.com", "secret");

        var outcome = await InstallAsync(new StoreApp { Id = 1001, Name = "Погода Pro" }, null);

        // Without a phone the package is still downloaded, so Downloaded is true, but the outcome
        // fails and the file is removed.
        Assert.True(outcome is { Success: false, Installed: false, Downloaded: true });
        Assert.Equal("Скачивание возможно только при подключённом iPhone.", outcome.Message);
        Assert.False(File.Exists(outcome.FilePath));
    }

    [Fact]
    public async Task StopsBeforeDownloadingWithoutAccountsOrWhenRefused()
    {
        var app = new StoreApp { Id = 1001, Name = "Погода Pro" };
        // With no accounts the job stops at once with a message asking to add one first.
        Assert.StartsWith("Сначала добавьте", (await InstallAsync(app, _phone)).Message);

        await AddAsync("ann@example.com", "secret");
        // beforeDownload returning false cancels before anything is fetched or installed.
        var outcome = await InstallAsync(app, _phone, beforeDownload: () => Task.FromResult(false));

        Assert.Equal("Скачивание отменено.", outcome.Message);
        Assert.False(outcome.Downloaded);
        Assert.Empty(await PhoneAppsAsync());
    }
}
