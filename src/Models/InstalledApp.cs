namespace AppBack.Models;

/// <summary>An app installed on the connected iPhone.</summary>
public sealed record InstalledApp(string BundleId, string Name, string Version);
