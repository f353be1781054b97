/*
 * Captures each display's current position and resolution into an indented JSON list and later
 * pushes such a list back to the displays. Saving walks the screens from
 * KneeboardService.GetAllScreens, reads each one's live mode through GetCurrentMode, and records
 * device name, position, size and primary flag. Loading reads the list and stages one change per
 * display with the no-reset flag, so nothing takes effect yet. A final call with a null device and
 * no mode then applies all staged changes together. Both public methods catch every exception, log
 * it and return false instead of throwing.
 */
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace DCSCockpitLauncher.Services;

/// <summary>
/// Saves the current display layout (device, position, resolution, primary) as JSON
/// and applies a saved layout with user32's ChangeDisplaySettingsEx.
/// </summary>
public static class MonitorService
{
    /// <summary>
    /// Mode index that asks EnumDisplaySettings for the mode currently in use rather than a
    /// numbered entry of the mode list.
    /// </summary>
    private const int ENUM_CURRENT_SETTINGS = -1;
    /// <summary>
    /// Bits for dmFields; LoadConfig ORs the three together so only position and size are marked as
    /// changed: 0x20 | 0x80000 | 0x100000 = 0x180020.
    /// </summary>
    private const int DM_POSITION = 0x20;
    private const int DM_PELSWIDTH = 0x80000;
    private const int DM_PELSHEIGHT = 0x100000;
    /// <summary>
    /// Flags for ChangeDisplaySettingsEx: persist the mode, make the display primary, and stage the
    /// change without applying it until the final null-device call.
    /// </summary>
    private const int CDS_UPDATEREGISTRY = 0x01;
    private const int CDS_SET_PRIMARY = 0x10;
    private const int CDS_NORESET = 0x10000000;
    private const int DISP_CHANGE_SUCCESSFUL = 0;

    /// <summary>
    /// Sequential layout with 32-character fixed strings sets the marshalled size of this struct,
    /// which GetCurrentMode writes into dmSize, so field order and types must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        /// <summary>
        /// Position on the virtual desktop; SaveConfig stores it as X and Y and LoadConfig writes
        /// it back.
        /// </summary>
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string? deviceName, ref DEVMODE devMode, IntPtr hwnd, int flags, IntPtr lParam);

    /// <summary>
    /// Overload that passes a null pointer for the mode; LoadConfig uses it with a null device to
    /// apply every staged change.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string? deviceName, IntPtr devMode, IntPtr hwnd, int flags, IntPtr lParam);

    public static bool SaveConfig(string path)
    {
        try
        {
            var layout = new List<ScreenInfo>();
            foreach (var screen in KneeboardService.GetAllScreens())
            {
                // Throws when the mode can't be read, which aborts the whole save through the
                // catch below, so no partial layout file is written.
                var mode = GetCurrentMode(screen.DeviceName);
                layout.Add(new ScreenInfo
                {
                    DeviceName = screen.DeviceName,
                    X = mode.dmPositionX,
                    Y = mode.dmPositionY,
                    Width = mode.dmPelsWidth,
                    Height = mode.dmPelsHeight,
                    IsPrimary = screen.IsPrimary
                });
            }
            File.WriteAllText(path, JsonConvert.SerializeObject(layout, Formatting.Indented));
            LogService.Info($"[Monitors] Layout of {layout.Count} display(s) saved to {path}");
            return true;
        }
        catch (Exception ex)
        {
            LogService.Error("[Monitors] Could not save layout: " + ex.Message);
            return false;
        }
    }

    public static bool LoadConfig(string path)
    {
        try
        {
            // A file holding JSON null deserializes to null and falls back to an empty list, so it
            // is reported as empty rather than throwing.
            var layout = JsonConvert.DeserializeObject<List<ScreenInfo>>(File.ReadAllText(path)) ?? new();
            if (layout.Count == 0)
            {
                LogService.Warn("[Monitors] Saved layout is empty: " + path);
                return false;
            }

            bool ok = true;
            foreach (var display in layout)
            {
                // Starts from the display's live mode so fields not listed in dmFields keep their
                // current values; a saved device that can't be read throws here and ends the
                // restore in the catch, before the apply call.
                var mode = GetCurrentMode(display.DeviceName);
                mode.dmPositionX = display.X;
                mode.dmPositionY = display.Y;
                mode.dmPelsWidth = display.Width;
                mode.dmPelsHeight = display.Height;
                mode.dmFields = DM_POSITION | DM_PELSWIDTH | DM_PELSHEIGHT;
                // Example: a saved primary display gets 0x01 | 0x10000000 | 0x10 = 0x10000011, and
                // any other display gets 0x10000001.
                int flags = CDS_UPDATEREGISTRY | CDS_NORESET | (display.IsPrimary ? CDS_SET_PRIMARY : 0);
                int result = ChangeDisplaySettingsEx(display.DeviceName, ref mode, IntPtr.Zero, flags, IntPtr.Zero);
                // A refused display is logged and flagged, but the loop continues, so the
                // remaining displays are still staged.
                if (result != DISP_CHANGE_SUCCESSFUL)
                {
                    LogService.Warn($"[Monitors] {display.DeviceName}: change refused (code {result}).");
                    ok = false;
                }
            }

            // Apply all the staged changes at once
            int applied = ChangeDisplaySettingsEx(null, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero);
            // ok stays false if any per-display change was refused, even when the final apply
            // succeeds.
            ok &= applied == DISP_CHANGE_SUCCESSFUL;
            LogService.Info(ok ? "[Monitors] Layout restored from " + path : "[Monitors] Layout only partly restored.");
            return ok;
        }
        catch (Exception ex)
        {
            LogService.Error("[Monitors] Could not restore layout: " + ex.Message);
            return false;
        }
    }

    public static string GetCurrentLayoutSummary()
    {
        try
        {
            var screens = KneeboardService.GetAllScreens();
            // Builds the text from the screen list itself rather than queried modes, trimming
            // leading backslashes and dots, so a device name of the form \\.\DISPLAY1 shows as
            // DISPLAY1.
            return $"{screens.Count} display(s): " + string.Join(", ", screens.Select(s =>
                $"{s.DeviceName.TrimStart('\\', '.')} {s.Width}x{s.Height} at ({s.X},{s.Y}){(s.IsPrimary ? " primary" : "")}"));
        }
        catch (Exception ex)
        {
            LogService.Warn("[Monitors] Could not read displays: " + ex.Message);
            return "Displays could not be read.";
        }
    }

    private static DEVMODE GetCurrentMode(string deviceName)
    {
        // dmSize must hold the struct's marshalled size before the call so the API knows how much
        // of the structure it may fill.
        var mode = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
        if (!EnumDisplaySettings(deviceName, ENUM_CURRENT_SETTINGS, ref mode))
            throw new InvalidOperationException($"Cannot read the current mode of {deviceName}.");
        return mode;
    }
}
