using DCSCockpitLauncher.Models.Dtc;
using System.Collections.Generic;
using System.Globalization;

namespace DCSCockpitLauncher.Services.Dtc;

/// <summary>
/// Builds the F/A-18C cockpit action sequences for a preset upload.
///
/// Radios are set through the UFC COM1/COM2 preset pages.
///
/// FORMAT CODES:
///   COORDS: latitude=2/8+DDMMSS, longitude=6/4+DDDMMSS
///
/// DEVICES:
///   UFC device=25, COM1=3008, COM2=3009, TCN=3003, ILS=3004
///   IFEI device=33, Fuel UP 3003, Fuel DOWN 3004
/// </summary>
public static class FA18CUploader
{
    // ══════════════════════════════════════════════════════════════
    //  DEVICE IDs
    // ══════════════════════════════════════════════════════════════
    private const int UFC = 25;
    private const int IFEI = 33;
    private const int MDI_LEFT = 35;

    // ══════════════════════════════════════════════════════════════
    //  UFC COMMANDS
    // ══════════════════════════════════════════════════════════════
    private const int UFC_TCN = 3003;    // TCN button
    private const int UFC_ILS = 3004;    // ILS button
    private const int UFC_COMM1 = 3008;    // COMM1 preset — enters COM1 preset page
    private const int UFC_COMM2 = 3009;    // COMM2 preset — enters COM2 preset page
    private const int UFC_OPT1 = 3010;    // OPT button 1
    private const int UFC_OPT2 = 3011;
    private const int UFC_OPT3 = 3012;
    private const int UFC_OPT4 = 3013;
    private const int UFC_OPT5 = 3014;
    private const int UFC_IP = 3015;     // IP button
    private const int UFC_0 = 3018;     // digit 0
    private const int UFC_CLR = 3028;    // CLEAR
    private const int UFC_ENT = 3029;    // ENTER

    // ══════════════════════════════════════════════════════════════
    //  IFEI (Fuel)
    // ══════════════════════════════════════════════════════════════
    private const int IFEI_UP = 3003;
    private const int IFEI_DOWN = 3004;

    // ══════════════════════════════════════════════════════════════
    //  MDI
    // ══════════════════════════════════════════════════════════════
    private const int MDI_PB_BASE = 3010;

    // ══════════════════════════════════════════════════════════════
    //  TIMING CONSTANTS (ms)
    // ══════════════════════════════════════════════════════════════
    private const int KeyDelay = 55;     // Standard key press hold
    private const int KeyPostDelay = 50;     // Inter-key delay
    private const int ModeDelay = 500;    // After entering mode page
    private const int PresetDelay = 300;    // After preset load
    private const int PageDelay = 500;    // After exiting section
    private const int ShortDelay = 220;   // Short button hold / settle
    private const int EntHoldDelay = 110;   // ENT hold
    private const int OptHold = 220;   // OPT hold
    private const int OptPostDelay = 440;   // After OPT press
    private const int ComHold = 440;    // COM1/COM2 hold for preset page
    private const int IfeiHold = 110;   // IFEI UP hold per bingo hundreds press
    private const int IfeiPostDelay = 110; // Inter-press delay for rapid bingo presses

    // ══════════════════════════════════════════════════════════════
    //  FULL UPLOAD
    // ══════════════════════════════════════════════════════════════
    public static List<DtcButtonAction> BuildFullUploadSequence(DtcPreset preset)
    {
        // Steps are concatenated in this fixed order; a zero or negative bingo, TACAN or ILS value
        // leaves that step out, while radios decide for themselves whether to emit anything.
        var actions = new List<DtcButtonAction>();

        // 1. Radio Presets (via UFC preset pages)
        actions.AddRange(BuildRadioUploadSequence(preset));

        // 2. Bingo Fuel
        if (preset.BingoFuel > 0)
            actions.AddRange(BuildBingoFuelSequence(preset.BingoFuel));

        // 3. TACAN
        if (preset.TacanChannel > 0)
            actions.AddRange(BuildTacanSequence(preset.TacanChannel, preset.TacanBand));

        // 4. ILS
        if (preset.IlsChannel > 0)
            actions.AddRange(BuildIlsSequence(preset.IlsChannel));

        // 5. Waypoints
        if (preset.Waypoints.Count > 0)
            actions.AddRange(BuildWaypointSequence(preset.Waypoints));

        return actions;
    }

