/*
 * Holds a fixed in-memory list of categories and apps and finds apps by numeric id or by bundle
 * id, using linear scans. Every app's CategoryId is one of the ids listed in Categories.
 */
namespace AppBack.Infrastructure;

/// <summary>
/// A catalog app: its App Store id, bundle id, display name and category id.
/// </summary>
public sealed record KnownApp(long Id, string BundleId, string Name, string CategoryId);

/// <summary>
/// A small built-in catalog of well-known apps, shown by category on the purchases page.
/// </summary>
public static class KnownApps
{
    /// <summary>
    /// Each entry pairs the id string that KnownApp.CategoryId refers to with the Russian label
    /// shown to the user.
    /// </summary>
    public static IReadOnlyList<KnownCategory> Categories { get; } =
    [
        new("social", "Общение"),
        new("media", "Музыка и видео"),
        new("games", "Игры"),
        new("tools", "Полезное"),
    ];

    /// <summary>
    /// Every Id and every BundleId here is distinct, so each lookup has at most one match.
    /// </summary>
    public static IReadOnlyList<KnownApp> Popular { get; } =
    [
        new(686449807, "ph.telegra.Telegraph", "Telegram", "social"),
        new(310633997, "net.whatsapp.WhatsApp", "WhatsApp", "social"),
        new(389801252, "com.burbn.instagram", "Instagram", "social"),
        new(382617920, "com.viber", "Viber", "social"),
        new(544007664, "com.google.ios.youtube", "YouTube", "media"),
        new(324684580, "com.spotify.client", "Spotify", "media"),
        new(363590051, "com.netflix.Netflix", "Netflix", "media"),
        new(284993459, "com.shazam.Shazam", "Shazam", "media"),
        new(479516143, "com.mojang.minecraftpe", "Minecraft", "games"),
        new(431946152, "com.roblox.robloxmobile", "Roblox", "games"),
        new(529479190, "com.supercell.magic", "Clash of Clans", "games"),
        new(512939461, "com.kiloo.subwaysurfers", "Subway Surfers", "games"),
        new(585027354, "com.google.Maps", "Google Maps", "tools"),
        new(422689480, "com.google.Gmail", "Gmail", "tools"),
        new(535886823, "com.google.chrome.ios", "Google Chrome", "tools"),
        new(546505307, "us.zoom.videomeetings", "Zoom", "tools"),
    ];

    /// <summary>
    /// Returns null for an id that is not in Popular, for example 0.
    /// </summary>
    public static KnownApp? Find(long id) => Popular.FirstOrDefault(a => a.Id == id);

    /// <summary>Bundle ids are compared ignoring case.</summary>
    public static KnownApp? FindByBundle(string bundleId) =>
        Popular.FirstOrDefault(a => string.Equals(a.BundleId, bundleId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Null when the id is unknown, because of the null-conditional on Find's result.
    /// </summary>
    public static string? FindName(long id) => Find(id)?.Name;
}
