using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Licensing;
using WpdConverter.Core.Metadata;
using WpdConverter.Core.Models;
using WpdConverter.Core.Services;
using Path = System.IO.Path;

namespace LotusConverter.App.Views {
    public partial class MainWindow : Window {
        /// <summary>
        /// Path markup for the folder glyph. The tree headers and the idle drop zone both use it,
        /// so resetting the drop zone brings back the same icon.
        /// </summary>
        private const string FolderIconData = "M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8C22,6.89 21.1,6 20,6H12L10,4Z";

        private readonly DirectoryScanner _scanner;
        private readonly ConversionService _conversionService;
        private WpdFolderInfo _rootFolder;
        /// <summary>
        /// Belongs to the running conversion. Convert_Click creates it and its finally block
        /// disposes it, so it is null whenever no conversion runs.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Kept apart from the conversion source so stopping a scan cannot cancel a conversion.
        /// Each ShowScanningIndicator call replaces it.
        /// </summary>
        private CancellationTokenSource _scanCancellationTokenSource;
        private string _updateDownloadUrl;
        /// <summary>
        /// Set while code changes format checkboxes in bulk. Format_CheckChanged then neither
        /// re-checks a box nor saves a half-updated set.
        /// </summary>
        private bool _suppressFormatCheck;
        /// <summary>
        /// False until LoadSavedSettings finishes. This stops checkbox events raised during
        /// restoration from writing the values straight back.
        /// </summary>
        private bool _settingsLoaded;
        /// <summary>
        /// Set while the preset list is rebuilt. Selecting the remembered item in code then does
        /// not apply that preset over the current options.
        /// </summary>
        private bool _suppressPresetChange;

        /// <summary>
        /// Read only once, in MainWindow_Loaded, and used only when LibreOffice was found.
        /// </summary>
        public string StartupPath { get; set; }

        public MainWindow() {
            InitializeComponent();
            App.HookTitleBarTheme(this);
            _scanner = new DirectoryScanner(App.Product);
            _conversionService = new ConversionService(App.Product);
            Loaded += MainWindow_Loaded;
            // Conflict options depend on two controls, so every toggle of either one re-evaluates
            // visibility.
            ModeMirror.Checked += (s, e) => UpdateConflictResolutionVisibility();
            ModeMirror.Unchecked += (s, e) => UpdateConflictResolutionVisibility();
            KeepFolderStructureCheckBox.Checked += (s, e) => UpdateConflictResolutionVisibility();
            KeepFolderStructureCheckBox.Unchecked += (s, e) => UpdateConflictResolutionVisibility();
        }

        private void UpdateConflictResolutionVisibility() {
            // Shown only for mirror mode without kept folder structure. Comparing with false also
            // hides the panel while the checkbox is indeterminate, since null is not false.
            bool showConflictOptions = ModeMirror.IsChecked == true && KeepFolderStructureCheckBox.IsChecked == false;
            ConflictResolutionPanel.Visibility = showConflictOptions ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The banner and theme label do not depend on LibreOffice, so they update before the
        /// initialization await.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e) {
            UpdateTrialBanner();
            UpdateThemeButton();

            // LibreOffice availability gates only the startup path below. Settings are restored
            // either way.
            bool libreOfficeReady = await _conversionService.InitializeAsync();
            StatusText.Text = libreOfficeReady ? "Ready" : "⚠\uFE0F LibreOffice not found - please install LibreOffice";

            // Runs after the await, so _settingsLoaded is still false. Format events raised during
            // restoration are therefore not persisted.
            LoadSavedSettings();

            if (Settings.Default.CheckForUpdates) {
                // Fire-and-forget. CheckForUpdatesAsync catches its own failures, so nothing
                // escapes unobserved.
                _ = CheckForUpdatesAsync();
            }

            // A startup path is ignored when LibreOffice is missing. A path that is neither a
            // folder nor a file is ignored without a message.
            if (!string.IsNullOrEmpty(StartupPath) && libreOfficeReady) {
                if (Directory.Exists(StartupPath)) {
                    ScanDirectory(StartupPath);
                } else if (File.Exists(StartupPath)) {
                    LoadSingleFile(StartupPath);
                }
            }
        }

        /// <summary>
        /// Any failure leaves the banner hidden. Update problems are never shown to the user.
        /// </summary>
        private async Task CheckForUpdatesAsync() {
            try {
                UpdateInfo update = await UpdateChecker.CheckForUpdateAsync();
                if (update.IsUpdateAvailable) {
                    // Kept for UpdateDownload_Click, which checks it again before opening
                    // anything.
                    _updateDownloadUrl = update.DownloadUrl;
                    UpdateBannerText.Text = $"🚀 Version {update.LatestVersion} is available! You have {update.CurrentVersion}.";
                    UpdateBanner.Visibility = Visibility.Visible;
                }
            } catch {
            }
        }

        private void UpdateDownload_Click(object sender, RoutedEventArgs e) {
            if (string.IsNullOrEmpty(_updateDownloadUrl)) {
                return;
            }
            // Only absolute http or https URLs reach the shell. Relative text or any other scheme
            // is dropped without a message.
            if (!Uri.TryCreate(_updateDownloadUrl, UriKind.Absolute, out Uri downloadUri) ||
                (downloadUri.Scheme != Uri.UriSchemeHttps && downloadUri.Scheme != Uri.UriSchemeHttp)) {
                return;
            }
            try {
                // UseShellExecute must be true to open a URL in the default browser on .NET Core
                // and later. A failure to launch is ignored.
                Process.Start(new ProcessStartInfo { FileName = downloadUri.AbsoluteUri, UseShellExecute = true });
            } catch {
            }
        }

        private void DismissUpdate_Click(object sender, RoutedEventArgs e) {
            UpdateBanner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Restores the last session's options. Every missing or unrecognised stored value falls
        /// back to a default instead of failing.
        /// </summary>
        private void LoadSavedSettings() {
            if (!string.IsNullOrEmpty(Settings.Default.LastOutputDirectory)) {
                OutputPathTextBox.Text = Settings.Default.LastOutputDirectory;
            }

            string savedFormats = Settings.Default.LastOutputFormats;
            if (!string.IsNullOrEmpty(savedFormats)) {
                // The stored value is a comma-separated list of enum names written by
                // SaveCurrentSettings, e.g. "Xlsx,Pdf". Names with no matching checkbox are
                // ignored.
                string[] formatNames = savedFormats.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                FormatXlsx.IsChecked = formatNames.Contains("Xlsx");
                FormatPdf.IsChecked = formatNames.Contains("Pdf");
                FormatHtml.IsChecked = formatNames.Contains("Html");
                FormatMarkdown.IsChecked = formatNames.Contains("Markdown");
                FormatCsv.IsChecked = formatNames.Contains("Csv");
                FormatXls.IsChecked = formatNames.Contains("Xls");
                // Text made only of commas and spaces, e.g. " , ", yields no names, so XLSX
                // becomes the default.
                if (!formatNames.Any()) {
                    FormatXlsx.IsChecked = true;
                }
            } else {
                FormatXlsx.IsChecked = true;
            }
            // Also covers stored names that match no checkbox, e.g. "Docx" alone, which would
            // leave every box unchecked.
            EnsureAtLeastOneFormatSelected();
            UpdateFormatLabel();

            // Empty or unknown mode text selects the alongside option, matching the default in
            // GetSelectedOutputMode.
            switch (Settings.Default.LastOutputMode) {
                case "InPlaceReplace":
                    ModeReplace.IsChecked = true;
                    break;
                case "MirrorStructure":
                    ModeMirror.IsChecked = true;
                    break;
                default:
                    ModeAlongside.IsChecked = true;
                    break;
            }

            // Empty or unknown text selects auto-rename, matching the default in
            // GetSelectedConflictResolution.
            switch (Settings.Default.LastConflictResolution) {
                case "Overwrite":
                    ConflictOverwrite.IsChecked = true;
                    break;
                case "Skip":
                    ConflictSkip.IsChecked = true;
                    break;
                default:
                    ConflictAutoRename.IsChecked = true;
                    break;
            }

            KeepFolderStructureCheckBox.IsChecked = Settings.Default.KeepFolderStructure;
            IncludeSubfoldersCheckBox.IsChecked = Settings.Default.IncludeSubfolders;
            DetectByContentCheckBox.IsChecked = Settings.Default.DetectWpdByContent;

            string pattern = Settings.Default.FilenamePattern;
            // "{name}" is how SaveCurrentSettings stores an empty box. It is shown as empty, not
            // as the literal token.
            if (!string.IsNullOrEmpty(pattern) && pattern != "{name}") {
                FilenamePatternBox.Text = pattern;
            }
            PreserveMetadataCheckBox.IsChecked = Settings.Default.PreserveMetadata;
            ExtractMetadataCheckBox.IsChecked = Settings.Default.ExtractMetadata;
            MetadataOnlyCheckBox.IsChecked = Settings.Default.MetadataOnly;

            // The remembered preset is selected under suppression, so it only shows its name and
            // does not overwrite the options just restored.
            RefreshPresetDropdown();
            UpdateConflictResolutionVisibility();
            // Only from this point are format checkbox changes saved as they happen.
            _settingsLoaded = true;
        }

        private void SaveCurrentSettings() {
            // Stores enum names, because LoadSavedSettings and presets match these exact strings.
            Settings.Default.LastOutputFormats = string.Join(",", GetSelectedFormats().Select(f => f.ToString()));
            Settings.Default.LastOutputMode = GetSelectedOutputMode().ToString();
            Settings.Default.LastConflictResolution = GetSelectedConflictResolution().ToString();
            Settings.Default.KeepFolderStructure = KeepFolderStructureCheckBox.IsChecked == true;
            Settings.Default.IncludeSubfolders = IncludeSubfoldersCheckBox.IsChecked == true;
            Settings.Default.DetectWpdByContent = DetectByContentCheckBox.IsChecked == true;
            // An empty output box keeps the previously stored directory instead of clearing it.
            if (!string.IsNullOrEmpty(OutputPathTextBox.Text)) {
                Settings.Default.LastOutputDirectory = OutputPathTextBox.Text;
            }
            string pattern = FilenamePatternBox.Text?.Trim();
            // An empty pattern is stored as "{name}". LoadSavedSettings turns that back into an
            // empty box.
            Settings.Default.FilenamePattern = string.IsNullOrEmpty(pattern) ? "{name}" : pattern;
            Settings.Default.PreserveMetadata = PreserveMetadataCheckBox.IsChecked == true;
            Settings.Default.ExtractMetadata = ExtractMetadataCheckBox.IsChecked == true;
            Settings.Default.MetadataOnly = MetadataOnlyCheckBox.IsChecked == true;
            Settings.Default.Save();
        }

        /// <summary>
        /// A licensed state hides the banner. Both trial states show it, with different text.
        /// </summary>
        internal void UpdateTrialBanner() {
            LicenseStatus status = App.LicenseManager.GetStatus();
            if (status.State == LicenseState.Trial) {
                TrialBanner.Visibility = Visibility.Visible;
                if (TrialBannerText != null) {
                    // The 25 is only display text. The remaining count comes from the license
                    // manager.
                    TrialBannerText.Text = $"📁 Trial Mode: {status.TrialFilesRemaining} of 25 files remaining";
                }
            } else if (status.State == LicenseState.TrialExpired) {
                TrialBanner.Visibility = Visibility.Visible;
                if (TrialBannerText != null) {
                    TrialBannerText.Text = "⚠\uFE0F Trial expired - Please purchase a license to continue";
                }
            } else {
                TrialBanner.Visibility = Visibility.Collapsed;
            }
        }

        private void BuyLicense_Click(object sender, RoutedEventArgs e) {
            try {
                Process.Start(new ProcessStartInfo { FileName = "https://store.example/buy-license", UseShellExecute = true });
            } catch (Exception ex) {
                StyledMessageBox.Show("Unable to open browser: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error, this);
            }
        }

        private void BrowseSource_Click(object sender, RoutedEventArgs e) {
            var dialog = new FolderBrowserWindow(Settings.Default.LastSourceDirectory) {
                Owner = this,
                IncludeSubfolders = IncludeSubfoldersCheckBox.IsChecked == true
            };
            if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedPath)) {
                Settings.Default.LastSourceDirectory = dialog.SelectedPath;
                Settings.Default.Save();

                // Merging happens only when something is already loaded. Otherwise the chosen
                // folder replaces the current list.
                if (AddToExistingCheckBox.IsChecked == true && _rootFolder != null) {
                    AddFolderToExistingSelection(dialog.SelectedPath);
                    return;
                }
                ScanDirectory(dialog.SelectedPath);
            }
        }

