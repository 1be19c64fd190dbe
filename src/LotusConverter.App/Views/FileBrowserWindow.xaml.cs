/*
 * Lets the user pick one or more input files from a folder tree and a file list. When the dialog
 * ends with DialogResult true, their paths are in SelectedFiles. The tree fills lazily: each
 * drive, special folder and subfolder that has children gets a "Loading..." placeholder, which
 * FolderItem_Expanded replaces with real subfolders the first time it is expanded. Selecting a
 * tree node lists that folder's matching files, found by extension or, when detectByContent is
 * set, also by content signature. On load the window can open a starting path by expanding the
 * tree one folder at a time.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.IO;

namespace LotusConverter.App.Views;

public partial class FileBrowserWindow : Window
{
    /// <summary>
    /// Rebuilt from the list selection on every change and cleared whenever another folder loads,
    /// so it only holds paths from the folder currently shown.
    /// </summary>
    public List<string> SelectedFiles { get; private set; } = new();
    private readonly string? _initialPath;
    /// <summary>
    /// When true, every file in a folder is examined, and a file is listed if it has an input
    /// extension or matches the product's content signature.
    /// </summary>
    private readonly bool _detectByContent;

    /// <summary>
    /// Lightweight file item for the ListBox bindings.
    /// </summary>
    public class FileItem
    {
        public string FullPath { get; set; } = "";
        public string Name { get; set; } = "";
        public string SizeFormatted { get; set; } = "";
    }
    private string? _currentFolderPath;

    public FileBrowserWindow(string? initialPath = null, bool detectByContent = false)
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        _initialPath = initialPath;
        _detectByContent = detectByContent;
        Loaded += FileBrowserWindow_Loaded;
    }

    private void FileBrowserWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (_detectByContent)
            SubtitleText.Text = $"Browse folders — all files with {App.Product.SourceFormatLabel} content signatures are shown";

        LoadDrives();

        // Auto-navigate to initial path if provided
        if (!string.IsNullOrEmpty(_initialPath))
        {
            // A file path is reduced to its folder. A path that no longer exists is ignored, and
            // the tree stays collapsed.
            var folder = _initialPath;
            if (File.Exists(_initialPath))
                folder = Path.GetDirectoryName(_initialPath);

            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                NavigateToPath(folder);
        }
    }

    // ===== TREE DRIVES =====

    private void LoadDrives()
    {
        FolderTreeView.Items.Clear();

        foreach (var drive in DriveInfo.GetDrives())
        {
            // Drives that are not ready are left out, because their volume label and root
            // directory cannot be read.
            if (!drive.IsReady) continue;

            var item = new TreeViewItem
            {
                Header = CreateFolderHeader($"💾 {drive.Name}", drive.VolumeLabel),
                Tag = drive.RootDirectory.FullName
            };

            // Add placeholder so it shows expand arrow
            item.Items.Add(new TreeViewItem { Header = "Loading..." });
            item.Expanded += FolderItem_Expanded;

            FolderTreeView.Items.Add(item);
        }

        // Also add common special folders
        AddSpecialFolder("📁 Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        AddSpecialFolder("🖥️ Desktop", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        // Downloads is built from the user profile path because SpecialFolder has no entry for it.
        // Like the other two, it is added only if the folder exists.
        AddSpecialFolder("📥 Downloads", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
    }

    private void AddSpecialFolder(string name, string path)
    {
        if (!Directory.Exists(path)) return;

        var item = new TreeViewItem
        {
            Header = CreateFolderHeader(name, ""),
            Tag = path
        };
        item.Items.Add(new TreeViewItem { Header = "Loading..." });
        item.Expanded += FolderItem_Expanded;
        FolderTreeView.Items.Add(item);
    }

    private TextBlock CreateFolderHeader(string name, string? subtext)
    {
        // Show subtitle as inline text "name (subtext)" if present
        var display = string.IsNullOrEmpty(subtext)
            ? name
            : $"{name}  ({subtext})";
        return new TextBlock
        {
            Text = display,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Expanded is a routed event that bubbles, so expanding a child also runs this handler for
    /// each ancestor. The placeholder test makes sure only a node still holding its single
    /// "Loading..." child gets filled, and any later expansion does nothing.
    /// </summary>
    private void FolderItem_Expanded(object sender, RoutedEventArgs e)
    {
        if (sender is not TreeViewItem item) return;
        var path = item.Tag as string;
        if (path == null) return;

        // Only load if it has the placeholder child
        if (item.Items.Count == 1 && item.Items[0] is TreeViewItem placeholder)
        {
            if (placeholder.Header?.ToString() == "Loading...")
            {
                LoadSubfolders(item, path);
            }
        }
    }

    /// <summary>
    /// Lists visible subfolders sorted by name and skips hidden and system folders. A subfolder
    /// gets a placeholder and handler only if it has subfolders of its own, so empty ones show no
    /// expand arrow. Errors are swallowed at each level: an unreadable folder ends with no
    /// children, an unreadable subfolder is dropped, and one whose contents cannot be listed shows
    /// no arrow.
    /// </summary>
    private void LoadSubfolders(TreeViewItem parent, string path)
    {
        // Clearing first means a folder that fails to read keeps no placeholder, so it is not
        // retried on the next expansion.
        parent.Items.Clear();

        try
        {
            var dirs = Directory.GetDirectories(path)
                .OrderBy(d => Path.GetFileName(d))
                .ToArray();

            foreach (var dir in dirs)
            {
                try
                {
                    var info = new DirectoryInfo(dir);
                    if ((info.Attributes & FileAttributes.Hidden) != 0 ||
                        (info.Attributes & FileAttributes.System) != 0)
                        continue;

                    var item = new TreeViewItem
                    {
                        Header = CreateFolderHeader($"📁 {info.Name}", null),
                        Tag = dir
                    };

                    // Check if has subfolders (for expand arrow)
                    try
                    {
                        if (Directory.GetDirectories(dir).Any())
                        {
                            item.Items.Add(new TreeViewItem { Header = "Loading..." });
                            item.Expanded += FolderItem_Expanded;
                        }
                    }
                    catch { }

                    parent.Items.Add(item);
                }
                catch { }
            }
        }
        catch { }
    }

    // ===== FOLDER SELECTION → FILE LIST =====

    private void FolderTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is not TreeViewItem item) return;
        var path = item.Tag as string;
        if (path == null) return;

        _currentFolderPath = path;
        LoadFileList(path);
    }

    // ===== FILE LIST =====

    private void LoadFileList(string path)
    {
        // The selection resets before listing because the previous folder's items leave the list,
        // and the Select button stays disabled until a new pick.
        FileListBox.Items.Clear();
        SelectedFiles.Clear();
        UpdateSelectedFilesDisplay();

        try
        {
            IEnumerable<string> files;
            if (_detectByContent)
            {
                files = Directory.GetFiles(path, "*", SearchOption.TopDirectoryOnly);
            }
            else
            {
                // Dedupe case-insensitively so a file matched by more than one
                // extension pattern only shows one entry instead of several rows.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var combined = new List<string>();
                foreach (var ext in App.Product.InputExtensions)
                {
                    foreach (var f in Directory.GetFiles(path, "*" + ext, SearchOption.TopDirectoryOnly))
                    {
                        if (seen.Add(f)) combined.Add(f);
                    }
                }
                files = combined;
            }

            // In extension mode the filter still requires HasInputExtension, so only names the
            // product accepts appear, whatever the search patterns matched. In content mode, a
            // file without such an extension is kept only if MatchesSignature accepts it. Each
            // FileInfo serves both the name sort and the size.
            var sorted = files
                .Where(f => App.Product.HasInputExtension(f) ||
                            (_detectByContent && App.Product.MatchesSignature(f)))
                .Select(f => new FileInfo(f))
                .OrderBy(f => f.Name)
                .Select(f => new FileItem
                {
                    FullPath = f.FullName,
                    Name = f.Name,
                    SizeFormatted = FormatFileSize(f.Length)
                })
                .ToList();

            if (sorted.Count > 0)
            {
                foreach (var f in sorted)
                    FileListBox.Items.Add(f);

                NoFilesText.Visibility = Visibility.Collapsed;
                FileListBox.Visibility = Visibility.Visible;
                // One file shows "1 file" and three show "3 files".
                FileCountText.Text = $"{sorted.Count} file{(sorted.Count != 1 ? "s" : "")}";
            }
            else
            {
                FileListBox.Visibility = Visibility.Collapsed;
                NoFilesText.Visibility = Visibility.Visible;
                NoFilesText.Text = _detectByContent
                    ? $"No {App.Product.SourceFormatLabel} files detected in this folder"
                    : $"No {App.Product.SourceFormatLabel} files in this folder";
                FileCountText.Text = "";
            }
        }
        catch (Exception ex)
        {
            // An access error, such as a folder the user cannot read, replaces the list with a
            // message instead of ending the dialog.
            FileListBox.Visibility = Visibility.Collapsed;
            NoFilesText.Visibility = Visibility.Visible;
            NoFilesText.Text = $"Cannot access: {ex.Message}";
            FileCountText.Text = "";
        }
    }

    private void FileListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SelectedFiles.Clear();
        foreach (var selected in FileListBox.SelectedItems)
        {
            if (selected is FileItem f)
                SelectedFiles.Add(f.FullPath);
        }
        UpdateSelectedFilesDisplay();
    }

    private void UpdateSelectedFilesDisplay()
    {
        if (SelectedFiles.Count == 0)
        {
            SelectedFilesText.Text = "(none)";
            SelectButton.IsEnabled = false;
        }
        else if (SelectedFiles.Count == 1)
        {
            SelectedFilesText.Text = Path.GetFileName(SelectedFiles[0]);
            SelectButton.IsEnabled = true;
        }
        else
        {
            SelectedFilesText.Text = $"{SelectedFiles.Count} files selected";
            SelectButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// SelectAll and UnselectAll raise SelectionChanged, which keeps SelectedFiles and the Select
    /// button in step.
    /// </summary>
    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        FileListBox.SelectAll();
    }

    private void SelectNone_Click(object sender, RoutedEventArgs e)
    {
        FileListBox.UnselectAll();
    }

    // ===== HELPERS =====

    private void NavigateToPath(string path)
    {
        // Setting IsExpanded raises Expanded, which loads that node's subfolders at once, so each
        // next part is looked up among real children. For C:\Data\Reports the parts are C:, Data
        // and Reports, and the walk matches the items tagged C:\, then C:\Data, then
        // C:\Data\Reports. If a part is missing, such as a hidden folder that LoadSubfolders
        // skipped, the walk stops at the deepest folder reached.
        var parts = path.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;

        // Only drive items can match here, because their tags are root paths, so the special
        // folders are never a starting point.
        var rootPath = parts[0] + "\\";
        TreeViewItem? current = null;
        foreach (TreeViewItem item in FolderTreeView.Items)
        {
            var itemPath = item.Tag as string;
            if (itemPath != null && itemPath.Equals(rootPath, StringComparison.OrdinalIgnoreCase))
            {
                current = item;
                break;
            }
        }

        if (current == null) return;

        var currentPath = rootPath;
        current.IsExpanded = true;

        for (int i = 1; i < parts.Length; i++)
        {
            currentPath = Path.Combine(currentPath, parts[i]);
            TreeViewItem? next = null;
            foreach (TreeViewItem item in current.Items)
            {
                var itemPath = item.Tag as string;
                if (itemPath != null && itemPath.Equals(currentPath, StringComparison.OrdinalIgnoreCase))
                {
                    next = item;
                    break;
                }
            }

            if (next == null) break;
            next.IsExpanded = true;
            current = next;
        }

        if (current != null)
        {
            // Selecting the node raises SelectedItemChanged, which loads that folder's files into
            // the list.
            current.IsSelected = true;
            current.BringIntoView();
            FolderTreeView.Focus();
        }
    }

    /// <summary>
    /// 1023 gives "1023 B", 1536 gives "1.5 KB" and 1048576 gives "1.0 MB". Anything larger stays
    /// in MB, so 2 GB shows as "2048.0 MB".
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes} B";
        else if (bytes < 1048576)
            return $"{bytes / 1024.0:F1} KB";
        else
            return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        // The caller reads SelectedFiles after a true result, and this button is enabled only
        // while at least one file is selected.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
