/*
 * Mirrors the accounts service as a list of rows and marks the row whose id matches the active id
 * stored in settings. Commands add, log in, activate and remove accounts, and RefreshAsync checks
 * each row's session through the ipatool service. Rebuild replaces every row, so Add calls
 * RefreshAsync afterwards to fill the session state in again.
 */
using System.Collections.ObjectModel;
using System.Windows;
using AppBack.Services;
using AppBack.Views.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppBack.ViewModels;

public sealed partial class AccountsViewModel : ObservableObject
{
    private readonly AccountsService _accounts;
    private readonly SettingsService _settings;
    private readonly IpatoolService _ipatool;
    private readonly LogService _log;

    public ObservableCollection<AccountRow> Rows { get; } = [];

    [ObservableProperty]
    private string? message;

    [ObservableProperty]
    private bool isRefreshing;

    public AccountsViewModel(AccountsService accounts, SettingsService settings,
        IpatoolService ipatool, LogService log)
    {
        _accounts = accounts;
        _settings = settings;
        _ipatool = ipatool;
        _log = log;
        Rebuild();
    }

    /// <summary>
    /// Discards and recreates all rows, so busy, session flags and session text return to their
    /// defaults until the next refresh.
    /// </summary>
    public void Rebuild()
    {
        Rows.Clear();
        foreach (var acc in _accounts.Accounts)
        {
            Rows.Add(new AccountRow(acc)
            {
                IsActive = acc.Id == _settings.Current.ActiveAccountId,
            });
        }

        // Если активный не задан — первый аккаунт становится основным.
        if (Rows.Count > 0 && Rows.All(r => !r.IsActive))
        {
            // Saving the first row's id makes this fallback persistent, so later rebuilds find an
            // active row without repeating it.
            Rows[0].IsActive = true;
            _settings.Current.ActiveAccountId = Rows[0].Account.Id;
            _settings.Save();
            _accounts.NotifyChanged();
        }

        Message = Rows.Count == 0
            ? "Добавьте Apple ID, под которым приложение уже скачивали — своё или родственника."
            : null;
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // With no rows there is nothing to check, and IsRefreshing is never set.
        if (Rows.Count == 0) return;
        IsRefreshing = true;
        try
        {
            // Each session check is awaited before the next starts, so only one row is busy at a
            // time.
            foreach (var row in Rows)
            {
                row.IsBusy = true;
                // The finally clears IsBusy even when the check throws, and the outer one resets
                // IsRefreshing.
                try
                {
                    var alive = await _ipatool.HasSessionAsync(row.Account);
                    row.HasSession = alive;
                    row.SessionText = alive ? "Сессия активна" : "Нужно войти";
                }
                finally
                {
                    row.IsBusy = false;
                }
            }
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    [RelayCommand]
    private void Add()
    {
        var win = new LoginWindow(null) { Owner = Application.Current.MainWindow };
        if (win.ShowDialog() == true)
        {
            Rebuild();
            // Started without awaiting, so the confirmation message is set right away while the
            // sessions are still being checked.
            _ = RefreshAsync();
            Message = "Аккаунт добавлен. Теперь можно скачивать купленные приложения.";
        }
    }

    [RelayCommand]
    private async Task LoginAsync(AccountRow? row)
    {
        if (row is null) return;
        var win = new LoginWindow(row.Account) { Owner = Application.Current.MainWindow };
        if (win.ShowDialog() == true)
        {
            // Re-raises the derived texts so that any change the dialog made to this row's account
            // model becomes visible.
            row.Refresh();
            await RefreshAsync();
        }
    }

    [RelayCommand]
    private void Activate(AccountRow? row)
    {
        if (row is null) return;
        _settings.Current.ActiveAccountId = row.Account.Id;
        _settings.Save();
        // Rows are matched by account id, which leaves exactly one row active when the ids are
        // distinct.
        foreach (var r in Rows) r.IsActive = r.Account.Id == row.Account.Id;
        _accounts.NotifyChanged();
        Message = "Основной аккаунт: " + row.Email;
    }

    [RelayCommand]
    private async Task RemoveAsync(AccountRow? row)
    {
        if (row is null) return;
        if (MessageBox.Show($"Удалить аккаунт {row.Email} из приложения?", "Удаление аккаунта",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        // Сначала отзываем сессию в ipatool, затем удаляем аккаунт.
        await _ipatool.RevokeAsync(row.Account);
        _accounts.Remove(row.Account.Id);

        if (_settings.Current.ActiveAccountId == row.Account.Id)
        {
            // The first remaining account becomes active, or the id becomes null when none are
            // left; Rebuild below then marks that row active.
            _settings.Current.ActiveAccountId = _accounts.Accounts.FirstOrDefault()?.Id;
            _settings.Save();
        }

        Rebuild();
        _log.Info($"Аккаунт {row.Email} удалён.");
    }
}