        private void BrowseFile_Click(object sender, RoutedEventArgs e) {
            var dialog = new FileBrowserWindow(Settings.Default.LastSourceDirectory, DetectByContentCheckBox.IsChecked == true) {
                Owner = this
            };
            if (dialog.ShowDialog() == true && dialog.SelectedFiles.Count > 0) {
                List<string> files = dialog.SelectedFiles;
                // With several files, the first file's folder is remembered for the next dialog.
                Settings.Default.LastSourceDirectory = Path.GetDirectoryName(files[0]) ?? "";
                Settings.Default.Save();

                if (AddToExistingCheckBox.IsChecked == true && _rootFolder != null) {
                    AddFilesToExistingSelection(files);
                    return;
                }
                // One file gets its own folder as root. Several files are grouped by folder
                // instead.
                if (files.Count == 1) {
                    LoadSingleFile(files[0]);
                    return;
                }
                LoadMultipleFiles(files);
            }
        }

        /// <summary>
        /// Async void wrapper: the click handler cannot observe exceptions from the awaited merge.
        /// </summary>
        private async void AddFolderToExistingSelection(string folderPath) {
            await AddToExistingSelectionAsync(new List<string>(), new List<string> { folderPath });
        }

        private async void AddFilesToExistingSelection(List<string> filePaths) {
            await AddToExistingSelectionAsync(filePaths, new List<string>());
        }

        /// <summary>
        /// Builds one flat folder node per parent directory. Files with no directory land in a
        /// group keyed "", which shows its full path (also "") as the name.
        /// </summary>
        private void LoadMultipleFiles(List<string> filePaths) {
            StatusText.Text = "Loading files...";
            ConvertButton.IsEnabled = false;
            FileTreeView.Items.Clear();

            // Grouping uses the exact directory string, so paths that differ only in letter case
            // form separate nodes.
            Dictionary<string, List<string>> filesByFolder = filePaths
                .GroupBy(f => Path.GetDirectoryName(f) ?? "")
                .ToDictionary(g => g.Key, g => g.ToList());

            var folderInfos = new List<WpdFolderInfo>();
            foreach (KeyValuePair<string, List<string>> entry in filesByFolder) {
                string folderPath = entry.Key;
                folderInfos.Add(new WpdFolderInfo {
                    FolderName = Path.GetFileName(folderPath),
                    FullPath = folderPath,
                    RelativePath = "",
                    IsExpanded = true,
                    Files = entry.Value.Select(f => new WpdFileInfo {
                        FileName = Path.GetFileName(f),
                        FullPath = f,
                        RelativePath = Path.GetFileName(f),
                        Directory = folderPath,
                        FileSize = new FileInfo(f).Length,
                        IsSelected = true
                    }).ToList(),
                    SubFolders = new List<WpdFolderInfo>()
                });
            }

            // A single folder becomes the root itself. Several are wrapped under "Selected Files",
            // a name AddToExistingSelectionAsync checks so it appends instead of wrapping again.
            if (folderInfos.Count == 1) {
                _rootFolder = folderInfos[0];
            } else {
                _rootFolder = new WpdFolderInfo {
                    FolderName = "Selected Files",
                    FullPath = folderInfos[0].FullPath,
                    RelativePath = "",
                    IsExpanded = true,
                    Files = new List<WpdFileInfo>(),
                    SubFolders = folderInfos
                };
            }

            int totalFiles = CountFilesInFolder(_rootFolder);
            RefreshFileSelectionSummary();
            PopulateTreeView(_rootFolder);
            ConvertButton.IsEnabled = totalFiles > 0;
            StatusText.Text = "Ready";
        }

        private void LoadSingleFile(string filePath) {
            StatusText.Text = "Loading file...";
            ConvertButton.IsEnabled = false;
            FileTreeView.Items.Clear();

            var fileInfo = new FileInfo(filePath);
            // A missing file leaves the tree empty and shows a message instead of a root.
            if (!fileInfo.Exists) {
                UpdateSourceFileCount(0);
                FileCountText.Text = "File not found";
                StatusText.Text = "Ready";
                return;
            }

            string directory = fileInfo.DirectoryName ?? "";
            var wpdFile = new WpdFileInfo {
                FileName = fileInfo.Name,
                FullPath = filePath,
                RelativePath = fileInfo.Name,
                Directory = directory,
                FileSize = fileInfo.Length,
                IsSelected = true
            };
            _rootFolder = new WpdFolderInfo {
                FolderName = Path.GetFileName(directory),
                FullPath = directory,
                RelativePath = "",
                IsExpanded = true,
                Files = new List<WpdFileInfo> { wpdFile },
                SubFolders = new List<WpdFolderInfo>()
            };

            RefreshFileSelectionSummary();
            PopulateTreeView(_rootFolder);
            ConvertButton.IsEnabled = true;
            StatusText.Text = "Ready";
        }

        /// <summary>
        /// Cancels and disposes any earlier scan first, so only one scan token is live. Callers
        /// must pass the returned token to their scan.
        /// </summary>
        private CancellationToken ShowScanningIndicator(string message = "Scanning for files…") {
            _scanCancellationTokenSource?.Cancel();
            _scanCancellationTokenSource?.Dispose();
            _scanCancellationTokenSource = new CancellationTokenSource();
            ScanningStatusText.Text = message;
            ScanningDetailText.Text = "";
            StopScanButton.IsEnabled = true;
            ScanningOverlay.Visibility = Visibility.Visible;
            return _scanCancellationTokenSource.Token;
        }

        /// <summary>
        /// Disposes without cancelling, because callers hide the overlay only after their scan has
        /// returned.
        /// </summary>
        private void HideScanningIndicator() {
            ScanningOverlay.Visibility = Visibility.Collapsed;
            _scanCancellationTokenSource?.Dispose();
            _scanCancellationTokenSource = null;
        }

        private void StopScan_Click(object sender, RoutedEventArgs e) {
            // Only requests a stop. The overlay stays until the scanner notices and returns.
            _scanCancellationTokenSource?.Cancel();
            StopScanButton.IsEnabled = false;
            ScanningStatusText.Text = "Stopping…";
        }

