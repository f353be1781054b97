/*
 * Copies a Lua script embedded in the assembly into the Scripts folder of the DCS Saved Games
 * variant whose dcs.log was written most recently. It then makes sure Export.lua in the same
 * folder loads the script. Install and IsInstalled both resolve the folder through
 * FindDcsSavedGamesFolder, so they check the same place. Install catches every exception and
 * returns a message for the user. Failures start with "ERROR: ".
 */
using System.IO;
using System.Reflection;

namespace DCSCockpitLauncher.Services.Dtc;

/// <summary>
/// Installs the GoNogoDTC.lua export script to the correct DCS Saved Games folder
/// and makes sure Export.lua loads it with a dofile line.
/// </summary>
public static class DtcScriptInstaller
{
    private const string ScriptFileName = "GoNogoDTC.lua";
    private const string ExportFileName = "Export.lua";
    /// <summary>
    /// In the verbatim string, doubled quotes become single quotes. The Lua literal's "\\" is read
    /// by Lua as one backslash.
    /// </summary>
    private const string DoFileLine = @"dofile(lfs.writedir() .. ""Scripts\\GoNogoDTC.lua"")";

    public static string Install()
    {
        try
        {
            var dcsPath = FindDcsSavedGamesFolder();
            var scriptsDir = Path.Combine(dcsPath, "Scripts");

            // CreateDirectory also creates any missing parent folders, including the variant
            // folder when the default "DCS" path was chosen.
            if (!Directory.Exists(scriptsDir))
                Directory.CreateDirectory(scriptsDir);

            // Read the embedded script
            var scriptContent = GetEmbeddedLuaScript();
            // Checked before writing, so an unreadable resource never replaces an existing script
            // with empty content.
            if (string.IsNullOrEmpty(scriptContent))
            {
                LogService.Error("[DTC Installer] Could not read embedded GoNogoDTC.lua resource.");
                return "ERROR: Could not read embedded script. The app may be corrupted.";
            }

            var scriptPath = Path.Combine(scriptsDir, ScriptFileName);
            // Overwrites any existing copy, so reinstalling refreshes the script.
            File.WriteAllText(scriptPath, scriptContent);
            LogService.Info("[DTC Installer] Wrote GoNogoDTC.lua to: " + scriptPath);

            var exportPath = Path.Combine(scriptsDir, ExportFileName);
            string exportNote = EnsureExportLuaEntry(exportPath);

            return
                $"DTC script installed successfully!\n\n" +
                $"• {ScriptFileName} → {scriptPath}\n" +
                $"• {exportNote}\n\n" +
                $"Start a mission in DCS and the script will be active.";
        }
        catch (Exception ex)
        {
            // IO and permission errors from any step end up here. Files already written before the
            // failure are left as they are.
            LogService.Error("[DTC Installer] Failed: " + ex.Message);
            return "ERROR: " + ex.Message;
        }
    }

    public static bool IsInstalled()
    {
        try
        {
            var dcsPath = FindDcsSavedGamesFolder();
            var scriptPath = Path.Combine(dcsPath, "Scripts", ScriptFileName);
            var exportPath = Path.Combine(dcsPath, "Scripts", ExportFileName);

            // Both files must exist. Any occurrence of the script's file name anywhere in
            // Export.lua counts as the loader entry.
            if (!File.Exists(scriptPath)) return false;
            if (!File.Exists(exportPath)) return false;

            var content = File.ReadAllText(exportPath);
            return content.Contains(ScriptFileName);
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns a one-line note for Install's message. It covers three cases: creating Export.lua,
    /// leaving it alone when it already names the script, or appending the dofile line.
    /// </summary>
    private static string EnsureExportLuaEntry(string exportPath)
    {
        if (!File.Exists(exportPath))
        {
            File.WriteAllText(exportPath, DoFileLine + "\n");
            LogService.Info("[DTC Installer] Created Export.lua with GoNogoDTC entry.");
            return "Created Export.lua with GoNogoDTC entry.";
        }

        var content = File.ReadAllText(exportPath);

        if (content.Contains(ScriptFileName))
        {
            LogService.Info("[DTC Installer] Export.lua already contains GoNogoDTC entry.");
            return "Export.lua already has the GoNogoDTC entry (no changes needed).";
        }

        // Append the dofile line to the END of Export.lua
        var appendLine = "-- Go/No-Go DTC upload script\n" + DoFileLine + "\n";
        // TrimEnd drops trailing blank lines and spaces, so exactly one empty line separates the
        // existing content from the appended block.
        var newContent = content.TrimEnd() + "\n\n" + appendLine;
        File.WriteAllText(exportPath, newContent);
        LogService.Info("[DTC Installer] Appended GoNogoDTC entry to existing Export.lua.");
        return "Added GoNogoDTC entry to existing Export.lua.";
    }

    /// <summary>
    /// Takes the first manifest resource whose name ends with the script file name, ignoring case.
    /// A missing stream gives an empty string, which Install treats as failure.
    /// </summary>
    private static string GetEmbeddedLuaScript()
    {
        var assembly = Assembly.GetExecutingAssembly();

        // Find the resource by suffix rather than hardcoding the full path so it works
        // regardless of the RootNamespace in the build environment.
        var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(
            n => n.EndsWith(ScriptFileName, StringComparison.OrdinalIgnoreCase));

        // Fallback: try the originally-known full path
        if (resourceName == null)
            resourceName = "DCSCockpitLauncher.Resources.DtcScripts.GoNogoDTC.lua";

        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
            return string.Empty;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Compares the UTC last-write times of Logs\dcs.log under each variant. Example: logs in DCS
    /// at 10:00 and DCS.openbeta at 12:00 pick DCS.openbeta. Ties keep the earlier variant because
    /// of the strict comparison. With no log at all it falls back to "DCS".
    /// </summary>
    private static string FindDcsSavedGamesFolder()
    {
        var savedGames = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Saved Games");

        var variants = new[] { "DCS", "DCS.openbeta", "DCS.stable" };
        string? best = null;
        DateTime bestTime = DateTime.MinValue;

        foreach (var variant in variants)
        {
            var candidate = Path.Combine(savedGames, variant);
            var dcsLog = Path.Combine(candidate, "Logs", "dcs.log");
            if (File.Exists(dcsLog))
            {
                var logTime = File.GetLastWriteTimeUtc(dcsLog);
                if (logTime > bestTime) { bestTime = logTime; best = candidate; }
            }
        }

        return best ?? Path.Combine(savedGames, "DCS"); // default to DCS if nothing found
    }
}
