/*
 * Shows the conversion session history loaded from ConversionHistory for App.Product as a summary,
 * per-format cards and a newest-first session list. Each entry point reloads sessions from the
 * store: the window on Loaded, and both CSV exports. The session-summary export is built straight
 * from session fields. The file-details export instead re-reads each session's log file and parses
 * it with ParseLogEntries. Double-clicking a row opens that session's log file, and clearing wipes
 * the store and resets every panel without a reload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WpdConverter.Core.Services;

namespace LotusConverter.App.Views;

public partial class HistoryWindow : Window
{
    public HistoryWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        // Loading is deferred to Loaded so the controls exist when the async load writes to them;
        // the handler is an async lambda, so the constructor returns before history arrives.
        Loaded += async (_, _) => await LoadHistory();
    }

    private async Task LoadHistory()
    {
        var sessions = await ConversionHistory.LoadSessionsAsync(App.Product);

        // With no sessions only EmptyText is made visible; the summary, breakdown and list are
        // never filled, so they keep whatever state the markup gives them.
        if (sessions.Count == 0)
        {
            EmptyText.Visibility = Visibility.Visible;
            return;
        }

        PopulateSummary(sessions);
        PopulateFormatBreakdown(sessions);

        // Most recent first
        var viewModels = sessions.OrderByDescending(s => s.Date).Select(s => new SessionViewModel
        {
            DateDisplay = s.Date.ToLocalTime().ToString("MMM d, yyyy  h:mm tt"),
            TimeDisplay = FormatTime(s.ElapsedSeconds),
            SuccessCount = s.SuccessCount,
            FailedCount = s.FailedCount,
            SkippedCount = s.SkippedCount,
            FormatsDisplay = s.Formats.Count > 0 ? string.Join(", ", s.Formats) : "—",
            SizeDisplay = FormatSize(s.TotalOutputBytes),
            LogFilePath = s.LogFilePath
        }).ToList();

        // Rows hold preformatted display strings, with dates converted to local time, plus the raw
        // LogFilePath that SessionList_DoubleClick uses.
        SessionList.ItemsSource = viewModels;
    }

    /// <summary>
    /// Totals are summed over all sessions; only successful files count toward the converted total,
    /// while size and time cover every session.
    /// </summary>
    private void PopulateSummary(List<ConversionSession> sessions)
    {
        var totalConverted = sessions.Sum(s => s.SuccessCount);
        var totalSize = sessions.Sum(s => s.TotalOutputBytes);
        var totalTime = sessions.Sum(s => s.ElapsedSeconds);

        TotalFilesText.Text = totalConverted.ToString("N0");
        TotalSessionsText.Text = sessions.Count.ToString("N0");
        TotalSizeText.Text = FormatSize(totalSize);
        TotalTimeText.Text = FormatTime(totalTime);

        SummaryPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Each session's SuccessCount is split evenly across its formats using integer division, so 7
    /// successes over 2 formats credits 3 files to each. Sessions with no formats add nothing.
    /// </summary>
    private void PopulateFormatBreakdown(List<ConversionSession> sessions)
    {
        // Case-insensitive keys plus ToUpperInvariant merge "pdf" and "PDF" into one "PDF" card.
        var formatFiles = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var formatSessions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var session in sessions)
        {
            var perFormat = session.Formats.Count > 0 ? session.SuccessCount / session.Formats.Count : 0;
            foreach (var fmt in session.Formats)
            {
                var key = fmt.ToUpperInvariant();
                formatFiles[key] = formatFiles.GetValueOrDefault(key) + perFormat;
                formatSessions[key] = formatSessions.GetValueOrDefault(key) + 1;
            }
        }

        // If no session listed a format, the method returns before touching the panel, so it stays
        // hidden.
        if (formatFiles.Count == 0) return;

        FormatBreakdownPanel.Children.Clear();
        // Cards are ordered by estimated file count, largest first. Children are cleared first so
        // a repeat call does not duplicate cards.
        foreach (var kvp in formatFiles.OrderByDescending(x => x.Value))
        {
            var fmt = kvp.Key;
            var fileCount = kvp.Value;
            // Both dictionaries are filled in the same loop, so every key in formatFiles is also
            // in formatSessions.
            var sessionCount = formatSessions[fmt];

            var card = new Border
            {
                Background = (Brush)FindResource("SurfaceBrush"),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 6, 6),
            };
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            stack.Children.Add(new TextBlock
            {
                Text = fmt,
                Foreground = (Brush)FindResource("AccentBrush"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            // Pluralises both counts, for example "  1 file  ·  3 sessions".
            stack.Children.Add(new TextBlock
            {
                Text = $"  {fileCount:N0} file{(fileCount == 1 ? "" : "s")}  ·  {sessionCount} session{(sessionCount == 1 ? "" : "s")}",
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            });
            card.Child = stack;
            FormatBreakdownPanel.Children.Add(card);
        }

        FormatBreakdownPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Opens the selected session's log through the shell's default handler. Any exception from
    /// launching it is swallowed, so nothing is shown on failure.
    /// </summary>
    private void SessionList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SessionList.SelectedItem is SessionViewModel vm)
        {
            if (!string.IsNullOrEmpty(vm.LogFilePath) && File.Exists(vm.LogFilePath))
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = vm.LogFilePath,
                        UseShellExecute = true
                    });
                }
                catch { }
            }
            else
            {
                StyledMessageBox.Show("No log file available for this session. Logs are saved for conversions run on v1.9.1+.",
                    "No Log", MessageBoxButton.OK, MessageBoxImage.Information, this);
            }
        }
    }

    /// <summary>
    /// Under a minute it shows one decimal ("42.3s"). 95 s gives "1:35", and 3725 s has TotalHours
    /// ≈ 1.03, giving "1:02:05". Hours are not capped at 24.
    /// </summary>
    private static string FormatTime(double seconds)
    {
        if (seconds < 60) return $"{seconds:F1}s";
        var ts = TimeSpan.FromSeconds(seconds);
        if (ts.TotalHours >= 1)
            return $"{(int)ts.TotalHours}:{ts.Minutes:D2}:{ts.Seconds:D2}";
        return $"{(int)ts.TotalMinutes}:{ts.Seconds:D2}";
    }

    /// <summary>
    /// Uses binary units with one decimal, for example 1,572,864 bytes → "1.5 MB". Zero or negative
    /// totals show a dash.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes <= 0) return "—";
        if (bytes >= 1_073_741_824L) return $"{bytes / 1_073_741_824.0:F1} GB";
        if (bytes >= 1_048_576L) return $"{bytes / 1_048_576.0:F1} MB";
        if (bytes >= 1024L) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes} B";
    }

    /// <summary>
    /// Asks for confirmation, then clears the stored history and hides the summary and breakdown
    /// directly instead of calling LoadHistory again.
    /// </summary>
    private async void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        var choice = StyledMessageBox.Show(
            "Are you sure you want to clear all conversion history?",
            "Clear History", MessageBoxButton.YesNo, MessageBoxImage.Warning, this);
        if (choice == MessageBoxResult.Yes)
        {
            await ConversionHistory.ClearAsync(App.Product);
            SessionList.ItemsSource = null;
            EmptyText.Visibility = Visibility.Visible;
            SummaryPanel.Visibility = Visibility.Collapsed;
            FormatBreakdownPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Reloads sessions from the store rather than reading the list on screen.
    /// </summary>
    private async void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        var sessions = await ConversionHistory.LoadSessionsAsync(App.Product);
        if (sessions.Count == 0)
        {
            StyledMessageBox.Show("No conversion history to export.", "Export",
                MessageBoxButton.OK, MessageBoxImage.Information, this);
            return;
        }

        var dialog = new SaveFileWindow(
            "Export Session History",
            "Save the session summary as a CSV file",
            $"LotusConverter_History_{DateTime.Now:yyyy-MM-dd}.csv",
            ".csv",
            "CSV Files (*.csv)|*.csv")
        { Owner = this };

        // Both a cancelled dialog and a confirmed dialog with no path end the export silently.
        if (dialog.ShowDialog() != true || dialog.SelectedFilePath == null)
            return;

        try
        {
            var sb = new StringBuilder();
            // The header's column order must match the interpolated row below.
            sb.AppendLine("Date,Formats,Total Files,Converted,Failed,Skipped,Duration (s),Input Size (bytes),Output Size (bytes),Log File");
            foreach (var s in sessions.OrderByDescending(x => x.Date))
            {
                var formats = string.Join("; ", s.Formats);
                // Commas in the log path become spaces. The formats are joined with "; " so the
                // quoted field holds one list.
                var logPath = s.LogFilePath?.Replace(",", " ") ?? "";
                sb.AppendLine($"{s.Date:yyyy-MM-dd HH:mm:ss},\"{formats}\",{s.TotalFiles},{s.SuccessCount},{s.FailedCount},{s.SkippedCount},{s.ElapsedSeconds:F1},{s.TotalInputBytes},{s.TotalOutputBytes},\"{logPath}\"");
            }
            await File.WriteAllTextAsync(dialog.SelectedFilePath, sb.ToString());
            // Opens the written CSV in the system's default application. An exception from the
            // write or the launch is reported by the catch below.
            Process.Start(new ProcessStartInfo
            {
                FileName = dialog.SelectedFilePath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            StyledMessageBox.Show($"Failed to export: {ex.Message}", "Export Error",
                MessageBoxButton.OK, MessageBoxImage.Error, this);
        }
    }

    /// <summary>
    /// Builds one CSV row per file entry found in each session's log, newest session first.
    /// </summary>
    private async void ExportFileDetails_Click(object sender, RoutedEventArgs e)
    {
        var sessions = await ConversionHistory.LoadSessionsAsync(App.Product);
        if (sessions.Count == 0)
        {
            StyledMessageBox.Show("No conversion history to export.", "Export",
                MessageBoxButton.OK, MessageBoxImage.Information, this);
            return;
        }

        var dialog = new SaveFileWindow(
            "Export File Conversion Details",
            "Save individual file conversion details as a CSV file",
            $"LotusConverter_FileDetails_{DateTime.Now:yyyy-MM-dd}.csv",
            ".csv",
            "CSV Files (*.csv)|*.csv")
        { Owner = this };

        if (dialog.ShowDialog() != true || dialog.SelectedFilePath == null)
            return;

        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("Session Date,Status,Format,Source Folder,Source File,Dest Folder,Dest File,Error");

            foreach (var session in sessions.OrderByDescending(x => x.Date))
            {
                // Sessions without an existing log file are skipped, so the result can hold only
                // the header row.
                if (string.IsNullOrEmpty(session.LogFilePath) || !File.Exists(session.LogFilePath))
                    continue;

                var logContent = await File.ReadAllTextAsync(session.LogFilePath);
                var sessionDate = session.Date.ToString("yyyy-MM-dd HH:mm:ss");
                var entries = ParseLogEntries(logContent);
                foreach (var entry in entries)
                {
                    // Text fields have their quotes doubled and are wrapped in quotes. Status and
                    // Format are written unquoted.
                    var error = CsvEscape(entry.Error ?? "");
                    sb.AppendLine($"{sessionDate},{entry.Status},{entry.Format},\"{CsvEscape(entry.SourceFolder)}\",\"{CsvEscape(entry.SourceFile)}\",\"{CsvEscape(entry.DestFolder)}\",\"{CsvEscape(entry.DestFile)}\",\"{error}\"");
                }
            }

            await File.WriteAllTextAsync(dialog.SelectedFilePath, sb.ToString());
            Process.Start(new ProcessStartInfo
            {
                FileName = dialog.SelectedFilePath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            StyledMessageBox.Show($"Failed to export: {ex.Message}", "Export Error",
                MessageBoxButton.OK, MessageBoxImage.Error, this);
        }
    }

    /// <summary>
    /// Doubles embedded quotes for use inside a quoted CSV field, for example a"b → a""b.
    /// </summary>
    private static string CsvEscape(string value) =>
        value.Replace("\"", "\"\"");

    /// <summary>
    /// One file result parsed from a log. Error is null when no "Error:" line follows the entry.
    /// </summary>
    private record LogEntry(string Status, string Format, string SourceFolder, string SourceFile, string DestFolder, string DestFile, string? Error);

    /// <summary>
    /// An entry starts at a trimmed line that begins with "[" and contains "[SUCCESS]" or
    /// "[FAILED]". Its detail fields are then read from the lines that follow.
    /// </summary>
    private static List<LogEntry> ParseLogEntries(string logContent)
    {
        var entries = new List<LogEntry>();
        // Splitting on '\n' and then trimming each line also strips a trailing '\r' from CRLF
        // logs.
        var lines = logContent.Split('\n');

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (!line.StartsWith("[")) continue;

            // "[SUCCESS]" is tested first, so a line containing both tags counts as SUCCESS.
            // Bracketed lines with neither tag are skipped.
            string? status = line.Contains("[SUCCESS]") ? "SUCCESS" :
                             line.Contains("[FAILED]") ? "FAILED" :
                             null;
            if (status == null) continue;

            var formatMatch = line.IndexOf("Format: ", StringComparison.Ordinal);
            // 8 is the length of "Format: ", so everything after it on the line becomes the
            // format. If the marker is missing, the format is empty.
            var format = formatMatch >= 0 ? line[(formatMatch + 8)..].Trim() : "";

            string sourceFolder = "", sourceFile = "", destFolder = "", destFile = "";
            string? error = null;

            // Parse subsequent lines until next blank/next entry
            for (int j = i + 1; j < lines.Length && j <= i + 6; j++)
            {
                // At most the six lines after the header are scanned. The scan stops at a blank
                // line or the next "[" line, and the slice offsets equal each prefix's length (14,
                // 12, 12, 10, 6).
                var detail = lines[j].Trim();
                if (detail.StartsWith("Source Folder:")) sourceFolder = detail[14..].Trim();
                else if (detail.StartsWith("Source File:")) sourceFile = detail[12..].Trim();
                else if (detail.StartsWith("Dest Folder:")) destFolder = detail[12..].Trim();
                else if (detail.StartsWith("Dest File:")) destFile = detail[10..].Trim();
                else if (detail.StartsWith("Error:")) error = detail[6..].Trim();
                else if (detail.StartsWith("[") || detail == "") break;
            }

            entries.Add(new LogEntry(status, format, sourceFolder, sourceFile, destFolder, destFile, error));
        }

        return entries;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
