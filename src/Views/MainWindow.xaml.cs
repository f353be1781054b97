/*
 * Code-behind for the main window: it creates the view model, fills captions from LocaleService,
 * adds one flag button per supported language bound to the language command, and wires view-model
 * events to scrolling and selection. Closing never ends the app directly; OnClosing cancels and
 * either hides to a tray icon or queues ForceExit. ForceExit is the shutdown path that stops
 * polling, closes COM ports unless already marked closed, disposes the tray icon and saves the
 * window position. Window moves are debounced through a one-second timer before the position is
 * saved. HOTAS backup and restore report through a status line and a message box.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using DCSCockpitLauncher.Models;
using DCSCockpitLauncher.Services;
using DCSCockpitLauncher.ViewModels;

namespace DCSCockpitLauncher.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Debounce timer: each move restarts it, so the position is saved once, one second after the
    /// window stops moving.
    /// </summary>
    private readonly DispatcherTimer _positionTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    /// <summary>
    /// Set by the first ForceExit call; it makes later calls return early and lets OnClosing allow
    /// the close.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Set through MarkComPortsClosed when the ports were already closed, so ForceExit does not
    /// close them a second time.
    /// </summary>
    private bool _comPortsClosed;

    public MainWindow()
    {
        _vm = new MainViewModel();
        InitializeComponent();
        DataContext = _vm;

        Title = LocaleService.Get("AppTitle");
        TxtHeaderTitle.Text = LocaleService.Get("HeaderTitle");
        TxtHeaderSubtitle.Text = LocaleService.Get("HeaderSubtitle");
        BtnGoFlight.Content = LocaleService.Get("GoFlight");
        BtnCloseAll.Content = LocaleService.Get("CloseAll");
        BtnShutDown.Content = LocaleService.Get("ShutDown");
        TxtLiveLog.Text = LocaleService.Get("LiveLog");
        BtnLogs.Content = LocaleService.Get("Logs");
        BtnSettings.Content = LocaleService.Get("Settings");
        TxtComPorts.Text = LocaleService.Get("ComPorts");
        BtnComOpen.Content = LocaleService.Get("ComOpen");
        BtnComClose.Content = LocaleService.Get("ComClose");

        foreach (var code in LocaleService.SupportedLanguages)
            LanguagePanel.Children.Add(new Button
            {
                Content = LocaleService.GetFlag(code), ToolTip = code.ToUpperInvariant(),
                Command = _vm.ChangeLanguageCommand, CommandParameter = code,
                Margin = new Thickness(2, 0, 0, 0), Padding = new Thickness(4, 1, 4, 1),
            });

        _vm.PropertyChanged += (_, e) =>
        {
            // Shows the Working caption while busy and the normal caption otherwise.
            if (e.PropertyName == nameof(MainViewModel.IsBusy))
                BtnGoFlight.Content = LocaleService.Get(_vm.IsBusy ? "Working" : "GoFlight");
        };
        // Any change to the log lines keeps the view scrolled to the newest line.
        _vm.LogLines.CollectionChanged += (_, _) => LogScroll.ScrollToEnd();
        // Rebuilding the profile list clears the selection; put the active profile back.
        _vm.ProfileNames.CollectionChanged += (_, _) =>
            CmbProfiles.GetBindingExpression(Selector.SelectedItemProperty)?.UpdateTarget();

        // Stops itself on the first tick so the save runs once per burst of moves.
        _positionTimer.Tick += (_, _) => { _positionTimer.Stop(); _vm.SaveWindowPosition(Left, Top); };
        LocationChanged += (_, _) => { _positionTimer.Stop(); _positionTimer.Start(); };

        Loaded += (_, _) =>
        {
            var s = _vm.Settings;
            // The stored position is applied only when remembering is on and both coordinates were
            // saved.
            if (s.RememberWindowPosition && s.WindowLeft is double left && s.WindowTop is double top)
            {
                Left = left;
                Top = top;
            }
            // The update check starts without being awaited so loading is not held up; the
            // returned task is discarded.
            _ = _vm.CheckForUpdatesSilentAsync();
        };
    }

    public void MarkComPortsClosed() => _comPortsClosed = true;

    public void ForceExit()
    {
        // A repeated call returns here so cleanup runs only once.
        if (_exiting) return;
        _exiting = true;
        _positionTimer.Stop();
        _vm.StopPolling();
        if (!_comPortsClosed)
        {
            // Port-closing errors are logged so they can't stop the remaining shutdown steps.
            try { ComPortService.CloseAll(); }
            catch (Exception ex) { LogService.Error("[COM] Closing ports on exit failed: " + ex.Message); }
        }
        _trayIcon?.Dispose();
        _trayIcon = null;
        // Position is saved one last time before Shutdown.
        _vm.SaveWindowPosition(Left, Top);
        Application.Current.Shutdown();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Once exiting, the close is allowed to proceed.
        if (_exiting) return;
        // Otherwise the close is cancelled; the window either hides or is shut down by ForceExit.
        e.Cancel = true;
        if (_vm.Settings.MinimiseToTray)
            HideToTray();
        else
            Dispatcher.InvokeAsync(ForceExit); // shut down once this Closing has returned
    }

    private void HideToTray()
    {
        _vm.SaveWindowPosition(Left, Top);
        Hide();
        // The tray icon is created once and reused, so later hides only make it visible again.
        if (_trayIcon == null)
        {
            System.Drawing.Icon? icon = null;
            // Falls back to the generic application icon when the executable's icon can't be
            // extracted.
            try { icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }
            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = icon ?? System.Drawing.SystemIcons.Application,
                Text = LocaleService.Get("AppTitle"),
            };
            _trayIcon.DoubleClick += (_, _) =>
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
                // Hides the tray icon again once the window is back.
                if (_trayIcon != null) _trayIcon.Visible = false;
            };
        }
        _trayIcon.Visible = true;
        _trayIcon.ShowBalloonTip(3000, LocaleService.Get("TrayBalloonTitle"),
            LocaleService.Get("TrayBalloonText"), System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Passes null to the command when the selection is cleared, as happens while the profile list
    /// is rebuilt.
    /// </summary>
    private void Profiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => _vm.SwitchProfileCommand.Execute(CmbProfiles.SelectedItem as string);

    private void EditApp_Click(object sender, RoutedEventArgs e)
    {
        // Only a sender whose DataContext is an AppEntry opens settings.
        if (((FrameworkElement)sender).DataContext is AppEntry entry)
            _vm.OpenSettingsForApp(entry);
    }

    private void ComPanel_Click(object sender, RoutedEventArgs e) => _vm.ToggleComPortsPanel();

    /// <summary>
    /// Each click opens a new non-modal window owned by this one.
    /// </summary>
    private void Dtc_Click(object sender, RoutedEventArgs e)
        => new DCSCockpitLauncher.Views.Dtc.DtcWindow { Owner = this }.Show();

    /// <summary>
    /// A configured path wins; otherwise the path is detected, and an empty string is passed on
    /// when detection finds nothing.
    /// </summary>
    private string SavedGamesPath()
        => string.IsNullOrWhiteSpace(_vm.Settings.DcsSavedGamesPath)
            ? KneeboardService.DetectSavedGamesPath() ?? string.Empty
            : _vm.Settings.DcsSavedGamesPath;

    private void HotasBackup_Click(object sender, RoutedEventArgs e)
    {
        var zip = HotasBackupService.BackupInputFolder(SavedGamesPath());
        if (zip != null)
            Report("HOTAS backup saved.", "HOTAS bindings backed up to:\n\n" + zip, "HOTAS Backup", true);
        else
            Report("HOTAS backup failed.", "HOTAS backup failed (DCS Saved Games path or Config\\Input folder not found?). Check the log for details.", "HOTAS Backup", false);
    }

    private void HotasRestore_Click(object sender, RoutedEventArgs e)
    {
        var backups = HotasBackupService.ListBackups();
        if (backups.Count == 0)
        {
            Report("No HOTAS backups found.", "No HOTAS backups found. Make a backup first.", "HOTAS Restore", false);
            return;
        }
        // The dialog's SelectedIndex indexes backups directly, because the display names are built
        // from the same list in the same order.
        var dlg = new BackupPickerDialog(backups.Select(HotasBackupService.GetBackupDisplayName).ToList()) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        if (HotasBackupService.RestoreFromBackup(SavedGamesPath(), backups[dlg.SelectedIndex]))
            Report("HOTAS bindings restored.", "HOTAS bindings restored from the selected backup.", "HOTAS Restore", true);
        else
            Report("HOTAS restore failed.", "HOTAS restore failed. Check the log for details.", "HOTAS Restore", false);
    }

    private void Report(string status, string message, string title, bool ok)
    {
        // Sets the view model's status line and shows a message box; ok picks the information
        // icon, otherwise a warning icon.
        _vm.StatusMessage = status;
        System.Windows.MessageBox.Show(this, message, title, MessageBoxButton.OK,
            ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }
}
