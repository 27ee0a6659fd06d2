using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using AppBack.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace AppBack.Services;

/// <summary>Данные устройства для списка в UI (отдельный объект = PropertyChanged на карточке).</summary>
public sealed partial class DeviceLicense : ObservableObject
{
    [ObservableProperty]
    private string udid = "";

    [ObservableProperty]
    private string name = "";

    [ObservableProperty]
    private string model = "";

    [ObservableProperty]
    private string iosVersion = "";

    [ObservableProperty]
    private int freeDownloadsLeft;

    [ObservableProperty]
    private int paidDownloadsLeft;

    [ObservableProperty]
    private bool unlimited;

    [ObservableProperty]
    private int totalDownloads;

    [ObservableProperty]
    private string lastSeen = "";

    /// <summary>
    /// -1 stands for unlimited, so check Unlimited or HasDownloads before showing this as a count.
    /// Negative sums clamp to 0; for example, free 2 and paid -5 gives 0.
    /// </summary>
    public int DownloadsLeft => Unlimited ? -1 : Math.Max(0, FreeDownloadsLeft + PaidDownloadsLeft);
    public bool HasDownloads => Unlimited || DownloadsLeft > 0;
    public string DownloadsText =>
        Unlimited ? "Скачивания: безлимит" : $"Скачиваний осталось: {DownloadsLeft}";

    /// <summary>
    /// Empty or blank parts are dropped, so no stray separators appear. The "iOS" prefix is added
    /// only when a version is set.
    /// </summary>
    public string DeviceLine =>
        string.Join(" · ", new[] { Name, Model, string.IsNullOrEmpty(IosVersion) ? null : $"iOS {IosVersion}" }
            .Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>
    /// A UDID longer than 12 characters shows its first 8 and last 4 around an ellipsis. Shorter
    /// ones show in full.
    /// </summary>
    public string ShortUdid => Udid.Length > 12
        ? $"{Udid[..8]}…{Udid[^4..]}"
        : Udid;

    /// <summary>
    /// Null strings from the DTO keep the current values, and a blank UDID is ignored. The counters
    /// and Unlimited are always overwritten.
    /// </summary>
    public void Apply(LicenseService.DeviceDto dto)
    {
        if (!string.IsNullOrWhiteSpace(dto.Udid))
            Udid = dto.Udid;

        Name = dto.Name ?? Name;
        Model = dto.Model ?? Model;
        IosVersion = dto.IosVersion ?? IosVersion;
        FreeDownloadsLeft = dto.FreeDownloadsLeft;
        PaidDownloadsLeft = dto.PaidDownloadsLeft;
        Unlimited = dto.Unlimited;
        TotalDownloads = dto.TotalDownloads;
    }

    /// <summary>
    /// The computed properties have no backing field, so their change must be raised here whenever
    /// an input changes.
    /// </summary>
    private void NotifyTotals()
    {
        OnPropertyChanged(nameof(DownloadsLeft));
        OnPropertyChanged(nameof(HasDownloads));
        OnPropertyChanged(nameof(DownloadsText));
    }

    partial void OnNameChanged(string value) => OnPropertyChanged(nameof(DeviceLine));

    partial void OnModelChanged(string value) => OnPropertyChanged(nameof(DeviceLine));

    partial void OnIosVersionChanged(string value) => OnPropertyChanged(nameof(DeviceLine));

    partial void OnFreeDownloadsLeftChanged(int value) => NotifyTotals();

    partial void OnPaidDownloadsLeftChanged(int value) => NotifyTotals();

    partial void OnUnlimitedChanged(bool value) => NotifyTotals();
}

public sealed record ConsumeResult(
    bool Allowed,
    bool PaymentRequired,
    string? Message,
    IReadOnlyList<TariffInfo> Tariffs);

public sealed record PaymentStart(bool Success, int PaymentId, string? ConfirmationUrl, string? Error);

public sealed record PaymentCheck(bool Paid, string Status, IReadOnlyList<TariffInfo> Tariffs);

/// <summary>A download package as the server sells it; ToString is the line the payment list shows.</summary>
public sealed record TariffInfo(int Id, string Title, int Downloads, decimal Price)
{
    public override string ToString() => $"{Title} — скачиваний: {Downloads}, {Price:0.##} ₽";
}

/// <summary>
/// The per-phone download allowance and its payments, kept on the app's server (APPBACK_SERVER_URL,
/// read on every call, else http://localhost:5080/).
/// </summary>
public sealed partial class LicenseService : ObservableObject
{
    /// <summary>A phone as the server sends it (camelCase JSON).</summary>
    public sealed class DeviceDto
    {
        public string? Udid { get; set; }
        public string? Name { get; set; }
        public string? Model { get; set; }
        public string? IosVersion { get; set; }
        public int FreeDownloadsLeft { get; set; }
        public int PaidDownloadsLeft { get; set; }
        public bool Unlimited { get; set; }
        public int TotalDownloads { get; set; }
    }

