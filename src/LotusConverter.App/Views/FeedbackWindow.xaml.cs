/*
 * Collects a feedback type, a required description and an optional email, adds the app version,
 * and posts them as one JSON object, first to a primary endpoint and then to a fallback.
 * Submit_Click validates the input, builds the payload and awaits PostFeedbackAsync. On success it
 * shows a thank-you and starts a 1.5 second timer that closes the window with DialogResult true.
 * OnClosed and Submit_Click share _closed and _successTimer, so neither a request that finishes
 * late nor a pending tick acts on a window that is already closed.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace LotusConverter.App.Views;

public partial class FeedbackWindow : Window
{
    /// <summary>
    /// Static, so every feedback window reuses this one client instead of creating its own for each
    /// send.
    /// </summary>
    private static readonly HttpClient _httpClient = new();
    private const string FeedbackApiUrl = "https://feedback-primary.example/api/feedback";
    private const string FeedbackFallbackApiUrl = "https://feedback-backup.example/api/feedback";

    /// <summary>
    /// Held so a pending auto-close can be stopped when the window closes.
    /// </summary>
    private DispatcherTimer? _successTimer;
    /// <summary>
    /// Set in OnClosed and read by Submit_Click after its await, because the user can close the
    /// window while the post is still running.
    /// </summary>
    private bool _closed;

    public FeedbackWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopping the timer here keeps its Tick from setting DialogResult and calling Close on a
        // window that has already closed.
        _closed = true;
        if (_successTimer != null)
        {
            _successTimer.Stop();
            _successTimer = null;
        }
        base.OnClosed(e);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Empty or whitespace-only descriptions are rejected before any request is made. The button is
    /// disabled while sending and after a success, so a second click cannot post again.
    /// </summary>
    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        // Trimming turns a description of only spaces into an empty string, so it is rejected the
        // same way as null or empty text.
        var description = DescriptionTextBox.Text?.Trim();
        if (string.IsNullOrEmpty(description))
        {
            ErrorText.Text = "Please enter a description.";
            ErrorText.Visibility = Visibility.Visible;
            SuccessText.Visibility = Visibility.Collapsed;
            return;
        }

        SubmitButton.IsEnabled = false;
        SubmitButton.Content = "Sending...";
        ErrorText.Visibility = Visibility.Collapsed;
        SuccessText.Visibility = Visibility.Collapsed;

        try
        {
            // The type is picked in order: bug_report when TypeBug is checked, general when
            // TypeGeneral is checked, and feature_request when neither is.
            var type = TypeBug.IsChecked == true ? "bug_report" : TypeGeneral.IsChecked == true ? "general" : "feature_request";
            // Prefers the informational version string, then the numeric assembly version, and
            // sends "unknown" when there is no entry assembly or neither version is found.
            var version = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";

            var payload = new Dictionary<string, string>
            {
                ["type"] = type,
                ["description"] = description,
                ["appVersion"] = version,
            };

            // The email key is added only for a non-blank address, so otherwise the JSON has no
            // email field at all.
            var email = EmailTextBox.Text?.Trim();
            if (!string.IsNullOrEmpty(email))
                payload["email"] = email;

            var json = JsonSerializer.Serialize(payload);
            await PostFeedbackAsync(json);
            // A window closed while the request ran has nothing left to show or close.
            if (_closed) return;

            SuccessText.Text = "Thank you for your feedback!";
            SuccessText.Visibility = Visibility.Visible;
            ErrorText.Visibility = Visibility.Collapsed;

            // Close after a short delay
            if (_successTimer != null)
            {
                _successTimer.Stop();
                _successTimer = null;
            }

            _successTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            // Clearing the field before Close means OnClosed, which Close triggers, finds no timer
            // left to stop.
            _successTimer.Tick += (s, args) =>
            {
                _successTimer?.Stop();
                _successTimer = null;
                DialogResult = true;
                Close();
            };
            _successTimer.Start();
        }
        catch (HttpRequestException)
        {
            ErrorText.Text = "Unable to reach the feedback server. Please check your internet connection and try again.";
            ErrorText.Visibility = Visibility.Visible;
            SuccessText.Visibility = Visibility.Collapsed;
        }
        catch (TaskCanceledException)
        {
            // PostFeedbackAsync catches only HttpRequestException, so a timeout on the first
            // endpoint ends the send here without trying the fallback.
            ErrorText.Text = "Request timed out. Please try again.";
            ErrorText.Visibility = Visibility.Visible;
            SuccessText.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            ErrorText.Text = $"Failed to send feedback: {ex.Message}";
            ErrorText.Visibility = Visibility.Visible;
            SuccessText.Visibility = Visibility.Collapsed;
        }
        finally
        {
            // After a success the button stays disabled during the 1.5 second delay before closing.
            SubmitButton.IsEnabled = _successTimer == null;
            SubmitButton.Content = "Submit";
        }
    }

    /// <summary>
    /// Posts the same JSON to each endpoint in turn and returns on the first success status.
    /// EnsureSuccessStatusCode turns an error status into an HttpRequestException, so both an
    /// unreachable server and an error reply move on to the fallback. When both endpoints fail, the
    /// fallback's error is rethrown.
    /// </summary>
    private static async Task PostFeedbackAsync(string json)
    {
        HttpRequestException? lastError = null;
        foreach (var url in new[] { FeedbackApiUrl, FeedbackFallbackApiUrl })
        {
            // A new content object is built for each attempt and disposed when that iteration
            // ends.
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            try
            {
                var response = await _httpClient.PostAsync(url, content);
                response.EnsureSuccessStatusCode();
                return;
            }
            catch (HttpRequestException ex)
            {
                lastError = ex;
            }
        }

        throw lastError ?? new HttpRequestException("Unable to reach the feedback server.");
    }
}
