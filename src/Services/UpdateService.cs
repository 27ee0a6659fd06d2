namespace AppBack.Services;

// SKELETON (issue 6)
public sealed record UpdateInfo(string Version, string Url, string? Notes);

public sealed class UpdateService
{
    public static string CurrentVersion => throw new NotImplementedException();
    public static void CleanupOldBackup() => throw new NotImplementedException();
    public Task<UpdateInfo?> CheckAsync() => throw new NotImplementedException();
    public Task<string> DownloadAsync(UpdateInfo update, IProgress<double>? progress) => throw new NotImplementedException();
    public static bool TryApply(string zipPath, out string error) => throw new NotImplementedException();
}
