/*
 * Starts EvroDor: creates the services, the account manager and the main view model, creates the
 * call-history database when it is missing, shows the main window and starts the accounts.
 * Closing the window exits, and the manager is disposed on exit, which ends calls and unregisters.
 * With "Close to tray" on, closing hides the window to a tray icon that reopens it or exits.
 */
using System.Windows;
using EvroDor.Data;
using EvroDor.Services;
using EvroDor.ViewModels;
using Forms = System.Windows.Forms;

namespace EvroDor;

public partial class App : Application
{
    private SipAccountManager? _accountManager;
    private Forms.NotifyIcon? _trayIcon;
    private bool _exiting;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var log = new LogService();
        var settings = new SettingsService();
        var audio = new AudioService(log);
        var history = new CallHistoryService(log);
        using (var db = new AppDbContext())
            db.Database.EnsureCreated();
        _accountManager = new SipAccountManager(settings, record => history.AddCallAsync(record), log);
        var mainViewModel = new MainViewModel(_accountManager, audio, history, settings, log);
        var window = new MainWindow { DataContext = mainViewModel };
        MainWindow = window;

        var trayIcon = _trayIcon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "EvroDor",
            ContextMenuStrip = new Forms.ContextMenuStrip()
        };
        trayIcon.ContextMenuStrip.Items.Add("Open", null, (_, _) => ShowWindow());
        trayIcon.ContextMenuStrip.Items.Add("Exit", null, (_, _) => { _exiting = true; window.Close(); });
        trayIcon.DoubleClick += (_, _) => ShowWindow();
        window.Closing += (_, args) =>
        {
            if (_exiting || !settings.GetSettings().General.CloseToTray) return;
            args.Cancel = true;
            window.Hide();
            trayIcon.Visible = true;
        };

        window.Show();
        mainViewModel.InitializeOnStartup();
    }

    private void ShowWindow()
    {
        _trayIcon!.Visible = false;
        MainWindow.Show();
        MainWindow.Activate();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _accountManager?.Dispose();
        _trayIcon?.Dispose();
        base.OnExit(e);
    }
}
