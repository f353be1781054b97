/*
 * Turns a preset into a list of cockpit actions and sends it to the script inside DCS. Both upload
 * methods follow the same order: build the actions, return false if there are none, Connect, Ping,
 * wait up to 30 seconds and ping again if busy, SendSequence, then wait up to 120 seconds. A new
 * DtcConnection is made per call and disposed in finally on every exit path. The final wait's
 * result isn't checked, so true means the sequence was accepted and the wait ended.
 */
using DCSCockpitLauncher.Models.Dtc;
using DCSCockpitLauncher.Services;

namespace DCSCockpitLauncher.Services.Dtc;

/// <summary>
/// Coordinates the upload of a preset's cockpit action sequence to the
/// GoNogoDTC script running inside DCS through a DtcConnection.
/// </summary>
public static class DtcUploadService
{
    /// <summary>
    /// Build the full cockpit action sequence for the current preset and send it to DCS.
    /// </summary>
    public static async Task<bool> UploadPresetAsync(DtcPreset preset)
    {
        LogService.Info($"[DTC] Starting upload: {preset.Name} ({DtcAircraftInfo.GetShortName(preset.Aircraft)})");

        // Only the F/A-18C has a builder. Any other aircraft gets an empty list and returns false
        // below without touching the connection.
        var actions = preset.Aircraft == DtcAircraft.FA18C
            ? FA18CUploader.BuildFullUploadSequence(preset)
            : new List<DtcButtonAction>();

        // Also empty for an F/A-18C preset with no radio frequency, bingo, TACAN, ILS or waypoints
        // set.
        if (actions.Count == 0)
        {
            LogService.Warn("[DTC] No actions to upload — preset may be empty or aircraft not yet supported.");
            return false;
        }

        LogService.Info($"[DTC] Generated {actions.Count} cockpit actions.");

        var connection = new DtcConnection();
        try
        {
            // Connect to the script inside DCS
            if (!connection.Connect())
            {
                LogService.Error("[DTC] Cannot communicate with DCS. Make sure DCS is running with a mission loaded and the GoNogoDTC script is installed.");
                return false;
            }

            // Ping to confirm the script is free
            if (!connection.Ping())
            {
                LogService.Warn("[DTC] DCS script is busy with a previous upload. Waiting...");
                // The wait's result is ignored; the second Ping alone decides whether to carry on.
                await connection.WaitForComplete(30);

                if (!connection.Ping())
                {
                    LogService.Error("[DTC] DCS script still busy. Try again in a moment.");
                    return false;
                }
            }

            // Send the full sequence
            LogService.Info("[DTC] Sending upload sequence to DCS...");
            // A refused sequence ends the upload at once, without waiting.
            if (!connection.SendSequence(actions))
            {
                LogService.Error("[DTC] DCS script did not accept the upload sequence.");
                return false;
            }

            // Wait for the script to finish (up to 120 seconds for a full upload sequence)
            await connection.WaitForComplete(120);

            LogService.Info("[DTC] Upload complete.");
            return true;
        }
        finally
        {
            connection.Dispose();
        }
    }

    /// <summary>
    /// Upload a single category of a preset. Categories: radios, waypoints, nav, cms, sensors, weapons.
    /// </summary>
    public static async Task<bool> UploadCategoryAsync(DtcPreset preset, string category)
    {
        // Category names are matched exactly and case-sensitively against lowercase strings. An
        // unknown or differently cased name yields no actions and returns false.
        LogService.Info($"[DTC] Starting category upload: {category} from {preset.Name}");

        var actions = BuildCategoryActions(preset, category);

        if (actions.Count == 0)
        {
            LogService.Warn($"[DTC] No actions for category '{category}' — nothing to upload.");
            return false;
        }

        LogService.Info($"[DTC] Generated {actions.Count} actions for '{category}'.");

        var connection = new DtcConnection();
        try
        {
            if (!connection.Connect())
            {
                LogService.Error("[DTC] Cannot communicate with DCS. Make sure DCS is running with a mission loaded and the GoNogoDTC script is installed.");
                return false;
            }

            if (!connection.Ping())
            {
                LogService.Warn("[DTC] DCS script is busy with a previous upload. Waiting...");
                await connection.WaitForComplete(30);

                if (!connection.Ping())
                {
                    LogService.Error("[DTC] DCS script still busy. Try again in a moment.");
                    return false;
                }
            }

            LogService.Info($"[DTC] Sending '{category}' sequence to DCS...");
            if (!connection.SendSequence(actions))
            {
                LogService.Error("[DTC] DCS script did not accept the upload sequence.");
                return false;
            }
            await connection.WaitForComplete(120);

            LogService.Info($"[DTC] Category '{category}' upload complete.");
            return true;
        }
        finally
        {
            connection.Dispose();
        }
    }

    /// <summary>
    /// Returns a fresh list on every path, so callers can add to it. Non-F/A-18C presets, "cms",
    /// "sensors", "weapons" and unknown names all give an empty list.
    /// </summary>
    private static List<DtcButtonAction> BuildCategoryActions(DtcPreset preset, string category)
    {
        if (preset.Aircraft != DtcAircraft.FA18C)
            return new List<DtcButtonAction>();

        return category switch
        {
            "radios"    => FA18CUploader.BuildRadioUploadSequence(preset),
            "waypoints" => preset.Waypoints.Count > 0
                            ? FA18CUploader.BuildWaypointSequence(preset.Waypoints)
                            : new List<DtcButtonAction>(),
            "nav"       => BuildNavActions(preset),
            // CMS, Sensors and Weapons have no sequences yet.
            "cms"       => new List<DtcButtonAction>(),
            "sensors"   => new List<DtcButtonAction>(),
            "weapons"   => new List<DtcButtonAction>(),
            _           => new List<DtcButtonAction>()
        };
    }

    /// <summary>
    /// Adds each part only when its value is above zero, in the same order as the full upload.
    /// Example: BingoFuel 1800, TacanChannel 0 and IlsChannel 5 give 18 IFEI presses followed by
    /// the ILS steps.
    /// </summary>
    private static List<DtcButtonAction> BuildNavActions(DtcPreset preset)
    {
        // Combines Bingo fuel + TACAN + ILS.
        var actions = new List<DtcButtonAction>();

        if (preset.BingoFuel > 0)
            actions.AddRange(FA18CUploader.BuildBingoFuelSequence(preset.BingoFuel));

        if (preset.TacanChannel > 0)
            actions.AddRange(FA18CUploader.BuildTacanSequence(preset.TacanChannel, preset.TacanBand));

        if (preset.IlsChannel > 0)
            actions.AddRange(FA18CUploader.BuildIlsSequence(preset.IlsChannel));

        return actions;
    }

    /// <summary>
    /// Check if the DCS script is reachable and free.
    /// </summary>
    public static bool TestConnection()
    {
        // The && short-circuits, so Ping is sent only after a successful Connect. The using
        // disposes the connection on return.
        using var conn = new DtcConnection();
        return conn.Connect() && conn.Ping();
    }
}
