/*
 * Converts one or more dropped files or folders into the output formats the user ticks, and writes
 * the results beside the sources or into a chosen folder. The constructors record the paths, fill
 * in the summary text, restore the saved formats and output folder from Settings, and show the
 * licence state; later drops come in through AddInputPath. Convert_Click saves the user's choices,
 * checks the licence, initialises the conversion service, and gathers files from each path. It
 * then trims the list to the trial allowance and runs one parallel pass per format, merging the
 * results into one history session. _suppressFormatCheck stops Format_Changed from reacting while
 * code itself toggles the format checkboxes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Licensing;
using WpdConverter.Core.Services;

namespace LotusConverter.App.Views;

/// <summary>
/// Streamlined conversion window for dropped files and folders.
/// Output defaults to the source folder.
/// </summary>
public partial class QuickConvertWindow : Window
{
    /// <summary>
    /// Absolute paths, kept in insertion order and de-duplicated case-insensitively; entry 0
    /// decides the default output folder and the root path used for conversion.
    /// </summary>
    private readonly List<string> _inputPaths = new();
    private readonly ConversionService _conversionService = new(App.Product);
    /// <summary>
    /// Set as soon as any input is an existing directory and never cleared, so PopulateFileInfo
    /// keeps treating the set as containing a folder.
    /// </summary>
    private bool _hasDirectory;
    /// <summary>
    /// Created for each conversion run; it stays null until the first run, so Cancel_Click does
    /// nothing before then.
    /// </summary>
    private CancellationTokenSource? _cts;
    private string? _outputDir;
    /// <summary>
    /// True only when the folder came from saved settings or the browser dialog; Convert_Click
    /// persists the folder only in that case, so the source-folder default is never saved.
    /// </summary>
    private bool _outputDirChosen;
    /// <summary>
    /// While true, Format_Changed skips its rule that at least one format must stay checked.
    /// </summary>
    private bool _suppressFormatCheck;

    public QuickConvertWindow(string inputPath)
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        // Paths must be added first, because PopulateFileInfo and InitializeOutputDir both read
        // _inputPaths[0].
        AddPathInternal(inputPath);
        PopulateFileInfo();
        LoadSavedFormats();
        InitializeOutputDir();
        UpdateLicenseStatus();
    }

    /// <summary>
    /// Chains to the single-path constructor with the first path, so an empty sequence makes First
    /// throw. The output folder therefore stays based on that first path, and the summary is
    /// rebuilt once the rest are added.
    /// </summary>
    public QuickConvertWindow(IEnumerable<string> inputPaths)
        : this(inputPaths.First())
    {
        foreach (var path in inputPaths.Skip(1))
            AddPathInternal(path);
        PopulateFileInfo();
    }

    private void AddPathInternal(string path)
    {
        // Normalising to a full path lets relative and absolute spellings of the same file match
        // in the case-insensitive duplicate check.
        var fullPath = Path.GetFullPath(path);
        if (!_inputPaths.Contains(fullPath, StringComparer.OrdinalIgnoreCase))
        {
            _inputPaths.Add(fullPath);
            // A path that exists as neither a file nor a folder is still added, but it only counts
            // toward the item total.
            if (Directory.Exists(fullPath))
                _hasDirectory = true;
        }
    }

    /// <summary>
    /// Add another path while the window is open (for rapid successive drops).
    /// </summary>
    public void AddInputPath(string path)
    {
        AddPathInternal(path);
        PopulateFileInfo();
        // A saved output folder still wins here; otherwise the current folder is kept if it
        // exists.
        InitializeOutputDir();
    }

    private void UpdateLicenseStatus()
    {
        var status = App.LicenseManager.GetStatus();
        // States not listed leave the text and colour unchanged.
        switch (status.State)
        {
            case LicenseState.Licensed:
                LicenseStatusText.Text = "✓ Licensed";
                LicenseStatusText.Foreground = (Brush)FindResource("SuccessBrush");
                break;
            case LicenseState.Trial:
                // The total of 25 is fixed in the text, and the colour switches to the warning
                // brush at 5 or fewer remaining.
                LicenseStatusText.Text = $"Trial: {status.TrialFilesRemaining} of 25 conversions remaining";
                LicenseStatusText.Foreground = status.TrialFilesRemaining <= 5
                    ? (Brush)FindResource("WarningBrush")
                    : (Brush)FindResource("TextSecondaryBrush");
                break;
            case LicenseState.TrialExpired:
                LicenseStatusText.Text = "Trial expired — please purchase a license";
                LicenseStatusText.Foreground = (Brush)FindResource("ErrorBrush");
                // Only this branch touches the button, so it is not re-enabled here if the state
                // later changes.
                ConvertButton.IsEnabled = false;
                break;
        }
    }

    private void PopulateFileInfo()
    {
        // There are three cases: exactly one file, exactly one folder, or several paths of any
        // kind.
        if (_inputPaths.Count == 1 && !_hasDirectory)
        {
            // Single file
            var file = new FileInfo(_inputPaths[0]);
            FileNameText.Text = file.Name;
            FileInfoText.Text = FormatSize(file.Length);
        }
        else if (_inputPaths.Count == 1 && _hasDirectory)
        {
            // Single folder
            var dir = new DirectoryInfo(_inputPaths[0]);
            FileNameText.Text = dir.Name;
            try
            {
                int fileCount = 0;
                // Each input extension gets its own recursive search and the counts are added. Any
                // exception, such as a denied subfolder, falls back to the plain "Folder" text.
                foreach (var ext in App.Product.InputExtensions)
                    fileCount += dir.GetFiles("*" + ext, SearchOption.AllDirectories).Length;
                FileInfoText.Text = fileCount > 0
                    ? $"Folder — {fileCount} {App.Product.SourceFormatLabel} file{(fileCount == 1 ? "" : "s")} found"
                    : $"Folder — will scan for {App.Product.SourceFormatLabel} files by content";
            }
            catch
            {
                FileInfoText.Text = "Folder";
            }
        }
        else
        {
            // Multiple items
            int fileCount = _inputPaths.Count(p => File.Exists(p));
            int dirCount = _inputPaths.Count(p => Directory.Exists(p));
            FileNameText.Text = $"{_inputPaths.Count} items selected";
            var parts = new List<string>();
            if (fileCount > 0) parts.Add($"{fileCount} file{(fileCount == 1 ? "" : "s")}");
            if (dirCount > 0) parts.Add($"{dirCount} folder{(dirCount == 1 ? "" : "s")}");
            // Only existing files add to the size; when there are folders alone, no size part
            // appears.
            long totalSize = _inputPaths.Where(File.Exists).Sum(p => new FileInfo(p).Length);
            if (totalSize > 0) parts.Add(FormatSize(totalSize));
            FileInfoText.Text = string.Join(" · ", parts);
        }
    }

    private void InitializeOutputDir()
    {
        // Order of preference: the saved folder if it still exists, then the current _outputDir if
        // it exists, then the first input itself if it is a folder, otherwise its parent.
        var lastDir = Settings.Default.LastQuickOutputDir;
        if (!string.IsNullOrEmpty(lastDir) && Directory.Exists(lastDir))
        {
            _outputDir = lastDir;
            _outputDirChosen = true;
        }
        else if (_outputDir == null || !Directory.Exists(_outputDir))
        {
            // Default to source folder
            _outputDir = Directory.Exists(_inputPaths[0]) ? _inputPaths[0]
                       : Path.GetDirectoryName(_inputPaths[0]) ?? _inputPaths[0];
        }
        OutputDirText.Text = _outputDir;
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        // The browser opens at the current output folder. A pick is saved to Settings at once,
        // without waiting for a conversion.
        var folderBrowser = new FolderBrowserWindow(_outputDir) { Owner = this };
        folderBrowser.ConfigureForOutputFolder();
        if (folderBrowser.ShowDialog() == true && !string.IsNullOrEmpty(folderBrowser.SelectedPath))
        {
            _outputDir = folderBrowser.SelectedPath;
            _outputDirChosen = true;
            OutputDirText.Text = _outputDir;
            Settings.Default.LastQuickOutputDir = _outputDir;
            Settings.Default.Save();
        }
    }

    private void LoadSavedFormats()
    {
        var saved = Settings.Default.LastOutputFormats;
        // With nothing saved, the checkbox defaults from the window markup stay as they are.
        if (string.IsNullOrEmpty(saved)) return;
        // Every box is cleared before the saved names are applied, so suppression keeps
        // Format_Changed from re-checking the last box during that clearing.
        _suppressFormatCheck = true;
        FormatXlsx.IsChecked = false;
        FormatPdf.IsChecked = false;
        FormatHtml.IsChecked = false;
        FormatMarkdown.IsChecked = false;
        FormatCsv.IsChecked = false;
        FormatXls.IsChecked = false;
        foreach (var fmt in saved.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Names come from OutputFormat.ToString() as saved by Convert_Click and are matched in
            // lower case; unknown names are ignored.
            switch (fmt.ToLower())
            {
                case "xlsx": FormatXlsx.IsChecked = true; break;
                case "pdf": FormatPdf.IsChecked = true; break;
                case "html": FormatHtml.IsChecked = true; break;
                case "markdown": FormatMarkdown.IsChecked = true; break;
                case "csv": FormatCsv.IsChecked = true; break;
                case "xls": FormatXls.IsChecked = true; break;
            }
        }
        _suppressFormatCheck = false;
        // If no saved name matched, Xlsx is checked; this runs after suppression is lifted.
        if (GetSelectedFormats().Count == 0)
            FormatXlsx.IsChecked = true;
    }

    /// <summary>
    /// The list order sets both the order of conversion passes and the order of names in the
    /// completion text. The null-conditional checks let this run while some checkbox fields are
    /// still unassigned.
    /// </summary>
    private List<OutputFormat> GetSelectedFormats()
    {
        var formats = new List<OutputFormat>();
        if (FormatXlsx?.IsChecked == true) formats.Add(OutputFormat.Xlsx);
        if (FormatPdf?.IsChecked == true) formats.Add(OutputFormat.Pdf);
        if (FormatHtml?.IsChecked == true) formats.Add(OutputFormat.Html);
        if (FormatMarkdown?.IsChecked == true) formats.Add(OutputFormat.Markdown);
        if (FormatCsv?.IsChecked == true) formats.Add(OutputFormat.Csv);
        if (FormatXls?.IsChecked == true) formats.Add(OutputFormat.Xls);
        return formats;
    }

    private void Format_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressFormatCheck) return;
        // Unchecking the last checked format puts the tick straight back. The flag stops that
        // re-check from running this rule again.
        if (sender is ToggleButton tb && tb.IsChecked == false && GetSelectedFormats().Count == 0)
        {
            _suppressFormatCheck = true;
            tb.IsChecked = true;
            _suppressFormatCheck = false;
        }
    }

    /// <summary>
    /// An async void event handler that runs every step on the UI thread between awaits.
    /// </summary>
    private async void Convert_Click(object sender, RoutedEventArgs e)
    {
        var formats = GetSelectedFormats();
        if (formats.Count == 0) return;

        var formatNames = formats.Select(f => f.ToString()).ToList();
        // Choices are saved before the licence check, so they persist even when the run is
        // refused. The output folder is saved only when the user chose it, not the source default.
        Settings.Default.LastOutputFormats = string.Join(",", formatNames);
        if (_outputDirChosen && !string.IsNullOrEmpty(_outputDir))
            Settings.Default.LastQuickOutputDir = _outputDir;
        Settings.Default.Save();

        // Check license/trial
        var status = App.LicenseManager.GetStatus();
        if (status.State == LicenseState.TrialExpired)
        {
            StyledMessageBox.Show("Trial expired. Please purchase a license.", "Trial Expired",
                MessageBoxButton.OK, MessageBoxImage.Warning, this);
            return;
        }

        // Show progress
        ProgressPanel.Visibility = Visibility.Visible;
        ProgressText.Text = "Initializing...";
        ConvertButton.IsEnabled = false;
        CancelButton.Visibility = Visibility.Visible;

        // When initialisation fails, the progress UI is restored so the user can retry.
        if (!await _conversionService.InitializeAsync())
        {
            ProgressPanel.Visibility = Visibility.Collapsed;
            ConvertButton.IsEnabled = true;
            CancelButton.Visibility = Visibility.Collapsed;
            StyledMessageBox.Show("LibreOffice not found.", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error, this);
            return;
        }

        ProgressText.Text = "Scanning files...";
        var scanner = new DirectoryScanner(App.Product);
        var files = new List<WpdFileInfo>();
        // The root starts as the parent of the first input, and becomes that input itself when it
        // is a directory that scans successfully, matching the default output folder.
        var rootPath = Path.GetDirectoryName(_inputPaths[0]) ?? _inputPaths[0];

        foreach (var inputPath in _inputPaths)
        {
            if (Directory.Exists(inputPath))
            {
                // Only the files the scanner reports as selected under the scanned root are added.
                var scanResult = await scanner.ScanAsync(inputPath, true, null, CancellationToken.None, true);
                if (scanResult.Success && scanResult.RootFolder != null)
                {
                    files.AddRange(scanner.GetSelectedFiles(scanResult.RootFolder));
                    if (inputPath == _inputPaths[0]) rootPath = inputPath;
                }
            }
            else if (File.Exists(inputPath))
            {
                var fi = new FileInfo(inputPath);
                // Directly dropped files are added without scanning. Their relative path is just
                // the file name, so mirrored output puts them at the top of the output folder.
                files.Add(new WpdFileInfo
                {
                    FileName = fi.Name, FullPath = fi.FullName, RelativePath = fi.Name,
                    Directory = fi.DirectoryName ?? "", FileSize = fi.Length, IsSelected = true
                });
            }
        }

        if (files.Count == 0)
        {
            // ShowError hides the progress UI and re-enables Convert.
            ShowError("No " + App.Product.SourceFormatLabel + " files found.");
            return;
        }

        // Example: 30 files with 10 trial conversions left means only the first 10 files are
        // converted, in every selected format.
        if (status.State == LicenseState.Trial && files.Count > status.TrialFilesRemaining)
            files = files.Take(status.TrialFilesRemaining).ToList();

        _cts = new CancellationTokenSource();
        var stopwatch = Stopwatch.StartNew();
        // Progress counts file-format pairs; for example, 4 files and 3 formats give 12 steps.
        int totalSteps = files.Count * formats.Count;
        var aggregated = new ConversionResult();

        ProgressText.Text = $"Converting {files.Count} file{(files.Count == 1 ? "" : "s")} to {formats.Count} format{(formats.Count == 1 ? "" : "s")}...";
        try
        {
            for (int fi = 0; fi < formats.Count; fi++)
            {
                var format = formats[fi];
                // Example with 4 files and 12 steps: on the second pass (fi = 1), 2 completed
                // files report 4 + 2 = 6 of 12, which is 50%.
                int passOffset = fi * files.Count;
                // The Progress object is created on the UI thread, so its callback can set
                // controls directly.
                var fileProgress = new Progress<ParallelConversionProgress>(p =>
                {
                    int completed = passOffset + p.CompletedCount;
                    int pct = totalSteps > 0 ? (int)(completed * 100.0 / totalSteps) : 0;
                    ConvertProgress.Value = pct;
                    ProgressText.Text = $"Converting... {completed}/{totalSteps} ({pct}%)";
                });
                string userSelectedDir = _outputDir ?? rootPath;
                // If the chosen folder is the root, outputs go beside the sources (InPlaceAlongside, no
                // directory). Otherwise they are mirrored into _outputDir, with the structure kept
                // relative to rootPath.
                bool outSame = string.Equals(Path.GetFullPath(userSelectedDir), Path.GetFullPath(rootPath), StringComparison.OrdinalIgnoreCase);
                // Output goes beside the sources (InPlaceAlongside, no directory) when the chosen
                // folder equals the root, compared case-insensitively on full paths. Otherwise it
                // is mirrored into _outputDir relative to rootPath.
                var modeForPass = outSame ? OutputMode.InPlaceAlongside : OutputMode.MirrorStructure;
                var dirForPass = outSame ? null : _outputDir;
                var result = await _conversionService.ConvertParallelAsync(
                    files, format, modeForPass, dirForPass, rootPath,
                    preserveStructure: true,
                    conflictResolution: ConflictResolution.Overwrite,
                    progress: fileProgress,
                    cancellationToken: _cts.Token);

                // Results from every pass are merged, so the totals count file-format pairs rather
                // than files.
                foreach (var sf in result.SuccessfulFiles) aggregated.SuccessfulFiles.Add(sf);
                foreach (var ff in result.FailedFiles) aggregated.FailedFiles.Add(ff);
                foreach (var sk in result.SkippedFiles) aggregated.SkippedFiles.Add(sk);

                // Only the first pass's successes are charged to the trial, so one file converted
                // into three formats uses one conversion.
                if (fi == 0 && status.State == LicenseState.Trial && result.SuccessCount > 0)
                    App.LicenseManager.RecordConversions(result.SuccessCount);
            }
        }
        catch (OperationCanceledException)
        {
            // After a cancel, results from finished passes are dropped, no history is written, and
            // trial usage already recorded stays.
            ShowError("Conversion cancelled.");
            return;
        }

        stopwatch.Stop();
        // This refreshes the trial count after RecordConversions.
        UpdateLicenseStatus();

        // Save to history
        var logSnapshot = ConversionHistory.SnapshotLogFile(
            ConversionService.GetLogFilePath(App.Product), App.Product);
        var session = new ConversionSession
        {
            Date = DateTime.Now, Formats = formatNames,
            TotalFiles = aggregated.TotalCount, SuccessCount = aggregated.SuccessCount,
            FailedCount = aggregated.FailureCount, SkippedCount = aggregated.SkippedCount,
            ElapsedSeconds = stopwatch.Elapsed.TotalSeconds,
            TotalInputBytes = aggregated.TotalInputSize, TotalOutputBytes = aggregated.TotalOutputSize,
            LogFilePath = logSnapshot
        };
        // The save task is not awaited, so the completion UI appears without waiting for it to
        // finish.
        ConversionHistory.SaveSessionAsync(session, App.Product);

        // Show completion
        ConvertProgress.Value = 100;
        ProgressPanel.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Collapsed;
        // After a run the Convert button is hidden, leaving only Open Folder and Close.
        ConvertButton.Visibility = Visibility.Collapsed;

        CompletionPanel.Visibility = Visibility.Visible;
        OpenFolderButton.Visibility = Visibility.Visible;
        CloseButton.Visibility = Visibility.Visible;

        // Skipped files do not count as failures, so a run with skips only still reports success.
        if (aggregated.FailureCount == 0)
        {
            CompletionText.Text = "Conversion complete!";
            CompletionText.Foreground = (Brush)FindResource("SuccessBrush");
        }
        else
        {
            CompletionText.Text = "Conversion finished with errors";
            CompletionText.Foreground = (Brush)FindResource("WarningBrush");
        }

        string formatsDisplay = string.Join(", ", formatNames.Select(f => f.ToUpper()));
        // Example: "9 converted · 1 failed · XLSX, PDF · 3.4s".
        CompletionDetails.Text = $"{aggregated.SuccessCount} converted · {aggregated.FailureCount} failed · {formatsDisplay} · {stopwatch.Elapsed.TotalSeconds:F1}s";
    }

    /// <summary>
    /// Restores the pre-run controls so Convert can be pressed again; the progress bar value is
    /// left as it was.
    /// </summary>
    private void ShowError(string message)
    {
        ProgressPanel.Visibility = Visibility.Collapsed;
        ConvertButton.IsEnabled = true;
        CancelButton.Visibility = Visibility.Collapsed;
        StyledMessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error, this);
    }

    /// <summary>
    /// Signals the current run's token; before any run _cts is null and nothing happens.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_outputDir) && Directory.Exists(_outputDir))
        {
            // Shell execute opens the folder in the system file browser; nothing happens if the
            // folder no longer exists.
            Process.Start(new ProcessStartInfo
            {
                FileName = _outputDir,
                UseShellExecute = true
            });
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private static string FormatSize(long bytes)
    {
        // Uses binary thresholds with one decimal place: 1,572,864 bytes gives "1.5 MB", and 1,023
        // gives "1023 B".
        if (bytes >= 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes} B";
    }
}
