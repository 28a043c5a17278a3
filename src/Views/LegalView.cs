/*
 * Shows the legal documents returned by the service, one card each. Every card holds a title, an
 * optional line with the version and effective date, and the body converted from HTML to plain
 * text. An empty result shows a muted notice, and a failed fetch shows a single danger-colored
 * message.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolleRia.Windows.Models;
using SolleRia.Windows.Services;
using System.Net;
using System.Text.RegularExpressions;
namespace SolleRia.Windows.Views;

public partial class LegalView : UserControl
{
    private readonly AppState _state;
    private readonly ShellView _shell;
    public LegalView(AppState state, ShellView shell)
    {
        InitializeComponent();
        _state = state;
        _shell = shell;
        Loaded += async (_, _) => await Load();
    }
    private async Task Load()
    {
        // Clearing first keeps a repeated Loaded event from duplicating the cards.
        Docs.Children.Clear();
        try
        {
            var r = await _state.Api.LegalDocumentsAsync();
            foreach (var d in r.Documents) Add(d);
            if (r.Documents.Count == 0) Docs.Children.Add(new TextBlock { Text = LocalizationService.Current.Text("legal.none", "No legal documents were returned by the service."), Foreground = (System.Windows.Media.Brush)Application.Current.Resources["AppMutedBrush"] });
        }
        catch (Exception e) { Docs.Children.Add(new TextBlock { Text = LocalizationService.PublicText(e.Message), Foreground = (System.Windows.Media.Brush)Application.Current.Resources["AppDangerBrush"] }); }
    }
    private void Add(LegalDocument d)
    {
        var card = new Border { Style = (Style)Application.Current.Resources["CardBorder"], Margin = new Thickness(0, 0, 0, 10) };
        var stack = new StackPanel();
        // Falls back to the document key when there is no title.
        stack.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(d.Title) ? d.Key : d.Title, FontSize = 18, FontWeight = FontWeights.Bold });
        // Only the parts present are joined, so the separator shows only when both version and date
        // are there, e.g. "Version 2" or "2024-01-01" alone.
        var meta = new[] { string.IsNullOrWhiteSpace(d.Version) ? "" : $"{LocalizationService.Current.Text("legal.version", "Version")} {d.Version}", d.EffectiveDate }.Where(x => !string.IsNullOrWhiteSpace(x));
        if (meta.Any()) stack.Children.Add(new TextBlock { Text = string.Join(" · ", meta), Foreground = (System.Windows.Media.Brush)Application.Current.Resources["AppMutedBrush"], FontSize = 11, Margin = new Thickness(0, 4, 0, 8) });
        stack.Children.Add(new TextBlock { Text = Plain(d.HtmlContent), LineHeight = 21 });
        card.Child = stack;
        Docs.Children.Add(card);
    }

    /// <summary>
    /// Turns HTML into plain text. Line-break tags and closing paragraph, list-item and heading
    /// tags become newlines before the other tags are removed, so the paragraph breaks survive;
    /// e.g. "&lt;p&gt;A&lt;/p&gt;&lt;p&gt;B&lt;/p&gt;" becomes "A\nB\n", and trimming then gives
    /// "A\nB". Null or blank input returns an empty string.
    /// </summary>
    private static string Plain(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return "";
        // Matches "<br>", "<br/>" and "<br />" in any letter case.
        var s = Regex.Replace(html, "<br\\s*/?>", "\n", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, "</p>|</li>|</h[1-6]>", "\n", RegexOptions.IgnoreCase);
        // Tags are stripped before decoding so that encoded "&lt;" text survives as a literal "<"
        // rather than being removed as a tag.
        s = Regex.Replace(s, "<[^>]+>", "");
        return LocalizationService.PublicText(WebUtility.HtmlDecode(s)).Trim();
    }
    private void Back_Click(object s, RoutedEventArgs e) => _shell.NavigateProfile();
}
