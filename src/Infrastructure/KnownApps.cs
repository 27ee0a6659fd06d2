namespace AppBack.Infrastructure;

// SKELETON (issue 7)
public sealed record KnownApp(long Id, string BundleId, string Name, string CategoryId);

public static class KnownApps
{
    public static IReadOnlyList<KnownCategory> Categories { get; } = [];
    public static IReadOnlyList<KnownApp> Popular { get; } = [];
    public static KnownApp? Find(long id) => Popular.FirstOrDefault(a => a.Id == id);
    public static KnownApp? FindByBundle(string bundleId) => throw new NotImplementedException();
    public static string? FindName(long id) => Find(id)?.Name;
}
