/*
 * Finds simulator installs and the user's saved-games folder, then reads and rewrites a kneeboard
 * position in the common ViewportHandling.lua script. WritePosition builds every edit from a
 * one-time .bak copy kept next to the script, saves the edited result to an application-data
 * folder and records a file-restore entry in the active profile, while RestoreOriginal copies the
 * .bak back and drops that entry. Monitor helpers measure the virtual desktop and convert between
 * pixels and 0–1 coordinates. Exported viewports are parsed from the active monitor-setup Lua file
 * so a proposed kneeboard rectangle can be checked for overlap.
 */
namespace DCSCockpitLauncher.Services;

using DCSCockpitLauncher.Models;
using Microsoft.Win32;

public static class KneeboardService
{
    /// <summary>
    /// Per-user folder that holds the edited script copy which the file-restore entry points at; it
    /// is created on the first successful write.
    /// </summary>
    private static readonly string AppDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GoNoGo", "KneeboardBackups");
    /// <summary>
    /// Relative to an install root; its presence is the test for a valid install and it is the only
    /// file this class edits.
    /// </summary>
    private const string ViewportRelPath = @"Scripts\Aircrafts\_Common\Cockpit\ViewportHandling.lua";
    /// <summary>
    /// Appended to the full script path, so the pristine copy sits beside the script and HasBackup
    /// and RestoreOriginal can rebuild its path from the install root alone.
    /// </summary>
    private const string BackupSuffix = ".gonogo.bak";
    /// <summary>
    /// Doubles as the lookup key for the profile entry, so renaming it would orphan entries saved
    /// under the old name.
    /// </summary>
    private const string FileRestoreEntryName = "Kneeboard Position (ViewportHandling.lua)";

    // ── DCS path detection ──────────────────────────────────────────

    public static List<string> DetectDcsInstallPaths()
    {
        var results = new List<string>();
        var drives = DriveInfo.GetDrives();
        // Each suffix is joined to every ready drive root, so with two drives up to twelve folders
        // are probed.
        string[] suffixes = { @"Program Files\Eagle Dynamics\DCS World", @"Program Files\Eagle Dynamics\DCS World OpenBeta", @"DCS World", @"DCS World OpenBeta", @"Games\DCS World", @"Eagle Dynamics\DCS World" };
        foreach (var drive in drives)
        {
            // Drives that are not ready, such as an empty removable drive, are skipped before any
            // file probe.
            if (!drive.IsReady) continue;
            string root = drive.Name;
            foreach (var suffix in suffixes)
            {
                string candidate = Path.Combine(root, suffix);
                // A folder counts only if the script exists under it, and case-insensitive dedupe
                // keeps "C:\DCS World" and "c:\dcs world" from both appearing.
                if (File.Exists(Path.Combine(candidate, ViewportRelPath)) && !results.Contains(candidate, StringComparer.OrdinalIgnoreCase))
                    results.Add(candidate);
            }
        }
        // Registry lookups run after the drive scan, so drive hits always come first in the result
        // and registry-only installs are appended after them.
        string[] regPaths = { @"SOFTWARE\Eagle Dynamics\DCS World", @"SOFTWARE\Eagle Dynamics\DCS World OpenBeta", @"SOFTWARE\WOW6432Node\Eagle Dynamics\DCS World", @"SOFTWARE\WOW6432Node\Eagle Dynamics\DCS World OpenBeta" };
        foreach (var regPath in regPaths)
        {
            // One try covers both hives for a path, so an exception from the machine hive also
            // skips the user hive for that path while the other paths still run.
            try
            {
                foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
                {
                    using var key = root.OpenSubKey(regPath);
                    // A missing key or missing "Path" value yields null and is skipped by the next
                    // check.
                    var val = key?.GetValue("Path")?.ToString();
                    if (string.IsNullOrEmpty(val)) continue;
                    if (File.Exists(Path.Combine(val, ViewportRelPath)) && !results.Contains(val, StringComparer.OrdinalIgnoreCase))
                        results.Add(val);
                }
            }
            catch { }
        }
        return results;
    }

    public static string? DetectDefaultInstallPath()
    {
        var all = DetectDcsInstallPaths();
        // Prefers the first path without "OpenBeta"; for ["D:\DCS World OpenBeta", "C:\DCS World"]
        // it returns "C:\DCS World", for only the beta path it returns that, and with no installs
        // it returns null.
        return all.FirstOrDefault(p => !p.Contains("OpenBeta", StringComparison.OrdinalIgnoreCase))
               ?? all.FirstOrDefault();
    }

