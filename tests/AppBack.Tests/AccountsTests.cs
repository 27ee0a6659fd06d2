using System.IO.Compression;
using System.Text.Json;
using AppBack.Infrastructure;
using AppBack.Models;
using AppBack.Services;
using AppBack.ViewModels;

namespace AppBack.Tests;

/// <summary>Apple IDs and the App Store through AppServices, against the ipatool stand-in.</summary>
public sealed class AccountsTests : IDisposable
{
    /// <summary>
    /// The settings object Current gives at construction; tests change AllowFreePurchase through
    /// this reference, and Dispose writes the kept values back onto it.
    /// </summary>
    private readonly AppSettings _saved = AppServices.Settings.Current;
    /// <summary>
    /// Copied in the constructor before any test touches the settings.
    /// </summary>
    private readonly (string? Active, bool FreePurchase) _before;
    /// <summary>
    /// A field initializer, so it runs before the constructor body writes the store; Dispose
    /// releases it last.
    /// </summary>
    private readonly IDisposable _tools = TestEnvironment.UseStubTools();
    /// <summary>
    /// Accounts this test put into AppServices.Accounts, so Dispose removes only those.
    /// </summary>
    private readonly List<AppleAccount> _added = [];
    private int _changes;

    public AccountsTests()
    {
        _before = (_saved.ActiveAccountId, _saved.AllowFreePurchase);
        AppServices.Accounts.Changed += OnChanged;
        // Ann owns apps 1 to 5, bought on successive days, so app 1 is newest (Jan 5) and app 5
        // oldest (Jan 1); Bob needs the auth code. Apps 1 to 6 cost 0.99 and only app 7 is free.
        File.WriteAllText(TestEnvironment.IpatoolStore, JsonSerializer.Serialize(new
        {
            accounts = new object[]
            {
                new { email = "ann@example.com", password = "secret", name = "Ann Smith", purchases = new[]
                {
                    new { id = 1, date = "2024-01-05" }, new { id = 2, date = "2024-01-04" }, new { id = 3, date = "2024-01-03" },
                    new { id = 4, date = "2024-01-02" }, new { id = 5, date = "2024-01-01" },
                } },
                new { email = "bob@example.com", password = "pw", authCode = "123456", name = "Bob" },
            },
            apps = Enumerable.Range(1, 7).Select(id => new { id, bundleID = $"com.example.app{id}", name = $"App {id}", version = "1.0", price = id == 7 ? 0 : 0.99 }),
        }));
    }

    private void OnChanged() => _changes++;

    public void Dispose()
    {
        AppServices.Accounts.Changed -= OnChanged;
        foreach (var account in _added) AppServices.Accounts.Remove(account.Id);
        (_saved.ActiveAccountId, _saved.AllowFreePurchase) = _before;
        _tools.Dispose();
    }

    /// <summary>What LoginWindow does: sign in, then save the account with its protected password.</summary>
    private async Task<AppleAccount> AddAsync(string email, string password, string? code = null)
    {
        var account = new AppleAccount { Email = email };
        // The login comes before the save, and the assertion stops the test there if it fails, so
        // a failed sign-in is never stored.
        var outcome = await AppServices.Ipatool.LoginAsync(account, password, code);
        Assert.Equal(LoginStatus.Success, outcome.Status);
        account.DisplayName = outcome.AccountName;
        account.ProtectedPassword = SettingsService.Protect(password);
        AppServices.Accounts.AddExisting(account);
        _added.Add(account);
        return account;
    }

    [Fact]
    public async Task AddingAnAccountChecksPasswordAndCodeAndStoresProtectedPassword()
    {
        var wrong = await AppServices.Ipatool.LoginAsync(new AppleAccount { Email = "ann@example.com" }, "nope", null);
        Assert.Equal(LoginStatus.Failed, wrong.Status);
        Assert.Equal("failed to log in: the Apple ID or password is incorrect", wrong.Error);

        var ann = await AddAsync("ann@example.com", "secret");
        Assert.Equal("Ann Smith", ann.DisplayName);
        // The failed login raised no Changed event and AddExisting raised exactly one, so the
        // count is 1.
        Assert.Equal(1, _changes);
        // A separate AccountsService finds the saved account, here from an upper-case email, so
        // the lookup ignores case.
        var stored = new AccountsService().FindByEmail("ANN@example.com")!;
        Assert.Equal(ann.Id, stored.Id);
        // Only the protected form is stored; GetPassword turns it back into the plain password.
        Assert.DoesNotContain("secret", stored.ProtectedPassword);
        Assert.Equal("secret", AppServices.Accounts.GetPassword(stored));

        var bob = new AppleAccount { Email = "bob@example.com" };
        Assert.Equal(LoginStatus.TwoFactorRequired, (await AppServices.Ipatool.LoginAsync(bob, "pw", null)).Status);
        Assert.Equal(LoginStatus.Success, (await AppServices.Ipatool.LoginAsync(bob, "pw", "123456")).Status);
    }

