/*
 * Lets the user edit a preset's weapon target points in a WPF control. LoadPreset merges the
 * preset's target-flagged waypoints with its weapon targets, numbers them from 1 and binds the
 * result to TargetList. The add and remove buttons change that bound list, and SaveToPreset writes
 * it back into the preset's WeaponTargets. SaveToPreset writes nothing until LoadPreset has run.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using DCSCockpitLauncher.Models.Dtc;

namespace DCSCockpitLauncher.Views.Dtc;

/// <summary>
/// DTC weapon targets editor.
/// </summary>
public partial class DtcWeaponsEditor : System.Windows.Controls.UserControl
{
    private DtcPreset? _preset;
    private ObservableCollection<DtcWaypoint> _targets = new();

    public DtcWeaponsEditor()
    {
        InitializeComponent();
        
        // Select text in TextBox when it receives focus
        AddHandler(System.Windows.Controls.TextBox.GotFocusEvent, new RoutedEventHandler((s, e) =>
        {
            if (s is System.Windows.Controls.TextBox tb)
            {
                // Deferred through the dispatcher so the selection is applied after the focus
                // event's own handling finishes.
                tb.Dispatcher.InvokeAsync(() => tb.SelectAll());
            }
        }));
    }

    public void LoadPreset(DtcPreset preset)
    {
        _preset = preset;
        
        // From legacy flight Waypoints (IsTarget = true)
        var fromWaypoints = preset.Waypoints
            .Where(w => w.IsTarget)
            .Select((w, i) => new DtcWaypoint
            {
                Number = i + 1,
                Name = w.Name,
                Latitude = w.Latitude,
                Longitude = w.Longitude,
                Altitude = w.Altitude,
                IsTarget = true
            }).ToList();
        
        // From WeaponTargets
        foreach (var wt in preset.WeaponTargets)
        {
            // Any weapon target whose latitude and longitude exactly equal an entry already in the
            // list is dropped, including repeats among the weapon targets themselves.
            if (!fromWaypoints.Any(f => f.Latitude == wt.Latitude && 
                                        f.Longitude == wt.Longitude))
            {
                // The preset's own object is added, so the renumbering below also changes its
                // Number.
                fromWaypoints.Add(wt);
            }
        }
        
        // Renumber
        for (int i = 0; i < fromWaypoints.Count; i++)
            fromWaypoints[i].Number = i + 1;
        
        _targets = new ObservableCollection<DtcWaypoint>(fromWaypoints);
        TargetList.ItemsSource = _targets;
    }

    public void SaveToPreset()
    {
        if (_preset == null) return;
        _preset.WeaponTargets = new List<DtcWaypoint>(_targets);
    }

    private void AddTarget_Click(object sender, RoutedEventArgs e)
    {
        // With 3 targets, the new one gets Number 4 and name "TGT 4"; its coordinates keep their
        // defaults.
        var newTarget = new DtcWaypoint
        {
            Number = _targets.Count + 1,
            Name = $"TGT {_targets.Count + 1}"
        };
        _targets.Add(newTarget);
    }

    private void RemoveTarget_Click(object sender, RoutedEventArgs e)
    {
        if (_targets.Count > 0)
        {
            // Only the last target can be removed.
            _targets.RemoveAt(_targets.Count - 1);
            // Renumber
            for (int i = 0; i < _targets.Count; i++)
                _targets[i].Number = i + 1;
        }
    }
}
