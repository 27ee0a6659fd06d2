using System.Windows;

namespace AppBack.Views.Windows;

public partial class ErrorWindow : Wpf.Ui.Controls.FluentWindow
{
    public ErrorWindow(string appName, string message)
    {
        InitializeComponent();

        AppNameText.Text = appName;
        MessageText.Text = message;

        Owner = Application.Current?.MainWindow;
    }

    /// <summary>Tells, as a dialog, why a download or install of the app failed.</summary>
    public static void Show(string appName, string message) => new ErrorWindow(appName, message).ShowDialog();

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
