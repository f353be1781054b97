/*
 * Collects a serial key, keeps it formatted as the user types, and submits it through
 * ActivationService. The TextChanged handler rewrites the box into up to four hyphen-separated
 * groups of four characters. On success, the key is stored in ValidatedKey and the dialog closes
 * with DialogResult true a second later. On failure, the message is shown in the error colour and
 * the button is re-enabled.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DCSCockpitLauncher.Services;

namespace DCSCockpitLauncher.Views
{
    public partial class ActivationDialog : Window
    {
        /// <summary>
        /// Set while the handler assigns Text, so the nested TextChanged that the assignment raises
        /// returns at once.
        /// </summary>
        private bool _suppressFormatting = false;

        public string? ValidatedKey { get; private set; }

        public ActivationDialog()
        {
            InitializeComponent();
        }

        private void TxtSerialKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressFormatting) return;
            _suppressFormatting = true;

            try
            {
                string text = TxtSerialKey.Text.ToUpperInvariant();
                // Strip non-alphanumeric
                string raw = "";
                foreach (char c in text)
                {
                    if (IsAlphanumeric(c))
                    {
                        raw += c;
                    }
                }

                // Build formatted
                string formatted = "";
                // Stops at 19 characters, that is 16 key characters plus three hyphens. For
                // example, "ab12-cd34ef" becomes raw "AB12CD34EF" and then "AB12-CD34-EF", and
                // characters past the sixteenth are dropped.
                for (int i = 0; i < raw.Length && formatted.Length < 19; i++)
                {
                    if (formatted.Length == 4 || formatted.Length == 9 || formatted.Length == 14)
                    {
                        formatted += "-";
                    }
                    formatted += raw[i];
                }

                if (TxtSerialKey.Text != formatted)
                {
                    TxtSerialKey.Text = formatted;
                    // Puts the caret after the last character so typing continues at the end of
                    // the rewritten text.
                    TxtSerialKey.CaretIndex = formatted.Length;
                }
            }
            finally
            {
                _suppressFormatting = false;
            }
        }

        /// <summary>
        /// Only ASCII A–Z and 0–9 pass; since it runs after ToUpperInvariant, lowercase letters
        /// have already become upper case.
        /// </summary>
        private static bool IsAlphanumeric(char c) =>
            (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                // Disabling the sender blocks repeat submissions while the request runs, and the
                // button stays disabled after a success.
                btn.IsEnabled = false;
            }
            TxtFeedback.Text = "Activating...";
            TxtFeedback.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8A8AA0"));

            var result = await ActivationService.ActivateAsync(TxtSerialKey.Text);

            if (result.Success)
            {
                ValidatedKey = TxtSerialKey.Text.Trim().ToUpperInvariant();
                TxtFeedback.Text = result.Message;
                TxtFeedback.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22C55E"));

                // Auto-close after successful activation
                await Task.Delay(1000);
                // The one-second pause leaves the success message visible before DialogResult
                // closes the dialog.
                DialogResult = true;
            }
            else
            {
                TxtFeedback.Text = result.Message;
                TxtFeedback.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
                if (sender is Button b) b.IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void BuyNow_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://store.example",
                UseShellExecute = true
            });
        }
    }
}
