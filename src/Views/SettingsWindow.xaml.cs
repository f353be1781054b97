/*
 * Code-behind for a modal settings dialog that edits the caller's AppSettings and its active
 * LaunchProfile in place. It covers launch apps, per-profile VR flags, profiles, general options,
 * COM ports, file-restore entries, monitor-layout save and restore, kneeboard placement on a
 * scaled monitor map, and JSON import and export. Controls are filled from the model while
 * _suppressEvents is set, so the *_Changed handlers, which copy controls back into the model, do
 * not run during loading. The app list lives in two collections, the caller's bound
 * ObservableCollection and _profile.Apps, and every add, remove, move, reload and import updates
 * both. Some handlers save straight through ConfigService.Save, others change only memory, and
 * closing ends with DialogResult true or false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DCSCockpitLauncher.Models;
using DCSCockpitLauncher.Services;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace DCSCockpitLauncher.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Settings object handed in by the caller. Handlers change it directly rather than a copy, so
    /// the caller's instance carries every edit made while the dialog is open.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// The caller's collection, bound to AppListBox. It must stay in the same order as
    /// _profile.Apps, because MoveUp_Click and MoveDown_Click use one index for both lists.
    /// </summary>
    private readonly ObservableCollection<AppEntry>  _apps;
    /// <summary>
    /// Active profile whose apps, VR flags, COM ports and restore entries the tabs edit. It is
    /// reassigned only when the active profile is deleted.
    /// </summary>
    private LaunchProfile _profile;
    /// <summary>
    /// Set while code fills controls, so that change handlers return early instead of writing
    /// half-loaded control values back into the model.
    /// </summary>
    private bool _suppressEvents;
    /// <summary>
    /// Raw port names from the last Scan. It starts empty, so AddAllDetectedPorts_Click can tell
    /// that no scan has run or that the scan found nothing.
    /// </summary>
    private string[] _detectedPorts = Array.Empty<string>();

    // Kneeboard map state
    private Rectangle? _kneeboardRect;
    /// <summary>
    /// True from a mouse-down inside the kneeboard rectangle until the next mouse-up. MouseMove
    /// ignores the pointer otherwise.
    /// </summary>
    private bool _isDraggingKneeboard;
    /// <summary>
    /// Point inside the rectangle where the pointer grabbed it, in canvas units. Subtracting it
    /// while dragging stops the rectangle's corner from jumping to the pointer.
    /// </summary>
    private Point _dragOffset;
    /// <summary>
    /// Kneeboard size in screen pixels. It is 550×800 until stored settings or a read from the Lua
    /// file replace it, and it is also used to place the default position.
    /// </summary>
    private int _kneeboardW = 550, _kneeboardH = 800;
    /// <summary>
    /// Top-left corner of the kneeboard in virtual-desktop pixels. The map rectangle is derived
    /// from it, and Apply writes it.
    /// </summary>
    private int _kneeboardPosX, _kneeboardPosY;

    // License state — determines whether save/apply buttons are enabled
    private readonly bool _isLicensed;

    /// <summary>
    /// startTab switches tabs only when it is above zero. selectAppIndex is ignored when it is
    /// outside _apps. When isLicensed is false, Save, Import, Export and Save Monitor Layout are
    /// disabled here, and InitKneeboardTab disables Apply.
    /// </summary>
    public SettingsWindow(AppSettings settings, ObservableCollection<AppEntry> apps, bool isLicensed = true, int startTab = 0, int selectAppIndex = -1)
    {
        // Must run first, because every named control referenced below is created by it.
        InitializeComponent();
        _settings = settings;
        _apps     = apps;
        // Read once. Later handlers keep using this reference, so renaming the active profile does
        // not require fetching it again.
        _profile  = settings.GetActiveProfile();
        _isLicensed = isLicensed;

        // Disable save buttons if license has expired
        if (!isLicensed)
        {
            string tooltip = "Your 3-day trial has expired. Please activate with a serial key.";
            BtnSave.IsEnabled = false;
            BtnSave.ToolTip = tooltip;
            // Disabled WPF controls hide their tooltips by default. ShowOnDisabled lets the user
            // still see why each button is greyed out.
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(BtnSave, true);
            BtnImport.IsEnabled = false;
            BtnImport.ToolTip = tooltip;
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(BtnImport, true);
            BtnExport.IsEnabled = false;
            BtnExport.ToolTip = tooltip;
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(BtnExport, true);
            BtnSaveMonitorLayout.IsEnabled = false;
            BtnSaveMonitorLayout.ToolTip = tooltip;
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(BtnSaveMonitorLayout, true);
        }

        // Binding to the caller's collection makes later adds and removes on _apps appear in the
        // list with no manual refresh.
        AppListBox.ItemsSource = _apps;

        // Assigning these values raises Checked and TextChanged events. Without suppression,
        // GeneralField_Changed would write back and call StartupService, and VrField_Changed would
        // save the file.
        _suppressEvents = true;
        TxtGlobalDelay.Text            = settings.GlobalLaunchDelaySeconds.ToString();
        TxtLogFolder.Text              = settings.LogFolder;
        ChkMinToTray.IsChecked         = settings.MinimiseToTray;
        ChkRememberPos.IsChecked       = settings.RememberWindowPosition;
        ChkSplash.IsChecked            = settings.ShowSplash;
        ChkStartWithWindows.IsChecked  = settings.StartWithWindows;
        ChkClearShaderCache.IsChecked  = settings.ClearShaderCacheOnLaunch;
        ChkShowComPorts.IsChecked      = settings.ShowComPortsPanel;
        LoadVrSettings();
        _suppressEvents = false;
        // These refreshes only rebind list sources and do not go through the field handlers, so
        // they run after suppression ends.
        RefreshProfileList();
        RefreshComPortList();
        RefreshRestoreList();

        // Suppressed so that filling the monitor fields does not run MonitorField_Changed with the
        // values it is reading from.
        _suppressEvents = true;
        TxtMonitorConfigPath.Text            = settings.MonitorConfigPath;
        ChkAutoRestoreMonitors.IsChecked     = settings.RestoreMonitorLayoutOnLaunch;
        // Shows the live layout of the connected monitors, not the contents of the saved file.
        TxtMonitorStatus.Text                = MonitorService.GetCurrentLayoutSummary();
        _suppressEvents = false;

        // Initialize kneeboard tab
        InitKneeboardTab();

        // Populate version info from assembly
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // Only Major.Minor.Build are shown and the revision is dropped. If the version is null,
        // the labels keep their XAML text.
        if (version is not null)
        {
            TxtHelpVersion.Text = $"Version {version.Major}.{version.Minor}.{version.Build}";
            TxtHelpCopyright.Text = $"Go/No-Go Systems v{version.Major}.{version.Minor}.{version.Build} — © 2026 Northwind Labs. All rights reserved.";
        }

        // Switch to a specific tab if requested
        if (startTab > 0)
            SettingsTabs.SelectedIndex = startTab;

        // Select a specific application in the list if requested
        if (selectAppIndex >= 0 && selectAppIndex < _apps.Count)
            AppListBox.SelectedIndex = selectAppIndex;
    }

    #region Apps

    /// <summary>
    /// The new entry goes into both lists and is then selected. That selection raises
    /// SelectionChanged, which loads its defaults into the edit form.
    /// </summary>
    private void AddApp_Click(object sender, RoutedEventArgs e)
    {
        var app = new AppEntry { Name = "New App" };
        _apps.Add(app);
        _profile.Apps.Add(app);
        AppListBox.SelectedItem = app;
    }

    /// <summary>
    /// Needs a selection and a Yes answer. The entry is then removed from both the bound list and
    /// the profile list.
    /// </summary>
    private void RemoveApp_Click(object sender, RoutedEventArgs e)
    {
        if (AppListBox.SelectedItem is not AppEntry selected) return;
        if (MessageBox.Show($"Remove \"{selected.Name}\"?", "Confirm Remove",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _apps.Remove(selected);
        _profile.Apps.Remove(selected);
    }

    /// <summary>
    /// Swaps the selected app with the one above it. Index 0 (already first) and -1 (no selection)
    /// return early. Move shifts the bound list, and the profile list gets a matching
    /// remove-then-insert. For example, idx 2 goes to 1 and the item at 1 goes to 2 in both lists.
    /// </summary>
    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        int idx = AppListBox.SelectedIndex;
        if (idx <= 0) return;
        _apps.Move(idx, idx - 1);
        var item = _profile.Apps[idx];
        _profile.Apps.RemoveAt(idx);
        _profile.Apps.Insert(idx - 1, item);
        // Reselects the moved item at its new index, so repeated clicks keep moving the same app.
        AppListBox.SelectedIndex = idx - 1;
    }

    /// <summary>
    /// Jumps to the edit tab only when the double-click left a real entry selected.
    /// </summary>
    private void AppListBox_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (AppListBox.SelectedItem is AppEntry)
            EditTab.IsSelected = true;
    }

    /// <summary>
    /// Mirror of MoveUp_Click. The guard rejects no selection and the last item, idx == Count - 1.
    /// With 3 apps, idx 1 becomes 2, and idx 2 stays where it is.
    /// </summary>
    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        int idx = AppListBox.SelectedIndex;
        if (idx < 0 || idx >= _apps.Count - 1) return;
        _apps.Move(idx, idx + 1);
        var item = _profile.Apps[idx];
        _profile.Apps.RemoveAt(idx);
        _profile.Apps.Insert(idx + 1, item);
        AppListBox.SelectedIndex = idx + 1;
    }

    /// <summary>
    /// Adds, with auto-launch on, each found executable whose path is not already in the list
    /// (compared ignoring case). When nothing is found, a hint lists the places checked.
    /// </summary>
    private void DetectDCS_Click(object sender, RoutedEventArgs e)
    {
        var candidates = ScanForDCS();

        if (candidates.Count == 0)
        {
            MessageBox.Show(
                "DCS World installation not found.\n\nChecked:\n" +
                "• Program Files\\Eagle Dynamics\\DCS World\n" +
                "• Program Files\\Eagle Dynamics\\DCS World OpenBeta\n" +
                "• Windows Registry (DCS install path)\n\n" +
                "You can add it manually using the + Add button and Browse.",
                "Detect DCS", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        int added = 0;
        foreach (var (name, path) in candidates)
        {
            // The duplicate check compares against the whole bound list, so an executable the user
            // already added by hand is not added twice.
            bool alreadyExists = _apps.Any(a =>
                a.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
            if (!alreadyExists)
            {
                var app = new AppEntry { Name = name, Path = path, AutoLaunch = true };
                _apps.Add(app);
                _profile.Apps.Add(app);
                added++;
            }
        }

        // The success message lists every candidate found, including ones skipped as duplicates.
        // The count covers only the entries actually added.
        if (added > 0)
            MessageBox.Show(
                $"Found and added {added} DCS installation(s).\n\n" +
                string.Join("\n", candidates.Select(f => $"• {f.name}: {f.path}")),
                "DCS Detected", MessageBoxButton.OK, MessageBoxImage.Information);
        else
            MessageBox.Show("DCS was found but is already in your app list.",
                "DCS Detected", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Builds (display name, exe path) pairs from two sources. First it tries fixed relative paths
    /// on every ready drive, then the install folders stored in a registry value named Path under
    /// four keys, in LocalMachine then in CurrentUser. An entry gets the beta display name when its
    /// relative path or key contains "OpenBeta".
    /// </summary>
    private static List<(string name, string path)> ScanForDCS()
    {
        var found   = new List<(string name, string path)>();
        // Only drives that report ready are probed, so empty removable drives are passed over.
        var drives  = DriveInfo.GetDrives().Where(d => d.IsReady);

        var subPaths = new[]
        {
            @"Program Files\Eagle Dynamics\DCS World\bin\DCS.exe",
            @"Program Files\Eagle Dynamics\DCS World OpenBeta\bin\DCS.exe",
            @"DCS World\bin\DCS.exe",
            @"DCS World OpenBeta\bin\DCS.exe",
            @"Games\DCS World\bin\DCS.exe",
            @"Eagle Dynamics\DCS World\bin\DCS.exe"
        };

        foreach (var drive in drives)
        {
            foreach (var sub in subPaths)
            {
                // drive.Name is a root such as C:\, so Combine produces a full path on that drive,
                // for example C:\Games\… under the third pattern.
                var exe = Path.Combine(drive.Name, sub);
                var isOpenBeta = sub.Contains("OpenBeta");
                var name = isOpenBeta ? "DCS World (OpenBeta)" : "DCS World";
                if (File.Exists(exe))
                    found.Add((name, exe));
            }
        }

        // Registry — reads the install path DCS wrote at setup
        try
        {
            var registryKeys = new[]
            {
                @"SOFTWARE\Eagle Dynamics\DCS World",
                @"SOFTWARE\Eagle Dynamics\DCS World OpenBeta",
                @"SOFTWARE\WOW6432Node\Eagle Dynamics\DCS World",
                @"SOFTWARE\WOW6432Node\Eagle Dynamics\DCS World OpenBeta"
            };

            // Check both HKLM and HKCU
            foreach (var keyPath in registryKeys)
            {
                // OpenSubKey returns null for a missing key. The ?. chain turns that into a null
                // installDir and a skip, and using var disposes each key at the end of its
                // iteration.
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath);
                var installDir = key?.GetValue("Path")?.ToString();
                if (string.IsNullOrEmpty(installDir)) continue;
                // The stored value is treated as the install root, with the executable expected in
                // its bin subfolder.
                var exePath = Path.Combine(installDir, "bin", "DCS.exe");
                // Unlike the drive scan, the registry steps skip a path already found, so an
                // install found both ways is listed once.
                if (File.Exists(exePath) && !found.Any(f =>
                    f.path.Equals(exePath, StringComparison.OrdinalIgnoreCase)))
                {
                    var name = keyPath.Contains("OpenBeta") ? "DCS World (OpenBeta)" : "DCS World";
                    found.Add((name, exePath));
                }
            }

            // Also check HKCU
            foreach (var keyPath in registryKeys)
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath);
                var installDir = key?.GetValue("Path")?.ToString();
                if (string.IsNullOrEmpty(installDir)) continue;
                var exePath = Path.Combine(installDir, "bin", "DCS.exe");
                if (File.Exists(exePath) && !found.Any(f =>
                    f.path.Equals(exePath, StringComparison.OrdinalIgnoreCase)))
                {
                    var name = keyPath.Contains("OpenBeta") ? "DCS World (OpenBeta)" : "DCS World";
                    found.Add((name, exePath));
                }
            }
        }
        catch { }

        return found;
    }

    /// <summary>
    /// With no AppEntry selected, the form is hidden and a hint is shown. Otherwise every field is
    /// filled under suppression. Without it, setting TxtName would run EditField_Changed while
    /// TxtPath still held the previous app's path, and that stale value would be written into the
    /// newly selected app.
    /// </summary>
    private void AppListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (AppListBox.SelectedItem is not AppEntry app)
        {
            EditForm.Visibility      = Visibility.Collapsed;
            NoSelectionHint.Visibility = Visibility.Visible;
            return;
        }

        _suppressEvents = true;
        TxtName.Text          = app.Name;
        TxtPath.Text          = app.Path;
        TxtArgs.Text          = app.Arguments;
        TxtDelay.Text         = app.StartupDelaySeconds.ToString();
        // Joined with ", ", which is the inverse of the comma split in EditField_Changed.
        TxtProcessNames.Text  = string.Join(", ", app.ProcessNames);
        TxtHeliosProfile.Text = app.HeliosProfile;
        ChkAdmin.IsChecked    = app.RunAsAdmin;
        ChkHidden.IsChecked   = app.RunHidden;
        ChkAuto.IsChecked     = app.AutoLaunch;
        ChkMinimise.IsChecked = app.MinimiseAfterLaunch;
        ChkForceNoAdmin.IsChecked = app.ForceNoAdmin;
        EditForm.Visibility        = Visibility.Visible;
        NoSelectionHint.Visibility = Visibility.Collapsed;
        _suppressEvents = false;
    }

    /// <summary>
    /// On any change, copies the whole form into the selected app, not just the field that changed.
    /// </summary>
    private void EditField_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressEvents) return;
        if (AppListBox.SelectedItem is not AppEntry app) return;
        app.Name           = TxtName.Text;
        app.Path           = TxtPath.Text;
        app.Arguments      = TxtArgs.Text;
        app.HeliosProfile  = TxtHeliosProfile.Text;
        app.RunAsAdmin     = ChkAdmin.IsChecked == true;
        app.RunHidden      = ChkHidden.IsChecked == true;
        app.AutoLaunch     = ChkAuto.IsChecked == true;
        app.MinimiseAfterLaunch = ChkMinimise.IsChecked == true;
        app.ForceNoAdmin   = ChkForceNoAdmin.IsChecked == true;
        // A non-numeric delay keeps the previous value instead of resetting it. Negative numbers
        // parse and are stored as they are.
        if (int.TryParse(TxtDelay.Text, out int d)) app.StartupDelaySeconds = d;
        // Splits on commas, trimming each part and dropping empty ones. For example, " a.exe, ,b "
        // becomes ["a.exe", "b"].
        app.ProcessNames   = [.. TxtProcessNames.Text.Split(',',
                                StringSplitOptions.RemoveEmptyEntries |
                                StringSplitOptions.TrimEntries)];
        // Forces the list to re-read its items, so edits such as a new name show up in the row
        // text.
        AppListBox.Items.Refresh();
    }

    private void BrowsePath_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title  = "Select executable or script",
            Filter = "All supported|*.exe;*.bat;*.cmd;*.ps1" +
                     "|Executables|*.exe|Batch files|*.bat;*.cmd" +
                     "|PowerShell scripts|*.ps1|All files|*.*"
        };
        // The explicit call copies the chosen file into the selected app straight away.
        if (dlg.ShowDialog() == true) { TxtPath.Text = dlg.FileName; EditField_Changed(sender, e); }
    }

    private void BrowseHelios_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title  = "Select profile to autorun on launch",
            Filter = "Profile files|*.hpf;*.helios16;*.xml;*.json|All files|*.*"
        };
        // As with the path browse, the chosen profile file is pushed into the app immediately.
        if (dlg.ShowDialog() == true) { TxtHeliosProfile.Text = dlg.FileName; EditField_Changed(sender, e); }
    }

    /// <summary>
    /// Runs the selected app once, skipping its configured startup delay. It is async so the window
    /// stays responsive while the launch is awaited.
    /// </summary>
    private async void TestLaunch_Click(object sender, RoutedEventArgs e)
    {
        if (AppListBox.SelectedItem is not AppEntry app) return;
        LogService.Info($"[Test Launch] {app.Name}");
        await LaunchService.LaunchAsync(app, ignoreDelay: true);
    }

    #endregion

    #region VR Settings

    /// <summary>
    /// Copies the profile's VR flags into the checkboxes. Callers wrap it in _suppressEvents,
    /// because otherwise VrField_Changed would fire and save the file.
    /// </summary>
    private void LoadVrSettings()
    {
        ChkApplyVrSetting.IsChecked = _profile.ApplyDcsVrSetting;
        ChkVrEnabled.IsChecked      = _profile.DcsVrEnabled;
        UpdateVrStatusText();
    }

    /// <summary>
    /// Unlike most field handlers, this one writes the whole settings file straight away.
    /// </summary>
    private void VrField_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressEvents) return;
        _profile.ApplyDcsVrSetting = ChkApplyVrSetting.IsChecked == true;
        _profile.DcsVrEnabled      = ChkVrEnabled.IsChecked == true;
        UpdateVrStatusText();
        ConfigService.Save(_settings);
    }

    /// <summary>
    /// Covers three cases: the option is not applied and the game keeps its own value, it is
    /// applied with VR on, or it is applied with VR off. DcsVrEnabled matters only when
    /// ApplyDcsVrSetting is true.
    /// </summary>
    private void UpdateVrStatusText()
    {
        if (!_profile.ApplyDcsVrSetting)
            TxtVrStatus.Text = "VR setting will not be changed — DCS will use its current options.lua value.";
        else if (_profile.DcsVrEnabled)
            TxtVrStatus.Text = $"Profile \"{_profile.Name}\" → DCS will launch in VR mode.";
        else
            TxtVrStatus.Text = $"Profile \"{_profile.Name}\" → DCS will launch in Monitor mode.";
    }

    #endregion

    #region Profiles

    /// <summary>
    /// Clearing ItemsSource before assigning the same collection makes the list regenerate its
    /// items, so adds, removes and in-place renames show.
    /// </summary>
    private void RefreshProfileList()
    {
        ProfileList.ItemsSource = null;
        ProfileList.ItemsSource = _settings.Profiles;
    }

    /// <summary>
    /// Names are trimmed and must be unique ignoring case. For example, " Night " becomes "Night"
    /// and is refused if "night" exists. The new profile starts empty, is not made active, and is
    /// saved at once.
    /// </summary>
    private void AddProfile_Click(object sender, RoutedEventArgs e)
    {
        var name = TxtNewProfileName.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            System.Windows.MessageBox.Show("Enter a name for the new profile.", "Add Profile",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        if (_settings.Profiles.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            System.Windows.MessageBox.Show($"A profile named '{name}' already exists.", "Add Profile",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        _settings.Profiles.Add(new LaunchProfile { Name = name });
        TxtNewProfileName.Text = "";
        RefreshProfileList();
        ConfigService.Save(_settings);
    }

    private void RenameProfile_Click(object sender, RoutedEventArgs e)
    {
        // The profile comes from the clicked button's Tag, so the handler works on whichever row
        // was clicked, not on the list selection.
        if (sender is not System.Windows.Controls.Button btn || btn.Tag is not LaunchProfile profile) return;

        var input = Microsoft.VisualBasic.Interaction.InputBox(
            "Enter new name for this profile:", "Rename Profile", profile.Name);

        // Empty input, which includes a cancelled InputBox because it returns an empty string, and
        // an unchanged name both leave things as they are.
        if (string.IsNullOrWhiteSpace(input) || input == profile.Name) return;
        // The uniqueness check skips the profile itself, so changing only the letter case of its
        // own name is allowed.
        if (_settings.Profiles.Any(p => p != profile && p.Name.Equals(input, StringComparison.OrdinalIgnoreCase)))
        {
            System.Windows.MessageBox.Show($"A profile named '{input}' already exists.", "Rename Profile",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The active profile is tracked by name, so ActiveProfileName is moved to the new name
        // before the profile is renamed.
        if (_settings.ActiveProfileName == profile.Name)
            _settings.ActiveProfileName = input;
        profile.Name = input;
        RefreshProfileList();
        ConfigService.Save(_settings);
    }

    private void DeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        // Refuses to delete the last profile, so at least one always remains.
        if (sender is not System.Windows.Controls.Button btn || btn.Tag is not LaunchProfile profile) return;
        if (_settings.Profiles.Count <= 1)
        {
            System.Windows.MessageBox.Show("You must have at least one profile.", "Delete Profile",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        var confirm = System.Windows.MessageBox.Show(
            $"Delete profile '{profile.Name}' and all its apps/ports/restore entries?\n\nThis cannot be undone.",
            "Delete Profile", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        _settings.Profiles.Remove(profile);
        if (_settings.ActiveProfileName == profile.Name)
        {
            // Profiles[0] must exist, because the count was at least two before the removal.
            _settings.ActiveProfileName = _settings.Profiles[0].Name;
            _profile = _settings.GetActiveProfile();
            // Reload apps collection
            _apps.Clear();
            // _apps is refilled in place rather than replaced, so the caller's reference and the
            // list box binding stay valid. VR, COM and restore views are then reloaded from the
            // new profile.
            foreach (var a in _profile.Apps) _apps.Add(a);
            _suppressEvents = true;
            LoadVrSettings();
            _suppressEvents = false;
            RefreshComPortList();
            RefreshRestoreList();
        }
        RefreshProfileList();
        ConfigService.Save(_settings);
    }

    #endregion

    #region General

    /// <summary>
    /// Copies every general control into settings on any change. If the delay text is not an
    /// integer, the old value is kept. StartupService is called on each change, not only when the
    /// start-with-Windows box toggles.
    /// </summary>
    private void GeneralField_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressEvents) return;
        if (int.TryParse(TxtGlobalDelay.Text, out int delay))
            _settings.GlobalLaunchDelaySeconds = delay;
        _settings.LogFolder               = TxtLogFolder.Text;
        _settings.MinimiseToTray          = ChkMinToTray.IsChecked == true;
        _settings.RememberWindowPosition  = ChkRememberPos.IsChecked == true;
        _settings.ShowSplash              = ChkSplash.IsChecked == true;
        _settings.StartWithWindows        = ChkStartWithWindows.IsChecked == true;
        _settings.ClearShaderCacheOnLaunch = ChkClearShaderCache.IsChecked == true;
        _settings.ShowComPortsPanel       = ChkShowComPorts.IsChecked == true;
        StartupService.SetStartWithWindows(_settings.StartWithWindows);
    }

    #endregion

    #region COM Ports

    private void AddComPort_Click(object sender, RoutedEventArgs e)
    {
        // Only positive integers are accepted, so "0" and text such as "COM3" are refused with a
        // hint.
        if (!int.TryParse(TxtNewPortNum.Text.Trim(), out int portNum) || portNum <= 0)
        {
            System.Windows.MessageBox.Show(
                "Enter a valid port number (e.g. 3, 4, 5).",
                "Invalid Port", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Port numbers are unique within the profile. The label may be left empty.
        if (_profile.ComPortConfigs.Any(c => c.Port == portNum))
        {
            System.Windows.MessageBox.Show(
                $"COM{portNum} is already configured.",
                "Duplicate Port", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        var label = TxtNewPortLabel.Text.Trim();
        _profile.ComPortConfigs.Add(new ComPortConfig { Port = portNum, Label = label });
        TxtNewPortNum.Text   = "";
        TxtNewPortLabel.Text = "";
        RefreshComPortList();
    }

    private void RemoveComPort_Click(object sender, RoutedEventArgs e)
    {
        // The entry comes from the row button's Tag, which points at the stored ComPortConfig
        // object.
        if (sender is not System.Windows.Controls.Button btn || btn.Tag is not ComPortConfig config) return;
        _profile.ComPortConfigs.Remove(config);
        RefreshComPortList();
    }

    private void ComPortLabel_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
    }

    /// <summary>
    /// Shows a port-sorted copy, so the displayed order never rearranges the stored list. The copy
    /// holds the same objects, which is why Remove can find a config by its Tag.
    /// </summary>
    private void RefreshComPortList()
    {
        ComPortList.ItemsSource = null;
        ComPortList.ItemsSource = _profile.ComPortConfigs.OrderBy(c => c.Port).ToList();
        TxtNoPortsHint.Visibility = _profile.ComPortConfigs.Count == 0
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }

    private void ClearAllComPorts_Click(object sender, RoutedEventArgs e)
    {
        // With nothing configured it returns at once, without a prompt.
        if (_profile.ComPortConfigs.Count == 0) return;
        var result = System.Windows.MessageBox.Show(
            $"This will remove all {_profile.ComPortConfigs.Count} configured COM port(s).\n\nAre you sure?",
            "Clear All COM Ports",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        if (result != System.Windows.MessageBoxResult.Yes) return;
        _profile.ComPortConfigs.Clear();
        RefreshComPortList();
    }

    /// <summary>
    /// Stores the raw names for AddAllDetectedPorts_Click and shows them marked when already
    /// configured. The sort is by string, so COM10 comes before COM2.
    /// </summary>
    private void ScanComPorts_Click(object sender, RoutedEventArgs e)
    {
        _detectedPorts = ComPortService.GetAvailablePorts();

        if (_detectedPorts.Length == 0)
        {
            TxtDetectedPorts.Text = "No COM ports detected. Check your USB connections.";
            return;
        }

        var display = new List<string>();
        foreach (var port in _detectedPorts.OrderBy(p => p))
        {
            // Removing "COM" turns "COM7" into 7. A name that does not parse becomes 0, which
            // never matches a configured port because ports must be positive.
            var num = int.TryParse(port.Replace("COM", ""), out int n) ? n : 0;
            var already = _profile.ComPortConfigs.Any(c => c.Port == num);
            display.Add(already ? $"{port} (already added)" : port);
        }

        TxtDetectedPorts.Text = string.Join("  ·  ", display);
    }

    /// <summary>
    /// Uses the last scan rather than a fresh one. Names that do not give a positive number, and
    /// ports already configured, are skipped, and new ports get no label.
    /// </summary>
    private void AddAllDetectedPorts_Click(object sender, RoutedEventArgs e)
    {
        if (_detectedPorts.Length == 0)
        {
            System.Windows.MessageBox.Show(
                "Click Scan first to detect available COM ports.",
                "Detect Ports", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        int added = 0;
        foreach (var port in _detectedPorts)
        {
            if (!int.TryParse(port.Replace("COM", ""), out int num) || num <= 0) continue;
            if (_profile.ComPortConfigs.Any(c => c.Port == num)) continue;
            _profile.ComPortConfigs.Add(new ComPortConfig { Port = num });
            added++;
        }

        // The list is refreshed even when nothing was added, and the status line reports the
        // outcome.
        RefreshComPortList();
        if (added > 0)
            TxtDetectedPorts.Text = $"Added {added} new port(s). Give them labels above to identify your hardware.";
        else
            TxtDetectedPorts.Text = "All detected ports are already configured.";
    }

    #endregion

    #region File Restore

    private void AddRestoreEntry_Click(object sender, RoutedEventArgs e)
    {
        var name   = TxtRestoreName.Text.Trim();
        var backup = TxtRestoreBackup.Text.Trim();
        var target = TxtRestoreTarget.Text.Trim();

        // All three trimmed fields are required. The paths are not checked for existence here.
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(backup) || string.IsNullOrEmpty(target))
        {
            System.Windows.MessageBox.Show(
                "Please fill in all three fields: Name, Backup path, and Target path.",
                "Missing Fields", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        _profile.FileRestoreEntries.Add(new FileRestoreEntry
        {
            Name       = name,
            BackupPath = backup,
            TargetPath = target
        });

        TxtRestoreName.Text   = "";
        TxtRestoreBackup.Text = "";
        TxtRestoreTarget.Text = "";
        RefreshRestoreList();
    }

    private void RemoveRestoreEntry_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button btn || btn.Tag is not FileRestoreEntry entry) return;
        _profile.FileRestoreEntries.Remove(entry);
        RefreshRestoreList();
    }

    private void BrowseRestoreBackup_Click(object sender, RoutedEventArgs e)
    {
        // Only fills the text box. The entry itself is created by the Add button.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title  = "Select your custom/modified backup file",
            Filter = "All files|*.*|Lua files|*.lua|Config files|*.cfg;*.json;*.xml"
        };
        if (dlg.ShowDialog() == true)
            TxtRestoreBackup.Text = dlg.FileName;
    }

    private void BrowseRestoreTarget_Click(object sender, RoutedEventArgs e)
    {
        // As with the backup browse, this only fills the field.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title  = "Select the DCS target file location",
            Filter = "All files|*.*|Lua files|*.lua|Config files|*.cfg;*.json;*.xml"
        };
        if (dlg.ShowDialog() == true)
            TxtRestoreTarget.Text = dlg.FileName;
    }

    /// <summary>
    /// Rebinds through null so the list regenerates after the entries change.
    /// </summary>
    private void RefreshRestoreList()
    {
        RestoreFileList.ItemsSource = null;
        RestoreFileList.ItemsSource = _profile.FileRestoreEntries;
        TxtNoRestoreHint.Visibility = _profile.FileRestoreEntries.Count == 0
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }

    #endregion

    #region Monitor Config

    /// <summary>
    /// Updates settings in memory only. Nothing is saved here.
    /// </summary>
    private void MonitorField_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressEvents) return;
        _settings.MonitorConfigPath        = TxtMonitorConfigPath.Text;
        _settings.RestoreMonitorLayoutOnLaunch = ChkAutoRestoreMonitors.IsChecked == true;
    }

    private void BrowseMonitorConfig_Click(object sender, RoutedEventArgs e)
    {
        // A save dialog is used so the user can name a file that does not exist yet. Save Monitor
        // Layout writes it.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title      = "Select monitor config file location",
            Filter     = "JSON files|*.json|All files|*.*",
            FileName   = "monitor-layout.json"
        };
        if (dlg.ShowDialog() == true)
        {
            TxtMonitorConfigPath.Text = dlg.FileName;
            MonitorField_Changed(sender, e);
        }
    }

    private void SaveMonitorLayout_Click(object sender, RoutedEventArgs e)
    {
        // An empty path falls back to a file in the application's base directory. It is recorded
        // in settings through MonitorField_Changed before the layout is written.
        if (string.IsNullOrWhiteSpace(TxtMonitorConfigPath.Text))
        {
            var defaultPath = System.IO.Path.Combine(AppContext.BaseDirectory, "monitor-layout.json");
            TxtMonitorConfigPath.Text = defaultPath;
            MonitorField_Changed(sender, e);
        }

        if (MonitorService.SaveConfig(TxtMonitorConfigPath.Text))
        {
            // The status line and the message both show the live summary, taken after a successful
            // save.
            TxtMonitorStatus.Text = $"✅ Layout saved — {MonitorService.GetCurrentLayoutSummary()}";
            MessageBox.Show(
                $"Monitor layout saved.\n\n{MonitorService.GetCurrentLayoutSummary()}",
                "Monitor Layout", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            TxtMonitorStatus.Text = "❌ Save failed — check the log.";
            MessageBox.Show("Failed to save monitor layout. Check the log for details.",
                "Monitor Layout", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RestoreMonitorLayout_Click(object sender, RoutedEventArgs e)
    {
        // Refuses to restore unless the configured file exists.
        if (string.IsNullOrWhiteSpace(TxtMonitorConfigPath.Text) || !File.Exists(TxtMonitorConfigPath.Text))
        {
            MessageBox.Show("No saved config file found. Save your layout first.",
                "Monitor Layout", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (MonitorService.LoadConfig(TxtMonitorConfigPath.Text))
        {
            TxtMonitorStatus.Text = "✅ Layout restored.";
            MessageBox.Show("Monitor layout restored.",
                "Monitor Layout", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            TxtMonitorStatus.Text = "❌ Restore failed — check the log.";
            MessageBox.Show("Failed to restore monitor layout. Check the log for details.",
                "Monitor Layout", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    #endregion

    #region Kneeboard

    /// <summary>
    /// Loads the install path under suppression and tries auto-detection only when none is stored.
    /// It then picks the kneeboard rectangle, enables or disables Apply and Restore, and draws the
    /// map. It is called from the constructor and again after an import.
    /// </summary>
    private void InitKneeboardTab()
    {
        _suppressEvents = true;
        TxtDcsInstallPath.Text = _settings.DcsInstallPath;
        _suppressEvents = false;

        if (string.IsNullOrWhiteSpace(_settings.DcsInstallPath))
        {
            var detected = KneeboardService.DetectDefaultInstallPath();
            if (detected != null)
            {
                TxtDcsInstallPath.Text = detected;
                _settings.DcsInstallPath = detected;
                TxtKneeboardStatus.Text = $"Auto-detected: {detected}";
            }
        }

        // Negative stored coordinates mean no saved position, and size is taken from settings only
        // together with a saved position.
        if (_settings.KneeboardPosX >= 0 && _settings.KneeboardPosY >= 0)
        {
            _kneeboardPosX = _settings.KneeboardPosX;
            _kneeboardPosY = _settings.KneeboardPosY;
            _kneeboardW    = _settings.KneeboardWidth;
            _kneeboardH    = _settings.KneeboardHeight;
        }
        else
        {
            var primary = KneeboardService.GetAllScreens().FirstOrDefault(s => s.IsPrimary);
            if (primary != null)
            {
                // Default position is 50 px in from the primary screen's right edge and flush with
                // its bottom. On a 1920×1080 primary at 0,0 this gives X = 1920 - 550 - 50 = 1320
                // and Y = 1080 - 800 = 280.
                _kneeboardPosX = primary.X + primary.Width - _kneeboardW - 50;
                _kneeboardPosY = primary.Y + primary.Height - _kneeboardH;
            }
        }

        if (!_isLicensed)
        {
            BtnApplyKneeboard.IsEnabled = false;
            BtnApplyKneeboard.ToolTip = "Your 3-day trial has expired. Please activate with a serial key.";
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(BtnApplyKneeboard, true);
        }

        UpdateRestoreButtonState();
        BuildMonitorMap();
    }

    /// <summary>
    /// Rebuilds the canvas from scratch. It draws one rectangle per screen, scaled uniformly inside
    /// 20 units of padding, then the draggable kneeboard rectangle and its label. With no screens
    /// it leaves the canvas empty.
    /// </summary>
    private void BuildMonitorMap()
    {
        MonitorMapCanvas.Children.Clear();

        var screens = KneeboardService.GetAllScreens();
        if (screens.Count == 0) return;

        var (minX, minY, totalW, totalH) = KneeboardService.GetVirtualDesktopBounds();

        // Before layout, ActualWidth and ActualHeight are 0, as during construction, so 780×220 is
        // assumed.
        double canvasW = MonitorMapCanvas.ActualWidth > 0 ? MonitorMapCanvas.ActualWidth : 780;
        double canvasH = MonitorMapCanvas.ActualHeight > 0 ? MonitorMapCanvas.ActualHeight : 220;
        double padding = 20;
        // The smaller ratio keeps the whole desktop visible. For a 3840×1080 desktop on a 780×220
        // canvas: min(740/3840 ≈ 0.193, 180/1080 ≈ 0.167) = 0.167.
        double scale   = Math.Min(
            (canvasW  - padding * 2) / totalW,
            (canvasH - padding * 2) / totalH);

        int monIdx = 1;
        // Screens are numbered 1, 2, … in order of their left edge.
        foreach (var screen in screens.OrderBy(s => s.X))
        {
            // Subtracting minX and minY shifts screens with negative coordinates, such as one left
            // of the primary, into the canvas.
            double rectX = padding + (screen.X - minX) * scale;
            double rectY = padding + (screen.Y - minY) * scale;
            double rectW = screen.Width  * scale;
            double rectH = screen.Height * scale;

            var monRect = new Rectangle
            {
                Width  = rectW,
                Height = rectH,
                Fill   = new SolidColorBrush(Color.FromRgb(22, 22, 37)),
                Stroke = new SolidColorBrush(screen.IsPrimary
                    ? Color.FromRgb(59, 130, 246)
                    : Color.FromRgb(42, 42, 62)),
                StrokeThickness = screen.IsPrimary ? 2 : 1,
                RadiusX = 4,
                RadiusY = 4
            };
            Canvas.SetLeft(monRect, rectX);
            Canvas.SetTop(monRect,  rectY);
            MonitorMapCanvas.Children.Add(monRect);

            var lbl = new System.Windows.Controls.TextBlock
            {
                Text       = $"{monIdx}",
                FontSize   = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139))
            };
            Canvas.SetLeft(lbl, rectX + rectW / 2 - 5);
            Canvas.SetTop(lbl,  rectY + rectH / 2 - 10);
            MonitorMapCanvas.Children.Add(lbl);

            var resLbl = new System.Windows.Controls.TextBlock
            {
                Text       = $"{screen.Width}×{screen.Height}",
                FontSize   = 9,
                Foreground = new SolidColorBrush(Color.FromRgb(74, 74, 96))
            };
            Canvas.SetLeft(resLbl, rectX + rectW / 2 - 25);
            Canvas.SetTop(resLbl,  rectY + rectH / 2 + 8);
            MonitorMapCanvas.Children.Add(resLbl);

            if (screen.IsPrimary)
            {
                var primaryLbl = new System.Windows.Controls.TextBlock
                {
                    Text       = "PRIMARY",
                    FontSize   = 8,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(59, 130, 246))
                };
                Canvas.SetLeft(primaryLbl, rectX + 6);
                Canvas.SetTop(primaryLbl,  rectY + 4);
                MonitorMapCanvas.Children.Add(primaryLbl);
            }

            monIdx++;
        }

        // Minimum sizes of 30×40 keep the rectangle big enough to grab at small scales. 550 px at
        // 0.167 is about 92, so normally the minimum is not reached.
        double kneeW = Math.Max(_kneeboardW * scale, 30);
        double kneeH = Math.Max(_kneeboardH * scale, 40);

        _kneeboardRect = new Rectangle
        {
            Width  = kneeW,
            Height = kneeH,
            Fill   = new SolidColorBrush(Color.FromRgb(20, 80, 40)),
            Stroke = new SolidColorBrush(Color.FromRgb(74, 222, 128)),
            StrokeThickness = 2,
            RadiusX = 4,
            RadiusY = 4,
            Cursor  = System.Windows.Input.Cursors.Hand
        };

        double kneeX = padding + (_kneeboardPosX - minX) * scale;
        double kneeY = padding + (_kneeboardPosY - minY) * scale;
        // Keeps the rectangle within the scaled desktop area, even if stored coordinates point off
        // every screen.
        kneeX = Math.Clamp(kneeX, padding, padding + totalW * scale - kneeW);
        kneeY = Math.Clamp(kneeY, padding, padding + totalH * scale - kneeH);

        Canvas.SetLeft(_kneeboardRect, kneeX);
        Canvas.SetTop(_kneeboardRect,  kneeY);
        MonitorMapCanvas.Children.Add(_kneeboardRect);

        // IsHitTestVisible is false so the label does not intercept clicks meant for the
        // rectangle.
        var kneeLbl = new System.Windows.Controls.TextBlock
        {
            Text       = "KB",
            FontSize   = 11,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Colors.Black),
            IsHitTestVisible = false
        };
        Canvas.SetLeft(kneeLbl, kneeX + kneeW / 2 - 8);
        Canvas.SetTop(kneeLbl,  kneeY + kneeH / 2 - 8);
        MonitorMapCanvas.Children.Add(kneeLbl);

        MonitorMapCanvas.MouseLeftButtonDown += KneeboardCanvas_MouseDown;
        MonitorMapCanvas.MouseMove           += KneeboardCanvas_MouseMove;
        MonitorMapCanvas.MouseLeftButtonUp   += KneeboardCanvas_MouseUp;

        UpdateKneeboardReadout();
    }

    /// <summary>
    /// Hit-tests by comparing the pointer with the rectangle's Canvas.Left/Top and size, not by
    /// event source. Capturing the mouse keeps move and up events arriving if the pointer leaves
    /// the canvas mid-drag.
    /// </summary>
    private void KneeboardCanvas_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_kneeboardRect == null) return;
        var pos    = e.GetPosition(MonitorMapCanvas);
        var rectPos = new Point(Canvas.GetLeft(_kneeboardRect), Canvas.GetTop(_kneeboardRect));
        if (pos.X >= rectPos.X && pos.X <= rectPos.X + _kneeboardRect.Width &&
            pos.Y >= rectPos.Y && pos.Y <= rectPos.Y + _kneeboardRect.Height)
        {
            _isDraggingKneeboard = true;
            _dragOffset          = new Point(pos.X - rectPos.X, pos.Y - rectPos.Y);
            MonitorMapCanvas.CaptureMouse();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Moves the rectangle within the canvas and drags its label along. It converts the new
    /// position back to desktop pixels and writes position and size into settings in memory.
    /// </summary>
    private void KneeboardCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_isDraggingKneeboard || _kneeboardRect == null) return;

        var pos  = e.GetPosition(MonitorMapCanvas);
        double newX = Math.Clamp(pos.X - _dragOffset.X, 0, MonitorMapCanvas.ActualWidth  - _kneeboardRect.Width);
        double newY = Math.Clamp(pos.Y - _dragOffset.Y, 0, MonitorMapCanvas.ActualHeight - _kneeboardRect.Height);

        Canvas.SetLeft(_kneeboardRect, newX);
        Canvas.SetTop(_kneeboardRect,  newY);

        // The label is found by its text "KB", since no field refers to it.
        foreach (var child in MonitorMapCanvas.Children)
            if (child is System.Windows.Controls.TextBlock txt && txt.Text == "KB")
            {
                Canvas.SetLeft(txt, newX + _kneeboardRect.Width  / 2 - 8);
                Canvas.SetTop(txt,  newY + _kneeboardRect.Height / 2 - 8);
                break;
            }

        var (minX, minY, totalW, totalH) = KneeboardService.GetVirtualDesktopBounds();
        double padding = 20;
        double canvasW = MonitorMapCanvas.ActualWidth  > 0 ? MonitorMapCanvas.ActualWidth  : 780;
        double canvasH = MonitorMapCanvas.ActualHeight > 0 ? MonitorMapCanvas.ActualHeight : 220;
        // Recomputes the same scale as BuildMonitorMap, so the conversion below is its exact
        // inverse, apart from truncation.
        double scale   = Math.Min((canvasW - padding * 2) / totalW, (canvasH - padding * 2) / totalH);

        // Inverse of the map formula, with the int cast truncating. With newX = 120, padding 20,
        // scale 0.167 and minX 0: (120 - 20) / 0.167 ≈ 598 px.
        _kneeboardPosX = (int)((newX - padding) / scale) + minX;
        _kneeboardPosY = (int)((newY - padding) / scale) + minY;

        _settings.KneeboardPosX    = _kneeboardPosX;
        _settings.KneeboardPosY    = _kneeboardPosY;
        _settings.KneeboardWidth   = _kneeboardW;
        _settings.KneeboardHeight  = _kneeboardH;

        UpdateKneeboardReadout();
    }

    private void KneeboardCanvas_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Ends the drag and releases the capture taken on mouse-down. A mouse-up without a drag
        // does nothing.
        if (_isDraggingKneeboard)
        {
            _isDraggingKneeboard = false;
            MonitorMapCanvas.ReleaseMouseCapture();
        }
    }

    private void UpdateKneeboardReadout()
    {
        TxtKneeboardXValue.Text = $"{_kneeboardPosX} px";
        TxtKneeboardYValue.Text = $"{_kneeboardPosY} px";
    }

    /// <summary>
    /// Restore is enabled only when an install path is set and the service reports a backup for it.
    /// The tooltip explains the disabled state.
    /// </summary>
    private void UpdateRestoreButtonState()
    {
        bool hasBackup = !string.IsNullOrWhiteSpace(_settings.DcsInstallPath) &&
                         KneeboardService.HasBackup(_settings.DcsInstallPath);
        BtnRestoreKneeboard.IsEnabled = hasBackup;
        BtnRestoreKneeboard.ToolTip   = hasBackup
            ? "Restore original ViewportHandling.lua"
            : "No backup available";
        if (!hasBackup)
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(BtnRestoreKneeboard, true);
    }

    /// <summary>
    /// Memory only, and skipped while the tab is being filled.
    /// </summary>
    private void KneeboardField_Changed(object sender, RoutedEventArgs e)
    {
        if (!_suppressEvents)
            _settings.DcsInstallPath = TxtDcsInstallPath.Text;
    }

    private void BrowseDcsPath_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description         = "Select your DCS World install folder",
            ShowNewFolderButton = false,
            UseDescriptionForTitle = true
        };

        // The current text seeds the dialog only when it names an existing folder.
        if (!string.IsNullOrWhiteSpace(TxtDcsInstallPath.Text) &&
            Directory.Exists(TxtDcsInstallPath.Text))
            dlg.SelectedPath = TxtDcsInstallPath.Text;

        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            // A folder counts as valid only if ViewportHandling.lua sits at this fixed relative
            // path under it. If it does not, nothing is changed.
            var testPath = System.IO.Path.Combine(dlg.SelectedPath,
                @"Scripts\Aircrafts\_Common\Cockpit\ViewportHandling.lua");
            if (!File.Exists(testPath))
            {
                MessageBox.Show($"Not a valid DCS folder.\n\nExpected:\n{testPath}",
                    "Invalid Path", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            TxtDcsInstallPath.Text        = dlg.SelectedPath;
            _settings.DcsInstallPath      = dlg.SelectedPath;
            TxtKneeboardStatus.Text       = $"Path set: {dlg.SelectedPath}";
        }
    }

    private void AutoDetectDcsPath_Click(object sender, RoutedEventArgs e)
    {
        // When several installs are found, the first is used and the user is told which one.
        var paths = KneeboardService.DetectDcsInstallPaths();
        if (paths.Count == 0)
        {
            MessageBox.Show("Could not find DCS. Please browse manually.",
                "Auto-Detect", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        TxtDcsInstallPath.Text   = paths[0];
        _settings.DcsInstallPath = paths[0];
        TxtKneeboardStatus.Text  = $"Auto-detected: {paths[0]}" +
                                   (paths.Count > 1 ? $" ({paths.Count} found)" : "");
        if (paths.Count > 1)
            MessageBox.Show($"Multiple installs found. Using:\n{paths[0]}",
                "Auto-Detect", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ReadKneeboard_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_settings.DcsInstallPath))
        {
            MessageBox.Show("Set DCS install path first.", "Kneeboard", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A negative x is the service's signal that the file holds no custom position.
        var (x, y, w, h) = KneeboardService.ReadPosition(_settings.DcsInstallPath);
        if (x < 0)
        {
            TxtKneeboardStatus.Text = "No custom position found — using DCS defaults.";
            MessageBox.Show("No custom position found.\nDrag the kneeboard and click Apply.",
                "Read", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Position and size go into both the fields and settings, and the map is then redrawn so
        // the rectangle takes the read size.
        _kneeboardPosX = x; _kneeboardPosY = y;
        _kneeboardW    = w; _kneeboardH     = h;
        _settings.KneeboardPosX   = x; _settings.KneeboardPosY  = y;
        _settings.KneeboardWidth  = w; _settings.KneeboardHeight = h;
        TxtKneeboardStatus.Text   = $"Read: x={x}, y={y}, {w}×{h}";
        BuildMonitorMap();
    }

    private void ApplyKneeboard_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_settings.DcsInstallPath))
        {
            MessageBox.Show("Set DCS install path first.", "Kneeboard", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The file is checked here before the confirmation prompt, so the user is not asked about
        // a file that is not there.
        var luaPath = System.IO.Path.Combine(_settings.DcsInstallPath,
            @"Scripts\Aircrafts\_Common\Cockpit\ViewportHandling.lua");
        if (!File.Exists(luaPath))
        {
            MessageBox.Show($"ViewportHandling.lua not found:\n{luaPath}",
                "Kneeboard", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (MessageBox.Show($"Modify ViewportHandling.lua?\n\nPos: {_kneeboardPosX},{_kneeboardPosY}  Size: {_kneeboardW}×{_kneeboardH}\n\n• Backup created\n• File Restore entry added\n• Restart DCS after\n\nContinue?",
            "Apply Kneeboard", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // _settings is passed to the service along with position and size. On success the restore
        // button state is re-read, since a backup may now exist.
        if (KneeboardService.WritePosition(_settings.DcsInstallPath,
            _kneeboardPosX, _kneeboardPosY, _kneeboardW, _kneeboardH, _settings))
        {
            TxtKneeboardStatus.Text = "✅ Applied — restart DCS. File Restore entry added.";
            UpdateRestoreButtonState();
            MessageBox.Show("Kneeboard position updated!\n\n✅ Original backed up\n✅ File Restore entry added\n\nIf DCS updates overwrite this, Go/No-Go will restore it during Go Flight.\n\nRestart DCS.",
                "Kneeboard", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            TxtKneeboardStatus.Text = "❌ Failed — check log.";
            MessageBox.Show("Failed. DCS may be running or file is read-only.",
                "Kneeboard", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RestoreKneeboard_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_settings.DcsInstallPath))
        {
            MessageBox.Show("Set DCS install path first.", "Kneeboard", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (MessageBox.Show("Restore original ViewportHandling.lua and remove File Restore entry?\n\nDCS will use default kneeboard position.",
            "Restore", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // On success the restore button state is re-read, since the backup may no longer apply.
        if (KneeboardService.RestoreOriginal(_settings.DcsInstallPath, _settings))
        {
            TxtKneeboardStatus.Text = "✅ Original restored. Restart DCS.";
            UpdateRestoreButtonState();
            MessageBox.Show("Restored. File Restore entry removed.\nRestart DCS.",
                "Kneeboard", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
            MessageBox.Show("Failed to restore. Backup may not exist.",
                "Kneeboard", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    #endregion

    #region Import / Export

    private void ExportSettings_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title      = "Export Settings",
            Filter     = "JSON files|*.json|All files|*.*",
            FileName   = "go-nogo-settings.json"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            // Serializes the whole settings object, every profile included, with System.Text.Json.
            // Any write or serialization error is shown in a message instead of propagating.
            var json = System.Text.Json.JsonSerializer.Serialize(_settings,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(dlg.FileName, json);
            MessageBox.Show($"Settings exported to:\n{dlg.FileName}", "Export Complete",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Export failed: {ex.Message}", "Export Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Reads the file with Newtonsoft.Json and migrates it to the profile layout. It then copies
    /// only the imported active profile's apps, COM ports and restore entries into the current
    /// active profile, plus a fixed set of global fields. Other imported profiles are not added,
    /// and nothing is saved here.
    /// </summary>
    private void ImportSettings_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title  = "Import Settings",
            Filter = "JSON files|*.json|All files|*.*"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            var json = File.ReadAllText(dlg.FileName);
            var imported = Newtonsoft.Json.JsonConvert.DeserializeObject<AppSettings>(json);
            if (imported == null)
            {
                MessageBox.Show("Could not parse the settings file.", "Import Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Migration runs before GetActiveProfile so that files in an older layout still yield
            // a profile to import from.
            imported.MigrateToProfiles();
            var activeImported = imported.GetActiveProfile();

            var confirm = MessageBox.Show(
                $"This will replace all current settings with the imported ones:\n\n" +
                $"  • {activeImported.Apps.Count} app(s)\n" +
                $"  • {activeImported.ComPortConfigs.Count} COM port(s)\n" +
                $"  • {activeImported.FileRestoreEntries.Count} restore file(s)\n\n" +
                "Continue?",
                "Import Settings — Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // Apply imported settings
            _profile.Apps.Clear();
            // Both app lists are refilled from the same imported objects, so they keep the same
            // order.
            _apps.Clear();
            foreach (var app in activeImported.Apps)
            {
                _profile.Apps.Add(app);
                _apps.Add(app);
            }
            _settings.GlobalLaunchDelaySeconds   = imported.GlobalLaunchDelaySeconds;
            _settings.MinimiseToTray             = imported.MinimiseToTray;
            _settings.RememberWindowPosition     = imported.RememberWindowPosition;
            _settings.ShowSplash                 = imported.ShowSplash;
            _settings.StartWithWindows           = imported.StartWithWindows;
            _settings.LogFolder                  = imported.LogFolder;
            _settings.Language                   = imported.Language;
            _settings.Edition                    = imported.Edition;
            // The lists are assigned by reference, so the current profile takes over the imported
            // list objects.
            _profile.ComPortConfigs              = activeImported.ComPortConfigs;
            _profile.FileRestoreEntries          = activeImported.FileRestoreEntries;
            _settings.DcsInstallPath             = imported.DcsInstallPath;
            _settings.KneeboardPosX              = imported.KneeboardPosX;
            _settings.KneeboardPosY              = imported.KneeboardPosY;
            _settings.KneeboardWidth             = imported.KneeboardWidth;
            _settings.KneeboardHeight            = imported.KneeboardHeight;

            // Controls are refreshed under suppression so GeneralField_Changed does not fire back
            // into settings.
            _suppressEvents = true;
            TxtGlobalDelay.Text           = _settings.GlobalLaunchDelaySeconds.ToString();
            TxtLogFolder.Text             = _settings.LogFolder;
            ChkMinToTray.IsChecked        = _settings.MinimiseToTray;
            ChkRememberPos.IsChecked      = _settings.RememberWindowPosition;
            ChkSplash.IsChecked           = _settings.ShowSplash;
            ChkStartWithWindows.IsChecked = _settings.StartWithWindows;
            ChkClearShaderCache.IsChecked = _settings.ClearShaderCacheOnLaunch;
            ChkShowComPorts.IsChecked     = _settings.ShowComPortsPanel;
            _suppressEvents = false;

            AppListBox.ItemsSource = _apps;
            RefreshComPortList();
            RefreshRestoreList();
            // Reloads the install path and kneeboard placement from the imported values and
            // redraws the map.
            InitKneeboardTab();

            MessageBox.Show("Settings imported successfully. Click Save to keep them.",
                "Import Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Import failed: {ex.Message}", "Import Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    #endregion

    #region Footer

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Offers an export of a backup copy first. Setting DialogResult then tells OnClosing that
        // the choice is already made.
        var saveResult = CustomDialog.AskYesNo(this,
            "Settings Saved",
            "Your settings have been saved.\n\nWould you like to export a backup copy?",
            "💾");
        if (saveResult)
        {
           ExportSettings_Click(sender, e);
        }
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Closes only if the user confirms discarding. Otherwise the dialog stays open.
        if (!CustomDialog.AskYesNo(this,
            "Discard Changes",
            "Any unsaved changes will be lost.\n\nAre you sure you want to close without saving?",
            "⚠"))
            return;
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Runs for every close, including the title-bar button. If a footer button already set
    /// DialogResult, the close goes ahead. Otherwise a three-way prompt follows: Yes acts like Save
    /// with the export offer, No like Cancel, and any other answer cancels the close.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (DialogResult.HasValue) { base.OnClosing(e); return; }
        var result = CustomDialog.AskYesNoCancel(this,
            "Save Settings?",
            "Do you want to save your changes before closing?",
            "💾");
        if (result == "Yes")
        {
           var saveResult = CustomDialog.AskYesNo(this,
            "Settings Saved",
            "Your settings have been saved.\n\nWould you like to export a backup copy?",
            "💾");
            if (saveResult)
            {
                ExportSettings_Click(this, new RoutedEventArgs());
            }
            DialogResult = true;
        }
        else if (result == "No") { DialogResult = false; }
        else { e.Cancel = true; }
        base.OnClosing(e);
    }

    #endregion
}
