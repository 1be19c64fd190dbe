namespace WpdConverter.Core.Models;

/// <summary>
/// Everything product-specific that the windows and the core services need. Tests change
/// DataFolder or LicenseServerUrl with <c>with</c>.
/// </summary>
public sealed record ProductProfile
{
    public static ProductProfile Lotus { get; } = new();

    public string SourceFormatLabel { get; init; } = "Lotus 1-2-3";
    public IReadOnlyList<string> InputExtensions { get; init; } = [".wk1", ".wk3", ".wk4", ".wks", ".123"];
    public string LicensePrefix { get; init; } = "LOTS";
    public string DataFolder { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LotusConverter");
    public string LicenseServerUrl { get; init; } = "https://license.example/api/activate";

    public bool HasInputExtension(string path) =>
        InputExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public bool MatchesSignature(string path) => LotusSignature.ReadVersion(path) != null;
}
