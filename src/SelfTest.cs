/*
 * Runs a fixed series of checks and records one line per check. A check that throws counts as a
 * failure and does not stop the checks after it. The method returns 1 if any check failed and 0
 * otherwise.
 */
using AppBack.Infrastructure;
using AppBack.Models;
using AppBack.Services;

namespace AppBack;

/// <summary>
/// The checks behind <c>--selftest</c>: data folder, settings, accounts, catalog and tools. Each
/// line goes to logs/selftest.log; Apple drivers are only reported, since they exist on Windows
/// alone.
/// </summary>
public static class SelfTest
{
    public static async Task<int> RunAsync()
    {
        var lines = new List<string> { $"Самопроверка {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss}, версия {UpdateService.CurrentVersion}" };
        var failed = false;

        // Records "[OK]" or "[FAIL…]" for one check; when the check throws, its exception message
        // is appended to the FAIL line.
        void Check(string name, Func<bool> check)
        {
            string result;
            try { result = check() ? "OK" : "FAIL"; }
            catch (Exception ex) { result = "FAIL: " + ex.Message; }
            // failed can only become true; any result other than "OK" sets it.
            failed |= result != "OK";
            lines.Add($"[{result}] {name}");
        }

        Check("Папка данных доступна для записи", () =>
        {
            AppPaths.EnsureCreated();
            // A probe file is written, read back and then deleted, which proves that the data
            // folder is writable.
            var probe = Path.Combine(AppPaths.Root, "selftest.tmp");
            File.WriteAllText(probe, "ok");
            var ok = File.ReadAllText(probe) == "ok";
            File.Delete(probe);
            return ok;
        });
        Check("Настройки сохраняются и читаются", () =>
        {
            AppServices.Settings.Save();
            // Saves the current settings, reloads them from disk and compares only the Region
            // field.
            return JsonStore.Load<AppSettings?>(AppPaths.SettingsFile, () => null)?.Region == AppServices.Settings.Current.Region;
        });
        Check("Аккаунты сохраняются и читаются", () =>
        {
            var accounts = AppServices.Accounts.Accounts.ToList();
            JsonStore.Save(AppPaths.AccountsFile, accounts);
            // The accounts are written back unchanged and then reloaded; only their Ids, in order,
            // are compared.
            return JsonStore.Load(AppPaths.AccountsFile, () => new List<AppleAccount>()).Select(a => a.Id).SequenceEqual(accounts.Select(a => a.Id));
        });
        Check("Справочник приложений не пуст", () => KnownApps.Categories.Count > 0 && KnownApps.Popular.Count > 0);
        Check("Загрузчик App Store (ipatool) найден", () => AppServices.Tools.HasIpatool);
        Check("Компонент для iPhone (libimobiledevice) найден", () => AppServices.Tools.HasLibimobiledevice);
        // This INFO line never sets failed, so missing drivers cannot fail the self-test.
        lines.Add("[INFO] Драйверы Apple: " + (AppleDrivers.IsInstalled() ? "установлены" : "не найдены"));
        lines.Add(failed ? "Итог: есть ошибки" : "Итог: всё в порядке");

        Directory.CreateDirectory(AppPaths.Logs);
        // The log is written only after every check has run, and it replaces any earlier
        // selftest.log.
        await File.WriteAllLinesAsync(Path.Combine(AppPaths.Logs, "selftest.log"), lines);
        return failed ? 1 : 0;
    }
}
