/*
 * Edits a preset's navigation values in text boxes and a TACAN band selector. LoadPreset shows
 * zero channels and zero altitude warnings as empty boxes, and SaveToPreset turns an empty box
 * back into zero, so the two round-trip. Bingo fuel is always shown, even at zero.
 */
using System.Windows.Controls;
using System.Windows.Threading;
using DCSCockpitLauncher.Models.Dtc;

namespace DCSCockpitLauncher.Views.Dtc
{
    public partial class DtcNavEditor : UserControl
    {
        private DtcPreset? _preset;

        public DtcNavEditor()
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
            TxtBingoFuel.Text      = preset.BingoFuel.ToString();
            TxtTacanChannel.Text   = preset.TacanChannel > 0 ? preset.TacanChannel.ToString() : "";
            TxtIlsChannel.Text     = preset.IlsChannel > 0 ? preset.IlsChannel.ToString() : "";
            TxtBaroAlt.Text        = preset.BaroAltWarning > 0 ? preset.BaroAltWarning.ToString() : "";
            TxtRadarAlt.Text       = preset.RadarAltWarning > 0 ? preset.RadarAltWarning.ToString() : "";
            CboTacanBand.SelectedIndex = preset.TacanBand == "Y" ? 1 : 0;
        }

        public void SaveToPreset()
        {
            if (_preset == null) return;
            if (int.TryParse(TxtBingoFuel.Text, out int bingo))     _preset.BingoFuel = bingo;
            // A failed parse leaves the out value at 0, so a blank box stores 0, while any other
            // unparsable text keeps the stored value; for example "abc" keeps channel 77, but "  "
            // sets it to 0.
            if (int.TryParse(TxtTacanChannel.Text, out int tacanCh) || string.IsNullOrWhiteSpace(TxtTacanChannel.Text)) _preset.TacanChannel = tacanCh;
            if (int.TryParse(TxtIlsChannel.Text, out int ilsCh) || string.IsNullOrWhiteSpace(TxtIlsChannel.Text))     _preset.IlsChannel = ilsCh;
            if (int.TryParse(TxtBaroAlt.Text, out int baroAlt) || string.IsNullOrWhiteSpace(TxtBaroAlt.Text))      _preset.BaroAltWarning = baroAlt;
            if (int.TryParse(TxtRadarAlt.Text, out int radarAlt) || string.IsNullOrWhiteSpace(TxtRadarAlt.Text))    _preset.RadarAltWarning = radarAlt;
            // The band is read from the selected item's content, falling back to X when nothing is
            // selected, matching LoadPreset, which picks index 1 only for Y.
            _preset.TacanBand = (CboTacanBand.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "X";
        }
    }
}
