/*
 * Models for the result of scanning a folder tree: files with their size and selection flag,
 * folders that nest their files and subfolders, and the scan's outcome. Folder counts are computed
 * on each read by walking the subtree, so they follow IsSelected changes with no cache to update.
 */
namespace WpdConverter.Core.Conversion;

public class WpdFileInfo
{
    public string FileName { get; set; } = "";
    public string FullPath { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string Directory { get; set; } = "";
    public long FileSize { get; set; }
    public bool IsSelected { get; set; }

    /// <summary>
    /// Binary units with one decimal: 1536 bytes gives 1.5 KB, 1048576 gives 1.0 MB, and anything
    /// under 1024 stays in whole bytes.
    /// </summary>
    public string FileSizeFormatted => FileSize switch
    {
        >= 1024 * 1024 => $"{FileSize / (1024.0 * 1024):F1} MB",
        >= 1024 => $"{FileSize / 1024.0:F1} KB",
        _ => $"{FileSize} B"
    };
}

public class WpdFolderInfo
{
    public string FolderName { get; set; } = "";
    public string FullPath { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public bool IsExpanded { get; set; }
    public List<WpdFileInfo> Files { get; set; } = new();
    public List<WpdFolderInfo> SubFolders { get; set; } = new();

    /// <summary>
    /// Recursive: a folder with 2 files and one subfolder holding 3 counts 5.
    /// </summary>
    public int TotalFileCount => Files.Count + SubFolders.Sum(f => f.TotalFileCount);
    public int SelectedFileCount => Files.Count(f => f.IsSelected) + SubFolders.Sum(f => f.SelectedFileCount);
}

public class ScanResult
{
    public bool Success { get; set; }
    public WpdFolderInfo? RootFolder { get; set; }
    public int TotalFiles { get; set; }
    public string? Error { get; set; }
}