    // ─────────────────────────────────────────────────────────────
    //  RADIO PRESET UPLOAD (UFC COM1/COM2 via preset pages)
    //
    //  Enter the COM1 or COM2 preset page, then for each preset enter
    //  the preset number and ENT, then its frequency and ENT.  Finished
    //  by pressing the COM button again to leave the preset page.
    // ─────────────────────────────────────────────────────────────
    public static List<DtcButtonAction> BuildRadioUploadSequence(DtcPreset preset)
    {
        var actions = new List<DtcButtonAction>();

        // Nothing to write if the radios have no presets at all
        if (preset.Radios.Count == 0 ||
            (!preset.Radios.Any(r => r.Presets.Any(p => p.Frequency > 0))))
            return actions;

        // ── COM1 (Index 0) ──────────────────────────────────────
        if (preset.Radios.Count > 0 &&
            preset.Radios[0].Presets.Any(p => p.Frequency > 0))
        {
            // Only indexes 0 and 1 are used; further radios in the list are ignored, and a radio
            // with no positive frequency gets no page entry at all.
            actions.AddRange(BuildRadioPresets(UFC_COMM1, preset.Radios[0]));
        }

        // ── COM2 (Index 1) ──────────────────────────────────────
        if (preset.Radios.Count > 1 &&
            preset.Radios[1].Presets.Any(p => p.Frequency > 0))
        {
            actions.AddRange(BuildRadioPresets(UFC_COMM2, preset.Radios[1]));
        }

        return actions;
    }

    // Builds the preset-page key sequence for a single radio.
    // radioButton = UFC_COMM1 (3008) or UFC_COMM2 (3009)
    private static List<DtcButtonAction> BuildRadioPresets(int radioButton, DtcRadioConfig radio)
    {
        // The same COM button with the same hold both enters and leaves the page, so the two
        // presses must stay paired.
        var actions = new List<DtcButtonAction>();

        // Enter the COM1/COM2 preset page (hold so UFC registers the entry).
        actions.AddRange(PressAndRelease(UFC, radioButton, ComHold, ModeDelay));

        // Enter each preset
        foreach (var preset in radio.Presets)
        {
            // Presets without a positive frequency are skipped entirely, number included, so their
            // slots are not touched by this sequence.
            if (preset.Frequency <= 0) continue;

            // Preset number (then ENT to select that preset slot)
            actions.AddRange(TypeDigits(preset.PresetNumber.ToString()));
            actions.AddRange(PressAndRelease(UFC, UFC_ENT, EntHoldDelay, PresetDelay));

            // Frequency digits, then ENT
            string freqDigits = FormatFrequency(preset.Frequency);
            actions.AddRange(TypeDigits(freqDigits));
            actions.AddRange(PressAndRelease(UFC, UFC_ENT, EntHoldDelay, PresetDelay));
        }

        // Exit the preset page
        actions.AddRange(PressAndRelease(UFC, radioButton, ComHold, ModeDelay));

        return actions;
    }

