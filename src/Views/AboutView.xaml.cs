using System.Windows;
using System.Windows.Controls;
using SolleRia.Windows.Services;

namespace SolleRia.Windows.Views;

public partial class AboutView : UserControl
{
    private readonly ShellView _shell;

    public AboutView(ShellView shell)
    {
        InitializeComponent();
        _shell = shell;
        VersionText.Text = $"{LocalizationService.Current.Text("about.version", "Version")} {App.CurrentApp?.Config.Version}";
    }

    private void Back_Click(object sender, RoutedEventArgs e) => _shell.NavigateProfile();
}
