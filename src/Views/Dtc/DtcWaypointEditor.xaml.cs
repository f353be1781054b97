/*
 * Edits a preset's waypoint list through a working copy bound to the list view. The add, remove
 * and move buttons change only that copy and keep each waypoint's Number equal to its position.
 * SaveToPreset then replaces the preset's waypoints with the copy and rebuilds its weapon targets
 * from the waypoints marked as targets.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DCSCockpitLauncher.Models.Dtc;

namespace DCSCockpitLauncher.Views.Dtc
{
    public partial class DtcWaypointEditor : UserControl
    {
        private DtcPreset? _preset;
        private ObservableCollection<DtcWaypoint> _waypoints = new();

        public DtcWaypointEditor()
        {
            InitializeComponent();

            System.Windows.RoutedEventHandler selectAllHandler = (s, e) =>
            {
                if (s is TextBox tb) tb.Dispatcher.InvokeAsync(() => tb.SelectAll());
            };
            AddHandler(UIElement.GotFocusEvent, selectAllHandler);
        }

        public void LoadPreset(DtcPreset preset)
        {
            _preset = preset;
            // Copying into an ObservableCollection lets the list view follow adds, removes and
            // moves, and the preset itself stays untouched until SaveToPreset.
            _waypoints = new ObservableCollection<DtcWaypoint>(preset.Waypoints);
            WaypointList.ItemsSource = _waypoints;
        }

        public void SaveToPreset()
        {
            if (_preset == null) return;
            // The preset gets a fresh list. The weapon targets below are new objects numbered from
            // 1 in list order, so targets at waypoints 2 and 4 become targets 1 and 2.
            _preset.Waypoints = new List<DtcWaypoint>(_waypoints);
            // Mirror weapon targets from designated waypoints
            _preset.WeaponTargets = _waypoints.Where(w => w.IsTarget)
                .Select((w, i) => new DtcWaypoint
                {
                    Number = i + 1, Name = w.Name,
                    Latitude = w.Latitude, Longitude = w.Longitude,
                    Altitude = w.Altitude, IsTarget = true
                }).ToList();
        }

        private void AddWaypoint_Click(object sender, RoutedEventArgs e)
        {
            // Numbering from the current count matches positions because every removal and move
            // renumbers the list.
            var wp = new DtcWaypoint { Number = _waypoints.Count + 1, Name = $"WPT {_waypoints.Count + 1}" };
            _waypoints.Add(wp);
        }

        private void RemoveWaypoint_Click(object sender, RoutedEventArgs e)
        {
            // With no selection the last waypoint goes, and on an empty list nothing is removed.
            if (WaypointList.SelectedItem is DtcWaypoint selected)
                _waypoints.Remove(selected);
            else if (_waypoints.Count > 0)
                _waypoints.RemoveAt(_waypoints.Count - 1);
            Renumber();
        }

        private void MoveWaypointUp_Click(object sender, RoutedEventArgs e)
        {
            int idx = WaypointList.SelectedIndex;
            // Covers both no selection (-1) and the top row.
            if (idx <= 0) return;
            _waypoints.Move(idx, idx - 1);
            Renumber();
            // Selection is set after Renumber because rebinding the list clears it.
            WaypointList.SelectedIndex = idx - 1;
        }

        private void MoveWaypointDown_Click(object sender, RoutedEventArgs e)
        {
            int idx = WaypointList.SelectedIndex;
            if (idx < 0 || idx >= _waypoints.Count - 1) return;
            _waypoints.Move(idx, idx + 1);
            Renumber();
            WaypointList.SelectedIndex = idx + 1;
        }

        private void Renumber()
        {
            for (int i = 0; i < _waypoints.Count; i++)
                _waypoints[i].Number = i + 1;
            // Resetting the source makes the list view rebuild its rows so the changed numbers
            // show.
            WaypointList.ItemsSource = null;
            WaypointList.ItemsSource = _waypoints;
        }
    }
}