        /// <summary>
        /// Async void, called fire-and-forget from startup, browse and drop paths. Callers do not
        /// wait for the scan.
        /// </summary>
        private async void ScanDirectory(string path) {
            StatusText.Text = "Scanning...";
            ConvertButton.IsEnabled = false;
            FileTreeView.Items.Clear();

            bool includeSubfolders = IncludeSubfoldersCheckBox.IsChecked == true;
            CancellationToken token = includeSubfolders
                ? ShowScanningIndicator("Scanning subfolders…")
                : ShowScanningIndicator("Scanning folder…");

            var progress = new Progress<string>(msg => {
                StatusText.Text = msg;
                ScanningDetailText.Text = msg;
            });

            // Progress<T> was created on the UI thread, so its callback updates the status texts
            // there.
            ScanResult result = await _scanner.ScanAsync(path, includeSubfolders, progress, token, DetectByContentCheckBox.IsChecked == true);
            HideScanningIndicator();

            // A successful scan with zero files counts as "nothing found" and drops the previous
            // selection.
            if (result.Success && result.RootFolder != null && result.TotalFiles > 0) {
                _rootFolder = result.RootFolder;
                RefreshFileSelectionSummary();
                PopulateTreeView(result.RootFolder);
                ConvertButton.IsEnabled = true;
                StatusText.Text = "Ready";
            } else {
                _rootFolder = null;
                UpdateSourceFileCount(0);
                // Depends on the exact text the scanner reports for a cancelled scan. Any other
                // text is shown as an error.
                if (result.Error == "Scan cancelled.") {
                    FileCountText.Text = "Scan stopped";
                } else if (!result.Success) {
                    FileCountText.Text = result.Error ?? "No files found";
                } else {
                    FileCountText.Text = "No " + App.Product.SourceFormatLabel + " files found in this folder";
                }
                StatusText.Text = "Ready";
            }
        }

        private void PopulateTreeView(WpdFolderInfo folder) {
            TreeViewItem rootItem = CreateFolderTreeItem(folder);
            FileTreeView.Items.Add(rootItem);
            rootItem.IsExpanded = true;
        }

        /// <summary>
        /// Each node keeps its model in Tag. Subfolders with no files anywhere below are left out,
        /// so empty branches do not appear.
        /// </summary>
        private TreeViewItem CreateFolderTreeItem(WpdFolderInfo folder) {
            // Path.GetFileName of a drive root such as "C:\" is "", so the full path is shown
            // instead.
            string displayName = string.IsNullOrEmpty(folder.FolderName) ? folder.FullPath : folder.FolderName;
            var folderItem = new TreeViewItem {
                Header = CreateFolderHeader(displayName),
                IsExpanded = folder.IsExpanded,
                Tag = folder
            };

            foreach (WpdFileInfo file in folder.Files) {
                var fileItem = new TreeViewItem {
                    Header = CreateFileHeader(file),
                    Tag = file
                };
                folderItem.Items.Add(fileItem);
            }

            foreach (WpdFolderInfo subFolder in folder.SubFolders) {
                if (CountFilesInFolder(subFolder) > 0) {
                    folderItem.Items.Add(CreateFolderTreeItem(subFolder));
                }
            }

            return folderItem;
        }

        private object CreateFolderHeader(string folderName) {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            var icon = new System.Windows.Shapes.Path {
                Data = Geometry.Parse(FolderIconData),
                Fill = (Brush)FindResource("TextPrimaryBrush"),
                Width = 16,
                Height = 16,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            var label = new TextBlock { Text = folderName, VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(icon);
            panel.Children.Add(label);
            return panel;
        }

        /// <summary>
        /// The checkbox writes straight to the file model, which conversion reads. The tree is
        /// rebuilt from the models, not bound to them.
        /// </summary>
        private object CreateFileHeader(WpdFileInfo file) {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            var checkBox = new CheckBox {
                IsChecked = file.IsSelected,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Each toggle refreshes the counters and the Convert button state.
            checkBox.Checked += (s, e) => {
                file.IsSelected = true;
                RefreshFileSelectionSummary();
            };
            checkBox.Unchecked += (s, e) => {
                file.IsSelected = false;
                RefreshFileSelectionSummary();
            };
            var nameText = new TextBlock { Text = file.FileName, VerticalAlignment = VerticalAlignment.Center };
            var sizeText = new TextBlock {
                Text = "  (" + file.FileSizeFormatted + ")",
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.6
            };
            panel.Children.Add(checkBox);
            panel.Children.Add(nameText);
            panel.Children.Add(sizeText);
            return panel;
        }

        private void BrowseOutput_Click(object sender, RoutedEventArgs e) {
            var dialog = new FolderBrowserWindow(Settings.Default.LastOutputDirectory) { Owner = this };
            dialog.ConfigureForOutputFolder();
            if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedPath)) {
                OutputPathTextBox.Text = dialog.SelectedPath;
                Settings.Default.LastOutputDirectory = dialog.SelectedPath;
                Settings.Default.Save();
            }
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e) {
            SetAllFilesSelected(true);
        }

        private void DeselectAll_Click(object sender, RoutedEventArgs e) {
            SetAllFilesSelected(false);
        }

        private void ClearFiles_Click(object sender, RoutedEventArgs e) {
            _rootFolder = null;
            FileTreeView.Items.Clear();
            UpdateSourceFileCount(0);
            FileCountText.Text = "No files found";
            ConvertButton.IsEnabled = false;
            StatusText.Text = "Ready";
        }

        /// <summary>
        /// Updates the models first, then rebuilds the tree, because header checkboxes take
        /// IsSelected only when they are created.
        /// </summary>
        private void SetAllFilesSelected(bool selected) {
            if (_rootFolder == null) {
                return;
            }
            SetFolderFilesSelected(_rootFolder, selected);
            FileTreeView.Items.Clear();
            PopulateTreeView(_rootFolder);
            RefreshFileSelectionSummary();
        }

        private void SetFolderFilesSelected(WpdFolderInfo folder, bool selected) {
            foreach (WpdFileInfo file in folder.Files) {
                file.IsSelected = selected;
            }
            foreach (WpdFolderInfo subFolder in folder.SubFolders) {
                SetFolderFilesSelected(subFolder, selected);
            }
        }

        /// <summary>
        /// Unchecking the last format is undone at once, keeping at least one format selected. The
        /// flag stops the re-check from re-entering this handler.
        /// </summary>
        private void Format_CheckChanged(object sender, RoutedEventArgs e) {
            if (_suppressFormatCheck) {
                return;
            }
            if (sender is ToggleButton toggle && toggle.IsChecked == false && GetCheckedFormats().Count == 0) {
                _suppressFormatCheck = true;
                toggle.IsChecked = true;
                _suppressFormatCheck = false;
                return;
            }
            UpdateFormatLabel();
            // Before restoration finishes, changes come from the saved settings themselves and
            // must not be written back.
            if (_settingsLoaded) {
                PersistOutputFormats();
            }
        }

        /// <summary>
        /// The handler takes MouseButtonEventArgs, so the Ctrl+A shortcut builds a synthetic
        /// left-click to call it.
        /// </summary>
        private void SelectAllFormats_Click(object sender, MouseButtonEventArgs e) {
            _suppressFormatCheck = true;
            FormatXlsx.IsChecked = true;
            FormatPdf.IsChecked = true;
            FormatHtml.IsChecked = true;
            FormatMarkdown.IsChecked = true;
            FormatCsv.IsChecked = true;
            FormatXls.IsChecked = true;
            _suppressFormatCheck = false;
            UpdateFormatLabel();
            if (_settingsLoaded) {
                PersistOutputFormats();
            }
        }

        /// <summary>
        /// Leaves XLSX checked, the default format, because having zero formats is not allowed. The
        /// flag keeps the per-box handler quiet while boxes change.
        /// </summary>
        private void ClearAllFormats_Click(object sender, MouseButtonEventArgs e) {
            _suppressFormatCheck = true;
            FormatPdf.IsChecked = false;
            FormatHtml.IsChecked = false;
            FormatMarkdown.IsChecked = false;
            FormatCsv.IsChecked = false;
            FormatXls.IsChecked = false;
            FormatXlsx.IsChecked = true;
            _suppressFormatCheck = false;
            UpdateFormatLabel();
            if (_settingsLoaded) {
                PersistOutputFormats();
            }
        }

        private void PersistOutputFormats() {
            Settings.Default.LastOutputFormats = string.Join(",", GetSelectedFormats().Select(f => f.ToString()));
            Settings.Default.Save();
        }

        /// <summary>
        /// Can be null while XAML is still loading, because checkbox events fire during
        /// InitializeComponent before later named elements are assigned.
        /// </summary>
        private void UpdateFormatLabel() {
            if (FormatLabel == null) {
                return;
            }
            int count = GetCheckedFormats().Count;
            // 6 is the number of format checkboxes, so "all" appears only when every box is
            // ticked.
            FormatLabel.Text = count switch {
                1 => "Format (1 selected)",
                6 => "Format (all 6 selected)",
                _ => $"Format ({count} selected)"
            };
        }

        private void EnsureAtLeastOneFormatSelected() {
            if (GetCheckedFormats().Count == 0) {
                FormatXlsx.IsChecked = true;
            }
        }