    public static string? DetectSavedGamesPath()
    {
        // Only folders whose name starts with "DCS" and that contain a Config subfolder qualify.
        string savedGames = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games");
        if (!Directory.Exists(savedGames)) return null;
        string? fallback = null;
        foreach (var dir in Directory.GetDirectories(savedGames))
        {
            string name = Path.GetFileName(dir);
            if (!name.StartsWith("DCS", StringComparison.OrdinalIgnoreCase)) continue;
            if (!Directory.Exists(Path.Combine(dir, "Config"))) continue;
            // A folder named exactly "DCS" wins at once; otherwise the first qualifying folder in
            // enumeration order, such as "DCS.openbeta", is returned, or null if none qualifies.
            if (name.Equals("DCS", StringComparison.OrdinalIgnoreCase)) return dir;
            if (fallback == null) fallback = dir;
        }
        return fallback;
    }

    // ── Position read/write ─────────────────────────────────────────

    public static (int posX, int posY, int width, int height) ReadPosition(string dcsInstallPath)
    {
        // Returns (-1, -1, -1, -1) whenever no override can be read: a missing script, any of the
        // four variables absent, or any exception, including an int.Parse overflow.
        try
        {
            string luaPath = Path.Combine(dcsInstallPath, ViewportRelPath);
            if (!File.Exists(luaPath))
            {
                LogService.Warn("[Kneeboard] ViewportHandling.lua not found: " + luaPath);
                return (-1, -1, -1, -1);
            }
            string text = File.ReadAllText(luaPath);
            // The patterns accept only unsigned digits, so a negative value written by
            // WritePosition is not matched and the whole read falls back to the sentinel.
            var mPosX = System.Text.RegularExpressions.Regex.Match(text, @"local\s+gonogo_kneePosX\s*=\s*(\d+)");
            var mPosY = System.Text.RegularExpressions.Regex.Match(text, @"local\s+gonogo_kneePosY\s*=\s*(\d+)");
            var mW = System.Text.RegularExpressions.Regex.Match(text, @"local\s+gonogo_kneeW\s*=\s*(\d+)");
            var mH = System.Text.RegularExpressions.Regex.Match(text, @"local\s+gonogo_kneeH\s*=\s*(\d+)");
            // All four variables must be present; a partial block is treated as no override.
            if (mPosX.Success && mPosY.Success && mW.Success && mH.Success)
            {
                int px = int.Parse(mPosX.Groups[1].Value), py = int.Parse(mPosY.Groups[1].Value);
                int w = int.Parse(mW.Groups[1].Value), h = int.Parse(mH.Groups[1].Value);
                LogService.Info($"[Kneeboard] Read position: x={px}, y={py}, w={w}, h={h}");
                return (px, py, w, h);
            }
            LogService.Info("[Kneeboard] No Go/No-Go kneeboard variables found — using DCS defaults.");
            return (-1, -1, -1, -1);
        }
        catch (Exception ex) { LogService.Error("[Kneeboard] Failed to read position: " + ex.Message); return (-1, -1, -1, -1); }
    }

