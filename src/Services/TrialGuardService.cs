/*
 * Writes a trial start time in round-trip form to two places, a value under a current-user
 * registry key and a file under local application data, and reads it back. Each write and read is
 * tried separately, so a failure in one store is logged and the other is still used. Reading
 * prefers the registry value and falls back to the file only when the registry gave nothing.
 */
using System.Globalization;
using Microsoft.Win32;

namespace DCSCockpitLauncher.Services;

/// <summary>
/// Keeps the trial start outside license.json — in the registry (HKCU) and in a file —
/// so that deleting license.json does not restart the trial.
/// </summary>
public static class TrialGuardService
{
    private const string RegistryKeyPath = @"Software\PelnoRio\GoNoGo";
    private const string RegistryValueName = "TrialMarker";
    private static readonly string MarkerPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelnoRio", "trial.dat");

    public static void StoreTrialStart(DateTime trialStart)
    {
        // The "O" format keeps the DateTime kind, which the RoundtripKind parse in
        // GetStoredTrialStart restores.
        var value = trialStart.ToString("O", CultureInfo.InvariantCulture);
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
            key.SetValue(RegistryValueName, value);
        }
        catch (Exception ex) { LogService.Warn("[License] Could not store trial marker in registry: " + ex.Message); }

        try
        {
            // Creates the parent folder first, because WriteAllText does not create missing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
            File.WriteAllText(MarkerPath, value);
        }
        catch (Exception ex) { LogService.Warn("[License] Could not store trial marker file: " + ex.Message); }
    }

    public static DateTime? GetStoredTrialStart()
    {
        string? value = null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
            // A missing key or a value that is not a string leaves value null, so the file is
            // consulted.
            value = key?.GetValue(RegistryValueName) as string;
        }
        catch (Exception ex) { LogService.Warn("[License] Could not read trial marker from registry: " + ex.Message); }

        try
        {
            if (value == null && File.Exists(MarkerPath))
                value = File.ReadAllText(MarkerPath).Trim();
        }
        catch (Exception ex) { LogService.Warn("[License] Could not read trial marker file: " + ex.Message); }

        // Null or unparseable text from both stores yields null rather than an exception.
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date)
            ? date
            : null;
    }
}
