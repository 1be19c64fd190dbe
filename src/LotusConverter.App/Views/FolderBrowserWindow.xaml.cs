/*
 * Implements a folder-picker window whose tree lists the Desktop, Documents and Downloads folders
 * followed by each ready drive, and loads each folder's children from disk only when it is first
 * expanded. Every expandable node starts with a single "Loading..." placeholder, and
 * FolderItem_Expanded swaps it for real subfolders through LoadSubfolders. Selecting a node stores
 * its path in SelectedPath and, in source mode, previews the matching input files found by
 * CountAndCollect. Output and watch mode hide the preview and offer folder creation instead. The
 * caller reads SelectedPath after the dialog returns true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LotusConverter.App.Views
{
    public partial class FolderBrowserWindow : Window
    {
        /// <summary>
        /// Held until Loaded, because the tree it navigates into is only built there.
        /// </summary>
        private readonly string? _initialPath;

        public string? SelectedPath { get; private set; }
        /// <summary>
        /// Must be set, directly or through a Configure method, before the window loads, since
        /// Loaded reads it once to choose which panels to show.
        /// </summary>
        public bool IsOutputFolderMode { get; set; }
        public bool IncludeSubfolders { get; set; } = true;

        public string HeaderTitle { get; set; } = "Select Source Folder";
        public string HeaderDescription { get; set; } = "Browse folders to find Lotus 1-2-3 files";

        public FolderBrowserWindow(string? initialPath = null)
        {
            InitializeComponent();
            App.HookTitleBarTheme(this);
            _initialPath = initialPath;
            Loaded += FolderBrowserWindow_Loaded;
        }

        /// <summary>
        /// Title changes at once, but the header texts only reach the screen in Loaded, so this
        /// must run before the window is shown.
        /// </summary>
        public void ConfigureForOutputFolder()
        {
            IsOutputFolderMode = true;
            Title = "Select Output Folder";
            HeaderTitle = "Select Output Folder";
            HeaderDescription = "Choose where to save the converted files";
        }

        /// <summary>
        /// Uses the same output-style layout as ConfigureForOutputFolder: no file preview, with the
        /// create-folder button shown.
        /// </summary>
        public void ConfigureForWatchFolder()
        {
            IsOutputFolderMode = true;
            Title = "Select Watch Folder";
            HeaderTitle = "Select Watch Folder";
            HeaderDescription = $"Choose a folder to monitor for new {App.Product.SourceFormatLabel} files";
        }

        /// <summary>
        /// Copies the header strings, toggles the preview and create-folder controls by mode,
        /// builds the tree, and only then expands the tree down to the initial path, if it still
        /// exists.
        /// </summary>
        private void FolderBrowserWindow_Loaded(object sender, RoutedEventArgs e)
        {
            HeaderTitleText.Text = HeaderTitle;
            HeaderDescriptionText.Text = HeaderDescription;

            if (IsOutputFolderMode)
            {
                FilePreviewPanel.Visibility = Visibility.Collapsed;
                CreateFolderButton.Visibility = Visibility.Visible;
            }
            else
            {
                FilePreviewPanel.Visibility = Visibility.Visible;
                CreateFolderButton.Visibility = Visibility.Collapsed;
            }

            LoadDrives();

            if (!string.IsNullOrEmpty(_initialPath) && Directory.Exists(_initialPath))
            {
                NavigateToPath(_initialPath);
            }
        }

        /// <summary>
        /// Clears and rebuilds the root level, so calling it again discards all expanded state.
        /// Drives that are not ready, such as an empty removable drive, are left out.
        /// </summary>
        private void LoadDrives()
        {
            FolderTreeView.Items.Clear();

            AddSpecialFolder("🖥\uFE0F Desktop", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            AddSpecialFolder("📁 Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            AddSpecialFolder("📥 Downloads", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));

            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady)
                {
                    // An empty volume label makes CreateFolderHeader show just the drive name.
                    var item = new TreeViewItem
                    {
                        Header = CreateFolderHeader($"💾 {drive.Name}", drive.VolumeLabel),
                        Tag = drive.RootDirectory.FullName
                    };
                    // The placeholder gives the node an expander arrow without reading the drive's
                    // folders up front.
                    item.Items.Add(new TreeViewItem { Header = "Loading..." });
                    item.Expanded += FolderItem_Expanded;
                    FolderTreeView.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// A special folder that does not exist on this machine is silently left out of the tree.
        /// </summary>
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

        /// <summary>
        /// Example: name "💾 C:\" with label "System" gives "💾 C:\  (System)", while a null or empty
        /// label gives the name alone.
        /// </summary>
        private TextBlock CreateFolderHeader(string name, string? subtext)
        {
            var display = string.IsNullOrEmpty(subtext) ? name : $"{name}  ({subtext})";
            return new TextBlock
            {
                Text = display,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Expanded is a routed event that bubbles, so an ancestor's handler also runs when a child
        /// expands. The placeholder check lets only an unloaded node load, and later expansions
        /// keep the children already built.
        /// </summary>
        private void FolderItem_Expanded(object sender, RoutedEventArgs e)
        {
            if (sender is not TreeViewItem item) return;
            if (item.Tag is not string path) return;

            if (item.Items.Count == 1)
            {
                var first = item.Items[0] as TreeViewItem;
                // Real folder nodes have TextBlock headers, whose ToString is not "Loading...", so
                // only the string placeholder can match here.
                if (first != null && first.Header?.ToString() == "Loading...")
                {
                    LoadSubfolders(item, path);
                }
            }
        }

        /// <summary>
        /// Replaces the placeholder with one node per visible subfolder, sorted by name. If the
        /// folder itself cannot be listed, the node is left with no children and the error is
        /// swallowed.
        /// </summary>
        private void LoadSubfolders(TreeViewItem parent, string path)
        {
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
                        var dirInfo = new DirectoryInfo(dir);

                        // Folders marked hidden or system are not shown.
                        if ((dirInfo.Attributes & FileAttributes.Hidden) != 0 ||
                            (dirInfo.Attributes & FileAttributes.System) != 0)
                            continue;

                        var item = new TreeViewItem
                        {
                            Header = CreateFolderHeader($"📁 {dirInfo.Name}", null),
                            Tag = dir
                        };

                        // A child gets a placeholder and expand handler only if it has subfolders
                        // of its own. A child that is empty or unreadable becomes a leaf with no
                        // arrow.
                        try
                        {
                            var subDirs = Directory.GetDirectories(dir);
                            if (subDirs.Any())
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

        /// <summary>
        /// Ignores any selection that is not a folder node with a string path. Otherwise it enables
        /// the Select button and refreshes the preview outside output mode.
        /// </summary>
        private void FolderTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is not TreeViewItem item) return;
            if (item.Tag is not string path) return;

            SelectedPath = path;
            SelectedPathText.Text = path;
            SelectButton.IsEnabled = true;

            if (!IsOutputFolderMode)
            {
                LoadFilePreview(path);
            }
        }

        /// <summary>
        /// Counts matching source files in the folder (and optionally subfolders) and
        /// populates the preview list with everything at the TOP level. Only top-level
        /// files appear in the list — subfolder files are only counted in the badge.
        /// </summary>
        private void LoadFilePreview(string path)
        {
            FilePreviewList.Items.Clear();

            try
            {
                var topLevelFiles = CountAndCollect(path, SearchOption.TopDirectoryOnly).files
                    .Select(f => new FileInfo(f))
                    .OrderBy(f => f.Name)
                    .Select(f => new FilePreviewItem
                    {
                        Name = f.Name,
                        SizeFormatted = FormatFileSize(f.Length)
                    })
                    .ToList();

                // Derived as the recursive total minus the top-level count. Example: 3 files here
                // and 8 in the whole tree gives "3 here, +5 in subfolders". It stays 0 when
                // IncludeSubfolders is off or the recursive search throws, for example on an
                // unreadable subfolder.
                int subFolderCount = 0;
                if (IncludeSubfolders)
                {
                    try
                    {
                        subFolderCount = CountAndCollect(path, SearchOption.AllDirectories).files.Count - topLevelFiles.Count;
                    }
                    catch { }
                }

                if (topLevelFiles.Count > 0)
                {
                    foreach (var item in topLevelFiles)
                    {
                        FilePreviewList.Items.Add(item);
                    }

                    NoFilesText.Visibility = Visibility.Collapsed;
                    FilePreviewList.Visibility = Visibility.Visible;

                    if (subFolderCount > 0)
                    {
                        PreviewCountText.Text = $"{topLevelFiles.Count} here, +{subFolderCount} in subfolders";
                    }
                    else
                    {
                        PreviewCountText.Text = $"{topLevelFiles.Count} file{(topLevelFiles.Count != 1 ? "s" : "")}";
                    }
                }
                else
                {
                    FilePreviewList.Visibility = Visibility.Collapsed;
                    NoFilesText.Visibility = Visibility.Visible;

                    if (subFolderCount > 0)
                    {
                        NoFilesText.Text = $"No {App.Product.SourceFormatLabel} files here\n({subFolderCount} in subfolders)";
                        PreviewCountText.Text = $"+{subFolderCount} in subfolders";
                    }
                    else
                    {
                        NoFilesText.Text = $"No {App.Product.SourceFormatLabel} files in this folder";
                        PreviewCountText.Text = "";
                    }
                }
            }
            catch (Exception ex)
            {
                FilePreviewList.Visibility = Visibility.Collapsed;
                NoFilesText.Visibility = Visibility.Visible;
                NoFilesText.Text = $"Cannot access: {ex.Message}";
                PreviewCountText.Text = "";
            }
        }

        /// <summary>
        /// Collects all matching input files under <paramref name="root"/>, deduped
        /// case-insensitively so a file matched by more than one extension pattern
        /// is listed only once. Returns the unique list alongside its count.
        /// </summary>
        private static (List<string> files, int count) CountAndCollect(string root, SearchOption option)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var files = new List<string>();

            foreach (string ext in App.Product.InputExtensions)
            {
                try
                {
                    // Each extension runs its own search, so a file whose name matches two
                    // patterns comes back twice; the set keeps only its first occurrence. A
                    // failing pattern is skipped and the other extensions still contribute; a
                    // folder that cannot be read throws to the caller.
                    foreach (string f in Directory.GetFiles(root, "*" + ext, option))
                    {
                        if (seen.Add(f))
                        {
                            files.Add(f);
                        }
                    }
                }
                catch (ArgumentException) { }
            }

            // Callers use only the list; the count always equals files.Count.
            return (files, files.Count);
        }

        /// <summary>
        /// Splits the path on the separator, matches the first part plus "\" against the drive
        /// roots, then walks one segment at a time. Example: "C:\Data\Sheets" gives "C:", "Data",
        /// "Sheets", so it looks for "C:\", then "C:\Data", then "C:\Data\Sheets".
        /// </summary>
        private void NavigateToPath(string path)
        {
            var parts = path.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;

            // Only drive roots can match this, so special-folder nodes are never used as a
            // starting point.
            string searchPath = parts[0] + "\\";
            TreeViewItem? currentItem = null;

            foreach (TreeViewItem item in FolderTreeView.Items)
            {
                if (item.Tag is string itemPath &&
                    itemPath.Equals(searchPath, StringComparison.OrdinalIgnoreCase))
                {
                    currentItem = item;
                    break;
                }
            }

            if (currentItem == null) return;

            string currentPath = searchPath;
            // Setting IsExpanded raises Expanded, which replaces the placeholder with real
            // children so the next segment can be found among them.
            currentItem.IsExpanded = true;

            for (int i = 1; i < parts.Length; i++)
            {
                currentPath = Path.Combine(currentPath, parts[i]);

                TreeViewItem? childItem = null;
                foreach (TreeViewItem child in currentItem.Items)
                {
                    if (child.Tag is string childPath &&
                        childPath.Equals(currentPath, StringComparison.OrdinalIgnoreCase))
                    {
                        childItem = child;
                        break;
                    }
                }

                // A missing or hidden segment stops the walk, and the deepest node found so far is
                // selected instead.
                if (childItem == null) break;

                childItem.IsExpanded = true;
                currentItem = childItem;
            }

            if (currentItem != null)
            {
                currentItem.IsSelected = true;
                currentItem.BringIntoView();
                FolderTreeView.Focus();
            }
        }

        /// <summary>
        /// The new folder is created under the currently selected folder, so a selection is
        /// required first.
        /// </summary>
        private void CreateFolder_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(SelectedPath))
            {
                StyledMessageBox.Show("Please select a parent folder first.", "Create Folder",
                    MessageBoxButton.OK, MessageBoxImage.Information, this);
                return;
            }

            var inputDialog = new InputDialog("Create New Folder", "Enter folder name:", "New Folder")
            {
                Owner = this
            };

            if (inputDialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(inputDialog.InputText))
            {
                string folderName = inputDialog.InputText.Trim();

                // The name is trimmed and rejected if it contains any character that is invalid in
                // a file name, which includes path separators, so it can only create a direct
                // child.
                if (folderName.Any(c => Path.GetInvalidFileNameChars().Contains(c)))
                {
                    StyledMessageBox.Show("Folder name contains invalid characters.", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning, this);
                    return;
                }

                string newPath = Path.Combine(SelectedPath, folderName);

                try
                {
                    // Directory.CreateDirectory does not fail when the folder already exists, so
                    // an existing name just ends up selected.
                    Directory.CreateDirectory(newPath);

                    var parentItem = FolderTreeView.SelectedItem as TreeViewItem;
                    if (parentItem != null)
                    {
                        // Rebuilding the parent from disk drops the old child nodes and any
                        // expansion under them. Selecting the new child then fires
                        // SelectedItemChanged, which moves SelectedPath to the new folder.
                        LoadSubfolders(parentItem, SelectedPath);
                        parentItem.IsExpanded = true;

                        foreach (TreeViewItem child in parentItem.Items)
                        {
                            if (child.Tag is string childPath &&
                                childPath.Equals(newPath, StringComparison.OrdinalIgnoreCase))
                            {
                                child.IsSelected = true;
                                child.BringIntoView();
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    StyledMessageBox.Show($"Failed to create folder: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error, this);
                }
            }
        }

        /// <summary>
        /// Holds the data for one preview row: the file name and its preformatted size.
        /// </summary>
        private class FilePreviewItem
        {
            public string Name { get; set; } = "";
            public string SizeFormatted { get; set; } = "";
        }

        /// <summary>
        /// Uses 1024-based units with one decimal and no unit above MB. Examples: 900 gives "900
        /// B", 1536 gives "1.5 KB", 5242880 gives "5.0 MB".
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
            return $"{bytes / (1024.0 * 1024):F1} MB";
        }

        /// <summary>
        /// Setting DialogResult to true signals the caller that SelectedPath holds the chosen
        /// folder.
        /// </summary>
        private void Select_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
