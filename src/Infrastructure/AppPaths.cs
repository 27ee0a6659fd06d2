namespace AppBack.Infrastructure;

public static class AppPaths {
    /// <summary>
    /// Resolved once per process, so changing the variable later has no effect.
    /// </summary>
    public static string Root { get; } = ResolveRoot();

    private static string ResolveRoot() {
        // A non-blank APPBACK_DATA_DIR overrides the data root; an invalid path falls back to
        // LocalApplicationData\AppBack.
        string overrideDir = Environment.GetEnvironmentVariable("APPBACK_DATA_DIR");
        if (!string.IsNullOrWhiteSpace(overrideDir)) {
            try {
                return Path.GetFullPath(overrideDir.Trim());
            } catch {
                // игнорируем неверный путь
            }
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AppBack");
    }

    /// <summary>Скачанные нативные exe и сертификаты.</summary>
    public static string Tools => Path.Combine(Root, "tools");
    /// <summary>Профили устройств и сессия ipatool.</summary>
    public static string Profiles => Path.Combine(Root, "profiles");
    /// <summary>Каталог, имитирующий AppData\Local ipatool (для пошаговой аутентификации).</summary>
    public static string Cache => Path.Combine(Root, "cache");
    /// <summary>Журналы устройства (ideviceinfo) и прочие вывод-файлы.</summary>
    public static string Logs => Path.Combine(Root, "logs");
    public static string SettingsFile => Path.Combine(Root, "settings.json");
    /// <summary>Привязанные Apple-аккаунты.</summary>
    public static string AccountsFile => Path.Combine(Root, "accounts.json");
    /// <summary>Библиотека скачанных на рабочий стол .ipa.</summary>
    public static string LibraryFile => Path.Combine(Root, "library.json");
    /// <summary>Ключ AES для шифрования сессии (32 байта).</summary>
    public static string KeyFile => Path.Combine(Root, "keychain.bin");
    /// <summary>Куда по умолчанию сохраняются скачанные .ipa.</summary>
    public static string DefaultDownloads => Ipa;
    /// <summary>Устаревшая папка ~/Downloads/AppBack — для однократной миграции в ipa\.</summary>
    public static string LegacyDownloads => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "AppBack");
    /// <summary>Загруженные .ipa — только в каталоге данных, не в Загрузках.</summary>
    public static string Ipa => Path.Combine(Root, "ipa");

    /// <summary>
    /// Idempotent; CreateDirectory does nothing for folders that already exist.
    /// </summary>
    public static void EnsureCreated() {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Tools);
        Directory.CreateDirectory(Profiles);
        Directory.CreateDirectory(Cache);
        Directory.CreateDirectory(Logs);
        Directory.CreateDirectory(Ipa);
    }
}
