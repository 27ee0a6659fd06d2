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

// SKELETON (issue 6)
public sealed record TariffInfo(int Id, string Title, int Downloads, decimal Price);

public sealed partial class LicenseService : ObservableObject
{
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

    public DeviceLicense? Current => throw new NotImplementedException();
    public string DownloadsText => throw new NotImplementedException();
    public IReadOnlyList<TariffInfo> Tariffs => throw new NotImplementedException();
    public Task<IReadOnlyList<TariffInfo>> LoadTariffsAsync() => throw new NotImplementedException();
    public Task RegisterAsync(AppBack.Models.IosDevice device) => throw new NotImplementedException();
    public Task RefreshAsync() => throw new NotImplementedException();
    public bool CanDownloadNow() => throw new NotImplementedException();
    public Task<ConsumeResult> ConsumeAsync(long appId, string appName) => throw new NotImplementedException();
    public Task<PaymentStart> CreatePaymentAsync(int tariffId) => throw new NotImplementedException();
    public Task<PaymentCheck> CheckPaymentAsync(int paymentId) => throw new NotImplementedException();
}
