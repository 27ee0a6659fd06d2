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
