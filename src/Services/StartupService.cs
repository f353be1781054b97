/*
 * Registers or unregisters the running executable in the current user's Run key so Windows
 * launches it at sign-in; any registry error is logged as a warning and swallowed.
 */
using Microsoft.Win32;

namespace DCSCockpitLauncher.Services;

/// <summary>
/// Adds or removes Go/No-Go in the current user's Windows Run key.
/// </summary>
public static class StartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "GoNoGo";

    public static void SetStartWithWindows(bool enable)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (enable)
            {
                // The path is wrapped in quotes so a path containing spaces is read as one
                // command.
                key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
                LogService.Info("[Startup] Go/No-Go will start with Windows.");
            }
            else if (key.GetValue(ValueName) != null)
            {
                // Deletion happens only when the value exists, so disabling twice does nothing and
                // logs nothing.
                key.DeleteValue(ValueName);
                LogService.Info("[Startup] Go/No-Go will no longer start with Windows.");
            }
        }
        catch (Exception ex) { LogService.Warn("[Startup] Could not update the Run key: " + ex.Message); }
    }
}
