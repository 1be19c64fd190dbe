using System.Windows;

namespace LotusConverter.App.Views;

public partial class EasterEggWindow : Window
{
    public EasterEggWindow()
    {
        InitializeComponent();
        // Same title-bar hook as the other windows. It runs after InitializeComponent so the
        // window's parts exist first.
        App.HookTitleBarTheme(this);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
