using System.Net.Http;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AppBack.Infrastructure;

namespace AppBack.Services;

/// <summary>
/// App icons: a disk cache under AppPaths.Cache/icons, filled from the iTunes lookup of the chosen
/// App Store region. Images are frozen, so any thread may use them.
/// </summary>
public sealed class IconService(SettingsService settings)
{
    private readonly HttpClient _http = new();

    private static string IconPath(long appId) => Path.Combine(AppPaths.Cache, "icons", appId + ".png");

    /// <summary>Null when the icon is not on disk yet.</summary>
    public ImageSource? LoadCached(long appId)
    {
        var path = IconPath(appId);
        return File.Exists(path) ? ToImage(File.ReadAllBytes(path)) : null;
    }

    /// <summary>
    /// Looks up the ids without a cached icon, saves each artwork and hands it to the callback.
    /// Ids the store does not know get no callback.
    /// </summary>
    public async Task PreloadAsync(IEnumerable<long> appIds, Action<long, ImageSource> onLoaded, CancellationToken cancellationToken = default)
    {
        var missing = appIds.Where(id => id > 0 && !File.Exists(IconPath(id))).Distinct().ToList();
        Directory.CreateDirectory(Path.Combine(AppPaths.Cache, "icons"));
        // One lookup asks for up to 100 ids, which keeps the address short.
        foreach (var batch in missing.Chunk(100))
        {
            var url = $"https://itunes.apple.com/lookup?id={string.Join(',', batch)}&country={settings.Current.Region}";
            using var lookup = JsonDocument.Parse(await _http.GetStringAsync(url, cancellationToken));
            foreach (var result in lookup.RootElement.GetProperty("results").EnumerateArray())
            {
                if (!result.TryGetProperty("trackId", out var trackId) || !result.TryGetProperty("artworkUrl100", out var artwork))
                    continue;
                // The bytes are kept as sent (often JPEG); the decoder reads the format from the content.
                var data = await _http.GetByteArrayAsync(artwork.GetString(), cancellationToken);
                await File.WriteAllBytesAsync(IconPath(trackId.GetInt64()), data, cancellationToken);
                onLoaded(trackId.GetInt64(), ToImage(data));
            }
        }
    }

    private static BitmapImage ToImage(byte[] data)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(data);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
