/*
 * Plain data classes for one data-cartridge preset per aircraft: radios with numbered preset
 * frequencies, countermeasure programs, waypoints and weapon targets, and single numeric settings
 * such as bingo fuel, TACAN and laser codes. Apart from turning each aircraft into a display name
 * they hold no logic. The button-action class is one cockpit key press, and upload sequences are
 * built as lists of these.
 */
namespace DCSCockpitLauncher.Models.Dtc;

public enum DtcAircraft
{
    AH64D,
    FA18C
}

public static class DtcAircraftInfo
{
    /// <summary>
    /// Any enum value not listed falls back to its own identifier, so a newly added aircraft still
    /// gets a label until a case is added here.
    /// </summary>
    public static string GetShortName(DtcAircraft aircraft) => aircraft switch
    {
        DtcAircraft.AH64D => "AH-64D",
        DtcAircraft.FA18C => "F/A-18C",
        _ => aircraft.ToString()
    };
}

public class DtcPreset
{
    public string Name { get; set; } = "New Preset";
    public DtcAircraft Aircraft { get; set; }
    public DateTime LastModified { get; set; }
    /// <summary>
    /// Lists start empty rather than null, so callers can add to them and loop over them without
    /// null checks.
    /// </summary>
    public List<DtcRadioConfig> Radios { get; set; } = new();
    public DtcCountermeasures Countermeasures { get; set; } = new();
    public List<DtcWaypoint> Waypoints { get; set; } = new();
    public List<DtcWaypoint> WeaponTargets { get; set; } = new();
    /// <summary>
    /// The FA18C uploader reads this as pounds and presses the bingo up key once per whole hundred:
    /// 1750 gives 17 presses and 99 gives none.
    /// </summary>
    public int BingoFuel { get; set; }
    public int TacanChannel { get; set; }
    /// <summary>
    /// The tests show the band letter matched without regard to case, so "y" and "Y" choose the
    /// same key.
    /// </summary>
    public string TacanBand { get; set; } = "X";
    public int IlsChannel { get; set; }
    public int BaroAltWarning { get; set; }
    public int RadarAltWarning { get; set; }
    public int LaserCode { get; set; }
    public int LstCode { get; set; }
}

public class DtcRadioConfig
{
    public string RadioName { get; set; } = string.Empty;
    public string RadioType { get; set; } = string.Empty;
    public string FrequencyRange { get; set; } = string.Empty;
    public List<DtcRadioPreset> Presets { get; set; } = new();
    public bool GuardEnabled { get; set; }
}

public class DtcRadioPreset
{
    public int PresetNumber { get; set; }

    /// <summary>Frequency in MHz; 0 = preset not set.</summary>
    public double Frequency { get; set; }
}

public class DtcCountermeasures
{
    public int ChaffBingo { get; set; }
    public int FlareBingo { get; set; }
    public List<DtcCmsProgram> Programs { get; set; } = new();
}

public class DtcCmsProgram
{
    public int ProgramNumber { get; set; }
    public int ChaffBurst { get; set; }
    public double ChaffInterval { get; set; }
    public int FlareBurst { get; set; }
    public double FlareInterval { get; set; }
    public int Repeat { get; set; }
}

public class DtcWaypoint
{
    public int Number { get; set; }
    public string Name { get; set; } = string.Empty;
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public int Altitude { get; set; }
    public bool IsTarget { get; set; }
}

/// <summary>
/// One cockpit button action for the GoNogoDTC script: press Command on Device with Value,
/// hold for HoldMs, release (value 0), then wait PostDelayMs.
/// </summary>
public class DtcButtonAction
{
    public int Device { get; set; }
    public int Command { get; set; }
    /// <summary>
    /// The default of 1.0 means a plain button press needs only Device and Command set.
    /// </summary>
    public double Value { get; set; } = 1.0;
    /// <summary>
    /// The connection sends this and PostDelayMs as the last two comma-separated fields of each ADD
    /// line, after device, command and value.
    /// </summary>
    public int HoldMs { get; set; }
    public int PostDelayMs { get; set; }
}