    private sealed record DownloadReply(bool Allowed, bool PaymentRequired, string? Message, List<TariffInfo>? Tariffs, DeviceDto? Device);

    private sealed record PaymentReply(int PaymentId, string? ConfirmationUrl, string? Error);

    private sealed record PaymentStatusReply(bool Paid, string? Status, List<TariffInfo>? Tariffs);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    [ObservableProperty]
    private DeviceLicense? current;

    [ObservableProperty]
    private IReadOnlyList<TariffInfo> tariffs = Array.Empty<TariffInfo>();

    public string DownloadsText => Current?.DownloadsText ?? "Подключите iPhone, чтобы увидеть остаток скачиваний";

    /// <summary>The server base address; tests point it at their stand-in through the environment.</summary>
    public static Uri ServerUri(string path) =>
        new(new Uri(Environment.GetEnvironmentVariable("APPBACK_SERVER_URL") is { Length: > 0 } url ? url : "http://localhost:5080/"), path);

    public async Task<IReadOnlyList<TariffInfo>> LoadTariffsAsync()
    {
        Tariffs = await Http.GetFromJsonAsync<List<TariffInfo>>(ServerUri("api/tariffs")) ?? [];
        return Tariffs;
    }

    /// <summary>Registers the phone (the server keeps its counters) and makes it Current.</summary>
    public async Task RegisterAsync(AppBack.Models.IosDevice device)
    {
        var response = await Http.PostAsJsonAsync(ServerUri("api/devices/register"),
            new { device.Udid, device.Name, device.Model, device.IosVersion });
        response.EnsureSuccessStatusCode();
        SetCurrent(await response.Content.ReadFromJsonAsync<DeviceDto>());
    }

    /// <summary>
    /// Re-reads Current from the server. Callers fire and forget, so a failure keeps the last known
    /// values.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (Current is not { } license) return;
        try
        {
            SetCurrent(await Http.GetFromJsonAsync<DeviceDto>(ServerUri("api/devices/" + Uri.EscapeDataString(license.Udid))));
        }
        catch (Exception)
        {
        }
    }

    public bool CanDownloadNow() => Current?.HasDownloads == true;

    /// <summary>Takes one download off the phone's allowance; a refusal carries the tariffs to buy.</summary>
    public async Task<ConsumeResult> ConsumeAsync(long appId, string appName)
    {
        var response = await Http.PostAsJsonAsync(ServerUri("api/downloads"), new { udid = Current?.Udid, appId, appName });
        var reply = await response.Content.ReadFromJsonAsync<DownloadReply>();
        if (reply!.Device != null) SetCurrent(reply.Device);
        return new ConsumeResult(reply.Allowed, reply.PaymentRequired, reply.Message, reply.Tariffs ?? []);
    }

    /// <summary>Starts a payment for Current; failures come back as a value, never thrown.</summary>
    public async Task<PaymentStart> CreatePaymentAsync(int tariffId)
    {
        if (Current is not { } license)
            return new PaymentStart(false, 0, null, "Подключите iPhone: оплата привязана к устройству.");
        try
        {
            var response = await Http.PostAsJsonAsync(ServerUri("api/payments"), new { license.Udid, tariffId });
            var reply = await response.Content.ReadFromJsonAsync<PaymentReply>();
            return reply!.Error == null && response.IsSuccessStatusCode
                ? new PaymentStart(true, reply.PaymentId, reply.ConfirmationUrl, null)
                : new PaymentStart(false, 0, null, reply.Error ?? "Сервер отклонил платёж.");
        }
        catch (Exception ex)
        {
            return new PaymentStart(false, 0, null, "Не удалось создать платёж: " + ex.Message);
        }
    }

    /// <summary>
    /// Asks whether the payment went through; a paid one refreshes Current with the credited
    /// downloads. Failures come back as unpaid, never thrown.
    /// </summary>
    public async Task<PaymentCheck> CheckPaymentAsync(int paymentId)
    {
        try
        {
            var reply = await Http.GetFromJsonAsync<PaymentStatusReply>(ServerUri("api/payments/" + paymentId));
            if (reply!.Paid) await RefreshAsync();
            return new PaymentCheck(reply.Paid, reply.Status ?? "", reply.Tariffs ?? []);
        }
        catch (Exception)
        {
            return new PaymentCheck(false, "error", []);
        }
    }

    /// <summary>
    /// The same phone keeps its DeviceLicense object so bound cards update in place; another phone
    /// gets a new one.
    /// </summary>
    private void SetCurrent(DeviceDto? dto)
    {
        var license = Current != null && Current.Udid == dto!.Udid ? Current : new DeviceLicense();
        license.Apply(dto!);
        license.LastSeen = DateTime.Now.ToString("g");
        Current = license;
        OnPropertyChanged(nameof(DownloadsText));
    }
}
