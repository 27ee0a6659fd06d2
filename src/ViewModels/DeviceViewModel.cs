/*
 * Shows the device held by a shared DeviceState to the view and runs the actions on it: listing,
 * installing and removing apps, buying downloads and opening the download folder. When the state's
 * current device or tool availability changes, the mirrored properties are raised again and the
 * app list reloads. Every load replaces a shared CancellationTokenSource, so only the newest load
 * may fill Apps. An install reports percentages to its own properties and to the shared operation
 * overlay, then reloads the list. Dispose unsubscribes from the state and cancels a pending load.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using AppBack.Models;
using AppBack.Services;
using AppBack.Views.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace AppBack.ViewModels;

/// <summary>
/// Данные и действия по подключённому iPhone — значительная часть UI-логики
/// в отдельном классе-биндинг, чтобы view был шаблонным.
/// </summary>
public sealed partial class DeviceViewModel : ObservableObject, IDisposable
{
    private readonly DeviceState _state;
    private readonly DeviceService _devices;
    private readonly LogService _log;
    /// <summary>
    /// Belongs to the newest app-list load; its token tells each load whether it is still the
    /// current one.
    /// </summary>
    private CancellationTokenSource? _appsCts;

    public LicenseService License => AppServices.License;
    public IosDevice? Current => _state.Current;
    public bool HasDevice => _state.HasDevice;
    public bool ToolsAvailable => _state.ToolsAvailable;

    public ObservableCollection<InstalledApp> Apps { get; } = new();

    [ObservableProperty] private bool isLoadingApps;
    [ObservableProperty] private string? appsMessage;
    [ObservableProperty] private string? installMessage;
    [ObservableProperty] private bool isInstalling;
    [ObservableProperty] private double installProgress;
    [ObservableProperty] private bool hasInstallProgress;

    public DeviceViewModel(DeviceState state, DeviceService devices, LogService log)
    {
        _state = state;
        _devices = devices;
        _log = log;

        // Dispose removes this handler, so the state stops updating this object.
        _state.PropertyChanged += OnStateChanged;
    }

    private void OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these two names trigger a refresh. HasDevice is raised too because it reads the
        // state directly.
        if (e.PropertyName is nameof(DeviceState.Current) or nameof(DeviceState.ToolsAvailable))
        {
            OnPropertyChanged(nameof(Current));
            OnPropertyChanged(nameof(HasDevice));
            OnPropertyChanged(nameof(ToolsAvailable));
            // The task is discarded. LoadAppsAsync catches its own exceptions, so none go
            // unobserved here.
            _ = LoadAppsAsync();
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // The state is refreshed first so the reload reads the new Current device.
        await _state.RefreshAsync();
        await LoadAppsAsync();
    }

    public async Task LoadAppsAsync()
    {
        var device = _state.Current;
        // With no device, the list and message are cleared at once and no token is created. A load
        // already running is cancelled, so the unplugged phone's apps never reach the list.
        if (device is null)
        {
            _appsCts?.Cancel();
            Apps.Clear();
            AppsMessage = null;
            return;
        }

        // Cancelling before replacing makes an older load see IsCancellationRequested and return
        // without touching Apps.
        _appsCts?.Cancel();
        _appsCts = new CancellationTokenSource();
        var token = _appsCts.Token;

        IsLoadingApps = true;
        AppsMessage = null;
        try
        {
            var list = await _devices.GetInstalledAppsAsync(device.Udid, token);
            // The service may finish normally after a cancel, so a stale list is dropped here
            // instead.
            if (token.IsCancellationRequested)
                return;
            Apps.Clear();
            foreach (var app in list)
                Apps.Add(app);
            // An empty result is not treated as an error, but the user gets a hint about unlocking
            // and trust.
            if (Apps.Count == 0)
                AppsMessage = "Список пуст или недоступен. Проверьте, что iPhone разблокирован и доверяет этому компьютеру.";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The raw exception text is shown to the user and also logged as a warning.
            AppsMessage = ex.Message;
            _log.Warn($"Список приложений: {ex.Message}");
        }
        finally
        {
            // A load replaced by a newer one leaves the flag to that one.
            if (token == _appsCts.Token)
                IsLoadingApps = false;
        }
    }

    [RelayCommand]
    private void OpenPayment()
    {
        // Payment is bound to one device, so the window only opens when a device is connected.
        if (_state.Current is null)
        {
            MessageBox.Show("Подключите iPhone, чтобы купить пакет скачиваний — оплата привязана к конкретному устройству.",
                "Покупка скачиваний", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var window = new PaymentWindow(AppServices.License) { Owner = Application.Current.MainWindow };
        // ShowDialog blocks until the window closes; after that the license is refreshed without
        // awaiting.
        window.ShowDialog();
        AppServices.License.RefreshAsync();
    }

    [RelayCommand]
    private async Task InstallFileAsync()
    {
        var device = _state.Current;
        if (device is null)
        {
            InstallMessage = "Сначала подключите iPhone.";
            return;
        }

        // The dialog starts in the download folder, or in the user profile if that folder does not
        // exist.
        var dialog = new OpenFileDialog
        {
            Title = "Выберите IPA-файл",
            Filter = "Приложения iOS (*.ipa)|*.ipa|Все файлы (*.*)|*.*",
            InitialDirectory = Directory.Exists(AppServices.Settings.Current.DownloadFolder)
                ? AppServices.Settings.Current.DownloadFolder
                : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        };
        // ShowDialog returns bool?, so a cancelled or closed dialog returns before any install
        // state changes.
        if (dialog.ShowDialog() != true)
            return;

        IsInstalling = true;
        HasInstallProgress = true;
        InstallProgress = 0;
        InstallMessage = "Установка…";

        var operation = AppServices.Operation;
        operation.Show("Установка на iPhone", device.Title, "Устанавливаем IPA…", "\uE8A5", true);
        try
        {
            // Progress<T> created on the UI thread posts each callback back to it, so bound
            // properties can be set here.
            var reporter = new Progress<int>(percent =>
            {
                InstallProgress = percent;
                InstallMessage = $"Установка… {percent}%";
                operation.Report(null, null, InstallMessage, percent);
            });
            await _devices.InstallAsync(device.Udid, dialog.FileName, reporter);
            InstallMessage = "Установлено.";
            operation.Report("Готово", null, "Приложение установлено на iPhone", 100);
            // Waits 700 ms that no token can cancel before reloading the list.
            await Task.Delay(700, CancellationToken.None);
            await LoadAppsAsync();
            SuccessWindow.Show(Path.GetFileName(dialog.FileName), device.Title);
        }
        catch (Exception ex)
        {
            // After a failure, HasInstallProgress stays true and InstallProgress keeps its last
            // value.
            InstallMessage = ex.Message;
            _log.Error(ex.Message);
        }
        finally
        {
            // The overlay is hidden and IsInstalling is cleared on both success and failure.
            operation.Hide();
            IsInstalling = false;
        }
    }

    [RelayCommand]
    private async Task UninstallAsync(InstalledApp? app)
    {
        // A null app or no device returns silently; the pattern also captures the device for the
        // calls below.
        if (app is null || _state.Current is not { } device)
            return;

        var confirm = MessageBox.Show($"Удалить «{app.Name}» с iPhone?", "Удаление приложения",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
            return;

        try
        {
            // The list reloads only after a successful uninstall; a failure goes to a message box
            // and nothing is logged.
            await _devices.UninstallAsync(device.Udid, app.BundleId);
            await LoadAppsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void OpenDownloads()
    {
        var folder = AppServices.Settings.Current.DownloadFolder;
        try
        {
            // CreateDirectory does nothing if the folder exists, so opening a folder that was
            // never created still works.
            Directory.CreateDirectory(folder);
            // UseShellExecute lets the shell open a folder path in its default viewer.
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log.Warn($"Не удалось открыть папку: {ex.Message}");
        }
    }

    public void Dispose()
    {
        _state.PropertyChanged -= OnStateChanged;
        // This stops an in-flight load from writing to Apps after disposal.
        _appsCts?.Cancel();
    }
}
