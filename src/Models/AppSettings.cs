/*
 * Plain data classes, with defaults, for saved settings, a linked Apple account, an App Store
 * listing and a connected iOS device. The settings and account types are shaped for JSON storage,
 * and the device type adds two computed labels for display.
 */
using AppBack.Infrastructure;

namespace AppBack.Models;

public sealed class AppSettings {
    /// <summary>false — показываем стартовый выбор оформления, true — идём на главный экран.</summary>
    public bool ThemePicked { get; set; }
    public string Theme { get; set; } = "Dark";            // Dark | Light
    public string Region { get; set; } = "ru";             // код витрины App Store (по умолчанию — Россия)

    /// <summary>
    /// A null path here and in the next three properties means that tool is not yet set up.
    /// </summary>
    public string IpatoolPath { get; set; }                // null — ещё не установлен (авто-настройка)
    public string IdeviceInstallerPath { get; set; }
    public string IdeviceIdPath { get; set; }
    public string IdeviceInfoPath { get; set; }

    /// <summary>
    /// Default is the ipa folder under the data root from AppPaths.
    /// </summary>
    public string DownloadFolder { get; set; } = AppPaths.DefaultDownloads;
    public bool AllowFreePurchase { get; set; } = true;
    /// <summary>Если у выбранного профиля нет покупки — пробовать все сохранённые аккаунты.</summary>
    public bool TryAllAccounts { get; set; } = true;
    public bool AutoInstall { get; set; } = true;

    public string ActiveAccountId { get; set; }
}

public sealed class AppleAccount {
    /// <summary>
    /// Every new instance gets a fresh 32-character hex id with no hyphens; when loaded from JSON,
    /// the stored id replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Email { get; set; } = "";
    public string DisplayName { get; set; }
    /// <summary>Пароль аккаунта для авто-входа (шифруется DPAPI перед сохранением).</summary>
    public string ProtectedPassword { get; set; }
    /// <summary>
    /// Storefront and LastError stay null until set elsewhere.
    /// </summary>
    public string Storefront { get; set; }
    public DateTimeOffset? LastLoginUtc { get; set; }
    public string LastError { get; set; }
}

public sealed class StoreApp {
    public long Id { get; set; }
    public string BundleId { get; set; } = "";
    public string Name { get; set; } = "";
    public string SellerName { get; set; } = "";
    public string IconUrl { get; set; }
    public string PriceText { get; set; }
    /// <summary>
    /// Nullable, so a listing with no rating is told apart from a zero rating.
    /// </summary>
    public double? Rating { get; set; }
    public int? RatingCount { get; set; }

    public string Version { get; set; }
    public string Description { get; set; }
    public string MinimumOsVersion { get; set; }
    public string Genre { get; set; }
    public string ScreenshotUrl { get; set; }
    public string StoreUrl { get; set; }
}

public sealed class IosDevice {
    public string Udid { get; set; } = "";
    public string Name { get; set; } = "iPhone";
    public string Model { get; set; } = "";
    public string ProductType { get; set; } = "";
    public string IosVersion { get; set; } = "";
    public string SerialNumber { get; set; } = "";

    /// <summary>
    /// A blank Name still shows "iPhone".
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Name) ? "iPhone" : Name;
    /// <summary>
    /// Empty parts are dropped before joining: Model "iPhone 12" and IosVersion "17.1" give "iPhone
    /// 12 · iOS 17.1"; a blank IosVersion gives just "iPhone 12".
    /// </summary>
    public string Subtitle => string.Join(" · ", new[] { Model, string.IsNullOrEmpty(IosVersion) ? null : $"iOS {IosVersion}" }
        .Where(x => !string.IsNullOrWhiteSpace(x)));
}
