/*
 * Signs an Apple account in through AppServices.Ipatool, either a new one typed by the user or the
 * account passed to the constructor, whose email is then locked. Each attempt in OnLoginClick
 * checks the input, finds a password from the box or from stored values, and calls LoginAsync. A
 * two-factor answer keeps the account and password in fields, shows the code box and waits for a
 * second attempt that sends the code. Success saves the account and closes the dialog with
 * DialogResult true. SetBusy sets the _busy flag around each attempt, which blocks a second start
 * from both the button and Enter.
 */
using AppBack.Models;
using AppBack.Services;
using System.Windows;
using System.Windows.Input;

namespace AppBack.Views.Windows;

public partial class LoginWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Account given to the constructor; when set, the email cannot be edited and this account is
    /// used if _account is still null.
    /// </summary>
    private readonly AppleAccount? _existing;
    /// <summary>
    /// Account from the last attempt that reached Success or TwoFactorRequired; later attempts use
    /// it before _existing.
    /// </summary>
    private AppleAccount? _account;
    /// <summary>
    /// Password sent in the attempt that brought the code stage; it fills an empty password box and
    /// shows when the user has changed the password.
    /// </summary>
    private string? _pendingPassword;
    /// <summary>
    /// True once Apple asks for a code; the next attempt then sends CodeBox text and the button
    /// reads as a confirm action.
    /// </summary>
    private bool _needsCode;
    private bool _busy;

    public LoginWindow(AppleAccount? account)
    {
        InitializeComponent();
        _existing = account;

        if (account != null)
        {
            HeadingText.Text = "Вход в Apple ID";
            EmailBox.Text = account.Email;
            EmailBox.IsEnabled = false;
            // An existing account may be signed in with an empty password box, because
            // OnLoginClick then falls back to its stored password.
            PasswordHint.Visibility = Visibility.Visible;
        }

        Loaded += (_, _) =>
        {
            if (account == null) EmailBox.Focus();
            else PasswordBox.Focus();
        };
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Both keys are ignored while an attempt runs, so Enter cannot start a second login and
        // Escape cannot close the dialog mid-request.
        if (e.Key == Key.Enter && !_busy)
        {
            OnLoginClick(sender, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && !_busy)
        {
            OnCancelClick(sender, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    private async void OnLoginClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        var email = EmailBox.Text.Trim();
        // && binds tighter than ||: input is rejected when empty, or when it lacks '@' and is
        // under 6 characters; "12345" fails, "a@b" passes.
        if (email.Length == 0 || !email.Contains('@') && email.Length < 6)
        {
            ShowError("Укажите Apple ID (email или номер телефона).");
            return;
        }

        var password = PasswordBox.Password;
        if (password.Length == 0)
        {
            // Fallback order for an empty box: the pending two-factor password, then the stored
            // password of _account, then that of _existing, else empty.
            password = _pendingPassword ?? (_account != null ? AppServices.Accounts.GetPassword(_account) : null) ?? (_existing != null ? AppServices.Accounts.GetPassword(_existing) : null) ?? "";
        }

        if (password.Length == 0)
        {
            ShowError("Введите пароль Apple ID.");
            return;
        }

        string? code = _needsCode ? CodeBox.Text.Trim() : null;
        if (_needsCode && code is { Length: 0 })
        {
            ShowError("Введите код из двухфакторной аутентификации.");
            return;
        }

        // A changed password drops the typed code, so this attempt starts from the password stage
        // again and may ask for a new code.
        if (_needsCode && _pendingPassword != null && _pendingPassword != password)
        {
            // Юзер ввёл код и изменил пароль — начинаем с стадии TwoFactor заново.
            _needsCode = false;
            code = null;
            CodePanel.Visibility = Visibility.Collapsed;
        }

        SetBusy(true);
        HideError();

        try
        {
            AppleAccount working;
            if (_account != null) working = _account;
            else if (_existing != null) working = _existing;
            else
            {
                // A new email is first looked up in the store, so signing in again updates the
                // saved record instead of adding a copy.
                working = AppServices.Accounts.FindByEmail(email) ?? new AppleAccount { Email = email };
            }

            // A null code means the first stage; a code is sent only after TwoFactorRequired.
            var result = await AppServices.Ipatool.LoginAsync(working, password, code);

            switch (result.Status)
            {
                case LoginStatus.Success:
                    working.LastLoginUtc = DateTimeOffset.Now;
                    working.LastError = null;
                    // The password is stored in protected form, which is what lets a later attempt
                    // run with an empty password box.
                    working.ProtectedPassword = SettingsService.Protect(password);
                    if (!string.IsNullOrWhiteSpace(result.AccountName))
                        working.DisplayName = result.AccountName;

                    // The account is matched by Id to choose between updating the saved record and
                    // adding it.
                    if (AppServices.Accounts.Accounts.Any(a => a.Id == working.Id))
                        AppServices.Accounts.Update(working);
                    else
                        AppServices.Accounts.AddExisting(working);

                    _account = working;

                    // Если это первый аккаунт — делаем его активным.
                    var settings = AppServices.Settings;
                    if (string.IsNullOrEmpty(settings.Current.ActiveAccountId))
                    {
                        settings.Current.ActiveAccountId = _account.Id;
                        settings.Save();
                    }

                    DialogResult = true;
                    Close();
                    break;

                case LoginStatus.TwoFactorRequired:
                    _account = working;
                    _pendingPassword = password;
                    // A second TwoFactorRequired while a code was already sent means the code
                    // stage failed again; the code box stays visible.
                    if (_needsCode)
                    {
                        // Apple уже отдала стадию кода, а код всё равно не подошёл.
                        // Нельзя уводить юзера обратно к вводу пароля — он его уже
                        // принял. Чаще всего причина другая (неверный Apple ID /
                        // пароль), поэтому показываем понятную ошибку.
                        ShowError("Apple не приняла Apple ID, пароль или код. Проверьте данные и попробуйте снова.");
                        break;
                    }
                    _needsCode = true;
                    CodePanel.Visibility = Visibility.Visible;
                    ShowInfo("Введите код, который Apple отправила на ваши устройства. Если код не приходит — проверьте правильность Apple ID и пароля.");
                    CodeBox.Focus();
                    ContentScroller.ScrollToEnd();
                    break;

                default:
                    var message = result.Error ?? "Не удалось войти. Проверьте Apple ID и пароль.";
                    // In the code stage the message gets a suffix, since the code may be as wrong
                    // as the password.
                    ShowError(_needsCode ? message + " Проверьте Apple ID, пароль и код — Apple не приняла данные." : message);
                    break;
            }
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            // Runs after every outcome, so controls come back even after an exception.
            SetBusy(false);
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        BusyRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        BusyHint.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        LoginButton.IsEnabled = !busy;
        // The email stays disabled for an existing account even when not busy.
        EmailBox.IsEnabled = !busy && _existing == null;
        PasswordBox.IsEnabled = !busy;
        CodeBox.IsEnabled = !busy;
        LoginButton.Content = busy ? "Входим…" : _needsCode ? "Подтвердить код" : "Войти";
    }

    private void ShowError(string message)
    {
        StatusPanel.Visibility = Visibility.Visible;
        StatusPanel.Background = (System.Windows.Media.Brush)FindResource("DangerSoftBrush");
        StatusText.Text = message;
    }

    private void ShowInfo(string message)
    {
        StatusPanel.Visibility = Visibility.Visible;
        StatusPanel.Background = (System.Windows.Media.Brush)FindResource("AccentSoftBrush");
        StatusText.Text = message;
    }

    private void HideError()
    {
        StatusPanel.Visibility = Visibility.Collapsed;
        StatusText.Text = "";
    }
}
