/*
 * A modal prompt for one line of text. It starts with the default value selected, and the caller
 * reads InputText after ShowDialog returns.
 */
using System.Windows;

namespace LotusConverter.App.Views;

public partial class InputDialog : Window
{
    public string InputText => InputBox.Text;

    public InputDialog(string title, string prompt, string defaultValue = "")
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = defaultValue;
        Loaded += (_, _) => { InputBox.Focus(); InputBox.SelectAll(); };
    }

    /// <summary>
    /// Setting DialogResult closes the window and becomes the return value of ShowDialog.
    /// </summary>
    private void OK_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
