/*
 * Shows the live chat thread and sends new messages. Load clears the panel, fetches every message
 * and adds one bubble each, placing the user's own messages on the right. It then scrolls to the
 * newest message. A successful send clears the input and reloads the whole thread. Load errors
 * appear inline, while send errors appear in a dialog.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolleRia.Windows.Services;
namespace SolleRia.Windows.Views;

public partial class LiveChatView : UserControl
{
    private readonly AppState _state;
    private readonly ShellView _shell;
    public LiveChatView(AppState state, ShellView shell)
    {
        InitializeComponent();
        _state = state;
        _shell = shell;
        Loaded += async (_, _) => await Load();
    }


    private async Task Load()
    {
        Messages.Children.Clear();
        try
        {
            var r = await _state.Api.LiveChatAsync();
            foreach (var m in r.Messages) Bubble(m.Body, IsMine(m.SenderType), m.CreatedAtUtc);
            // Queued on the dispatcher rather than called directly, so the scroll runs after this
            // call finishes.
            Dispatcher.BeginInvoke(new Action(() => Scroller.ScrollToEnd()));
        }
        catch (Exception e) { Messages.Children.Add(new TextBlock { Text = LocalizationService.PublicText(e.Message), Foreground = (Brush)Application.Current.Resources["AppDangerBrush"] }); }
    }

    private void Bubble(string body, bool mine, string when)
    {
        // Own messages are right-aligned in the banana brush, while others are left-aligned on the
        // surface brush. Either kind is at most 520 pixels wide.
        var b = new Border { MaxWidth = 520, Padding = new Thickness(13, 10, 13, 10), CornerRadius = new CornerRadius(14), Background = (Brush)Application.Current.Resources[mine ? "BananaBrush" : "AppSurfaceBrush"], BorderBrush = (Brush)Application.Current.Resources[mine ? "BananaBrush" : "AppBorderBrush"], BorderThickness = new Thickness(1), HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 8) };
        var p = new StackPanel();
        // Own messages use black text so it stays readable on the banana background.
        p.Children.Add(new TextBlock { Text = LocalizationService.PublicText(body), Foreground = mine ? Brushes.Black : (Brush)Application.Current.Resources["AppTextBrush"] });
        p.Children.Add(new TextBlock { Text = Date(when), Foreground = mine ? Brushes.Black : (Brush)Application.Current.Resources["AppMutedBrush"], Opacity = .65, FontSize = 10, Margin = new Thickness(0, 5, 0, 0), TextAlignment = mine ? TextAlignment.Right : TextAlignment.Left });
        b.Child = p;
        Messages.Children.Add(b);
    }


    /// <summary>
    /// Uses a substring match on the lowercased sender type, so values such as "Customer" or
    /// "end_user" count as mine. Anything else, e.g. "agent", is placed on the left.
    /// </summary>
    private static bool IsMine(string? s) { s = (s ?? "").ToLowerInvariant(); return s.Contains("customer") || s.Contains("visitor") || s.Contains("user") || s.Contains("client"); }
    /// <summary>
    /// The "g" pattern shows a short date with a short time. Text that does not parse is shown as
    /// is, and null becomes an empty string.
    /// </summary>
    private static string Date(string? x) => DateTimeOffset.TryParse(x, out var d) ? d.LocalDateTime.ToString("g", LocalizationService.Current.Culture) : x ?? "";
    private async void Send_Click(object o, RoutedEventArgs e)
    {
        // MessageBox here is the input text box; the error dialog below names
        // System.Windows.MessageBox in full to tell the two apart. Input that is empty or only
        // whitespace is ignored.
        var text = MessageBox.Text.Trim(); if (text.Length == 0) return;
        // The box is cleared only after the send succeeds, so a failed send keeps the typed text.
        try { await _state.Api.SendLiveChatAsync(text); MessageBox.Clear(); await Load(); }
        catch (Exception ex) { System.Windows.MessageBox.Show(LocalizationService.PublicText(ex.Message), "SolleRia", MessageBoxButton.OK, MessageBoxImage.Error); }
    }


    private async void Refresh_Click(object o, RoutedEventArgs e) => await Load();
    private void Back_Click(object s, RoutedEventArgs e) => _shell.NavigateProfile();
}
