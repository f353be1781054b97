/*
 * Deletes every file and subfolder inside each of two cache folders under the given saved-games
 * path, leaving the folders themselves in place. Each entry is removed on its own, so one that
 * can't be deleted is logged and skipped while the rest still go.
 */
namespace DCSCockpitLauncher.Services;

/// <summary>
/// Empties DCS's shader caches (fxo and metashaders2) under the DCS Saved Games folder.
/// </summary>
public static class ShaderCacheService
{
    private static readonly string[] CacheFolders = { "fxo", "metashaders2" };

    public static void ClearShaderCache(string savedGamesPath)
    {
        foreach (var name in CacheFolders)
        {
            var folder = Path.Combine(savedGamesPath, name);
            // A missing folder is treated as empty and just logs that there was nothing to clear.
            var entries = Directory.Exists(folder) ? Directory.GetFileSystemEntries(folder) : Array.Empty<string>();
            int removed = 0;
            foreach (var entry in entries)
            {
                try
                {
                    if (Directory.Exists(entry)) Directory.Delete(entry, true);
                    else File.Delete(entry);
                    removed++;
                }
                catch (Exception ex) { LogService.Warn($"[Shaders] Could not remove {entry}: {ex.Message}"); }
            }
            LogService.Info(removed > 0
                ? $"[Shaders] {name}: removed {removed} item(s)."
                : $"[Shaders] {name}: nothing to clear.");
        }
    }
}
