namespace WpdConverter.Core.Models;

/// <summary>Saved choices of the main window; enums are kept as their names.</summary>
public class ConversionPreset
{
    public string Name { get; set; } = "";
    public List<string> Formats { get; set; } = new();
    public string OutputMode { get; set; } = "";
    public string OutputDirectory { get; set; } = "";
    public bool KeepFolderStructure { get; set; }
    public string ConflictResolution { get; set; } = "";
    public string FilenamePattern { get; set; } = "{name}";
    public bool PreserveMetadata { get; set; }
    public bool ExtractMetadata { get; set; }
    public bool MetadataOnly { get; set; }
}
