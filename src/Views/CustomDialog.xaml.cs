/*
 * Builds a themed modal dialog whose buttons are created in code from (Label, IsDefault, IsDanger)
 * tuples and added to ButtonPanel in the order given. Each button gets a code-built template: a
 * rounded border coloured by its role, plus a hover trigger that swaps the colour. A click stores
 * that button's label and closes the window, and Show returns the label after ShowDialog; closing
 * the window any other way returns null. AskYesNo treats that null as No, AskYesNoCancel passes
 * the null through rather than "Cancel", and ShowInfo discards the result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DCSCockpitLauncher.Views
{
    public partial class CustomDialog : Window
    {
        public string? SelectedAction { get; private set; }

        private CustomDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows a themed confirmation dialog.
        /// Returns the label of the clicked button, or null if window was closed.
        /// </summary>
        public static string Show(Window owner, string title, string message,
                                  string icon,
                                  params (string Label, bool IsDefault, bool IsDanger)[] buttons)
        {
            var dlg = new CustomDialog();
            // The owner is set before ShowDialog so the dialog is tied to that window.
            dlg.Owner = owner;
            dlg.TxtTitle.Text   = title;
            dlg.TxtMessage.Text = message;
            dlg.TxtIcon.Text    = icon;

            foreach (var (label, isDefault, isDanger) in buttons)
            {
                var btn = new Button
                {
                    Content     = label,
                    Margin      = new Thickness(6, 0, 0, 0),
                    Padding     = new Thickness(20, 8, 20, 8),
                    Cursor      = System.Windows.Input.Cursors.Hand,
                    FontFamily  = new FontFamily("Segoe UI"),
                    FontSize    = 12,
                    FontWeight  = FontWeights.SemiBold,
                };

                var template = new ControlTemplate(typeof(Button));
                var border = new FrameworkElementFactory(typeof(Border));
                // The name lets the hover setters below reach this border through their target
                // name.
                border.Name = "BtnBorder";
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
                border.SetValue(Border.PaddingProperty, new Thickness(20, 8, 20, 8));

                // IsDefault is checked first, so a tuple with both flags set gets the default
                // styling.
                if (isDefault)
                {
                    border.SetValue(Border.BackgroundProperty, new SolidColorBrush(HexColor("#3B82F6")));
                    btn.Foreground = System.Windows.Media.Brushes.White;
                }
                else if (isDanger)
                {
                    border.SetValue(Border.BackgroundProperty, new SolidColorBrush(HexColor("#EF4444")));
                    btn.Foreground = System.Windows.Media.Brushes.White;
                }
                else
                {
                    // Buttons with neither flag get a plain fill plus a one-pixel border brush
                    // instead of an accent fill.
                    border.SetValue(Border.BackgroundProperty, new SolidColorBrush(HexColor("#1E1E2E")));
                    border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(HexColor("#2A2A3E")));
                    border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                    btn.Foreground = new SolidColorBrush(HexColor("#94A3B8"));
                }

                var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
                presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
                presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
                border.AppendChild(presenter);

                template.VisualTree = border;

                // Hover trigger
                var trigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                // While the mouse is over the button, the named border's background is replaced by
                // a colour matching the same role, and it reverts when the mouse leaves.
                if (isDefault) trigger.Setters.Add(new Setter(Border.BackgroundProperty,
                                    new SolidColorBrush(HexColor("#2563EB")), "BtnBorder"));
                else if (isDanger) trigger.Setters.Add(new Setter(Border.BackgroundProperty,
                                    new SolidColorBrush(HexColor("#DC2626")), "BtnBorder"));
                else trigger.Setters.Add(new Setter(Border.BackgroundProperty,
                                    new SolidColorBrush(HexColor("#2A2A3E")), "BtnBorder"));

                template.Triggers.Add(trigger);
                btn.Template = template;

                string capturedLabel = label;
                // Close is called without setting DialogResult, because Show reads SelectedAction
                // after ShowDialog returns.
                btn.Click += (_, _) => { dlg.SelectedAction = capturedLabel; dlg.Close(); };

                dlg.ButtonPanel.Children.Add(btn);
            }

            // Blocks until a button handler or the window's own close control ends the dialog.
            dlg.ShowDialog();
            return dlg.SelectedAction;
        }

        /// <summary>Shortcut: Yes / No dialog. Returns true if Yes was clicked.</summary>
        public static bool AskYesNo(Window owner, string title, string message,
                                    string icon = "❓") =>
            Show(owner, title, message, icon,
                ("No",  false, false),
                ("Yes", true,  false)) == "Yes";

        /// <summary>Shortcut: Yes / No / Cancel — returns "Yes", "No", or "Cancel".</summary>
        public static string AskYesNoCancel(Window owner, string title, string message,
                                             string icon = "❓") =>
            Show(owner, title, message, icon,
                ("Cancel", false, false),
                ("No",     false, true),
                ("Yes",    true,  false));

        /// <summary>Shortcut: information with single OK.</summary>
        public static void ShowInfo(Window owner, string title, string message) =>
            Show(owner, title, message, "✅",
                ("OK", true, false));

        /// <summary>
        /// Parses a "#RRGGBB" string into a Color; every caller passes a fixed literal.
        /// </summary>
        private static Color HexColor(string hex) =>
            (Color)ColorConverter.ConvertFromString(hex);
    }
}