        /// <summary>
        /// The order here is the order of the conversion passes. The first entry is also the format
        /// given to the completion dialog and to the pattern preview.
        /// </summary>
        private List<OutputFormat> GetCheckedFormats() {
            var formats = new List<OutputFormat>();
            if (FormatXlsx?.IsChecked == true) {
                formats.Add(OutputFormat.Xlsx);
            }
            if (FormatPdf?.IsChecked == true) {
                formats.Add(OutputFormat.Pdf);
            }
            if (FormatHtml?.IsChecked == true) {
                formats.Add(OutputFormat.Html);
            }
            if (FormatMarkdown?.IsChecked == true) {
                formats.Add(OutputFormat.Markdown);
            }
            if (FormatCsv?.IsChecked == true) {
                formats.Add(OutputFormat.Csv);
            }
            if (FormatXls?.IsChecked == true) {
                formats.Add(OutputFormat.Xls);
            }
            return formats;
        }

        /// <summary>
        /// Never returns an empty list: it falls back to XLSX, so First() is safe for callers.
        /// </summary>
        private List<OutputFormat> GetSelectedFormats() {
            List<OutputFormat> formats = GetCheckedFormats();
            if (formats.Count == 0) {
                formats.Add(OutputFormat.Xlsx);
            }
            return formats;
        }

        /// <summary>
        /// With no radio checked, alongside is the default, the same as in LoadSavedSettings.
        /// </summary>
        private OutputMode GetSelectedOutputMode() {
            if (ModeAlongside.IsChecked == true) {
                return OutputMode.InPlaceAlongside;
            }
            if (ModeReplace.IsChecked == true) {
                return OutputMode.InPlaceReplace;
            }
            if (ModeMirror.IsChecked == true) {
                return OutputMode.MirrorStructure;
            }
            return OutputMode.InPlaceAlongside;
        }

        private ConflictResolution GetSelectedConflictResolution() {
            if (ConflictOverwrite.IsChecked == true) {
                return ConflictResolution.Overwrite;
            }
            if (ConflictSkip.IsChecked == true) {
                return ConflictResolution.Skip;
            }
            return ConflictResolution.AutoRename;
        }

