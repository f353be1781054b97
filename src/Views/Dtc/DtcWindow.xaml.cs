/*
 * Code-behind for a window that manages per-aircraft presets: an aircraft combo box fills a preset
 * list, selecting a preset loads it into six editor controls, and saving pushes the editors back
 * into the preset before DtcService writes it. Uploads go through DtcUploadService, either for the
 * whole preset or for the category named by the selected tab's Tag, and always save first. A
 * JoystickListener can trigger a full upload from a bound button; a new binding is captured by
 * polling, and the listener is disposed when the window closes. The _uploading flag stops
 * overlapping uploads from buttons and joystick.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DCSCockpitLauncher.Models.Dtc;
using DCSCockpitLauncher.Services;
using DCSCockpitLauncher.Services.Dtc;
using MessageBox = System.Windows.MessageBox;

namespace DCSCockpitLauncher.Views.Dtc;

/// <summary>
/// DTC presets: pick, edit, save and upload them to DCS (through the GoNogoDTC script),
/// also from a bound joystick button.
/// </summary>
public partial class DtcWindow : Window
{
    /// <summary>
    /// Owned by this window; its ButtonPressed handler uploads the whole preset, and it is stopped
    /// while a new binding is captured.
    /// </summary>
    private readonly JoystickListener _joystick = new();
    /// <summary>
    /// The selected preset that the editors show and SaveCurrent writes into; null when nothing is
    /// selected.
    /// </summary>
    private DtcPreset? _current;
    private bool _uploading;
    /// <summary>
    /// Set on close so the capture loops in BtnBind_Click stop touching the window and the disposed
    /// listener.
    /// </summary>
    private bool _closed;

    public DtcWindow()
    {
        InitializeComponent();

        foreach (var aircraft in Enum.GetValues<DtcAircraft>())
        {
            var item = new ComboBoxItem { Content = DtcAircraftInfo.GetShortName(aircraft), Tag = aircraft };
            CmbAircraft.Items.Add(item);
            // The default aircraft is selected while items are added, so SelectedAircraft has a
            // value before anything reads it.
            if (aircraft == DtcAircraft.FA18C) CmbAircraft.SelectedItem = item; // fills the preset list
        }

        // Joystick presses take the same path as the Upload All button, so the _uploading guard
        // covers them too.
        _joystick.ButtonPressed += async () => await UploadAsync(null);
        Closed += (_, _) => { _closed = true; _joystick.Dispose(); };

        UpdateScriptStatus();
        TxtBinding.Text = _joystick.BindingDescription;
    }

    /// <summary>
    /// Casts the selected item's Tag, which throws if no aircraft is selected; the constructor
    /// avoids that by selecting one.
    /// </summary>
    private DtcAircraft SelectedAircraft => (DtcAircraft)((ComboBoxItem)CmbAircraft.SelectedItem).Tag;

    private void ShowStatus(string text) => TxtStatus.Text = text;

    // ── Presets ──────────────────────────────────────────────

    private void RefreshPresets(string? selectName = null)
    {
        var presets = DtcService.ListPresets(SelectedAircraft);
        LstPresets.ItemsSource = presets;
        // With no name, or a name not found in the list, nothing is selected.
        LstPresets.SelectedItem = presets.FirstOrDefault(p => p.Name == selectName);
    }

    private void CmbAircraft_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshPresets();

    private void LstPresets_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _current = LstPresets.SelectedItem as DtcPreset;
        // The editor tabs are disabled while no preset is selected, so there is nothing to edit
        // without a target.
        EditorTabs.IsEnabled = _current != null;
        if (_current == null) return;

        RadioEditor.LoadPreset(_current);
        WaypointEditor.LoadPreset(_current);
        NavEditor.LoadPreset(_current);
        CmsEditor.LoadPreset(_current);
        SensorsEditor.LoadPreset(_current);
        WeaponsEditor.LoadPreset(_current);
        ShowStatus($"Loaded {_current.Name}.");
    }

    private void BtnNew_Click(object sender, RoutedEventArgs e)
    {
        // An empty name box gives "New Preset"; the new preset is saved at once and then selected
        // by name.
        var name = string.IsNullOrWhiteSpace(TxtNewName.Text) ? "New Preset" : TxtNewName.Text.Trim();
        DtcService.SavePreset(DtcService.CreateDefaultPreset(SelectedAircraft, name));
        // If several presets share the name, the first one in the list is selected.
        RefreshPresets(name);
    }

    /// <summary>Writes the editors into the current preset and saves it; false when there is none.</summary>
    private bool SaveCurrent()
    {
        if (_current == null)
        {
            ShowStatus("Select a preset first.");
            return false;
        }

        // A TextBox still holding focus (e.g. when the joystick triggers) has not pushed its binding yet.
        (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

        // Each editor writes its fields back into _current, the object loaded in
        // LstPresets_SelectionChanged, before the preset is written to disk.
        RadioEditor.SaveToPreset();
        WaypointEditor.SaveToPreset();
        NavEditor.SaveToPreset();
        CmsEditor.SaveToPreset();
        SensorsEditor.SaveToPreset();
        WeaponsEditor.SaveToPreset();
        DtcService.SavePreset(_current);
        return true;
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // _current is non-null here because SaveCurrent returned true.
        if (SaveCurrent()) ShowStatus($"Saved {_current!.Name}.");
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null)
        {
            ShowStatus("Select a preset first.");
            return;
        }
        if (MessageBox.Show($"Delete preset \"{_current.Name}\"?", "Delete preset",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // The name is kept before _current is cleared so the status line can still show it after
        // the list refresh.
        var name = _current.Name;
        bool deleted = DtcService.DeletePreset(_current);
        _current = null;
        RefreshPresets();
        ShowStatus(deleted ? $"Deleted {name}." : $"{name} had no file to delete.");
    }

    // ── Upload ───────────────────────────────────────────────

    /// <summary>Saves, then uploads the current preset: everything (category null) or one category.</summary>
    private async Task UploadAsync(string? category)
    {
        // Returns at once when an upload is running or there is no preset; saving first means the
        // uploaded data matches what is on screen and on disk.
        if (_uploading || !SaveCurrent()) return;
        // Captured so the upload and its status use this preset even if the selection changes
        // while awaiting.
        var preset = _current!;

        // The flag and disabled buttons are set before the first await; the finally restores them
        // even when the upload throws.
        _uploading = true;
        BtnUploadAll.IsEnabled = BtnUploadTab.IsEnabled = false;
        ShowStatus(category == null ? $"Uploading {preset.Name}…" : $"Uploading {category} of {preset.Name}…");
        bool ok;
        try
        {
            ok = category == null
                ? await DtcUploadService.UploadPresetAsync(preset)
                : await DtcUploadService.UploadCategoryAsync(preset, category);
        }
        finally
        {
            _uploading = false;
            BtnUploadAll.IsEnabled = BtnUploadTab.IsEnabled = true;
        }

        ShowStatus(ok
            ? "Upload complete."
            : "Upload failed — check the log / is DCS running with the script installed?");
    }

    private async void BtnUploadAll_Click(object sender, RoutedEventArgs e) => await UploadAsync(null);

    private async void BtnUploadTab_Click(object sender, RoutedEventArgs e)
    {
        // The selected tab's Tag holds the category name; a tab without a string Tag does nothing.
        if ((EditorTabs.SelectedItem as TabItem)?.Tag is string category)
            await UploadAsync(category);
    }

    private async void BtnTest_Click(object sender, RoutedEventArgs e)
    {
        ShowStatus("Testing connection…");
        // TestConnection runs on a worker thread so the window stays responsive while it waits.
        var reachable = await Task.Run(DtcUploadService.TestConnection);
        ShowStatus(reachable ? "DCS script reachable" : "DCS script not reachable");
    }

    private void BtnInstall_Click(object sender, RoutedEventArgs e)
    {
        var report = DtcScriptInstaller.Install();
        // The installer's report signals failure by starting with ERROR, which picks the error
        // icon.
        var failed = report.StartsWith("ERROR");
        MessageBox.Show(report, "Install DCS script", MessageBoxButton.OK,
            failed ? MessageBoxImage.Error : MessageBoxImage.Information);
        UpdateScriptStatus();
    }

    private void UpdateScriptStatus() =>
        TxtScriptStatus.Text = DtcScriptInstaller.IsInstalled() ? "DCS script: installed" : "DCS script: not installed";

    // ── Joystick ─────────────────────────────────────────────

    private async void BtnBind_Click(object sender, RoutedEventArgs e)
    {
        // Without any joystick this returns before stopping the listener, so the existing binding
        // stays active.
        if (JoystickListener.GetDeviceCount() == 0)
        {
            ShowStatus("No joystick found.");
            return;
        }

        BtnBind.IsEnabled = false;
        _joystick.Stop(); // the old binding must not upload while capturing
        ShowStatus("Press a joystick button…");

        (int deviceId, int buttonIndex)? press = null;
        // Polls every 50 ms and ends early on a press or when the window closes.
        for (int i = 0; i < 100 && press == null && !_closed; i++) // 100 × 50 ms = 5 s
        {
            await Task.Delay(50);
            press = JoystickListener.DetectButtonPress();
        }
        // After closing, the listener is already disposed, so the method leaves without restarting
        // it.
        if (_closed) return;

        // p is the captured device and button pair; the release wait compares each new poll with
        // it as a tuple, so it ends when the button is released or another button is pressed.
        if (press is { } p)
        {
            // Wait (up to 5 s) for the release, so the press that binds does not also upload.
            for (int i = 0; i < 100 && JoystickListener.DetectButtonPress() == p && !_closed; i++)
                await Task.Delay(50);
            if (_closed) return;

            _joystick.SetBinding(p.deviceId, p.buttonIndex);
            ShowStatus($"Upload bound to {_joystick.BindingDescription}.");
        }
        else
        {
            ShowStatus("No button press detected — binding unchanged.");
        }

        // Restarted on both paths so a failed capture leaves the old binding working.
        _joystick.Start(); // does nothing when not bound
        TxtBinding.Text = _joystick.BindingDescription;
        BtnBind.IsEnabled = true;
    }

    private void BtnClear_Click(object sender, RoutedEventArgs e)
    {
        // The label is refreshed from the listener rather than a fixed text, so it shows whatever
        // the listener reports for no binding.
        _joystick.ClearBinding();
        TxtBinding.Text = _joystick.BindingDescription;
        ShowStatus("Joystick binding cleared.");
    }
}
