/*
 * Stands in for the system message box with its own styling. A static Show builds a private
 * instance, sets the title, message and icon, adds buttons for the requested set and runs it
 * modally. Each button stores its MessageBoxResult in Result before closing, and Show returns that
 * Result once ShowDialog ends. Closing the box any other way leaves Result at its default,
 * MessageBoxResult.None.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LotusConverter.App.Views;

public partial class StyledMessageBox : Window
{
    public MessageBoxResult Result { get; private set; }

    /// <summary>
    /// Private so instances come only from Show, which sets them up fully before they are
    /// displayed.
    /// </summary>
    private StyledMessageBox()
    {
        InitializeComponent();
    }

    public static MessageBoxResult Show(string message, string title,
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Information,
        Window? owner = null)
    {
        var dlg = new StyledMessageBox();
        dlg.TitleText.Text = title;
        dlg.MessageText.Text = message;
        dlg.Owner = owner;

        // Error, Warning and Question each get their own glyph; every other value, including None
        // and Information, gets the info glyph.
        switch (icon)
        {
            case MessageBoxImage.Error:
                dlg.IconText.Text = "✕";
                dlg.IconText.Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
                break;
            case MessageBoxImage.Warning:
                dlg.IconText.Text = "⚠";
                dlg.IconText.Foreground = new SolidColorBrush(Color.FromRgb(0xEA, 0xB3, 0x08));
                break;
            case MessageBoxImage.Question:
                dlg.IconText.Text = "?";
                dlg.IconText.Foreground = new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6));
                break;
            default:
                dlg.IconText.Text = "ℹ";
                dlg.IconText.Foreground = new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6));
                break;
        }

        ConfigureButtons(dlg, buttons);
        dlg.ShowDialog();
        return dlg.Result;
    }

    public static MessageBoxResult Show(string message, string title,
        MessageBoxButton buttons, string customIcon, Color iconColor,
        Window? owner = null)
    {
        // The nested initializers set properties on elements that InitializeComponent has already
        // created in the constructor.
        var dlg = new StyledMessageBox
        {
            TitleText = { Text = title },
            MessageText = { Text = message },
            Owner = owner,
            IconText = { Text = customIcon, Foreground = new SolidColorBrush(iconColor) }
        };

        ConfigureButtons(dlg, buttons);
        dlg.ShowDialog();
        return dlg.Result;
    }

    private static void ConfigureButtons(StyledMessageBox dlg, MessageBoxButton buttons)
    {
        // OKCancel and YesNo give two buttons, with the first styled as primary; any other set,
        // such as YesNoCancel, falls through to a single OK button.
        switch (buttons)
        {
            case MessageBoxButton.OKCancel:
                dlg.AddButton("OK", MessageBoxResult.OK, true);
                dlg.AddButton("Cancel", MessageBoxResult.Cancel, false);
                break;
            case MessageBoxButton.YesNo:
                dlg.AddButton("Yes", MessageBoxResult.Yes, true);
                dlg.AddButton("No", MessageBoxResult.No, false);
                break;
            default:
                dlg.AddButton("OK", MessageBoxResult.OK, true);
                break;
        }
    }

    private void AddButton(string text, MessageBoxResult result, bool primary)
    {
        var btn = new Button
        {
            Content = text,
            Padding = new Thickness(20, 8, 20, 8),
            Margin = new Thickness(6, 0, 6, 0),
            Cursor = Cursors.Hand,
            Style = primary
                ? (Style)FindResource("PrimaryButton")
                : (Style)FindResource("SecondaryButton")
        };
        // The button's result is recorded before Close, so Show can read it once ShowDialog
        // returns.
        btn.Click += (_, _) =>
        {
            Result = result;
            Close();
        };
        ButtonPanel.Children.Add(btn);
    }

    /// <summary>
    /// The close button sets no result, so Show returns None.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Pressing and dragging on this element moves the window.
    /// </summary>
    private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
}
