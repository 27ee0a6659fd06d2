/*
 * Backs a settings screen: each bindable property is seeded from SettingsService.Current in the
 * constructor, and its generated change hook writes the new value back and saves at once, so there
 * is no separate save step. Tool commands install or locate external helper programs through
 * ToolsService, and RefreshToolStatus then recomputes the status texts and the ready flag from
 * that service. Folder commands open shell windows and log failures as warnings instead of
 * throwing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using AppBack.Infrastructure;
using AppBack.Services;

namespace AppBack.ViewModels;

public sealed record RegionOption(string Code, string Title);

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly SettingsService _settings;
    private readonly ToolsService _tools;
    private readonly LogService _log;

    public IReadOnlyList<RegionOption> Regions { get; } = new[]
    {
        new RegionOption("ru", "Россия"), new RegionOption("us", "США"), new RegionOption("by", "Беларусь"), new RegionOption("kz", "Казахстан"),
        new RegionOption("ua", "Украина"), new RegionOption("de", "Германия"), new RegionOption("gb", "Великобритания"), new RegionOption("tr", "Турция"),
        new RegionOption("ae", "ОАЭ"), new RegionOption("am", "Армения"), new RegionOption("ge", "Грузия"), new RegionOption("il", "Израиль"),
    };

    public IReadOnlyList<string> Themes { get; } = new[] { "Dark", "Light", "System" };

    [ObservableProperty] private string downloadFolder = "";
    [ObservableProperty] private string theme = "Dark";

    [ObservableProperty] private string region = "ru";

    public SettingsViewModel(SettingsService settings, ToolsService tools, LogService log)
    {
        _settings = settings;
        _tools = tools;
        _log = log;

        // Assigning through the generated properties runs the On…Changed hooks whenever the loaded
        // value differs from the current field value, so loading can itself save settings. For
        // example, a stored theme of Light differs from the Dark initializer, so it sets
        // ThemePicked, saves and applies the theme during construction.
        DownloadFolder = settings.Current.DownloadFolder;
        Theme = settings.Current.Theme;
        Region = settings.Current.Region;
        AllowFreePurchase = settings.Current.AllowFreePurchase;
        TryAllAccounts = settings.Current.TryAllAccounts;
        AutoInstall = settings.Current.AutoInstall;

        // The two status texts start empty and are filled here from the paths ToolsService
        // reports.
        RefreshToolStatus();
    }

    [ObservableProperty] private bool allowFreePurchase;
    [ObservableProperty] private bool tryAllAccounts;
    [ObservableProperty] private bool autoInstall;

    [ObservableProperty] private bool toolsReady;
    [ObservableProperty] private bool isInstallingTools;
    [ObservableProperty] private string toolsMessage = "";
    [ObservableProperty] private double toolsProgress;
    [ObservableProperty] private bool hasToolsProgress;

    [ObservableProperty] private string ipatoolStatus = "";
    [ObservableProperty] private string libimobiledeviceStatus = "";

    [RelayCommand]
    private async Task InstallToolsAsync()
    {
        IsInstallingTools = true;
        HasToolsProgress = true;
        ToolsProgress = 0;
        ToolsMessage = "Подготовка…";

        // Progress captures the synchronization context of the thread that creates it, so when the
        // command starts on the UI thread the bound properties are updated there. A report with no
        // percent changes only the message, and a percent of 120 would be clamped to 100.
        var progress = new Progress<ToolProgress>(p =>
        {
            ToolsMessage = p.Message;
            if (p.Percent is double pr)
                ToolsProgress = Math.Clamp(pr, 0, 100);
        });

        try
        {
            await _tools.EnsureAllAsync(progress);
            ToolsMessage = "Инструменты готовы к работе.";
            _log.Success("Служебные компоненты установлены.");
        }
        catch (Exception ex)
        {
            ToolsMessage = $"Не удалось скачать инструменты: {ex.Message}";
            _log.Error(ToolsMessage);
        }
        finally
        {
            // Because this runs after both success and failure, the install flag is cleared and
            // DeviceState reflects whichever tools are present, including after a partial
            // download.
            IsInstallingTools = false;
            RefreshToolStatus();
            AppServices.DeviceState.ToolsAvailable = _tools.HasIpatool && _tools.HasLibimobiledevice;
        }
    }

    public void RefreshToolStatus()
    {
        // The status texts depend only on whether a path is non-null, while ToolsReady requires
        // both Has flags.
        IpatoolStatus = _tools.IpatoolPath is not null ? "Готово к работе" : "не найден — нажмите «Скачать инструменты»";
        LibimobiledeviceStatus = _tools.IdeviceInstallerPath is not null ? "Готово к работе" : "не найден — нажмите «Скачать инструменты»";
        ToolsReady = _tools.HasIpatool && _tools.HasLibimobiledevice;
    }

    [RelayCommand]
    private void BrowseFolder()
    {
        var dlg = new OpenFolderDialog { Title = "Папка для скачанных IPA" };
        if (dlg.ShowDialog() == true) DownloadFolder = dlg.FolderName;
    }

    [RelayCommand]
    private void BrowseIpatool()
    {
        var dlg = new OpenFileDialog { Title = "Укажите файл загрузчика App Store", Filter = "Программа (*.exe)|*.exe|Все файлы (*.*)|*.*" };
        if (dlg.ShowDialog() == true)
        {
            // The tool path is not a bound property with a change hook, so it is written to
            // settings and saved explicitly before the status is refreshed.
            _settings.Current.IpatoolPath = dlg.FileName;
            _settings.Save();
            RefreshToolStatus();
        }
    }

    [RelayCommand]
    private void BrowseInstaller()
    {
        var dlg = new OpenFileDialog { Title = "Укажите файл компонента для iPhone", Filter = "Программа (*.exe)|*.exe|Все файлы (*.*)|*.*" };
        if (dlg.ShowDialog() == true)
        {
            // Stores the chosen installer and clears the two related stored paths, so only the
            // installer path chosen here remains set.
            _settings.Current.IdeviceInstallerPath = dlg.FileName;
            _settings.Current.IdeviceIdPath = null;
            _settings.Current.IdeviceInfoPath = null;
            _settings.Save();
            RefreshToolStatus();
        }
    }

    [RelayCommand]
    private void OpenDataFolder()
    {
        try
        {
            // UseShellExecute lets the shell open a folder path in the file explorer rather than
            // trying to run it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppPaths.Root) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log.Warn(ex.Message);
        }
    }

    [RelayCommand]
    private void OpenDownloads()
    {
        try
        {
            // Creates the folder first so that a folder not yet created can still be opened; an
            // empty or invalid path throws, and the catch below logs it as a warning.
            Directory.CreateDirectory(DownloadFolder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(DownloadFolder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log.Warn(ex.Message);
        }
    }

    partial void OnDownloadFolderChanged(string value)
    {
        // A blank value is ignored, so clearing the text field leaves the saved folder unchanged.
        if (string.IsNullOrWhiteSpace(value)) return;
        _settings.Current.DownloadFolder = value;
        _settings.Save();
    }

    partial void OnThemeChanged(string value)
    {
        _settings.Current.Theme = value;
        // Records that the theme was set explicitly, including when the constructor loads a
        // non-default theme.
        _settings.Current.ThemePicked = true;
        _settings.Save();
        ThemeService.Apply(value);
    }

    partial void OnRegionChanged(string value)
    {
        _settings.Current.Region = value;
        _settings.Save();
    }

    partial void OnAllowFreePurchaseChanged(bool value) { _settings.Current.AllowFreePurchase = value; _settings.Save(); }

    partial void OnTryAllAccountsChanged(bool value) 
    {
        _settings.Current.TryAllAccounts = value;
        _settings.Save();
    }

    partial void OnAutoInstallChanged(bool value)
    {
        _settings.Current.AutoInstall = value;
        _settings.Save();
    }
}
