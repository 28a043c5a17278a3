using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolleRia.Windows.Models;
using SolleRia.Windows.Services;

namespace SolleRia.Windows.Views;

public partial class ServersView : UserControl
{
    private readonly AppState _state;
    private readonly ShellView _shell;

    public ServersView(AppState state, ShellView shell)
    {
        InitializeComponent();
        _state = state;
        _shell = shell;
        Loaded += (_, _) => Render();
    }

    /// <summary>
    /// AppState holds only enabled servers, so every row can be chosen; the selected one carries
    /// the accent border and a check mark.
    /// </summary>
    private void Render()
    {
        ServerList.Children.Clear();
        foreach (var server in _state.Servers) Add(server, server.Id == _state.SelectedServer?.Id);
        if (_state.Servers.Count == 0) ServerList.Children.Add(new TextBlock { Text = LocalizationService.Current.Text("servers.none", "No servers are available for this account."), Foreground = (Brush)Application.Current.Resources["AppMutedBrush"], Margin = new Thickness(4, 20, 4, 0) });
    }

    private void Add(VpnServer server, bool selected)
    {
        var button = new Button { Style = (Style)Application.Current.Resources["LinkButton"], HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 8) };
        var card = new Border { Style = (Style)Application.Current.Resources["CardBorder"], Padding = new Thickness(14, 12, 14, 12), BorderThickness = new Thickness(selected ? 2 : 1), BorderBrush = (Brush)Application.Current.Resources[selected ? "BananaBrush" : "AppBorderBrush"] };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = server.DisplayName, FontWeight = FontWeights.Bold });
        if (!string.IsNullOrWhiteSpace(server.Name) && server.Name != server.DisplayName)
            text.Children.Add(new TextBlock { Text = server.Name, Foreground = (Brush)Application.Current.Resources["AppMutedBrush"], FontSize = 12, Margin = new Thickness(0, 4, 0, 0) });
        grid.Children.Add(text);
        var mark = new TextBlock { Text = selected ? "✓" : "", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = (Brush)Application.Current.Resources["BananaPressedBrush"], VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
        Grid.SetColumn(mark, 1);
        grid.Children.Add(mark);
        card.Child = grid;
        button.Content = card;
        button.Click += (_, _) =>
        {
            _state.SelectServer(server);
            _shell.NavigateHome();
        };
        ServerList.Children.Add(button);
    }
}
