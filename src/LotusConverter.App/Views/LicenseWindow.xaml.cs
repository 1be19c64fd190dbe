/*
 * Shows a WPF dialog that takes a license key, keeps it displayed as a prefix followed by
 * dash-separated groups of four, and activates it through App.LicenseManager. Keystrokes are
 * filtered in PreviewKeyDown, and pastes are cleaned and spliced in at the caret in OnPaste. Both
 * routes change the text and so reach TextChanged, which rebuilds the dashed form and restores the
 * caret by counting non-dash characters. The _isFormatting flag keeps TextChanged from reacting to
 * its own writes. After a successful activation a timer delays closing, and OnClosed stops that
 * timer if the window closes first.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpdConverter.Core.Licensing;

namespace LotusConverter.App.Views;

public partial class LicenseWindow : Window
{
    /// <summary>
    /// Set while TextChanged writes LicenseKeyTextBox.Text, so the nested TextChanged event that
    /// the write raises returns at once instead of formatting again.
    /// </summary>
    private bool _isFormatting = false;
    private const double SuccessMessageDelaySeconds = 1.5;
    /// <summary>
    /// Non-null only between a successful activation and the tick that closes the window.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _successTimer;

    public LicenseWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);

        LicenseKeyTextBox.TextChanged += LicenseKeyTextBox_TextChanged;
        LicenseKeyTextBox.PreviewKeyDown += LicenseKeyTextBox_PreviewKeyDown;
        DataObject.AddPastingHandler(LicenseKeyTextBox, OnPaste);

        // If trial has expired, hide the continue button
        var status = App.LicenseManager.GetStatus();
        if (status.State == LicenseState.TrialExpired)
        {
            ContinueTrial.Visibility = Visibility.Collapsed;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopping the timer here keeps its Tick from setting DialogResult and calling Close after
        // the window is already closed.
        if (_successTimer != null)
        {
            _successTimer.Stop();
            _successTimer = null;
        }
        base.OnClosed(e);
    }

    private void LicenseKeyTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isFormatting) return;

        ErrorText.Visibility = Visibility.Collapsed;
        SuccessText.Visibility = Visibility.Collapsed;

        // Dashes are stripped so that lengths and positions count only key characters.
        string input = LicenseKeyTextBox.Text.Replace("-", "").ToUpperInvariant();
        
        // Enforce maximum length (prefix(4) + 12)
        if (input.Length > 4 + 12)
        {
            // For example, 20 raw characters are cut to 16, which is four prefix characters plus
            // three groups of four.
            input = input.Substring(0, 4 + 12);
        }

        // Format as Prefix-XXXX-XXXX-XXXX
        if (input.Length > 4)
        {
            // The first four raw characters are dropped and App.Product.LicensePrefix is written
            // in their place. For example, raw "ABCD1234567" becomes the prefix followed by
            // "-1234-567".
            string newText = App.Product.LicensePrefix + "-";
            string payload = input.Substring(4);
            for (int i = 0; i < payload.Length && i < 12; i++)
            {
                // Inserts a dash before payload characters 4 and 8, splitting the payload into
                // groups of four.
                if (i > 0 && i % 4 == 0) newText += "-";
                newText += payload[i];
            }

            if (newText != LicenseKeyTextBox.Text)
            {
                _isFormatting = true;
                
                // Calculate new caret index
                string oldText = LicenseKeyTextBox.Text;
                int oldCaret = LicenseKeyTextBox.CaretIndex;
                // Counts the non-dash characters left of the caret, because dashes move during
                // reformatting but this count does not.
                int charsBeforeCaret = 0;
                for (int i = 0; i < oldCaret && i < oldText.Length; i++)
                {
                    if (oldText[i] != '-') charsBeforeCaret++;
                }

                LicenseKeyTextBox.Text = newText;

                // Find new caret index
                int newCaret = 0;
                int seenChars = 0;
                // Walks the new text until the same number of non-dash characters has been passed,
                // so the caret stays after the character it followed. If the count is 0, the loop
                // does not run and the caret goes to 0.
                for (int i = 0; i < newText.Length && seenChars < charsBeforeCaret; i++)
                {
                    if (newText[i] != '-') seenChars++;
                    newCaret = i + 1;
                }
                LicenseKeyTextBox.CaretIndex = Math.Min(newText.Length, newCaret);
                
                _isFormatting = false;
            }
        }
        else if (input.Length > 0 && !input.StartsWith(App.Product.LicensePrefix, StringComparison.OrdinalIgnoreCase) && input.Length <= 4)
        {
            // One to four raw characters that do not start with the prefix get the prefix and a
            // dash put in front. The caret moves to the end so typing continues after them.
            _isFormatting = true;
            LicenseKeyTextBox.Text = App.Product.LicensePrefix + "-" + input;
            LicenseKeyTextBox.CaretIndex = LicenseKeyTextBox.Text.Length;
            _isFormatting = false;
        }
    }

    /// <summary>
    /// Runs before the character reaches the box, so setting Handled drops the keystroke. Pasted
    /// text does not pass through here and is handled by OnPaste.
    /// </summary>
    private void LicenseKeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Allow navigation, backspace, etc
        if (e.Key == Key.Back || e.Key == Key.Delete || e.Key == Key.Left || e.Key == Key.Right || 
            e.Key == Key.Home || e.Key == Key.End || e.Key == Key.Tab ||
            (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) ||
            (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) ||
            (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) ||
            (e.Key == Key.X && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
        {
            // The Ctrl shortcuts pass through. Ctrl+V then goes through the OnPaste handler.
            return;
        }

        // Allow A-Z, 0-9, and all numpad equivalents
        if ((e.Key >= Key.A && e.Key <= Key.Z) || 
            (e.Key >= Key.D0 && e.Key <= Key.D9) ||
            (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9))
        {
            // Letters pass whether or not Shift is held, because TextChanged uppercases
            // everything.
            return;
        }

        // Any other key, such as space or punctuation, is swallowed.
        e.Handled = true;
    }

    private void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetDataPresent(DataFormats.Text))
        {
            string? clipboardText = e.DataObject.GetData(DataFormats.Text) as string;
            if (!string.IsNullOrEmpty(clipboardText))
            {
                var sb = new System.Text.StringBuilder();
                foreach (char c in clipboardText)
                {
                    if (char.IsLetterOrDigit(c) || c == '-') sb.Append(c);
                }
                
                string cleanPaste = sb.ToString().Replace("-", "").ToUpperInvariant();
                if (cleanPaste.Length > 16)
                {
                    // Uses the same 16-character raw cap as TextChanged.
                    cleanPaste = cleanPaste.Substring(0, 16);
                }

                if (sender is TextBox tb)
                {
                    // Insert paste into current text at caret; formatting is handled in TextChanged
                    string oldText = tb.Text.Replace("-", "").ToUpperInvariant();
                    int caret = tb.CaretIndex;
                    int charsBeforeCaret = 0;
                    for (int i = 0; i < caret && i < tb.Text.Length; i++)
                    {
                        if (tb.Text[i] != '-') charsBeforeCaret++;
                    }

                    // Splices the pasted text in at the caret's raw offset. For example, raw
                    // "ABCD12" with two characters before the caret and a paste of "XY" gives
                    // "ABXYCD12".
                    string newRawText = oldText.Substring(0, Math.Min(charsBeforeCaret, oldText.Length)) + 
                                        cleanPaste + 
                                        oldText.Substring(Math.Min(charsBeforeCaret, oldText.Length));
                    
                    if (newRawText.Length > 16)
                    {
                        newRawText = newRawText.Substring(0, 16);
                    }
                    
                    // Cancels the built-in paste so that only the spliced text is written.
                    // Assigning Text then runs TextChanged, which puts the dashes back.
                    e.CancelCommand();
                    tb.Text = newRawText;
                    // This runs after TextChanged has reformatted the text and overrides its
                    // caret, using the pre-paste index plus the pasted length.
                    tb.CaretIndex = Math.Min(tb.Text.Length, caret + cleanPaste.Length);
                }
            }
        }
        else
        {
            // Clipboard data with no text format is refused.
            e.CancelCommand();
        }
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        // The key is passed in its displayed form, prefix and dashes included.
        string key = LicenseKeyTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(key))
        {
            ShowError("Please enter a license key.");
            return;
        }

        var result = App.LicenseManager.Activate(key);

        if (result.Success)
        {
            SuccessText.Text = "✓ License activated successfully!";
            SuccessText.Visibility = Visibility.Visible;
            ErrorText.Visibility = Visibility.Collapsed;
            
            // Clean up any existing timer
            if (_successTimer != null)
            {
                _successTimer.Stop();
                _successTimer = null;
            }
            
            // Leaves the success message on screen for 1.5 seconds before the window closes.
            _successTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(SuccessMessageDelaySeconds) };
            _successTimer.Tick += (s, args) =>
            {
                if (_successTimer != null)
                {
                    _successTimer.Stop();
                    _successTimer = null;
                }
                DialogResult = true;
                Close();
            };
            _successTimer.Start();
        }
        else
        {
            // Falls back to a generic message when the manager gives no reason.
            ShowError(result.ErrorMessage ?? "Invalid license key.");
        }
    }

    /// <summary>
    /// Keeps the error and success messages mutually exclusive.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
        SuccessText.Visibility = Visibility.Collapsed;
    }

    private void ContinueTrial_Click(object sender, RoutedEventArgs e)
    {
        var status = App.LicenseManager.GetStatus();
        // The status is read again at click time, and only the Trial state closes the window with
        // a true result. Any other state shows the error.
        if (status.State == LicenseState.Trial)
        {
            DialogResult = true;
            Close();
        }
        else
        {
            ShowError("Trial period has expired. Please enter a license key.");
        }
    }
}
