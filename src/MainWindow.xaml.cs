using System.Windows;
using AppBack.Services;
using AppBack.ViewModels;

namespace AppBack;

/// <summary>The main window: navigation, the current page, the status of tools, account and phone.</summary>
public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly MainViewModel _viewModel = new(AppServices.Settings, AppServices.Tools, AppServices.Accounts, AppServices.Log,
        AppServices.DeviceState, AppServices.Installation, AppServices.Devices, AppServices.Ipatool);

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e) => await _viewModel.InitializeAsync();
}
