/*
 * Lists the user's support tickets as clickable cards, with a search box that filters them as the
 * user types. Load fetches the list once per Loaded and stores it in _items. Render rebuilds the
 * cards from that stored list on every keystroke, so search never calls the API. Clicking a card
 * opens a new detail view for that ticket's id. The other buttons move through the shell to the
 * new-ticket form or back to the profile.
 */
using SolleRia.Windows.Models;
using SolleRia.Windows.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
namespace SolleRia.Windows.Views;
public partial class TicketsView:UserControl
{
    /// <summary>
    /// _items starts empty, so rendering before any fetch shows the empty-state text.
    /// </summary>
    private readonly AppState _state;private readonly ShellView _shell;private List<Ticket> _items=new();
    public TicketsView(AppState state,ShellView shell){InitializeComponent();_state=state;_shell=shell;Loaded+=async(_,_)=>await Load();}
    private async System.Threading.Tasks.Task Load()
    {
        TicketList.Children.Clear();
        // If the fetch fails, only the error line is added and _items keeps its earlier contents.
        try{_items=(await _state.Api.TicketsAsync()).Tickets;Render();}catch(Exception ex){TicketList.Children.Add(new TextBlock{Text=LocalizationService.PublicText(ex.Message),Foreground=(System.Windows.Media.Brush)Application.Current.Resources["AppDangerBrush"]});}
    }
    private void Render()
    {
        TicketList.Children.Clear();string q=(SearchBox.Text??"").Trim();
        // A blank query shows every ticket. Otherwise the query is matched as a case-insensitive
        // substring of the subject or the ticket number, so "drop" finds a subject "VPN Drops".
        // The department is not searched.
        foreach(var t in _items.Where(x=>string.IsNullOrWhiteSpace(q)||x.Subject.Contains(q,StringComparison.OrdinalIgnoreCase)||x.TicketNumber.Contains(q,StringComparison.OrdinalIgnoreCase)))Add(t);
        // The same text is shown when there are no tickets and when the search matches none.
        if(TicketList.Children.Count==0)TicketList.Children.Add(new TextBlock{Text=LocalizationService.Current.Text("tickets.none","No tickets yet."),Foreground=(System.Windows.Media.Brush)Application.Current.Resources["AppMutedBrush"],Margin=new Thickness(4,20,4,0)});
    }
    private void Add(Ticket t)
    {
        var b=new Button{Style=(Style)Application.Current.Resources["LinkButton"],HorizontalContentAlignment=HorizontalAlignment.Stretch,Margin=new Thickness(0,0,0,8)};
        var card=new Border{Style=(Style)Application.Current.Resources["CardBorder"],Padding=new Thickness(14,12,14,12)};
        // The second column has a fixed width of 100 for the status, and the first column takes
        // the rest.
        var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(100)});
        var text=new StackPanel();text.Children.Add(new TextBlock{Text=string.IsNullOrWhiteSpace(t.Subject)?$"Ticket #{t.Id}":t.Subject,FontWeight=FontWeights.Bold});text.Children.Add(new TextBlock{Text=(string.IsNullOrWhiteSpace(t.TicketNumber)?$"#{t.Id}":t.TicketNumber)+" · "+t.DepartmentName,Foreground=(System.Windows.Media.Brush)Application.Current.Resources["AppMutedBrush"],FontSize=12,Margin=new Thickness(0,4,0,0)});grid.Children.Add(text);
        // A status that contains "closed" anywhere, in any case, uses the muted brush. Every other
        // status uses the success brush.
        var st=new TextBlock{Text=t.Status,Foreground=(System.Windows.Media.Brush)Application.Current.Resources[t.Status.Contains("closed",StringComparison.OrdinalIgnoreCase)?"AppMutedBrush":"AppSuccessBrush"],TextAlignment=TextAlignment.Right,VerticalAlignment=VerticalAlignment.Center,FontWeight=FontWeights.SemiBold};Grid.SetColumn(st,1);grid.Children.Add(st);
        // The lambda captures this ticket, so each card opens its own id.
        card.Child=grid;b.Content=card;b.Click+=(_,_)=>_shell.NavigateSecondary(new TicketDetailView(_state,_shell,t.Id));TicketList.Children.Add(b);
    }
    private void Search_Changed(object s,TextChangedEventArgs e)=>Render();
    private void New_Click(object s,RoutedEventArgs e)=>_shell.NavigateSecondary(new NewTicketView(_state,_shell));
    private void Back_Click(object s,RoutedEventArgs e)=>_shell.NavigateProfile();
}