        /// <summary>
        /// All checks and confirmations come before the UI is locked, so every early return below
        /// needs no cleanup.
        /// </summary>
        private async void Convert_Click(object sender, RoutedEventArgs e) {
            if (_rootFolder == null) {
                return;
            }

            // Reads the IsSelected flags that the tree checkboxes write.
            List<WpdFileInfo> selectedFiles = _scanner.GetSelectedFiles(_rootFolder).ToList();
            if (selectedFiles.Count == 0) {
                StyledMessageBox.Show("No files selected for conversion.", "No Files", MessageBoxButton.OK, MessageBoxImage.Information, this);
                return;
            }

            List<OutputFormat> formats = GetSelectedFormats();
            if (formats.Count == 0) {
                StyledMessageBox.Show("Please select at least one output format.", "No Format", MessageBoxButton.OK, MessageBoxImage.Warning, this);
                return;
            }

            // LibreOffice is checked again on every click, not only at startup.
            if (!await _conversionService.InitializeAsync()) {
                StatusText.Text = "⚠\uFE0F LibreOffice not found. Build/run from the bundled Lotus app folder.";
                StyledMessageBox.Show(
                    "LibreOffice could not be found for conversion.\n\nPlease run the Lotus app from Output\\LotusConverter\\app (or install LibreOffice), then try again.",
                    "LibreOffice Missing", MessageBoxButton.OK, MessageBoxImage.Warning, this);
                return;
            }

            LicenseStatus license = App.LicenseManager.GetStatus();
            if (license.State == LicenseState.TrialExpired) {
                StyledMessageBox.Show("Your trial has expired. Please purchase a license to continue converting files.",
                    "Trial Expired", MessageBoxButton.OK, MessageBoxImage.Warning, this);
                new LicenseWindow { Owner = this }.ShowDialog();
                UpdateTrialBanner();
                return;
            }

            List<WpdFileInfo> trialSkippedFiles = null;
            // Trial cap example: 30 selected with 5 remaining converts the first 5 and lists the
            // other 25 as skipped in the results.
            if (license.State == LicenseState.Trial && selectedFiles.Count > license.TrialFilesRemaining) {
                MessageBoxResult answer = StyledMessageBox.Show(
                    $"You have selected {selectedFiles.Count} files, but only {license.TrialFilesRemaining} trial conversions remaining.\n\nOnly the first {license.TrialFilesRemaining} files will be converted.\n\nDo you want to continue?",
                    "Trial Limit", MessageBoxButton.YesNo, MessageBoxImage.Warning, this);
                if (answer != MessageBoxResult.Yes) {
                    return;
                }
                trialSkippedFiles = selectedFiles.Skip(license.TrialFilesRemaining).ToList();
                selectedFiles = selectedFiles.Take(license.TrialFilesRemaining).ToList();
            }

            // Settings are saved before the output-folder check, so the chosen options are stored
            // even when that check stops the run.
            SaveCurrentSettings();

            OutputMode mode = GetSelectedOutputMode();
            // Only mirror mode uses the output box. The other modes pass null as the output
            // directory.
            string outputDir = mode == OutputMode.MirrorStructure ? OutputPathTextBox.Text : null;
            if (mode == OutputMode.MirrorStructure && string.IsNullOrWhiteSpace(outputDir)) {
                StyledMessageBox.Show("Please select an output folder.", "Output Required", MessageBoxButton.OK, MessageBoxImage.Warning, this);
                return;
            }

            // The deletion count covers only the files that will run, after the trial cut.
            if (mode == OutputMode.InPlaceReplace) {
                MessageBoxResult confirm = StyledMessageBox.Show(
                    $"WARNING: You have selected to replace original files.\n\nThis will permanently DELETE {selectedFiles.Count} original {App.Product.SourceFormatLabel} file(s) after conversion.\n\nThis action cannot be undone. Are you sure you want to continue?",
                    "Confirm Delete Original Files", MessageBoxButton.YesNo, MessageBoxImage.Warning, this);
                if (confirm != MessageBoxResult.Yes) {
                    return;
                }
            }

            // From here the finally block below restores every control, whatever way the run ends.
            ProgressPanel.Visibility = Visibility.Visible;
            CancelButton.Visibility = Visibility.Visible;
            ConvertButton.IsEnabled = false;
            FormatPanel.IsEnabled = false;
            DestinationPanel.IsEnabled = false;
            _cancellationTokenSource = new CancellationTokenSource();

            // Options are read once here, so the run uses the values as they were when Convert was
            // clicked.
            bool isTrial = license.State == LicenseState.Trial;
            // Trial use is recorded from progress reports as a running delta. This holds the count
            // already recorded.
            int lastRecordedCount = 0;
            bool keepFolderStructure = KeepFolderStructureCheckBox.IsChecked == true;
            ConflictResolution conflictResolution = GetSelectedConflictResolution();
            string filenamePattern = FilenamePatternBox.Text?.Trim();
            bool preserveMetadata = PreserveMetadataCheckBox.IsChecked == true;
            bool extractMetadata = ExtractMetadataCheckBox.IsChecked == true;
            bool metadataOnly = MetadataOnlyCheckBox.IsChecked == true;
            Stopwatch stopwatch = Stopwatch.StartNew();
            var aggregatedResult = new ConversionResult();
            var completedFormats = new List<string>();

            try {
                // Each pass logs its start and end under LocalApplicationData\WpdConverter.
                string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WpdConverter", "debug_log.txt");
                string logDirectory = Path.GetDirectoryName(logPath);
                if (!string.IsNullOrEmpty(logDirectory) && !Directory.Exists(logDirectory)) {
                    Directory.CreateDirectory(logDirectory);
                }

                if (metadataOnly) {
                    ProgressFileText.Text = "Extracting metadata...";
                    // The CSV goes to the output folder in mirror mode and to the root folder
                    // otherwise. The to-the-second timestamp keeps separate runs apart.
                    // Metadata-only runs record no trial use.
                    string csvPath = Path.Combine(outputDir ?? _rootFolder.FullPath, $"wpd_metadata_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
                    var metadataProgress = new Progress<(int, int)>(p => {
                        // Percent is done divided by total, e.g. 3 of 12 gives 25.
                        ConversionProgressBar.Value = (int)((double)p.Item1 / p.Item2 * 100);
                        ProgressCountText.Text = $"{p.Item1} of {p.Item2} files";
                    });
                    await WpdMetadataExtractor.ExtractToCsvAsync(selectedFiles.Select(f => f.FullPath), csvPath, metadataProgress, _cancellationTokenSource.Token);
                    stopwatch.Stop();
                    StyledMessageBox.Show($"Metadata extracted for {selectedFiles.Count} files.\n\nSaved to: {csvPath}",
                        "Metadata Exported", MessageBoxButton.OK, MessageBoxImage.Information, this);
                } else {
                    for (int fi = 0; fi < formats.Count; fi++) {
                        OutputFormat format = formats[fi];
                        string formatName = GetFormatDisplayName(format);
                        string passLabel = formats.Count > 1 ? $" (format {fi + 1}/{formats.Count})" : "";
                        bool isFirstPass = fi == 0;
                        // Originals must survive until the last format is written. In replace mode
                        // every pass but the last runs as alongside, e.g. with three formats
                        // passes 1 and 2 keep the sources and pass 3 replaces them.
                        OutputMode passMode = mode == OutputMode.InPlaceReplace && fi < formats.Count - 1 ? OutputMode.InPlaceAlongside : mode;

                        var progress = new Progress<ParallelConversionProgress>(p => {
                            ConversionProgressBar.Value = p.PercentComplete;
                            ProgressCountText.Text = $"{p.CompletedCount} of {p.TotalFiles} files ({p.PercentComplete}%){passLabel}";
                            ProgressFileText.Text = "Converting to " + formatName + "...";
                            ConvertingFilesText.Text = "Converting to " + formatName + ":";
                            UpdateThreadStatus(p.ThreadStatuses);

                            // Trial use is charged only in the first pass, so one file converted
                            // to three formats counts once.
                            if (isFirstPass && isTrial && p.CompletedCount > lastRecordedCount) {
                                // CompletedCount is cumulative, so only the increase is recorded,
                                // e.g. reports of 3 then 7 record 3 and then 4.
                                int newlyCompleted = p.CompletedCount - lastRecordedCount;
                                lastRecordedCount = p.CompletedCount;
                                App.LicenseManager.RecordConversions(newlyCompleted);
                                UpdateTrialBanner();
                            }
                        });

                        File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] UI: Starting conversion pass {fi + 1}/{formats.Count} — format: {format}\n");

                        ConversionResult passResult = await _conversionService.ConvertParallelAsync(
                            selectedFiles, format, passMode, outputDir, _rootFolder.FullPath, keepFolderStructure,
                            conflictResolution, progress, _cancellationTokenSource.Token, filenamePattern, preserveMetadata);

                        // Results add up across passes, so a file converted to two formats appears
                        // twice in the totals.
                        foreach (ConversionFileResult succeeded in passResult.SuccessfulFiles) {
                            aggregatedResult.SuccessfulFiles.Add(succeeded);
                        }
                        foreach (var failed in passResult.FailedFiles) {
                            aggregatedResult.FailedFiles.Add(failed);
                        }
                        foreach (var skipped in passResult.SkippedFiles) {
                            aggregatedResult.SkippedFiles.Add(skipped);
                        }
                        if (!string.IsNullOrEmpty(passResult.Error)) {
                            // Appending to a null Error gives just the new text. Pass errors end
                            // up joined as "a; b; ".
                            aggregatedResult.Error += passResult.Error + "; ";
                        }

                        completedFormats.Add(formatName);
                        lastRecordedCount = 0;

                        File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] UI: Pass {fi + 1} complete — Success: {passResult.SuccessCount}, Failed: {passResult.FailureCount}\n");
                    }

                    // The extra CSV is written only when something converted, with no progress or
                    // cancellation. If it fails, a warning is shown but the run still completes.
                    if (extractMetadata && aggregatedResult.SuccessCount > 0) {
                        try {
                            string csvPath = Path.Combine(outputDir ?? _rootFolder.FullPath, $"wpd_metadata_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
                            await WpdMetadataExtractor.ExtractToCsvAsync(selectedFiles.Select(f => f.FullPath), csvPath, null, default);
                        } catch (Exception ex) {
                            StyledMessageBox.Show("The metadata CSV could not be saved: " + ex.Message, "Metadata Export Failed", MessageBoxButton.OK, MessageBoxImage.Warning, this);
                        }
                    }
                }

                // In metadata-only runs the watch is already stopped, and stopping it again has no
                // effect.
                stopwatch.Stop();

                // Metadata-only runs save no history session and show no completion dialog.
                if (!metadataOnly) {
                    if (trialSkippedFiles != null) {
                        foreach (WpdFileInfo skippedFile in trialSkippedFiles) {
                            // Files cut by the trial limit join the skipped list, so the dialog
                            // and the history count them.
                            aggregatedResult.SkippedFiles.Add((skippedFile, "Trial limit reached"));
                        }
                    }

                    string sessionLogPath = ConversionHistory.SnapshotLogFile(ConversionService.GetLogFilePath(App.Product), App.Product);
                    // Not awaited, so the completion dialog does not wait for the history write.
                    ConversionHistory.SaveSessionAsync(new ConversionSession {
                        Date = DateTime.Now,
                        Formats = completedFormats,
                        TotalFiles = aggregatedResult.TotalCount,
                        SuccessCount = aggregatedResult.SuccessCount,
                        FailedCount = aggregatedResult.FailureCount,
                        SkippedCount = aggregatedResult.SkippedCount,
                        ElapsedSeconds = stopwatch.Elapsed.TotalSeconds,
                        TotalInputBytes = aggregatedResult.TotalInputSize,
                        TotalOutputBytes = aggregatedResult.TotalOutputSize,
                        LogFilePath = sessionLogPath
                    }, App.Product);

                    int trialSkippedCount = trialSkippedFiles?.Count ?? 0;
                    // Only the first format goes to the dialog, even when several passes ran.
                    ShowCompletionDialog(aggregatedResult, stopwatch.Elapsed, outputDir, formats.First(), trialSkippedCount, sessionLogPath);
                }
            } catch (OperationCanceledException) {
                StatusText.Text = "Conversion cancelled";
            } catch (Exception ex) {
                StyledMessageBox.Show("Error during conversion: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error, this);
            } finally {
                ProgressPanel.Visibility = Visibility.Collapsed;
                CancelButton.Visibility = Visibility.Collapsed;
                ConvertButton.IsEnabled = true;
                // The format panel stays disabled while metadata-only is ticked, matching
                // MetadataOnly_Changed.
                FormatPanel.IsEnabled = MetadataOnlyCheckBox.IsChecked != true;
                DestinationPanel.IsEnabled = true;
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Formats without a case here show their upper-cased enum name, e.g. Xlsx becomes "XLSX".
        /// </summary>
        private static string GetFormatDisplayName(OutputFormat format) {
            return format switch {
                OutputFormat.Docx => "DOCX",
                OutputFormat.Pdf => "PDF",
                OutputFormat.Rtf => "RTF",
                OutputFormat.Txt => "TXT",
                OutputFormat.Odt => "ODT",
                OutputFormat.Html => "HTML",
                OutputFormat.Markdown => "Markdown",
                _ => format.ToString().ToUpperInvariant()
            };
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) {
            _cancellationTokenSource?.Cancel();
        }

        private void ShowCompletionDialog(ConversionResult result, TimeSpan elapsed, string outputFolder, OutputFormat format, int trialSkippedCount = 0, string sessionLogPath = null) {
            UpdateTrialBanner();
            new CompletionDialog(result, elapsed, outputFolder, format, trialSkippedCount, sessionLogPath) { Owner = this }.ShowDialog();
            StatusText.Text = $"Completed: {result.SuccessCount} files converted";
        }

        /// <summary>
        /// Drives exactly four worker indicators. A report with fewer than four statuses leaves all
        /// of them unchanged.
        /// </summary>
        private void UpdateThreadStatus(ThreadStatus[] statuses) {
            if (statuses == null || statuses.Length < 4) {
                return;
            }

            System.Windows.Shapes.Ellipse[] indicators = { Thread1Indicator, Thread2Indicator, Thread3Indicator, Thread4Indicator };
            TextBlock[] texts = { Thread1Text, Thread2Text, Thread3Text, Thread4Text };
            var workingBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94));
            var idleBrush = new SolidColorBrush(Color.FromRgb(107, 114, 128));
            var doneBrush = new SolidColorBrush(Color.FromRgb(59, 130, 246));

            for (int i = 0; i < 4 && i < statuses.Length; i++) {
                ThreadStatus status = statuses[i];
                switch (status.State) {
                    case WorkerThreadState.Working:
                        indicators[i].Fill = workingBrush;
                        string currentFile = status.CurrentFile ?? "...";
                        // Only the file name is shown, so full paths do not crowd the status line.
                        if (currentFile.Contains('\\') || currentFile.Contains('/')) {
                            currentFile = Path.GetFileName(currentFile);
                        }
                        texts[i].Text = currentFile;
                        break;
                    case WorkerThreadState.Done:
                        indicators[i].Fill = doneBrush;
                        texts[i].Text = "Done";
                        break;
                    default:
                        indicators[i].Fill = idleBrush;
                        texts[i].Text = "Ready";
                        break;
                }
            }
        }

        private void OpenLicenseWindow_Click(object sender, RoutedEventArgs e) {
            if (new LicenseWindow { Owner = this }.ShowDialog() == true) {
                UpdateTrialBanner();
            }
        }

        private void OpenAbout_Click(object sender, RoutedEventArgs e) {
            new AboutWindow { Owner = this }.ShowDialog();
        }

        private void OpenFeedback_Click(object sender, RoutedEventArgs e) {
            new FeedbackWindow { Owner = this }.ShowDialog();
        }

        private void OpenHistory_Click(object sender, RoutedEventArgs e) {
            new HistoryWindow { Owner = this }.ShowDialog();
        }

        private void ToggleTheme_Click(object sender, RoutedEventArgs e) {
            App.ToggleTheme();
            UpdateThemeButton();
        }

        private void UpdateThemeButton() {
            ThemeToggleButton.Content = Settings.Default.DarkMode ? "🌙 Dark" : "☀\uFE0F Light";
        }

        /// <summary>
        /// Wheel input over the file tree is left to the tree's own scrolling. Elsewhere the outer
        /// viewer moves a third of the delta, e.g. a 120 notch scrolls 40 units.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e) {
            if (IsMouseOverElement(FileTreeView)) {
                return;
            }
            if (sender is ScrollViewer viewer) {
                viewer.ScrollToVerticalOffset(viewer.VerticalOffset - e.Delta / 3d);
                e.Handled = true;
            }
        }

