/*
 * Lets the user pick a tariff, creates a payment through LicenseService, opens its confirmation
 * link in the browser and waits for the payment to arrive. After a payment is created, a
 * DispatcherTimer checks it every five seconds without messages, and the check button runs the
 * same CheckPaymentAsync with messages shown. A paid result stops the timer, shows the new
 * downloads and closes the dialog with DialogResult true. _paymentId ties each check to the
 * payment from the last OnPayClick, and the timer stops when the window closes.
 */
using AppBack.Services;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace AppBack.Views.Windows;

public partial class PaymentWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly LicenseService _license;
    private readonly DispatcherTimer _pollTimer;
    /// <summary>
    /// Zero until a payment is created; CheckPaymentAsync returns at once while it is zero or less.
    /// </summary>
    private int _paymentId;

    public PaymentWindow(LicenseService license)
    {
        InitializeComponent();
        _license = license;

        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _pollTimer.Tick += async (_, _) => await CheckPaymentAsync(silent: true);

        Owner = Application.Current?.MainWindow;

        Loaded += async (_, _) => await InitializeAsync();
        // Stopping the timer here keeps ticks from checking payments after the window is gone.
        Closed += (_, _) => _pollTimer.Stop();
    }

    private async System.Threading.Tasks.Task InitializeAsync()
    {
        RemainingText.Text = _license.Current is { } lic
            ? $"{lic.DeviceLine} — {lic.DownloadsText.ToLowerInvariant()}"
            : _license.DownloadsText;

        try
        {
            // Cached tariffs are reused; a network load runs only when the cache is empty.
            var tariffs = _license.Tariffs.Count > 0 ? _license.Tariffs : await _license.LoadTariffsAsync();
            TariffsList.ItemsSource = tariffs;
            // Selecting the first tariff raises the selection handler, which enables the pay
            // button.
            if (tariffs.Count > 0) TariffsList.SelectedIndex = 0;
            else
            {
                ShowStatus("Не удалось загрузить тарифы. Проверьте подключение к интернету.", true);
                PayButton.IsEnabled = false;
            }
        }
        catch (Exception ex)
        {
            ShowStatus("Не удалось загрузить тарифы: " + ex.Message, true);
            PayButton.IsEnabled = false;
        }
    }

    private void OnTariffSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        PayButton.IsEnabled = TariffsList.SelectedItem is TariffInfo;
    }

    private async void OnPayClick(object sender, RoutedEventArgs e)
    {
        if (TariffsList.SelectedItem is not TariffInfo tariff) return;

        PayButton.IsEnabled = false;
        PayButton.Content = "Создаём платёж…";

        var result = await _license.CreatePaymentAsync(tariff.Id);
        // The button is restored before the result is checked, so the user can retry after a
        // failure.
        PayButton.Content = "Оплатить в браузере";
        PayButton.IsEnabled = true;

        // A reported success without a confirmation link is treated as a failure.
        if (!result.Success || string.IsNullOrWhiteSpace(result.ConfirmationUrl))
        {
            ShowStatus(result.Error ?? "Не удалось создать платёж.", true);
            return;
        }

        _paymentId = result.PaymentId;
        LinkBox.Text = result.ConfirmationUrl;
        LinkPanel.Visibility = Visibility.Visible;
        CheckButton.Visibility = Visibility.Visible;
        ShowStatus("Открыли страницу оплаты в браузере. После оплаты нажмите «Проверить оплату».", false);
        // The link panel shows the URL too, so the user can open or copy it if the browser did not
        // start.
        OpenUrl(result.ConfirmationUrl);
        _pollTimer.Start();
    }

    private void OnOpenLinkClick(object sender, RoutedEventArgs e)
    {
        var url = LinkBox.Text;
        if (!string.IsNullOrEmpty(url)) OpenUrl(url);
    }

    private void OnCopyLinkClick(object sender, RoutedEventArgs e)
    {
        var url = LinkBox.Text;
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            Clipboard.SetText(url);
            ShowStatus("Ссылка скопирована.", false);
        }
        catch
        {
        }
    }

    private async void OnCheckPaymentClick(object sender, RoutedEventArgs e)
    {
        await CheckPaymentAsync(silent: false);
    }

    private async System.Threading.Tasks.Task CheckPaymentAsync(bool silent)
    {
        if (_paymentId <= 0) return;

        var result = await _license.CheckPaymentAsync(_paymentId);
        if (result.Paid)
        {
            _pollTimer.Stop();
            RemainingText.Text = _license.Current?.DownloadsText ?? "Скачивания зачислены.";
            ShowStatus("Оплата получена, скачивания зачислены на этот iPhone.", false);
            await System.Threading.Tasks.Task.Delay(900);
            DialogResult = true;
            Close();
            return;
        }

        // Timer ticks pass silent, so an unpaid result does not overwrite the status every five
        // seconds.
        if (!silent)
        {
            // The status text is compared ignoring case; any other unpaid status gets the
            // wait-and-retry message.
            ShowStatus(
                string.Equals(result.Status, "canceled", StringComparison.OrdinalIgnoreCase)
                    ? "Платёж отменён. Можно попробовать снова."
                    : "Оплата пока не поступила. Если вы только что оплатили — подождите несколько секунд и проверьте ещё раз.",
                false);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowStatus(string text, bool isError)
    {
        StatusPanel.Visibility = Visibility.Visible;
        StatusPanel.Background = (System.Windows.Media.Brush)FindResource(isError ? "DangerSoftBrush" : "ChipBrush");
        StatusText.Text = text;
    }

    private static void OpenUrl(string url)
    {
        // UseShellExecute makes the shell open the URL in the default browser; failures are
        // ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }
}
