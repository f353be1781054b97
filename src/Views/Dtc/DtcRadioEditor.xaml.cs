/*
 * Edits the guard settings of a preset's first two radios and binds their preset channel lists.
 * LoadPreset seeds two radios with 20 numbered empty channels each when the preset has none, then
 * binds COM1 and COM2 by list position. SaveToPreset writes back only the guard flags, since the
 * bound channel lists are the preset's own objects.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;
using DCSCockpitLauncher.Models.Dtc;

namespace DCSCockpitLauncher.Views.Dtc
{
    public partial class DtcRadioEditor : UserControl
    {
        private DtcPreset? _preset;

        public DtcRadioEditor()
        {
            InitializeComponent();

            System.Windows.RoutedEventHandler selectAllHandler = (s, e) =>
            {
                if (s is TextBox tb) tb.Dispatcher.InvokeAsync(() => tb.SelectAll());
            };
            AddHandler(System.Windows.UIElement.GotFocusEvent, selectAllHandler);
        }

        public void LoadPreset(DtcPreset preset)
        {
            _preset = preset;

            // ── Seed default radios if none exist ─────────────────
            if (preset.Radios.Count == 0)
            {
                preset.Radios = new List<DtcRadioConfig>
                {
                    new() { RadioName="COM1", RadioType="AN/ARC-210",
                             FrequencyRange="30-399 MHz", Presets=CreateEmptyPresets(20) },
                    new() { RadioName="COM2", RadioType="AN/ARC-210",
                             FrequencyRange="30-399 MHz", Presets=CreateEmptyPresets(20) },
                };
            }

            // After seeding this check always passes; a preset holding just one radio leaves the
            // COM2 controls untouched.
            if (preset.Radios.Count > 0)
            {
                Com1Presets.ItemsSource = preset.Radios[0].Presets;
                ChkCom1Guard.IsChecked  = preset.Radios[0].GuardEnabled;
            }
            if (preset.Radios.Count > 1)
            {
                Com2Presets.ItemsSource = preset.Radios[1].Presets;
                ChkCom2Guard.IsChecked  = preset.Radios[1].GuardEnabled;
            }
        }

        public void SaveToPreset()
        {
            if (_preset == null) return;
            if (_preset.Radios.Count > 0)
                _preset.Radios[0].GuardEnabled = ChkCom1Guard.IsChecked == true;
            if (_preset.Radios.Count > 1)
                _preset.Radios[1].GuardEnabled = ChkCom2Guard.IsChecked == true;
        }

        /// <summary>
        /// Builds count presets numbered from 1, so 20 gives numbers 1 to 20 with every other field
        /// left at its default.
        /// </summary>
        private static List<DtcRadioPreset> CreateEmptyPresets(int count)
        {
            var list = new List<DtcRadioPreset>();
            for (int i = 1; i <= count; i++)
                list.Add(new DtcRadioPreset { PresetNumber = i });
            return list;
        }
    }
}
