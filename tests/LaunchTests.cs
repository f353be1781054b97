/*
 * Launches a real process through the launch service and checks status tracking, the refusal to
 * start a second copy, stopping by process name, a startup delay that can be skipped, and a
 * missing executable. Stopping is followed by polling, because the stop may return before the
 * process has exited.
 */
using System.Diagnostics;
using DCSCockpitLauncher.Models;
using DCSCockpitLauncher.Services;
using Xunit;

namespace DCSCockpitLauncher.Tests;

public class LaunchTests
{
    // A uniquely named copy of the system's sleep, so stopping by process name touches nothing else.
    private static AppEntry UniqueSleeper()
    {
        // Eight hex characters of a new GUID keep the name unique and short.
        var name = "gng" + Guid.NewGuid().ToString("N")[..8];
        var exe = Path.Combine(TestEnvironment.NewFolder("apps"), name);
        File.Copy("/usr/bin/sleep", exe);
        // The argument 60 keeps the process alive for a minute, longer than either test needs.
        return new AppEntry { Name = "Sleeper", Path = exe, Arguments = "60" };
    }

    private static async Task StopAndWaitAsync(AppEntry entry)
    {
        await LaunchService.StopAsync(entry);
        var watch = Stopwatch.StartNew();
        // Polls every 50 ms for up to 5 s before the status checks.
        while (LaunchService.IsRunning(entry) && watch.ElapsedMilliseconds < 5000)
            await Task.Delay(50);
    }

    [Fact]
    public async Task AppLaunchesIsSeenRunningAndStopsByProcessName()
    {
        var entry = UniqueSleeper();
        var name = Path.GetFileName(entry.Path);

        await LaunchService.LaunchAsync(entry, skipAutoLaunchCheck: false);
        Assert.Equal(AppStatus.Running, entry.Status);
        Assert.True(LaunchService.IsRunning(entry));

        // Launching again while it runs starts no second copy
        await LaunchService.LaunchAsync(entry, skipAutoLaunchCheck: false);
        // Counting processes of that name shows the second launch started nothing.
        Assert.Single(Process.GetProcessesByName(name));

        await StopAndWaitAsync(entry);
        Assert.Equal(AppStatus.NotRunning, entry.Status);
        Assert.False(LaunchService.IsRunning(entry));
        // RefreshStatus keeps NotRunning once the process is gone.
        LaunchService.RefreshStatus(entry);
        Assert.Equal(AppStatus.NotRunning, entry.Status);
    }

    [Fact]
    public async Task TestLaunchIgnoresStartupDelay_MissingFileFails()
    {
        var entry = UniqueSleeper();
        entry.StartupDelaySeconds = 120;
        // ignoreDelay skips the 120 s startup delay; the 20 s WaitAsync fails the test if the
        // delay is honoured.
        await LaunchService.LaunchAsync(entry, ignoreDelay: true).WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(AppStatus.Running, entry.Status);
        await StopAndWaitAsync(entry);

        var missing = new AppEntry { Name = "Missing", Path = Path.Combine(TestEnvironment.Home, "no-such-app") };
        // A path that does not exist ends with Failed status rather than an exception.
        await LaunchService.LaunchAsync(missing, skipAutoLaunchCheck: false);
        Assert.Equal(AppStatus.Failed, missing.Status);
    }
}
