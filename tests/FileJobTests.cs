/*
 * Runs the file-changing services against fresh temporary folders. It covers restoring backed-up
 * files over changed targets with an undo copy, writing a kneeboard position into the viewport Lua
 * script with a backup and a restore entry, and flipping the VR flag in options.lua. It also
 * covers zipping and restoring the input bindings folder and emptying the shader cache. Each test
 * builds the files it needs, then reads them back to check what changed and what was left alone.
 */
using DCSCockpitLauncher.Models;
using DCSCockpitLauncher.Services;
using Xunit;

namespace DCSCockpitLauncher.Tests;

public class FileJobTests
{
    [Fact]
    public void ChangedTargetIsFoundRestoredWithUndoCopyAndUndone()
    {
        var dir = TestEnvironment.NewFolder("restore");
        string Write(string name, string text) { var p = Path.Combine(dir, name); File.WriteAllText(p, text); return p; }
        // The backup and target contents differ, so this entry needs a restore.
        var changed = new FileRestoreEntry { Name = "Options", BackupPath = Write("good.lua", "mine"), TargetPath = Write("dcs.lua", "dcs update") };
        // The contents are equal, so this entry needs none.
        var same = new FileRestoreEntry { Name = "Same", BackupPath = Write("a.lua", "x"), TargetPath = Write("b.lua", "x") };
        // Its backup file does not exist, but it shares the changed entry's target, which affects
        // the undo count below.
        var noBackup = new FileRestoreEntry { Name = "Lost", BackupPath = Path.Combine(dir, "missing.lua"), TargetPath = changed.TargetPath };
        var entries = new List<FileRestoreEntry> { changed, same, noBackup };

        // Only the changed entry is reported; an entry whose backup is missing is never listed as
        // needing a restore.
        Assert.Same(changed, Assert.Single(FileRestoreService.GetEntriesNeedingRestore(entries)));
        Assert.Equal(FileRestoreService.RestoreResult.Skipped, FileRestoreService.RestoreSingle(noBackup));
        Assert.Equal(FileRestoreService.RestoreResult.Success, FileRestoreService.RestoreSingle(changed));
        Assert.Equal("mine", File.ReadAllText(changed.TargetPath));
        // After the restore the backup and target match, so nothing is listed any more.
        Assert.Empty(FileRestoreService.GetEntriesNeedingRestore(entries));

        Assert.Equal(2, FileRestoreService.GetUndoableEntries(entries).Count); // changed and noBackup share the target
        // Undo puts back the target text from before the restore. After that nothing is undoable,
        // and a second undo returns false.
        Assert.True(FileRestoreService.UndoRestore(changed));
        Assert.Equal("dcs update", File.ReadAllText(changed.TargetPath));
        Assert.Empty(FileRestoreService.GetUndoableEntries(entries));
        Assert.False(FileRestoreService.UndoRestore(changed));
    }

    [Fact]
    public void KneeboardPositionIsWrittenReadBackAndRestored()
    {
        var install = TestEnvironment.NewFolder("DCS World");
        var lua = Path.Combine(install, @"Scripts\Aircrafts\_Common\Cockpit\ViewportHandling.lua");
        Directory.CreateDirectory(Path.GetDirectoryName(lua)!);
        const string original = "function update()\n    dedicated_viewport = {default_x, default_y, default_width, default_height}\nend\n";
        File.WriteAllText(lua, original);
        var settings = new AppSettings();
        // Migrating gives the fresh settings an active profile that the restore entry can be added
        // to.
        settings.MigrateToProfiles();

        // A value of -1 in every field means no position has been written yet.
        Assert.Equal((-1, -1, -1, -1), KneeboardService.ReadPosition(install));
        // The write replaces the default viewport line with locals holding the position. It keeps
        // the untouched file as .gonogo.bak and adds a restore entry.
        Assert.True(KneeboardService.WritePosition(install, 2600, 120, 550, 800, settings));

        var text = File.ReadAllText(lua);
        Assert.Contains("local gonogo_kneePosX = 2600", text);
        Assert.Contains("dedicated_viewport = {gonogo_kneePosX, gonogo_kneePosY, gonogo_kneeW, gonogo_kneeH}", text);
        Assert.Equal(original, File.ReadAllText(lua + ".gonogo.bak"));
        Assert.True(KneeboardService.HasBackup(install));
        var entry = Assert.Single(settings.GetActiveProfile().FileRestoreEntries);
        Assert.Equal(lua, entry.TargetPath);
        // The restore entry's backup holds the edited text; the original lives only in the
        // .gonogo.bak file.
        Assert.Equal(text, File.ReadAllText(entry.BackupPath));
        Assert.Equal((2600, 120, 550, 800), KneeboardService.ReadPosition(install));

        // Writing again re-applies over the original and keeps one restore entry
        Assert.True(KneeboardService.WritePosition(install, 10, 20, 300, 400, settings));
        // There is still one entry after the second write, so the entry for this file is replaced
        // rather than added again.
        Assert.Single(settings.GetActiveProfile().FileRestoreEntries);
        Assert.Equal((10, 20, 300, 400), KneeboardService.ReadPosition(install));

        // Restoring copies the .gonogo.bak original back over the file and removes the restore
        // entry.
        Assert.True(KneeboardService.RestoreOriginal(install, settings));
        Assert.Equal(original, File.ReadAllText(lua));
        Assert.Empty(settings.GetActiveProfile().FileRestoreEntries);

        // A file without DCS's default viewport line is left as it is and reported as failed
        File.WriteAllText(lua, "dedicated_viewport = {x, y, w, h}\n");
        File.Delete(lua + ".gonogo.bak");
        // With no default viewport line to replace, the write returns false, leaves the file as it
        // was and adds no restore entry.
        Assert.False(KneeboardService.WritePosition(install, 10, 20, 300, 400, settings));
        Assert.Equal("dedicated_viewport = {x, y, w, h}\n", File.ReadAllText(lua));
        Assert.Empty(settings.GetActiveProfile().FileRestoreEntries);
    }

