using System.Windows.Media;

namespace AppBack.Services;

// SKELETON (issue 7)
public sealed class IconService(SettingsService settings)
{
    public ImageSource? LoadCached(long appId) => throw new NotImplementedException();
    public Task PreloadAsync(IEnumerable<long> appIds, Action<long, ImageSource> onLoaded, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
