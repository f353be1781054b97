/*
 * Drives the launcher's main window. It loads the settings once, copies the active profile's apps
 * and COM port configs into bound collections, and exposes commands that launch, stop or shut down
 * apps and manage COM ports, file restores, monitor layouts, language, updates and licensing.
 * Launch All runs its preparation in a fixed order (monitor layout, shader cache, VR option, file
 * restore, COM ports) before starting apps one at a time through LaunchSequenceAsync. A
 * three-second DispatcherTimer refreshes app and port status until StopPolling is called. License
 * state comes from an offline key check or a machine-bound trial date, and background server
 * checks can then only lower it, never raise it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using DCSCockpitLauncher.Models;
using DCSCockpitLauncher.Services;
using DCSCockpitLauncher.Views;

namespace DCSCockpitLauncher.ViewModels;

public class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Backing field for IsLicensed. It is written only through the private setter so that every
    /// dependent license property raises its change notification together.
    /// </summary>
    private bool _isLicensed = false;
    private bool _isBusy = false;
    private string _statusMessage = "";
    /// <summary>
    /// Fires on the UI thread every three seconds and calls RefreshAllStatuses. It is stopped only
    /// by StopPolling, which ShutDownAsync calls.
    /// </summary>
    private readonly DispatcherTimer _pollTimer;

    /// <summary>
    /// Mirror of the active profile's app list. SwitchProfile and OpenSettings refill it, and
    /// launches, stops and the status timer all iterate it.
    /// </summary>
    public ObservableCollection<AppEntry> Apps { get; } = new();
    /// <summary>
    /// UI copy of the log feed. OnMessageLogged caps it at 500 lines.
    /// </summary>
    public ObservableCollection<string> LogLines { get; } = new();
    public AppSettings Settings { get; private set; }
    /// <summary>
    /// Built from the active profile's port configs by RebuildComPorts. Each entry's IsOpen and
    /// HasError are refreshed by the timer.
    /// </summary>
    public ObservableCollection<ComPortEntry> ComPorts { get; } = new();
    public ObservableCollection<string> ProfileNames { get; } = new();
    /// <summary>
    /// The "Default" value is replaced in the constructor by the saved active profile name. The
    /// constructor assigns the field directly, so no change notification is raised for that first
    /// value.
    /// </summary>
    private string _activeProfileName = "Default";

    private AppEntry? _currentLaunchingApp;

    public MainViewModel()
    {
        // Settings must be loaded first, because the license check, the app list, the COM port
        // list and the profile names below all read it.
        Settings = ConfigService.Load();
        // Runs before any window binds. This may start a trial and fire background server calls
        // that can later clear IsLicensed.
        RefreshLicenseStatus();
        StatusMessage = LocaleService.Get("Ready");

        // Only the active profile's apps are shown. Other profiles stay in Settings until
        // SwitchProfile loads them.
        foreach (var app in Settings.GetActiveProfile().Apps)
            Apps.Add(app);

        // LogService may raise this event from any thread. OnMessageLogged marshals each line to
        // the dispatcher.
        LogService.MessageLogged += OnMessageLogged;

        LaunchAllCommand    = new AsyncRelayCommand(_ => LaunchAllAsync());
        CloseAllCommand     = new AsyncRelayCommand(_ => CloseAllAsync());
        ShutDownCommand     = new AsyncRelayCommand(_ => ShutDownAsync());
        // The command parameter is cast with "as", so a parameter that is not an AppEntry arrives
        // as null, and the target method then returns without doing anything.
        LaunchSingleCommand = new AsyncRelayCommand(p => LaunchSingleAsync(p as AppEntry));
        StopSingleCommand   = new AsyncRelayCommand(p => StopSingleAsync(p as AppEntry));
        OpenSettingsCommand = new RelayCommand(_ => OpenSettings());
        OpenLogFolderCommand = new RelayCommand(_ => OpenLogFolder());
        ChangeLanguageCommand = new RelayCommand(p => ChangeLanguage(p as string));

        OpenComPortsCommand       = new RelayCommand(_ => OpenComPorts());
        CloseComPortsCommand      = new RelayCommand(_ => CloseComPorts());
        OpenComPortSettingsCommand= new RelayCommand(_ => OpenComPortSettings());
        OpenHelpCommand         = new RelayCommand(_ => OpenHelp());
        OpenSoftwareTipsCommand = new RelayCommand(_ => OpenSoftwareTips());
        CheckRestoreFilesCommand  = new RelayCommand(_ => CheckAndRestoreFiles());
        UndoRestoreCommand= new RelayCommand(_ => UndoRestoreFiles());
        SaveMonitorLayoutCommand  = new RelayCommand(_ => SaveMonitorLayout());
        RestoreMonitorLayoutCommand= new RelayCommand(_ => RestoreMonitorLayout());
        ActivateCommand = new RelayCommand(_ => ShowActivationDialog());
        CheckForUpdatesCommand = new AsyncRelayCommand(_ => CheckForUpdatesAsync());
        ToggleComPortCommand = new RelayCommand(p => ToggleComPort(p as ComPortEntry));
        SwitchProfileCommand = new RelayCommand(p => SwitchProfile(p as string));

        RebuildComPorts();
        RebuildProfileNames();
        _activeProfileName = Settings.ActiveProfileName;

        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _pollTimer.Tick += (_, _) => RefreshAllStatuses();
        _pollTimer.Start();

        // Started without awaiting. AutoLaunchAsync begins with a delay, so the constructor
        // returns before any app is launched.
        _ = AutoLaunchAsync();
    }

    public RelayCommand ToggleComPortCommand { get; }
    public RelayCommand SwitchProfileCommand { get; }

    public string ActiveProfileName
    {
        get => _activeProfileName;
        // The equality check skips redundant notifications. SwitchProfile writes the field
        // directly, so assigning this property does not switch the profile.
        set { if (_activeProfileName == value) return; _activeProfileName = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Rebuilds the port list in ascending port order. For example, configs for ports 5 and 2
    /// appear as COM2 and then COM5. Existing entries are discarded, so their IsOpen flags start
    /// false until the next timer tick.
    /// </summary>
    public void RebuildComPorts()
    {
        ComPorts.Clear();
        foreach (var c in Settings.GetActiveProfile().ComPortConfigs.OrderBy(c => c.Port))
            ComPorts.Add(new ComPortEntry { PortNumber = c.Port, Label = c.Label });
        // HasComPorts and ShowComPortsPanel are computed from ComPorts, so both must be renotified
        // after every rebuild.
        OnPropertyChanged(nameof(HasComPorts));
        OnPropertyChanged(nameof(ShowComPortsPanel));
    }

    public void RebuildProfileNames()
    {
        ProfileNames.Clear();
        foreach (var p in Settings.Profiles)
            ProfileNames.Add(p.Name);
    }

    /// <summary>
    /// Ignores null, empty or already-active names. Otherwise it persists the new active profile
    /// and reloads the apps and COM ports from it. ProfileNames is left as it is, since the set of
    /// profiles does not change here.
    /// </summary>
    public void SwitchProfile(string? profileName)
    {
        if (string.IsNullOrEmpty(profileName)) return;
        if (profileName == Settings.ActiveProfileName) return;

        Settings.ActiveProfileName = profileName;
        _activeProfileName = profileName;
        OnPropertyChanged(nameof(ActiveProfileName));

        var p = Settings.GetActiveProfile();

        // Reload apps for the new profile
        Apps.Clear();
        foreach (var app in p.Apps)
            Apps.Add(app);

        RebuildComPorts();
        // The switch is saved at once, so the next start opens on this profile.
        ConfigService.Save(Settings);
        LogService.Info("[Profile] Switched to: " + profileName);
        StatusMessage = "Profile: " + profileName;
    }

    public void StopPolling()
    {
        _pollTimer.Stop();
    }

    /// <summary>
    /// The 500 ms wait lets the constructor and the window finish first. The filtered sequence is
    /// evaluated lazily, but LaunchSequenceAsync copies it to a list before the first launch.
    /// </summary>
    private async Task AutoLaunchAsync()
    {
        await Task.Delay(500);
        LogService.Info("Auto-launching configured apps…");
        var toLaunch = Apps.Where(a => a.AutoLaunch);
        await LaunchSequenceAsync(toLaunch);
    }

    /// <summary>
    /// Preparation steps run in order before any app starts: monitor layout, shader cache, the DCS
    /// VR option, the file restore prompt and COM ports. IsBusy stays true until the sequence ends.
    /// </summary>
    public async Task LaunchAllAsync()
    {
        IsBusy = true;
        StatusMessage = LocaleService.Get("LaunchingAll");
        LogService.Info("=== Launch All ===");

        // Restore monitor layout BEFORE launching apps (so displays are correct when they open)
        if (Settings.RestoreMonitorLayoutOnLaunch &&
            !string.IsNullOrWhiteSpace(Settings.MonitorConfigPath) &&
            File.Exists(Settings.MonitorConfigPath))
        {
            LogService.Info("Restoring monitor layout...");
            // The boolean result of LoadConfig is not checked here. The delay runs whether or not
            // the layout was applied.
            MonitorService.LoadConfig(Settings.MonitorConfigPath);
            await Task.Delay(2000); // let display settings settle before launching apps
        }

        // Clear shader cache before DCS starts
        if (Settings.ClearShaderCacheOnLaunch)
        {
            // The configured Saved Games path wins. Auto-detection is used only when it is blank,
            // and a failed detection becomes an empty string so the warning branch runs.
            var savedGamesPath = Settings.DcsSavedGamesPath;
            if (string.IsNullOrWhiteSpace(savedGamesPath))
                savedGamesPath = KneeboardService.DetectSavedGamesPath() ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(savedGamesPath))
            {
                LogService.Info("Clearing DCS shader cache...");
                ShaderCacheService.ClearShaderCache(savedGamesPath);
            }
            else
            {
                LogService.Warn("[Shaders] Cannot clear shader cache — DCS Saved Games path not found. Set it in Settings → Kneeboard.");
            }
        }

        var profile = Settings.GetActiveProfile();

        // Apply VR/Monitor setting from profile to Options.lua before DCS is launched
        if (profile.ApplyDcsVrSetting)
        {
            // The same path fallback as for the shader cache, resolved again independently for the
            // VR setting.
            var savedGamesPath = Settings.DcsSavedGamesPath;
            if (string.IsNullOrWhiteSpace(savedGamesPath))
                savedGamesPath = KneeboardService.DetectSavedGamesPath() ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(savedGamesPath))
            {
                var modeLabel = profile.DcsVrEnabled ? "VR" : "Monitor";
                LogService.Info("[VR] Setting DCS to " + modeLabel + " mode...");
                // The profile's DcsVrEnabled flag picks the mode. This writes the option before
                // DCS starts, so DCS reads it on launch.
                DcsVrService.SetVrEnabled(savedGamesPath, profile.DcsVrEnabled);
            }
            else
            {
                LogService.Warn("[VR] Cannot apply VR setting — DCS Saved Games path not found.");
            }
        }

        // IsMilitary is always true, so this runs whenever the profile has restore entries.
        if (IsMilitary && profile.FileRestoreEntries.Count > 0)
        {
            LogService.Info("Checking for modified files...");
            var modified = FileRestoreService.GetEntriesNeedingRestore(profile.FileRestoreEntries);
            if (modified.Count > 0)
            {
                var fileList = string.Join("\n", modified.Select(e => "  • " + e.Name));
                var result = MessageBox.Show(
                    $"The following {modified.Count} file(s) have been modified by DCS:\n\n{fileList}\n\nRestore them before launching?",
                    "File Restore — Confirm",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    int restored = 0;
                    foreach (var entry in modified)
                    {
                        // Each file is restored on its own try. A throwing entry is logged and
                        // skipped, and only Success results are counted, so the total can be lower
                        // than the number of modified files.
                        try { if (FileRestoreService.RestoreSingle(entry) == FileRestoreService.RestoreResult.Success) restored++; }
                        catch (Exception ex) { LogService.Error($"[File Restore] Error: {ex.Message}"); }
                    }
                    LogService.Info($"Restored {restored} file(s).");
                }
                else
                    LogService.Info("File restore skipped by user.");
            }
        }

        // Open COM ports — only in Military mode
        if (IsMilitary && profile.ComPortConfigs.Count > 0)
        {
            LogService.Info("Opening COM ports...");
            foreach (var p in profile.ComPortConfigs)
                ComPortService.Open(p.Port);
            await Task.Delay(500); // give COM ports time to initialize before apps need them
        }

        // Launches every app in the list, not only the auto-launch ones. Each app still passes
        // through LaunchAsync with skipAutoLaunchCheck set to false.
        await LaunchSequenceAsync(Apps);
        StatusMessage = LocaleService.Get("AllLaunched");
        IsBusy = false;
    }

    /// <summary>
    /// COM ports are closed before the apps are stopped, with a 300 ms pause. Apps are then stopped
    /// one after another, each awaited before the next.
    /// </summary>
    public async Task CloseAllAsync()
    {
        IsBusy = true;
        StatusMessage = LocaleService.Get("StoppingAll");
        LogService.Info("=== Close All ===");

        // Close COM ports first — only in Military mode
        if (IsMilitary && Settings.GetActiveProfile().ComPortConfigs.Count > 0)
        {
            LogService.Info("Closing COM ports...");
            ComPortService.CloseAll();
            await Task.Delay(300);
        }

        foreach (var app in Apps)
            await LaunchService.StopAsync(app);

        StatusMessage = LocaleService.Get("AllStopped");
        IsBusy = false;
    }

    /// <summary>
    /// Polling stops first so timer ticks do not touch apps or ports during teardown. Port-closing
    /// errors are swallowed so that shutdown always goes on to stop the apps and exit.
    /// </summary>
    public async Task ShutDownAsync()
    {
        IsBusy = true;
        StatusMessage = LocaleService.Get("ShuttingDown");
        LogService.Info("=== Shut Down — closing all apps and exiting ===");

        StopPolling();

        // Close COM ports first and wait for serial devices to settle
        try { LogService.Info("Closing COM ports..."); ComPortService.CloseAll(); await Task.Delay(1500); } catch { }
        // Tells the window the ports are already closed before it is asked to exit.
        if (Application.Current.MainWindow is MainWindow mwSd) mwSd.MarkComPortsClosed();

        foreach (var app in Apps)
            await LaunchService.StopAsync(app);

        LogService.Info("All apps stopped. Launcher exiting.");
        // ForceExit is used when the main window is the launcher's MainWindow. Otherwise the
        // application is shut down directly.
        if (Application.Current.MainWindow is MainWindow mw)
            mw.ForceExit();
        else
            Application.Current.Shutdown();
    }

    public async Task LaunchSingleAsync(AppEntry? entry)
    {
        if (entry == null) return;
        await LaunchService.LaunchAsync(entry, skipAutoLaunchCheck: false);
        StatusMessage = LocaleService.Get("Launched") + ": " + entry.Name;
    }

    public async Task StopSingleAsync(AppEntry? entry)
    {
        if (entry == null) return;
        await LaunchService.StopAsync(entry);
        StatusMessage = LocaleService.Get("Stopped") + ": " + entry.Name;
    }

    /// <summary>
    /// The settings dialog receives the live Apps collection. Only when it returns true are the
    /// apps copied into a new list on the profile, the bound collections rebuilt, and everything
    /// saved. Any other result saves nothing.
    /// </summary>
    private void OpenSettings(int startTab = 0, int selectAppIndex = -1)
    {
        var win = new SettingsWindow(Settings, Apps, IsLicensed, startTab, selectAppIndex)
        {
            Owner = Application.Current.MainWindow
        };
        if (win.ShowDialog() == true)
        {
            var profile = Settings.GetActiveProfile();
            // A fresh list is assigned so the profile does not share the ObservableCollection that
            // is cleared on the next line.
            profile.Apps = new List<AppEntry>(Apps);
            Apps.Clear();
            foreach (var app in profile.Apps)
                Apps.Add(app);
            RebuildComPorts();
            RebuildProfileNames();
            ConfigService.Save(Settings);
            LogService.Info("Settings saved.");
        }
    }

    public void OpenSettingsForApp(AppEntry entry)
    {
        // IndexOf returns -1 for an entry that is not in Apps, and the guard then skips opening
        // the dialog.
        int idx = Apps.IndexOf(entry);
        if (idx < 0) return;
        OpenSettings(startTab: 1, selectAppIndex: idx); // tab 1 = Applications
    }

    private void OpenComPortSettings() => OpenSettings(startTab: 4); // tab 4 = COM Ports
    private void OpenHelp()          => OpenSettings(startTab: 8); // tab 8 = Help
    private void OpenSoftwareTips() => OpenSettings(startTab: 9); // tab 9 = Software Tips

    /// <summary>
    /// With no entries, or no modified files, it reports and returns. Otherwise it asks once for
    /// the whole set and restores each file separately. For example, 3 modified files where one
    /// throws and one returns a non-Success result end with "1 file(s) restored".
    /// </summary>
    private void CheckAndRestoreFiles()
    {
        var profile = Settings.GetActiveProfile();
        if (profile.FileRestoreEntries.Count == 0)
        {
            LogService.Info("[File Restore] No files configured.");
            StatusMessage = "No restore files configured. Add them in Settings → File Restore.";
            return;
        }
        LogService.Info("=== Checking Modified Files ===");
        var modified = FileRestoreService.GetEntriesNeedingRestore(profile.FileRestoreEntries);
        if (modified.Count == 0)
        {
            LogService.Info("[File Restore] All files are up to date.");
            StatusMessage = "File Restore: all files are up to date.";
            Application.Current.Dispatcher.Invoke(() =>
                MessageBox.Show("All files are up to date — nothing to restore.",
                    "File Restore", MessageBoxButton.OK, MessageBoxImage.Information));
            return;
        }
        var fileList = string.Join("\n", modified.Select(e => "  • " + e.Name));
        var result = MessageBox.Show(
            $"The following {modified.Count} file(s) have been modified by DCS and need restoring:\n\n{fileList}\n\nRestore them now?",
            "File Restore — Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            LogService.Info("[File Restore] User cancelled restore.");
            StatusMessage = "File Restore: cancelled.";
            return;
        }
        int restored = 0;
        foreach (var entry in modified)
        {
            try
            {
                if (FileRestoreService.RestoreSingle(entry) == FileRestoreService.RestoreResult.Success)
                    restored++;
            }
            catch (Exception ex)
            {
                LogService.Error($"[File Restore] Error restoring \"{entry.Name}\": {ex.Message}");
            }
        }
        StatusMessage = $"File Restore: {restored} file(s) restored.";
    }

    /// <summary>
    /// Only entries that FileRestoreService reports as having undo backups are offered. Each one
    /// that UndoRestore reports as reverted adds one to the count shown in the status.
    /// </summary>
    private void UndoRestoreFiles()
    {
        var profile = Settings.GetActiveProfile();
        if (profile.FileRestoreEntries.Count == 0)
        {
            StatusMessage = "No restore files configured.";
            return;
        }

        var undoable = FileRestoreService.GetUndoableEntries(profile.FileRestoreEntries);
        if (undoable.Count == 0)
        {
            MessageBox.Show(
                "No undo backups available. Files can only be undone after a restore has been performed.",
                "Undo Restore", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var fileList = string.Join("\n", undoable.Select(e => "  • " + e.Name));
        var result = MessageBox.Show(
            $"Revert the following {undoable.Count} file(s) back to the DCS version?\n\n{fileList}\n\nThis will undo your last restore.",
            "Undo Restore — Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        int reverted = 0;
        foreach (var entry in undoable)
            if (FileRestoreService.UndoRestore(entry)) reverted++;

        StatusMessage = $"Undo Restore: {reverted} file(s) reverted to DCS version.";
    }

    private void SaveMonitorLayout()
    {
        // A blank path defaults to monitor-layout.json next to the executable.
        if (string.IsNullOrWhiteSpace(Settings.MonitorConfigPath))
            Settings.MonitorConfigPath = Path.Combine(AppContext.BaseDirectory, "monitor-layout.json");
        if (MonitorService.SaveConfig(Settings.MonitorConfigPath))
        {
            // Settings are saved only after a successful write, so a path that was defaulted above
            // is persisted only when the layout file was actually written.
            ConfigService.Save(Settings);
            StatusMessage = "Monitor layout saved.";
            MessageBox.Show("Monitor layout saved.\n\n" + MonitorService.GetCurrentLayoutSummary(),
                "Monitor Layout", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            StatusMessage = "Monitor layout save failed.";
            MessageBox.Show("Failed to save monitor layout. Check the log for details.",
                "Monitor Layout", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RestoreMonitorLayout()
    {
        // A blank path or a missing file stops before MonitorService is called.
        if (string.IsNullOrWhiteSpace(Settings.MonitorConfigPath) || !File.Exists(Settings.MonitorConfigPath))
        {
            MessageBox.Show("No saved monitor layout found. Save your layout first.",
                "Monitor Layout", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (MonitorService.LoadConfig(Settings.MonitorConfigPath))
            StatusMessage = "Monitor layout restored.";
        else
        {
            StatusMessage = "Monitor layout restore failed.";
            MessageBox.Show("Failed to restore monitor layout. Check the log for details.",
                "Monitor Layout", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Explorer is started only for an existing folder. Otherwise the miss is only logged.
    /// </summary>
    private void OpenLogFolder()
    {
        var folder = LogService.GetLogFolder();
        if (Directory.Exists(folder))
            Process.Start("explorer.exe", folder);
        else
            LogService.Warn("Log folder does not exist yet.");
    }

    private void OpenComPorts()
    {
        var profile = Settings.GetActiveProfile();
        if (profile.ComPortConfigs.Count == 0)
        {
            LogService.Warn("No COM ports configured.");
            StatusMessage = "No COM ports configured.";
            return;
        }
        LogService.Info("=== Opening COM Ports ===");
        foreach (var p in profile.ComPortConfigs)
        {
            // The label adds the config's Label when it is set. For example, port 3 labelled "UFC"
            // logs "COM3 (UFC)", and an unlabelled port 3 logs "COM3".
            var label = string.IsNullOrWhiteSpace(p.Label) ? $"COM{p.Port}" : $"COM{p.Port} ({p.Label})";
            ComPortService.Open(p.Port);
            LogService.Info("  " + label);
        }
        // The status lists every configured port, whether or not each Open call succeeded.
        StatusMessage = "COM ports opened: " + string.Join(", ", profile.ComPortConfigs.Select(c => $"COM{c.Port}"));
    }

    private void CloseComPorts()
    {
        LogService.Info("=== Closing COM Ports ===");
        ComPortService.CloseAll();
        StatusMessage = "COM ports closed.";
    }

    /// <summary>
    /// Opens or closes a port based on the entry's last known IsOpen. IsOpen is then read back from
    /// ComPortService, so a failed open or close leaves the entry showing the real state.
    /// </summary>
    private void ToggleComPort(ComPortEntry? entry)
    {
        if (entry == null) return;
        if (entry.IsOpen)
        {
            ComPortService.Close(entry.PortNumber);
            LogService.Info($"[COM{entry.PortNumber}] Closed.");
            StatusMessage = $"COM{entry.PortNumber} closed.";
        }
        else
        {
            ComPortService.Open(entry.PortNumber);
            LogService.Info($"[COM{entry.PortNumber}] Opened.");
            StatusMessage = $"COM{entry.PortNumber} opened.";
        }
        entry.IsOpen = ComPortService.IsOpen(entry.PortNumber);
    }

    private void ChangeLanguage(string? langCode)
    {
        // Null, empty or unchanged codes return without restarting.
        if (string.IsNullOrEmpty(langCode) || langCode == Settings.Language) return;
        Settings.Language = langCode;
        // Saving before the restart lets the new process read the chosen language.
        ConfigService.Save(Settings);
        // Restart the app to apply language change
        var exePath = Process.GetCurrentProcess().MainModule?.FileName;
        // If the executable path cannot be read, no new instance starts, but the current one still
        // exits.
        if (exePath != null)
            Process.Start(exePath);
        if (Application.Current.MainWindow is MainWindow mw)
            mw.ForceExit();
        else
            Application.Current.Shutdown();
    }

    /// <summary>
    /// Runs at startup and after activation. A first run with no trial date in either Settings or
    /// TrialGuardService stores a new UTC start and its hash in both places. IsLicensed then comes
    /// from a valid key, or from the remaining trial days.
    /// </summary>
    private void RefreshLicenseStatus()
    {
        // Initialize trial on first run
        if (!Settings.TrialStartDate.HasValue && TrialGuardService.GetStoredTrialStart() == null)
        {
            Settings.TrialStartDate = DateTime.UtcNow;
            // The hash binds the start date to this machine. GetTrialDaysRemainingPublic
            // recomputes it and returns 0 on any mismatch.
            Settings.TrialHash = ComputeTrialHash(Settings.TrialStartDate.Value);
            ConfigService.Save(Settings);
            TrialGuardService.StoreTrialStart(Settings.TrialStartDate.Value);
            LogService.Info("[License] Trial started.");
            _ = ReportTrialStartAsync(); // fire-and-forget: register trial on server
        }
        else if (!LicenseService.ValidateKey(Settings.SerialKey).IsValid)
        {
            // Re-register trial if not yet confirmed (covers upgrade path for existing installs)
            _ = ReportTrialStartAsync();
        }

        // Check serial key first
        var licenseResult = LicenseService.ValidateKey(Settings.SerialKey);
        bool hasValidKey = licenseResult.IsValid;

        if (hasValidKey)
        {
            // A valid offline key sets licensed at once. The online check below can later clear
            // it.
            IsLicensed = true;
        }
        else
        {
            // Check trial
            int daysLeft = GetTrialDaysRemaining();
            IsLicensed = daysLeft > 0;

            if (daysLeft > 0)
                LogService.Info($"[License] Trial mode: {daysLeft} day(s) remaining.");
            else
                LogService.Info("[License] Trial expired.");
        }

        // Online validation of serial key (once per session, fire-and-forget)
        if (hasValidKey && !string.IsNullOrWhiteSpace(Settings.SerialKey))
            _ = ValidateLicenseOnlineAsync();

        // Check server-side blocklist (fire-and-forget)
        _ = CheckBlocklistAsync();
    }

    /// <summary>
    /// Posts this machine's id and reads the reply as plain text. Only a body containing the exact
    /// text "blocked":true, with no spaces, clears IsLicensed. Non-success codes, timeouts after 5
    /// seconds and exceptions leave the state unchanged.
    /// </summary>
    private async Task CheckBlocklistAsync()
    {
        try
        {
            var machineId = MachineIdService.GetMachineId();
            var payload = System.Text.Json.JsonSerializer.Serialize(new { machine_id = machineId });
            var content = new System.Net.Http.StringContent(payload, System.Text.Encoding.UTF8, "application/json");

            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var response = await http.PostAsync("https://licensing.example/api/check-status.php", content);

            if (response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                if (body.Contains("\"blocked\":true"))
                {
                    IsLicensed = false;
                    LogService.Warn("[License] Machine is blocked by server.");
                }
            }
            // On any failure, don't block — don't affect locked-out or air-gapped users
        }
        catch { }
    }

    /// <summary>
    /// Clears IsLicensed only when the server explicitly reports the key invalid. Exceptions are
    /// swallowed, so the offline result stands.
    /// </summary>
    private async Task ValidateLicenseOnlineAsync()
    {
        try
        {
            bool serverValid = await ActivationService.ValidateOnlineAsync(Settings.SerialKey);
            if (!serverValid)
            {
                IsLicensed = false;
                LogService.Warn("License validation failed — key may be revoked or exceeded activation limit.");
            }
            // On network failure, keep offline validation result (don't punish users without internet)
        }
        catch { }
    }

    /// <summary>
    /// Static and fire-and-forget. The response is ignored, and any exception, including the
    /// 10-second timeout, is swallowed.
    /// </summary>
    private static async Task ReportTrialStartAsync()
    {
        try
        {
            var mid = MachineIdService.GetMachineId();
            // The payload holds the machine id and machine name, serialized as JSON.
            var body = System.Text.Json.JsonSerializer.Serialize(new
            {
                machine_id   = mid,
                machine_name = MachineIdService.GetMachineName()
            });
            var content      = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            using var http   = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            await http.PostAsync("https://licensing.example/api/trial-start.php", content);
        }
        catch { } // silent — never blocks the launcher
    }

    private void ShowActivationDialog()
    {
        var dialog = new ActivationDialog();
        dialog.Owner = Application.Current.MainWindow;
        // The key is stored only when the dialog returns true and supplies a key.
        // RefreshLicenseStatus then recomputes IsLicensed and starts the background checks again.
        if (dialog.ShowDialog() == true && dialog.ValidatedKey != null)
        {
            Settings.SerialKey = dialog.ValidatedKey;
            ConfigService.Save(Settings);
            RefreshLicenseStatus();
            LogService.Info("License activated successfully.");
        }
    }

    /// <summary>
    /// User-triggered. An error string from UpdateService is shown as a warning and stops the
    /// check. Otherwise it either prompts for an update or confirms the current version.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        StatusMessage = "Checking for updates...";
        var result = await UpdateService.CheckAsync();

        if (result.Error != null)
        {
            MessageBox.Show(result.Error, "Update Check", MessageBoxButton.OK, MessageBoxImage.Warning);
            StatusMessage = "Update check failed.";
            return;
        }

        if (result.UpdateAvailable)
        {
            PromptForUpdate(result);
        }
        else
        {
            MessageBox.Show(
                $"You're running the latest version (v{result.CurrentVersion}).",
                "No Updates",
                MessageBoxButton.OK, MessageBoxImage.Information);
            StatusMessage = "You're up to date.";
        }
    }

    /// <summary>
    /// Background variant. It shows nothing when no update is found and swallows every exception,
    /// so only an available update produces a dialog.
    /// </summary>
    public async Task CheckForUpdatesSilentAsync()
    {
        try
        {
            var result = await UpdateService.CheckAsync();
            if (result.UpdateAvailable)
            {
                PromptForUpdate(result);
            }
        }
        catch { }
    }

    /// <summary>
    /// UseShellExecute hands DownloadUrl to the shell's default handler. The status message is set
    /// whether or not the user chose to open it.
    /// </summary>
    private void PromptForUpdate(UpdateService.UpdateResult result)
    {
        var dlg = MessageBox.Show(
            $"A new version is available!\n\n" +
            $"Current: v{result.CurrentVersion}\n" +
            $"Latest: v{result.LatestVersion}\n\n" +
            $"Would you like to open the download page?",
            "Update Available",
            MessageBoxButton.YesNo, MessageBoxImage.Information);

        if (dlg == MessageBoxResult.Yes)
        {
            Process.Start(new ProcessStartInfo { FileName = result.DownloadUrl, UseShellExecute = true });
        }
        StatusMessage = $"Update available: v{result.LatestVersion}";
    }

    /// <summary>
    /// Timer callback. It refreshes each app's process status and, for each port, whether it is
    /// open and whether it exists. A port that cannot be found is flagged with HasError.
    /// </summary>
    private void RefreshAllStatuses()
    {
        foreach (var app in Apps)
            LaunchService.RefreshStatus(app);

        foreach (var port in ComPorts)
        {
            port.IsOpen  = ComPortService.IsOpen(port.PortNumber);
            port.HasError = !ComPortService.PortExists(port.PortNumber);
        }
    }

    private void OnMessageLogged(string line)
    {
        // The "?." skips the update when no Application exists. Invoke blocks the logging thread
        // until the line is added on the UI thread.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            LogLines.Add(line);
            while (LogLines.Count > 500) LogLines.RemoveAt(0);
        });
    }

    public void SaveWindowPosition(double left, double top)
    {
        // Does nothing unless the setting is on. Every accepted move is saved immediately.
        if (!Settings.RememberWindowPosition) return;
        // Ignore minimized-window sentinel values (Windows reports -32000)
        if (left < -500 || top < -500) return;
        Settings.WindowLeft = left;
        Settings.WindowTop  = top;
        ConfigService.Save(Settings);
    }

    // License properties
    public bool IsLicensed
    {
        get => _isLicensed;
        // Raises notifications on every assignment, even when the value is unchanged, so bindings
        // to the dependent properties are refreshed after each license check.
        private set
        {
            _isLicensed = value;
            OnPropertyChanged(nameof(IsLicensed));
            OnPropertyChanged(nameof(IsNotLicensed));
            OnPropertyChanged(nameof(ShowActivateButton));
            OnPropertyChanged(nameof(LicenseStatusText));
            OnPropertyChanged(nameof(LicenseStatusColor));
            OnPropertyChanged(nameof(LicenseTooltip));
        }
    }

    public bool IsNotLicensed => !IsLicensed;

    /// <summary>
    /// Runs the offline key validation on every read, so it reflects the current SerialKey without
    /// caching.
    /// </summary>
    public bool HasSerialKey => LicenseService.ValidateKey(Settings.SerialKey).IsValid;
    public bool ShowActivateButton => !HasSerialKey;

    /// <summary>
    /// A key takes priority. Otherwise the text uses singular or plural for the remaining days. For
    /// example, 1 gives "Trial: 1 day remaining", and 0 gives "Trial Expired".
    /// </summary>
    public string LicenseStatusText
    {
        get
        {
            if (HasSerialKey)
                return "Licensed ✓";
            int days = GetTrialDaysRemaining();
            if (days > 0)
                return $"Trial: {days} day{(days == 1 ? "" : "s")} remaining";
            return "Trial Expired";
        }
    }

    public string LicenseStatusColor
    {
        get
        {
            if (HasSerialKey)
                return "#22C55E"; // green
            int days = GetTrialDaysRemaining();
            // Two or more trial days show blue, exactly one shows orange, and zero shows red.
            if (days > 1)
                return "#3B82F6"; // blue
            if (days == 1)
                return "#F59E0B"; // orange
            return "#EF4444"; // red
        }
    }

    public string? LicenseTooltip
    {
        get
        {
            // Returning null leaves the control without a tooltip while licensed.
            if (!IsLicensed)
                return "Your 3-day trial has expired. Please activate with a serial key.";
            return null;
        }
    }

    private int GetTrialDaysRemaining()
    {
        return GetTrialDaysRemainingPublic();
    }

    /// <summary>
    /// Without a saved start date it tries the value kept by TrialGuardService. If one is found, it
    /// rewrites it and its hash into Settings. If none exists, it reports the full 3 days.
    /// </summary>
    public int GetTrialDaysRemainingPublic()
    {
        if (!Settings.TrialStartDate.HasValue)
        {
            // Check registry and file as fallback (handles trial-file deletion)
            var storedDate = TrialGuardService.GetStoredTrialStart();
            if (storedDate.HasValue)
            {
                LogService.Warn("[License] Trial file missing but registry marker found — restoring trial date.");
                Settings.TrialStartDate = storedDate.Value;
                Settings.TrialHash = ComputeTrialHash(storedDate.Value);
                ConfigService.Save(Settings);
            }
            else
            {
                return 3;
            }
        }

        var s = ComputeTrialHash(Settings.TrialStartDate.Value);
        if (Settings.TrialHash != s)
        {
            LogService.Warn("[License] Trial date hash mismatch — possible tampering.");
            // A stored hash that does not match, including one missing from Settings, counts as an
            // expired trial.
            return 0;
        }

        var elapsed = DateTime.UtcNow - Settings.TrialStartDate.Value;
        // Truncates elapsed days. For example, a start 1.5 days ago gives 3 - 1 = 2, and 3.2 days
        // or more gives 0 after clamping.
        return Math.Max(3 - (int)elapsed.TotalDays, 0);
    }

    /// <summary>
    /// The "O" round-trip format makes the date text stable across cultures. Including the machine
    /// id makes copied settings fail on another machine.
    /// </summary>
    private static string ComputeTrialHash(DateTime trialStart)
    {
        const string salt = "TRIAL_HASH_SALT_PLACEHOLDER";
        var input = $"{trialStart:O}|{MachineIdService.GetMachineId()}|{salt}";
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input));
        // Keeps the first 16 hex characters, which are the first 8 bytes of the SHA-256 digest.
        return Convert.ToHexString(hash)[..16];
    }

    // IsBusy / StatusMessage for status bar
    public bool IsBusy
    {
        get => _isBusy;
        // No equality check, so every assignment notifies.
        set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); }
    }

    public string LaunchButtonText => LocaleService.Get("Launch");
    public string StopButtonText => LocaleService.Get("Stop");
    public bool HasComPorts => ComPorts.Count > 0;
    public bool IsMilitary => true;
    /// <summary>
    /// The panel shows only when the user setting is on and at least one port is configured.
    /// </summary>
    public bool ShowComPortsPanel => Settings.ShowComPortsPanel && HasComPorts;

    /// <summary>
    /// Flips the persisted flag, notifies the panel binding and saves immediately.
    /// </summary>
    public void ToggleComPortsPanel()
    {
        Settings.ShowComPortsPanel = !Settings.ShowComPortsPanel;
        OnPropertyChanged(nameof(ShowComPortsPanel));
        ConfigService.Save(Settings);
    }

    // Commands
    public AsyncRelayCommand LaunchAllCommand    { get; }
    public AsyncRelayCommand CloseAllCommand     { get; }
    public AsyncRelayCommand ShutDownCommand     { get; }
    public AsyncRelayCommand LaunchSingleCommand { get; }
    public AsyncRelayCommand StopSingleCommand   { get; }
    public RelayCommand OpenSettingsCommand      { get; }
    public RelayCommand OpenLogFolderCommand     { get; }
    public RelayCommand ChangeLanguageCommand    { get; }
    public RelayCommand OpenComPortsCommand      { get; }
    public RelayCommand CloseComPortsCommand     { get; }
    public RelayCommand OpenComPortSettingsCommand{ get; }
    public RelayCommand OpenHelpCommand        { get; }
    public RelayCommand OpenSoftwareTipsCommand { get; }
    public RelayCommand CheckRestoreFilesCommand { get; }
    public RelayCommand UndoRestoreCommand     { get; }
    public RelayCommand SaveMonitorLayoutCommand { get; }
    public RelayCommand RestoreMonitorLayoutCommand { get; }
    public RelayCommand ActivateCommand { get; }
    public AsyncRelayCommand CheckForUpdatesCommand { get; }

    public AppEntry? CurrentLaunchingApp
    {
        get => _currentLaunchingApp;
        // Set by LaunchSequenceAsync while an app is starting, and reset to null after the last
        // one.
        private set { _currentLaunchingApp = value; OnPropertyChanged(nameof(CurrentLaunchingApp)); }
    }

    /// <summary>
    /// Copies the entries to a list first, so changes to Apps during the awaits do not break the
    /// enumeration. The global delay applies after every app, including the last. For example, 5
    /// seconds between three apps adds 15 seconds in total.
    /// </summary>
    private async Task LaunchSequenceAsync(IEnumerable<AppEntry> entries)
    {
        foreach (var app in entries.ToList())
        {
            CurrentLaunchingApp = app;
            StatusMessage = LocaleService.Get("Starting") + " " + app.Name + "…";
            await LaunchService.LaunchAsync(app, skipAutoLaunchCheck: false);
            if (Settings.GlobalLaunchDelaySeconds > 0)
                await Task.Delay(Settings.GlobalLaunchDelaySeconds * 1000);
        }
        CurrentLaunchingApp = null;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