    /// <summary>
    /// Returns false without touching the script when it is missing, when the default viewport
    /// assignment cannot be found, or on any exception.
    /// </summary>
    public static bool WritePosition(string dcsInstallPath, int posX, int posY, int width, int height, AppSettings settings)
    {
        try
        {
            string luaPath = Path.Combine(dcsInstallPath, ViewportRelPath);
            if (!File.Exists(luaPath)) { LogService.Error("[Kneeboard] ViewportHandling.lua not found: " + luaPath); return false; }

            string backupPath = luaPath + BackupSuffix;
            // Copied only when absent and never overwritten, so the .bak keeps the script as it
            // was before the first write even after later writes.
            if (!File.Exists(backupPath)) { File.Copy(luaPath, backupPath, false); LogService.Info("[Kneeboard] Original backup created: " + backupPath); }

            // Reading from the .bak rather than the live script means repeated writes never stack
            // override blocks: each call yields one block followed by the untouched original.
            string original = File.ReadAllText(backupPath);
            string variableBlock =
                "-- ═══ Go/No-Go Systems — Kneeboard Position Override ═══\r\n" +
                "-- These variables are injected by Go/No-Go Systems.\r\n" +
                "-- If DCS updates overwrite this file, Go/No-Go's File Restore\r\n" +
                "-- will re-apply your settings automatically.\r\n" +
                "-- To remove: delete these lines or click 'Restore Original' in Go/No-Go.\r\n" +
                $"local gonogo_kneePosX = {posX}\r\n" +
                $"local gonogo_kneePosY = {posY}\r\n" +
                $"local gonogo_kneeW    = {width}\r\n" +
                $"local gonogo_kneeH    = {height}\r\n" +
                "-- ═══ End Go/No-Go Override ═══\r\n\r\n";
            // The block is placed ahead of the original text so the locals are defined before the
            // replaced assignment that reads them.
            string modified = variableBlock + original;

            string replacement = "$1{gonogo_kneePosX, gonogo_kneePosY, gonogo_kneeW, gonogo_kneeH}";
            // $1 keeps the "dedicated_viewport =" prefix with its spacing and swaps only the
            // default_x/default_y/default_width/default_height table for the four injected locals.
            modified = System.Text.RegularExpressions.Regex.Replace(
                modified,
                @"(dedicated_viewport\s*=\s*)\{default_x\s*,\s*default_y\s*,\s*default_width\s*,\s*default_height\}",
                replacement);
            // An unchanged string means the pattern matched nothing, so the write is abandoned
            // rather than leaving unused variables in the file.
            if (modified == variableBlock + original) { LogService.Error("[Kneeboard] Default viewport assignment not found in ViewportHandling.lua — position not applied."); return false; }
            File.WriteAllText(luaPath, modified);
            LogService.Info($"[Kneeboard] ViewportHandling.lua modified: posX={posX}, posY={posY}, w={width}, h={height}");

            // Save modified copy to our AppData backup folder
            if (!Directory.Exists(AppDataDir)) Directory.CreateDirectory(AppDataDir);
            string backupLuaPath = Path.Combine(AppDataDir, "ViewportHandling.lua");
            // Overwritten on every successful write, so the restore copy always matches the latest
            // applied position.
            File.Copy(luaPath, backupLuaPath, true);
            LogService.Info("[Kneeboard] Modified copy saved for File Restore: " + backupLuaPath);

            // Auto-add File Restore entry
            AddFileRestoreEntry(settings, backupLuaPath, luaPath);

            return true;
        }
        catch (Exception ex) { LogService.Error("[Kneeboard] Failed to write position: " + ex.Message); return false; }
    }

    /// <summary>
    /// Matches an existing entry by target path or by the fixed name, updates its paths instead of
    /// adding a duplicate, then saves the settings in either case.
    /// </summary>
    private static void AddFileRestoreEntry(AppSettings settings, string backupPath, string targetPath)
    {
        // Check if entry already exists (by target path or name)
        var existing = settings.GetActiveProfile().FileRestoreEntries.FirstOrDefault(e =>
            e.TargetPath.Equals(targetPath, StringComparison.OrdinalIgnoreCase)
            || e.Name.Equals(FileRestoreEntryName, StringComparison.OrdinalIgnoreCase));

        if (existing != null)
        {
            // Update paths in case they changed
            existing.BackupPath = backupPath;
            existing.TargetPath = targetPath;
            LogService.Info("[Kneeboard] File Restore entry updated.");
        }
        else
        {
            settings.GetActiveProfile().FileRestoreEntries.Add(new FileRestoreEntry
            {
                Name = FileRestoreEntryName,
                BackupPath = backupPath,
                TargetPath = targetPath
            });
            LogService.Info("[Kneeboard] File Restore entry added automatically.");
        }

        ConfigService.Save(settings);
    }

