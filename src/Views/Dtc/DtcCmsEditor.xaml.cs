/*
 * Edits a preset's countermeasure settings. LoadPreset keeps the preset, fills in five default
 * dispense programs when it has none, shows the chaff and flare bingo values and binds the program
 * list. SaveToPreset later writes the parsed bingo values back to that same preset, so LoadPreset
 * must run first or saving does nothing.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;
using DCSCockpitLauncher.Models.Dtc;

namespace DCSCockpitLauncher.Views.Dtc
{
    public partial class DtcCmsEditor : UserControl
    {
        private DtcPreset? _preset;

        public DtcCmsEditor()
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

            // ── Seed default CMS programs if none exist ───────────
            if (preset.Countermeasures.Programs.Count == 0)
            {
                // The defaults replace the empty list on the preset itself, so they stay even if
                // the user never saves. Programs 4 and 5 dispense only chaff or only flares, with
                // a zero burst and interval for the other.
                preset.Countermeasures.Programs = new List<DtcCmsProgram>
                {
                    new() { ProgramNumber=1, ChaffBurst=1, ChaffInterval=0.5, FlareBurst=1, FlareInterval=0.5, Repeat=1  },
                    new() { ProgramNumber=2, ChaffBurst=2, ChaffInterval=0.5, FlareBurst=2, FlareInterval=0.5, Repeat=2  },
                    new() { ProgramNumber=3, ChaffBurst=4, ChaffInterval=0.25,FlareBurst=4, FlareInterval=0.25,Repeat=4  },
                    new() { ProgramNumber=4, ChaffBurst=1, ChaffInterval=1.0, FlareBurst=0, FlareInterval=0.0, Repeat=10 },
                    new() { ProgramNumber=5, ChaffBurst=0, ChaffInterval=0.0, FlareBurst=1, FlareInterval=1.0, Repeat=10 },
                };
            }

            TxtChaffBingo.Text = preset.Countermeasures.ChaffBingo.ToString();
            TxtFlareBingo.Text = preset.Countermeasures.FlareBingo.ToString();
            // The list gets the preset's own list object, so SaveToPreset doesn't copy programs
            // back.
            CmsProgramList.ItemsSource = preset.Countermeasures.Programs;
        }

        public void SaveToPreset()
        {
            if (_preset == null) return;
            if (int.TryParse(TxtChaffBingo.Text, out int chaff))
                _preset.Countermeasures.ChaffBingo = chaff;
            if (int.TryParse(TxtFlareBingo.Text, out int flare))
                _preset.Countermeasures.FlareBingo = flare;
        }
    }
}
