/*
 * Holds one entry of the downloaded .ipa library, whose stored fields go to JSON while display
 * helpers marked JsonIgnore are recomputed on read. It also defines the timestamped entry type of
 * the install log.
 */
using AppBack.Infrastructure;
using System.Text.Json.Serialization;

namespace AppBack.Models;

/// <summary>Запись в библиотеке скачанных .ipa с рабочего стола.</summary>
public sealed class LibraryItem {
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public long AppId { get; set; }
    public string BundleId { get; set; } = "";
    public string Name { get; set; } = "";
    public string IconUrl { get; set; }
    public string FilePath { get; set; } = "";
    public long SizeBytes { get; set; }
    public DateTimeOffset DownloadedAt { get; set; } = DateTimeOffset.Now;
    public string AccountEmail { get; set; }

    [JsonIgnore]
    public string DisplayName {
        get {
            // Placeholder names starting "Приложение " or blank names are looked up by AppId in
            // KnownApps; if that gives null the stored Name is kept.
            if (Name.StartsWith("Приложение ", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(Name))
                return KnownApps.FindName(AppId) ?? Name;
            return Name;
        }
    }

    [JsonIgnore]
    public bool HasIcon => !string.IsNullOrWhiteSpace(IconUrl);

    [JsonIgnore]
    public string Initial => DisplayName.Length > 0 ? DisplayName.Substring(0, 1).ToUpperInvariant() : "?";

    [JsonIgnore]
    public string AccentColor {
        get {
            string[] palette = { "#5B8CFF", "#A855F7", "#3DD68C", "#FFC24B", "#FF7B72", "#38BDF8", "#F472B6" };
            int hash = 0;
            // Masking with int.MaxValue keeps the hash non-negative, so the index stays within
            // 0..6 and a given name always maps to the same colour.
            foreach (char c in DisplayName) unchecked { hash = (hash * 31 + c) & int.MaxValue; }
            return palette[hash % palette.Length];
        }
    }

    public string SizeText {
        get {
            // Zero or negative sizes show a dash.
            if (SizeBytes <= 0) return "—";
            // Below 1 GiB whole megabytes are shown (52,428,800 bytes gives "50 МБ"); above it,
            // one decimal of gigabytes (2,147,483,648 gives 2.0 ГБ).
            if (SizeBytes < 1024L * 1024 * 1024)
                return $"{SizeBytes / 1024.0 / 1024:0} МБ";
            return $"{SizeBytes / 1024.0 / 1024 / 1024:0.0} ГБ";
        }
    }

    [JsonIgnore]
    public bool FileExists => !string.IsNullOrEmpty(FilePath) && File.Exists(FilePath);
}

/// <summary>Запись журнала установки.</summary>
public sealed record LogEntry(DateTimeOffset Time, string Level, string Message) {
    /// <summary>
    /// 24-hour clock, with no date.
    /// </summary>
    public string TimeText => Time.ToString("HH:mm:ss");
}