    // ─────────────────────────────────────────────────────────────
    //  BINGO FUEL SET
    //
    //  Presses IFEI UP once per 100 lb of bingo value (integer
    //  division, so 1800 → 18, 1750 → 17).  Each press is short
    //  (IfeiHold) with IfeiPostDelay between presses.
    // ─────────────────────────────────────────────────────────────
    public static List<DtcButtonAction> BuildBingoFuelSequence(int bingoLbs)
    {
        var actions = new List<DtcButtonAction>();

        // Integer hundreds count — never force a minimum step.
        // 1800 → 18 presses, 1750 → 17 presses, 0 → none.
        int hundreds = (bingoLbs / 100);
        // Integer division truncates toward zero, so 1 to 99 lb and any negative value give no
        // presses. Only UP presses are emitted; nothing moves the value down first.
        if (hundreds <= 0)
            return actions;

        for (int i = 0; i < hundreds; i++)
        {
            // Fixed 110 ms hold and 110 ms gap, so 18 presses take about 4 s.
            actions.Add(PressButton(IFEI, IFEI_UP,
                holdMs: IfeiHold,
                postDelayMs: IfeiPostDelay,
                value: 1.0));
        }

        return actions;
    }

    // ─────────────────────────────────────────────────────────────
    //  TACAN SET
    //
    //    1. TCN pressed once       → UFC enters TCN mode
    //    2. CLR                    → clear the TACAN entry field
    //    3. enter channel digits   → new TACAN channel
    //    4. ENT pressed once       → store channel number
    //    5. OPT5 (Y) / OPT4 (X)    → set band
    //    6. TCN pressed once       → leave TCN mode
    // ─────────────────────────────────────────────────────────────
    public static List<DtcButtonAction> BuildTacanSequence(int channel, string band)
    {
        // Any band other than Y, compared case-insensitively, selects X via OPT4. TCN uses a plain
        // 55 ms tap, unlike the 440 ms COM hold.
        var actions = new List<DtcButtonAction>();

        // 1. Enter TCN mode (single tap)
        actions.AddRange(Tap(UFC, UFC_TCN, postDelayMs: ModeDelay));
        // 2. CLEAR existing TACAN channel entry
        actions.AddRange(PressAndRelease(UFC, UFC_CLR, ShortDelay, KeyPostDelay));
        // type channel digits
        actions.AddRange(TypeDigits(channel.ToString()));
        // set the new channel number (ENT in TCN mode = store channel)
        actions.AddRange(PressAndRelease(UFC, UFC_ENT, EntHoldDelay, ShortDelay));
        // set band: OPT5 for Y, OPT4 for X
        if (band.Equals("Y", StringComparison.OrdinalIgnoreCase))
            actions.AddRange(PressAndRelease(UFC, UFC_OPT5, ShortDelay, OptPostDelay));
        else
            actions.AddRange(PressAndRelease(UFC, UFC_OPT4, ShortDelay, OptPostDelay));
        // exit TACAN mode (second TCN tap)
        actions.AddRange(Tap(UFC, UFC_TCN, postDelayMs: PageDelay));
        return actions;
    }

    // ─────────────────────────────────────────────────────────────
    //  ILS SET
    //
    //  Press ILS once to enter ILS mode, type the channel digits,
    //  then confirm with ENT.
    // ─────────────────────────────────────────────────────────────
    public static List<DtcButtonAction> BuildIlsSequence(int channel)
    {
        // Unlike TACAN, no CLR precedes the digits and ILS is not tapped again afterwards.
        var actions = new List<DtcButtonAction>();
        // Enter ILS mode (single tap)
        actions.AddRange(Tap(UFC, UFC_ILS, postDelayMs: ModeDelay));
        // Type new channel digits
        actions.AddRange(TypeDigits(channel.ToString()));
        // Confirm the channel with ENT
        actions.AddRange(PressAndRelease(UFC, UFC_ENT, EntHoldDelay, ShortDelay));
        return actions;
    }

