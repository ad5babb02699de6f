/*
 * Runs startup in order. An overlay launch mode is handled first and returns early. A
 * single-instance guard then turns away a second copy with a message. Crash logging is hooked to
 * UI, runtime and unobserved task exceptions, and localization is initialized. A splash runs
 * before the main window is created. On exit, logging stops before the instance is released.
 */
using System.Windows;

namespace Lanvevex
{
    public partial class App : Application
    {
        private LauncherInstance? instance;
        protected override async void OnStartup(StartupEventArgs e)
        {
            // When the arguments select the overlay mode it runs and returns before any instance
            // is acquired, so none of the later setup happens.
            if (JdMainOverlayLaunch.TryRun(e.Args))
            {
                return;
            }
            instance = LauncherInstance.TryAcquire();
            if (instance == null)
            {
                MessageBox.Show("LANVEVEX Launcher is already running on this computer. Please use the existing launcher window.", "LANVEVEX Launcher", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }
            CrashLog.Start();
            DispatcherUnhandledException += (_, args) => CrashLog.Error("UI unhandled", args.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                if (args.ExceptionObject is Exception exception)
                {
                    CrashLog.Error("Runtime unhandled terminating=" + args.IsTerminating, exception);
                }
            };
            TaskScheduler.UnobservedTaskException += (_, args) => CrashLog.Error("Unobserved task", args.Exception);
            L.Initialize();
            base.OnStartup(e);
            // Explicit shutdown keeps the process alive while the splash shows, because no main
            // window exists yet.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // A true result from the splash ends the application without ever showing the main
            // window.
            if (await StartupSplash.Run())
            {
                Shutdown();
                return;
            }
            MainWindow window = new();
            MainWindow = window;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
        }
        protected override void OnExit(ExitEventArgs e)
        {
            // CrashLog.Stop only runs when this process holds the instance, which mirrors
            // CrashLog.Start being reached only after acquisition succeeded.
            try
            { base.OnExit(e); }
            finally
            { if (instance != null) { CrashLog.Stop(); } instance?.Dispose(); }
        }
    }
}
