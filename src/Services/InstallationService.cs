/*
 * Downloads a store app through ipatool under one of the saved Apple accounts and installs it on a
 * connected iPhone, reporting progress both to the caller's IProgress and to the shared operation
 * indicator. The public entry forwards to RunAsync, which builds an ordered account list,
 * optionally asks the caller to confirm, then tries each account in turn. For each one it restores
 * the session with the stored password if needed, downloads to a per-app, per-account path, and on
 * success installs and deletes the file. A licence, session or other failure records a message and
 * moves to the next account; the indicator is hidden in a finally block on every exit from the
 * loop.
 */
using AppBack.Helpers;
using AppBack.Infrastructure;
using AppBack.Models;

namespace AppBack.Services;

/// <summary>Информация о ходе скачивания и установки.</summary>
/// <param name="Message">Текст для пользователя.</param>
/// <param name="Percent">Процент (если известен).</param>
public sealed record InstallProgress(string Message, double? Percent = null);

/// <summary>Результат попытки скачивания и установки приложения.</summary>
public sealed record InstallOutcome(
    bool Success,
    string Message,
    string? FilePath = null,
    string? AccountEmail = null,
    bool Installed = false,
    bool Downloaded = false);

/// <summary>
/// Скачивает приложение через ipatool и ставит его на iPhone.
///
/// * если приложение не куплено — пробуем следующий аккаунт, а не ругаемся сразу;
/// * если сессии нет — входим заново по сохранённому паролю;
/// * временный IPA удаляем после установки.
/// </summary>
public sealed class InstallationService(
    IpatoolService ipatool,
    SettingsService settings,
    LogService log)
{
    public async Task<InstallOutcome> DownloadAndInstallAsync(
        StoreApp app,
        IosDevice? device,
        IProgress<InstallProgress>? progress = null,
        CancellationToken cancellationToken = default,
        AppleAccount? preferredAccount = null,
        Func<Task<bool>>? beforeDownload = null)
    {
        // Forwards every argument unchanged; all the logic lives in RunAsync.
        return await RunAsync(app, device, progress, cancellationToken, preferredAccount, beforeDownload);
    }

    private async Task<InstallOutcome> RunAsync(
        StoreApp app,
        IosDevice? device,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken,
        AppleAccount? preferredAccount,
        Func<Task<bool>>? beforeDownload)
    {
        // Candidates start with the preferred or active account; the list is empty only when no
        // accounts are stored at all.
        var candidates = GetCandidateAccounts(preferredAccount);
        if (candidates.Count == 0)
            return new InstallOutcome(false,
                "Сначала добавьте хотя бы один Apple ID на странице «Аккаунты».");

        // The confirmation callback runs before the indicator is shown, so declining returns
        // without the operation ever appearing.
        if (beforeDownload is not null)
        {
            if (!await beforeDownload())
                return new InstallOutcome(false, "Скачивание отменено.");
        }

        var operation = AppServices.Operation;
        const string downloadIcon = "\uE896"; // Download
        const string installIcon = "\uE8A5"; // AppsList
        // Sends each step to both the caller and the operation indicator; title and icon are
        // passed only where the stage changes.
        void Report(InstallProgress p, string? title = null, string? icon = null)
        {
            progress?.Report(p);
            operation.Report(title, null, p.Message, p.Percent, icon);
        }

        operation.Show("Подготовка к установке", ResolveName(app), "Проверяем аккаунт Apple ID…", downloadIcon);
        try
        {
        // Each failed account overwrites this, so the final failure message describes the last
        // account tried.
        string? lastError = null;

        foreach (var account in candidates)
        {
            // Cancellation between accounts throws out of the method instead of returning an
            // outcome; the outer finally still hides the indicator.
            cancellationToken.ThrowIfCancellationRequested();
            Report(new InstallProgress($"Проверяем аккаунт {account.Email}…", 2));

            // A login is attempted only when ipatool reports no session; an account without a
            // saved password is skipped.
            if (!await ipatool.HasSessionAsync(account, cancellationToken))
            {
                var password = AppServices.Accounts.GetPassword(account);
                if (password is null)
                {
                    lastError = $"Для {account.Email} не сохранён пароль.";
                    continue;
                }

                Report(new InstallProgress($"Входим в {account.Email}…", 5));

                // No 2FA code is passed, so an account that needs one cannot be completed here and
                // is skipped.
                var login = await ipatool.LoginAsync(account, password, null, cancellationToken);

                if (login.Status == LoginStatus.TwoFactorRequired)
                {
                    lastError = $"Apple требует код 2FA для {account.Email}. " +
                                "Войдите в этот аккаунт на странице «Аккаунты».";
                    continue;
                }

                if (login.Status == LoginStatus.Failed)
                {
                    lastError = $"{account.Email}: {login.Error}";
                    continue;
                }

                account.LastLoginUtc = DateTimeOffset.Now;
                AppServices.Accounts.Update(account);
            }

            var filePath = BuildDestination(app, account);

            operation.Report("Скачивание приложения", null, null, null, downloadIcon);
            Report(new InstallProgress($"Скачиваем «{app.Name}»…", 10));
            var download = await ipatool.DownloadAsync(
                account,
                app,
                filePath,
                new Progress<string>(text => Report(new InstallProgress(text))),
                cancellationToken);

            switch (download.Status)
            {
                case DownloadStatus.Success:
                    // A successful answer whose JSON lacked the output path is treated as a
                    // failure for this account.
                    if (download.FilePath is null)
                    {
                        lastError = download.Error ?? "Не удалось скачать приложение.";
                        continue;
                    }

                    // Without a device the downloaded file is deleted at once; the outcome reports
                    // Downloaded true but Success and Installed false.
                    if (device is null)
                    {
                        await TryDeleteFileAsync(download.FilePath);
                        return new InstallOutcome(false,
                            "Скачивание возможно только при подключённом iPhone.",
                            download.FilePath, account.Email, false, true);
                    }

                    operation.Report("Установка на iPhone", null, null, null, installIcon);
                    Report(new InstallProgress("Устанавливаем на iPhone…", 70), "Установка на iPhone", installIcon);
                    try
                    {
                        // Device progress 0–100 is mapped into 70–100: for example 50 gives 70 +
                        // 50 × 0.30 = 85.
                        await AppServices.Devices.InstallAsync(
                            device.Udid,
                            download.FilePath,
                            new Progress<int>(percent =>
                                Report(new InstallProgress(
                                    "Установка на iPhone…",
                                    70 + (percent * 0.30)),
                                "Установка на iPhone",
                                installIcon)),
                            cancellationToken);

                        return new InstallOutcome(true,
                            $"«{app.Name}» установлено на {device.Title}.",
                            download.FilePath, account.Email, true, true);
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the install, cancellation included, becomes a failed
                        // outcome here rather than propagating, and no further account is tried.
                        return new InstallOutcome(false,
                            "Приложение скачано, но установить не удалось: " + ex.Message,
                            download.FilePath, account.Email, false, true);
                    }
                    finally
                    {
                        // Runs after both success and failure, so the path returned in the outcome
                        // no longer points to a file once deletion succeeds.
                        await TryDeleteFileAsync(download.FilePath);
                    }

                // Not purchased under this account: logged as a warning and the next account is
                // tried.
                case DownloadStatus.LicenseRequired:
                    lastError = $"В аккаунте {account.Email} приложение не куплено.";
                    log.Warn(lastError);
                    continue;

                // An expired session is not re-logged here; the loop simply moves on.
                case DownloadStatus.NotAuthenticated:
                    lastError = $"Сессия {account.Email} истекла. Войдите заново на странице «Аккаунты».";
                    continue;

                default:
                    lastError = download.Error ?? "Не удалось скачать приложение.";
                    continue;
            }
        }

            // Reached only after every candidate failed.
            return new InstallOutcome(false,
                lastError ?? "Не удалось скачать приложение ни под одним аккаунтом.");
        }
        finally
        {
            operation.Hide();
        }
    }

    /// <summary>
    /// Удаляет временный IPA: несколько попыток с паузой.
    /// </summary>
    private async Task TryDeleteFileAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        // Up to five attempts with a 300 ms pause after each failure, so giving up takes about 1.5
        // s of waiting.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (!File.Exists(path))
                    return;

                // Clears a read-only attribute, which would otherwise make the delete fail.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                return;
            }
            catch
            {
                // Any exception is swallowed and the delete is retried; the method itself never
                // throws.
                await Task.Delay(300);
            }
        }

        // After the last attempt only a warning is logged and the file stays on disk.
        log.Warn("Не удалось удалить временный IPA.");
    }

    private List<AppleAccount> GetCandidateAccounts(AppleAccount? preferred = null)
    {
        var all = AppServices.Accounts.Accounts.ToList();
        // Priority is the explicit preferred account, then the one whose id matches the active id
        // in settings, then the first stored account.
        var active = preferred
            ?? all.FirstOrDefault(a => a.Id == settings.Current.ActiveAccountId)
            ?? all.FirstOrDefault();

        if (active is null)
            return [];

        // With TryAllAccounts off, only that single account is tried.
        if (!settings.Current.TryAllAccounts)
            return [active];

        // Активный аккаунт первым, остальные — как запасные.
        return [active, .. all.Where(a => a.Id != active.Id)];
    }

    private static string ResolveName(StoreApp app)
    {
        // Names beginning with "Приложение " are treated as placeholders and looked up by id in
        // KnownApps, falling back to the original name if nothing is found.
        if (!string.IsNullOrWhiteSpace(app.Name) &&
            !app.Name.StartsWith("Приложение ", StringComparison.Ordinal))
        {
            return app.Name;
        }

        return KnownApps.FindName(app.Id) ?? app.Name;
    }

    private string BuildDestination(StoreApp app, AppleAccount account)
    {
        var dir = AppPaths.Ipa;
        Directory.CreateDirectory(dir);

        // With no bundle id, the fallback is built from the numeric id, e.g. app_123.
        var bundle = string.IsNullOrWhiteSpace(app.BundleId)
            ? $"app_{app.Id}"
            : app.BundleId;

        // Гарантируем ASCII в имени файла.
        var name = FileNameHelper.ToAscii(ResolveName(app), bundle, 50);
        // The id suffix is skipped when the name already contains the id digits, avoiding a
        // doubled id.
        var idSuffix = name.Contains(app.Id.ToString(), StringComparison.Ordinal)
            ? ""
            : $"_{app.Id}";
        // The account prefix keeps downloads of the same app under different accounts apart.
        // Example: name Foo, app id 123, account id abcdef1234 gives Foo_123_abcdef12.ipa; ids
        // shorter than eight characters are used whole.
        var accountPrefix = account.Id.Length >= 8 ? account.Id[..8] : account.Id;
        var fileName = $"{name}{idSuffix}_{accountPrefix}.ipa";

        return Path.Combine(dir, fileName);
    }
}