    /// <summary>
    /// Returns false without changes when no .bak exists; otherwise it overwrites the script with
    /// the .bak and removes the profile entry found by name.
    /// </summary>
    public static bool RestoreOriginal(string dcsInstallPath, AppSettings settings)
    {
        try
        {
            string luaPath = Path.Combine(dcsInstallPath, ViewportRelPath);
            string backupPath = luaPath + BackupSuffix;
            if (!File.Exists(backupPath))
            {
                LogService.Warn("[Kneeboard] No backup file found to restore.");
                return false;
            }
            // The .bak itself is left in place, so HasBackup stays true and a later WritePosition
            // starts from the same pristine text.
            File.Copy(backupPath, luaPath, true);
            LogService.Info("[Kneeboard] Original restored: " + backupPath + " → " + luaPath);

            // Remove File Restore entry
            var existing = settings.GetActiveProfile().FileRestoreEntries.FirstOrDefault(e =>
                e.Name.Equals(FileRestoreEntryName, StringComparison.OrdinalIgnoreCase));
            // Settings are saved only when an entry was removed.
            if (existing != null)
            {
                settings.GetActiveProfile().FileRestoreEntries.Remove(existing);
                ConfigService.Save(settings);
                LogService.Info("[Kneeboard] File Restore entry removed.");
            }

            return true;
        }
        catch (Exception ex)
        {
            LogService.Error("[Kneeboard] Restore failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Rebuilds the .bak path the same way WritePosition creates it.
    /// </summary>
    public static bool HasBackup(string dcsInstallPath)
    {
        return File.Exists(Path.Combine(dcsInstallPath, ViewportRelPath) + BackupSuffix);
    }

    // ── Monitor / viewport detection ─────────────────────────────────

    /// <summary>Enumerate all connected monitors.</summary>
    public static List<ScreenInfo> GetAllScreens()
    {
        // Bounds are copied as reported, so X and Y can be negative for monitors left of or above
        // the primary.
        var result = new List<ScreenInfo>();
        foreach (var screen in System.Windows.Forms.Screen.AllScreens)
        {
            result.Add(new ScreenInfo
            {
                DeviceName = screen.DeviceName,
                X = screen.Bounds.X,
                Y = screen.Bounds.Y,
                Width = screen.Bounds.Width,
                Height = screen.Bounds.Height,
                IsPrimary = screen.Primary
            });
        }
        return result;
    }

    /// <summary>Get the virtual desktop bounding box (total span of all monitors).</summary>
    public static (int x, int y, int w, int h) GetVirtualDesktopBounds()
    {
        var screens = GetAllScreens();
        // With no screens reported, a single 1920×1080 desktop at the origin is assumed.
        if (screens.Count == 0)
            return (0, 0, 1920, 1080);

        // Monitors at (0,0,1920×1080) and (1920,0,2560×1440) give minX 0, minY 0, maxX 4480 and
        // maxY 1440, returned as (0, 0, 4480, 1440).
        int minX = screens.Min(s => s.X);
        int minY = screens.Min(s => s.Y);
        int maxX = screens.Max(s => s.X + s.Width);
        int maxY = screens.Max(s => s.Y + s.Height);
        return (minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>
    /// Convert a pixel position (absolute on virtual desktop) to normalised
    /// (0–1) coordinates that match DCS ViewportHandling.lua semantics.
    /// NormalisedX = (pixelX - vdX) / vdWidth
    /// NormalisedY = (pixelY - vdY) / vdHeight
    /// </summary>
    public static (double normX, double normY) PixelToNormalised(double pixelX, double pixelY)
    {
        // On that 4480×1440 desktop, pixel (2240, 720) maps to (0.5, 0.5); points outside the
        // desktop are clamped into 0–1.
        var (vdX, vdY, vdW, vdH) = GetVirtualDesktopBounds();
        double normX = (pixelX - vdX) / vdW;
        double normY = (pixelY - vdY) / vdH;
        return (Math.Clamp(normX, 0.0, 1.0), Math.Clamp(normY, 0.0, 1.0));
    }

    /// <summary>
    /// Convert normalised (0–1) coordinates back to pixel position on the
    /// virtual desktop.
    /// </summary>
    public static (double pixelX, double pixelY) NormalisedToPixel(double normX, double normY)
    {
        // No clamping here, so inputs outside 0–1 yield pixels beyond the desktop edges.
        var (vdX, vdY, vdW, vdH) = GetVirtualDesktopBounds();
        double pixelX = vdX + normX * vdW;
        double pixelY = vdY + normY * vdH;
        return (pixelX, pixelY);
    }

    /// <summary>
    /// Parse exported 3D viewports from the active DCS monitor setup.
    /// Returns list of (name, x, y, width, height).
    /// </summary>
    public static List<DcsViewport> DetectExportedViewports(string dcsSavedGamesPath)
    {
        // Reads the active setup name from Config\options.lua, then parses
        // Config\MonitorSetup\<name>.lua; any missing file, missing key or exception yields an
        // empty or partial list instead of throwing.
        var viewports = new List<DcsViewport>();
        try
        {
            // Read active monitor setup from options.lua
            string optionsPath = Path.Combine(dcsSavedGamesPath, "Config", "options.lua");
            if (!File.Exists(optionsPath)) return viewports;

            string optionsText = File.ReadAllText(optionsPath);
            // Captures the quoted value of the ["multiMonitorSetup"] key.
            var setupMatch = System.Text.RegularExpressions.Regex.Match(optionsText, @"\[""multiMonitorSetup""\]\s*=\s*""([^""]+)""");
            if (!setupMatch.Success) return viewports;

            string setupName = setupMatch.Groups[1].Value;
            LogService.Info("[Kneeboard] Active monitor setup: " + setupName);

            string setupPath = Path.Combine(dcsSavedGamesPath, "Config", "MonitorSetup", setupName + ".lua");
            if (!File.Exists(setupPath)) return viewports;

            string setupText = File.ReadAllText(setupPath);
            viewports = ParseViewportsFromLua(setupText);

            LogService.Info($"[Kneeboard] Detected {viewports.Count} exported viewport(s)");
        }
        catch (Exception ex)
        {
            LogService.Error("[Kneeboard] Viewport detection failed: " + ex.Message);
        }
        return viewports;
    }

    private static List<DcsViewport> ParseViewportsFromLua(string content)
    {
        var viewports = new List<DcsViewport>();
        // Matches name = { ... } with no braces inside the body, so only innermost tables are
        // captured and an outer wrapper table is not matched as a whole.
        var rx = new System.Text.RegularExpressions.Regex(
            @"(\w+)\s*=\s*\{([^}]+)\}",
            System.Text.RegularExpressions.RegexOptions.Singleline);

        // Known non-viewport keys at the top level
        var skipKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Center", "Viewports", "UIMainView", "GU_MAIN_VIEWPORT",
            "VR_MIRROR", "_"
        };

        foreach (System.Text.RegularExpressions.Match m in rx.Matches(content))
        {
            string name = m.Groups[1].Value;
            // Entries named in the skip set are dropped even when they carry sizes.
            if (skipKeys.Contains(name)) continue;

            string block = m.Groups[2].Value;
            int x = ExtractLuaInt(block, "x");
            int y = ExtractLuaInt(block, "y");
            int w = ExtractLuaInt(block, "width");
            int h = ExtractLuaInt(block, "height");

            // A table counts as a viewport only with positive width and height, since
            // ExtractLuaInt returns -1 for a missing key.
            if (w > 0 && h > 0)
            {
                // A missing x or y becomes 0; because -1 is also the missing-key result, an
                // explicit -1 coordinate becomes 0 as well.
                if (x == -1) x = 0;
                if (y == -1) y = 0;
                viewports.Add(new DcsViewport { Name = name, X = x, Y = y, Width = w, Height = h });
            }
        }

        return viewports;
    }

    private static int ExtractLuaInt(string block, string key)
    {
        // Takes the first occurrence of the key followed by "=" and a possibly negative integer;
        // no match or an out-of-range number returns -1.
        var match = System.Text.RegularExpressions.Regex.Match(block, key + @"\s*=\s*(-?\d+)");
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out int val))
            return -1;
        return val;
    }

    /// <summary>
    /// Check if a proposed kneeboard rect overlaps with any exported viewport.
    /// Returns the overlapping viewport name, or null if no conflict.
    /// </summary>
    public static string? CheckViewportOverlap(int posX, int posY, int w, int h, List<DcsViewport> viewports)
    {
        // Kneeboard (100,100,400×600) against viewport (0,0,300×200): 100<300, 500>0, 100<200 and
        // 700>0 all hold, so that viewport's name is returned; edges that only touch do not count.
        int kneeRight = posX + w;
        int kneeBottom = posY + h;

        foreach (var vp in viewports)
        {
            int vpRight = vp.X + vp.Width;
            int vpBottom = vp.Y + vp.Height;

            // The first overlapping viewport in list order is returned and the rest are not
            // checked.
            if (posX < vpRight && kneeRight > vp.X && posY < vpBottom && kneeBottom > vp.Y)
                return vp.Name;
        }
        return null;
    }

    /// <summary>
    /// One exported viewport rectangle in monitor-setup pixel coordinates as parsed from the Lua
    /// table.
    /// </summary>
    public class DcsViewport
    {
        public string Name { get; set; } = "";
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}

/// <summary>
/// One monitor's bounds on the virtual desktop plus whether it is the primary display.
/// </summary>
public class ScreenInfo
{
    public string DeviceName { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsPrimary { get; set; }
}