    [Fact]
    public void VrSettingFlipsOnlyTheVrEnableFlag()
    {
        var savedGames = TestEnvironment.NewFolder("DCS");
        Directory.CreateDirectory(Path.Combine(savedGames, "Config"));
        var options = Path.Combine(savedGames, "Config", "options.lua");
        // Two sections each have an enable key, so the test can tell whether only the one in the
        // VR block changes.
        File.WriteAllText(options,
            "options = {\n\t[\"sound\"] = {\n\t\t[\"enable\"] = true,\n\t},\n" +
            "\t[\"VR\"] = {\n\t\t[\"box_mouse_cursor\"] = false,\n\t\t[\"enable\"] = false,\n\t},\n}\n");

        Assert.True(DcsVrService.SetVrEnabled(savedGames, true));
        Assert.True(DcsVrService.GetCurrentVrState(savedGames));
        // The key before enable in the VR block is kept as it was.
        Assert.Contains("[\"VR\"] = {\n\t\t[\"box_mouse_cursor\"] = false,\n\t\t[\"enable\"] = true", File.ReadAllText(options));

        Assert.True(DcsVrService.SetVrEnabled(savedGames, false));
        Assert.False(DcsVrService.GetCurrentVrState(savedGames));
        // The sound section's enable stays true through both writes.
        Assert.Contains("[\"sound\"] = {\n\t\t[\"enable\"] = true", File.ReadAllText(options));

        // A nested table in the VR block: only the VR flag changes, not later sections' flags
        File.WriteAllText(options,
            "options = {\n\t[\"VR\"] = {\n\t\t[\"custom\"] = {\n\t\t},\n\t\t[\"enable\"] = false,\n\t},\n" +
            "\t[\"sound\"] = {\n\t\t[\"enable\"] = false,\n\t},\n}\n");
        // Here a nested table comes ahead of the VR enable line, and a later section has enable
        // set to false; only the VR flag may turn true.
        Assert.True(DcsVrService.SetVrEnabled(savedGames, true));
        Assert.True(DcsVrService.GetCurrentVrState(savedGames));
        Assert.Contains("[\"sound\"] = {\n\t\t[\"enable\"] = false", File.ReadAllText(options));

        // A folder without a Config/options.lua file gives false.
        Assert.False(DcsVrService.SetVrEnabled(TestEnvironment.NewFolder("NoConfig"), true));
    }

    [Fact]
    public void HotasBackupIsListedAndRestored()
    {
        var savedGames = TestEnvironment.NewFolder("DCS");
        var binding = Path.Combine(savedGames, "Config", "Input", "FA-18C_hornet", "joystick", "Warthog.diff.lua");
        Directory.CreateDirectory(Path.GetDirectoryName(binding)!);
        File.WriteAllText(binding, "keyDiffs = { trigger = 1 }");

        // The service zips Config/Input and returns the zip path, which ListBackups must then
        // include.
        var zip = HotasBackupService.BackupInputFolder(savedGames);
        Assert.NotNull(zip);
        Assert.Contains(zip, HotasBackupService.ListBackups());
        // The display name is a timestamp with slashes in the date and colons in the time.
        Assert.Matches(@"^\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2}$", HotasBackupService.GetBackupDisplayName(zip));

        File.WriteAllText(binding, "keyDiffs = {}");
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(binding)!, "Stray.diff.lua"), "x");
        // The binding was changed and a stray file added, so the restore must replace the folder's
        // contents: the old text comes back and the stray file is gone.
        Assert.True(HotasBackupService.RestoreFromBackup(savedGames, zip));
        Assert.Equal("keyDiffs = { trigger = 1 }", File.ReadAllText(binding));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(binding)!));

        // A folder without Config/Input gives no zip, and the result is null.
        Assert.Null(HotasBackupService.BackupInputFolder(TestEnvironment.NewFolder("NoInput")));
    }

    [Fact]
    public void ShaderCacheIsEmptied_MissingFolderIsFine()
    {
        var savedGames = TestEnvironment.NewFolder("DCS");
        var fxo = Path.Combine(savedGames, "fxo");
        Directory.CreateDirectory(Path.Combine(fxo, "sub"));
        File.WriteAllText(Path.Combine(fxo, "a.fxo"), "x");
        File.WriteAllText(Path.Combine(fxo, "sub", "b.fxo"), "x");
        // This file sits outside fxo and must survive the clear.
        File.WriteAllText(Path.Combine(savedGames, "keep.txt"), "x");

        // The fxo folder itself stays, but all its files and subfolders go; the missing second
        // cache folder must not throw.
        ShaderCacheService.ClearShaderCache(savedGames); // metashaders2 does not exist

        Assert.True(Directory.Exists(fxo));
        Assert.Empty(Directory.EnumerateFileSystemEntries(fxo));
        Assert.True(File.Exists(Path.Combine(savedGames, "keep.txt")));
    }
}
