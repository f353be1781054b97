/*
 * Shows a splash window for about 2.5 seconds with the build version, an optional beta banner and
 * a theme-chosen image, then closes itself. Once loaded, a 16 ms dispatcher timer grows a progress
 * bar toward its parent's width on an ease-out curve. The window closes when the counted time
 * reaches DisplayMs.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DCSCockpitLauncher.Views
{
    public partial class SplashScreen : Window
    {
        private const int DisplayMs = 2500;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Time is counted as 16 ms per tick rather than read from a clock, so late ticks stretch
        /// the display.
        /// </summary>
        private double _elapsed;
        private double _barMaxWidth;

        public SplashScreen()
        {
            InitializeComponent();

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            if (version != null)
                TxtSplashVersion.Text = $"v{version.Major}.{version.Minor}.{version.Build}";

            // Only the presence of a .beta file next to the executable matters, not its contents.
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, ".beta")))
                TxtBetaBanner.Visibility = Visibility.Visible;

            Loaded += OnLoaded;

            // Slightly faster tick for smooth bar
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _timer.Tick += OnTick;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Try to load the themed splash image from Resources folder next to exe
            TryLoadImage();

            // Bar max width = full width of parent
            _barMaxWidth = ((FrameworkElement)ProgressFill.Parent).ActualWidth;

            ProgressFill.Width = 0;
            _timer.Start();
        }

        private void TryLoadImage()
        {
            string baseDir = AppContext.BaseDirectory;
            string filename = Services.ThemeService.GetSplashFilename();
            // The Resources subfolder is tried before the executable's folder. A file that fails
            // to load is skipped for the next candidate, and if none loads, SplashImage is left
            // unchanged.
            string[] candidates = new[]
            {
                Path.Combine(baseDir, "Resources", filename),
                Path.Combine(baseDir, filename),
            };

            foreach (var path in candidates)
            {
                if (!File.Exists(path)) continue;
                try
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(path, UriKind.Absolute);
                    // OnLoad reads the whole image during EndInit, so the file isn't kept open
                    // afterwards.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    SplashImage.Source = bmp;
                    break;
                }
                catch { }
            }
        }

        private void OnTick(object sender, EventArgs e)
        {
            _elapsed += 16;
            // Example: at 1250 ms t is 0.5 and eased is 1 - 0.125 = 0.875, so the bar is already
            // 87.5% full.
            double t = Math.Min(_elapsed / DisplayMs, 1.0);
            // Cubic ease-out
            double eased = 1 - Math.Pow(1 - t, 3);

            // Update bar width responsively
            var parent = (FrameworkElement)ProgressFill.Parent;
            // The width is reread on every tick, so the bar follows any change in its parent's
            // width.
            _barMaxWidth = parent.ActualWidth;
            ProgressFill.Width = _barMaxWidth * eased;

            // The 157th tick reaches 2512 ms, the first count at or past 2500.
            if (_elapsed >= DisplayMs)
            {
                _timer.Stop();
                Close();
            }
        }
    }
}