        /// <summary>
        /// A bounds test in the element's own coordinates, so it also counts when other elements
        /// cover the tree.
        /// </summary>
        private bool IsMouseOverElement(FrameworkElement element) {
            if (element == null) {
                return false;
            }
            Point position = Mouse.GetPosition(element);
            return position.X >= 0 && position.X <= element.ActualWidth && position.Y >= 0 && position.Y <= element.ActualHeight;
        }

        /// <summary>
        /// Rebuilds the tree from the models on every keystroke. An empty query restores the full
        /// tree.
        /// </summary>
        private void FileSearchBox_TextChanged(object sender, TextChangedEventArgs e) {
            if (_rootFolder == null) {
                return;
            }

            string query = FileSearchBox.Text?.Trim() ?? "";
            FileTreeView.Items.Clear();

            if (string.IsNullOrEmpty(query)) {
                PopulateTreeView(_rootFolder);
                return;
            }

            WpdFolderInfo filtered = CreateFilteredFolderTree(_rootFolder, query);
            if (filtered != null) {
                TreeViewItem rootItem = CreateFolderTreeItem(filtered);
                FileTreeView.Items.Add(rootItem);
                rootItem.IsExpanded = true;
                ExpandAllTreeItems(rootItem);
                return;
            }
            // With no match the tree stays empty and only the count text changes.
            FileCountText.Text = "No matching files";
        }

        /// <summary>
        /// Returns new folder nodes but shares the file objects, so ticking boxes in the filtered
        /// view changes the real selection.
        /// </summary>
        private WpdFolderInfo CreateFilteredFolderTree(WpdFolderInfo folder, string query) {
            List<WpdFileInfo> matchingFiles = folder.Files
                .Where(f => f.FileName.Contains(query, StringComparison.OrdinalIgnoreCase))
                .ToList();
            List<WpdFolderInfo> matchingFolders = folder.SubFolders
                .Select(sf => CreateFilteredFolderTree(sf, query))
                .Where(sf => sf != null)
                .ToList();

            if (matchingFiles.Count == 0 && matchingFolders.Count == 0) {
                return null;
            }

            return new WpdFolderInfo {
                FolderName = folder.FolderName,
                FullPath = folder.FullPath,
                RelativePath = folder.RelativePath,
                IsExpanded = true,
                Files = matchingFiles,
                SubFolders = matchingFolders
            };
        }

        private void ExpandAllTreeItems(TreeViewItem item) {
            item.IsExpanded = true;
            foreach (TreeViewItem child in item.Items.OfType<TreeViewItem>()) {
                ExpandAllTreeItems(child);
            }
        }

