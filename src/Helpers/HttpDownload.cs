using System.Net.Http;

namespace AppBack.Helpers;

/// <summary>Saves an HTTP answer's body to a file.</summary>
public static class HttpDownload
{
    /// <summary>
    /// Writes the body to path, reporting after each chunk the share done (0..1), or null while the
    /// size is unknown.
    /// </summary>
    public static async Task SaveAsync(HttpResponseMessage response, string path, Action<double?> onProgress, CancellationToken cancellationToken = default)
    {
        var total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            done += read;
            onProgress(total > 0 ? (double)done / total.Value : null);
        }
    }
}
