/*
 * Downloads a small JSON manifest, parses its version and compares it with the entry assembly's
 * version after padding missing parts with zero. Network, JSON and version-parse failures all
 * reach the caller as exceptions.
 */
using System.Net.Http.Json;
using System.Reflection;

namespace WpdConverter.Core.Services;

public record UpdateInfo(bool IsUpdateAvailable, string LatestVersion, string CurrentVersion, string? DownloadUrl);

/// <summary>Compares the version in the update manifest with the running program's.</summary>
public static class UpdateChecker
{
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static string ManifestUrl { get; set; } = "https://updates.example/lotus-converter/latest.json";

    /// <summary>Fetches the manifest; a failed request or a bad manifest throws.</summary>
    public static async Task<UpdateInfo> CheckForUpdateAsync()
    {
        // A JSON null body deserializes to null and becomes InvalidDataException.
        var manifest = await HttpClient.GetFromJsonAsync<Manifest>(ManifestUrl)
            ?? throw new InvalidDataException("The update manifest is empty.");
        var latest = Normalize(Version.Parse(manifest.Version ?? throw new InvalidDataException("The update manifest has no version.")));
        // Without an entry assembly version, 0.0 is assumed, so any manifest version above 0.0
        // counts as newer.
        var current = Normalize(Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0));
        return new UpdateInfo(latest > current, latest.ToString(3), current.ToString(3), manifest.DownloadUrl);
    }

    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    private record Manifest(string? Version, string? DownloadUrl);
}
