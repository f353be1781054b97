/*
 * Checks the data-cartridge feature. Presets are stored separately per aircraft, and the FA18C
 * uploader turns settings into UFC and IFEI key presses. The Lua script is installed into the
 * Scripts folder, and an upload reaches a Lua process running that installed script, which prints
 * each press it receives. The upload test compares the printed presses with the sequence the
 * uploader builds. This checks the UDP transfer and the press-then-release order without fixing
 * the exact keys of any sequence.
 */
using DCSCockpitLauncher.Models.Dtc;
using DCSCockpitLauncher.Services;
using DCSCockpitLauncher.Services.Dtc;
using Xunit;

namespace DCSCockpitLauncher.Tests;

public class DtcTests
{
    /// <summary>
    /// These are device and command numbers, matched against the actions the uploader produces; a
    /// digit key's command is UfcDigit0 plus the digit.
    /// </summary>
    private const int Ufc = 25, UfcDigit0 = 3018, UfcOpt4 = 3013, UfcOpt5 = 3014, Ifei = 33, IfeiUp = 3003;

    /// <summary>
    /// The folder lies under the temporary home, so installs never write to a real simulator
    /// folder.
    /// </summary>
    private static readonly string ScriptsDir = Path.Combine(TestEnvironment.Home, "Saved Games", "DCS", "Scripts");

    [Fact]
    public void PresetsAreSavedListedAndDeletedPerAircraft()
    {
        var hornet = DtcService.CreateDefaultPreset(DtcAircraft.FA18C, "Red Flag 1");
        hornet.BingoFuel = 2500;
        // Both presets use the same name, which shows that storage is kept apart by aircraft.
        var apache = DtcService.CreateDefaultPreset(DtcAircraft.AH64D, "Red Flag 1");
        DtcService.SavePreset(hornet);
        DtcService.SavePreset(apache);

        var listed = Assert.Single(DtcService.ListPresets(DtcAircraft.FA18C), p => p.Name == "Red Flag 1");
        Assert.Equal(2500, listed.BingoFuel);
        // A default AH64D preset comes with 20 preset slots in its first radio.
        Assert.Equal(20, Assert.Single(DtcService.ListPresets(DtcAircraft.AH64D), p => p.Name == "Red Flag 1").Radios[0].Presets.Count);

        // Deleting returns true only when a preset was removed. A second delete of the same preset
        // gives false, and the other aircraft's preset with the same name stays.
        Assert.True(DtcService.DeletePreset(listed));
        Assert.DoesNotContain(DtcService.ListPresets(DtcAircraft.FA18C), p => p.Name == "Red Flag 1");
        Assert.Single(DtcService.ListPresets(DtcAircraft.AH64D), p => p.Name == "Red Flag 1");
        Assert.False(DtcService.DeletePreset(listed));
    }

    [Fact]
    public void BingoPressesIfeiUpOncePerHundredPounds()
    {
        // Only whole hundreds count, so 1750 gives 17 presses.
        var presses = FA18CUploader.BuildBingoFuelSequence(1750);
        Assert.Equal(17, presses.Count);
        Assert.All(presses, a => Assert.Equal((Ifei, IfeiUp), (a.Device, a.Command)));
        Assert.Empty(FA18CUploader.BuildBingoFuelSequence(99));
    }

    [Fact]
    public void TacanBandYUsesOpt5AndXUsesOpt4()
    {
        // A lower-case band letter must choose the same key as upper case.
        var y = FA18CUploader.BuildTacanSequence(73, "y").Select(a => a.Command).ToList();
        var x = FA18CUploader.BuildTacanSequence(73, "X").Select(a => a.Command).ToList();
        Assert.Contains(UfcOpt5, y);
        Assert.DoesNotContain(UfcOpt4, y);
        Assert.Contains(UfcOpt4, x);
        Assert.DoesNotContain(UfcOpt5, x);
    }

    [Fact]
    public void WaypointCoordinatesBecomeUfcDigitStrings()
    {
        var waypoint = new DtcWaypoint { Number = 3, Latitude = 41.508333, Longitude = -71.999999, Altitude = 1500 };

        // Runs of UFC digit presses, split by every other key
        var runs = new List<string> { "" };
        foreach (var a in FA18CUploader.BuildWaypointSequence(new List<DtcWaypoint> { waypoint }))
        {
            // A UFC command in the digit range maps back to its digit; for example, UfcDigit0 + 4
            // appends '4' to the current run.
            if (a.Device == Ufc && a.Command >= UfcDigit0 && a.Command <= UfcDigit0 + 9)
                runs[^1] += (char)('0' + a.Command - UfcDigit0);
            else if (runs[^1] != "")
                runs.Add("");
        }

        // N 41°30'30" → 2+DD+MM+SS; W 71°59'59.996" rounds up to 72°00'00" → 4+DDD+MM+SS
        Assert.Equal(new[] { "3", "2413030", "40720000", "1500" }, runs.Where(r => r != ""));
    }

