/*
 * Reads and writes whole objects as JSON files with one shared set of serializer options. Load
 * never throws: a missing file, a null result or any read or parse error returns the caller's
 * fallback. Save creates the folder, then writes to a .tmp file and moves it over the target.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AppBack.Infrastructure;

public static class JsonStore {
    private static readonly JsonSerializerOptions Options = new() {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static T Load<T>(string path, Func<T> fallback) {
        try {
            if (!File.Exists(path)) return fallback();
            var value = JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
            // A file holding the JSON literal null also yields the fallback.
            return value is not null ? value : fallback();
        } catch {
            return fallback();
        }
    }

    public static void Save<T>(string path, T value) {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        var json = JsonSerializer.Serialize(value, Options);
        // The target is replaced only after the full text is written.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, path, overwrite: true);
    }
}
