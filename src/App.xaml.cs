/*
 * Keeps the app to one running copy and starts it. Program.Main claims a named mutex; if another
 * process already holds it, Main restores and focuses that process's window and returns without
 * running. Otherwise it creates App, whose OnStartup installs exception handlers, forces software
 * rendering, and loads settings. It then sets the language, logging and theme from those settings
 * before any window opens. When the splash setting is on, the main window is created only after
 * the splash has closed.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using DCSCockpitLauncher.Views;
using DCSCockpitLauncher.Services;

namespace DCSCockpitLauncher
{
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Catch any unhandled exception so the window doesn't just vanish.
            DispatcherUnhandledException += (_, args) =>
            {
                LogService.Error($"UNHANDLED UI EXCEPTION: {args.Exception}");
                MessageBox.Show(
                    "An error occurred:\n\n" + args.Exception.Message + "\n\nCheck the log file for details.",
                    "Go/No-Go Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the application running after the message
                // box, instead of letting the dispatcher end the process.
                args.Handled = true;
            };
            // Exceptions from non-UI threads reach only this handler, and the runtime still
            // terminates the process afterwards, so the handler just logs them.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                if (args.ExceptionObject is Exception ex)
                    LogService.Error($"FATAL EXCEPTION: {ex}");
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                LogService.Error($"UNOBSERVED TASK EXCEPTION: {args.Exception}");
                args.SetObserved();
            };

            // Use software rendering.
            System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

            var settings = DCSCockpitLauncher.Services.ConfigService.Load();

            // Initialise localisation and logging
            LocaleService.SetLanguage(settings.Language);
            // Logging needs the folder from the loaded settings, so it starts only after Load, and
            // LogPaths runs afterwards so its output goes to the log.
            LogService.Initialise(settings.LogFolder);
            LogService.Info("Go/No-Go starting…");
            DCSCockpitLauncher.Services.ConfigService.LogPaths();

            // Apply theme
            ThemeService.Apply();

            // Show splash screen
            if (settings.ShowSplash)
            {
                var splash = new Views.SplashScreen();
                splash.Show();

                // Wait for splash to close
                var tcs = new TaskCompletionSource();
                splash.Closed += (_, _) => tcs.SetResult();
                // OnStartup stays suspended on the UI thread until the splash's Closed event
                // completes the task.
                await tcs.Task;
            }

            // Show main window
            var mainWindow = new MainWindow();
            // WPF makes the first window created the application's MainWindow, which would be the
            // splash, so it is set explicitly.
            MainWindow = mainWindow;
            mainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            LogService.Info("Go/No-Go exiting.");
            base.OnExit(e);
        }
    }

    public static class Program
    {
        private const string MutexName = "PelnoRio-Systems-SingleInstance-8F3A2B";

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(nint hWnd, int nCmdShow);

        private const int SW_RESTORE = 9;

        [STAThread]
        public static void Main()
        {
            // The using keeps the mutex held until app.Run returns, so the name stays claimed
            // while the app is open; isNewInstance is false when another process created it first.
            using var mutex = new System.Threading.Mutex(true, MutexName, out bool isNewInstance);

            if (!isNewInstance)
            {
                BringExistingInstanceToFront();
                return;
            }

            var app = new App();
            app.InitializeComponent();
            app.Run();
        }

        private static void BringExistingInstanceToFront()
        {
            var current = System.Diagnostics.Process.GetCurrentProcess();
            foreach (var proc in System.Diagnostics.Process.GetProcessesByName(current.ProcessName))
            {
                // Skips this process and any match without a main window, and only the first match
                // is restored.
                if (proc.Id != current.Id && proc.MainWindowHandle != IntPtr.Zero)
                {
                    ShowWindow(proc.MainWindowHandle, SW_RESTORE);
                    SetForegroundWindow(proc.MainWindowHandle);
                    break;
                }
            }
        }
    }
}
