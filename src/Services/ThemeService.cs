using System.Windows;
using System.Windows.Media;

namespace DCSCockpitLauncher.Services;

/// <summary>
/// Puts Go/No-Go's dark palette into the application resources for the main and DTC windows.
/// </summary>
public static class ThemeService
{
    private static readonly (string Key, string Hex)[] Palette =
    {
        ("WindowBackgroundBrush", "#0F0F1A"),
        ("PanelBrush",            "#1E1E2E"),
        ("PanelBorderBrush",      "#2A2A3E"),
        ("MutedTextBrush",        "#94A3B8"),
        ("AccentBrush",           "#3B82F6"),
    };

    public static void Apply()
    {
        var resources = Application.Current.Resources;
        foreach (var (key, hex) in Palette)
            resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        LogService.Info("[Theme] Dark theme applied.");
    }

    /// <summary>Image file the splash screen looks for in Resources\ or beside the exe.</summary>
    public static string GetSplashFilename() => "splash.png";
}
