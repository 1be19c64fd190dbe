/*
 * Collects a 1–5 star rating with optional comments and email, and posts it as JSON feedback. Star
 * clicks set _rating and repaint the stars. Submit_Click checks the rating, builds the payload and
 * awaits PostFeedbackAsync, which tries a primary endpoint and then a fallback. On success a
 * one-shot timer closes the window with DialogResult true after a short delay. OnClosed sets
 * _closed and stops that timer, so a late reply or tick does nothing to a window that is already
 * gone.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace LotusConverter.App.Views;

public partial class ReviewWindow : Window
{
    /// <summary>
    /// One client is shared by every instance of the window, so each review reuses it instead of
    /// creating a client per request.
    /// </summary>
    private static readonly HttpClient _httpClient = new();
    private const string FeedbackApiUrl = "https://feedback.example/api/feedback";
    private const string FeedbackFallbackApiUrl = "https://feedback-backup.example/api/feedback";
    private int _rating;
    /// <summary>
    /// Holds the pending close after a successful send; when it is not null, the finally block in
    /// Submit_Click keeps the button disabled.
    /// </summary>
    private DispatcherTimer? _successTimer;
    /// <summary>
    /// Set by OnClosed so the continuation after the await in Submit_Click can tell the window has
    /// closed.
    /// </summary>
    private bool _closed;

    public ReviewWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
    }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        if (_successTimer != null)
        {
            _successTimer.Stop();
            _successTimer = null;
        }

        base.OnClosed(e);
    }

    private void Star_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the star's number; a Tag that isn't an integer leaves the rating
        // unchanged.
        if (sender is Button btn && int.TryParse(btn.Tag?.ToString(), out int rating))
        {
            _rating = rating;
            UpdateStarDisplay();
        }
    }

    private void UpdateStarDisplay()
    {
        var stars = new[] { Star1, Star2, Star3, Star4, Star5 };
        var gold = new SolidColorBrush(Color.FromRgb(0xFF, 0xCB, 0x05));
        var gray = (Brush)FindResource("TextSecondaryBrush");

        // Stars up to the rating are filled and gold, the rest hollow; with _rating 3, indexes 0–2
        // are filled and indexes 3–4 stay hollow in the secondary text brush.
        for (int i = 0; i < stars.Length; i++)
        {
            stars[i].Content = i < _rating ? "★" : "☆";
            stars[i].Foreground = i < _rating ? gold : gray;
        }
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// A rating of 0 means no star was clicked yet, so nothing is sent. The button stays disabled
    /// while the request runs and after it succeeds, which blocks double submission.
    /// </summary>
    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        if (_rating == 0)
        {
            ErrorText.Text = "Please select a star rating.";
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
            // Prefers the informational version, then the assembly version, and falls back to
            // "unknown" when neither can be read.
            var version = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
                ?? "unknown";
            var comments = CommentsTextBox.Text?.Trim();
            // Empty comments still send a readable description, for example "4/5 stars" for a
            // rating of 4.
            var description = string.IsNullOrEmpty(comments) ? $"{_rating}/5 stars" : comments;
            var payload = new Dictionary<string, object>
            {
                ["type"] = "review",
                ["description"] = description,
                ["rating"] = _rating,
                ["appVersion"] = version,
            };
            var email = EmailTextBox.Text?.Trim();
            // The email is added only when one is typed, so otherwise the payload has no "email"
            // key.
            if (!string.IsNullOrEmpty(email)) payload["email"] = email;

            var json = JsonSerializer.Serialize(payload);
            await PostFeedbackAsync(json);
            // A window closed while the request ran has nothing left to show or close.
            if (_closed) return;

            SuccessText.Text = "Thank you for your review!";
            SuccessText.Visibility = Visibility.Visible;

            // Any leftover timer is stopped first, so only one pending close can exist.
            if (_successTimer != null)
            {
                _successTimer.Stop();
                _successTimer = null;
            }

            // Leaves the thank-you text visible for 1.5 seconds, then closes with DialogResult
            // true.
            _successTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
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
            ErrorText.Text = "Unable to reach the server. Please check your internet connection.";
            ErrorText.Visibility = Visibility.Visible;
        }
        catch (TaskCanceledException)
        {
            ErrorText.Text = "Request timed out. Please try again.";
            ErrorText.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            ErrorText.Text = $"Failed to submit review: {ex.Message}";
            ErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            // After a failure no timer exists, so the button comes back for a retry; after a
            // success it stays disabled until the timer closes the window.
            SubmitButton.IsEnabled = _successTimer == null;
            SubmitButton.Content = "Submit Review";
        }
    }

    private static async Task PostFeedbackAsync(string json)
    {
        HttpRequestException? lastError = null;
        // The primary URL is tried first. Only an HttpRequestException moves on to the fallback,
        // and that includes non-success status codes through EnsureSuccessStatusCode. A timeout's
        // TaskCanceledException skips the fallback and reaches Submit_Click at once.
        foreach (var url in new[] { FeedbackApiUrl, FeedbackFallbackApiUrl })
        {
            // A new content object is made for each attempt, because each one is disposed when its
            // loop iteration ends.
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

        // When both endpoints fail, the fallback's error is rethrown for Submit_Click to show.
        throw lastError ?? new HttpRequestException("Unable to reach the feedback server.");
    }
}