        /// <summary>
        /// Only file drops are accepted. The preview panel hides during the drag so the drop target
        /// shows.
        /// </summary>
        private void DropZone_DragEnter(object sender, DragEventArgs e) {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                FilePreviewPanel.Visibility = Visibility.Collapsed;
                DropZoneDefault.Visibility = Visibility.Visible;
                DropZone.BorderBrush = (Brush)FindResource("AccentBrush");
                DropZoneIcon.Data = Geometry.Parse("M5,20H19V18H5M19,9H15V3H9V9H5L12,16L19,9Z");
                DropZoneIcon.Fill = (Brush)FindResource("AccentBrush");
                DropZoneText.Text = "Drop to add files";
                e.Effects = DragDropEffects.Copy;
            } else {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void DropZone_DragLeave(object sender, DragEventArgs e) {
            ResetDropZoneVisual();
            e.Handled = true;
        }

        private void DropZone_DragOver(object sender, DragEventArgs e) {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private async void DropZone_Drop(object sender, DragEventArgs e) {
            // The visual resets before any check, so the zone never stays highlighted after an
            // early return.
            ResetDropZoneVisual();
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) {
                return;
            }
            var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (paths == null || paths.Length == 0) {
                return;
            }
            await ProcessDroppedPathsAsync(paths);
            e.Handled = true;
        }

        private void ResetDropZoneVisual() {
            DropZone.BorderBrush = (Brush)FindResource("BorderBrush");
            DropZone.Background = (Brush)FindResource("SurfaceBrush");
            DropZoneIcon.Data = Geometry.Parse(FolderIconData);
            DropZoneIcon.Fill = (Brush)FindResource("TextSecondaryBrush");
            DropZoneText.Text = "Drag and drop";

            // Once files are loaded, the zone goes back to the file preview instead of the idle
            // prompt.
            if (_rootFolder != null && CountFilesInFolder(_rootFolder) > 0) {
                DropZoneDefault.Visibility = Visibility.Collapsed;
                FilePreviewPanel.Visibility = Visibility.Visible;
                return;
            }
            DropZoneDefault.Visibility = Visibility.Visible;
            FilePreviewPanel.Visibility = Visibility.Collapsed;
        }

        private async Task ProcessDroppedPathsAsync(string[] paths) {
            // Decided before scanning, from the state at the moment of the drop.
            bool addToExisting = AddToExistingCheckBox.IsChecked == true && _rootFolder != null;
            var wpdFiles = new List<string>();
            var folders = new List<string>();

            // Folders are kept as they are, for scanning. A file counts only with a source
            // extension or, with content detection on, a matching signature. Anything else is
            // dropped silently.
            foreach (string path in paths) {
                if (Directory.Exists(path)) {
                    folders.Add(path);
                } else if (File.Exists(path)) {
                    bool isSourceFile = App.Product.HasInputExtension(path);
                    if (!isSourceFile && DetectByContentCheckBox.IsChecked == true) {
                        isSourceFile = App.Product.MatchesSignature(path);
                    }
                    if (isSourceFile) {
                        wpdFiles.Add(path);
                    }
                }
            }

            if (wpdFiles.Count == 0 && folders.Count == 0) {
                // The tip is shown only when content detection is off, since turning it on is what
                // it suggests.
                string tip = DetectByContentCheckBox.IsChecked == true
                    ? ""
                    : "\n\nTip: Enable \"Detect " + App.Product.SourceFormatLabel + " files by content\" to include files without a recognised extension.";
                StyledMessageBox.Show(
                    $"No valid {App.Product.SourceFormatLabel} files or folders were found in the dropped items.\n\nPlease drop {App.Product.SourceFormatLabel} files or folders containing them.{tip}",
                    "No Valid Files", MessageBoxButton.OK, MessageBoxImage.Information, this);
                return;
            }

            if (addToExisting) {
                await AddToExistingSelectionAsync(wpdFiles, folders);
                return;
            }

            // A single folder or a single file sets the remembered source folder. Mixed drops go
            // to LoadMultipleItems.
            if (folders.Count == 1 && wpdFiles.Count == 0) {
                string folder = folders[0];
                Settings.Default.LastSourceDirectory = folder;
                Settings.Default.Save();
                ScanDirectory(folder);
                return;
            }

            if (wpdFiles.Count == 1 && folders.Count == 0) {
                string file = wpdFiles[0];
                Settings.Default.LastSourceDirectory = Path.GetDirectoryName(file) ?? "";
                Settings.Default.Save();
                LoadSingleFile(file);
                return;
            }

            LoadMultipleItems(wpdFiles, folders);
        }

        /// <summary>
        /// Existing paths are compared ignoring case, so the same path in different letter case is
        /// not added twice. This holds for loose files and for scanned folders.
        /// </summary>
        private async Task AddToExistingSelectionAsync(List<string> wpdFiles, List<string> folders) {
            StatusText.Text = "Adding items...";

            var existingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CollectExistingFilePaths(_rootFolder, existingPaths);

            var newFolderInfos = new List<WpdFolderInfo>();
            List<string> newFiles = wpdFiles.Where(f => !existingPaths.Contains(f)).ToList();

            if (newFiles.Count > 0) {
                Dictionary<string, List<string>> filesByFolder = newFiles
                    .GroupBy(f => Path.GetDirectoryName(f) ?? "")
                    .ToDictionary(g => g.Key, g => g.ToList());

                foreach (KeyValuePair<string, List<string>> entry in filesByFolder) {
                    string folderPath = entry.Key;
                    newFolderInfos.Add(new WpdFolderInfo {
                        FolderName = Path.GetFileName(folderPath),
                        FullPath = folderPath,
                        RelativePath = "",
                        IsExpanded = true,
                        Files = entry.Value.Select(f => new WpdFileInfo {
                            FileName = Path.GetFileName(f),
                            FullPath = f,
                            RelativePath = Path.GetFileName(f),
                            Directory = folderPath,
                            FileSize = new FileInfo(f).Length,
                            IsSelected = true
                        }).ToList(),
                        SubFolders = new List<WpdFolderInfo>()
                    });
                }
            }

            if (folders.Count > 0) {
                CancellationToken ct = ShowScanningIndicator("Scanning dropped folders…");
                // Scan progress here updates only the overlay detail text, not the status bar.
                var progress = new Progress<string>(msg => ScanningDetailText.Text = msg);
                foreach (string folder in folders) {
                    if (ct.IsCancellationRequested) {
                        break;
                    }
                    ScanResult result = await _scanner.ScanAsync(folder, IncludeSubfoldersCheckBox.IsChecked == true, progress, ct, DetectByContentCheckBox.IsChecked == true);
                    if (result.Success && result.RootFolder != null) {
                        // Files already loaded are removed before counting. A folder left with
                        // none is not added.
                        RemoveDuplicateFiles(result.RootFolder, existingPaths);
                        if (result.RootFolder.TotalFileCount > 0) {
                            newFolderInfos.Add(result.RootFolder);
                        }
                    }
                }
                HideScanningIndicator();
            }

            // When nothing is new, the current tree stays as it was.
            if (newFolderInfos.Count == 0) {
                StatusText.Text = "Ready (no new files to add)";
                return;
            }

            // Synthetic roots are recognised only by these two names, and new items are appended
            // to them. Any other root is wrapped under "Dropped Items".
            if (_rootFolder.FolderName == "Dropped Items" || _rootFolder.FolderName == "Selected Files") {
                _rootFolder.SubFolders.AddRange(newFolderInfos);
            } else {
                WpdFolderInfo previousRoot = _rootFolder;
                // The wrapper keeps the old root's path, which conversion uses as its base folder.
                _rootFolder = new WpdFolderInfo {
                    FolderName = "Dropped Items",
                    FullPath = previousRoot.FullPath,
                    RelativePath = "",
                    IsExpanded = true,
                    Files = new List<WpdFileInfo>(),
                    SubFolders = new List<WpdFolderInfo> { previousRoot }
                };
                _rootFolder.SubFolders.AddRange(newFolderInfos);
            }

            FileTreeView.Items.Clear();
            int totalFiles = CountFilesInFolder(_rootFolder);
            RefreshFileSelectionSummary();
            PopulateTreeView(_rootFolder);
            ConvertButton.IsEnabled = totalFiles > 0;
            StatusText.Text = "Ready";
        }

        private void CollectExistingFilePaths(WpdFolderInfo folder, HashSet<string> paths) {
            foreach (WpdFileInfo file in folder.Files) {
                paths.Add(file.FullPath);
            }
            foreach (WpdFolderInfo subFolder in folder.SubFolders) {
                CollectExistingFilePaths(subFolder, paths);
            }
        }

        private void RemoveDuplicateFiles(WpdFolderInfo folder, HashSet<string> existingPaths) {
            folder.Files.RemoveAll(f => existingPaths.Contains(f.FullPath));
            foreach (WpdFolderInfo subFolder in folder.SubFolders) {
                RemoveDuplicateFiles(subFolder, existingPaths);
            }
        }

        /// <summary>
        /// Combines loose files grouped by folder with scanned folders. No duplicate check runs
        /// between the two.
        /// </summary>
        private async void LoadMultipleItems(List<string> wpdFiles, List<string> folders) {
            StatusText.Text = "Loading dropped items...";
            ConvertButton.IsEnabled = false;
            FileTreeView.Items.Clear();

            var folderInfos = new List<WpdFolderInfo>();

            if (wpdFiles.Count > 0) {
                Dictionary<string, List<string>> filesByFolder = wpdFiles
                    .GroupBy(f => Path.GetDirectoryName(f) ?? "")
                    .ToDictionary(g => g.Key, g => g.ToList());

                foreach (KeyValuePair<string, List<string>> entry in filesByFolder) {
                    string folderPath = entry.Key;
                    folderInfos.Add(new WpdFolderInfo {
                        FolderName = Path.GetFileName(folderPath),
                        FullPath = folderPath,
                        RelativePath = "",
                        IsExpanded = true,
                        Files = entry.Value.Select(f => new WpdFileInfo {
                            FileName = Path.GetFileName(f),
                            FullPath = f,
                            RelativePath = Path.GetFileName(f),
                            Directory = folderPath,
                            FileSize = new FileInfo(f).Length,
                            IsSelected = true
                        }).ToList(),
                        SubFolders = new List<WpdFolderInfo>()
                    });
                }
            }

            if (folders.Count > 0) {
                CancellationToken ct = ShowScanningIndicator("Scanning dropped folders…");
                var progress = new Progress<string>(msg => ScanningDetailText.Text = msg);
                foreach (string folder in folders) {
                    if (ct.IsCancellationRequested) {
                        break;
                    }
                    ScanResult result = await _scanner.ScanAsync(folder, IncludeSubfoldersCheckBox.IsChecked == true, progress, ct, DetectByContentCheckBox.IsChecked == true);
                    // A folder whose scan fails or is stopped is left out without a message.
                    if (result.Success && result.RootFolder != null) {
                        folderInfos.Add(result.RootFolder);
                    }
                }
                HideScanningIndicator();
            }

            if (folderInfos.Count == 0) {
                UpdateSourceFileCount(0);
                FileCountText.Text = "No " + App.Product.SourceFormatLabel + " files found";
                StatusText.Text = "Ready";
                return;
            }

            if (folderInfos.Count == 1) {
                _rootFolder = folderInfos[0];
                // The remembered folder changes only when exactly one item results. Save runs
                // either way.
                Settings.Default.LastSourceDirectory = _rootFolder.FullPath;
            } else {
                _rootFolder = new WpdFolderInfo {
                    FolderName = "Dropped Items",
                    FullPath = folderInfos[0].FullPath,
                    RelativePath = "",
                    IsExpanded = true,
                    Files = new List<WpdFileInfo>(),
                    SubFolders = folderInfos
                };
            }
            Settings.Default.Save();

            int totalFiles = CountFilesInFolder(_rootFolder);
            RefreshFileSelectionSummary();
            PopulateTreeView(_rootFolder);
            ConvertButton.IsEnabled = totalFiles > 0;
            StatusText.Text = "Ready";
        }

        private void UpdateSourceFileCount(int fileCount) {
            // Zero shows no count at all instead of "(0 files)".
            SourceFileCount.Text = fileCount > 0 ? $"({fileCount} files)" : "";
            UpdateFilePreview();
        }

        private void RefreshFileSelectionSummary() {
            if (_rootFolder == null) {
                UpdateSourceFileCount(0);
                FileCountText.Text = "No files found";
                ConvertButton.IsEnabled = false;
                return;
            }

            int totalFiles = CountFilesInFolder(_rootFolder);
            int selectedFiles = _rootFolder.SelectedFileCount;
            SourceFileCount.Text = selectedFiles > 0 ? $"({selectedFiles} files)" : "";
            FileCountText.Text = totalFiles == 0
                ? "No files found"
                : selectedFiles == totalFiles
                    ? $"{totalFiles} files selected"
                    : $"{selectedFiles} of {totalFiles} files selected";
            // Convert follows the selected count, not the total, so deselecting every file
            // disables it.
            ConvertButton.IsEnabled = selectedFiles > 0;
            UpdateFilePreview();
        }

        private void UpdateFilePreview() {
            if (_rootFolder == null) {
                DropZoneDefault.Visibility = Visibility.Visible;
                FilePreviewPanel.Visibility = Visibility.Collapsed;
                return;
            }

            var allFiles = new List<WpdFileInfo>();
            CollectAllFiles(_rootFolder, allFiles);
            if (allFiles.Count == 0) {
                DropZoneDefault.Visibility = Visibility.Visible;
                FilePreviewPanel.Visibility = Visibility.Collapsed;
                return;
            }

            DropZoneDefault.Visibility = Visibility.Collapsed;
            FilePreviewPanel.Visibility = Visibility.Visible;

            // Uses only selected files. Sizes were captured at load time, but dates are read fresh
            // from disk.
            List<WpdFileInfo> selected = allFiles.Where(f => f.IsSelected).ToList();
            PreviewFileCount.Text = selected.Count.ToString();
            long totalSize = selected.Sum(f => f.FileSize);
            PreviewTotalSize.Text = FormatPreviewSize(totalSize);

            try {
                // Files gone from disk are left out of the range. Any IO error shows a dash.
                List<DateTime> dates = selected
                    .Select(f => new FileInfo(f.FullPath))
                    .Where(fi => fi.Exists)
                    .Select(fi => fi.LastWriteTime)
                    .ToList();
                if (dates.Count > 0) {
                    DateTime earliest = dates.Min();
                    DateTime latest = dates.Max();
                    // Within one year only the earliest month is shown, even if the files span
                    // several months.
                    PreviewDateRange.Text = earliest.Year == latest.Year
                        ? earliest.ToString("MMM yyyy")
                        : $"{earliest:MMM yyyy} – {latest:MMM yyyy}";
                } else {
                    PreviewDateRange.Text = "—";
                }
            } catch {
                PreviewDateRange.Text = "—";
            }
        }

        private static void CollectAllFiles(WpdFolderInfo folder, List<WpdFileInfo> files) {
            files.AddRange(folder.Files);
            foreach (WpdFolderInfo subFolder in folder.SubFolders) {
                CollectAllFiles(subFolder, files);
            }
        }

        /// <summary>
        /// Binary units with one decimal, e.g. 1536 bytes gives "1.5 KB" and 1048576 gives "1.0
        /// MB".
        /// </summary>
        private static string FormatPreviewSize(long bytes) {
            if (bytes >= 1024L * 1024L) {
                return $"{bytes / (1024d * 1024d):F1} MB";
            }
            if (bytes >= 1024L) {
                return $"{bytes / 1024d:F1} KB";
            }
            return $"{bytes} B";
        }

        private int CountFilesInFolder(WpdFolderInfo folder) {
            int count = folder.Files.Count;
            foreach (WpdFolderInfo subFolder in folder.SubFolders) {
                count += CountFilesInFolder(subFolder);
            }
            return count;
        }

        /// <summary>
        /// Index 0 is always "(None)", so preset entries start at 1 and index 0 means no preset.
        /// </summary>
        private void RefreshPresetDropdown() {
            _suppressPresetChange = true;
            PresetCombo.Items.Clear();
            PresetCombo.Items.Add("(None)");
            foreach (ConversionPreset preset in PresetManager.GetAll(App.Product)) {
                PresetCombo.Items.Add(preset.Name);
            }

            string lastPreset = Settings.Default.LastPresetName;
            if (!string.IsNullOrEmpty(lastPreset)) {
                for (int i = 0; i < PresetCombo.Items.Count; i++) {
                    if (PresetCombo.Items[i]?.ToString() == lastPreset) {
                        PresetCombo.SelectedIndex = i;
                        break;
                    }
                }
            }
            // A remembered name that is no longer in the list falls back to "(None)".
            if (PresetCombo.SelectedIndex < 0) {
                PresetCombo.SelectedIndex = 0;
            }
            _suppressPresetChange = false;
        }

        private void PresetCombo_Changed(object sender, SelectionChangedEventArgs e) {
            // Choosing "(None)" changes nothing, and the current options stay.
            if (_suppressPresetChange || PresetCombo.SelectedIndex <= 0) {
                return;
            }
            string presetName = PresetCombo.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(presetName)) {
                return;
            }
            ConversionPreset preset = PresetManager.GetByName(presetName, App.Product);
            if (preset == null) {
                return;
            }

            // Suppression covers all six boxes, so passing through an all-unchecked state is
            // neither reverted nor saved. Only the preset name is persisted here.
            _suppressFormatCheck = true;
            FormatXlsx.IsChecked = preset.Formats.Contains("Xlsx");
            FormatPdf.IsChecked = preset.Formats.Contains("Pdf");
            FormatHtml.IsChecked = preset.Formats.Contains("Html");
            FormatMarkdown.IsChecked = preset.Formats.Contains("Markdown");
            FormatCsv.IsChecked = preset.Formats.Contains("Csv");
            FormatXls.IsChecked = preset.Formats.Contains("Xls");
            // Runs inside the suppressed block, so a preset with no known format still ends up
            // with XLSX.
            EnsureAtLeastOneFormatSelected();
            _suppressFormatCheck = false;
            UpdateFormatLabel();

            // Unknown mode text leaves the current mode as it is. Unknown conflict text below
            // resets to auto-rename.
            switch (preset.OutputMode) {
                case "InPlaceAlongside":
                    ModeAlongside.IsChecked = true;
                    break;
                case "InPlaceReplace":
                    ModeReplace.IsChecked = true;
                    break;
                case "MirrorStructure":
                    ModeMirror.IsChecked = true;
                    break;
            }

            // An empty preset directory keeps whatever is already in the box.
            if (!string.IsNullOrEmpty(preset.OutputDirectory)) {
                OutputPathTextBox.Text = preset.OutputDirectory;
            }
            KeepFolderStructureCheckBox.IsChecked = preset.KeepFolderStructure;

            switch (preset.ConflictResolution) {
                case "Overwrite":
                    ConflictOverwrite.IsChecked = true;
                    break;
                case "Skip":
                    ConflictSkip.IsChecked = true;
                    break;
                default:
                    ConflictAutoRename.IsChecked = true;
                    break;
            }

            // A stored "{name}" shows as an empty box, the same convention as the saved settings.
            FilenamePatternBox.Text = preset.FilenamePattern == "{name}" ? "" : preset.FilenamePattern;
            PreserveMetadataCheckBox.IsChecked = preset.PreserveMetadata;
            ExtractMetadataCheckBox.IsChecked = preset.ExtractMetadata;
            MetadataOnlyCheckBox.IsChecked = preset.MetadataOnly;

            Settings.Default.LastPresetName = presetName;
            Settings.Default.Save();
        }

