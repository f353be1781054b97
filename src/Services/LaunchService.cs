/*
 * Starts, stops and watches the external programs described by app entries, keeping each entry's
 * Status in step with what happened. LaunchAsync checks the file, skips programs already running,
 * waits the configured delay, then starts either through Explorer to drop admin rights or with a
 * start info chosen by file extension, optionally minimising the new window in the background.
 * Process lookup everywhere uses the entry's ProcessNames, or the executable's file name without
 * extension when that list is empty.
 */
namespace DCSCockpitLauncher.Services;

using System.Diagnostics;
using DCSCockpitLauncher.Models;
using System.Runtime.InteropServices;

public static class LaunchService
{
    /// <summary>
    /// Win32 ShowWindow command value for minimising a window.
    /// </summary>
    private const int SW_MINIMIZE = 6;

    /// <summary>
    /// Posts the show command to the window's thread without waiting for it to respond.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

    /// <summary>
    /// Status moves Failed on a missing file or launch exception, Running when already running or
    /// after the process is started, and Starting only between the delay and the start call.
    /// </summary>
    public static async Task LaunchAsync(AppEntry entry, bool skipAutoLaunchCheck = false, bool ignoreDelay = false)
    {
        if (!File.Exists(entry.Path))
        {
            LogService.Warn("[" + entry.Name + "] File not found: " + entry.Path);
            entry.Status = AppStatus.Failed;
            return;
        }

        // skipAutoLaunchCheck skips the already-running test, allowing a second instance to be
        // started.
        if (!skipAutoLaunchCheck && IsRunning(entry))
        {
            LogService.Info("[" + entry.Name + "] Already running — skipping.");
            entry.Status = AppStatus.Running;
            return;
        }

        // The delay is in seconds: a value of 5 waits 5000 ms before Status becomes Starting.
        if (!ignoreDelay && entry.StartupDelaySeconds > 0)
        {
            LogService.Info($"[{entry.Name}] Waiting {entry.StartupDelaySeconds}s before launch…");
            await Task.Delay(entry.StartupDelaySeconds * 1000);
        }

        entry.Status = AppStatus.Starting;
        LogService.Info("[" + entry.Name + "] Launching: " + entry.Path);

        try
        {
            // Applies only when this process is elevated; otherwise ForceNoAdmin has no effect and
            // the normal start path runs.
            if (entry.ForceNoAdmin && IsRunningElevated())
            {
                // Use explorer.exe to spawn the process, de-elevating it from our
                // HighestAvailable (admin) context. Required for apps like Tacview
                // that reject elevated launches.
                string effectiveArgs = BuildEffectiveArgs(entry);
                // The path is passed bare without arguments, and quoted only when arguments follow
                // it.
                string expArgs = string.IsNullOrWhiteSpace(effectiveArgs)
                    ? entry.Path
                    : "\"" + entry.Path + "\" " + effectiveArgs;
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = expArgs,
                    UseShellExecute = true
                });
                // Running is set as soon as Process.Start returns; it does not confirm that the
                // program stayed up.
                entry.Status = AppStatus.Running;
                LogService.Info("[" + entry.Name + "] Started (de-elevated via Explorer).");
            }
            else
            {
                Process.Start(BuildStartInfo(entry));
                entry.Status = AppStatus.Running;
                LogService.Info("[" + entry.Name + "] Started successfully.");
            }

