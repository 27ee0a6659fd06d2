using System.Text.Json;
using System.Text.Json.Nodes;
using AppBack.Helpers;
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

/// <summary>How a sign-in ended.</summary>
public enum LoginStatus { Success, TwoFactorRequired, Failed }

/// <summary>How a download ended.</summary>
public enum DownloadStatus { Success, LicenseRequired, NotAuthenticated, Failed }

/// <summary>
/// Drives ipatool: each account has its own home folder under AppPaths.Profiles, so sessions never
/// mix. Every call is non-interactive with JSON output; the last JSON line with "success" is the
/// answer, "error" carries the failure, and stderr lines are progress text.
/// </summary>
public sealed class IpatoolService(SettingsService settings, ToolsService tools)
{
    public async Task<bool> HasSessionAsync(AppleAccount account, CancellationToken cancellationToken = default) =>
        (await RunAsync(account, ["auth", "info"], null, cancellationToken)).Success;

    /// <summary>An error asking for the 2FA code gives TwoFactorRequired; any other is Failed with the tool's message.</summary>
    public async Task<LoginOutcome> LoginAsync(AppleAccount account, string password, string? code, CancellationToken cancellationToken = default)
    {
        List<string> arguments = ["auth", "login", "--email", account.Email, "--password", password];
        if (!string.IsNullOrEmpty(code)) arguments.AddRange(["--auth-code", code]);
        var answer = await RunAsync(account, arguments, null, cancellationToken);
        if (answer.Success) return new LoginOutcome(LoginStatus.Success, AccountName: (string?)answer.Json!["name"]);
        return new LoginOutcome(answer.Error.Contains("2FA code is required", StringComparison.OrdinalIgnoreCase)
            ? LoginStatus.TwoFactorRequired : LoginStatus.Failed, answer.Error);
    }

    /// <summary>
    /// Asks by app id, or by bundle id when the id is 0; with AllowFreePurchase a free app not yet
    /// owned is bought on the way.
    /// </summary>
    public async Task<DownloadOutcome> DownloadAsync(AppleAccount account, StoreApp app, string outputPath, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        List<string> arguments = app.Id != 0 ? ["download", "--app-id", app.Id.ToString()] : ["download", "--bundle-identifier", app.BundleId];
        arguments.AddRange(["--output", outputPath]);
        if (settings.Current.AllowFreePurchase) arguments.Add("--purchase");
        var answer = await RunAsync(account, arguments, progress, cancellationToken);
        if (answer.Success) return new DownloadOutcome(DownloadStatus.Success, (string?)answer.Json!["output"]);
        var status = answer.Error.Contains("license is required", StringComparison.OrdinalIgnoreCase) ? DownloadStatus.LicenseRequired
            : answer.Error.Contains("not logged in", StringComparison.OrdinalIgnoreCase)
              || answer.Error.Contains("password token is expired", StringComparison.OrdinalIgnoreCase) ? DownloadStatus.NotAuthenticated
            : DownloadStatus.Failed;
        return new DownloadOutcome(status, Error: answer.Error);
    }

    /// <summary>One page (from 1) of the account's purchases and their total; a failure throws with the tool's message.</summary>
    public async Task<(IReadOnlyList<PurchasedApp> Apps, int Total)> ListPurchasesAsync(AppleAccount account, int page, int pageSize, CancellationToken cancellationToken)
    {
        var answer = await RunAsync(account, ["purchases", "--page", page.ToString(), "--limit", pageSize.ToString()], null, cancellationToken);
        if (!answer.Success) throw new InvalidOperationException(answer.Error);
        var list = answer.Json.Deserialize<PurchaseList>(JsonOptions)!;
        return (list.Apps.Select(p => new PurchasedApp
        {
            Id = p.Id, BundleId = p.BundleId ?? "", Name = p.Name ?? "", Version = p.Version ?? "", PurchaseDate = p.PurchaseDate,
        }).ToList(), list.Total);
    }

    public Task RevokeAsync(AppleAccount account) => RunAsync(account, ["auth", "revoke"], null, CancellationToken.None);

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private sealed record Purchase(long Id, string? BundleId, string? Name, string? Version, DateTimeOffset? PurchaseDate);

    private sealed record PurchaseList(int Total, List<Purchase> Apps);

    /// <summary>What one call answered: Json is the answer line, Error the failure text.</summary>
    private sealed record Answer(bool Success, string Error, JsonObject? Json);

    private async Task<Answer> RunAsync(AppleAccount account, List<string> arguments, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        if (tools.IpatoolPath is not { } path) return new Answer(false, "ipatool не найден — скачайте инструменты в настройках.", null);
        var home = Path.Combine(AppPaths.Profiles, account.Id);
        Directory.CreateDirectory(home);
        arguments.AddRange(["--format", "json", "--non-interactive", "--keychain-passphrase", settings.GetOrCreateKeychainPassphrase()]);
        var result = await ProcessRunner.RunAsync(path, arguments,
            new Dictionary<string, string> { ["HOME"] = home, ["USERPROFILE"] = home },
            onErrorLine: line => { if (!string.IsNullOrWhiteSpace(line)) progress?.Report(line); },
            cancellationToken: cancellationToken);

        var json = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => line.StartsWith('{')).Select(ParseObject).LastOrDefault(o => o?["success"] is not null);
        if (json is null)
            return new Answer(false, result.Error.Trim() is { Length: > 0 } error ? error : $"ipatool завершился с кодом {result.ExitCode}.", null);
        return new Answer((bool?)json["success"] == true, (string?)json["error"] ?? "", json);
    }

    private static JsonObject? ParseObject(string line)
    {
        try { return JsonNode.Parse(line) as JsonObject; }
        catch (JsonException) { return null; }
    }
}
