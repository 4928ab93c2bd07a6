/*
 * Checks the license before any window opens. A Valid or Demo status goes straight to the main
 * window. Any other status needs the license dialog to return true, or the app shuts down.
 */
using System.Windows;

namespace SL_SysMonitor;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // окно лицензии закрывается раньше, чем открывается главное: программа не должна завершиться между ними
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var manager = new LicenseManager();
        var status = manager.Check();
        if (status is not (LicenseStatus.Valid or LicenseStatus.Demo)
            && new LicenseWindow(manager, status).ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        var main = new MainWindow(manager);
        MainWindow = main;
        // Switched back so that closing the main window ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
    }
}