    [Fact]
    public async Task RefreshShowsSessionsAndActivateSavesTheActiveAccount()
    {
        var ann = await AddAsync("ann@example.com", "secret");
        var bob = new AppleAccount { Email = "bob@example.com" };
        AppServices.Accounts.AddExisting(bob);
        _added.Add(bob);
        var model = new AccountsViewModel(AppServices.Accounts, AppServices.Settings, AppServices.Ipatool, AppServices.Log);

        await model.RefreshAsync();
        var bobRow = model.Rows.Single(r => r.Account.Id == bob.Id);
        // Ann signed in through AddAsync and still has a session; Bob was only added and never
        // signed in.
        Assert.Equal("Сессия активна", model.Rows.Single(r => r.Account.Id == ann.Id).SessionText);
        Assert.Equal("Нужно войти", bobRow.SessionText);

        // Reset so that only the activation's Changed event is counted.
        _changes = 0;
        model.ActivateCommand.Execute(bobRow);
        Assert.Equal(1, _changes);
        Assert.True(bobRow.IsActive);
        // Loads the settings file itself, so this shows that activation wrote Bob's id to storage
        // and did not just change it in memory.
        Assert.Equal(bob.Id, JsonStore.Load(AppPaths.SettingsFile, () => new AppSettings()).ActiveAccountId);
    }

    [Fact]
    public async Task RevokeAndRemoveLeaveNeitherSessionNorAccount()
    {
        var ann = await AddAsync("ann@example.com", "secret");
        await AppServices.Ipatool.RevokeAsync(ann);
        AppServices.Accounts.Remove(ann.Id);

        Assert.False(await AppServices.Ipatool.HasSessionAsync(ann));
        Assert.Null(AppServices.Accounts.FindByEmail("ann@example.com"));
        // A separate service confirms that the removal was saved, not only made in the shared
        // instance.
        Assert.Null(new AccountsService().FindByEmail("ann@example.com"));
    }

    [Fact]
    public async Task ListPurchasesGivesOnePageAndTheTotalAndFailsSignedOut()
    {
        var ann = await AddAsync("ann@example.com", "secret");

        var (apps, total) = await AppServices.Ipatool.ListPurchasesAsync(ann, 2, 2, CancellationToken.None);
        Assert.Equal(5, total);
        Assert.Equal(["com.example.app3", "com.example.app4"], apps.Select(a => a.BundleId));
        Assert.Equal(new DateTimeOffset(2024, 1, 3, 0, 0, 0, TimeSpan.Zero), apps[0].PurchaseDate);

        await AppServices.Ipatool.RevokeAsync(ann);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => AppServices.Ipatool.ListPurchasesAsync(ann, 1, 2, CancellationToken.None));
        Assert.Equal("not logged in", error.Message);
    }

    [Fact]
    public async Task DownloadNeedsAPurchaseOrAFreeAppWithPurchaseAllowed()
    {
        var ann = await AddAsync("ann@example.com", "secret");
        var output = Path.Combine(AppPaths.Ipa, "free.ipa");
        var progress = new Recorder<string>();
        // Names app 7 only by bundle id; the second call below names app 6 only by id.
        var free = new StoreApp { Id = 0, BundleId = "com.example.app7" };

        _saved.AllowFreePurchase = false;
        // With free purchase off, the unowned free app is refused.
        Assert.Equal(DownloadStatus.LicenseRequired, (await AppServices.Ipatool.DownloadAsync(ann, free, output, null, default)).Status);
        _saved.AllowFreePurchase = true;
        // Even with free purchase on, app 6 costs 0.99 and is not owned, so it is still refused.
        Assert.Equal(DownloadStatus.LicenseRequired, (await AppServices.Ipatool.DownloadAsync(ann, new StoreApp { Id = 6 }, output, null, default)).Status);
        var done = await AppServices.Ipatool.DownloadAsync(ann, free, output, progress, default);
        Assert.Equal((DownloadStatus.Success, output), (done.Status, done.FilePath));
        Assert.NotEmpty(progress.Values);
        using (var zip = ZipFile.OpenRead(output))
            Assert.Contains("com.example.app7", new StreamReader(zip.GetEntry("Payload/App 7.app/Info.plist")!.Open()).ReadToEnd());
        File.Delete(output);

        await AppServices.Ipatool.RevokeAsync(ann);
        // App 7 is now recorded as bought, but once signed out, the download fails as
        // unauthenticated.
        Assert.Equal(DownloadStatus.NotAuthenticated, (await AppServices.Ipatool.DownloadAsync(ann, free, output, null, default)).Status);
    }
}
