using AppBack.Models;

namespace AppBack.Services;

// SKELETON (issue 4)
public sealed class AccountsService
{
    public IReadOnlyList<AppleAccount> Accounts => throw new NotImplementedException();
    public event Action? Changed;
    public void NotifyChanged() => Changed?.Invoke();
    public AppleAccount? FindByEmail(string email) => throw new NotImplementedException();
    public void AddExisting(AppleAccount account) => throw new NotImplementedException();
    public void Update(AppleAccount account) => throw new NotImplementedException();
    public void Remove(string id) => throw new NotImplementedException();
    public string? GetPassword(AppleAccount account) => throw new NotImplementedException();
}
