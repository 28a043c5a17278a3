using System.IO;
using System.Windows;
using SolleRia.Windows.Services;

namespace SolleRia.Windows;

public partial class App : Application
{
    /// <summary>
    /// Null only while no SolleRia application runs, as in a designer.
    /// </summary>
    public static App? CurrentApp => Current as App;

    public AppConfig Config { get; private set; } = new();

    private VpnManager? _vpn;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Config = AppConfig.Load();
        // ConfigurationIssue sends the user to the user copy, so it is written when missing.
        if (!File.Exists(AppConfig.UserConfigPath))
        {
            try { Config.SaveUserCopy(); } catch { }
        }
        var session = new SessionStore();
        ThemeService.Current.Apply(session.Theme);
        var api = new SolleRiaApiClient(Config, session);
        _vpn = new VpnManager();
        var state = new AppState(Config, session, api, _vpn);
        MainWindow = new MainWindow(state);
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing stops the VPN engine, so no tunnel outlives the app.
        _vpn?.Dispose();
        base.OnExit(e);
    }
}