    // ─────────────────────────────────────────────────────────────
    //  WAYPOINT SET
    //
    //  Per waypoint:
    //  1. digits = waypoint number
    //  2. ENT
    //  3. OPT1 TAP (coordinate entry)
    //  4. digits = latitude (7 digits)
    //  5. ENT
    //  6. digits = longitude (8 digits)
    //  7. ENT
    //  8. OPT3 TAP (altitude entry)
    //  9. digits = altitude
    // 10. ENT
    // ─────────────────────────────────────────────────────────────
    public static List<DtcButtonAction> BuildWaypointSequence(List<DtcWaypoint> waypoints)
    {
        // Each waypoint is fully entered before the next; the last ENT waits PresetDelay (300 ms)
        // instead of ShortDelay before the next waypoint number.
        var actions = new List<DtcButtonAction>();

        // TypeDigits drops non-digit characters, so a minus sign or decimal separator in a number
        // or altitude string is not typed; -50 is entered as 50.
        foreach (var wp in waypoints)
        {
            // 1. Select waypoint number
            actions.AddRange(TypeDigits(wp.Number.ToString()));

            // 2. ENT — confirms waypoint selection
            actions.AddRange(LongPress(UFC, UFC_ENT, EntHoldDelay, ShortDelay));

            // 3. OPT1 — enters coordinate entry
            actions.AddRange(Tap(UFC, UFC_OPT1, ShortDelay));

            // 4. Digits = latitude (7 digits)
            string latDigits = FormatCoordForUfc(wp.Latitude, isLatitude: true);
            // Example: 36.5 becomes 2363000 (prefix 2, 36°, 30', 00"); a longitude of -115.25
            // becomes 41151500.
            actions.AddRange(TypeDigits(latDigits));

            // 5. ENT
            actions.AddRange(LongPress(UFC, UFC_ENT, EntHoldDelay, ShortDelay));

            // 6. Digits = longitude (8 digits)
            string lonDigits = FormatCoordForUfc(wp.Longitude, isLatitude: false);
            actions.AddRange(TypeDigits(lonDigits));

            // 7. ENT
            actions.AddRange(LongPress(UFC, UFC_ENT, EntHoldDelay, ShortDelay));

            // 8. OPT3 — altitude entry
            actions.AddRange(Tap(UFC, UFC_OPT3, ShortDelay));

            // 9. Type altitude digits
            actions.AddRange(TypeDigits(wp.Altitude.ToString()));

            // 10. ENT — confirms altitude
            actions.AddRange(LongPress(UFC, UFC_ENT, EntHoldDelay, PresetDelay));
        }

        return actions;
    }

    // ══════════════════════════════════════════════════════════════
    //  INTERNAL HELPERS
    // ══════════════════════════════════════════════════════════════

    // ─────────────────────────────────────────────────────────────
    //  PressButton - single button action with hold and post-release delay.
    // ─────────────────────────────────────────────────────────────
    private static DtcButtonAction PressButton(int device, int command,
        int holdMs = 100, int postDelayMs = KeyPostDelay, double value = 1.0)
    {
        // The 100 ms default hold applies only when holdMs is omitted; every call in this class
        // passes one.
        return new DtcButtonAction
        {
            Device = device,
            Command = command,
            Value = value,
            HoldMs = holdMs,
            PostDelayMs = postDelayMs
        };
    }

    // ─────────────────────────────────────────────────────────────
    //  Tap - short press using KeyDelay as hold time.
    // ─────────────────────────────────────────────────────────────
    private static List<DtcButtonAction> Tap(int device, int command, int postDelayMs = KeyPostDelay)
    {
        return new() {
            PressButton(device, command, KeyDelay, postDelayMs)
        };
    }

    /// <summary>
    /// Built the same way as PressAndRelease; every caller here passes EntHoldDelay, so the 300 and
    /// 200 ms defaults are not used.
    /// </summary>
    private static List<DtcButtonAction> LongPress(int device, int command,
        int holdMs = 300, int postDelayMs = 200)
    {
        return new() {
            PressButton(device, command, holdMs, postDelayMs)
        };
    }

