/*
 * Shows a modal notice after an app is installed, naming the app, the device and, when given, the
 * Apple ID used; Show builds and opens it, ignoring any exception it raises.
 */
using System.Windows;

namespace AppBack.Views.Windows;

public partial class SuccessWindow : Wpf.Ui.Controls.FluentWindow
{
    public SuccessWindow(string appName, string deviceName, string? accountEmail)
    {
        InitializeComponent();

        AppNameText.Text = appName;
        // A blank device name gives a generic line about the connected iPhone.
        DeviceText.Text = string.IsNullOrWhiteSpace(deviceName)
            ? "Приложение установлено на подключённый iPhone."
            : $"Приложение установлено на {deviceName}.";

        // The account line stays hidden unless an email was passed.
        if (!string.IsNullOrWhiteSpace(accountEmail))
        {
            AccountText.Text = "Скачано под Apple ID: " + accountEmail + ". Если iPhone попросит подтверждение при первом запуске, войдите под этим аккаунтом.";
            AccountText.Visibility = Visibility.Visible;
        }

        Owner = Application.Current?.MainWindow;
    }

    public static void Show(string appName, string deviceName, string? accountEmail = null)
    {
        try
        {
            var window = new SuccessWindow(appName, deviceName, accountEmail);
            window.ShowDialog();
        }
        catch
        {
            // Окно благодарности не критично — установка уже успешна.
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
