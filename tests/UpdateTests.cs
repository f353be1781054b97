/*
 * Checks the update service against a small Python HTTP server that reports a chosen latest
 * version and download URL. The result is compared with this assembly's own version. The feed URL
 * reaches the service through GONOGO_UPDATE_URL and is cleared after each check. A port with
 * nothing listening must give an error result.
 */
using System.Net;
using System.Net.Sockets;
using DCSCockpitLauncher.Services;
using Xunit;

namespace DCSCockpitLauncher.Tests;

public class UpdateTests
{
    /// <summary>
    /// The version to compare against is read from the service's assembly, so the tests follow
    /// version changes without edits.
    /// </summary>
    private static readonly Version Current = typeof(UpdateService).Assembly.GetName().Version!;

    private static async Task<UpdateService.UpdateResult> CheckAgainstFeed(string latest)
    {
        var script = Path.Combine(TestEnvironment.RepoRoot, "stubs", "update-server", "update_server.py");
        // Port 0 lets the server pick a free port, and its first output line is that port number.
        using var feed = new StubProcess("python3", script, "0", latest, "https://downloads.example/gonogo-" + latest + ".zip");
        var port = feed.WaitForLine(_ => true);
        Environment.SetEnvironmentVariable("GONOGO_UPDATE_URL", $"http://127.0.0.1:{port}/version");
        // Clearing the variable in finally keeps the override from leaking into other tests.
        try { return await UpdateService.CheckAsync(); }
        finally { Environment.SetEnvironmentVariable("GONOGO_UPDATE_URL", null); }
    }

    [Fact]
    public async Task NewerVersionIsOfferedWithItsDownloadUrl()
    {
        // Adding one to the build number gives a newer version; for example, 1.2.3 becomes 1.2.4.
        var newer = new Version(Current.Major, Current.Minor, Current.Build + 1).ToString();
        var result = await CheckAgainstFeed(newer);
        Assert.Null(result.Error);
        Assert.True(result.UpdateAvailable);
        Assert.Equal(newer, result.LatestVersion);
        Assert.Equal("https://downloads.example/gonogo-" + newer + ".zip", result.DownloadUrl);
    }

    [Fact]
    public async Task SameVersionIsNotAnUpdate()
    {
        var result = await CheckAgainstFeed(Current.ToString());
        Assert.Null(result.Error);
        Assert.False(result.UpdateAvailable);
    }

    [Fact]
    public async Task UnreachableFeedGivesError()
    {
        // Starting and then stopping a listener on port 0 yields a port that was free a moment ago
        // and now has nothing listening on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("GONOGO_UPDATE_URL", $"http://127.0.0.1:{port}/version");
        try
        {
            var result = await UpdateService.CheckAsync();
            Assert.NotNull(result.Error);
            Assert.False(result.UpdateAvailable);
        }
        finally { Environment.SetEnvironmentVariable("GONOGO_UPDATE_URL", null); }
    }
}