    [Fact]
    public void InstallWritesScriptAndAddsDofileToExportLuaOnce()
    {
        Directory.CreateDirectory(ScriptsDir);
        var exportLua = Path.Combine(ScriptsDir, "Export.lua");
        // Other content is already in Export.lua, so the test can check that install appends to
        // the file rather than replacing it.
        File.WriteAllText(exportLua, "-- SRS\nlocal srs = 1\n");

        Assert.DoesNotContain("ERROR", DtcScriptInstaller.Install());
        // A second install must not add another dofile line; the Single check below counts them.
        DtcScriptInstaller.Install();

        var export = File.ReadAllText(exportLua);
        Assert.StartsWith("-- SRS\nlocal srs = 1\n", export);
        Assert.Single(export.Split('\n'), l => l.StartsWith("dofile(") && l.Contains("GoNogoDTC.lua"));
        // The installed script must match the repository copy exactly.
        Assert.Equal(
            File.ReadAllText(Path.Combine(TestEnvironment.RepoRoot, "src", "Resources", "DtcScripts", "GoNogoDTC.lua")),
            File.ReadAllText(Path.Combine(ScriptsDir, "GoNogoDTC.lua")));
        Assert.True(DtcScriptInstaller.IsInstalled());
    }

    [Fact]
    public async Task UploadPressesExactlyTheBuiltSequenceInsideTheDcsStandIn()
    {
        DtcScriptInstaller.Install();
        var preset = DtcService.CreateDefaultPreset(DtcAircraft.FA18C, "Upload");
        // Preset 2 keeps frequency 0, which marks it as not set.
        preset.Radios.Add(new DtcRadioConfig
        {
            RadioName = "COM1",
            Presets = new List<DtcRadioPreset> { new() { PresetNumber = 1, Frequency = 251.5 }, new() { PresetNumber = 2 } }
        });
        preset.TacanChannel = 73;
        preset.TacanBand = "Y";

        // Each action should appear twice in the printed output, once with its press value and
        // once with 0 for the release, in sequence order.
        static List<string> Expected(List<DtcButtonAction> actions) => actions
            .SelectMany(a => new[] { $"ACTION {a.Device} {a.Command} {a.Value}", $"ACTION {a.Device} {a.Command} 0" })
            .ToList();

        // Runs the repository's Lua stub under lua5.1 with the installed script as its argument;
        // StubProcess collects its output lines.
        using (var dcs = new StubProcess("lua5.1",
            Path.Combine(TestEnvironment.RepoRoot, "stubs", "dcs", "dcs.lua"), Path.Combine(ScriptsDir, "GoNogoDTC.lua")))
        {
            // Waiting for READY makes sure the script is listening before the first ping is sent.
            dcs.WaitForLine(l => l == "READY");
            Assert.True(DtcUploadService.TestConnection());

            Assert.True(await DtcUploadService.UploadPresetAsync(preset));
            // Only ACTION lines are compared, in order, so other lines the stub prints do not
            // matter.
            Assert.Equal(Expected(FA18CUploader.BuildFullUploadSequence(preset)), dcs.Lines.Where(l => l.StartsWith("ACTION")));

            // Clearing the queue leaves only the next upload's presses to compare.
            dcs.Lines.Clear();
            Assert.True(await DtcUploadService.UploadCategoryAsync(preset, "nav"));
            // The nav category sends just the TACAN presses for channel 73, band Y.
            Assert.Equal(Expected(FA18CUploader.BuildTacanSequence(73, "Y")), dcs.Lines.Where(l => l.StartsWith("ACTION")));

            Assert.False(await DtcUploadService.UploadCategoryAsync(preset, "cms")); // no sequence yet: nothing sent
        }

        // Once the stub process has been killed nothing answers the ping, so both the connection
        // test and a full upload report false.
        Assert.False(DtcUploadService.TestConnection());
        Assert.False(await DtcUploadService.UploadPresetAsync(preset));
    }
}
