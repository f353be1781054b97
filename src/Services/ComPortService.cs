using System.Diagnostics;
using System.IO;
using System.IO.Ports;

namespace DCSCockpitLauncher.Services
{
    /// <summary>
    /// Manages DCS-BIOS serial port connections by running DCS-BIOS's own
    /// connect-serial-port.cmd script as a hidden background process.
    ///
    /// It opens a cmd.exe window (hidden) and runs connect-serial-port.cmd /Q {portNumber}.
    /// </summary>
    public static class ComPortService
    {
        // Track running hub processes by COM port number
        private static readonly Dictionary<int, Process> _processes = new();
        /// <summary>
        /// Guards _processes. FindScriptsDir is called only from Open, so the cached directory is
        /// also written only under this lock.
        /// </summary>
        private static readonly object _lock = new();

        // Cached scripts directory — only discovered once
        private static string? _resolvedScriptsDir;

        // ----------------------------------------------------------------
        // Core: find DCS-BIOS scripts dir
        // Checks DCS, DCS.openbeta and any other DCS* folder in Saved Games
        // ----------------------------------------------------------------
        private static string? FindScriptsDir()
        {
            // The cached folder is reused only while it still exists; if it is deleted, the full
            // search runs again.
            if (_resolvedScriptsDir != null && Directory.Exists(_resolvedScriptsDir))
                return _resolvedScriptsDir;

            var savedGames = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games");
            if (!Directory.Exists(savedGames))
                return null;

            // Known fixed paths
            var candidates = new List<string>
            {
                Path.Combine(savedGames, "DCS", "Scripts", "Programs"),
                Path.Combine(savedGames, "DCS", "Scripts", "DCS-BIOS", "Arduino_Tools"),
                Path.Combine(savedGames, "DCS.openbeta", "Scripts", "Programs"),
                Path.Combine(savedGames, "DCS.openbeta", "Scripts", "DCS-BIOS", "Arduino_Tools"),
            };

            // Scan for any DCS* folder
            try
            {
                // The fixed paths come first, so DCS and DCS.openbeta win over other DCS* folders.
                // Duplicates are skipped case-insensitively, so those paths are not listed twice.
                foreach (var dir in Directory.GetDirectories(savedGames))
                {
                    var name = Path.GetFileName(dir);
                    if (!name.StartsWith("DCS", StringComparison.OrdinalIgnoreCase)) continue;
                    var p1 = Path.Combine(dir, "Scripts", "Programs");
                    var p2 = Path.Combine(dir, "Scripts", "DCS-BIOS", "Arduino_Tools");
                    if (!candidates.Contains(p1, StringComparer.OrdinalIgnoreCase)) candidates.Add(p1);
                    if (!candidates.Contains(p2, StringComparer.OrdinalIgnoreCase)) candidates.Add(p2);
                }
            }
            catch { /* ignore access errors */ }

            // The first folder holding the script wins; within each DCS folder, Programs is tried
            // before Arduino_Tools.
            foreach (var candidate in candidates)
            {
                if (File.Exists(Path.Combine(candidate, "connect-serial-port.cmd")))
                {
                    _resolvedScriptsDir = candidate;
                    LogService.Info($"[COM] DCS-BIOS scripts found: {candidate}");
                    return candidate;
                }
            }

            LogService.Error("[COM] DCS-BIOS connect-serial-port.cmd not found. Checked:");
            foreach (var c in candidates)
                LogService.Error($"  {c}");
            return null;
        }

