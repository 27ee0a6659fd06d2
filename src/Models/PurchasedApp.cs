/*
 * Observable item for one app shown from an account's purchases or from the local catalog, with
 * state that drives a per-item download view. Callers run Prepare, then any number of Report
 * calls, then Complete or Fail; the state setters are private, so these four methods are the only
 * way to change it. Each change raises PropertyChanged so bound views update.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace AppBack.Models;

public sealed partial class PurchasedApp : ObservableObject {
    public long Id { get; set; }
    public string BundleId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public DateTimeOffset? PurchaseDate { get; set; }
    public string IconUrl { get; set; }
    public bool InStore { get; set; }

    /// <summary>True, если приложение есть в покупках аккаунта; false — только из локального справочника.</summary>
    [JsonIgnore]
    public bool InPurchases { get; set; } = true;

    [JsonIgnore]
    public bool IsCatalogOnly => !InPurchases;

    [JsonIgnore]
    public bool HasIcon => Icon != null;

    [JsonIgnore]
    public string SourceText => InPurchases ? "" : "из справочника";

    /// <summary>
    /// The toolkit generates a public Icon property from this field; the image is never serialized.
    /// </summary>
    [ObservableProperty]
    [JsonIgnore]
    private ImageSource icon;

    /// <summary>
    /// HasIcon is computed from Icon, so its change is raised here or bindings to it would not
    /// refresh.
    /// </summary>
    partial void OnIconChanged(ImageSource value) => OnPropertyChanged(nameof(HasIcon));

    /// <summary>
    /// SetProperty raises PropertyChanged only when the value actually changes.
    /// </summary>
    private bool _isBusy;
    public bool IsBusy {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    private string _status = "";
    public string Status {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    private double _progress;
    public double Progress {
        get => _progress;
        private set => SetProperty(ref _progress, value);
    }

    private bool _hasProgress;
    public bool HasProgress {
        get => _hasProgress;
        private set => SetProperty(ref _hasProgress, value);
    }

    private bool _isDone;
    public bool IsDone {
        get => _isDone;
        private set => SetProperty(ref _isDone, value);
    }

    public string Initial => Name.Length > 0 ? Name.Substring(0, 1).ToUpperInvariant() : "?";

    /// <summary>
    /// Converted to local time before formatting as dd.MM.yyyy; empty when there is no date.
    /// </summary>
    public string PurchaseDateText => PurchaseDate?.LocalDateTime.ToString("dd.MM.yyyy") ?? "";

    /// <summary>
    /// Joins bundle id, version with a "v" prefix and purchase date, leaving out empty parts.
    /// </summary>
    public string Subtitle =>
        string.Join(" · ", new[] { BundleId, string.IsNullOrEmpty(Version) ? null : $"v{Version}", string.IsNullOrEmpty(PurchaseDateText) ? null : PurchaseDateText }
            .Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>
    /// Same hash and palette as LibraryItem, keyed on Name, so equal names get equal colours in
    /// both lists.
    /// </summary>
    public string AccentColor {
        get {
            string[] palette = { "#5B8CFF", "#A855F7", "#3DD68C", "#FFC24B", "#FF7B72", "#38BDF8", "#F472B6" };
            int hash = 0;
            foreach (char c in Name) unchecked { hash = (hash * 31 + c) & int.MaxValue; }
            return palette[hash % palette.Length];
        }
    }

    /// <summary>
    /// Clears any previous finished or progress state before a new run starts.
    /// </summary>
    public void Prepare() {
        IsBusy = true;
        IsDone = false;
        HasProgress = false;
        Progress = 0;
        Status = "Подготовка…";
    }

    public void Report(string message, double? percent) {
        Status = message;
        // A null percent updates only the text and leaves the previous bar as it was; 120 is
        // clamped to 100 and -5 to 0.
        if (percent.HasValue) {
            HasProgress = true;
            Progress = Math.Clamp(percent.Value, 0, 100);
        }
    }

    /// <summary>
    /// Differs from Fail only in setting IsDone to true.
    /// </summary>
    public void Complete(string message) {
        IsBusy = false;
        HasProgress = false;
        IsDone = true;
        Status = message;
    }

    public void Fail(string message) {
        IsBusy = false;
        HasProgress = false;
        IsDone = false;
        Status = message;
    }
}
