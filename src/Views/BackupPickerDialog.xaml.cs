/*
 * Lets the user pick one backup from a list of display names. SelectedIndex reports the chosen
 * position in the list passed in, and it stays -1 when the dialog is cancelled or closed.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DCSCockpitLauncher.Views
{
    public partial class BackupPickerDialog : Window
    {
        public int SelectedIndex { get; private set; } = -1;

        public BackupPickerDialog(List<string> displayNames)
        {
            InitializeComponent();
            LstBackups.ItemsSource = displayNames;
            // Preselecting the first entry lets Restore work without a click, while an empty list
            // leaves nothing selected and Restore shows the warning.
            if (displayNames.Count > 0)
                LstBackups.SelectedIndex = 0;
        }

        private void BtnRestore_Click(object sender, RoutedEventArgs e)
        {
            if (LstBackups.SelectedIndex < 0)
            {
                MessageBox.Show("Select a backup first.", "HOTAS Restore",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SelectedIndex = LstBackups.SelectedIndex;
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// A double-click accepts the current selection just as Restore does, but does nothing when
        /// no item is selected.
        /// </summary>
        private void LstBackups_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (LstBackups.SelectedIndex >= 0)
            {
                SelectedIndex = LstBackups.SelectedIndex;
                DialogResult = true;
            }
        }
    }
}
