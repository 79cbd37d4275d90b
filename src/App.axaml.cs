using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TelviRel.Services;
using TelviRel.ViewModels;
using TelviRel.Views;

namespace TelviRel;

/// <summary>
/// Станция: лицензия, главное окно, веб-панель и фоновая отправка по FTP. Пока лицензию нужно
/// активировать, первым показывается окно активации.
/// </summary>
public partial class App : Application
{
    private static PosixSignalRegistration? _sigterm;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) Start(desktop);
        base.OnFrameworkInitializationCompleted();
    }

    private static void Start(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var dbPath = Path.Combine(AppPaths.DataDir, "station.db");
        var license = StationLicense.ForInstallation();
        // Which window comes first depends on the licence, so it is read before the view model.
        license.InitializeAsync().GetAwaiter().GetResult();
        var panel = new WebPanel(dbPath);
        var model = new MainWindowViewModel(license, panel, dbPath);
        var uploader = new FtpUploader(dbPath, () => model.License.AllowsBackup);
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        desktop.Exit += (_, _) =>
        {
            uploader.Dispose();
            // Off the UI thread: the panel's stop resumes on the context it was awaited on.
            Task.Run(panel.StopAsync).GetAwaiter().GetResult();
        };
        // The panel's host takes SIGTERM for itself; the station ends on it as on an exit.
        _sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal =>
        {
            signal.Cancel = true;
            Dispatcher.UIThread.Post(() => desktop.Shutdown());
        });
        _ = StartPanelAsync(panel);
        uploader.Start();
        model.StartBays();
        _ = CarryOutCommandsAsync();

        void ShowMain()
        {
            var window = new MainWindow(model);
            window.Closed += (_, _) => desktop.Shutdown();
            desktop.MainWindow = window;
            window.Show();
        }
        if (!model.License.NeedsActivation)
        {
            ShowMain();
            return;
        }
        var setup = new SetupActivationWindow { DataContext = model.License };
        setup.Closed += (_, _) => ShowMain();
        desktop.MainWindow = setup;
    }

    private static async Task StartPanelAsync(WebPanel panel)
    {
        try { await panel.StartAsync(); }
        // The station works without its panel; why it did not start goes to the log.
        catch (Exception e) { StationLog.Write("Веб-панель не запустилась", e); }
    }

    /// <summary>Выполняет команды веб-панели: перезапуск — через <see cref="AppRestart.Now"/>.</summary>
    private static async Task CarryOutCommandsAsync()
    {
        while (true)
        {
            if (await StationCommands.NextAsync(CancellationToken.None) == StationAction.Restart)
                Dispatcher.UIThread.Post(AppRestart.Now);
        }
    }
}
