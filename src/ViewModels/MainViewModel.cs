/*
 * Main window view model that builds the five page view models, maps a navigation index to the
 * page shown, and holds shell-wide state for theme, tool installation, account summary and update
 * checks. The constructor wires pages and the account-change handler, and InitializeAsync must be
 * called afterwards to apply the theme, start periodic device polling and launch background work.
 * Changing SelectedIndex, either directly or through the Navigate command, switches CurrentPage
 * and asks that page to refresh itself. Tool installation and account changes push their results
 * back into the page view models and the shared DeviceState.
 */
using System.Collections.ObjectModel;
using System.Windows;
using AppBack.Models;
using AppBack.Services;
using AppBack.Views.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppBack.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly SettingsService _settings;
    private readonly ToolsService _tools;
    private readonly AccountsService _accounts;
    private readonly LogService _log;
    private readonly DeviceState _deviceState;
    /// <summary>
    /// Stays null until InitializeAsync creates it.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _timer;

    public ObservableCollection<NavItem> NavItems { get; }
    public DeviceState Device => _deviceState;
    public OperationService Operation => AppServices.Operation;
    public LicenseService License => AppServices.License;

    public PurchasesViewModel PurchasesPage { get; }
    public DeviceViewModel DevicePage { get; }
    public AccountsViewModel AccountsPage { get; }
    public SettingsViewModel SettingsPage { get; }
    public LogViewModel LogPage { get; }

    [ObservableProperty] private int selectedIndex;
    [ObservableProperty] private object? currentPage;
    [ObservableProperty] private bool showToolsBanner;
    [ObservableProperty] private string toolsStatusText = "";
    [ObservableProperty] private bool isInstallingTools;
    [ObservableProperty] private string? toolsProgressText;
    [ObservableProperty] private double toolsProgress;
    [ObservableProperty] private bool hasToolsProgress;
    [ObservableProperty] private bool isDarkTheme;
    [ObservableProperty] private string themeButtonText = "Тема: тёмная";
    [ObservableProperty] private string themeButtonGlyph = "\uE708";
    [ObservableProperty] private string accountSummary = "Аккаунт не добавлен";
    [ObservableProperty] private bool hasAccount;

    /// <summary>
    /// NavItems order defines the SelectedIndex value for each page, so index 0 is the purchases
    /// page.
    /// </summary>
    public MainViewModel(SettingsService settings, ToolsService tools, AccountsService accounts, LogService log, DeviceState deviceState, InstallationService installation, DeviceService devices, IpatoolService ipatool)
    {
        _settings = settings; _tools = tools; _accounts = accounts; _log = log; _deviceState = deviceState;

        PurchasesPage = new PurchasesViewModel(ipatool, accounts, settings, installation, deviceState, log);
        DevicePage = new DeviceViewModel(deviceState, devices, log);
        AccountsPage = new AccountsViewModel(accounts, settings, ipatool, log);
        SettingsPage = new SettingsViewModel(settings, tools, log);
        LogPage = new LogViewModel(log);

        NavItems = new ObservableCollection<NavItem>
        {
            new NavItem("purchases", "Мои покупки", "\uE719", PurchasesPage),
            new NavItem("device", "Устройство", "\uE717", DevicePage),
            new NavItem("accounts", "Аккаунты", "\uE716", AccountsPage),
            new NavItem("settings", "Настройки", "\uE713", SettingsPage),
            new NavItem("log", "Журнал", "\uE81C", LogPage)
        };
        // SelectedIndex is already 0, so this assignment raises no change and
        // OnSelectedIndexChanged does not run; CurrentPage must therefore be set by hand on the
        // next line.
        SelectedIndex = 0;
        CurrentPage = NavItems[0].Page;

        _accounts.Changed += OnAccountsChanged;
        UpdateAccountSummary();
    }

    /// <summary>
    /// Theme and tools state are applied before the first device refresh. The purchases load and
    /// the update check are started without being awaited, so their failures do not stop startup.
    /// </summary>
    public async Task InitializeAsync()
    {
        ThemeService.Apply(_settings.Current.Theme);
        IsDarkTheme = ThemeService.ResolveDark(_settings.Current.Theme);
        UpdateThemeUi(_settings.Current.Theme);
        RefreshToolsState();
        UpdateAccountSummary();

        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        // Polls the device every 6 seconds from the dispatcher thread; a refresh can start while
        // an earlier one is still running.
        _timer.Tick += async (_, _) => await _deviceState.RefreshAsync();
        _timer.Start();

        await _deviceState.RefreshAsync();
        _ = PurchasesPage.InitializeAsync();
        _log.Info("Приложение запущено.");
        // HasAccount was just set by UpdateAccountSummary above.
        if (!HasAccount) _log.Info("Добавьте Apple ID на странице «Аккаунты», чтобы скачивать приложения.");

        _ = CheckForUpdatesAsync();
    }

    /// <summary>
    /// A null result means no update is available. Any exception is logged as a warning only,
    /// because the caller discards this task.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            var update = await new UpdateService().CheckAsync();
            if (update == null) return;

            var win = new UpdateWindow(update) { Owner = Application.Current.MainWindow };
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            _log.Warn("Проверка обновлений: " + ex.Message);
        }
    }

    [RelayCommand]
    private void Navigate(string key)
    {
        // An unknown key gives -1 and is ignored; a valid index goes through
        // OnSelectedIndexChanged to switch the page.
        var index = NavItems.ToList().FindIndex(item => item.Key == key);
        if (index >= 0) SelectedIndex = index;
    }

    [RelayCommand]
    private async Task InstallToolsAsync()
    {
        // Prevents a second install from starting while one is already running.
        if (IsInstallingTools) return;
        IsInstallingTools = true;
        HasToolsProgress = true;
        ToolsProgress = 0;
        // Progress created on the UI thread raises its callbacks there, so bound properties can be
        // set directly. The percentage is applied only when present and is clamped, so 130 shows
        // as 100 and -5 as 0.
        var progress = new Progress<ToolProgress>(p => { ToolsProgressText = p.Message; if (p.Percent is { } pct) ToolsProgress = Math.Clamp(pct, 0, 100); });
        try
        {
            await _tools.EnsureAllAsync(progress);
            ToolsProgressText = "Готово.";
            _log.Success("Инструменты установлены.");
        }
        catch (Exception ex)
        {
            ToolsProgressText = ex.Message;
            _log.Error(ex.Message);
        }
        finally
        {
            // Runs on both success and failure, so the install flags are cleared and every
            // tool-dependent view is re-checked either way.
            IsInstallingTools = false;
            HasToolsProgress = false;
            RefreshToolsState();
            SettingsPage.RefreshToolStatus();
            // Device features are marked available only when both tools are present.
            _deviceState.ToolsAvailable = _tools.HasIpatool && _tools.HasLibimobiledevice;
            await _deviceState.RefreshAsync();
        }
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        // Only a value of "Light", compared case-insensitively, switches to Dark; any other stored
        // value, including an unrecognised one, switches to Light.
        var newTheme = string.Equals(_settings.Current.Theme, "Light", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
        SettingsPage.Theme = newTheme;
        IsDarkTheme = ThemeService.ResolveDark(newTheme);
        UpdateThemeUi(newTheme);
    }

    private void UpdateThemeUi(string theme)
    {
        // Any value other than "Light" shows the dark label and glyph.
        ThemeButtonText = string.Equals(theme, "Light", StringComparison.OrdinalIgnoreCase) ? "Тема: светлая" : "Тема: тёмная";
        ThemeButtonGlyph = string.Equals(theme, "Light", StringComparison.OrdinalIgnoreCase) ? "\uE706" : "\uE708";
    }

    [RelayCommand]
    private void OpenPayment()
    {
        // Payment needs a connected device; without one, the user gets a message and no window
        // opens.
        if (AppServices.DeviceState.Current == null)
        {
            MessageBox.Show("Подключите iPhone, чтобы купить пакет скачиваний — оплата привязана к конкретному устройству.",
                "Покупка скачиваний", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var win = new PaymentWindow(AppServices.License) { Owner = Application.Current.MainWindow };
        win.ShowDialog();
        // Runs after the modal dialog closes, so the license state reflects any purchase made in
        // it.
        _ = AppServices.License.RefreshAsync();
    }

    [RelayCommand]
    private void OpenAppleDevicesStore()
    {
        OpenUrl("https://apps.microsoft.com/detail/9np83lwlpz9k?hl=ru-RU&gl=RU");
    }

    [RelayCommand]
    private void OpenItunesSite()
    {
        OpenUrl("https://www.apple.com/ru/itunes/");
    }

    private void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the shell open the URL with its default handler instead of
            // trying to run it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log.Warn("Не удалось открыть ссылку: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task RefreshDeviceAsync()
    {
        // The device state is refreshed first so the app list loads for the device that is
        // currently connected.
        await _deviceState.RefreshAsync();
        await DevicePage.LoadAppsAsync();
    }

    private void RefreshToolsState()
    {
        var hasIpatool = _tools.HasIpatool;
        var hasLibimobiledevice = _tools.HasLibimobiledevice;
        // The banner appears when either tool is missing.
        ShowToolsBanner = !hasIpatool || !hasLibimobiledevice;
        ToolsStatusText = (hasIpatool, hasLibimobiledevice) switch
        {
            (true, true) => "Инструменты готовы",
            (false, true) => "Не хватает компонента App Store",
            (true, false) => "Не хватает компонента для iPhone",
            _ => "Инструменты не установлены"
        };
    }

    private void OnAccountsChanged()
    {
        UpdateAccountSummary();
        _ = PurchasesPage.ReloadForActiveAccountAsync();
    }

    private void UpdateAccountSummary()
    {
        // Uses the active account when its Id matches, otherwise the first account, and with no
        // accounts leaves the summary at the placeholder text.
        var account = _accounts.Accounts.FirstOrDefault(a => a.Id == _settings.Current.ActiveAccountId)
                      ?? _accounts.Accounts.FirstOrDefault();
        HasAccount = account != null;
        AccountSummary = account?.Email ?? "Аккаунт не добавлен";
    }

    partial void OnSelectedIndexChanged(int value)
    {
        // Guards against out-of-range values such as -1, which a list control can send when its
        // selection is cleared.
        if (value < 0 || value >= NavItems.Count) return;
        CurrentPage = NavItems[value].Page;
        // Each page reloads on every visit; the log page has no case and only becomes the current
        // page.
        switch (CurrentPage)
        {
            case PurchasesViewModel purchases: _ = purchases.InitializeAsync(); break;
            case AccountsViewModel accountsVm: accountsVm.Rebuild(); _ = accountsVm.RefreshAsync(); break;
            case SettingsViewModel settingsVm: settingsVm.RefreshToolStatus(); break;
            case DeviceViewModel deviceVm: _ = deviceVm.LoadAppsAsync(); break;
        }
    }
}
