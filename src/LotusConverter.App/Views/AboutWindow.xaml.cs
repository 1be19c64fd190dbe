using System.Reflection;
using System.Windows;

namespace LotusConverter.App.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        // ToString(3) keeps major.minor.build. If the assembly carries no version, the text ends
        // right after "Version ".
        VersionText.Text = $"Version {Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)}";
    }

    private void LeaveReview_Click(object sender, RoutedEventArgs e) => new ReviewWindow { Owner = this }.ShowDialog();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
