/*
 * Holds one conversion session's counts, log path and preformatted display strings. It turns the
 * failed and skipped counts and the log file's presence into Visibility values, so zero counts or
 * a missing log collapse their elements.
 */
using System.Windows;
using System.IO;

namespace LotusConverter.App.Views
{
    public class SessionViewModel
    {
        public int SuccessCount { get; set; }
        public int FailedCount { get; set; }
        public int SkippedCount { get; set; }
        public string LogFilePath { get; set; }

        public Visibility HasFailed => FailedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility HasSkipped => SkippedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Checks the disk on every read, so a log file deleted after the session reports
        /// Collapsed.
        /// </summary>
        public Visibility HasLog => string.IsNullOrEmpty(LogFilePath) || !File.Exists(LogFilePath) ? Visibility.Collapsed : Visibility.Visible;

        public string DateDisplay { get; set; } = "";
        public string TimeDisplay { get; set; } = "";
        public string FormatsDisplay { get; set; } = "";
        public string SizeDisplay { get; set; } = "";
    }
}
