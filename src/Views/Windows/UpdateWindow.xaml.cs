/*
 * Offers an update described by UpdateInfo and installs it on request. The update button downloads
 * the archive through UpdateService, reporting progress to the bar, then tries to apply it and
 * shuts the application down when that works. When applying fails or the download throws, the
 * status shows the reason, the update page opens in the browser and the button is enabled again
 * for another try.
 */
using AppBack.Services;
using System.Windows;

namespace AppBack.Views.Windows;

public partial class UpdateWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly UpdateInfo _update;
    private readonly UpdateService _updates;

    public UpdateWindow(UpdateInfo update)
    {
        // The instance serves only the download; applying goes through the static TryApply.
        _updates = new UpdateService();
        InitializeComponent();
        _update = update;

        VersionText.Text = $"Текущая версия {UpdateService.CurrentVersion} → новая {update.Version}";
        NotesText.Text = string.IsNullOrWhiteSpace(update.Notes) ? "Улучшения стабильности и оформления." : update.Notes;
        Owner = Application.Current?.MainWindow;
    }

    private void OnLaterClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void OnUpdateClick(object sender, RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = false;
        UpdateButton.Content = "Скачиваем…";
        DownloadProgress.Visibility = Visibility.Visible;
        StatusText.Text = "Загружаем новую версию…";

        try
        {
            // Progress created on the UI thread reports back on it, so the handler may set the bar
            // directly.
            var progress = new Progress<double>(p => DownloadProgress.Value = p);
            var zip = await _updates.DownloadAsync(_update, progress);
            StatusText.Text = "Устанавливаем обновление и перезапускаем программу…";
            if (UpdateService.TryApply(zip, out var err))
            {
                // After a successful apply the application shuts down, and return skips the
                // failure handling below.
                Application.Current.Shutdown();
                return;
            }

            // err comes from the failed TryApply call and is shown before the update page opens.
            StatusText.Text = "Не удалось установить автоматически: " + err + ". Открываем страницу загрузки…";
            OpenUrl(_update.Url);
            UpdateButton.IsEnabled = true;
            UpdateButton.Content = "Скачать ещё раз";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Ошибка загрузки: " + ex.Message + ". Открываем страницу загрузки…";
            OpenUrl(_update.Url);
            UpdateButton.IsEnabled = true;
            UpdateButton.Content = "Скачать ещё раз";
        }
    }

    private static void OpenUrl(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true,
            });
        }
        catch
        {
        }
    }
}
