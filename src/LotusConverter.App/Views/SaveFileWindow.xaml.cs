/*
 * Lets the user pick a folder from a lazily loaded tree, type a file name, and get back the full
 * save path in SelectedFilePath. The tree starts with the ready drives plus Documents, Desktop and
 * Downloads. Each node that may hold subfolders carries a "Loading..." placeholder child, which
 * FolderItem_Expanded replaces with the real subfolders on first expansion. Selecting a node
 * stores its path in _selectedFolder, and UpdateSaveEnabled enables Save only when a folder is
 * chosen and the name is not blank. Save_Click appends the default extension, checks for invalid
 * characters and asks before overwriting an existing file.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LotusConverter.App.Views;

public partial class SaveFileWindow : Window
{
    private string? _selectedFolder;
    private readonly string _defaultExt;
    private readonly string _filter;

    public string? SelectedFilePath { get; private set; }

    public SaveFileWindow(string title, string description, string defaultFileName, string defaultExt, string filter)
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        HeaderTitleText.Text = title;
        HeaderDescriptionText.Text = description;
        FileNameTextBox.Text = defaultFileName;
        _defaultExt = defaultExt;
        _filter = filter;

        // The tree is filled on Loaded. NavigateToDocuments must run after LoadDrives because it
        // searches the items LoadDrives adds.
        Loaded += (_, _) =>
        {
            LoadDrives();
            NavigateToDocuments();
        };

        // Keeps the Save button in step with the name box; folder changes update it through
        // FolderTreeView_SelectedItemChanged.
        FileNameTextBox.TextChanged += (_, _) => UpdateSaveEnabled();
    }

    private void LoadDrives()
    {
        FolderTreeView.Items.Clear();

        foreach (var drive in DriveInfo.GetDrives())
        {
            // Drives that are not ready, such as an empty removable drive, are left out because
            // reading their label would throw.
            if (!drive.IsReady) continue;
            var item = new TreeViewItem
            {
                Header = CreateHeader("💾 " + drive.Name, drive.VolumeLabel),
                Tag = drive.RootDirectory.FullName
            };
            // The placeholder child makes the expander arrow show before any subfolder has been
            // read.
            item.Items.Add(new TreeViewItem { Header = "Loading..." });
            item.Expanded += FolderItem_Expanded;
            FolderTreeView.Items.Add(item);
        }

        AddSpecialFolder("📁 Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        AddSpecialFolder("🖥️ Desktop", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        AddSpecialFolder("📥 Downloads", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
    }

    private void AddSpecialFolder(string name, string path)
    {
        // A special folder that doesn't exist on this machine is not listed.
        if (!Directory.Exists(path)) return;

        var item = new TreeViewItem
        {
            Header = CreateHeader(name, ""),
            Tag = path
        };
        item.Items.Add(new TreeViewItem { Header = "Loading..." });
        item.Expanded += FolderItem_Expanded;
        FolderTreeView.Items.Add(item);
    }

    private static TextBlock CreateHeader(string name, string? subtext)
    {
        // With subtext "Data", a drive "C:\" shows as "💾 C:\  (Data)"; empty or null subtext shows
        // the name alone.
        string display = string.IsNullOrEmpty(subtext) ? name : $"{name}  ({subtext})";
        return new TextBlock
        {
            Text = display,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    private void FolderItem_Expanded(object sender, RoutedEventArgs e)
    {
        if (sender is not TreeViewItem item || item.Tag is not string path) return;

        // Subfolders load only while the lone placeholder is still there. So a second expansion
        // keeps the loaded children, and an Expanded event bubbling up from a child does not
        // reload its parent. Placeholder headers are strings while real headers are TextBlocks, so
        // this pattern matches only placeholders.
        if (item.Items.Count == 1 && item.Items[0] is TreeViewItem { Header: "Loading..." })
            LoadSubfolders(item, path);
    }

    private void LoadSubfolders(TreeViewItem parent, string path)
    {
        // Clearing first removes the placeholder, and when CreateFolder_Click calls this again it
        // also removes the old children.
        parent.Items.Clear();
        try
        {
            var dirs = Directory.GetDirectories(path);
            // Subfolders are listed in name order, and hidden or system folders are skipped.
            foreach (var dir in dirs.OrderBy(Path.GetFileName))
            {
                try
                {
                    var dirInfo = new DirectoryInfo(dir);
                    if ((dirInfo.Attributes & FileAttributes.Hidden) != 0 ||
                        (dirInfo.Attributes & FileAttributes.System) != 0)
                        continue;

                    var item = new TreeViewItem { Header = CreateHeader("📁 " + dirInfo.Name, null), Tag = dir };
                    // Only folders that have subfolders of their own get a placeholder and
                    // expander; a folder whose contents can't be read is still listed, just
                    // without one.
                    try
                    {
                        if (Directory.GetDirectories(dir).Length > 0)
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

    private void FolderTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Nodes without a string Tag leave the previously chosen folder in place.
        if (e.NewValue is not TreeViewItem { Tag: string path }) return;
        _selectedFolder = path;
        UpdateSaveEnabled();
    }

    private void UpdateSaveEnabled()
    {
        SaveButton.IsEnabled = !string.IsNullOrWhiteSpace(_selectedFolder) && !string.IsNullOrWhiteSpace(FileNameTextBox.Text);
    }

    private void NavigateToDocuments()
    {
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Only top-level items are searched, so this finds the Documents entry added by
        // AddSpecialFolder; if that entry is absent, nothing is selected.
        foreach (TreeViewItem item in FolderTreeView.Items)
        {
            if (item.Tag is string itemPath && itemPath.Equals(docs, StringComparison.OrdinalIgnoreCase))
            {
                item.IsSelected = true;
                item.BringIntoView();
                FolderTreeView.Focus();
                break;
            }
        }
    }

    private void CreateFolder_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_selectedFolder))
        {
            StyledMessageBox.Show("Please select a parent folder first.", "Create Folder",
                MessageBoxButton.OK, MessageBoxImage.Warning, this);
            return;
        }

        var dlg = new InputDialog("Create New Folder", "Enter folder name:", "New Folder") { Owner = this };
        if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.InputText))
        {
            var name = dlg.InputText.Trim();
            // Checked after trimming, so leading or trailing spaces are allowed but a name such as
            // "a/b" is refused.
            if (name.Any(c => Path.GetInvalidFileNameChars().Contains(c)))
            {
                StyledMessageBox.Show("Folder name contains invalid characters.", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning, this);
                return;
            }
            var newPath = Path.Combine(_selectedFolder, name);
            try
            {
                Directory.CreateDirectory(newPath);
                if (FolderTreeView.SelectedItem is TreeViewItem selectedItem)
                {
                    // Rebuilds the selected node's children from disk so the new folder appears.
                    // It then expands the node and selects the new entry, which moves
                    // _selectedFolder into that folder through SelectedItemChanged.
                    LoadSubfolders(selectedItem, _selectedFolder);
                    selectedItem.IsExpanded = true;

                    foreach (TreeViewItem child in selectedItem.Items)
                    {
                        if (child.Tag is string childPath && childPath.Equals(newPath, StringComparison.OrdinalIgnoreCase))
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

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var fileName = FileNameTextBox.Text.Trim();
        // The extension is appended unless already present, ignoring case: with ".csv", "report"
        // becomes "report.csv" while "Report.CSV" stays as typed.
        if (!fileName.EndsWith(_defaultExt, StringComparison.OrdinalIgnoreCase))
            fileName += _defaultExt;

        var invalidChars = Path.GetInvalidFileNameChars();
        if (fileName.Any(c => invalidChars.Contains(c)))
        {
            StyledMessageBox.Show("File name contains invalid characters.", "Error",
                MessageBoxButton.OK, MessageBoxImage.Warning, this);
            return;
        }

        // The Save button is enabled only after a folder is chosen, so _selectedFolder is set
        // here.
        var fullPath = Path.Combine(_selectedFolder!, fileName);

        if (File.Exists(fullPath))
        {
            // Declining the overwrite keeps the dialog open and leaves SelectedFilePath unchanged.
            var result = StyledMessageBox.Show(
                $"A file named \"{fileName}\" already exists in this folder.\n\nDo you want to replace it?",
                "Confirm Overwrite",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                this);

            if (result != MessageBoxResult.Yes)
                return;
        }

        // Callers read SelectedFilePath after ShowDialog returns true; a cancelled dialog leaves
        // it null.
        SelectedFilePath = fullPath;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
