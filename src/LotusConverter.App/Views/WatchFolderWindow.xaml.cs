/*
 * Watches a folder and converts the files it reports into every output format checked in this
 * window, logging progress to an on-screen log. The constructor routes the watch service's events
 * onto the UI thread and loads saved settings. On Loaded it starts the conversion engine and
 * resumes watching if it was on when settings were last saved. Each detection event goes through
 * ConvertDetectedFiles, which checks the license, converts each file once per format, charges
 * trial use and saves a history session. Path, format and watching state are saved on start, stop
 * and format changes once the engine is ready, and the watch service is disposed when the window
 * closes.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls.Primitives;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Licensing;
using WpdConverter.Core.Services;

namespace LotusConverter.App.Views;

/// <summary>Owns its own watch service and conversion lifecycle, independent of the main window.</summary>
public partial class WatchFolderWindow : Window
{
    private readonly WatchFolderService _watchService = new(App.Product);
    private readonly ConversionService _conversionService = new(App.Product);
    /// <summary>
    /// Set only by InitAsync from the engine's start-up result; while false, detected files are
    /// dropped and format changes are not saved.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// True only while WatchFormat_CheckChanged re-checks a box itself, so the event that this
    /// raises returns at once.
    /// </summary>
    private bool _suppressFormatCheck;

    public WatchFolderWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        Loaded += async (_, _) => await InitAsync();
        Closing += (_, _) => _watchService.Dispose();
        // Invoke runs the update on the UI thread, so the handler works on whichever thread raises
        // the event.
        _watchService.StatusChanged += (_, msg) =>
            Dispatcher.Invoke(() => StatusText.Text = msg);
        // InvokeAsync queues the conversion on the UI thread; because ConvertDetectedFiles is
        // async void, the await finishes when that method reaches its first await, not when the
        // conversion ends.
        _watchService.FilesDetected += async (_, files) =>
            await Dispatcher.InvokeAsync(() => ConvertDetectedFiles(files));
        // Runs before Loaded, so InitAsync reads the saved watch path from the box.
        LoadSettings();
    }

    private async Task InitAsync()
    {
        _isInitialized = await _conversionService.InitializeAsync();
        if (!_isInitialized) AppendLog("⚠ Conversion engine not found. Please reinstall.");
        else AppendLog("Ready.");

        // StartWatching still checks that the folder exists, so a saved path that has since been
        // removed shows the invalid-path warning.
        if (Settings.Default.WatchFolderEnabled && !string.IsNullOrEmpty(WatchPathBox.Text))
            StartWatching();
    }

    // --- Settings ---

    private void LoadSettings()
    {
        WatchPathBox.Text = Settings.Default.WatchFolderPath;
        OutputPathBox.Text = Settings.Default.WatchFolderOutputDir;

        // A null setting falls back to Xlsx; names are matched exactly against enum names after
        // trimming, so "Pdf, Csv" checks Pdf and Csv, and unknown names are ignored.
        var formats = (Settings.Default.LastOutputFormats ?? "Xlsx")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        WatchXlsx.IsChecked = formats.Contains("Xlsx");
        WatchPdf.IsChecked = formats.Contains("Pdf");
        WatchHtml.IsChecked = formats.Contains("Html");
        WatchMd.IsChecked = formats.Contains("Markdown");
        WatchCsv.IsChecked = formats.Contains("Csv");
        WatchXls.IsChecked = formats.Contains("Xls");
        // If no saved name matched, for example an empty string, Xlsx is checked.
        EnsureAtLeastOneFormatSelected();
        UpdateWatchFormatLabel();
    }

    private void SaveSettings()
    {
        Settings.Default.WatchFolderPath = WatchPathBox.Text;
        Settings.Default.WatchFolderOutputDir = OutputPathBox.Text;
        // Stores whether watching is active now, which InitAsync reads to resume on the next
        // launch.
        Settings.Default.WatchFolderEnabled = _watchService.IsWatching;
        // Written as comma-joined enum names, the same form LoadSettings parses.
        Settings.Default.LastOutputFormats = string.Join(",",
            GetSelectedFormats().Select(f => f.ToString()));
        Settings.Default.Save();
    }

    // --- Multi-format checkboxes ---

    /// <summary>Returns every checked format; the list is empty when none is checked.</summary>
    private List<OutputFormat> GetCheckedFormats()
    {
        var formats = new List<OutputFormat>();
        // The null checks let this run while some controls are not yet assigned; only the boxes
        // that exist and are checked are counted.
        if (WatchXlsx?.IsChecked == true) formats.Add(OutputFormat.Xlsx);
        if (WatchPdf?.IsChecked == true) formats.Add(OutputFormat.Pdf);
        if (WatchHtml?.IsChecked == true) formats.Add(OutputFormat.Html);
        if (WatchMd?.IsChecked == true) formats.Add(OutputFormat.Markdown);
        if (WatchCsv?.IsChecked == true) formats.Add(OutputFormat.Csv);
        if (WatchXls?.IsChecked == true) formats.Add(OutputFormat.Xls);
        return formats;
    }

    /// <summary>
    /// Adds Xlsx when nothing is checked, so saving and conversion never get an empty list.
    /// </summary>
    private List<OutputFormat> GetSelectedFormats()
    {
        var formats = GetCheckedFormats();
        if (formats.Count == 0) formats.Add(OutputFormat.Xlsx);
        return formats;
    }

    private void EnsureAtLeastOneFormatSelected()
    {
        // Defensive guard only: a watch run must always have at least one format to convert into.
        if (GetCheckedFormats().Count == 0)
            WatchXlsx.IsChecked = true;
    }

    private void UpdateWatchFormatLabel()
    {
        if (WatchFormatLabel == null) return;
        var count = GetCheckedFormats().Count;
        // Zero, or any count from 2 to 5, uses the general form, for example 3 gives "(3
        // selected)".
        WatchFormatLabel.Text = count switch
        {
            1 => "Output format(s) (1 selected)",
            6 => "Output format(s) (all 6 selected)",
            _ => $"Output format(s) ({count} selected)"
        };
    }

    /// <summary>Keeps at least one format checked: unchecking the last one is rejected,
    /// restoring it to checked.</summary>
    private void WatchFormat_CheckChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressFormatCheck) return;
        // Only an uncheck that would leave no box checked is reverted; any other change updates
        // the label and may save.
        if (sender is ToggleButton btn &&
            btn.IsChecked == false && GetCheckedFormats().Count == 0)
        {
            // The flag makes the Checked event raised by the next line return early; this handler
            // then returns too, since the selection ends up unchanged.
            _suppressFormatCheck = true;
            btn.IsChecked = true;
            _suppressFormatCheck = false;
            return;
        }
        UpdateWatchFormatLabel();
        // Only SaveSettings when settings themselves are up to date, not while InitializeComponent
        // runs its own initial state before _isInitialized is set.
        if (_isInitialized) SaveSettings();
    }

    // --- Watch control ---

    private void StartWatching()
    {
        var path = WatchPathBox.Text.Trim();
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
        {
            StyledMessageBox.Show("Please select a valid folder to watch.", "Invalid Path",
                MessageBoxButton.OK, MessageBoxImage.Warning, this);
            return;
        }

        // If Start throws, the error is logged and the button text and saved settings stay as they
        // were.
        try
        {
            _watchService.Start(path);
            StartStopButton.Content = "⏹  Stop Watching";
            AppendLog($"Started watching: {path}");
            SaveSettings();
        }
        catch (Exception ex)
        {
            AppendLog($"Error: {ex.Message}");
        }
    }

    private void StopWatching()
    {
        _watchService.Stop();
        StartStopButton.Content = "▶  Start Watching";
        AppendLog("Stopped watching.");
        SaveSettings();
    }

    // --- Conversion ---

    private async void ConvertDetectedFiles(List<string> filePaths)
    {
        // Files detected before the engine is ready are dropped without a log entry.
        if (!_isInitialized) return;

        // The status is read once per event, so every file in this event uses the same snapshot,
        // even after RecordConversions.
        var licenseStatus = App.LicenseManager.GetStatus();
        if (licenseStatus.State == LicenseState.TrialExpired)
        {
            AppendLog("⚠ Trial expired — skipping conversion.");
            UpdateOwnerTrialBanner();
            return;
        }

        var formats = GetSelectedFormats();
        // A blank or whitespace-only output box means the output goes beside the source
        // (InPlaceAlongside). Any other value mirrors the output into that folder.
        var outputDir = string.IsNullOrWhiteSpace(OutputPathBox.Text) ? null : OutputPathBox.Text.Trim();
        var mode = outputDir != null ? OutputMode.MirrorStructure : OutputMode.InPlaceAlongside;
        var sw = Stopwatch.StartNew();
        var aggregated = new ConversionResult();
        var completedFormats = new List<string>();

        // A detection event carries one or more WPD files; each file is
        // converted once per selected format.
        foreach (var filePath in filePaths)
        {
            // A file that is gone by now gets size 0; its conversion then fails and is logged.
            var fileInfo = new FileInfo(filePath);
            // RelativePath is just the file name and baseDir is the file's own folder, so the
            // structure passed to the service is only the file name.
            var wpdFile = new WpdFileInfo
            {
                FullPath = filePath,
                FileName = Path.GetFileName(filePath),
                RelativePath = Path.GetFileName(filePath),
                Directory = Path.GetDirectoryName(filePath) ?? "",
                FileSize = fileInfo.Exists ? fileInfo.Length : 0,
                IsSelected = true
            };

            // True only for the first format in the list, so trial use is counted once per file.
            bool isFirstFormat = true;
            foreach (var format in formats)
            {
                try
                {
                    AppendLog($"Converting: {wpdFile.FileName} → {format}");
                    // Each call converts a one-file array; AutoRename is passed as the conflict
                    // rule.
                    var result = await _conversionService.ConvertParallelAsync(
                        new[] { wpdFile },
                        format,
                        outputMode: mode,
                        customOutputDir: outputDir,
                        baseDir: wpdFile.Directory,
                        preserveStructure: true,
                        conflictResolution: ConflictResolution.AutoRename);

                    foreach (var success in result.SuccessfulFiles)
                        aggregated.SuccessfulFiles.Add(success);
                    foreach (var failure in result.FailedFiles)
                        aggregated.FailedFiles.Add(failure);

                    // A format is listed once it ran without an exception, even if that file
                    // failed in it.
                    if (!completedFormats.Contains(format.ToString()))
                        completedFormats.Add(format.ToString());

                    if (result.SuccessCount > 0)
                    {
                        AppendLog($"  ✓ {wpdFile.FileName} → {format}");

                        // Record conversion once per converted file, not once per
                        // detection event — and not once per format of the same file.
                        if (isFirstFormat && licenseStatus.State == LicenseState.Trial)
                        {
                            // Only under a Trial license; for example two files in three formats
                            // record two conversions, not six.
                            App.LicenseManager.RecordConversions(1);
                            UpdateOwnerTrialBanner();
                        }
                    }
                    else
                    {
                        // The error text falls back to "Unknown error" when the failure carries
                        // none.
                        var error = result.FailedFiles.FirstOrDefault().Error ?? "Unknown error";
                        AppendLog($"  ✗ {wpdFile.FileName}: {error}");
                    }
                }
                catch (Exception ex)
                {
                    AppendLog($"  ✗ Error: {ex.Message}");
                }

                // Cleared after an exception as well, so only the first format in the list can
                // record a conversion.
                isFirstFormat = false;
            }
        }

        sw.Stop();

        // Record a history session for this watch run.
        if (aggregated.SuccessCount > 0 || aggregated.FailureCount > 0)
        {
            try
            {
                // The returned value is stored as this session's log path.
                var sessionLog = ConversionHistory.SnapshotLogFile(
                    ConversionService.GetLogFilePath(App.Product), App.Product);
                // The returned task is discarded, so the window does not wait for the save; the
                // empty catch covers only exceptions thrown before the call returns.
                _ = ConversionHistory.SaveSessionAsync(new ConversionSession
                {
                    Date = DateTime.Now,
                    Formats = completedFormats,
                    TotalFiles = aggregated.TotalCount,
                    SuccessCount = aggregated.SuccessCount,
                    FailedCount = aggregated.FailureCount,
                    SkippedCount = aggregated.SkippedCount,
                    ElapsedSeconds = sw.Elapsed.TotalSeconds,
                    TotalInputBytes = aggregated.TotalInputSize,
                    TotalOutputBytes = aggregated.TotalOutputSize,
                    LogFilePath = sessionLog
                }, App.Product);
            }
            catch { }
        }
    }

    // --- Logging ---

    private void AppendLog(string message)
    {
        // Each entry is stamped with 24-hour local time.
        var time = DateTime.Now.ToString("HH:mm:ss");
        LogText.Text += $"[{time}] {message}\n";
        LogScrollViewer?.ScrollToEnd();
    }

    // --- Owner trial banner sync ---

    /// <summary>
    /// Refreshes the owner MainWindow's trial banner, if the owner is the main window.
    /// </summary>
    private void UpdateOwnerTrialBanner()
    {
        // Only an owner that is a MainWindow is refreshed, and any exception from the refresh is
        // discarded so conversion carries on.
        if (Owner is MainWindow main)
        {
            try { main.UpdateTrialBanner(); } catch { }
        }
    }

    // --- Button handlers ---

    private void StartStop_Click(object sender, RoutedEventArgs e)
    {
        // The service's own IsWatching flag decides which way the button toggles.
        if (_watchService.IsWatching)
            StopWatching();
        else
            StartWatching();
    }

    private void BrowseWatch_Click(object sender, RoutedEventArgs e)
    {
        // The dialog opens at the current path; the box changes only on OK with a non-empty
        // choice, and a running watch is not restarted, so a new path takes effect on the next
        // Start.
        var dialog = new FolderBrowserWindow(WatchPathBox.Text) { Owner = this };
        dialog.ConfigureForWatchFolder();
        if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedPath))
            WatchPathBox.Text = dialog.SelectedPath;
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        // The box changes only on OK with a non-empty choice; conversions read the box anew on
        // each event.
        var dialog = new FolderBrowserWindow(OutputPathBox.Text) { Owner = this };
        dialog.ConfigureForOutputFolder();
        if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedPath))
            OutputPathBox.Text = dialog.SelectedPath;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