    // ─────────────────────────────────────────────────────────────
    //  PressAndRelease - one press held for holdMs, then delayAfterMs.
    // ─────────────────────────────────────────────────────────────
    private static List<DtcButtonAction> PressAndRelease(int device, int command,
        int holdMs = 100, int delayAfterMs = KeyPostDelay)
    {
        return new List<DtcButtonAction>
        {
            PressButton(device, command, holdMs, delayAfterMs),
        };
    }

    // ─────────────────────────────────────────────────────────────
    //  Formatting helpers
    // ─────────────────────────────────────────────────────────────
    private static string FormatFrequency(double frequency)
    {
        // The 000.000 pattern rounds to three decimals and pads to at least three integer digits,
        // then the point is dropped: 251.0 becomes 251000 and 30.5 becomes 030500. The invariant
        // culture keeps the separator a point so Replace finds it.
        return frequency.ToString("000.000", CultureInfo.InvariantCulture)
            .Replace(".", "");
    }

    /// <summary>
    /// Format latitude or longitude for F/A-18C UFC entry.
    ///   Latitude (7 digits) = sign + DD  + MM  + SS
    ///   Longitude (8 digits) = sign + DDD + MM  + SS
    ///
    /// Sign prefix chars ("2"/"8" for lat, "6"/"4" for lon) form the
    /// first digit.
    /// </summary>
    private static string FormatCoordForUfc(double decimalDegrees, bool isLatitude)
    {
        // Zero counts as north or east. The prefix digit carries the only sign information;
        // degrees, minutes and seconds come from the absolute value.
        string signPrefix;
        if (isLatitude)
            signPrefix = decimalDegrees >= 0 ? "2" : "8";
        else
            signPrefix = decimalDegrees >= 0 ? "6" : "4";

        // Take absolute value, split into degrees, minutes and seconds
        double abs = Math.Abs(decimalDegrees);
        // Casts truncate, so degrees and minutes are floors; only seconds are rounded, which is
        // what makes the carry below possible.
        int deg = (int)abs;
        double remainingMinutes = (abs - deg) * 60.0;
        int min = (int)remainingMinutes;
        int sec = (int)Math.Round((remainingMinutes - min) * 60.0);

        // Guard against 60-second overflow after rounding (e.g. 29.9992°)
        if (sec >= 60) { sec = 0; min++; }
        // Carries cascade: 29.9999° gives 29°59' and 59.64", which rounds to 60, so seconds become
        // 0, minutes reach 60 and become 0, and degrees become 30, typed as 2300000.
        if (min >= 60) { min = 0; deg++; }

        // D2 and D3 are minimum widths; a latitude of 100 degrees or more would widen the string
        // to 8 digits.
        if (isLatitude)
        {
            // 7 digits: sign(1) + DD(2) + MM(2) + SS(2)
            return $"{signPrefix}{deg:D2}{min:D2}{sec:D2}";
        }
        else
        {
            // 8 digits: sign(1) + DDD(3) + MM(2) + SS(2)
            return $"{signPrefix}{deg:D3}{min:D2}{sec:D2}";
        }
    }

    // ─────────────────────────────────────────────────────────────
    //  TypeDigits - maps each digit character to UFC_0 (3018) + digit
    //  and emits one tap per digit; other characters are skipped.
    // ─────────────────────────────────────────────────────────────
    private static List<DtcButtonAction> TypeDigits(string digits)
    {
        // Each digit maps to UFC_0 plus its value, so 251000 taps 3020, 3023, 3019, 3018, 3018,
        // 3018, each held 55 ms with 50 ms after. Only ASCII 0 to 9 count; an empty string yields
        // no actions.
        var actions = new List<DtcButtonAction>();

        foreach (char c in digits)
        {
            if (c >= '0' && c <= '9')
            {
                int cmd = UFC_0 + (c - '0');
                actions.AddRange(Tap(UFC, cmd, KeyPostDelay));
            }
        }

        return actions;
    }
}
