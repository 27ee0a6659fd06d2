using AppBack.Infrastructure;
using AppBack.Models;

namespace AppBack.Services;

/// <summary>Результат входа в Apple ID.</summary>
public sealed record LoginOutcome(
    LoginStatus Status,
    string? Error = null,
    string? AccountName = null);

/// <summary>Результат скачивания приложения.</summary>
public sealed record DownloadOutcome(
    DownloadStatus Status,
    string? FilePath = null,
    string? Error = null);

// SKELETON (issue 4)
public enum LoginStatus { Success, TwoFactorRequired, Failed }

public enum DownloadStatus { Success, LicenseRequired, NotAuthenticated, Failed }

public sealed class IpatoolService(SettingsService settings, ToolsService tools)
{
    public Task<bool> HasSessionAsync(AppleAccount account, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<LoginOutcome> LoginAsync(AppleAccount account, string password, string? code, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<DownloadOutcome> DownloadAsync(AppleAccount account, StoreApp app, string outputPath, IProgress<string>? progress, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<(IReadOnlyList<PurchasedApp> Apps, int Total)> ListPurchasesAsync(AppleAccount account, int page, int pageSize, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task RevokeAsync(AppleAccount account) => throw new NotImplementedException();
}
