/*
 * Runs the settings store end to end against the per-user application-data folder under the test
 * home. A first load with no files gives one default profile, a save puts the licence fields in a
 * file of their own, and a reload brings both back. It also checks that an old flat config, with
 * app, port and restore lists at the top level, is moved into a single default profile. It checks
 * as well that the trial start kept by the trial guard outlives deletion of the licence file.
 */
using DCSCockpitLauncher.Models;
using DCSCockpitLauncher.Services;
using Xunit;

namespace DCSCockpitLauncher.Tests;

public class ConfigTests
{
    /// <summary>
    /// This resolves under the temporary home that the test module sets before any service runs, so
    /// these files never touch the real user's folder.
    /// </summary>
    private static readonly string AppDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelnoRio");

    [Fact]
    public void FirstLoadGivesDefaultProfile_SaveThenLoadKeepsProfiles_LicenceGoesToItsOwnFile()
    {
        // Deleting the whole folder first makes the load below a true first run, whatever earlier
        // tests left behind.
        if (Directory.Exists(AppDataDir)) Directory.Delete(AppDataDir, true);

        var settings = ConfigService.Load();
        var profile = settings.GetActiveProfile();
        Assert.Equal("Default", profile.Name);
        // A fresh profile carries one example app, while the top-level Apps list stays empty
        // because apps live inside profiles.
        Assert.Equal("Example App", Assert.Single(profile.Apps).Name);
        Assert.Empty(settings.Apps);

        settings.Profiles.Add(new LaunchProfile { Name = "VR", DcsVrEnabled = true });
        settings.ActiveProfileName = "VR";
        settings.GetActiveProfile().Apps.Add(new AppEntry { Name = "SimAppPro", Path = @"C:\SimAppPro.exe" });
        settings.SerialKey = "GONO-1111-2222-3333";
        settings.TrialStartDate = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
        settings.TrialHash = "ABCDEF0123456789";
        ConfigService.Save(settings);

        // Reading the raw files shows where each field was written: the serial key and the trial
        // hash must appear in the licence file and nowhere in the config file.
        var config = File.ReadAllText(Path.Combine(AppDataDir, "config.json"));
        var license = File.ReadAllText(Path.Combine(AppDataDir, "license.json"));
        Assert.DoesNotContain("GONO-1111-2222-3333", config);
        Assert.DoesNotContain("ABCDEF0123456789", config);
        Assert.Contains("GONO-1111-2222-3333", license);
        Assert.Contains("ABCDEF0123456789", license);

        var reloaded = ConfigService.Load();
        // Profiles come back in the order they were saved, and the active name set before saving
        // selects VR again after the reload.
        Assert.Equal(new[] { "Default", "VR" }, reloaded.Profiles.Select(p => p.Name));
        Assert.Equal("SimAppPro", Assert.Single(reloaded.GetActiveProfile().Apps).Name);
        Assert.True(reloaded.GetActiveProfile().DcsVrEnabled);
        Assert.Equal("GONO-1111-2222-3333", reloaded.SerialKey);
        Assert.Equal(settings.TrialStartDate, reloaded.TrialStartDate);
    }

    [Fact]
    public void Version1FlatListsMoveIntoDefaultProfile()
    {
        Directory.CreateDirectory(AppDataDir);
        // Removing the licence file keeps licence values from an earlier test out of this load,
        // and the next write replaces any existing config.
        File.Delete(Path.Combine(AppDataDir, "license.json"));
        // This is the old layout: the lists sit at the top level and there is no Profiles key.
        File.WriteAllText(Path.Combine(AppDataDir, "config.json"), """
            {
              "Apps": [ { "Name": "Helios", "Path": "C:\\Helios.exe" } ],
              "ComPortConfigs": [ { "Port": 5, "Label": "UFC" } ],
              "FileRestoreEntries": [ { "Name": "Options", "BackupPath": "a", "TargetPath": "b" } ]
            }
            """);

        var settings = ConfigService.Load();

        // Exactly one profile is created and it is the active one. Each of the three old lists
        // ends up inside it, and the top-level copies are emptied.
        var profile = Assert.Single(settings.Profiles);
        Assert.Same(profile, settings.GetActiveProfile());
        Assert.Equal("Helios", Assert.Single(profile.Apps).Name);
        Assert.Equal(5, Assert.Single(profile.ComPortConfigs).Port);
        Assert.Equal("Options", Assert.Single(profile.FileRestoreEntries).Name);
        Assert.Empty(settings.Apps);
        Assert.Empty(settings.ComPortConfigs);
        Assert.Empty(settings.FileRestoreEntries);
    }

    [Fact]
    public void TrialStartSurvivesLossOfLicenseFile()
    {
        var start = new DateTime(2026, 12, 2, 9, 30, 0, DateTimeKind.Utc);
        var settings = ConfigService.Load();
        settings.TrialStartDate = start;
        settings.TrialHash = "0123456789ABCDEF";
        ConfigService.Save(settings);
        // The trial start is stored a second time through the trial guard, apart from the saved
        // settings.
        TrialGuardService.StoreTrialStart(start);

        File.Delete(Path.Combine(AppDataDir, "license.json"));

        // Once the licence file is gone the settings lose the trial start, but the guard's
        // separate copy still returns the same instant.
        Assert.Null(ConfigService.Load().TrialStartDate);
        Assert.Equal(start, TrialGuardService.GetStoredTrialStart());
    }
}
