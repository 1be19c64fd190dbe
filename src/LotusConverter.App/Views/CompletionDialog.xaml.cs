using System.Diagnostics;
using System.Windows;
using WpdConverter.Core.Conversion;

namespace LotusConverter.App.Views;

/// <summary>
/// The outcome of a conversion run: counts and time, the failed files with their errors, and
/// the way to the outputs and the run's log.
/// </summary>
public partial class CompletionDialog : Window
{
    private readonly string? _outputFolder;
    private readonly string? _sessionLogPath;

    public CompletionDialog(ConversionResult result, TimeSpan elapsed, string? outputFolder, OutputFormat format,
        int trialSkippedCount, string? sessionLogPath)
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        // Without a chosen output folder the outputs lie beside their sources.
        _outputFolder = outputFolder ?? Path.GetDirectoryName(result.SuccessfulFiles.FirstOrDefault()?.OutputPath);
        _sessionLogPath = sessionLogPath;

        HeadingText.Text = result.FailureCount == 0 ? "Conversion complete" : "Conversion finished with errors";
        SummaryText.Text = $"{result.SuccessCount} converted · {result.FailureCount} failed · {result.SkippedCount} skipped · {elapsed.TotalSeconds:F1}s";

        if (trialSkippedCount > 0)
        {
            TrialText.Text = $"The trial limit left {trialSkippedCount} file{(trialSkippedCount == 1 ? "" : "s")} out. Purchase a license to convert them.";
            TrialText.Visibility = Visibility.Visible;
        }

        if (result.FailureCount > 0)
        {
            foreach (var (file, error) in result.FailedFiles)
                FailedList.Items.Add($"{file.FileName}: {error}");
            FailedPanel.Visibility = Visibility.Visible;
        }

        OpenFolderButton.IsEnabled = !string.IsNullOrEmpty(_outputFolder);
        if (!string.IsNullOrEmpty(sessionLogPath) && File.Exists(sessionLogPath))
            ViewLogButton.Visibility = Visibility.Visible;
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e) => OpenWithShell(_outputFolder);

    private void ViewLog_Click(object sender, RoutedEventArgs e) => OpenWithShell(_sessionLogPath);

    /// <summary>A failure to open through the shell is ignored, as in the history window.</summary>
    private static void OpenWithShell(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return;
        try
        {
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