        private void SavePreset_Click(object sender, RoutedEventArgs e) {
            // The current preset's name is prefilled, so saving without editing reuses it.
            string currentName = PresetCombo.SelectedIndex > 0 ? PresetCombo.SelectedItem?.ToString() : null;
            var dialog = new InputDialog("Save Preset", "Preset name:", currentName ?? "") { Owner = this };
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.InputText)) {
                return;
            }

            var preset = new ConversionPreset {
                Name = dialog.InputText.Trim(),
                Formats = GetSelectedFormats().Select(f => f.ToString()).ToList(),
                OutputMode = GetSelectedOutputMode().ToString(),
                OutputDirectory = OutputPathTextBox.Text,
                KeepFolderStructure = KeepFolderStructureCheckBox.IsChecked == true,
                ConflictResolution = GetSelectedConflictResolution().ToString(),
                FilenamePattern = string.IsNullOrWhiteSpace(FilenamePatternBox.Text) ? "{name}" : FilenamePatternBox.Text.Trim(),
                PreserveMetadata = PreserveMetadataCheckBox.IsChecked == true,
                ExtractMetadata = ExtractMetadataCheckBox.IsChecked == true,
                MetadataOnly = MetadataOnlyCheckBox.IsChecked == true
            };

            PresetManager.Save(preset, App.Product);
            Settings.Default.LastPresetName = preset.Name;
            Settings.Default.Save();
            // The refresh reselects the preset by name under suppression, so the options on screen
            // stay as they are.
            RefreshPresetDropdown();
        }

        private void DeletePreset_Click(object sender, RoutedEventArgs e) {
            if (PresetCombo.SelectedIndex <= 0) {
                return;
            }
            string presetName = PresetCombo.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(presetName)) {
                return;
            }
            if (StyledMessageBox.Show("Delete preset \"" + presetName + "\"?", "Delete Preset", MessageBoxButton.YesNo, MessageBoxImage.Question, this) != MessageBoxResult.Yes) {
                return;
            }
            PresetManager.Delete(presetName, App.Product);
            // Clearing the remembered name makes the refresh fall back to "(None)".
            Settings.Default.LastPresetName = "";
            Settings.Default.Save();
            RefreshPresetDropdown();
        }

        private void FilenamePattern_Changed(object sender, TextChangedEventArgs e) {
            if (PatternPreview == null) {
                return;
            }
            string pattern = FilenamePatternBox.Text?.Trim();
            if (string.IsNullOrEmpty(pattern)) {
                PatternPreview.Text = "";
                return;
            }
            // The preview uses the first selected format, so it is XLSX whenever XLSX is checked.
            OutputFormat format = GetSelectedFormats().FirstOrDefault();
            PatternPreview.Text = "Preview: " + FilenamePattern.Preview(pattern, format);
        }

        private void InsertPatternToken_Click(object sender, RoutedEventArgs e) {
            if (!(sender is MenuItem menuItem)) {
                return;
            }
            string token = menuItem.Tag?.ToString();
            if (string.IsNullOrEmpty(token)) {
                return;
            }
            // The token goes in at the caret and the caret moves past it, e.g. a 6-character token
            // inserted at 4 leaves the caret at 10.
            int caretIndex = FilenamePatternBox.CaretIndex;
            FilenamePatternBox.Text = FilenamePatternBox.Text.Insert(caretIndex, token);
            FilenamePatternBox.CaretIndex = caretIndex + token.Length;
            FilenamePatternBox.Focus();
        }

        private void ShowPatternTokenMenu_Click(object sender, RoutedEventArgs e) {
            if (FilenamePatternBox.ContextMenu != null) {
                FilenamePatternBox.ContextMenu.PlacementTarget = FilenamePatternBox;
                FilenamePatternBox.ContextMenu.IsOpen = true;
            }
        }

        private void MetadataOnly_Changed(object sender, RoutedEventArgs e) {
            // Can run while XAML is still loading, before FormatPanel exists. Metadata-only forces
            // extraction on and locks that box.
            if (FormatPanel == null) {
                return;
            }
            bool metadataOnly = MetadataOnlyCheckBox.IsChecked == true;
            FormatPanel.IsEnabled = !metadataOnly;
            FormatPanel.Opacity = metadataOnly ? 0.4 : 1.0;
            PreserveMetadataCheckBox.IsEnabled = !metadataOnly;
            if (metadataOnly) {
                ExtractMetadataCheckBox.IsChecked = true;
            }
            ExtractMetadataCheckBox.IsEnabled = !metadataOnly;
            if (ConvertButton != null) {
                ConvertButton.Content = metadataOnly ? "▶  Extract Metadata" : "▶  Convert All";
            }
        }

        private void OpenWatchFolder_Click(object sender, RoutedEventArgs e) {
            // Opened modeless with Show, unlike the other windows here, so the main window stays
            // usable.
            new WatchFolderWindow { Owner = this }.Show();
        }

        private void Logo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            new EasterEggWindow { Owner = this }.ShowDialog();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e) {
            // Checked first because the switch below only tests that Ctrl is down, not that Shift
            // is up. Ctrl+Shift+O therefore still reaches the O case.
            if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) != 0 && (Keyboard.Modifiers & ModifierKeys.Shift) != 0) {
                BrowseFile_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) {
                return;
            }

            switch (e.Key) {
                case Key.O:
                    BrowseSource_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    return;
                case Key.Enter:
                    // The shortcut respects the button state, so it cannot start a conversion the
                    // UI has blocked.
                    if (ConvertButton.IsEnabled) {
                        Convert_Click(this, new RoutedEventArgs());
                    }
                    e.Handled = true;
                    return;
                case Key.H:
                    OpenHistory_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    return;
                case Key.T:
                    ToggleTheme_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    return;
                case Key.A:
                    SelectAllFormats_Click(this, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left));
                    e.Handled = true;
                    return;
            }
        }
    }
}