        /// <summary>
        /// Starts the DCS-BIOS serial hub for the given COM port number.
        /// Runs connect-serial-port.cmd /Q {portNumber} in a hidden process.
        /// If already running for that port, does nothing.
        /// </summary>
        public static bool Open(int portNumber)
        {
            lock (_lock)
            {
                // A slot may hold null after Close or a failed start; null means no hub. HasExited
                // can throw on a stale Process object, which the catch treats as not running.
                if (_processes.TryGetValue(portNumber, out var existing) && existing != null)
                {
                    try
                    {
                        if (!existing.HasExited)
                        {
                            LogService.Info($"[COM{portNumber}] Hub already running (PID {existing.Id}).");
                            return true;
                        }
                    }
                    catch { /* process object stale */ }
                    // The slot is cleared before the restart, so a failed start leaves null behind
                    // rather than the dead process.
                    _processes[portNumber] = null!;
                }

                var scriptsDir = FindScriptsDir();
                if (scriptsDir is null)
                {
                    LogService.Error($"[COM{portNumber}] DCS-BIOS scripts folder not found.");
                    return false;
                }

                var scriptPath = Path.Combine(scriptsDir, "connect-serial-port.cmd");
                if (!File.Exists(scriptPath))
                {
                    LogService.Error($"[COM{portNumber}] DCS-BIOS script not found: {scriptPath}");
                    return false;
                }

                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = $"/c \"{scriptPath}\" /Q {portNumber}",
                        WorkingDirectory = scriptsDir,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };

                    // Process.Start can return null. The slot then holds null, IsOpen reports
                    // false, and the log shows an empty PID.
                    var proc = Process.Start(psi);
                    _processes[portNumber] = proc!;

                    LogService.Info($"[COM{portNumber}] DCS-BIOS hub started (PID {proc?.Id}).");
                    return true;
                }
                catch (Exception ex)
                {
                    LogService.Error($"[COM{portNumber}] Failed to start hub: {ex.Message}");
                    _processes[portNumber] = null!;
                    return false;
                }
            }
        }

        /// <summary>
        /// Stops the hub process for the given COM port.
        /// </summary>
        public static void Close(int portNumber)
        {
            lock (_lock)
            {
                if (_processes.TryGetValue(portNumber, out var proc) && proc != null)
                    SafeKill(proc, portNumber);
                // Writes null even for a port that was never opened, so the key exists afterwards.
                _processes[portNumber] = null!;
            }
        }

        /// <summary>
        /// Starts hubs for multiple COM port numbers, one after another.
        /// </summary>
        public static void OpenAll(IEnumerable<int> ports)
        {
            // Each Open takes the lock on its own. Failures are only logged, and the remaining
            // ports are still tried.
            foreach (var p in ports)
                Open(p);
        }

        /// <summary>Stops all running hubs.</summary>
        public static void CloseAll()
        {
            lock (_lock)
            {
                // The loop works over a snapshot so it can overwrite entries in the dictionary
                // while iterating.
                foreach (var kvp in _processes.ToList())
                {
                    if (kvp.Value != null)
                        SafeKill(kvp.Value, kvp.Key);
                    _processes[kvp.Key] = null!;
                }
            }
        }

        /// <summary>Returns true if the hub process for this port is still running.</summary>
        public static bool IsOpen(int portNumber)
        {
            lock (_lock)
            {
                try
                {
                    // If HasExited throws, the port is reported as not open.
                    return _processes.TryGetValue(portNumber, out var p) && p != null && !p.HasExited;
                }
                catch { return false; }
            }
        }

        /// <summary>Gets all available COM port names on the system.</summary>
        public static string[] GetAvailablePorts()
        {
            try { return SerialPort.GetPortNames(); }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>Returns true if the given COM port number currently exists on the system.</summary>
        public static bool PortExists(int portNumber)
        {
            try { return SerialPort.GetPortNames().Any(p => p.Equals($"COM{portNumber}", StringComparison.OrdinalIgnoreCase)); }
            catch { return false; }
        }

        private static void SafeKill(Process proc, int portNumber)
        {
            try
            {
                if (proc.HasExited) return;
                // Kill the entire process tree — Kill() alone only kills cmd.exe,
                // leaving its child processes running.
                try
                {
                    // /T takes in every child of cmd.exe and /F forces termination.
                    var treeKill = new ProcessStartInfo
                    {
                        FileName = "taskkill",
                        Arguments = $"/PID {proc.Id} /T /F",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    var tk = Process.Start(treeKill);
                    // This waits up to 3 s for taskkill, then up to 2 s for cmd.exe, all while
                    // Close or CloseAll holds _lock. "Hub stopped" is logged even if the process
                    // is still alive after that.
                    tk?.WaitForExit(3000);
                    if (!proc.HasExited) proc.WaitForExit(2000);
                    LogService.Info($"[COM{portNumber}] Hub stopped.");
                }
                catch
                {
                    // taskkill failed — fall back to direct kill
                    try { proc.Kill(); proc.WaitForExit(1000); } catch { }
                    LogService.Warn($"[COM{portNumber}] Hub force-killed.");
                }
            }
            catch (Exception ex)
            {
                LogService.Warn($"[COM{portNumber}] Error stopping hub: {ex.Message}");
            }
        }
    }
}
