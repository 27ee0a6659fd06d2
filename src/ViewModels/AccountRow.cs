/*
 * Wraps one account model for display in a list. The shown name, initial and last-login text are
 * read straight from the model, and the toolkit generates notifying properties for the active,
 * busy and session state. The derived texts raise no change events of their own, so Refresh must
 * be called after the model changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AppBack.ViewModels;

/// <summary>Строка аккаунта в списке: сессия, занятость и состояние активности.</summary>
public sealed partial class AccountRow : ObservableObject
{
    public AccountRow(AppBack.Models.AppleAccount account)
    {
        Account = account;
    }

    public AppBack.Models.AppleAccount Account { get; }

    public string Email => Account.Email;

    public string DisplayName => string.IsNullOrWhiteSpace(Account.DisplayName) ? Account.Email : Account.DisplayName;

    /// <summary>
    /// Uppercases the email's first character, so "bob@x" gives "B"; an empty email gives "?".
    /// </summary>
    public string Initial => Email.Length > 0 ? Email[..1].ToUpperInvariant() : "?";

    public string LastLoginText => Account.LastLoginUtc is { } t
        ? $"Последний вход: {t.LocalDateTime:dd.MM.yyyy HH:mm}"
        : "Ещё не входили на этом компьютере";

    [ObservableProperty]
    private bool isActive;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool hasSession;

    [ObservableProperty]
    private string sessionText = "Проверяем сессию…";

    public void Refresh()
    {
        OnPropertyChanged(nameof(LastLoginText));
        OnPropertyChanged(nameof(DisplayName));
    }
}
