/*
 * Compares backup copies against their live target files, restores chosen backups over the
 * targets, and can undo one restore per target. RestoreSingle keeps the replaced target beside it
 * with the .undo-backup suffix. GetUndoableEntries and UndoRestore find that copy only through the
 * same suffix, so they see only restores made while a target existed.
 */
using DCSCockpitLauncher.Models;

namespace DCSCockpitLauncher.Services;

public static class FileRestoreService
{
    private const string UndoSuffix = ".undo-backup";

    public enum RestoreResult { Success, Skipped, Error }

    /// <summary>
    /// An entry is returned only when both files exist and their bytes differ. Missing files are
    /// skipped quietly, and comparison errors are logged and skipped.
    /// </summary>
    public static List<FileRestoreEntry> GetEntriesNeedingRestore(List<FileRestoreEntry> entries)
    {
        var needs = new List<FileRestoreEntry>();
        foreach (var entry in entries)
        {
            try
            {
                if (!File.Exists(entry.BackupPath) || !File.Exists(entry.TargetPath))
                    continue;

                if (!FilesAreEqual(entry.BackupPath, entry.TargetPath))
                    needs.Add(entry);
            }
            catch (Exception ex)
            {
                LogService.Warn($"[File Restore] Error checking \"{entry.Name}\": {ex.Message}");
            }
        }
        return needs;
    }

    public static RestoreResult RestoreSingle(FileRestoreEntry entry)
    {
        try
        {
            if (!File.Exists(entry.BackupPath))
            {
                LogService.Warn($"[File Restore] Backup not found: {entry.BackupPath}");
                return RestoreResult.Skipped;
            }

            // Save current version as undo copy before overwriting
            if (File.Exists(entry.TargetPath))
                File.Copy(entry.TargetPath, entry.TargetPath + UndoSuffix, overwrite: true);

            File.Copy(entry.BackupPath, entry.TargetPath, overwrite: true);
            LogService.Info($"[File Restore] Restored \"{entry.Name}\".");
            return RestoreResult.Success;
        }
        catch (Exception ex)
        {
            LogService.Error($"[File Restore] Failed to restore \"{entry.Name}\": {ex.Message}");
            return RestoreResult.Error;
        }
    }

    public static List<FileRestoreEntry> GetUndoableEntries(List<FileRestoreEntry> entries)
    {
        return entries.Where(e => File.Exists(e.TargetPath + UndoSuffix)).ToList();
    }

    public static bool UndoRestore(FileRestoreEntry entry)
    {
        string undoPath = entry.TargetPath + UndoSuffix;
        try
        {
            if (!File.Exists(undoPath))
                return false;

            File.Copy(undoPath, entry.TargetPath, overwrite: true);
            // The undo copy is removed only after the copy back succeeds, so a failed undo leaves
            // it in place for another try.
            File.Delete(undoPath);
            LogService.Info($"[File Restore] Undone \"{entry.Name}\".");
            return true;
        }
        catch (Exception ex)
        {
            LogService.Error($"[File Restore] Undo failed for \"{entry.Name}\": {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Unequal lengths return false at once. Otherwise the streams are compared chunk by chunk; for
    /// example, two 100,000-byte files are compared as 65,536 bytes and then 34,464.
    /// </summary>
    private static bool FilesAreEqual(string path1, string path2)
    {
        var f1 = new FileInfo(path1);
        var f2 = new FileInfo(path2);

        if (f1.Length != f2.Length)
            return false;

        // Compare in 64 KB chunks
        const int chunkSize = 65536;
        using var s1 = File.OpenRead(path1);
        using var s2 = File.OpenRead(path2);

        var buf1 = new byte[chunkSize];
        var buf2 = new byte[chunkSize];

        int bytesRead;
        while ((bytesRead = s1.Read(buf1, 0, chunkSize)) > 0)
        {
            // Reads exactly as many bytes as the first stream returned, which keeps both streams
            // aligned. If the second file shrinks after the length check, this throws, and
            // GetEntriesNeedingRestore logs the error.
            s2.ReadExactly(buf2, 0, bytesRead);
            if (!buf1.AsSpan(0, bytesRead).SequenceEqual(buf2.AsSpan(0, bytesRead)))
                return false;
        }

        return true;
    }
}
