using WpdConverter.Core.Models;

namespace WpdConverter.Core.Conversion;

public class DirectoryScanner
{
    private readonly ProductProfile _product;

    public DirectoryScanner(ProductProfile product)
    {
        _product = product;
    }

    /// <summary>
    /// Builds the folder tree off the calling thread. Subfolders with no matching file at any
    /// depth are left out, and folders that can't be read are skipped.
    /// </summary>
    public Task<ScanResult> ScanAsync(string path, bool includeSubfolders, IProgress<string>? progress,
        CancellationToken token, bool detectByContent)
    {
        return Task.Run(() =>
        {
            if (!Directory.Exists(path))
                return new ScanResult { Error = $"Folder not found: {path}" };

            int found = 0;
            WpdFolderInfo? ScanFolder(string folder)
            {
                token.ThrowIfCancellationRequested();
                string[] files, subFolders;
                try
                {
                    files = Directory.GetFiles(folder);
                    subFolders = includeSubfolders ? Directory.GetDirectories(folder) : [];
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return null;
                }

                var relativePath = Path.GetRelativePath(path, folder);
                var info = new WpdFolderInfo
                {
                    FolderName = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)),
                    FullPath = folder,
                    RelativePath = relativePath == "." ? "" : relativePath,
                    Files = files
                        .Where(f => _product.HasInputExtension(f) || (detectByContent && _product.MatchesSignature(f)))
                        .Select(f => new FileInfo(f))
                        .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(f => new WpdFileInfo
                        {
                            FileName = f.Name,
                            FullPath = f.FullName,
                            RelativePath = Path.GetRelativePath(path, f.FullName),
                            Directory = folder,
                            FileSize = f.Length,
                            IsSelected = true
                        })
                        .ToList()
                };
                found += info.Files.Count;
                progress?.Report($"Scanning {info.FolderName}… {found} files found");

                foreach (var subFolder in subFolders.Order(StringComparer.OrdinalIgnoreCase))
                {
                    var child = ScanFolder(subFolder);
                    if (child != null && child.TotalFileCount > 0)
                        info.SubFolders.Add(child);
                }
                return info;
            }

            try
            {
                var root = ScanFolder(path);
                if (root == null)
                    return new ScanResult { Error = $"Cannot read folder: {path}" };
                root.IsExpanded = true;
                return new ScanResult { Success = true, RootFolder = root, TotalFiles = root.TotalFileCount };
            }
            catch (OperationCanceledException)
            {
                return new ScanResult { Error = "Scan cancelled." };
            }
        });
    }

    /// <summary>Every selected file of the tree, a folder's own files before its subfolders'.</summary>
    public List<WpdFileInfo> GetSelectedFiles(WpdFolderInfo folder)
    {
        var selected = folder.Files.Where(f => f.IsSelected).ToList();
        foreach (var subFolder in folder.SubFolders)
            selected.AddRange(GetSelectedFiles(subFolder));
        return selected;
    }
}
