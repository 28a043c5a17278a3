/*
 * Shows one support ticket as a header above a column of message bubbles, and posts replies to it.
 * Load fetches the ticket on every Loaded and after every accepted reply, and each time it clears
 * the message panel and rebuilds it. If the fetch fails, the panel holds only an error line.
 * Bubble lays out a single message, aligned right and highlighted when IsMine treats the sender as
 * the user's side. Back builds a new ticket list and shows it through the shell.
 */
using SolleRia.Windows.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace SolleRia.Windows.Views;
public partial class TicketDetailView:UserControl
{
    private readonly AppState _state;private readonly ShellView _shell;private readonly long _id;
    public TicketDetailView(AppState state,ShellView shell,long id){InitializeComponent();_state=state;_shell=shell;_id=id;Loaded+=async(_,_)=>await Load();}
    private async System.Threading.Tasks.Task Load()
    {
        Messages.Children.Clear();
        try{
            // If the response carries no ticket, an empty one with only this id is used, so the
            // title falls back to "Ticket #id" and no messages are added.
            var response=await _state.Api.TicketAsync(_id);var t=response.Ticket??new(){Id=_id};
            TitleText.Text=string.IsNullOrWhiteSpace(t.Subject)?$"Ticket #{_id}":t.Subject;MetaText.Text=$"{t.TicketNumber} · {t.Status} · {t.Priority}";
            foreach(var m in t.Messages)Bubble(m.MessageBody,IsMine(m.SenderType),m.CreatedAtUtc);
        }catch(Exception ex){Messages.Children.Add(new TextBlock{Text=LocalizationService.PublicText(ex.Message),Foreground=(Brush)Application.Current.Resources["AppDangerBrush"]});}
    }
    private void Bubble(string body,bool mine,string when)
    {
        var row=new Grid{Margin=new Thickness(0,4,0,8)};
        // Own messages sit on the right in the highlight colour. All others sit on the left on the
        // surface colour with a border.
        var bubble=new Border{MaxWidth=520,Padding=new Thickness(13,10,13,10),CornerRadius=new CornerRadius(14),Background=(Brush)Application.Current.Resources[mine?"BananaBrush":"AppSurfaceBrush"],BorderBrush=(Brush)Application.Current.Resources[mine?"BananaBrush":"AppBorderBrush"],BorderThickness=new Thickness(1),HorizontalAlignment=mine?HorizontalAlignment.Right:HorizontalAlignment.Left};
        var stack=new StackPanel();stack.Children.Add(new TextBlock{Text=LocalizationService.PublicText(body),Foreground=mine?Brushes.Black:(Brush)Application.Current.Resources["AppTextBrush"]});
        stack.Children.Add(new TextBlock{Text=Date(when),Foreground=mine?Brushes.Black:(Brush)Application.Current.Resources["AppMutedBrush"],Opacity=.65,FontSize=10,Margin=new Thickness(0,5,0,0),TextAlignment=mine?TextAlignment.Right:TextAlignment.Left});
        bubble.Child=stack;row.Children.Add(bubble);Messages.Children.Add(row);
    }
    /// <summary>
    /// This is a case-insensitive substring test, so any sender type containing one of these words
    /// counts as the user's own. Null, empty or any other value is drawn as the other party.
    /// </summary>
    private static bool IsMine(string? s){s=(s??"").ToLowerInvariant();return s.Contains("customer")||s.Contains("visitor")||s.Contains("user")||s.Contains("client");}
    /// <summary>
    /// Text that fails to parse is shown unchanged. Parsed times are converted to local time and
    /// shown in the current culture's short "g" format.
    /// </summary>
    private static string Date(string x)=>DateTimeOffset.TryParse(x,out var d)?d.LocalDateTime.ToString("g",LocalizationService.Current.Culture):x;
    /// <summary>
    /// Blank or whitespace-only replies are ignored. The box is cleared only after the API call
    /// succeeds, so after a failure the text stays in place for another try.
    /// </summary>
    private async void Send_Click(object o,RoutedEventArgs e){var body=ReplyBox.Text.Trim();if(body.Length==0)return;try{await _state.Api.ReplyTicketAsync(_id,body);ReplyBox.Clear();await Load();}catch(Exception ex){MessageBox.Show(LocalizationService.PublicText(ex.Message),"SolleRia",MessageBoxButton.OK,MessageBoxImage.Error);}}
    private void Back_Click(object s,RoutedEventArgs e)=>_shell.NavigateSecondary(new TicketsView(_state,_shell));
}
