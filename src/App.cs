/*
 * Keeps one running copy through a named mutex: a second launch asks the running copy to show
 * itself and then quits, while the first launch opens the main window.
 */
using System.Windows;
using System.Threading;

namespace Ratatosk;

public partial class App : Application
{
    private static Mutex? _mutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        _mutex = new Mutex(true, "Ratatosk_SingleInstance_v1", out bool isNew);
        if (!isNew)
        {
            // Set to null so OnExit skips releasing a mutex this instance never owned.
            _mutex.Dispose();
            _mutex = null;
            // Another instance is running — ask it to show
            NativeMethods.BroadcastShowWindow();
            Shutdown();
            return;
        }
        base.OnStartup(e);
        var window = new MainWindow();
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _mutex?.ReleaseMutex();
        _mutex?.Dispose();
        base.OnExit(e);
    }
}