            // Fire-and-forget: the launch returns without awaiting the minimise poll, and hidden
            // runs are never minimised.
            if (entry.MinimiseAfterLaunch && !entry.RunHidden)
                _ = MinimiseWhenReadyByNameAsync(entry);
        }
        catch (Exception ex)
        {
            entry.Status = AppStatus.Failed;
            LogService.Error("[" + entry.Name + "] Launch failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Completes synchronously; Status is set to NotRunning even if some kills failed.
    /// </summary>
    public static Task StopAsync(AppEntry entry)
    {
        if (entry.ProcessNames.Count == 0)
            KillByName(Path.GetFileNameWithoutExtension(entry.Path), entry.Name);
        else
            foreach (var pn in entry.ProcessNames)
                KillByName(pn, entry.Name);
        entry.Status = AppStatus.NotRunning;
        return Task.CompletedTask;
    }

    public static bool IsRunning(AppEntry entry)
    {
        // For "C:\Tools\foo.exe" with no process names the lookup name is "foo"; any single name
        // with a live process counts as running.
        var names = entry.ProcessNames.Count > 0 ? entry.ProcessNames : new List<string> { Path.GetFileNameWithoutExtension(entry.Path) };
        return names.Any(n => Process.GetProcessesByName(n).Length > 0);
    }

    public static void RefreshStatus(AppEntry entry)
    {
        // Starting and Failed are left untouched, so a failed entry stays Failed until it is
        // launched again.
        if (entry.Status == AppStatus.Starting) return;
        if (entry.Status == AppStatus.Failed) return;
        entry.Status = IsRunning(entry) ? AppStatus.Running : AppStatus.NotRunning;
    }

    private static async Task MinimiseWhenReadyByNameAsync(AppEntry entry)
    {
        int elapsed = 0;
        // Polls every 500 ms, so the 30000 ms limit allows at most 60 checks for a main window.
        const int timeoutMs = 30000;
        var names = entry.ProcessNames.Count > 0 ? entry.ProcessNames : new List<string> { Path.GetFileNameWithoutExtension(entry.Path) };

        while (elapsed < timeoutMs)
        {
            await Task.Delay(500);
            elapsed += 500;

            try
            {
                foreach (var name in names)
                {
                    foreach (var p in Process.GetProcessesByName(name))
                    {
                        try
                        {
                            IntPtr hwnd = p.MainWindowHandle;
                            if (hwnd != IntPtr.Zero)
                            {
                                // The minimise call is made through the UI dispatcher when an
                                // application object exists; without one it is skipped but still
                                // logged.
                                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                                {
                                    try { ShowWindowAsync(hwnd, SW_MINIMIZE); } catch { }
                                });
                                LogService.Info("[" + entry.Name + "] Window minimised.");
                                // Wait briefly for the app to self-minimise, then sweep again
                                await Task.Delay(1500);
                                // After the 1.5 s pause every window of the entry is swept again,
                                // since some programs restore their window after start-up.
                                MinimiseByProcessNames(entry);
                                return;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        // Final fallback sweep even if window never appeared
        MinimiseByProcessNames(entry);
        // Reached only after all 60 polls found no main window.
        LogService.Warn("[" + entry.Name + "] Minimise timed out — did a final sweep.");
    }

    /// <summary>
    /// Minimises all windows owned by this entry's process names.
    /// Used to re-sweep after a delay because some apps restore their own
    /// window shortly after startup.
    /// </summary>
    public static void MinimiseByProcessNames(AppEntry entry)
    {
        // Errors for a single process or name are swallowed so the sweep continues with the rest.
        var names = entry.ProcessNames.Count > 0 ? entry.ProcessNames : new List<string> { Path.GetFileNameWithoutExtension(entry.Path) };
        foreach (var name in names)
        {
            try
            {
                foreach (var p in Process.GetProcessesByName(name))
                {
                    try
                    {
                        IntPtr hwnd = p.MainWindowHandle;
                        if (hwnd != IntPtr.Zero)
                            ShowWindowAsync(hwnd, SW_MINIMIZE);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }

    private static bool IsRunningElevated()
    {
        // True when the current token is in the Administrators role.
        using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
        var principal = new System.Security.Principal.WindowsPrincipal(id);
        return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Appends /profile "&lt;name&gt;" after any existing arguments, giving just the profile switch
    /// when there are none.
    /// </summary>
    private static string BuildEffectiveArgs(AppEntry entry)
    {
        var effective = entry.Arguments;
        if (!string.IsNullOrWhiteSpace(entry.HeliosProfile))
        {
            var heliosArg = $"/profile \"{entry.HeliosProfile}\"";
            effective = string.IsNullOrWhiteSpace(effective) ? heliosArg : $"{effective} {heliosArg}";
        }
        return effective;
    }

    private static ProcessStartInfo BuildStartInfo(AppEntry entry)
    {
        // The extension is lowercased so ".PS1" and ".Bat" pick the script branches.
        var ext = Path.GetExtension(entry.Path).ToLowerInvariant();
        var effectiveArgs = entry.Arguments;
        ProcessStartInfo info;

        if (!string.IsNullOrWhiteSpace(entry.HeliosProfile))
        {
            var heliosArg = $"/profile \"{entry.HeliosProfile}\"";
            effectiveArgs = string.IsNullOrWhiteSpace(effectiveArgs) ? heliosArg : $"{effectiveArgs} {heliosArg}";
            LogService.Info("[" + entry.Name + "] Helios profile: " + entry.HeliosProfile);
        }

        // Scripts run hidden under PowerShell with the execution policy bypassed for that run
        // only.
        if (ext == ".ps1")
        {
            info = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-ExecutionPolicy Bypass -NonInteractive -WindowStyle Hidden -File \"{entry.Path}\" {effectiveArgs}",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = false
            };
        }
        else if (ext == ".bat" || ext == ".cmd")
        {
            // Batch files run through cmd /c in their own folder, minimised unless RunHidden asks
            // for a hidden window.
            info = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{entry.Path}\" {effectiveArgs}",
                WorkingDirectory = Path.GetDirectoryName(entry.Path) ?? "",
                WindowStyle = entry.RunHidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Minimized,
                CreateNoWindow = entry.RunHidden,
                UseShellExecute = !entry.RunAsAdmin
            };
        }
        else
        {
            // Any other file is opened through the shell with its own folder as working directory.
            info = new ProcessStartInfo
            {
                FileName = entry.Path,
                Arguments = effectiveArgs,
                WorkingDirectory = Path.GetDirectoryName(entry.Path) ?? "",
                WindowStyle = entry.RunHidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
                CreateNoWindow = entry.RunHidden,
                UseShellExecute = true
            };
        }
        // Adds the elevation verb to whichever start info was built.
        if (entry.RunAsAdmin) info.Verb = "runas";
        return info;
    }

    private static void KillByName(string processName, string entryName)
    {
        try
        {
            var procs = Process.GetProcessesByName(processName);
            foreach (var proc in procs)
            {
                // Each kill has its own try so one process that refuses to stop does not prevent
                // the others from being killed.
                try
                {
                    proc.Kill();
                    LogService.Info($"[{entryName}] Stopped: {processName} (PID {proc.Id})");
                }
                catch (Exception ex) { LogService.Warn($"[{entryName}] Could not stop {processName}: {ex.Message}"); }
            }
        }
        catch (Exception ex) { LogService.Warn($"[{entryName}] Error enumerating {processName}: {ex.Message}"); }
    }
}
