/*
 * Shows a preset's laser and LST codes as text and, on SaveToPreset, writes back each one that
 * parses as an integer, leaving the stored code unchanged when its box holds anything else.
 */
using System.Windows.Controls;
using System.Windows.Threading;
using DCSCockpitLauncher.Models.Dtc;

namespace DCSCockpitLauncher.Views.Dtc
{
    public partial class DtcSensorsEditor : UserControl
    {
        private DtcPreset? _preset;

        public DtcSensorsEditor()
        {
            InitializeComponent();
        }

        public void LoadPreset(DtcPreset preset)
        {
            _preset = preset;
            TxtLaserCode.Text = preset.LaserCode.ToString();
            TxtLstCode.Text = preset.LstCode.ToString();
        }

        public void SaveToPreset()
        {
            // Without a prior LoadPreset there is nothing to save into.
            if (_preset == null) return;
            if (int.TryParse(TxtLaserCode.Text, out int laser)) _preset.LaserCode = laser;
            if (int.TryParse(TxtLstCode.Text, out int lst))     _preset.LstCode = lst;
        }
    }
}
