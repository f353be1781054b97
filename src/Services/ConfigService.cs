/*
 * Loads and saves the application's settings as JSON in a per-user AppData folder, keeping the
 * serial key and trial fields in a separate license.json. Load reads config.json, falls back to a
 * config.json beside the executable, then to built-in defaults. It then runs the profile
 * migration, overlays any non-empty license fields from license.json, and rewrites that file when
 * a key or trial date is present. Save writes a copy of the settings with the license fields
 * cleared to config.json, then writes the license fields through SaveLicense. Directory creation
 * and the config and license reads and writes all use the same three-attempt retry loop with a
 * half-second pause.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DCSCockpitLauncher.Models;
using Newtonsoft.Json;

namespace DCSCockpitLauncher.Services
{
    public static class ConfigService
    {
        /// <summary>
        /// Built from the roaming ApplicationData folder; the config and license paths below both
        /// live inside it.
        /// </summary>
        private static readonly string AppDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelnoRio");
        private static readonly string LicensePath = Path.Combine(AppDataDir, "license.json");
        private static readonly string ConfigPath = Path.Combine(AppDataDir, "config.json");
        // Legacy migration source — config.json beside the exe, resolved lazily and cached.
        private static string? _legacyExeConfigPath;
        /// <summary>
        /// Uses the directory of Environment.ProcessPath, and falls back to
        /// AppContext.BaseDirectory only when that path or its directory is empty; the result is
        /// cached, so the lookup runs once.
        /// </summary>
        private static string LegacyExeConfig
        {
            get
            {
                if (_legacyExeConfigPath != null) return _legacyExeConfigPath;
                var exePath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exePath))
                {
                    var dir = Path.GetDirectoryName(exePath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        _legacyExeConfigPath = Path.Combine(dir, "config.json");
                        return _legacyExeConfigPath;
                    }
                }
                _legacyExeConfigPath = Path.Combine(AppContext.BaseDirectory, "config.json");
                return _legacyExeConfigPath;
            }
        }

        /// <summary>
        /// Shape of license.json; its fields are the ones Save strips from config.json and Load
        /// copies back onto AppSettings.
        /// </summary>
        private class LicenseData
        {
            public string? SerialKey { get; set; }
            public DateTime? TrialStartDate { get; set; }
            public string? TrialHash { get; set; }
        }

        /// <summary>
        /// With 3 attempts and a 500 ms pause only between them, an operation that keeps failing
        /// waits about 1 second in total before giving up.
        /// </summary>
        private const int MaxRetries = 3;
        private const int RetryDelayMs = 500;

        /// <summary>
        /// Ensures the AppData directory exists with retry logic.
        /// </summary>
        private static bool EnsureAppDataDirectory()
        {
            // Returns early when the folder already exists, so the usual call makes no creation
            // attempt.
            if (Directory.Exists(AppDataDir))
                return true;

            // Only access and I/O errors are retried; any other exception propagates to the
            // caller.
            for (int attempt = 1; attempt <= MaxRetries; attempt++)
            {
                try
                {
                    Directory.CreateDirectory(AppDataDir);
                    return true;
                }
                catch (UnauthorizedAccessException ex)
                {
                    LogService.Warn($"[Config] Access denied creating {AppDataDir} (attempt {attempt}/{MaxRetries}): {ex.Message}");
                    // There is no sleep after the last attempt, so failure is reported without an
                    // extra delay.
                    if (attempt < MaxRetries)
                        Thread.Sleep(RetryDelayMs);
                }
                catch (IOException ex)
                {
                    LogService.Warn($"[Config] IO error creating {AppDataDir} (attempt {attempt}/{MaxRetries}): {ex.Message}");
                    if (attempt < MaxRetries)
                        Thread.Sleep(RetryDelayMs);
                }
            }

            LogService.Error($"[Config] Failed to create AppData directory after {MaxRetries} attempts: {AppDataDir}");
            return false;
        }

        /// <summary>
        /// Reads a file with retry logic to handle transient access issues.
        /// </summary>
        private static string? ReadFileWithRetry(string path)
        {
            // Returns the text on the first successful try; null means all three attempts hit
            // access or I/O errors, and Load then treats the file as unreadable.
            for (int attempt = 1; attempt <= MaxRetries; attempt++)
            {
                try
                {
                    return File.ReadAllText(path);
                }
                catch (UnauthorizedAccessException ex)
                {
                    LogService.Warn($"[Config] Access denied reading {path} (attempt {attempt}/{MaxRetries}): {ex.Message}");
                    if (attempt < MaxRetries)
                        Thread.Sleep(RetryDelayMs);
                }
                catch (IOException ex)
                {
                    LogService.Warn($"[Config] IO error reading {path} (attempt {attempt}/{MaxRetries}): {ex.Message}");
                    if (attempt < MaxRetries)
                        Thread.Sleep(RetryDelayMs);
                }
            }

            LogService.Error($"[Config] Failed to read file after {MaxRetries} attempts: {path}");
            return null;
        }

        /// <summary>
        /// Writes a file with retry logic to handle transient access issues.
        /// </summary>
        private static bool WriteFileWithRetry(string path, string content)
        {
            // Same retry shape as the read; callers only log a false return, so the settings stay
            // in memory even when the disk write fails.
            for (int attempt = 1; attempt <= MaxRetries; attempt++)
            {
                try
                {
                    File.WriteAllText(path, content);
                    return true;
                }
                catch (UnauthorizedAccessException ex)
                {
                    LogService.Warn($"[Config] Access denied writing {path} (attempt {attempt}/{MaxRetries}): {ex.Message}");
                    if (attempt < MaxRetries)
                        Thread.Sleep(RetryDelayMs);
                }
                catch (IOException ex)
                {
                    LogService.Warn($"[Config] IO error writing {path} (attempt {attempt}/{MaxRetries}): {ex.Message}");
                    if (attempt < MaxRetries)
                        Thread.Sleep(RetryDelayMs);
                }
            }

            LogService.Error($"[Config] Failed to write file after {MaxRetries} attempts: {path}");
            return false;
        }

        public static AppSettings Load()
        {
            // The result is ignored; if the folder can't be created, the AppData config file below
            // isn't found and the fallbacks apply.
            EnsureAppDataDirectory();

            AppSettings settings;

            // Order of precedence is AppData config.json, then the file beside the executable,
            // then defaults; the exe-side file is only read, and a later Save writes these
            // settings to the AppData path.
            if (File.Exists(ConfigPath))
            {
                var json = ReadFileWithRetry(ConfigPath);
                if (json != null)
                {
                    try
                    {
                        // A JSON literal null deserializes to null and is replaced by defaults, as
                        // a read failure is.
                        settings = JsonConvert.DeserializeObject<AppSettings>(json) ?? CreateDefaults();
                    }
                    catch (Exception ex)
                    {
                        // Keep the unreadable file: the next Save overwrites config.json with these defaults.
                        File.Copy(ConfigPath, ConfigPath + ".bak", true);
                        LogService.Error($"[Config] Could not read {ConfigPath} ({ex.Message}); kept it as {ConfigPath}.bak and loaded defaults.");
                        settings = CreateDefaults();
                    }
                }
                else
                {
                    settings = CreateDefaults();
                }
            }
            else if (File.Exists(LegacyExeConfig))
            {
                var json = ReadFileWithRetry(LegacyExeConfig);
                if (json != null)
                {
                    try
                    {
                        // A legacy file that fails to parse is neither backed up nor logged;
                        // defaults are used instead.
                        settings = JsonConvert.DeserializeObject<AppSettings>(json) ?? CreateDefaults();
                    }
                    catch
                    {
                        settings = CreateDefaults();
                    }
                }
                else
                {
                    settings = CreateDefaults();
                }
            }
            else
            {
                settings = CreateDefaults();
            }

            // Migrate v1.0.x flat apps list into profiles
            settings.MigrateToProfiles();

            // Load license data from dedicated file (protected from upgrades)
            if (File.Exists(LicensePath))
            {
                // License fields overwrite what config.json held only when non-empty, so a license
                // file with a null key won't erase a key read from config.json.
                var licenseJson = ReadFileWithRetry(LicensePath);
                if (licenseJson != null)
                {
                    try
                    {
                        var license = JsonConvert.DeserializeObject<LicenseData>(licenseJson);
                        if (license != null)
                        {
                            if (!string.IsNullOrEmpty(license.SerialKey))
                                settings.SerialKey = license.SerialKey;
                            if (license.TrialStartDate.HasValue)
                                settings.TrialStartDate = license.TrialStartDate;
                            if (!string.IsNullOrEmpty(license.TrialHash))
                                settings.TrialHash = license.TrialHash;
                        }
                    }
                    catch { /* license load failed — keep settings as loaded */ }
                }
            }

            // Save license if we have data
            if (settings.SerialKey != null || settings.TrialStartDate.HasValue)
            {
                // Rewriting license.json here copies license values that came from config.json
                // into the dedicated file; the write happens on every such load, even when nothing
                // changed.
                SaveLicense(settings);
            }

            return settings;
        }

        /// <summary>
        /// Logs the resolved config file paths using the same constants as Save() and SaveLicense().
        /// </summary>
        public static void LogPaths()
        {
            LogService.Info($"[Config] Config: {ConfigPath} (exists: {File.Exists(ConfigPath)})");
            LogService.Info($"[Config] License: {LicensePath} (exists: {File.Exists(LicensePath)})");
            LogService.Info($"[Config] Legacy (exe-side): {LegacyExeConfig} (exists: {File.Exists(LegacyExeConfig)})");
        }

        public static void Save(AppSettings settings)
        {
            EnsureAppDataDirectory();

            // Save non-sensitive config (no license data)
            var configToSave = JsonConvert.DeserializeObject<AppSettings>(JsonConvert.SerializeObject(settings))!;
            // The JSON round trip above makes an independent copy, so clearing the license fields
            // here leaves the caller's settings untouched and SaveLicense below still sees them.
            configToSave.SerialKey = null;
            configToSave.TrialStartDate = null;
            configToSave.TrialHash = null;

            var configJson = JsonConvert.SerializeObject(configToSave, Formatting.Indented);
            // config.json is written first, and license.json is still attempted even if that write
            // fails.
            if (!WriteFileWithRetry(ConfigPath, configJson))
            {
                LogService.Error("[Config] Could not save config — changes may be lost.");
            }
            SaveLicense(settings);
        }

        private static void SaveLicense(AppSettings settings)
        {
            // SaveLicense is also called from Load, so it ensures the folder itself.
            EnsureAppDataDirectory();

            // Save license to dedicated file in your user data (survives upgrades)
            var licenseData = new LicenseData
            {
                SerialKey = settings.SerialKey,
                TrialStartDate = settings.TrialStartDate,
                TrialHash = settings.TrialHash
            };
            // Null fields are written as JSON nulls, so saving with no key or trial date produces
            // a file of nulls, which Load's non-empty checks then skip.
            var licenseJson = JsonConvert.SerializeObject(licenseData, Formatting.Indented);
            if (!WriteFileWithRetry(LicensePath, licenseJson))
            {
                LogService.Error("[Config] Could not save license data — changes may be lost.");
            }
        }

        /// <summary>
        /// Used whenever no config can be read or parsed; the single sample entry has AutoLaunch
        /// off.
        /// </summary>
        private static AppSettings CreateDefaults() => new()
        {
            GlobalLaunchDelaySeconds = 2,
            MinimiseToTray = true,
            RememberWindowPosition = true,
            ShowSplash = true,
            Apps = new List<AppEntry>
            {
                new()
                {
                    Name = "Example App",
                    Path = @"C:\Path\To\Your\App.exe",
                    Arguments = "",
                    StartupDelaySeconds = 0,
                    RunAsAdmin = false,
                    RunHidden = false,
                    AutoLaunch = false,
                    ProcessNames = new List<string> { "App" },
                }
            }
        };
    }
}
