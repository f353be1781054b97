/*
 * Backs up the DCS Saved Games\Config\Input folder as timestamped zip files under
 * Documents\Go-NoGo\HOTAS Backups, lists those backups, and restores one by replacing the Input
 * folder. A restore first zips the current Input folder under a HOTAS_PreRestore_ name, then
 * deletes and re-extracts it, so the earlier bindings survive only in that zip. The timestamp
 * format names the files and also drives list ordering and the display text.
 */
using System.IO;
using System.IO.Compression;

namespace DCSCockpitLauncher.Services
{
    public static class HotasBackupService
    {
        private static readonly string BackupFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Go-NoGo", "HOTAS Backups");

        /// <summary>
        /// Zips the DCS Saved Games\Config\Input folder to the backup location.
        /// </summary>
        public static string? BackupInputFolder(string dcsSavedGamesPath)
        {
            if (string.IsNullOrWhiteSpace(dcsSavedGamesPath))
            {
                LogService.Warn("[HOTAS] DCS Saved Games path not set.");
                return null;
            }

            var inputPath = Path.Combine(dcsSavedGamesPath, "Config", "Input");
            if (!Directory.Exists(inputPath))
            {
                LogService.Warn($"[HOTAS] Input folder not found: {inputPath}");
                return null;
            }

            try
            {
                if (!Directory.Exists(BackupFolder))
                    Directory.CreateDirectory(BackupFolder);

                // The stamp has one-second resolution, and CreateFromDirectory throws if the zip
                // already exists. Two backups within the same second therefore make the second one
                // return null.
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                var zipPath = Path.Combine(BackupFolder, $"HOTAS_Backup_{timestamp}.zip");

                ZipFile.CreateFromDirectory(inputPath, zipPath);

                LogService.Info($"[HOTAS] Backup created: {zipPath}");
                return zipPath;
            }
            catch (Exception ex)
            {
                LogService.Error($"[HOTAS] Backup failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Restores a backup zip to the DCS Saved Games\Config\Input folder.
        /// Creates a safety backup before overwriting.
        /// </summary>
        public static bool RestoreFromBackup(string dcsSavedGamesPath, string backupZipPath)
        {
            if (string.IsNullOrWhiteSpace(dcsSavedGamesPath))
            {
                LogService.Error("[HOTAS] DCS Saved Games path not set.");
                return false;
            }

            // The Input folder itself need not exist here, because it is recreated below.
            var inputPath = Path.Combine(dcsSavedGamesPath, "Config", "Input");

            if (!File.Exists(backupZipPath))
            {
                LogService.Error($"[HOTAS] Backup file not found: {backupZipPath}");
                return false;
            }

            try
            {
                // Safety backup: back up current Input folder before overwriting
                if (Directory.Exists(inputPath))
                {
                    // The PreRestore prefix keeps these safety zips out of ListBackups, which
                    // matches only HOTAS_Backup_ names.
                    var safetyPath = Path.Combine(GetBackupFolder(),
                        $"HOTAS_PreRestore_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.zip");
                    ZipFile.CreateFromDirectory(inputPath, safetyPath);
                    LogService.Info($"[HOTAS] Safety backup created: {safetyPath}");

                    // Input is deleted only after the safety zip succeeds. If that zip throws, the
                    // catch returns false with Input untouched.
                    Directory.Delete(inputPath, true);
                }

                Directory.CreateDirectory(inputPath);
                // If extraction fails here, the Input folder may be empty or partly filled, and
                // the safety zip holds its previous contents.
                ZipFile.ExtractToDirectory(backupZipPath, inputPath);

                LogService.Info($"[HOTAS] Restored from: {backupZipPath}");
                return true;
            }
            catch (Exception ex)
            {
                LogService.Error($"[HOTAS] Restore failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Lists all available backup zip files, newest first.
        /// </summary>
        public static List<string> ListBackups()
        {
            if (!Directory.Exists(BackupFolder))
                return new List<string>();

            // Sorting full paths in descending order gives newest first, because the zero-padded
            // yyyy-MM-dd_HH-mm-ss stamp sorts the same as text. Unlike GetBackupFolder, this does
            // not create the folder.
            return Directory.GetFiles(BackupFolder, "HOTAS_Backup_*.zip")
                .OrderByDescending(f => f)
                .ToList();
        }

        /// <summary>
        /// Gets the backup folder path, creating it if needed.
        /// </summary>
        public static string GetBackupFolder()
        {
            if (!Directory.Exists(BackupFolder))
                Directory.CreateDirectory(BackupFolder);
            return BackupFolder;
        }

        /// <summary>
        /// Extracts a readable date/time from a backup filename.
        /// </summary>
        public static string GetBackupDisplayName(string path)
        {
            // A stamp of yyyy-MM-dd_HH-mm-ss becomes "yyyy/MM/dd HH:mm:ss". Names that do not
            // split into exactly two parts, such as a HOTAS_PreRestore_ zip that splits into four,
            // are returned unchanged.
            var name = Path.GetFileNameWithoutExtension(path);
            var dateTime = name.Replace("HOTAS_Backup_", "");
            var parts = dateTime.Split('_');
            if (parts.Length == 2)
            {
                return $"{parts[0].Replace('-', '/')} {parts[1].Replace('-', ':')}";
            }
            return name;
        }
    }
}
