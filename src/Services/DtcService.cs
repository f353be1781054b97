/*
 * Stores per-aircraft DTC presets as indented JSON files under the roaming application-data
 * folder, with one subfolder per DtcAircraft value and one file per preset. The file name is the
 * preset's Name with invalid file-name characters replaced, so saving and deleting locate a preset
 * only by its current name and aircraft. Listing reads whatever JSON files are present and orders
 * them by LastModified, which SavePreset stamps on every save. CreateDefaultPreset builds new
 * presets and fills radio and countermeasure defaults for the AH64D only.
 */
using DCSCockpitLauncher.Models.Dtc;
using Newtonsoft.Json;
using System.IO;

namespace DCSCockpitLauncher.Services
{
    public static class DtcService
    {
        private static readonly string DtcRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GoNoGo", "DTC");

        /// <summary>
        /// The folder name is the enum member's name. The folder is created on demand, so listing
        /// or deleting also leaves an empty folder behind.
        /// </summary>
        private static string GetAircraftFolder(DtcAircraft aircraft)
        {
            var folder = Path.Combine(DtcRoot, aircraft.ToString());
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            return folder;
        }

        public static List<DtcPreset> ListPresets(DtcAircraft aircraft)
        {
            var folder = GetAircraftFolder(aircraft);
            var presets = new List<DtcPreset>();

            foreach (var file in Directory.GetFiles(folder, "*.json"))
            {
                // Files that fail to read or deserialize, or that deserialize to null, are skipped
                // silently, so one bad file does not hide the rest.
                try
                {
                    var json = File.ReadAllText(file);
                    var preset = JsonConvert.DeserializeObject<DtcPreset>(json);
                    if (preset != null)
                        presets.Add(preset);
                }
                catch { }
            }

            // Orders newest first by the LastModified value stored in the JSON, not by the file's
            // own timestamp.
            return presets.OrderByDescending(p => p.LastModified).ToList();
        }

        public static void SavePreset(DtcPreset preset)
        {
            var folder = GetAircraftFolder(preset.Aircraft);
            // Names that sanitize alike, such as "A/B" and "A_B", share one file, and the later
            // save overwrites the earlier one.
            var safeName = SanitizeFileName(preset.Name);
            var filePath = Path.Combine(folder, $"{safeName}.json");
            // Stamped on the caller's object before serializing, so the written JSON and the
            // in-memory preset carry the same time.
            preset.LastModified = DateTime.Now;

            var json = JsonConvert.SerializeObject(preset, Formatting.Indented);
            File.WriteAllText(filePath, json);

            LogService.Info($"[DTC] Preset saved: {preset.Name} ({DtcAircraftInfo.GetShortName(preset.Aircraft)})");
        }

        public static bool DeletePreset(DtcPreset preset)
        {
            var folder = GetAircraftFolder(preset.Aircraft);
            // The path comes from the current Name. If the preset was renamed after its last save,
            // the file is not found, false is returned, and the old file stays in place.
            var safeName = SanitizeFileName(preset.Name);
            var filePath = Path.Combine(folder, $"{safeName}.json");

            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                LogService.Info($"[DTC] Preset deleted: {preset.Name}");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates a default preset for the given aircraft.
        /// </summary>
        public static DtcPreset CreateDefaultPreset(DtcAircraft aircraft, string name = "New Preset")
        {
            var preset = new DtcPreset
            {
                Name = name,
                Aircraft = aircraft
            };

            // Any other aircraft gets only Name and Aircraft set here.
            if (aircraft == DtcAircraft.AH64D)
            {
                preset.Radios = new List<DtcRadioConfig>
                {
                    new DtcRadioConfig
                    {
                        RadioName = "COM1",
                        RadioType = "AN/ARC-210 (V/UHF)",
                        FrequencyRange = "30.000 - 399.975 MHz",
                        Presets = CreateEmptyPresets(20),
                        GuardEnabled = false
                    },
                    new DtcRadioConfig
                    {
                        RadioName = "COM2",
                        RadioType = "AN/ARC-210 (V/UHF)",
                        FrequencyRange = "30.000 - 399.975 MHz",
                        Presets = CreateEmptyPresets(20),
                        GuardEnabled = false
                    }
                };

                // Program 4 dispenses only chaff and program 5 only flares, and both repeat 10
                // times.
                preset.Countermeasures = new DtcCountermeasures
                {
                    ChaffBingo = 10,
                    FlareBingo = 10,
                    Programs = new List<DtcCmsProgram>
                    {
                        new() { ProgramNumber = 1, ChaffBurst = 1, ChaffInterval = 0.5, FlareBurst = 1, FlareInterval = 0.5, Repeat = 1 },
                        new() { ProgramNumber = 2, ChaffBurst = 2, ChaffInterval = 0.5, FlareBurst = 2, FlareInterval = 0.5, Repeat = 2 },
                        new() { ProgramNumber = 3, ChaffBurst = 4, ChaffInterval = 0.25, FlareBurst = 4, FlareInterval = 0.25, Repeat = 4 },
                        new() { ProgramNumber = 4, ChaffBurst = 1, ChaffInterval = 1.0, FlareBurst = 0, FlareInterval = 0, Repeat = 10 },
                        new() { ProgramNumber = 5, ChaffBurst = 0, ChaffInterval = 0, FlareBurst = 1, FlareInterval = 1.0, Repeat = 10 },
                    }
                };
            }

            return preset;
        }

        private static List<DtcRadioPreset> CreateEmptyPresets(int count)
        {
            var list = new List<DtcRadioPreset>();
            // Numbers run from 1 to count, so a count of 20 yields presets 1 through 20 and a
            // count of 0 yields an empty list.
            for (int i = 1; i <= count; i++)
                list.Add(new DtcRadioPreset { PresetNumber = i });
            return list;
        }

        private static string SanitizeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            // Each invalid character is replaced one for one by '_', so the length is kept; for
            // example, "Strike/1" becomes "Strike_1".
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }
}
