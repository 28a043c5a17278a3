/*
 * Shows the connection state, traffic totals, session times and a seven-day usage chart, all read
 * from the shared AppState. Update rewrites every control from that state. It runs once a second
 * on a timer and whenever the VPN object or the statistics raise a change, and those events are
 * sent to the UI thread first. The disconnect button awaits the state's disconnect, shows any
 * error in a message box and then refreshes the view.
 */
using SolleRia.Windows.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace SolleRia.Windows.Views;
public partial class StatisticsView:UserControl
{
    private readonly AppState _state;
    private readonly DispatcherTimer _ticker;
    private System.Windows.Controls.Border[]_bars;

    public StatisticsView(AppState state)
    {
        InitializeComponent();_state=state;
        // Bar i shows entry i of LastSevenDaysSeconds, so the order here must match the order of
        // days in that array.
        _bars=new[]{Bar0,Bar1,Bar2,Bar3,Bar4,Bar5,Bar6};
        _ticker=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
        // The handlers are kept in locals so that Unloaded can remove the same delegate instances
        // that Loaded added.
        System.ComponentModel.PropertyChangedEventHandler onVpn=(_,_)=>Dispatcher.Invoke(Update);EventHandler onData=(_,_)=>Dispatcher.Invoke(Update);
        // The timer and the state events run only while the view is loaded, so a left view is not
        // kept alive by the long-lived state; the IsLoaded check in Update covers events in flight.
        _ticker.Tick+=(_,_)=>Update();
        Loaded+=(_,_)=>{_state.Vpn.PropertyChanged+=onVpn;_state.DataChanged+=onData;Update();_ticker.Start();};
        Unloaded+=(_,_)=>{_ticker.Stop();_state.Vpn.PropertyChanged-=onVpn;_state.DataChanged-=onData;};
    }
    private void Update()
    {
        if(!IsLoaded)return;
        var vpn=_state.Vpn;var stats=_state.Statistics;
        // Connected is checked before connecting, so if both flags are set the view shows
        // Connected.
        StatusText.Text=vpn.IsConnected?LocalizationService.Current.Text("vpn.connected","Connected"):vpn.IsConnecting?LocalizationService.Current.Text("vpn.connecting","Connecting…"):LocalizationService.Current.Text("vpn.disconnected_short","Not connected");
        StatusText.Foreground=(Brush)Application.Current.Resources[vpn.IsConnected?"AppSuccessBrush":vpn.IsConnecting?"BananaPressedBrush":"AppDangerBrush"];
        StatusImage.Source=LoadImage(vpn.IsConnected?"stat_status_connected.png":"stat_status_disconnected.png");
        // When the button is hidden, it is also disabled and dimmed.
        DisconnectButton.Visibility=vpn.IsConnected||vpn.IsConnecting?Visibility.Visible:Visibility.Collapsed;DisconnectButton.IsEnabled=vpn.IsConnected||vpn.IsConnecting;DisconnectButton.Opacity=DisconnectButton.IsEnabled?1:.28;
        DownloadText.Text=FormatBytes(stats.DownloadBytes);UploadText.Text=FormatBytes(stats.UploadBytes);
        // The selected server's address wins. Otherwise the address from the statistics is used,
        // and a dash is shown when both are blank.
        IpText.Text=!string.IsNullOrWhiteSpace(_state.SelectedServer?.IpAddress)?_state.SelectedServer!.IpAddress:string.IsNullOrWhiteSpace(stats.IpAddress)?"—":stats.IpAddress;
        ProtocolText.Text=string.IsNullOrWhiteSpace(stats.Protocol)?"OpenVPN":stats.Protocol;CurrentTimeText.Text=FormatDuration(stats.CurrentSeconds);LongestTimeText.Text=FormatDuration(stats.LongestSeconds);
        var week=stats.LastSevenDaysSeconds();long total=0;
        // Each bar scales its seconds against a full day, up to a height of 82, and gets at least
        // 8 so that any use is visible. For example, 21600 s (6 h) gives a ratio of 0.25 and a
        // height of 20.5, while 300 s gives about 0.28 and is raised to 8. Negative values count
        // as zero for both the bar and the total.
        for(var i=0;i<_bars.Length;i++){var secs=i<week.Length?Math.Max(0,week[i]):0;total+=secs;var ratio=Math.Min(1,secs/86400.0);_bars[i].Height=secs>0?Math.Max(8,82*ratio):0;}
        // The range runs from six days before today through today, one day for each of the seven
        // bars.
        var end=DateTime.Today;var start=end.AddDays(-6);WeeklyRangeText.Text=start.ToString("MMM d",System.Globalization.CultureInfo.CurrentCulture)+" – "+end.ToString("MMM d",System.Globalization.CultureInfo.CurrentCulture);WeeklyTotalText.Text=FormatProtected(total);
    }
    private async void Disconnect_Click(object sender,RoutedEventArgs e)
    {
        // This returns early if the state has already left connected and connecting, for example
        // through a click that arrives after the state changed.
        if(!_state.Vpn.IsConnected&&!_state.Vpn.IsConnecting)return;
        DisconnectButton.IsEnabled=false;
        // The finally block calls Update, which sets IsEnabled again from the state, so the button
        // stays usable if the disconnect failed.
        try{await _state.Vpn.DisconnectAsync();}catch(Exception ex){MessageBox.Show(LocalizationService.PublicText(ex.Message),"SolleRia",MessageBoxButton.OK,MessageBoxImage.Error);}finally{Update();}
    }
    private static ImageSource LoadImage(string fileName)=>new BitmapImage(new Uri("pack://application:,,,/Assets/"+fileName,UriKind.Absolute));
    private static string FormatBytes(long bytes)
    {
        string[] units={"B","KB","MB","GB","TB"};double value=Math.Max(0,bytes);int i=0;
        // The value is divided by 1024 until it is below 1024 or the unit is TB. For example, 1536
        // gives "1.5 KB", 500 gives "500 B", and 1048576 gives "1 MB".
        while(value>=1024&&i<units.Length-1){value/=1024;i++;}
        return $"{value:0.#} {units[i]}";
    }
    /// <summary>
    /// Hours do not wrap at 24, so 90061 s is shown as "25:01:01".
    /// </summary>
    private static string FormatDuration(long seconds){seconds=Math.Max(0,seconds);var h=seconds/3600;var m=(seconds%3600)/60;var s=seconds%60;return $"{h:00}:{m:00}:{s:00}";}
    private static string FormatProtected(long seconds)
    {
        seconds=Math.Max(0,seconds);
        // Minutes are truncated, not rounded: 119 s gives "1 min" and 3725 s gives "1h 2m".
        if(seconds<60)return $"{seconds} sec protected";
        if(seconds<3600)return $"{seconds/60} min protected";
        var h=seconds/3600;var m=(seconds%3600)/60;
        return $"{h}h {m}m protected";
    }
}
