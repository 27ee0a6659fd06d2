using AppBack.Infrastructure;
using AppBack.Models;

namespace AppBack.Services;

/// <summary>
/// The saved Apple IDs, kept in AppPaths.AccountsFile; every change is saved at once and raises Changed.
/// </summary>
public sealed class AccountsService
{
    private readonly List<AppleAccount> _accounts = JsonStore.Load(AppPaths.AccountsFile, () => new List<AppleAccount>());

    public IReadOnlyList<AppleAccount> Accounts => _accounts;

    public event Action? Changed;

    public void NotifyChanged() => Changed?.Invoke();

    /// <summary>Emails are compared without regard to case.</summary>
    public AppleAccount? FindByEmail(string email) =>
        _accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

    public void AddExisting(AppleAccount account)
    {
        _accounts.Add(account);
        Save();
    }

    /// <summary>Replaces the saved account with the same Id.</summary>
    public void Update(AppleAccount account)
    {
        var index = _accounts.FindIndex(a => a.Id == account.Id);
        if (index >= 0) _accounts[index] = account;
        Save();
    }

    public void Remove(string id)
    {
        _accounts.RemoveAll(a => a.Id == id);
        Save();
    }

    /// <summary>Null when no password is saved or it cannot be decrypted.</summary>
    public string? GetPassword(AppleAccount account) => SettingsService.Unprotect(account.ProtectedPassword);

    private void Save()
    {
        JsonStore.Save(AppPaths.AccountsFile, _accounts);
        NotifyChanged();
    }
}
