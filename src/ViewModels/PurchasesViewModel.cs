/*
 * Loads the active Apple account's purchase list page by page through the ipatool service and
 * holds it in a private master list. It projects a search-filtered view of that list into the
 * bound Items collection, adding matching entries from the popular-app catalog. A per-account JSON
 * cache lets InitializeAsync show the list without a request; LoadAsync fetches it again and
 * rewrites the cache, and both start icon loading afterwards. Loading and icon work each keep
 * their own cancellation source, which a newer run cancels. The install commands check for a
 * connected device and ask for confirmation, then hand off to the installation service, which
 * calls back into the license and payment gate and reports whether a download must be consumed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AppBack.Infrastructure;
using AppBack.Models;
using AppBack.Services;
using AppBack.Views.Windows;

namespace AppBack.ViewModels;

public sealed partial class PurchasesViewModel : ObservableObject
{
    /// <summary>
    /// PageSize times MaxPages caps one refresh at 3000 purchases. The loop stops earlier when a
    /// page comes back empty or the collected count reaches the reported total.
    /// </summary>
    private const int PageSize = 100;
    private const int MaxPages = 30;

    private readonly IpatoolService _ipatool;
    private readonly AccountsService _accounts;
    private readonly SettingsService _settings;
    private readonly InstallationService _installer;
    private readonly DeviceState _deviceState;
    private readonly LogService _log;
    /// <summary>
    /// Source of the most recent LoadAsync run. Its token's identity decides which run may hide the
    /// overlay and clear the loading flags in its finally block.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Account whose purchases are held in _all. InitializeAsync uses it to skip a reload and to
    /// cancel a load that belongs to a different account.
    /// </summary>
    private string? _loadedAccountId;
    /// <summary>
    /// True only while RefreshAsync runs, so an InitializeAsync call in that window does not return
    /// early on the already-loaded check.
    /// </summary>
    private bool _needsRefresh;
    private CancellationTokenSource? _iconsCts;

    /// <summary>
    /// Unfiltered master list. Items is rebuilt from it only by ApplyFilter, so a change here is
    /// invisible until ApplyFilter runs.
    /// </summary>
    private readonly List<PurchasedApp> _all = [];

    public ObservableCollection<PurchasedApp> Items { get; } = [];
    public ObservableCollection<CategoryFilter> CategoryFilters { get; } = [];
    public ObservableCollection<KnownApp> PopularApps { get; } = [];
    public IReadOnlyList<string> SectionTabs { get; } = ["Каталог", "ID вручную"];

    [ObservableProperty]
    private int selectedTabIndex;

    [ObservableProperty]
    private string searchText = "";

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private string? status;

    [ObservableProperty]
    private double progress;

    [ObservableProperty]
    private double downloadProgress;

    [ObservableProperty]
    private bool hasProgress;

    [ObservableProperty]
    private bool isDownloading;

    [ObservableProperty]
    private string? downloadStatus;

    [ObservableProperty]
    private string totalText = "";

    [ObservableProperty]
    private string accountText = "";

    [ObservableProperty]
    private string downloadQuery = "";

    [ObservableProperty]
    private bool hasPurchases;

    [ObservableProperty]
    private bool noMatches;

    [ObservableProperty]
    private bool isEmptyState;

    public PurchasesViewModel(
        IpatoolService ipatool,
        AccountsService accounts,
        SettingsService settings,
        InstallationService installer,
        DeviceState deviceState,
        LogService log)
    {
        _ipatool = ipatool;
        _accounts = accounts;
        _settings = settings;
        _installer = installer;
        _deviceState = deviceState;
        _log = log;

        BuildCatalog();
    }

    /// <summary>
    /// Every edit of the search text clears and rebuilds Items from scratch.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();

    /// <summary>
    /// These three handlers recompute IsEmptyState whenever one of its inputs changes, so the flag
    /// never lags behind them.
    /// </summary>
    partial void OnIsLoadingChanged(bool value) => UpdateEmptyState();

    partial void OnHasPurchasesChanged(bool value) => UpdateEmptyState();

    partial void OnNoMatchesChanged(bool value) => UpdateEmptyState();

    private void BuildCatalog()
    {
        var popular = KnownApps.Popular;
        foreach (var category in KnownApps.Categories)
        {
            // Each category's count is the number of popular apps carrying its id. A category with
            // no apps still gets a filter, with a count of 0.
            CategoryFilters.Add(new CategoryFilter(category.Id, category.Name, popular.Count(app => app.CategoryId == category.Id)));
        }

        if (CategoryFilters.Count > 0)
        {
            // Preselecting the first category keeps PopularApps from starting empty.
            CategoryFilters[0].IsSelected = true;
        }

        ApplyCategoryFilter();
    }

    [RelayCommand]
    private void SelectCategory(CategoryFilter? filter)
    {
        if (filter is null)
        {
            return;
        }

        foreach (var category in CategoryFilters)
        {
            // Compares by reference. If filter is not in the collection, nothing ends up selected
            // and ApplyCategoryFilter falls back to the first filter.
            category.IsSelected = category == filter;
        }

        ApplyCategoryFilter();
    }

    private void ApplyCategoryFilter()
    {
        // Falls back from the selected filter to the first filter, then to the first catalog
        // category, then to an empty id. An empty id matches only apps whose category id is empty.
        var selected = CategoryFilters.FirstOrDefault(filter => filter.IsSelected)
            ?? CategoryFilters.FirstOrDefault();
        var categoryId = selected?.Id
            ?? KnownApps.Categories.FirstOrDefault()?.Id
            ?? "";

        // Rebuilt in catalog order, keeping only apps of the chosen category.
        PopularApps.Clear();
        foreach (var app in KnownApps.Popular)
        {
            if (app.CategoryId == categoryId)
            {
                PopularApps.Add(app);
            }
        }
    }

    /// <summary>
    /// Picks the account matching the saved active id, or the first account if none matches. It is
    /// null only when no accounts exist.
    /// </summary>
    private AppleAccount? ActiveAccount =>
        _accounts.Accounts.FirstOrDefault(a => a.Id == _settings.Current.ActiveAccountId)
        ?? _accounts.Accounts.FirstOrDefault();

    public async Task InitializeAsync()
    {
        var account = ActiveAccount;
        if (account is null)
        {
            AccountText = "Аккаунт не добавлен";
            Status = "Добавьте Apple ID на странице «Аккаунты», чтобы увидеть купленные приложения.";
            return;
        }

        AccountText = account.Email;

        // Уже загружали этот аккаунт в этой сессии — показываем без запроса.
        if (_loadedAccountId == account.Id && _all.Count > 0 && !_needsRefresh)
        {
            return;
        }

        // Another account's load still running must not finish into this account's list.
        if (_loadedAccountId != account.Id)
        {
            // Cancelling here also reopens LoadAsync's guard, which lets a new load start even
            // though the old one still has IsLoading set.
            _loadCts?.Cancel();
        }

        // This is set before any data arrives. A later visit for the same account therefore skips
        // the request only when _all is non-empty.
        _loadedAccountId = account.Id;

        // Если есть сохранённый список для аккаунта — показываем его сразу,
        // чтобы не ждать запроса при каждом входе на страницу.
        var cachePath = CachePath(account);
        var cached = LoadCache(account);
        // When the cache file exists, its contents are shown and no request is made, even if the
        // list is empty. The user then has to refresh to fetch from Apple.
        if (File.Exists(cachePath))
        {
            _all.Clear();
            _all.AddRange(cached);
            Status = null;
            ApplyFilter();
            HasPurchases = _all.Count > 0;
            // Fire-and-forget. LoadIconsAsync catches its own exceptions.
            _ = LoadIconsAsync();
        }
        else
        {
            await LoadAsync();
        }
    }

    public async Task ReloadForActiveAccountAsync()
    {
        var account = ActiveAccount;
        // Reacts only to an account switch; the same account is a no-op.
        if (account is null || account.Id == _loadedAccountId)
        {
            return;
        }

        // Clearing the id makes InitializeAsync treat the account as new, so it cancels any
        // running load and skips the already-loaded shortcut.
        _loadedAccountId = null;
        await InitializeAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        _needsRefresh = true;
        await LoadAsync();
        // Reset even when LoadAsync returned early at its guard, because LoadAsync catches every
        // exception.
        _needsRefresh = false;
    }

    private async Task LoadAsync()
    {
        var account = ActiveAccount;
        // A refresh requested while an uncancelled load is running is ignored rather than queued.
        if (account is null || (IsLoading && _loadCts?.IsCancellationRequested == false))
        {
            return;
        }

        // Cancels any earlier load token before starting a new one. The IsLoading guard above
        // stops a second concurrent load unless the running one was cancelled for another account.
        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();
        var token = _loadCts.Token;

        IsLoading = true;
        HasProgress = true;
        Progress = 0;
        Status = "Запрашиваем список покупок у Apple…";
        var operation = AppServices.Operation;
        operation.Show("Обновление списка", account.Email, Status, "\uE72C", true);

        try
        {
            var collected = new List<PurchasedApp>();
            var total = 0;

            for (var page = 1; page <= MaxPages; page++)
            {
                // Checks before and after the request, so a cancelled run neither asks for more
                // pages nor writes stale results into _all.
                token.ThrowIfCancellationRequested();
                var (apps, reportedTotal) = await _ipatool.ListPurchasesAsync(account, page, PageSize, token);
                token.ThrowIfCancellationRequested();

                if (page == 1)
                {
                    // Only the first page's total is used. Later pages cannot change it.
                    total = reportedTotal;
                    Status = $"Всего покупок: {total}. Загружаем…";
                }

                if (apps.Count == 0)
                {
                    break;
                }

                collected.AddRange(apps);
                // Example: with a total of 250, progress is 40 after the first 100 items and 100
                // after 250. With a total of 0 it stays at 50 and the overlay gets no percent.
                Progress = total > 0 ? Math.Min(100, collected.Count * 100.0 / total) : 50;
                Status = $"Загружено {collected.Count} из {total}";
                operation.Report(null, null, Status, total > 0 ? Progress : null);

                // Publishes partial results so the list grows while paging. Passing true keeps the
                // in-progress TotalText from being overwritten.
                _all.Clear();
                _all.AddRange(collected);
                ApplyFilter(true);
                HasPurchases = _all.Count > 0;

                // With a reported total of 0, any non-empty first page satisfies this check, so
                // only one page is fetched.
                if (collected.Count >= total)
                {
                    break;
                }
            }

            // Final publish: sets the total text, saves the cache for this account and restarts
            // icon loading for the full list.
            _all.Clear();
            _all.AddRange(collected);
            TotalText = $"Всего покупок: {_all.Count}";
            HasPurchases = _all.Count > 0;
            ApplyFilter();
            SaveCache(account, _all);
            _ = LoadIconsAsync();

            Status = _all.Count == 0
                ? "Apple вернул пустой список покупок для этого аккаунта."
                : $"Загружено {_all.Count} приложений.";
            _log.Success($"Список покупок: {_all.Count} приложений ({account.Email}).");
            operation.Report("Готово", null, $"Список покупок: {_all.Count} приложений", 100);
            // Keeps the finished overlay visible briefly before finally hides it. The delay
            // ignores the load token, so cancellation does not cut it short.
            await Task.Delay(700, CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Failure keeps whatever _all already holds. Only the status text and the log change.
            Status = "Не удалось получить покупки: " + ex.Message;
            _log.Error(Status);
        }
        finally
        {
            // A load replaced by a newer one leaves the overlay and the flags to that one.
            if (token == _loadCts.Token)
            {
                AppServices.Operation.Hide();
                IsLoading = false;
                HasProgress = false;
            }
        }
    }

    private void ApplyFilter(bool keepTotalText = false)
    {
        // Trims the query. An all-blank query counts as no search and shows every purchase.
        var query = SearchText?.Trim() ?? "";
        Items.Clear();

        var matches = new List<PurchasedApp>();
        var needIcons = new List<PurchasedApp>();

        if (query.Length == 0)
        {
            matches.AddRange(_all);
        }
        else
        {
            // Names match case-insensitively by current culture, bundle ids ordinally ignoring
            // case, and ids as digit substrings. Example: the query "123" matches the id 4561239.
            matches.AddRange(_all.Where(app =>
                app.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                app.BundleId.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                app.Id.ToString().Contains(query, StringComparison.Ordinal)));

            // Catalog apps already present among the purchases are skipped, so no app appears
            // twice.
            var seen = new HashSet<long>(matches.Select(a => a.Id));
            foreach (var known in KnownApps.Popular)
            {
                if (seen.Contains(known.Id))
                {
                    continue;
                }

                if (known.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                    known.BundleId.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    known.Id.ToString().Contains(query, StringComparison.Ordinal))
                {
                    // A catalog match becomes a non-purchased entry with whatever icon is on disk.
                    // Entries still missing icons are fetched afterwards in the background.
                    var extra = new PurchasedApp
                    {
                        Id = known.Id,
                        BundleId = known.BundleId,
                        Name = known.Name,
                        InPurchases = false,
                        Icon = AppServices.Icons.LoadCached(known.Id),
                    };
                    matches.Add(extra);
                    needIcons.Add(extra);
                }
            }
        }

        foreach (var app in matches)
        {
            Items.Add(app);
        }

        if (needIcons.Count > 0)
        {
            _ = EnsureKnownIconsAsync(needIcons);
        }

        if (query.Length > 0)
        {
            TotalText = _all.Count > 0
                ? $"Найдено: {Items.Count} из {_all.Count}"
                : $"Найдено: {Items.Count}";
            // Reports no matches only when there were purchases to search. With an empty _all, an
            // empty result falls through to the empty state instead.
            NoMatches = Items.Count == 0 && _all.Count > 0;
        }
        else
        {
            NoMatches = false;
            // During paging the caller passes true so the loading text stays; an empty list leaves
            // TotalText unchanged.
            if (_all.Count > 0 && !keepTotalText)
            {
                TotalText = $"Всего покупок: {_all.Count}";
            }
        }

        UpdateEmptyState();
    }

    private void UpdateEmptyState()
    {
        // Example: not loading, no purchases and no failed search gives the empty state. Any one
        // of the three being true hides it.
        IsEmptyState = !IsLoading && !HasPurchases && !NoMatches;
    }

    [RelayCommand]
    private async Task InstallAsync(PurchasedApp? app)
    {
        // IsDownloading is shared by all download commands, so only one download starts at a time.
        if (app is null || IsDownloading)
        {
            return;
        }

        var device = _deviceState.Current;
        if (device is null)
        {
            ShowConnectDeviceMessage("установить «" + app.Name + "»");
            return;
        }

        var message = $"Установить «{app.Name}» на {device.Title}?";
        _log.Info("Запрос подтверждения установки: " + app.Name);
        // Modal confirmation; declining logs the cancellation and does nothing else.
        if (!ConfirmWindow.Ask(app.Name, message, "Да, установить"))
        {
            _log.Info("Установка отменена: " + app.Name);
            return;
        }

        _log.Info("Установка подтверждена: " + app.Name);
        await RunInstallAsync(app);
    }

    private static void ShowConnectDeviceMessage(string action)
    {
        System.Windows.MessageBox.Show(
            $"Чтобы {action}, подключите iPhone кабелем и разблокируйте его.\n\n" +
            "Скачивания учитываются по ID телефона: 1 скачивание бесплатно на каждое устройство, дальнейшие — по пакетам.",
            "RestoreAPP",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Passed to the installation service as the gate it calls before downloading. It returns false
    /// when no device is connected or payment is declined or insufficient.
    /// </summary>
    private async Task<bool> EnsureDownloadAllowedAsync(string appName)
    {
        var device = _deviceState.Current;
        if (device is null)
        {
            ShowConnectDeviceMessage("скачать «" + appName + "»");
            return false;
        }

        var license = AppServices.License;
        // Registers again when there is no license, it has no downloads left, or it was issued for
        // a different device UDID.
        if (license.Current is null || !license.Current.HasDownloads || license.Current.Udid != device.Udid)
        {
            await license.RegisterAsync(device);
        }

        if (license.CanDownloadNow())
        {
            return true;
        }

        var window = new PaymentWindow(license)
        {
            Owner = System.Windows.Application.Current.MainWindow,
        };
        // Modal payment dialog; only an explicit true result counts as paid.
        var paid = window.ShowDialog() == true;
        if (paid)
        {
            // Registers again after payment to pick up the new state, then checks the allowance
            // once more before allowing the download.
            await license.RegisterAsync(device);
        }

        if (!paid || !license.CanDownloadNow())
        {
            DownloadStatus = "Скачивание отменено: оплатите пакет скачиваний.";
            return false;
        }

        return true;
    }

    private async Task RunInstallAsync(PurchasedApp app)
    {
        // A per-app guard that complements the global IsDownloading flag.
        if (app.IsBusy)
        {
            return;
        }

        app.Prepare();
        IsDownloading = true;
        DownloadStatus = $"Подготовка «{app.Name}»…";

        // Progress captures the synchronization context at construction, so these callbacks update
        // the bound properties on that context.
        var progress = new Progress<InstallProgress>(p =>
        {
            app.Report(p.Message, p.Percent);
            DownloadStatus = p.Message;
            if (p.Percent is { } percent)
            {
                HasProgress = true;
                // Clamped to 0–100 so an out-of-range percent from the service cannot overflow the
                // progress bar.
                Progress = Math.Clamp(percent, 0, 100);
            }
        });

        try
        {
            // Unlike the query and catalog paths, this copy carries the purchase's Version.
            var store = new StoreApp
            {
                Id = app.Id,
                BundleId = app.BundleId,
                Name = app.Name,
                Version = app.Version,
            };
            var account = ActiveAccount;

            // Первое скачивание на этом телефоне бесплатно; дальше без пакета — окно оплаты.
            var outcome = await _installer.DownloadAndInstallAsync(
                store, _deviceState.Current, progress, default, account,
                () => EnsureDownloadAllowedAsync(app.Name));

            // A download is consumed whenever one happened, even if the later install step failed.
            if (outcome.Downloaded)
            {
                await AppServices.License.ConsumeAsync(app.Id, app.Name);
            }

            DownloadStatus = outcome.Message;
            if (outcome.Success)
            {
                // Marked complete on any success; the success window appears only when the app was
                // actually installed.
                app.Complete("Установлено на iPhone");
                if (outcome.Installed)
                {
                    SuccessWindow.Show(app.Name, _deviceState.Current?.Title, outcome.AccountEmail);
                }
            }
            else
            {
                app.Fail(outcome.Message);
                _log.Warn($"Покупка «{app.Name}»: {outcome.Message}");
                // Messages containing "отменено" skip the error window and are only logged.
                if (!outcome.Message.Contains("отменено", StringComparison.OrdinalIgnoreCase))
                {
                    ErrorWindow.Show(app.Name, outcome.Message);
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions mark the app as failed and set the status text; no error window is shown.
            app.Fail(ex.Message);
            DownloadStatus = ex.Message;
            _log.Error(ex.Message);
        }
        finally
        {
            IsDownloading = false;
            HasProgress = false;
        }
    }

    [RelayCommand]
    private async Task DownloadByQueryAsync()
    {
        var query = DownloadQuery?.Trim() ?? "";
        if (query.Length == 0 || IsDownloading)
        {
            return;
        }

        // An exact match in the purchases, by bundle id ignoring case or by the id's text, reuses
        // that purchase's data including its version.
        var matchExact = _all.FirstOrDefault(app =>
            app.BundleId.Equals(query, StringComparison.OrdinalIgnoreCase)
            || app.Id.ToString() == query);

        StoreApp app;
        if (matchExact is not null)
        {
            app = new StoreApp
            {
                Id = matchExact.Id,
                BundleId = matchExact.BundleId,
                Name = matchExact.Name,
                Version = matchExact.Version,
            };
        }
        else if (long.TryParse(query, out var appId))
        {
            var known = KnownApps.Find(appId);
            app = new StoreApp
            {
                Id = appId,
                BundleId = known?.BundleId ?? "",
                Name = known?.Name ?? $"Приложение {appId}",
            };
        }
        else
        {
            // Any other query is treated as a bundle id. The id stays 0 when the catalog does not
            // know that bundle.
            var known = KnownApps.FindByBundle(query);
            app = new StoreApp
            {
                Id = known?.Id ?? 0,
                BundleId = query,
                Name = known?.Name ?? query,
            };
        }

        await DownloadAndInstallAsync(app);
    }

    /// <summary>
    /// Shared by the query and catalog paths. It has no PurchasedApp to update and reports to
    /// DownloadProgress instead of Progress. It does not check IsDownloading itself; its callers
    /// do.
    /// </summary>
    private async Task DownloadAndInstallAsync(StoreApp storeApp)
    {
        IsDownloading = true;
        DownloadStatus = $"Пробуем скачать «{storeApp.Name}»…";
        DownloadProgress = 0;

        var progress = new Progress<InstallProgress>(p =>
        {
            DownloadStatus = p.Message;
            if (p.Percent is { } percent)
            {
                HasProgress = true;
                DownloadProgress = Math.Clamp(percent, 0, 100);
            }
        });

        try
        {
            var outcome = await _installer.DownloadAndInstallAsync(
                storeApp, _deviceState.Current, progress, default, ActiveAccount,
                () => EnsureDownloadAllowedAsync(storeApp.Name));

            if (outcome.Downloaded)
            {
                await AppServices.License.ConsumeAsync(storeApp.Id, storeApp.Name);
            }

            DownloadStatus = outcome.Message;
            if (!outcome.Success)
            {
                _log.Warn($"Скачивание «{storeApp.Name}»: {outcome.Message}");
                if (!outcome.Message.Contains("отменено", StringComparison.OrdinalIgnoreCase))
                {
                    ErrorWindow.Show(storeApp.Name, outcome.Message);
                }
            }
            else if (outcome.Installed)
            {
                SuccessWindow.Show(storeApp.Name, _deviceState.Current?.Title, outcome.AccountEmail);
            }
        }
        catch (Exception ex)
        {
            DownloadStatus = ex.Message;
            _log.Error(ex.Message);
        }
        finally
        {
            IsDownloading = false;
            HasProgress = false;
        }
    }

    [RelayCommand]
    private async Task DownloadKnownAsync(KnownApp? app)
    {
        if (app is null || IsDownloading)
        {
            return;
        }

        var device = _deviceState.Current;
        if (device is null)
        {
            ShowConnectDeviceMessage("скачать «" + app.Name + "»");
            return;
        }

        var msg = $"Скачать и установить «{app.Name}» на {device.Title}?";

        var store = new StoreApp
        {
            Id = app.Id,
            BundleId = app.BundleId,
            Name = app.Name,
        };

        // Returns without any status change when the user declines.
        if (!ConfirmWindow.Ask(
            app.Name, msg, "Да, установить"))
        {
            return;
        }

        await DownloadAndInstallAsync(store);
    }

    /// <summary>
    /// Fetches icons for the catalog entries that ApplyFilter added. The callback sets the image on
    /// every listed entry with that id. It takes no cancellation token, and errors are swallowed.
    /// </summary>
    private async Task EnsureKnownIconsAsync(List<PurchasedApp> apps)
    {
        try
        {
            var ids = apps.Select(a => a.Id).Distinct().ToList();
            await AppServices.Icons.PreloadAsync(ids, (id, image) =>
            {
                foreach (var app in apps)
                {
                    if (app.Id == id)
                    {
                        app.Icon = image;
                    }
                }
            });
        }
        catch
        {
            // Иконки — необязательное украшение.
        }
    }

    /// <summary>
    /// Works in two passes: disk-cached icons are applied at once, then PreloadAsync delivers the
    /// rest through the callback.
    /// </summary>
    private async Task LoadIconsAsync()
    {
        if (_all.Count == 0)
        {
            return;
        }

        // A newer call cancels the previous pass, so only the latest list keeps receiving icons.
        _iconsCts?.Cancel();
        _iconsCts = new CancellationTokenSource();
        var token = _iconsCts.Token;

        try
        {
            // Сначала — то, что уже лежит на диске.
            foreach (var app in _all)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                var cached = AppServices.Icons.LoadCached(app.Id);
                if (cached is not null)
                {
                    app.Icon = cached;
                }
            }

            var ids = _all.Select(a => a.Id).Distinct().ToList();
            // The callback scans _all as it is when each icon arrives and sets the image on every
            // entry with that id.
            await AppServices.Icons.PreloadAsync(ids, (id, image) =>
            {
                foreach (var app in _all)
                {
                    if (app.Id == id)
                    {
                        app.Icon = image;
                    }
                }
            }, token);
        }
        catch (OperationCanceledException)
        {
            // Загрузку иконок перезапустили — это нормально.
        }
        catch (Exception ex)
        {
            _log.Warn("Не удалось загрузить иконки: " + ex.Message);
        }
    }

    /// <summary>
    /// One cache file per account id, so switching accounts never mixes their lists.
    /// </summary>
    private static string CachePath(AppleAccount account) =>
        Path.Combine(AppPaths.Cache, $"purchases_{account.Id}.json");

    private static List<PurchasedApp> LoadCache(AppleAccount account) =>
        JsonStore.Load(CachePath(account), () => new List<PurchasedApp>());

    /// <summary>
    /// Save failures are swallowed; the next load simply makes the request again.
    /// </summary>
    private static void SaveCache(AppleAccount account, List<PurchasedApp> apps)
    {
        try
        {
            JsonStore.Save(CachePath(account), apps);
        }
        catch
        {
            // кэш — необязательное ускорение
        }
    }
}
