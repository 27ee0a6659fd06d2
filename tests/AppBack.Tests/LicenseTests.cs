/*
 * Exercises the license service and the update checker against the local server that
 * TestEnvironment starts. The license service is shared, so each test registers a phone with a
 * random UDID, which starts with no downloads left.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using AppBack.Models;
using AppBack.Services;

namespace AppBack.Tests;

public class LicenseTests
{
    private static IosDevice NewPhone() =>
        new() { Udid = Guid.NewGuid().ToString("N"), Name = "iPhone Тест", Model = "iPhone 13", IosVersion = "17.5" };

    [Fact]
    public async Task DownloadsNeedAPaymentThatOnlyTheServerSettles()
    {
        var license = AppServices.License;
        var phone = NewPhone();
        var changed = new List<string?>();
        // Records changed property names to show registration announces DownloadsText.
        license.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        await license.RegisterAsync(phone);
        Assert.Equal(phone.Udid, license.Current!.Udid);
        Assert.NotEmpty(license.Current.LastSeen);
        Assert.Contains(nameof(license.DownloadsText), changed);
        Assert.Equal("Скачиваний осталось: 0", license.DownloadsText);
        Assert.False(license.CanDownloadNow());

        // With nothing left, a download is refused as needing payment, and the tariffs to choose
        // from come with the refusal.
        var refused = await license.ConsumeAsync(389801252, "Instagram");
        Assert.False(refused.Allowed);
        Assert.True(refused.PaymentRequired);
        Assert.NotEmpty(refused.Tariffs);

        var tariff = (await license.LoadTariffsAsync())[0];
        var payment = await license.CreatePaymentAsync(tariff.Id);
        Assert.True(payment.Success);
        Assert.StartsWith(TestEnvironment.ServerUrl, payment.ConfirmationUrl);
        // The payment stays pending and downloads stay blocked until the server itself marks it
        // paid.
        var pending = await license.CheckPaymentAsync(payment.PaymentId);
        Assert.False(pending.Paid);
        Assert.Equal("pending", pending.Status);
        Assert.False(license.CanDownloadNow());

        // Settles the payment on the server side; only then does the client see it paid and the
        // tariff's download count added.
        Assert.True(TestEnvironment.Server.MarkPaid(payment.PaymentId));
        Assert.True((await license.CheckPaymentAsync(payment.PaymentId)).Paid);
        Assert.Equal(tariff.Downloads, license.Current.DownloadsLeft);
        Assert.True(license.CanDownloadNow());

        Assert.True((await license.ConsumeAsync(389801252, "Instagram")).Allowed);
        // Each allowed download takes one from the balance.
        Assert.Equal(tariff.Downloads - 1, license.Current.DownloadsLeft);
    }

    [Fact]
    public async Task PaymentFailuresComeBackAsValues()
    {
        var license = AppServices.License;
        await license.RegisterAsync(NewPhone());
        // An unknown tariff comes back as an error value, not an exception.
        var unknownTariff = await license.CreatePaymentAsync(999);
        Assert.False(unknownTariff.Success);
        Assert.Equal("Нет такого тарифа.", unknownTariff.Error);

        // Port 0 lets the system pick a free port; stopping the listener leaves it closed, so
        // connections to it are refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The service is expected to read this variable on each call, so from here on requests go
        // to the closed port.
        Environment.SetEnvironmentVariable("APPBACK_SERVER_URL", $"http://127.0.0.1:{closedPort}/");
        try
        {
            var start = await license.CreatePaymentAsync(1);
            Assert.False(start.Success);
            Assert.StartsWith("Не удалось создать платёж", start.Error);
            Assert.False((await license.CheckPaymentAsync(1)).Paid);
        }
        finally
        {
            // Restored even on failure, or later tests would lose the server.
            Environment.SetEnvironmentVariable("APPBACK_SERVER_URL", TestEnvironment.ServerUrl);
        }
    }

    [Fact]
    public async Task UpdateOffersOnlyANewerReleaseAndDownloadsIt()
    {
        var releases = Path.Combine(TestEnvironment.ServerDir, "releases");
        Directory.CreateDirectory(releases);
        try
        {
            var updates = new UpdateService();
            // No releases yet, so no update.
            Assert.Null(await updates.CheckAsync());
            // A release of the running version is not offered; only a newer one is.
            File.WriteAllBytes(Path.Combine(releases, $"AppBack-{UpdateService.CurrentVersion}.zip"), [1]);
            Assert.Null(await updates.CheckAsync());

            // Random bytes make the byte-for-byte check on the downloaded file meaningful.
            var bytes = RandomNumberGenerator.GetBytes(300_000);
            File.WriteAllBytes(Path.Combine(releases, "AppBack-1.10.0.zip"), bytes);
            var update = await updates.CheckAsync();
            Assert.Equal("1.10.0", update!.Version);
            Assert.Equal(TestEnvironment.ServerUrl + "files/releases/AppBack-1.10.0.zip", update.Url);

            var progress = new Recorder<double>();
            var zip = await updates.DownloadAsync(update, progress);
            var reported = progress.Values;
            Assert.Equal(bytes, File.ReadAllBytes(zip));
            // Progress is a fraction from 0 to 1 and ends at exactly 1.
            Assert.All(reported, p => Assert.InRange(p, 0, 1));
            Assert.Equal(1, reported[^1]);
        }
        finally
        {
            // Removing the folder keeps later update checks from seeing these releases.
            Directory.Delete(releases, true);
        }
    }
}
